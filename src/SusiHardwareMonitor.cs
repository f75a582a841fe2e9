using System;
using System.Runtime.InteropServices;

namespace AllaVia
{
    public static class SusiHardwareMonitor
    {
        #region SUSI4 API

        /// <summary>
        /// SUSI_STATUS_SUCCESS: SUSIAccess Library returns this value when the execution of the function is successful.
        /// </summary>
        const uint SUSI_STATUS_SUCCESS = (0);

        /// <summary>
        /// SUSI_ID_HWM_VOLTAGE_VCORE: CPU core voltage (micro voltages).
        /// </summary>
        const uint SUSI_ID_HWM_VOLTAGE_VCORE = (0x00021000);

        /// <summary>
        /// SUSI_ID_HWM_VOLTAGE_VBAT: CMOS battery voltage (micro voltages).
        /// </summary>
        const uint SUSI_ID_HWM_VOLTAGE_VBAT = (0x00021008);

        /// <summary>
        /// Library Control: SusiLibInitialize. This function initializes the SUSIAccess-Library internally, and must be called before using other functions of the API. 
        /// </summary>
        /// <returns>The function returns SUSI_STATUS_SUCCESS when operation is successful. Otherwise, the return value is one of the error codes.</returns>
        [DllImport("Susi4", EntryPoint = "SusiLibInitialize")]
        private static extern uint SusiLibInitialize();

        /// <summary>
        /// Library Control: SusiLibUninitialize. This function should be called after your application is no longer using the SUSIAccess-Library.
        /// </summary>
        /// <returns>The function returns SUSI_STATUS_SUCCESS when operation is successful. Otherwise, the return value is one of the error codes.</returns>
        [DllImport("Susi4", EntryPoint = "SusiLibUninitialize")]
        private static extern uint SusiLibUninitialize();

        /// <summary>
        /// Board: SusiBoardGetValue. This function reads value from specified item ID.
        /// </summary>
        /// <param name="Id">The targeting item Id.</param>
        /// <param name="pValue">A pointer to the uint type of value. This will be the value for you to read from the specified item</param>
        /// <returns>The function returns SUSI_STATUS_SUCCESS when operation is successful. Otherwise, the return value is one of the error codes.</returns>
        [DllImport("Susi4", EntryPoint = "SusiBoardGetValue")]
        private static extern uint SusiBoardGetValue(uint Id, ref uint pValue);
        #endregion


        #region Private Fields
        /// <summary>
        /// A value indicating whether the Susi library has been initialized or not.
        /// </summary>
        private static bool initialized = false;
        #endregion

        /// <summary>
        /// Initializes the Susi library.
        /// </summary>
        /// <returns>A value indicating whether the initialization was successful or not.</returns>
        public static bool Initialize()
        {
            // Initialize the susi library.
            try
            {
                // Any exception, including a missing Susi4 DLL, leaves the monitor uninitialized,
                // so the voltage reads return null instead of throwing.
                initialized = (SusiLibInitialize() == SUSI_STATUS_SUCCESS);
            }
            catch (DllNotFoundException)
            {
                // Should be handled by caller.
                initialized = false;
            }
            catch (Exception)
            {
                // Should be handled by caller.
                initialized = false;
            }

            return initialized;
        }

        /// <summary>
        /// Uninitializes the susi library.
        /// </summary>
        public static void Uninitialize()
        {
            // Uninitialize is called only after a successful Initialize; calling it twice does
            // nothing.
            if (!initialized)
            {
                return;
            }

            // Uninitialize the susi library.
            try
            {
                // The return code is ignored and the flag is cleared either way, so a later
                // Initialize can try again.
                SusiLibUninitialize();
            }
            catch { }
            
            initialized = false;
        }

        public static double? GetCmosBatteryVoltage()
        {
            // null means "no reading", whether from the library not being initialized, a call that
            // throws, or a non-success status.
            if(!initialized)
                return null;
            try
            {
                uint value = 0;
                // The board reports millivolts; for example 3012 becomes 3.012 V.
                uint result = SusiBoardGetValue(SUSI_ID_HWM_VOLTAGE_VBAT, ref value);
                if (result == SUSI_STATUS_SUCCESS)
                    return (int)value / 1000.0;

            }
            catch { }
            return null;
        }
    }
}
