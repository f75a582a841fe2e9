/*
 * Runs the instrument's unattended cycle from a single WPF window: on load it connects the aux
 * board, the tilt sensor and the camera, then resumes a run if the stored ProgramPaused flag is
 * false. A run lives on a background thread, RunProgram, that loops: pick the next experiment
 * time, optionally shut the computer down with an aux-board wake timer, wait, run one experiment,
 * then advance and save the count and schedule. Progress lives in Properties.Settings.Default,
 * which both threads share and which is saved after each change. Saving it lets a power loss or a
 * sleep resume where it stopped. The UI thread stops a run by setting ProgramPaused, saving, and
 * cancelling the run's token. The worker reaches back to the UI only through Dispatcher.Invoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using SpinnakerNET;

namespace AllaVia
{
    /// <summary>
    /// The program's only window. On start it connects the aux board, the tilt sensor, the camera
    /// and the board monitor, and listens for commands on COM1; Start runs the experiments on
    /// their schedule on a worker thread, sleeping the instrument between them.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// An experiment whose time passed less than this long ago still runs.
        /// </summary>
        private const double GraceSeconds = 60;

        /// <summary>
        /// A hard reset wakes the computer this long after switching it off.
        /// </summary>
        private const double HardResetWakeSeconds = 10;

        // The minimum awake time counts from here: the program starts with Windows after each wake.
        private readonly DateTime programStart = DateTime.Now;

        /// <summary>
        /// Stays null until Window_Loaded; every use goes through AuxBoardPresent, so a board that
        /// is missing or has a closed port simply skips pumps, lights, door and sleep.
        /// </summary>
        private AuxBoard auxBoard;
        private ITiltSensor tiltSensor;
        /// <summary>
        /// The result of Connect at load; TakeFrame reads the sensor only when this is true, and
        /// otherwise logs NaN for the tilt.
        /// </summary>
        private bool tiltSensorConnected;
        private ManagedSystem cameraSystem;
        private ManagedCameraList cameraList;
        /// <summary>
        /// Null when no camera matched the serial number; CameraPresent also requires a successful
        /// initialization before any imaging.
        /// </summary>
        private BlackflyCamera camera;

        // Cancelled to end the run's waits at once; a new one for each run.
        private CancellationTokenSource runStop;

        public MainWindow()
        {
            InitializeComponent();
            // The box shows the stored value, but RunProgram reads the setting, not the box, so an
            // edit counts only once LostFocus has saved it.
            StopProgramAfterExperimentsTextBox.Text = Properties.Settings.Default.StopProgramAfterExperiments;
            ShowStartDateTime();
        }

        /// <summary>
        /// The "Stop program after" box. The setting is saved when the box loses focus.
        /// </summary>
        public string StopProgramAfterExperiments
        {
            get { return StopProgramAfterExperimentsTextBox.Text; }
            set { StopProgramAfterExperimentsTextBox.Text = value; }
        }

        public DateTime StartDateTime
        {
            get { return Properties.Settings.Default.StartDateTime; }
            set
            {
                // Changes the setting without saving it; StartRun, which follows in
                // StartStopProgramButton_Click, does the save.
                Properties.Settings.Default.StartDateTime = value;
                ShowStartDateTime();
            }
        }

        public bool ProgramPaused
        {
            get { return Properties.Settings.Default.ProgramPaused; }
            // Not saved here: Pause and StartRun save right after setting it, so the stored flag
            // decides whether the next start resumes.
            set { Properties.Settings.Default.ProgramPaused = value; }
        }

        /// <summary>
        /// The wake timer for the idle sleep after a run has finished: five years, so the
        /// instrument sleeps until it is woken by hand, while the wake instant stays well inside
        /// the aux board's 32-bit clock.
        /// </summary>
        public static double IndefiniteSleepSeconds()
        {
            // 5 × 365 × 24 × 3600 = 157,680,000 seconds.
            return 5.0 * 365 * 24 * 3600;
        }

        private bool AuxBoardPresent
        {
            // Checked again before every hardware call, so a port that closes during a run makes
            // the remaining steps skip the board instead of failing.
            get { return auxBoard != null && auxBoard.serialPort != null && auxBoard.serialPort.IsOpen; }
        }

        private bool CameraPresent
        {
            get { return camera != null && camera.Initialized; }
        }

        private void ShowStartDateTime()
        {
            StartDateTimeText.Text = string.Format("Program started {0:yyyy/MM/dd HH:mm:ss}", StartDateTime);
        }

        private void StopProgramAfterExperimentsTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.StopProgramAfterExperiments = StopProgramAfterExperimentsTextBox.Text;
            // Saved at once, so the limit survives a sleep or a power loss along with the rest of
            // the configuration.
            Properties.Settings.Default.Save();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Properties.Settings s = Properties.Settings.Default;
            Globals.WriteStatus("VELRIVIA Main Control started");
            Globals.WriteStatus(TiltCompensation.FromSettings().Describe());

            SusiHardwareMonitor.Initialize();
            double? battery = SusiHardwareMonitor.GetCmosBatteryVoltage();
            Globals.WriteStatus(battery.HasValue
                ? string.Format("CMOS battery {0:0.000} V", battery.Value)
                : "CMOS battery voltage not available");

            // The constructor reports a missing port itself.
            auxBoard = new AuxBoard(s.AuxBoardComPort, s.AuxBoardBaudRate);

            // The same rule as the Settings window: anything but TE is a Fredericks sensor.
            if (string.Equals(s.TiltSensorType, "TE", StringComparison.OrdinalIgnoreCase))
            {
                tiltSensor = new TETiltSensor();
            }
            else
            {
                tiltSensor = new FredericksTiltSensor();
            }
            // A sensor that does not answer is kept but never read; its status line says so and
            // tilt values stay NaN.
            tiltSensorConnected = tiltSensor.Connect(s.TiltSensorComPort);
            Globals.WriteStatus(string.Format("Tilt sensor ({0}) on {1} {2}", tiltSensor.GetType().Name,
                s.TiltSensorComPort, tiltSensorConnected ? "answered" : "did not answer"));

            ConnectCamera();

            // Serial commands are enabled before any resume, so a stop or reset command can reach
            // a run that starts right after.
            Globals.ListenForSerialPortCommands(true);

            // Still running when the instrument last went to sleep or lost power.
            if (!ProgramPaused)
            {
                Globals.WriteStatus("Resuming the program");
                StartRun();
            }
        }

        private void ConnectCamera()
        {
            Properties.Settings s = Properties.Settings.Default;
            cameraSystem = new ManagedSystem();
            cameraList = cameraSystem.GetCameras();

            // Only the first match is kept; the loop still walks the whole list. A blank serial
            // number matches whichever camera is listed first.
            IManagedCamera found = null;
            foreach (IManagedCamera candidate in cameraList)
            {
                if (found == null &&
                    (string.IsNullOrWhiteSpace(s.Camera1SN) || candidate.DeviceSerialNumber == s.Camera1SN.Trim()))
                {
                    found = candidate;
                }
            }
            if (found == null)
            {
                Globals.WriteStatus(string.Format("No camera found (serial number \"{0}\")", s.Camera1SN));
                return;
            }

            camera = new BlackflyCamera(found);
            if (!camera.Initialized)
            {
                Globals.WriteStatus("The camera could not be initialized");
                return;
            }
            // Exposure and gain take the same path: automatic unless the setting parses as a
            // number.
            ApplyCameraSetting("exposure", s.Camera1Exposure, camera.SetExposureAutoON, camera.SetExposureTime);
            ApplyCameraSetting("gain", s.Camera1Gain, camera.SetGainAutoON, camera.SetGain);
            Globals.WriteStatus(string.Format("Camera {0} ready, maximum link throughput {1} bytes/s",
                camera.GetSerialNumber(), camera.GetMaximumDeviceLinkThroughput()));
        }

        /// <summary>
        /// Blank is automatic; a number (microseconds of exposure, dB of gain) is fixed.
        /// </summary>
        private static void ApplyCameraSetting(string name, string text, Func<bool, int> setAuto, Func<double, int> setValue)
        {
            double value;
            // Parsed in the current culture. Blank text turns automatic mode on silently, while
            // text such as "abc" is logged before falling back to automatic.
            if (string.IsNullOrWhiteSpace(text) ||
                !double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
            {
                if (!string.IsNullOrWhiteSpace(text))
                {
                    Globals.WriteStatus(string.Format("Camera {0} \"{1}\" is not a number; {0} stays automatic", name, text));
                }
                setAuto(true);
                return;
            }
            // Automatic mode is turned off before the fixed value is written.
            setAuto(false);
            setValue(value);
        }

        /// <summary>
        /// The run's waits are cancelled first, then serial commands stop, then the camera is
        /// released before its list and system.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // ProgramPaused is left as it is, so a run that was going resumes at the next start.
            if (runStop != null) runStop.Cancel();
            Globals.ListenForSerialPortCommands(false);
            if (camera != null) camera.DeInit();
            if (cameraList != null) cameraList.Clear();
            if (cameraSystem != null) cameraSystem.Dispose();
            SusiHardwareMonitor.Uninitialize();
        }

        /// <summary>
        /// Start/Stop. The serial start and stop commands call this with a null sender, after
        /// setting the count and the dates themselves, so nothing is asked then.
        /// </summary>
        public void StartStopProgramButton_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings s = Properties.Settings.Default;
            // The one button toggles: a running program is paused; a paused one goes on to the
            // checks below.
            if (!ProgramPaused)
            {
                Pause();
                Globals.WriteStatus("Program stopped");
                return;
            }

            // The rate is checked before anything is asked or reset, so an invalid rate leaves the
            // stored count and dates untouched.
            if (!CaptureRate.IsValid(s.ImageRate))
            {
                Globals.WriteStatus(string.Format("Image rate \"{0}\" is not a valid rate; the program was not started", s.ImageRate));
                return;
            }

            // A null sender is the serial command, which has already set the count and dates, so
            // it keeps the schedule without a dialog.
            StartTimeChoice choice = sender == null ? StartTimeChoice.KeepSchedule : AskStartTime();
            if (choice == StartTimeChoice.Cancel) return;
            // Starting anew zeroes the count and the custom schedule index and makes now both the
            // run start and the next experiment time, so the first experiment runs at once.
            if (choice == StartTimeChoice.StartNow)
            {
                s.NumExperiementsConducted = 0;
                s.CustomScheduleIndex = 0;
                StartDateTime = DateTime.Now;
                s.DateOfNextExperiment = DateTime.Now;
            }
            Globals.WriteStatus("Program started");
            StartRun();
        }

        private StartTimeChoice AskStartTime()
        {
            MessageBoxResult answer = MessageBox.Show(this,
                "Yes: start a new run now, counting experiments from zero.\n"
                + "No: resume the stored schedule and count.\n"
                + "Cancel: do not start.",
                "Start Program", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);
            if (answer == MessageBoxResult.Yes) return StartTimeChoice.StartNow;
            if (answer == MessageBoxResult.No) return StartTimeChoice.KeepSchedule;
            return StartTimeChoice.Cancel;
        }

        private void StartRun()
        {
            // The flag is saved before the worker starts, so a power loss from here on resumes the
            // run at the next start.
            ProgramPaused = false;
            Properties.Settings.Default.Save();
            StartStopProgramButton.Content = "Stop";

            // Each run gets its own source, and the worker gets only its token, so replacing
            // runStop for a later run never affects a worker that is still ending.
            runStop = new CancellationTokenSource();
            CancellationToken stop = runStop.Token;
            Thread worker = new Thread(() => RunProgram(stop));
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// Pauses the program: a wait ends at once, and an experiment under way switches its
        /// lights and pumps off.
        /// </summary>
        private void Pause()
        {
            ProgramPaused = true;
            Properties.Settings.Default.Save();
            StartStopProgramButton.Content = "Start";
            // Cancelling signals the token's wait handle, so a WaitUntil on the worker returns at
            // once instead of sleeping out its minute.
            if (runStop != null) runStop.Cancel();
        }

        /// <summary>
        /// The serial reset command: pauses the program, then power-cycles the computer through
        /// the aux board.
        /// </summary>
        public void HardReset()
        {
            // Pausing first saves ProgramPaused as true, so the computer comes back after the
            // power cycle without resuming the run.
            if (!ProgramPaused) Pause();

            if (!AuxBoardPresent)
            {
                Globals.WriteStatus("Hard reset: no aux board; the program stays paused");
                return;
            }
            // The wake timer is set before the power is cut; if setting it fails, the power stays
            // on rather than leaving the computer off with no wake.
            if (!auxBoard.WakeIn(HardResetWakeSeconds))
            {
                Globals.WriteStatus("Hard reset: the aux board did not set its wake timer; the program stays paused");
                return;
            }
            Globals.WriteStatus(string.Format("Hard reset: switching the computer off, waking in {0} s", HardResetWakeSeconds));
            if (!auxBoard.SetSBCPower(false))
            {
                Globals.WriteStatus("Hard reset: the aux board did not switch the computer off; the program stays paused");
            }
        }

        private void ScheduleButton_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings s = Properties.Settings.Default;
            double stopAfter;
            // A box that does not parse, blank included, is passed on as no limit: positive
            // infinity.
            if (!double.TryParse(StopProgramAfterExperiments, out stopAfter))
            {
                stopAfter = double.PositiveInfinity;
            }

            // View only while the program runs: it then shows progress from the index.
            ScheduleWindow window = new ScheduleWindow(s.CustomSchedule,
                s.FlushDuration + s.StabilizationDelay + s.ImagingDuration + s.PumpStagger,
                s.MinSleepTime, s.MinAwakeTime, s.AdvantechBootTime, s.SleepDisabled, stopAfter,
                !ProgramPaused, ProgramPaused ? -1 : s.CustomScheduleIndex) { Owner = this };
            if (window.ShowDialog() != true) return;

            // A new schedule always restarts from its first time, and the mode follows the text:
            // Custom when it parses to at least one time, FixedInterval otherwise.
            s.CustomSchedule = window.ScheduleText;
            s.CustomScheduleIndex = 0;
            s.ScheduleMode = ExperimentSchedule.Parse(window.ScheduleText).Times.Count > 0
                ? ScheduleMode.Custom
                : ScheduleMode.FixedInterval;
            s.Save();
            Globals.WriteStatus(string.Format("Schedule saved: {0} mode", s.ScheduleMode));
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // The window gets the sensor only when it is a FredericksTiltSensor; with a TE sensor
            // the cast gives null.
            new SettingsWindow(tiltSensor as FredericksTiltSensor, () => ProgramPaused) { Owner = this }.ShowDialog();
        }

        // --- The run, on its worker thread ------------------------------------

        private void RunProgram(CancellationToken stop)
        {
            Properties.Settings s = Properties.Settings.Default;
            try
            {
                // Each pass is one experiment; a cancelled token ends the loop, and each wait
                // below also returns false on cancel, so the worker returns without advancing the
                // count.
                while (!stop.IsCancellationRequested)
                {
                    DateTime next;
                    int index;
                    // False only in Custom mode when the schedule has no time left; Finish then
                    // pauses and may sleep indefinitely.
                    if (!NextExperiment(out next, out index))
                    {
                        Finish(stop, "No experiments are left in the schedule");
                        return;
                    }

                    int stopAfter;
                    // With "10" the run finishes once ten experiments are counted; text that is
                    // not an integer means no limit here.
                    if (int.TryParse(s.StopProgramAfterExperiments, out stopAfter) && s.NumExperiementsConducted >= stopAfter)
                    {
                        Finish(stop, string.Format("{0} experiments conducted", s.NumExperiementsConducted));
                        return;
                    }

                    // The rule ExperimentSchedule.Validate uses: awake for the minimum time after
                    // the start, then asleep when the gap is long enough.
                    DateTime sleepFrom = Later(DateTime.Now, programStart.AddSeconds(s.MinAwakeTime));
                    Globals.WriteStatus(string.Format("Next experiment at {0:yyyy/MM/dd HH:mm:ss}", next));
                    if (!s.SleepDisabled && (next - sleepFrom).TotalSeconds > s.MinSleepTime)
                    {
                        if (!WaitUntil(sleepFrom, stop)) return;
                        // The wake time is AdvantechBootTime seconds before the experiment, so the
                        // computer has booted by then. True means Windows is shutting down, and
                        // the run resumes after the wake because ProgramPaused is still false.
                        // False stays awake and simply waits.
                        if (Sleep(next.AddSeconds(-s.AdvantechBootTime).SecondsFromNow())) return;
                    }
                    if (!WaitUntil(next, stop)) return;

                    if (!RunExperiment(stop)) return;

                    // The count and the schedule advance only after a finished experiment, and are
                    // saved together.
                    s.NumExperiementsConducted = s.NumExperiementsConducted + 1;
                    if (s.ScheduleMode == ScheduleMode.Custom)
                    {
                        s.CustomScheduleIndex = index + 1;
                    }
                    else
                    {
                        // Builds on the DateOfNextExperiment that NextExperiment just saved; for
                        // example 10:00 with a 3600 s interval gives 11:00.
                        s.DateOfNextExperiment = s.DateOfNextExperiment.AddSeconds(s.SecondsBetweenExperiments);
                    }
                    s.Save();
                }
            }
            catch (Exception ex)
            {
                // Any exception pauses the run. Pause is marshalled to the UI thread because it
                // changes the button's content.
                Globals.WriteStatus("Program error, the program is paused: " + ex.Message);
                Dispatcher.Invoke(new Action(() => Pause()));
            }
        }

        /// <summary>
        /// The next experiment's time, saved as DateOfNextExperiment. Experiments missed by more
        /// than the grace time are skipped, never replayed.
        /// </summary>
        private bool NextExperiment(out DateTime next, out int index)
        {
            Properties.Settings s = Properties.Settings.Default;
            int skipped = 0;
            index = 0;
            if (s.ScheduleMode == ScheduleMode.Custom)
            {
                List<DateTime> times = ExperimentSchedule.Parse(s.CustomSchedule).Times;
                // The stored index is where the search starts; the chosen index comes back so the
                // loop can store index + 1 after the experiment.
                if (!ExperimentSchedule.TryGetNext(times, s.CustomScheduleIndex, DateTime.Now, GraceSeconds, out index, out skipped))
                {
                    next = DateTime.MinValue;
                    return false;
                }
                next = times[index];
            }
            else
            {
                next = s.DateOfNextExperiment;
                // A zero interval runs the experiments back to back.
                while (s.SecondsBetweenExperiments > 0 && next < DateTime.Now.AddSeconds(-GraceSeconds))
                {
                    next = next.AddSeconds(s.SecondsBetweenExperiments);
                    skipped++;
                }
            }

            if (skipped > 0)
            {
                Globals.WriteStatus(string.Format("{0} missed experiment(s) skipped", skipped));
            }
            // Saved even when unchanged, so a restart and the fixed-interval advance both start
            // from the time actually chosen.
            s.DateOfNextExperiment = next;
            s.Save();
            return true;
        }

        /// <summary>
        /// One experiment: the door and flush pumps, the lights, the images with their tilt
        /// readings, and the metadata. False when the program was stopped during it.
        /// </summary>
        private bool RunExperiment(CancellationToken stop)
        {
            Properties.Settings s = Properties.Settings.Default;
            DateTime start = DateTime.Now;
            Globals.WriteStatus(string.Format("Experiment {0} started", s.NumExperiementsConducted + 1));

            AuxStatus status = new AuxStatus();
            // -1 marks a voltage that was not read. The minimum check below requires a value of at
            // least zero, so a missing board never ends the run, and the metadata then shows -1.00
            // V.
            status.EndcapVoltage = -1;
            if (AuxBoardPresent)
            {
                status = auxBoard.ReadStatus();
                Globals.WriteStatus(string.Format("Endcap {0:0.00} V, supercap {1:0.00} V, temperature {2:0.0} C",
                    status.EndcapVoltage, status.SuperCapVoltage, status.Temperature));
                if (status.EndcapVoltage >= 0 && status.EndcapVoltage < s.MinimumEndcapVoltage)
                {
                    // Reached before any pump or light is on, so there is nothing to switch off.
                    // Finish pauses and, unless sleep is disabled, sleeps indefinitely.
                    Finish(stop, string.Format("Endcap voltage {0:0.00} V is below the minimum {1:0.00} V",
                        status.EndcapVoltage, s.MinimumEndcapVoltage));
                    return false;
                }
            }
            else
            {
                Globals.WriteStatus("No aux board: pumps, lights and door skipped");
            }

            // One folder per experiment, named from the camera name and the start time to the
            // second.
            string folder = Path.Combine(s.ImageDirectory, string.Format("{0}_{1:yyyyMMdd_HHmmss}", s.Camera1Name, start));
            Directory.CreateDirectory(folder);

            // These tell the finally block what to undo. flushing is true only while the board has
            // confirmed the flush pump on.
            bool flushing = false;
            bool acquiring = false;
            int scheduled = 0;
            int taken = 0;
            int missed = 0;
            try
            {
                if (AuxBoardPresent) auxBoard.SetDoorPumpPower(true);
                // A return from inside the try still runs the finally block, but skips the
                // metadata file.
                if (!WaitFor(s.PumpStagger, stop)) return false;
                if (AuxBoardPresent) Globals.WriteStatus("Door " + auxBoard.GetDoorState());
                if (s.FlushDuration > 0)
                {
                    if (AuxBoardPresent) flushing = auxBoard.SetFlushPumpPower(true);
                    if (!WaitFor(s.FlushDuration, stop)) return false;
                    if (AuxBoardPresent) auxBoard.SetFlushPumpPower(false);
                    flushing = false;
                }
                if (!WaitFor(s.StabilizationDelay, stop)) return false;

                if (AuxBoardPresent) auxBoard.SetLEDPower(true);
                if (!CameraPresent)
                {
                    Globals.WriteStatus("No camera: imaging skipped");
                    // Without a camera the imaging time is still waited out, so lights and pumps
                    // keep the same timing.
                    if (!WaitFor(s.ImagingDuration, stop)) return false;
                }
                else
                {
                    camera.LatchTimestampAnchor();
                    camera.ConfigureVideoRecording(Path.Combine(folder, s.Camera1Name), (uint)s.MaxVideoFileSize_MB, s.VideoFileFormat,
                        s.VideoFileFormat == OutputVideoFileFormat.MJPG ? s.MJPGQuality : s.H264Bitrate,
                        CaptureRate.VideoFrameRate(s.ImageRate));
                    camera.BeginAcquisition();
                    acquiring = true;

                    using (StreamWriter tiltLog = new StreamWriter(Path.Combine(folder, "tilt.csv")))
                    {
                        tiltLog.WriteLine("Time,Image,X,Y,RawX,RawY,TemperatureC,Compensated");
                        DateTime imagingStart = DateTime.Now;
                        // At maximum rate the camera runs untriggered and frames are taken back to
                        // back until the imaging time is up.
                        if (CaptureRate.IsMaximum(s.ImageRate))
                        {
                            camera.SetTriggerModeON(false);
                            while (!stop.IsCancellationRequested && DateTime.Now < imagingStart.AddSeconds(s.ImagingDuration))
                            {
                                TakeFrame(folder, tiltLog, ref taken, ref missed);
                            }
                        }
                        else
                        {
                            camera.SetTriggerModeON(true);
                            scheduled = CaptureRate.ScheduledFrameCount(s.ImageRate, s.ImagingDuration);
                            double interval = CaptureRate.IntervalSeconds(s.ImageRate);
                            for (int i = 0; i < scheduled; i++)
                            {
                                // Frame i is due at imagingStart + i × interval; with a 2 s
                                // interval the frames fall at 0, 2, 4 s and so on. A cancel breaks
                                // out rather than returning, so the tilt log is closed and the
                                // metadata is still written.
                                if (!WaitUntil(imagingStart.AddSeconds(i * interval), stop)) break;
                                camera.SendTrigger();
                                TakeFrame(folder, tiltLog, ref taken, ref missed);
                            }
                        }
                    }
                }
            }
            finally
            {
                // Also when the program is stopped part way: nothing is left running.
                if (acquiring)
                {
                    // Runs on every exit path, including a cancelled wait: acquisition and video
                    // are closed only if they were started, and lights and pumps are always sent
                    // off when the board is present.
                    camera.EndAcquisition();
                    camera.CloseVideo();
                }
                if (AuxBoardPresent)
                {
                    auxBoard.SetLEDPower(false);
                    if (flushing) auxBoard.SetFlushPumpPower(false);
                    auxBoard.SetDoorPumpPower(false);
                }
            }

            DateTime end = DateTime.Now;
            double? battery = SusiHardwareMonitor.GetCmosBatteryVoltage();
            // Written after a completed experiment or a cancel during imaging, with the frames
            // taken so far.
            File.WriteAllLines(Path.Combine(folder, "metadata.txt"), new string[]
            {
                string.Format("Experiment number: {0}", s.NumExperiementsConducted + 1),
                string.Format("Run start: {0:yyyy/MM/dd HH:mm:ss}", s.StartDateTime),
                string.Format("Experiment start: {0:yyyy/MM/dd HH:mm:ss}", start),
                string.Format("Experiment end: {0:yyyy/MM/dd HH:mm:ss}", end),
                string.Format("Camera: {0}, serial number {1}", s.Camera1Name, CameraPresent ? camera.GetSerialNumber() : "(none)"),
                string.Format("Capture rate: {0}", CaptureRate.Describe(s.ImageRate)),
                string.Format("Frames scheduled: {0}", CaptureRate.IsMaximum(s.ImageRate) ? "as many as possible" : scheduled.ToString()),
                string.Format("Frames taken: {0} ({1} missed)", taken, missed),
                string.Format("Image format: {0}", s.ImageFileFormat),
                string.Format("Video format: {0}", s.VideoFileFormat),
                TiltCompensation.FromSettings().Describe(),
                string.Format("Endcap voltage: {0:0.00} V", status.EndcapVoltage),
                string.Format("CMOS battery voltage: {0}", battery.HasValue ? battery.Value.ToString("0.000") + " V" : "not available")
            });
            Globals.WriteStatus(string.Format("Experiment {0} ended: {1} frame(s) taken, {2} missed", s.NumExperiementsConducted + 1, taken, missed));
            // False when a stop came during imaging; RunProgram then returns without counting the
            // experiment.
            return !stop.IsCancellationRequested;
        }

        /// <summary>
        /// Captures one frame, saves it, adds it to the video, and logs the tilt beside it.
        /// </summary>
        private void TakeFrame(string folder, StreamWriter tiltLog, ref int taken, ref int missed)
        {
            Properties.Settings s = Properties.Settings.Default;
            IManagedImage image = camera.CaptureImage();
            if (image == null)
            {
                // A failed capture counts as missed and adds no row to the tilt log.
                missed++;
                return;
            }

            DateTime time = camera.GetLastImageTimestamp(DateTime.Now);
            // Names carry the timestamp to the millisecond, so frames in the same second still get
            // distinct files.
            string name = string.Format("{0}_{1:yyyyMMdd_HHmmss_fff}", s.Camera1Name, time);
            camera.SaveImage(image, Path.Combine(folder, name), s.ImageFileFormat);
            camera.AppendImageToVideo(image);
            image.Dispose();

            TiltValues tilt = TiltValues.Unavailable;
            // NaN marks tilt that was not read, so rows without a sensor are still written.
            tilt.X = double.NaN;
            tilt.Y = double.NaN;
            if (tiltSensorConnected) tilt = tiltSensor.GetTilt();
            // The invariant culture keeps a point as the decimal separator, so the commas in the
            // row stay column separators.
            tiltLog.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff},{1},{2},{3},{4},{5},{6},{7}",
                time, name, tilt.X, tilt.Y, tilt.RawX, tilt.RawY, tilt.TemperatureC, tilt.Compensated));
            taken++;
        }

        /// <summary>
        /// The run is over: paused, and unless sleep is disabled the instrument sleeps until it is
        /// woken by hand.
        /// </summary>
        private void Finish(CancellationToken stop, string reason)
        {
            // A run stopped by hand has already been paused, so it neither pauses again nor
            // sleeps.
            if (stop.IsCancellationRequested) return;
            Globals.WriteStatus(reason + "; the program is finished");
            // Invoke blocks until Pause has saved ProgramPaused as true, before any shutdown, so
            // the next start stays paused.
            Dispatcher.Invoke(new Action(() => Pause()));
            if (!Properties.Settings.Default.SleepDisabled)
            {
                Sleep(IndefiniteSleepSeconds());
            }
        }

        /// <summary>
        /// Sets the aux board's wake timer and shuts Windows down. False, and the instrument
        /// stays awake, when the timer could not be set.
        /// </summary>
        private bool Sleep(double seconds)
        {
            if (!AuxBoardPresent)
            {
                Globals.WriteStatus("No aux board: the instrument stays awake");
                return false;
            }
            if (!auxBoard.WakeIn(seconds))
            {
                Globals.WriteStatus("The aux board did not set its wake timer: the instrument stays awake");
                return false;
            }
            Globals.WriteStatus(string.Format("Sleeping until {0:yyyy/MM/dd HH:mm:ss}", DateTime.Now.AddSeconds(seconds)));
            // An immediate forced shutdown; returning true tells the caller to end the worker.
            Globals.SendOSCommand("shutdown /s /f /t 0", false);
            return true;
        }

        private static bool WaitFor(double seconds, CancellationToken stop)
        {
            return WaitUntil(DateTime.Now.AddSeconds(seconds), stop);
        }

        /// <summary>
        /// Waits, awake, until the time; false when the program was stopped first. Waits are taken
        /// a minute at the most, so a change of the clock is followed.
        /// </summary>
        private static bool WaitUntil(DateTime time, CancellationToken stop)
        {
            double remaining;
            // Each wait lasts at most a minute before the remaining time is computed again from
            // the clock. Example: for a time three minutes off, the loop waits 60 s three times,
            // and a clock change within that span is seen at the next pass.
            while (!stop.IsCancellationRequested && (remaining = (time - DateTime.Now).TotalMilliseconds) > 0)
            {
                stop.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(Math.Min(remaining, 60000)));
            }
            return !stop.IsCancellationRequested;
        }

        private static DateTime Later(DateTime a, DateTime b)
        {
            return a > b ? a : b;
        }
    }
}
