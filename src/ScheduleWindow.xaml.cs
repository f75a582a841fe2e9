/*
 * Shows a dialog where the operator edits a list of experiment start times, sees each one checked,
 * and saves them. Each refresh parses the box with ExperimentSchedule, validates the times against
 * the durations and sleep setting passed to the constructor, and rebuilds the preview rows,
 * messages and summary. Load, generate and tidy all work by rewriting the box text, so the preview
 * follows from that text alone. In read-only mode, used while a program runs, currentIndex marks
 * how many experiments have finished and the editing tools are hidden. OK stores the parsed times
 * in storage format in ScheduleText for the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace AllaVia
{
    public partial class ScheduleWindow : Window
    {
        /// <summary>
        /// Null until OK is pressed; then it holds the parsed times in storage format, with
        /// unreadable lines left out.
        /// </summary>
        public string ScheduleText
        {
            get;
            private set;
        }

        private readonly double experimentDurationSeconds;
        private readonly double minSleepTimeSeconds;
        private readonly double minAwakeTimeSeconds;
        private readonly double advantechBootTimeSeconds;
        private readonly bool sleepDisabled;
        /// <summary>
        /// Positive infinity means no limit. Any other value is compared with the number of
        /// entries, to warn when the run would stop before the schedule ends.
        /// </summary>
        private readonly double stopAfterExperiments;
        private readonly bool readOnly;
        /// <summary>
        /// -1 when nothing is running. Otherwise it is the count of finished experiments: entries
        /// numbered up to it show as done, the one numbered one above it as NEXT, and past-time
        /// highlighting is turned off.
        /// </summary>
        private readonly int currentIndex;
        private readonly ObservableCollection<PreviewRow> rows = new ObservableCollection<PreviewRow>();

        public ScheduleWindow(string initialText,
                              double experimentDurationSeconds,
                              double minSleepTimeSeconds,
                              double minAwakeTimeSeconds,
                              double advantechBootTimeSeconds,
                              bool sleepDisabled,
                              double stopAfterExperiments,
                              bool readOnly = false,
                              int currentIndex = -1)
        {
            InitializeComponent();
            this.experimentDurationSeconds = experimentDurationSeconds;
            this.minSleepTimeSeconds       = minSleepTimeSeconds;
            this.minAwakeTimeSeconds       = minAwakeTimeSeconds;
            this.advantechBootTimeSeconds  = advantechBootTimeSeconds;
            this.sleepDisabled             = sleepDisabled;
            this.stopAfterExperiments      = stopAfterExperiments;
            this.readOnly                  = readOnly;
            this.currentIndex              = currentIndex;

            if (readOnly)
            {
                // What the operator sees while a program is running.
                Title = "Experiment Schedule (running - view only)";
                ScheduleTextBox.IsReadOnly = true;
                ScheduleTextBox.Background = Brushes.WhiteSmoke;
                ToolButtonPanel.Visibility = Visibility.Collapsed;
                OkButton.Visibility        = Visibility.Collapsed;
                CancelButton.Content       = "Close";
                TimesHeading.Text          = "Experiment times";
                FormatHint.Visibility      = Visibility.Collapsed;
            }

            // The grid is bound to the collection once; Refresh only clears and refills it, and
            // the ObservableCollection passes those changes to the grid.
            PreviewGrid.ItemsSource = rows;

            var parsed = ExperimentSchedule.Parse(initialText);
            // An editable, empty schedule gets one entry at the default time, so the operator has
            // a line to start from; a read-only view shows the schedule as it is, even when it is
            // empty.
            if (!readOnly && parsed.Times.Count == 0)
            {
                parsed.Times.Add(DefaultFirstExperiment());
            }
            // The incoming text is rewritten in display form, the same form Tidy produces,
            // whatever format it arrived in.
            ScheduleTextBox.Text = ExperimentSchedule.FormatForDisplay(parsed.Times);
            // The generator's start time uses the same default and does not depend on the
            // schedule.
            GeneratorStart.Value = DefaultFirstExperiment();

            Refresh();
        }

        /// <summary>
        /// Uses local time: called at 22:15 on the 3rd, it returns 06:00 on the 4th.
        /// </summary>
        private static DateTime DefaultFirstExperiment()
        {
            // Six o'clock tomorrow.
            DateTime tomorrow = DateTime.Now.Date.AddDays(1);
            return tomorrow.AddHours(6);
        }

        private void ScheduleTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            Refresh();
        }

        /// <summary>
        /// Validate the text in the box and redraw the preview.
        /// </summary>
        private void Refresh()
        {
            // Rows are rebuilt from scratch on each call, so nothing from an earlier version of
            // the text survives.
            rows.Clear();

            var parsed     = ExperimentSchedule.Parse(ScheduleTextBox.Text);
            // Validation uses the current clock, so the same text can get different past flags on
            // later refreshes.
            var validation = ExperimentSchedule.Validate(parsed.Times,
                                                         experimentDurationSeconds,
                                                         minSleepTimeSeconds,
                                                         minAwakeTimeSeconds,
                                                         advantechBootTimeSeconds,
                                                         DateTime.Now,
                                                         sleepDisabled);

            foreach (var e in validation.Entries)
            {
                // Numbers are compared with currentIndex directly: with currentIndex 3, entries 1
                // to 3 are done and entry 4 is NEXT; with -1 neither flag is set.
                bool done = currentIndex >= 0 && e.Number <= currentIndex;
                bool next = currentIndex >= 0 && e.Number == currentIndex + 1;
                // Only an Overlaps verdict sets IsError. Past highlighting is used only when no
                // run is in progress, because during a run the done and next flags take its place.
                rows.Add(new PreviewRow
                {
                    Number    = e.Number,
                    StateText = done ? "done" : (next ? "NEXT" : string.Empty),
                    StartText = e.Start.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    EndText   = e.End.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                    GapText   = e.GapToNext.HasValue ? ExperimentSchedule.Describe(e.GapToNext.Value) : "-",
                    Note      = e.Note,
                    IsError   = (e.Verdict == GapVerdict.Overlaps),
                    IsPast    = (currentIndex < 0) && e.IsPast,
                    IsDone    = done,
                    IsNext    = next
                });
            }

            // Messages go in this order: parse errors, validation errors, warnings, the stop-limit
            // message, then notes. Each prefix is padded to eight characters so the message texts
            // line up.
            var messages = new List<string>();
            messages.AddRange(parsed.Errors.Select(m => "ERROR   " + m));
            messages.AddRange(validation.Errors.Select(m => "ERROR   " + m));
            messages.AddRange(validation.Warnings.Select(m => "WARNING " + m));

            if (!double.IsPositiveInfinity(stopAfterExperiments) && validation.Entries.Count > 0)
            {
                // With 8 entries, a limit of 5 gives a warning that only 5 will run, and a limit
                // of 10 gives a note instead. The {0:0.#} format shows a whole-number limit
                // without a decimal part.
                if (stopAfterExperiments < validation.Entries.Count)
                {
                    messages.Add(string.Format(
                        "WARNING Stop Program After is set to {0:0.#}, so only the first " +
                        "{0:0.#} of these {1} experiments will run. Clear that box to run " +
                        "the whole schedule.",
                        stopAfterExperiments, validation.Entries.Count));
                }
                else
                {
                    messages.Add(string.Format(
                        "NOTE    Stop Program After is set to {0:0.#}, which is more than " +
                        "the {1} experiments scheduled, so the schedule decides when the " +
                        "run ends.",
                        stopAfterExperiments, validation.Entries.Count));
                }
            }

            messages.AddRange(validation.Info.Select(m => "NOTE    " + m));

            MessagesText.Text = messages.Count > 0 ? string.Join(Environment.NewLine, messages) : "No problems found.";
            // The text turns red only for parse errors or a validation result that cannot start;
            // warnings alone leave it black.
            bool bad = (parsed.Errors.Count > 0) || !validation.CanStart;
            MessagesText.Foreground = bad ? Brushes.DarkRed : Brushes.Black;

            SummaryText.Text = BuildSummary(validation);

            // Save is always allowed.
            OkButton.IsEnabled = true;
        }

        /// <summary>
        /// Builds one of two forms. Before a run it gives the count and the span from the first to
        /// the last start. During a run it gives progress and the next start.
        /// </summary>
        private string BuildSummary(ScheduleValidation validation)
        {
            if (validation.Entries.Count == 0)
            {
                return "No experiments entered.";
            }

            // First and last are taken by position in the validated list.
            DateTime firstStart = validation.Entries.First().Start;
            DateTime lastStart  = validation.Entries.Last().Start;

            string s;
            if (currentIndex < 0)
            {
                s = string.Format("{0} experiment{1}", validation.Entries.Count,
                    validation.Entries.Count == 1 ? "" : "s");
                s += "   " + firstStart.ToString("d MMM HH:mm", CultureInfo.InvariantCulture);
                s += " to " + lastStart.ToString("d MMM HH:mm", CultureInfo.InvariantCulture);
            }
            else
            {
                // completed is capped at the entry count, so a currentIndex past the end gives
                // "nothing left to run" instead of an out-of-range index. With currentIndex 2 and
                // 5 entries, Entries[2], the third entry, is named as next.
                int completed = Math.Min(currentIndex, validation.Entries.Count);
                s = string.Format("{0} of {1} complete", completed, validation.Entries.Count);
                s += (completed < validation.Entries.Count)
                    ? ("   next " + validation.Entries[completed].Start.ToString("d MMM HH:mm", CultureInfo.InvariantCulture))
                    : "   nothing left to run";
            }
            return s;
        }

        /// <summary>
        /// Load times from a text or CSV file into the text box, replacing what
        /// is there.
        /// </summary>
        private void LoadFileButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title  = "Load experiment times",
                Filter = "Text and CSV files (*.txt;*.csv)|*.txt;*.csv|All files (*.*)|*.*"
            };

            // Cancelling here, or at the replace prompt below, leaves the box untouched. The
            // prompt appears only when the box already holds non-blank text.
            bool? gotFile = dialog.ShowDialog(this);
            if (gotFile != true)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(ScheduleTextBox.Text))
            {
                MessageBoxResult r = MessageBox.Show("Replace the times currently listed?", "Load File",
                                                     MessageBoxButton.OKCancel, MessageBoxImage.Question);
                if (r != MessageBoxResult.OK)
                {
                    return;
                }
            }

            try
            {
                // If the read fails, the message box is shown and the previous text stays in the
                // box.
                ScheduleTextBox.Text = File.ReadAllText(dialog.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not read " + dialog.FileName + ":\n\n" + ex.Message,
                                "Load File", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private void GenerateButton_Click(object sender, RoutedEventArgs e)
        {
            GeneratorPanel.Visibility = Visibility.Visible;
        }

        private void GeneratorCloseButton_Click(object sender, RoutedEventArgs e)
        {
            GeneratorPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Add a number of experiments at a fixed interval after the ones
        /// already listed, starting at the time chosen in the generator.
        /// </summary>
        private void GeneratorAppendButton_Click(object sender, RoutedEventArgs e)
        {
            // The checks run in order and stop at the first failure: start time, interval, count,
            // then the entry limit.
            if (!GeneratorStart.Value.HasValue)
            {
                MessageBox.Show("Enter the time of the first experiment.", "Generate",
                                MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            double interval;
            // The interval is read in the current culture, so a decimal comma is accepted wherever
            // that culture uses one.
            if (!double.TryParse(GeneratorEvery.Text, NumberStyles.Float,
                                 CultureInfo.CurrentCulture, out interval) || (interval <= 0))
            {
                MessageBox.Show("The interval must be a number greater than zero.", "Generate",
                                MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            int count;
            if (!int.TryParse(GeneratorCount.Text, NumberStyles.Integer,
                              CultureInfo.CurrentCulture, out count) || (count <= 0))
            {
                MessageBox.Show("The count must be a whole number greater than zero.", "Generate",
                                MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // The limit counts only existing lines that parse, because it uses the parsed times
            // rather than the raw line count.
            int existing = ExperimentSchedule.Parse(ScheduleTextBox.Text).Times.Count;
            if (existing + count > ExperimentSchedule.MaxEntries)
            {
                MessageBox.Show(string.Format("That would make {0} entries; the maximum is {1}.",
                                existing + count, ExperimentSchedule.MaxEntries), "Generate",
                                MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            TimeSpan step;
            // Index 0 means minutes and 2 means days; anything else, including no selection, means
            // hours.
            switch (GeneratorUnit.SelectedIndex)
            {
                case 0: step = TimeSpan.FromMinutes(interval); break;
                case 2: step = TimeSpan.FromDays(interval);    break;
                default: step = TimeSpan.FromHours(interval);  break;
            }

            var times = new List<DateTime>();
            // With a start of 06:00, an interval of 1.5 hours and a count of 3, this gives 06:00,
            // 07:30 and 09:00. The time after the last one is computed but not added.
            DateTime t = GeneratorStart.Value.Value;
            for (int n = 0; n < count; n++)
            {
                times.Add(t);
                t = t.Add(step);
            }

            string addition = ExperimentSchedule.FormatForDisplay(times);

            // A new batch goes after what is already listed. An empty box simply
            // gets these as its first entries, with no blank line ahead of them.
            ScheduleTextBox.Text = string.IsNullOrWhiteSpace(ScheduleTextBox.Text)
                ? addition
                : ScheduleTextBox.Text.TrimEnd() + Environment.NewLine + addition;
            // Scrolls so the newly added batch is visible.
            ScheduleTextBox.ScrollToEnd();
        }

        /// <summary>
        /// Rewrite the list in the display format, dropping lines that could
        /// not be read.
        /// </summary>
        private void TidyButton_Click(object sender, RoutedEventArgs e)
        {
            // Lines that cannot be read are dropped only after the operator agrees; with no parse
            // errors, the box is rewritten without asking.
            var parsed = ExperimentSchedule.Parse(ScheduleTextBox.Text);
            if ((parsed.Errors.Count > 0) &&
                (MessageBox.Show("Some lines could not be read and will be discarded. Continue?",
                                 "Tidy", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation)
                 != MessageBoxResult.OK))
            {
                return;
            }

            ScheduleTextBox.Text = ExperimentSchedule.FormatForDisplay(parsed.Times);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // The operator can still save despite parse errors, but only the lines that parsed are
            // kept.
            var parsed = ExperimentSchedule.Parse(ScheduleTextBox.Text);
            if ((parsed.Errors.Count > 0) &&
                (MessageBox.Show("Some lines could not be read and will not be saved. Save anyway?",
                                 "Experiment Schedule", MessageBoxButton.OKCancel,
                                 MessageBoxImage.Exclamation) != MessageBoxResult.OK))
            {
                return;
            }

            ScheduleText = ExperimentSchedule.FormatForStorage(parsed.Times);
            // Setting DialogResult closes the dialog; the caller then reads ScheduleText.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // ScheduleText is left unset, so the caller has nothing to save.
            DialogResult = false;
        }

        /// <summary>
        /// Reformat the box as <see cref="TidyButton_Click"/> would, for the unit
        /// tests.
        /// </summary>
        internal void TidyForTesting()
        {
            // Does the same as Tidy but without the prompt, so unreadable lines are dropped
            // silently.
            var parsed = ExperimentSchedule.Parse(ScheduleTextBox.Text);
            ScheduleTextBox.Text = ExperimentSchedule.FormatForDisplay(parsed.Times);
        }

        /// <summary>
        /// What <see cref="OkButton_Click"/> would save, without the dialog
        /// result, for the unit tests.
        /// </summary>
        internal string SaveTextForTesting()
        {
            // Returns the storage text without setting ScheduleText or DialogResult, and without
            // the prompt.
            var parsed = ExperimentSchedule.Parse(ScheduleTextBox.Text);
            return ExperimentSchedule.FormatForStorage(parsed.Times);
        }

        /// <summary>One row of the preview grid.</summary>
        private sealed class PreviewRow
        {
            public int    Number    { get; set; }
            /// <summary>
            /// Holds "done", "NEXT" or an empty string; IsDone and IsNext carry the same state as
            /// flags.
            /// </summary>
            public string StateText { get; set; }
            public string StartText { get; set; }
            /// <summary>
            /// Holds only the time of day, while StartText also includes the date.
            /// </summary>
            public string EndText   { get; set; }
            public string GapText   { get; set; }
            public string Note      { get; set; }
            public bool   IsError   { get; set; }
            /// <summary>
            /// Always false while a run is in progress, since Refresh only sets it when
            /// currentIndex is negative.
            /// </summary>
            public bool   IsPast    { get; set; }
            public bool   IsDone    { get; set; }
            public bool   IsNext    { get; set; }
        }
    }
}
