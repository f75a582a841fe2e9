using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AllaVia
{
    /// <summary>
    /// One experiment in a validated schedule, with enough history to explain its verdict
    /// to an operator who did not write the scheduler.
    /// </summary>
    public sealed class ScheduleEntry
    {
        /// <summary>
        /// The number is 1-based and follows sorted order. It is used in the operator messages.
        /// </summary>
        public int Number;
        public DateTime Start;
        public DateTime End;
        /// <summary>
        /// This is null for the last entry.
        /// </summary>
        public TimeSpan? GapToNext;
        public GapVerdict Verdict;
        public bool IsPast;
        public string Note;
    }

    public sealed class ScheduleParseResult
    {
        public List<DateTime> Times = new List<DateTime>();
        public List<string> Errors = new List<string>();
        public bool Ok { get { return Errors.Count == 0; } }
    }

    public sealed class ScheduleValidation
    {
        public List<ScheduleEntry> Entries = new List<ScheduleEntry>();
        public List<string> Errors = new List<string>();
        public List<string> Warnings = new List<string>();
        public List<string> Info = new List<string>();
        public int PastCount;
        /// <summary>
        /// Entries is empty only after an early return, and each early return also adds an error.
        /// </summary>
        public bool CanStart { get { return Errors.Count == 0 && Entries.Count > 0; } }
    }

    /// <summary>
    /// Parsing and sanity-checking of the experiment schedule.
    ///
    /// Kept free of any WPF, serial or network access so the tricky parts - reading a text
    /// box full of timestamps, and working out which of two adjacent experiments wins -
    /// can be tested in isolation. A wrong answer here means the machine wakes at the wrong
    /// time, which is exactly what this exists to prevent.
    /// </summary>
    public static class ExperimentSchedule
    {
        /// <summary>Separator between times in the stored single-line form.</summary>
        public const char StorageSeparator = ';';

        /// <summary>Canonical form: second resolution, so a round-tripped schedule still matches.</summary>
        public const string CanonicalFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>Cap against paste accidents; far more than any real schedule needs.</summary>
        public const int MaxEntries = 10000;

        private static readonly string[] AcceptedFormats = new[]
        {
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-dd HH:mm",
            "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-ddTHH:mm",
            "yyyy-MM-dd",
            "yyyy/MM/dd HH:mm:ss",
            "yyyy/MM/dd HH:mm",
            "yyyy/MM/dd",
        };

        /// <summary>
        /// Parses free text into a sorted, de-duplicated list of times.
        /// Accepts one-per-line (the text box form) or ';'-separated (the legacy single-line
        /// format), and ignores '#' comments. Never throws on bad input - every problem comes
        /// back as a line-numbered error so the operator can fix one line, not start over.
        /// </summary>
        public static ScheduleParseResult Parse(string text)
        {
            var result = new ScheduleParseResult();
            // Blank or null input gives an empty result that counts as Ok. Validate is what
            // rejects an empty schedule.
            if (string.IsNullOrWhiteSpace(text)) return result;

            // All line-ending styles are normalised first, so the reported line numbers match what
            // the operator sees in the text box.
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            int lineNumber = 0;
            foreach (string rawLine in lines)
            {
                lineNumber++;
                // One line may hold several ';'-separated times. Errors for all of them report the
                // same line number.
                foreach (string field in rawLine.Split(StorageSeparator))
                {
                    string token = field.Trim();
                    // A '#' only starts a comment at the beginning of a field. After a ';' it
                    // discards just that field, not the rest of the line.
                    if (token.Length == 0 || token[0] == '#') continue;

                    DateTime value;
                    if (TryParseTime(token, out value))
                    {
                        result.Times.Add(value);
                    }
                    else
                    {
                        result.Errors.Add(string.Format(
                            "Line {0}: could not read \"{1}\" as a date and time.", lineNumber, Shorten(token)));
                    }

                    // Once the cap is exceeded, the rest of the input is never read. What was
                    // collected so far is still returned sorted.
                    if (result.Times.Count > MaxEntries)
                    {
                        result.Errors.Add(string.Format(
                            "More than {0} entries; the schedule was truncated.", MaxEntries));
                        result.Times.Sort();
                        return result;
                    }
                }
            }

            // Duplicates are kept. Validate reports them as overlapping entries.
            result.Times.Sort();
            return result;
        }

        /// <summary>
        /// Reads one timestamp. Tolerant of the junk the old grid produced: a trailing comma,
        /// surrounding whitespace or quotes, and either ISO or invariant legacy formats.
        /// </summary>
        public static bool TryParseTime(string token, out DateTime value)
        {
            value = default(DateTime);
            if (string.IsNullOrWhiteSpace(token)) return false;

            if (TryParseOneField(token, out value)) return true;

            // A stray comma can leave "2026-05-28 13:45:00," wherever the value was CSV-quoted.
            int comma = token.IndexOf(',');
            // Only the text before the first comma is retried. A leading comma (position 0) is not
            // retried.
            if (comma > 0 && TryParseOneField(token.Substring(0, comma), out value)) return true;

            return false;
        }

        private static bool TryParseOneField(string field, out DateTime value)
        {
            string candidate = field.Trim();
            // Quotes are removed only as a matching pair around the whole value.
            if (candidate.Length >= 2 && candidate[0] == '"' && candidate[candidate.Length - 1] == '"')
            {
                candidate = candidate.Substring(1, candidate.Length - 2).Trim();
            }

            // The invariant ISO and slash formats are tried first, so their reading wins over any
            // culture-dependent one. Date-only forms give midnight.
            if (DateTime.TryParseExact(candidate, AcceptedFormats,
                                       CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
            {
                return true;
            }

            // Last resort: let the runtime's general parser have a go with the current culture.
            return DateTime.TryParse(candidate, CultureInfo.CurrentCulture, DateTimeStyles.None, out value);
        }

        /// <summary>One line per entry, canonical format, for the text box.</summary>
        public static string FormatForDisplay(IEnumerable<DateTime> times)
        {
            return string.Join(Environment.NewLine,
                               times.Select(t => t.ToString(CanonicalFormat, CultureInfo.InvariantCulture)));
        }

        /// <summary>The legacy single-line form, for settings-file export.</summary>
        public static string FormatForStorage(IEnumerable<DateTime> times)
        {
            return string.Join(StorageSeparator.ToString(),
                               times.Select(t => t.ToString(CanonicalFormat, CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Classifies every adjacent pair of experiments and collects the problems an operator
        /// needs to see before they are allowed to press Start.
        ///
        /// Errors disable Start. Warnings are shown but do not - a run whose last entry is in
        /// the past is legitimately "sleep once and finish", and that must stay possible.
        /// </summary>
        /// <param name="times">Experiment start times; need not be sorted.</param>
        /// <param name="experimentDurationSeconds">How long one measurement runs.</param>
        /// <param name="minSleepTimeSeconds">Shortest gap worth powering down for.</param>
        /// <param name="minAwakeTimeSeconds">How long to stay awake after waking, for settle-down.</param>
        /// <param name="advantechBootTimeSeconds">Advantech boot time, for the "continue" arithmetic.</param>
        /// <param name="now">Reference instant (injectable for tests).</param>
        /// <param name="sleepDisabled">When true, every gap is an implicit continue and only overlap matters.</param>
        public static ScheduleValidation Validate(
            IReadOnlyList<DateTime> times,
            double experimentDurationSeconds,
            double minSleepTimeSeconds,
            double minAwakeTimeSeconds,
            double advantechBootTimeSeconds,
            DateTime now,
            bool sleepDisabled)
        {
            var validation = new ScheduleValidation();

            if (times == null || times.Count == 0)
            {
                validation.Errors.Add("The schedule is empty. Add at least one experiment time.");
                return validation;
            }
            if (times.Count > MaxEntries)
            {
                validation.Errors.Add(string.Format("The schedule has {0} entries; the maximum is {1}.",
                                                    times.Count, MaxEntries));
                return validation;
            }
            // This is only a warning, so Start stays possible. With a non-positive duration, no
            // gap can count as an overlap.
            if (experimentDurationSeconds <= 0)
            {
                validation.Warnings.Add("The experiment duration is zero, so gap checking cannot be meaningful.");
            }

            // This sorts a copy, so the caller's list keeps its order and entry numbers follow the
            // sorted times.
            List<DateTime> ordered = times.OrderBy(t => t).ToList();

            // The Advantech wakes in time to boot before the first experiment.
            TimeSpan experimentDuration = TimeSpan.FromSeconds(experimentDurationSeconds);
            // The first wake is placed one boot time ahead of the earliest start, so the
            // instrument is booted when that run begins. For example, a first start of 10:00:00
            // with a 60 s boot gives 09:59:00.
            DateTime advantechOffTime = ordered[0].AddSeconds(-advantechBootTimeSeconds);

            for (int i = 0; i < ordered.Count; i++)
            {
                var entry = new ScheduleEntry
                {
                    Number = i + 1,
                    Start = ordered[i],
                    End = ordered[i].Add(experimentDuration),
                    IsPast = ordered[i] < now,
                };
                if (entry.IsPast) validation.PastCount++;

                // The instrument cannot sleep while a measurement is still running, and it must
                // stay awake AT LEAST min-awake-time after waking - a later experiment pushes
                // that floor further out, it never shortens it.
                DateTime safeToSleepFrom = Later(entry.End, advantechOffTime.AddSeconds(minAwakeTimeSeconds));

                // The last entry has no successor, so GapToNext stays null. The loop ends here,
                // and the code below never indexes past the list.
                if (i == ordered.Count - 1)
                {
                    entry.Verdict = GapVerdict.Last;
                    entry.Note = "last experiment";
                    validation.Entries.Add(entry);
                    break;
                }

                DateTime next = ordered[i + 1];
                TimeSpan gap = next - ordered[i];
                entry.GapToNext = gap;

                // A gap exactly equal to the duration is accepted, so back-to-back runs are
                // allowed. A zero gap is how duplicate times surface, because Parse keeps
                // duplicates. A zero or negative duration makes this test never true.
                if (gap < experimentDuration)
                {
                    entry.Verdict = GapVerdict.Overlaps;
                    entry.Note = gap == TimeSpan.Zero
                        ? "duplicate time"
                        : "needs " + Describe(experimentDuration) + ", only " + Describe(gap) + " available";
                    validation.Errors.Add(gap == TimeSpan.Zero
                        ? string.Format("Entries {0} and {1} are the same time ({2}).",
                                        entry.Number, entry.Number + 1, entry.Start.ToString(CanonicalFormat))
                        : string.Format("Entry {0} starts {1} after entry {2}, which needs {3} to finish.",
                                        entry.Number + 1, Describe(gap), entry.Number, Describe(experimentDuration)));
                    validation.Entries.Add(entry);
                    // An overlapping pair gets no sleep decision, and the wake reference is left
                    // unchanged.
                    continue;
                }

                // This is the time actually available for power-down, measured from the
                // safe-to-sleep point rather than from the run's end. With the numbers above and
                // the next run at 10:30:00, that is 1560 s, which is then compared against the
                // minimum sleep time.
                double sleepSeconds = (next - safeToSleepFrom).TotalSeconds;
                if (!sleepDisabled && sleepSeconds > minSleepTimeSeconds)
                {
                    entry.Verdict = GapVerdict.Sleeps;
                    entry.Note = "sleeps " + Describe(TimeSpan.FromSeconds(sleepSeconds));
                    // Sleeping means hand the instrument a fresh boot window ahead of the next run.
                    advantechOffTime = next.AddSeconds(-advantechBootTimeSeconds);
                }
                else
                {
                    entry.Verdict = GapVerdict.StaysAwake;
                    entry.Note = sleepDisabled
                        ? "stays awake (sleep disabled)"
                        : "stays awake, only " + Describe(TimeSpan.FromSeconds(Math.Max(0, sleepSeconds))) + " spare";
                }
                validation.Entries.Add(entry);
            }

            AddSummaryMessages(validation, ordered, minSleepTimeSeconds, advantechBootTimeSeconds, sleepDisabled, now);
            return validation;
        }

        private static void AddSummaryMessages(ScheduleValidation validation, List<DateTime> ordered,
                                               double minSleepTimeSeconds, double advantechBootTimeSeconds,
                                               bool sleepDisabled, DateTime now)
        {
            // A schedule made up entirely of past times cannot start. A partly past schedule only
            // warns, because TryGetNext skips the stale entries.
            if (validation.PastCount == ordered.Count)
            {
                validation.Errors.Add("Every entry is in the past, so no experiment would ever run.");
            }
            else if (validation.PastCount > 0)
            {
                // Warning, not error: an ongoing run legitimately skips entries that have
                // already happened rather than firing them all at once.
                validation.Warnings.Add(string.Format(
                    "{0} entr{1} in the past and will be skipped.",
                    validation.PastCount, validation.PastCount == 1 ? "y is" : "ies are"));
            }

            // The length of a sleep must leave room for the next boot. This rule only applies when
            // sleep is enabled.
            if (minSleepTimeSeconds <= advantechBootTimeSeconds && !sleepDisabled)
            {
                validation.Errors.Add("Min Sleep Time must be greater than the Advantech Boot Time.");
            }

            int continues = validation.Entries.Count(e => e.Verdict == GapVerdict.StaysAwake);
            if (continues > 0 && !sleepDisabled)
            {
                // Not a problem - an instrument that gets measured continuously must not power
                // down between runs - but it is the surprising case, so it is said out loud.
                validation.Info.Add(string.Format(
                    "{0} gap{1} too short to sleep; the instrument stays powered through {2}.",
                    continues, continues == 1 ? "" : "s", continues == 1 ? "it" : "them"));
            }

            string dstWarning = DescribeDaylightSavingRisk(ordered);
            if (dstWarning != null) validation.Warnings.Add(dstWarning);
        }

        /// <summary>
        /// Flags schedules that straddle a daylight-saving change.
        ///
        /// The Advantech wakes at an absolute instant, so the GAP the tool enforces is computed
        /// in real elapsed time and is correct across a clock change. What goes wrong is human:
        /// somebody reads "02:30 BEFORE the change" off the schedule and expects the sensor to
        /// be up then. It is not - that wall-clock time does not exist that day (spring) or
        /// happens twice (autumn).
        /// </summary>
        public static string DescribeDaylightSavingRisk(IReadOnlyList<DateTime> ordered)
        {
            if (ordered == null || ordered.Count == 0) return null;
            try
            {
                // Any exception from the zone lookups below falls through to a null result.
                TimeZoneInfo zone = TimeZoneInfo.Local;
                if (!zone.SupportsDaylightSavingTime) return null;

                var nonexistent = new List<DateTime>();
                var ambiguous = new List<DateTime>();
                foreach (DateTime local in ordered)
                {
                    // The time is treated as a plain wall-clock reading in the local zone when
                    // asking whether it is skipped or repeated.
                    DateTime unspecified = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
                    if (zone.IsInvalidTime(unspecified)) nonexistent.Add(local);
                    else if (zone.IsAmbiguousTime(unspecified)) ambiguous.Add(local);
                }

                if (nonexistent.Count > 0)
                {
                    return "Entry time " + nonexistent[0].ToString(CanonicalFormat)
                        + " does not exist in local time (clocks skip forward). Choose a different time.";
                }
                if (ambiguous.Count > 0)
                {
                    return "Entry time " + ambiguous[0].ToString(CanonicalFormat)
                        + " occurs twice in local time (clocks go back); the earlier occurrence will be used.";
                }

                // Only the first and last offsets are compared, so this catches a schedule whose
                // two ends fall on different sides of a change.
                bool spansChange = zone.GetUtcOffset(ordered[0]) != zone.GetUtcOffset(ordered[ordered.Count - 1]);
                if (spansChange)
                {
                    return "The schedule spans a daylight-saving change. Wake timing is computed in real"
                        + " elapsed time, so gaps will be honoured, but local clock times either side of"
                        + " the change differ by an hour.";
                }
            }
            catch
            {
                // Timezone data should never be missing, but never let a cosmetic warning
                // be the thing that stops the operator starting an experiment.
            }
            return null;
        }

        /// <summary>
        /// Which experiment to run next, given the position reached so far and what time it is now.
        ///
        /// Entries that have already started are skipped rather than fired late - firing a stale
        /// one would mean waking the sensor for data that no longer matches the logged
        /// clock-to-experiment mapping. "Already started" takes a small grace window so an
        /// experiment that simply begins a moment later, in real life, is never skipped.
        /// </summary>
        public static bool TryGetNext(IReadOnlyList<DateTime> times, int fromIndex, DateTime now,
                                      double graceSeconds, out int index, out int skipped)
        {
            skipped = 0;
            // A negative starting position is treated as 0.
            index = Math.Max(0, fromIndex);
            if (times == null) return false;

            // The grace window keeps a slightly late entry eligible. For example, with now =
            // 10:00:00 and 30 s grace, an entry at 09:59:45 is still returned, but one at 09:59:29
            // is skipped.
            DateTime cutoff = now.AddSeconds(-graceSeconds);
            while (index < times.Count && times[index] < cutoff)
            {
                index++;
                skipped++;
            }
            // When every remaining entry is stale, this returns false with index equal to Count,
            // and skipped holds the number passed over.
            return index < times.Count;
        }

        private static DateTime Later(DateTime a, DateTime b)
        {
            return a > b ? a : b;
        }

        /// <summary>Human-readable span: "45 s", "12.5 min", "3.2 h", "2.4 d"</summary>
        public static string Describe(TimeSpan span)
        {
            double seconds = Math.Abs(span.TotalSeconds);
            // Values just under each threshold stay in the smaller unit, so 89 s prints as seconds
            // and 5399 s as minutes.
            if (seconds < 90) return string.Format("{0} s", Math.Round(seconds));
            if (seconds < 90 * 60) return string.Format("{0} min", Math.Round(span.TotalMinutes, 1));
            if (seconds < 48 * 3600) return string.Format("{0} h", Math.Round(span.TotalHours, 1));
            return string.Format("{0} d", Math.Round(span.TotalDays, 1));
        }

        private static string Shorten(string value)
        {
            if (value == null) return string.Empty;
            // This keeps error messages readable when a whole paste lands in one field.
            return value.Length <= 30 ? value : value.Substring(0, 30) + "...";
        }
    }
}
