/*
 * Shows the tilt sensor settings and saves each change to Properties.Settings.Default as soon as
 * it is made: sensor type, door logic, the compensation switch, and the eight calibration fields
 * on LostFocus or when the window closes. The zero and clear-zero procedures first call
 * CheckSensorAvailable, then run the blocking sensor calls on the thread pool. While they run,
 * zeroInProgress locks the related controls and stops the window from closing. Their results go
 * into the zero settings, which DescribeLastZero turns into the status text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MessageBox = System.Windows.MessageBox;

namespace AllaVia
{
    /// <summary>
    /// The tilt sensor settings page: sensor type, door logic, tilt temperature
    /// compensation coefficients, and zeroing of the tilt sensor.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Setting SelectedIndex and IsChecked in the constructor raises the change handlers;
        /// without this flag they would save the settings again while the window is still being
        /// filled in.
        /// </summary>
        private bool loaded;  // ignore control events while the constructor is still filling them in

        // Each calibration field and the setting behind it.
        private readonly Dictionary<TextBox, string> calibrationFields;

        private readonly FredericksTiltSensor tiltSensor;
        private readonly Func<bool> isProgramPaused;
        private bool zeroInProgress;  // set while a blocking sensor command is in flight

        public SettingsWindow(FredericksTiltSensor tiltSensor, Func<bool> isProgramPaused)
        {
            InitializeComponent();

            this.tiltSensor = tiltSensor;
            this.isProgramPaused = isProgramPaused;

            // Keyed by TextBox so the shared LostFocus handler can find a field's setting from its
            // sender; each named setting is read with a (double) cast, so each one must hold a
            // double.
            calibrationFields = new Dictionary<TextBox, string>
            {
                { NullCoeffXLowTextBox,  "TiltNullCoeffXLow" },
                { NullCoeffXHighTextBox, "TiltNullCoeffXHigh" },
                { NullCoeffYLowTextBox,  "TiltNullCoeffYLow" },
                { NullCoeffYHighTextBox, "TiltNullCoeffYHigh" },
                { CoeffSplitTempTextBox, "TiltCoeffSplitTempC" },
                { ReferenceTempTextBox,  "TiltReferenceTempC" },
                { ScaleCoeffTextBox,     "TiltScaleCoeffPercentPerC" },
                { ZeroTempTextBox,       "TiltZeroTempC" }
            };

            // Only Fredericks and TE are the supported sensors now; an
            // unrecognized saved value falls back to Fredericks.
            TiltSensorTypeComboBox.SelectedIndex =
                string.Equals(Properties.Settings.Default.TiltSensorType, "TE", StringComparison.OrdinalIgnoreCase)
                    ? 1 : 0;
            // IsChecked is nullable, and the handlers treat anything but true as false when
            // saving.
            DoorLogicInvertedCheckBox.IsChecked = Properties.Settings.Default.DoorLogicInverted;
            TiltCompensationEnabledCheckBox.IsChecked = Properties.Settings.Default.TiltTempCompensationEnabled;

            foreach (var field in calibrationFields)
            {
                // ToString uses the current culture, as does double.TryParse in
                // CommitCalibrationField, so a displayed value parses back to the same number.
                field.Key.Text = FormatSetting(field.Value);
            }

            // Must follow the SelectedIndex assignment, because the group's enabled state depends
            // on the selected sensor type.
            UpdateTiltCompensationAvailability();
            ZeroStatusText.Text = DescribeLastZero();
            // Set last, so only changes made by the user reach the handlers.
            loaded = true;
        }

        private void TiltSensorTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!loaded) return;

            // Index 1 is TE; anything else saves "Fredericks". A saved "te" is therefore rewritten
            // as "TE" once the user picks it.
            Properties.Settings.Default.TiltSensorType =
                TiltSensorTypeComboBox.SelectedIndex == 1 ? "TE" : "Fredericks";
            Properties.Settings.Default.Save();

            // The compensation group is unavailable for TE, so switching type enables or disables
            // it right away.
            UpdateTiltCompensationAvailability();
        }

        private void DoorLogicInvertedCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (!loaded) return;

            Properties.Settings.Default.DoorLogicInverted = DoorLogicInvertedCheckBox.IsChecked == true;
            Properties.Settings.Default.Save();
        }

        private void TiltCompensationEnabledCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (!loaded) return;

            Properties.Settings.Default.TiltTempCompensationEnabled =
                TiltCompensationEnabledCheckBox.IsChecked == true;
            Properties.Settings.Default.Save();

            // Reports the compensation state after each toggle, once the new value has been saved.
            Globals.WriteStatus(TiltCompensation.FromSettings().Describe());
        }

        /// <summary>LostFocus handler for the eight calibration fields.</summary>
        private void CalibrationTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // The cast throws if this handler is attached to anything other than a TextBox.
            CommitCalibrationField((TextBox)sender);
        }

        private void CommitCalibrationField(TextBox textBox)
        {
            // Window_Closing also calls this for every field, and the flag check applies to that
            // path too.
            if (!loaded) return;

            // Throws KeyNotFoundException for a TextBox that is not one of the eight mapped
            // fields.
            var settingName = calibrationFields[textBox];
            var oldValue = (double)Properties.Settings.Default[settingName];

            double newValue;
            // Parsing follows the current culture, so with a comma decimal separator "1,5" gives
            // 1.5. TryParse also accepts the culture's NaN and infinity symbols, so those values
            // are rejected separately. Empty text fails to parse and is reverted.
            if (!double.TryParse(textBox.Text, out newValue)
                || double.IsNaN(newValue) || double.IsInfinity(newValue))
            {
                textBox.Text = FormatSetting(settingName);  // revert an unreadable entry to the stored value
                return;
            }

            // Exact equality. An unchanged field skips the save and the status line, so committing
            // every field on close adds no log entries for fields nobody edited.
            if (newValue == oldValue)
            {
                return;
            }

            Properties.Settings.Default[settingName] = newValue;
            Properties.Settings.Default.Save();

            Globals.WriteStatus(string.Format("Tilt calibration {0} changed from {1} to {2}",
                settingName, oldValue, newValue));
        }

        private static string FormatSetting(string settingName)
        {
            return ((double)Properties.Settings.Default[settingName]).ToString();
        }

        /// <summary>
        /// The tilt compensation settings are inactive for the TE sensor and
        /// while a zero is in progress.
        /// </summary>
        private void UpdateTiltCompensationAvailability()
        {
            // Enabled only when the sensor is not TE and no sensor command is running.
            TiltCompensationGroup.IsEnabled = TiltSensorTypeComboBox.SelectedIndex != 1 && !zeroInProgress;
        }

        // --- Zero tilt sensor -----------------------------------------------

        private async void ZeroTiltButton_Click(object sender, RoutedEventArgs e)
        {
            // Checked before anything is locked, so a refusal leaves the window unchanged.
            if (!CheckSensorAvailable("zeroing")) return;

            // Set before the first await. It locks the type selector, compensation group and zero
            // buttons and makes Window_Closing cancel until the finally block clears it.
            SetZeroInProgress(true);

            try
            {
                // Average ten one-second readings; a problem with them stops
                // the procedure before any zero is sent.
                var samples = await TakeSamplesAsync(TiltZeroProcedure.SampleCount);
                // A null Problem means the samples can be used for a zero.
                var before = TiltZeroProcedure.SummarizeForZero(samples);

                if (before.Problem != null)
                {
                    // TakeSamplesAsync left its "Reading tilt sensor" progress text here, so the
                    // last-zero description is put back.
                    ZeroStatusText.Text = DescribeLastZero();
                    MessageBox.Show(this, before.Problem, "Cannot Zero Tilt Sensor",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var prompt = string.Format(CultureInfo.CurrentCulture,
                    "Current readings (average of {0}):\n\n", before.Count)
                    + string.Format(CultureInfo.CurrentCulture,
                        "    X  {0:0.00}°   ({1:0} counts)\n", TiltCompensation.CountsToDegrees(before.MeanX), before.MeanX)
                    + string.Format(CultureInfo.CurrentCulture,
                        "    Y  {0:0.00}°   ({1:0} counts)\n", TiltCompensation.CountsToDegrees(before.MeanY), before.MeanY)
                    + string.Format(CultureInfo.CurrentCulture,
                        "    Sensor temperature  {0:0.0} °C\n\n", before.MeanTemperatureC)
                    + "Saving this offset makes the current orientation read 0° on both axes. "
                    + "The sensor stores it and keeps it through a power cycle.\n\nDo you want to save this offset?";

                // The default button is No, so pressing Enter declines the zero.
                var answer = MessageBox.Show(this, prompt, "Zero Tilt Sensor",
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);

                if (answer != MessageBoxResult.Yes)
                {
                    ZeroStatusText.Text = DescribeLastZero();
                    return;
                }

                // Check again: the program may have started while the dialog
                // was showing.
                if (!CheckSensorAvailable("zeroing"))
                {
                    ZeroStatusText.Text = DescribeLastZero();
                    return;
                }

                ZeroStatusText.Text = "Zeroing...";

                // SendZeroCommand blocks, so it runs off the UI thread. An out parameter cannot
                // leave the lambda, so the result and the detail text come back as a Tuple.
                var sent = await System.Threading.Tasks.Task.Run(delegate
                {
                    string detail;
                    var ok = tiltSensor.SendZeroCommand(out detail);
                    return Tuple.Create(ok, detail);
                });

                // A refused zero returns before any setting is changed, so the recorded zero stays
                // as it was.
                if (!sent.Item1)
                {
                    Globals.WriteStatus("Tilt sensor zero FAILED: " + sent.Item2);
                    ZeroStatusText.Text = DescribeLastZero();
                    MessageBox.Show(this, "The tilt sensor was not zeroed: " + sent.Item2 + ".",
                        "Zero Tilt Sensor", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Record the zero only once the sensor has confirmed it.
                Properties.Settings.Default.TiltZeroTempC = Math.Round(before.MeanTemperatureC, 2);
                Properties.Settings.Default.TiltZeroDateTime = DateTime.Now;
                // The counts before the zero are stored rounded to one decimal, e.g. 1234.56
                // becomes 1234.6; DescribeLastZero shows them as the "before" values. The
                // temperature above is rounded to two decimals.
                Properties.Settings.Default.TiltZeroRawX = Math.Round(before.MeanX, 1);
                Properties.Settings.Default.TiltZeroRawY = Math.Round(before.MeanY, 1);
                Properties.Settings.Default.Save();
                // Refreshes the field from the new stored value. If the old text stayed, the
                // commit on close would parse it, find it different from the stored value and
                // overwrite the new zero temperature.
                ZeroTempTextBox.Text = FormatSetting("TiltZeroTempC");

                // Verify: three readings taken one second afterwards should sit on zero.
                await System.Threading.Tasks.Task.Delay(TiltZeroProcedure.SettleMs);
                // After the settle delay, a shorter run of samples checks the result against the
                // criteria of SummarizeForVerify.
                var afterSamples = await TakeSamplesAsync(TiltZeroProcedure.VerifySampleCount);
                var after = TiltZeroProcedure.SummarizeForVerify(afterSamples);

                // Logged whether or not the check passes, so the before and after counts are
                // always in the status history.
                Globals.WriteStatus(string.Format(CultureInfo.CurrentCulture,
                    "Tilt sensor zeroed at {0:0.00} C; ", before.MeanTemperatureC)
                    + string.Format(CultureInfo.CurrentCulture,
                        "before X={0:0} Y={1:0} counts, ", before.MeanX, before.MeanY)
                    + string.Format(CultureInfo.CurrentCulture,
                        "after X={0:0} Y={1:0} counts; {2}", after.MeanX, after.MeanY, sent.Item2));

                ZeroStatusText.Text = DescribeLastZero();

                // The new zero is already saved in the sensor and in the settings; a failed check
                // only warns and changes nothing back.
                if (after.Problem != null)
                {
                    Globals.WriteStatus("Tilt sensor zero check FAILED: " + after.Problem);
                    MessageBox.Show(this, "The sensor confirmed the zero, but the check afterwards failed:\n\n"
                        + after.Problem,
                        "Zero Tilt Sensor", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                MessageBox.Show(this,
                    string.Format(CultureInfo.CurrentCulture,
                        "Tilt sensor zeroed at {0:0.0} °C.", before.MeanTemperatureC),
                    "Zero Tilt Sensor", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Exceptions thrown inside Task.Run come back through await and end up here, along
                // with any from the summaries and dialogs.
                Globals.WriteStatus("Tilt sensor zero FAILED: " + ex.Message);
                ZeroStatusText.Text = DescribeLastZero();
                MessageBox.Show(this, "Zeroing failed: " + ex.Message, "Zero Tilt Sensor",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every exit, including the early returns, so the controls are always
                // unlocked and the window can close again.
                SetZeroInProgress(false);
            }
        }

        /// <summary>
        /// Unlike zeroing, this takes no readings first; it asks for confirmation and only then
        /// locks the controls.
        /// </summary>
        private async void ClearZeroButton_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckSensorAvailable("clearing the zero")) return;

            var prompt = "Clear the sensor's saved zero and restore its factory zero?\n\n"
                + "Level will then no longer read 0°; the factory zero can be up to 5° off. "
                + "Zero the sensor again afterwards, with the instrument level.\n\n"
                + "This cannot be undone.";

            var answer = MessageBox.Show(this, prompt, "Clear Tilt Sensor Zero",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);

            if (answer != MessageBoxResult.Yes)
            {
                return;
            }

            SetZeroInProgress(true);

            try
            {
                ZeroStatusText.Text = "Clearing zero...";

                var sent = await System.Threading.Tasks.Task.Run(delegate
                {
                    string detail;
                    var ok = tiltSensor.SendClearZeroCommand(out detail);
                    return Tuple.Create(ok, detail);
                });

                if (!sent.Item1)
                {
                    Globals.WriteStatus("Tilt sensor clear zero FAILED: " + sent.Item2);
                    ZeroStatusText.Text = DescribeLastZero();
                    MessageBox.Show(this, "The zero was not cleared: " + sent.Item2 + ".",
                        "Clear Tilt Sensor Zero", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Stored values return to what the software uses when no zero
                // of its own exists.
                var settings = Properties.Settings.Default;
                // Without a zero of its own, the zero temperature falls back to the reference
                // temperature.
                settings.TiltZeroTempC = settings.TiltReferenceTempC;
                // One year before the NoZeroRecorded sentinel, so the strict "<" test in
                // DescribeLastZero is true and it reports that no zero was recorded.
                settings.TiltZeroDateTime = TiltZeroProcedure.NoZeroRecorded.AddYears(-1);
                // The "before" counts are reset to zero along with the zero itself.
                settings.TiltZeroRawX = 0;
                settings.TiltZeroRawY = 0;
                settings.Save();
                ZeroTempTextBox.Text = FormatSetting("TiltZeroTempC");

                // Read again so the status line shows what the factory zero leaves.
                await System.Threading.Tasks.Task.Delay(TiltZeroProcedure.SettleMs);
                var after = await TakeSamplesAsync(TiltZeroProcedure.VerifySampleCount);
                // Only the final sample is reported, not an average; if that read failed, it is
                // the TiltValues.Unavailable entry.
                var last = after[after.Count - 1];

                Globals.WriteStatus(string.Format(CultureInfo.CurrentCulture,
                    "Tilt sensor zero cleared (factory zero restored); now reads X={0:0} Y={1:0} counts; {2}",
                    last.RawX, last.RawY, sent.Item2));

                ZeroStatusText.Text = DescribeLastZero();

                MessageBox.Show(this, string.Format(CultureInfo.CurrentCulture,
                    "Factory zero restored. The sensor now reads X {0:0.00}°, ",
                    TiltCompensation.CountsToDegrees(last.RawX))
                    + string.Format(CultureInfo.CurrentCulture,
                        "Y {0:0.00}°.\n\nSensor {1}", TiltCompensation.CountsToDegrees(last.RawY), sent.Item2),
                    "Clear Tilt Sensor Zero", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Globals.WriteStatus("Tilt sensor clear zero FAILED: " + ex.Message);
                ZeroStatusText.Text = DescribeLastZero();
                MessageBox.Show(this, "Clearing the zero failed: " + ex.Message,
                    "Clear Tilt Sensor Zero", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetZeroInProgress(false);
            }
        }

        /// <summary>
        /// Connection is checked before the pause state, and isProgramPaused is called fresh each
        /// time, which is why the zero procedure can check again after its dialog.
        /// </summary>
        private bool CheckSensorAvailable(string action)
        {
            // The window only works with a FredericksTiltSensor, so a null or disconnected sensor
            // refuses every zero action whatever type is selected.
            if (tiltSensor == null || !tiltSensor.IsConnected)
            {
                MessageBox.Show(this,
                    "The Fredericks tilt sensor is not connected. "
                    + "If the sensor type was just changed, restart the application first.",
                    "Tilt Sensor", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (!isProgramPaused())
            {
                MessageBox.Show(this, "Stop the program before " + action + ".",
                    "Tilt Sensor", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// One-second-spaced readings, off the UI thread.  Individual failures
        /// become TiltValues.Unavailable entries.
        /// </summary>
        private Task<List<TiltValues>> TakeSamplesAsync(int count)
        {
            // The Progress is created on the UI thread, so its Report calls from the worker thread
            // update ZeroStatusText back on the UI thread.
            IProgress<string> progress = new Progress<string>(text => { ZeroStatusText.Text = text; });

            return System.Threading.Tasks.Task.Run(delegate
            {
                var samples = new List<TiltValues>();

                // There is no sleep before the first read, so count readings take count minus one
                // intervals plus the time of each read.
                for (var i = 0; i < count; i++)
                {
                    if (i > 0)
                    {
                        Thread.Sleep(TiltZeroProcedure.SampleIntervalMs);
                    }

                    progress.Report(string.Format(CultureInfo.CurrentCulture,
                        "Reading tilt sensor ({0} of {1})...", i + 1, count));

                    try
                    {
                        // Any exception from a read is swallowed, so the list always has exactly
                        // count entries, with Unavailable in the place of each failed read.
                        samples.Add(tiltSensor.GetTilt());
                    }
                    catch
                    {
                        samples.Add(TiltValues.Unavailable);
                    }
                }

                return samples;
            });
        }

        /// <summary>The sensor-type selector and the zero buttons are locked while a zero is being sent.</summary>
        private void SetZeroInProgress(bool inProgress)
        {
            // Window_Closing and UpdateTiltCompensationAvailability both read this flag, so it is
            // set before the controls are updated.
            zeroInProgress = inProgress;
            TiltSensorTypeComboBox.IsEnabled = !inProgress;
            // Both zero buttons are locked, so a clear cannot start while a zero is running, and
            // the other way round.
            ZeroTiltButton.IsEnabled = ClearZeroButton.IsEnabled = !inProgress;
            UpdateTiltCompensationAvailability();
        }

        /// <summary>
        /// Static, and built only from the stored zero settings, so it matches what the last
        /// successful zero or clear saved.
        /// </summary>
        private static string DescribeLastZero()
        {
            var settings = Properties.Settings.Default;

            // A date before the sentinel means no zero was recorded; the clear procedure stores a
            // date one year earlier to trigger this case.
            if (settings.TiltZeroDateTime < TiltZeroProcedure.NoZeroRecorded)
            {
                return "No zero recorded by this software.";
            }

            return string.Format(CultureInfo.CurrentCulture,
                "Last zeroed {0:yyyy-MM-dd HH:mm} at {1:0.0} °C ",
                settings.TiltZeroDateTime, settings.TiltZeroTempC)
                + string.Format(CultureInfo.CurrentCulture,
                    "(before: X {0:0}, Y {1:0} counts).", settings.TiltZeroRawX, settings.TiltZeroRawY);
        }

        // --- Window -----------------------------------------------------------

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Don't close while a sensor command is still in flight.
            if (zeroInProgress)
            {
                // Cancelling keeps the window open while a sensor command runs, so the command's
                // result is never lost.
                e.Cancel = true;
                return;
            }

            // Commit any half-typed calibration edit before the window goes away.
            foreach (var textBox in calibrationFields.Keys)
            {
                // Closing does not always raise LostFocus on the focused field, so every field is
                // committed here. Unchanged fields do nothing, and unreadable ones are reverted
                // rather than saved.
                CommitCalibrationField(textBox);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Close raises Window_Closing, so this button is also refused while a zero or clear is
            // running.
            Close();
        }
    }
}
