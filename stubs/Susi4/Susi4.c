/*
 * Stand-in for the board maker's hardware-monitor library (Susi4), which can't be had
 * here, for the tests on Linux. Only the three calls SusiHardwareMonitor imports exist.
 * The CMOS battery item answers with the millivolts in the environment variable
 * SUSI4_VBAT_MV; any other item, or the variable unset or unreadable, is an error.
 */
#include <stdint.h>
#include <stdlib.h>

#define SUSI_STATUS_SUCCESS 0u
#define SUSI_STATUS_ERROR 0xFFFFF0FFu
#define SUSI_STATUS_UNSUPPORTED 0xFFFFFCFFu
#define SUSI_ID_HWM_VOLTAGE_VBAT 0x00021008u

__attribute__((visibility("default"))) uint32_t SusiLibInitialize(void)
{
    return SUSI_STATUS_SUCCESS;
}

__attribute__((visibility("default"))) uint32_t SusiLibUninitialize(void)
{
    return SUSI_STATUS_SUCCESS;
}

__attribute__((visibility("default"))) uint32_t SusiBoardGetValue(uint32_t id, uint32_t *value)
{
    const char *text;
    char *end;
    unsigned long mv;

    if (id != SUSI_ID_HWM_VOLTAGE_VBAT || value == NULL)
    {
        return SUSI_STATUS_UNSUPPORTED;
    }
    text = getenv("SUSI4_VBAT_MV");
    if (text == NULL || *text == '\0')
    {
        return SUSI_STATUS_ERROR;
    }
    mv = strtoul(text, &end, 10);
    if (*end != '\0')
    {
        return SUSI_STATUS_ERROR;
    }
    *value = (uint32_t)mv;
    return SUSI_STATUS_SUCCESS;
}
