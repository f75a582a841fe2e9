using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AllaVia
{
    /// <summary>
    /// Checks the schedule parsing, validation and selection rules.
    /// </summary>
    public static class ScheduleSelfTest
    {
        // Timing assumed by these tests, matching a typical 5 minute measurement with flush
        // turned on.
        private const double FlushDuration = 30;
        /// <summary>
        /// Together with the other three parts this sums to ExperimentDuration; the boundary and
        /// overlap checks below rely on the 341 s total.
        /// </summary>
        private const double StabilizationDelay = 5;
        private const double ImagingDuration = 300;
        private const double PumpStagger = 6;
        private const double ExperimentDuration = FlushDuration + StabilizationDelay + ImagingDuration + PumpStagger;   // 341
        /// <summary>
        /// MinSleep must be at least BootTime, otherwise Validate reports the "Min Sleep Time"
        /// error.
        /// </summary>
        private const double MinSleep = 120;
        private const double MinAwake = 120;
        private const double BootTime = 40;
        /// <summary>
        /// Seconds after an entry's start during which TryGetNext still runs it late; the selection
        /// checks use 30 s (inside) and 90 s (outside).
        /// </summary>
        private const double Grace = 60;

        /// <summary>
        /// Runs every check. Each result goes through <paramref name="check"/>, which counts
        /// passes and failures and prints them.
        /// </summary>
        public static void Run(Action<string> line, Action<bool, string, string> check)
        {
            // Each group reports through the same check delegate, so a failure in one group does
            // not stop the later groups.
            ParsingChecks(check);
            ValidationChecks(check);
            SelectionChecks(check);
            LoopSimulationChecks(check);
            DaylightSavingChecks(line, check);
            WorkedExample(line);
        }

        // ---------------------------------------------------------------------------
        // Parsing
        // ---------------------------------------------------------------------------

        private static void ParsingChecks(Action<bool, string, string> check)
        {
            // Mixed formats, sloppy layout, a comment, blank lines and a trailing date-only line.
            const string editorText = "2026-08-10 06:00:00\n"
                                    + "2026-08-10 12:00\n"
                                    + "\n"
                                    + "# a comment line\n"
                                    + "2026-08-11T06:00\n"
                                    + "  2026-08-12  \n";

            // Six lines give four times: the blank line and the "#" line are neither times nor
            // errors.
            ScheduleParseResult parsed = ExperimentSchedule.Parse(editorText);
            check(parsed.Ok, "parse: mixed accepted formats, blanks and comments", string.Join(" | ", parsed.Errors));
            check(parsed.Times.Count == 4, $"parse: 4 times read (got {parsed.Times.Count})", "wrong count");
            check(parsed.Times.SequenceEqual(parsed.Times.OrderBy(t => t)), "parse: result is sorted", "not sorted");
            // The last line is padded with spaces and has no time, so this also shows that
            // surrounding whitespace is trimmed.
            check(parsed.Times.Contains(new DateTime(2026, 8, 12, 0, 0, 0)), "parse: a bare date becomes midnight", "date-only entry wrong");

            // Bad lines report their line number and do not block the good ones.
            ScheduleParseResult withErrors = ExperimentSchedule.Parse("2026-08-10 06:00\nnot a date\n2026-13-45");
            check(withErrors.Errors.Count == 2, $"parse: 2 unreadable lines reported (got {withErrors.Errors.Count})", "wrong error count");
            check(withErrors.Times.Count == 1, "parse: readable lines still returned", "good lines were discarded");
            // Line 1 is valid, so the first error must come from line 2. Line 3 has month 13 and
            // day 45, so it fails as well.
            check(withErrors.Errors.Count > 0 && withErrors.Errors[0].StartsWith("Line 2:", StringComparison.Ordinal), "parse: errors carry the line number", withErrors.Errors.Count > 0 ? withErrors.Errors[0] : "(none)");

            // Round trip through the storage format.
            List<DateTime> original = new List<DateTime>
            {
                new DateTime(2026, 8, 10, 6, 0, 0),
                new DateTime(2026, 8, 10, 18, 30, 45)
            };
            string stored = ExperimentSchedule.FormatForStorage(original);
            ScheduleParseResult roundTrip = ExperimentSchedule.Parse(stored);
            // The second time has 45 seconds, so a storage format that dropped seconds would fail
            // this exact comparison.
            check(roundTrip.Ok && roundTrip.Times.SequenceEqual(original), "parse: storage round trip is exact", "got \"" + stored + "\"");

            // The multi-line display form must read back unchanged.
            ScheduleParseResult fromDisplay = ExperimentSchedule.Parse(ExperimentSchedule.FormatForDisplay(original));
            check(fromDisplay.Times.SequenceEqual(original), "parse: display round trip is exact", "display form did not round trip");

            // Empty input is valid: it just means no experiments.
            check(ExperimentSchedule.Parse("").Times.Count == 0 && ExperimentSchedule.Parse("").Ok,
                "parse: empty text is empty, not an error", "empty input mishandled");

            // CSV rows that carry an extra column must be accepted and that column ignored.
            ScheduleParseResult csv = ExperimentSchedule.Parse(
                "2026-08-10 06:00,first cast\n" +
                "\"2026-08-10 12:00\",\"second, with a comma\"\n" +
                "2026-08-10 18:00\n");
            check(csv.Ok && csv.Times.Count == 3, $"parse: CSV rows with extra columns (got {csv.Times.Count}, {csv.Errors.Count} error(s))", string.Join(" | ", csv.Errors));
            check(csv.Times.Count == 3 && csv.Times[1] == new DateTime(2026, 8, 10, 12, 0, 0), "parse: a quoted CSV field is unquoted", "quoted field mishandled");

            // A date with a comma in it must not be mistaken for two date columns.
            bool commaInDate = ExperimentSchedule.TryParseTime("August 10, 2026 06:00", out DateTime commaParsed);
            // Passes if the text is rejected or is read as the full date. It fails only if the
            // text is read as some other time, for example a date cut short at the comma.
            check(!commaInDate || commaParsed == new DateTime(2026, 8, 10, 6, 0, 0),
                "parse: a date containing a comma is not cut in half", $"got {commaParsed:yyyy-MM-dd HH:mm}");

            // A header row is reported, not silently dropped.
            ScheduleParseResult headed = ExperimentSchedule.Parse("Time,Notes\n2026-08-10 06:00,x\n");
            // "Time" cannot be read as a date, so the header counts as an error on line 1 while
            // the data row still parses.
            check(headed.Times.Count == 1 && headed.Errors.Count == 1 && headed.Errors[0].StartsWith("Line 1:", StringComparison.Ordinal),
                "parse: a CSV header row is reported as an unreadable line 1", string.Join(" | ", headed.Errors));
        }

        // ---------------------------------------------------------------------------
        // Validation
        // ---------------------------------------------------------------------------

        private static ScheduleValidation Validate(params DateTime[] times)
            => ExperimentSchedule.Validate(times, ExperimentDuration, MinSleep, MinAwake, BootTime, Now, false);

        /// <summary>
        /// Validate always uses the fixed Now (05:00 on 10 Aug), so t0 at 06:00 is in the future
        /// and no past-entry warning is raised.
        /// </summary>
        private static void ValidationChecks(Action<bool, string, string> check)
        {
            DateTime t0 = new DateTime(2026, 8, 10, 6, 0, 0);

            // Exactly six hours apart is fine, and that gap is long enough to sleep.
            ScheduleValidation ok = Validate(t0, t0.AddHours(6), t0.AddHours(12));
            check(ok.CanStart, "validate: 6 h spacing is startable", string.Join(" | ", ok.Errors));
            check(ok.Entries.Take(2).All(e => e.Verdict == GapVerdict.Sleeps), "validate: 6 h gaps are marked as sleeping", "expected Sleeps");
            check(ok.Entries.Last().Verdict == GapVerdict.Last, "validate: final entry marked Last", "expected Last");

            // Back to back with zero overlap is allowed; the instrument must simply not sleep.
            ScheduleValidation boundary = Validate(t0, t0.AddSeconds(ExperimentDuration));
            check(boundary.CanStart, "validate: a gap exactly equal to the duration is allowed", string.Join(" | ", boundary.Errors));
            check(boundary.Entries[0].Verdict == GapVerdict.StaysAwake, "validate: that gap stays awake rather than sleeping", "expected StaysAwake");

            // One second too tight is an overlap and blocks the start.
            ScheduleValidation overlap = Validate(t0, t0.AddSeconds(340));
            check(!overlap.CanStart, "validate: one second too short blocks the start", "should not be startable");
            check(overlap.Entries[0].Verdict == GapVerdict.Overlaps, "validate: the offending entry is marked Overlaps", "expected Overlaps");
            check(overlap.Errors.Count > 0 && overlap.Errors[0].Contains("Entry 2"), "validate: the error names the entry", overlap.Errors.FirstOrDefault() ?? "(none)");

            // Identical times overlap as well.
            ScheduleValidation duplicate = Validate(t0, t0);
            check(!duplicate.CanStart && duplicate.Errors.Count > 0 && duplicate.Errors[0].Contains("same time"), "validate: duplicate times are reported as duplicates", duplicate.Errors.FirstOrDefault() ?? "(none)");

            // Unsorted input is sorted before checking, so order does not reveal mistakes.
            ScheduleValidation unsorted = Validate(t0.AddHours(12), t0, t0.AddHours(6));
            check(unsorted.CanStart && unsorted.Entries[0].Start == t0, "validate: unsorted input is ordered before checking", "ordering not applied");

            // Past entries warn but do not block.
            ScheduleValidation withPast = Validate(Now.AddHours(-2), Now.AddHours(2));
            check(withPast.CanStart && withPast.PastCount == 1 && withPast.Warnings.Any(w => w.Contains("past")),
                "validate: a past entry warns but still starts", "expected a warning and PastCount 1");

            // A schedule that is entirely in the past is a real problem and blocks.
            ScheduleValidation allPast = Validate(Now.AddHours(-4), Now.AddHours(-2));
            check(!allPast.CanStart && allPast.Errors.Any(e => e.Contains("past")),
                "validate: an entirely past schedule blocks", "should not be startable");

            // Empty schedule.
            ScheduleValidation empty = ExperimentSchedule.Validate(new List<DateTime>(), ExperimentDuration,
                MinSleep, MinAwake, BootTime, Now, false);
            check(!empty.CanStart, "validate: an empty schedule blocks", "should not be startable");

            // Minimum sleep shorter than boot time.
            ScheduleValidation badSleep = ExperimentSchedule.Validate(new List<DateTime> { t0, t0.AddHours(6) },
                ExperimentDuration, 30, MinAwake, BootTime, Now, false);
            check(!badSleep.CanStart && badSleep.Errors.Any(e => e.Contains("Min Sleep Time")),
                "validate: min sleep below boot time blocks", "expected the min-sleep error");

            // The minimum awake window is counted from when the instrument has booted again,
            // not from the end of the experiment.
            ScheduleValidation fromBootBoundary = ExperimentSchedule.Validate(
                new List<DateTime> { t0, t0.AddSeconds(700) },
                ExperimentDuration, MinSleep, 600, BootTime, Now, false);
            check(fromBootBoundary.Entries[0].Verdict == GapVerdict.Sleeps,
                "validate: min awake time is applied from boot, not from experiment end",
                $"verdict was {fromBootBoundary.Entries[0].Verdict}");

            // A gap inside the minimum awake window must stay awake.
            ScheduleValidation justInside = ExperimentSchedule.Validate(
                new List<DateTime> { t0, t0.AddSeconds(650) },
                ExperimentDuration, MinSleep, 600, BootTime, Now, false);
            check(justInside.Entries[0].Verdict == GapVerdict.StaysAwake,
                "validate: a gap inside the minimum awake window stays awake",
                $"verdict was {justInside.Entries[0].Verdict}");

            // Sleep turned off keeps the instrument awake through a 6 h gap.
            ScheduleValidation noSleep = ExperimentSchedule.Validate(new List<DateTime> { t0, t0.AddHours(6) },
                ExperimentDuration, MinSleep, MinAwake, BootTime, Now, true);
            check(noSleep.Entries[0].Verdict == GapVerdict.StaysAwake,
                "validate: sleep disabled keeps the instrument awake through long gaps",
                $"verdict was {noSleep.Entries[0].Verdict}");

            // 12 hours apart is comfortable for a 341 s experiment.
            ScheduleValidation normal = Validate(t0, t0.AddHours(12), t0.AddHours(24));
            check(normal.Entries.Take(2).All(e => e.Verdict == GapVerdict.Sleeps), "validate: 12 h spacing sleeps through every gap", "expected Sleeps");

            // All overlaps are reported, not just the first.
            ScheduleValidation multiple = Validate(t0, t0.AddSeconds(10), t0.AddHours(6), t0.AddHours(6).AddSeconds(10));
            check(multiple.Errors.Count == 2, $"validate: all overlaps reported together (got {multiple.Errors.Count})", "expected 2 errors");
        }

        // ---------------------------------------------------------------------------
        // Selection of the next entry
        // ---------------------------------------------------------------------------

        private static void SelectionChecks(Action<bool, string, string> check)
        {
            List<DateTime> times = new List<DateTime>
            {
                new DateTime(2026, 8, 10, 6, 0, 0),
                new DateTime(2026, 8, 10, 12, 0, 0),
                new DateTime(2026, 8, 10, 18, 0, 0)
            };

            // Before the first entry: wait for it.
            bool early = ExperimentSchedule.TryGetNext(times, 0, new DateTime(2026, 8, 10, 5, 0, 0), Grace, out int index, out int skipped);
            check(early && index == 0 && skipped == 0, "select: before the first entry picks entry 1", $"index {index}, skipped {skipped}");

            // Powered off through the 6 h and 12 h entries: the experiments cannot be repeated.
            bool afterMissed = ExperimentSchedule.TryGetNext(times, 0, new DateTime(2026, 8, 10, 13, 0, 0), Grace, out index, out skipped);
            check(afterMissed && index == 2 && skipped == 2, "select: powered off past two entries skips both", $"index {index}, skipped {skipped}");

            // Within the grace window the due entry is still run, late.
            bool graced = ExperimentSchedule.TryGetNext(times, 0, new DateTime(2026, 8, 10, 6, 0, 30), Grace, out index, out skipped);
            check(graced && index == 0 && skipped == 0, "select: 30 s late still runs the due entry", $"index {index}, skipped {skipped}");

            // Past the grace window the due entry is abandoned.
            bool lapsed = ExperimentSchedule.TryGetNext(times, 0, new DateTime(2026, 8, 10, 6, 1, 30), Grace, out index, out skipped);
            check(lapsed && index == 1 && skipped == 1, "select: 90 s late abandons it and moves on", $"index {index}, skipped {skipped}");

            // Nothing left at all.
            bool none = ExperimentSchedule.TryGetNext(times, 0, new DateTime(2026, 8, 11, 0, 0, 0), Grace, out index, out skipped);
            // skipped counts every entry passed over, here all three, even though TryGetNext
            // returns false.
            check(!none && skipped == 3, "select: past the end reports exhausted", $"index {index}, skipped {skipped}");

            // A starting index beyond the end is also exhausted.
            check(!ExperimentSchedule.TryGetNext(times, 3, new DateTime(2026, 8, 10, 5, 0, 0), Grace, out _, out _),
                "select: an index past the end reports exhausted", "expected exhausted");

            // Resuming from a later index honours that index rather than restarting at zero.
            bool resumed = ExperimentSchedule.TryGetNext(times, 1, new DateTime(2026, 8, 10, 5, 0, 0), Grace, out index, out _);
            check(resumed && index == 1, "select: resumes from the stored index rather than restarting", $"index {index}");

            // Empty schedule.
            check(!ExperimentSchedule.TryGetNext(new List<DateTime>(), 0, Now, Grace, out _, out _), "select: an empty schedule reports exhausted", "expected exhausted");
        }

        private static DateTime At(double hoursFromMidnight)
            => new DateTime(2026, 8, 10).AddHours(hoursFromMidnight);

        // ---------------------------------------------------------------------------
        // The run loop, simulated
        // ---------------------------------------------------------------------------
        //
        // Steps a clock from entry to entry and asks TryGetNext for the next one. It assumes
        // every experiment runs its full duration.
        //
        // It returns the entries it actually executed, in order, so a check can assert
        // "nothing replayed" and "everything after the gap still ran".

        private static List<DateTime> SimulateLoop(IReadOnlyList<DateTime> times, DateTime clock,
                                                   DateTime? resumeAfterOutage, double experimentDuration = ExperimentDuration)
        {
            List<DateTime> executed = new List<DateTime>();
            int index = 0;
            // With no outage set, the flag starts as consumed, so the clock is never reset.
            bool outageConsumed = !resumeAfterOutage.HasValue;

            // A cap of 200 iterations keeps a fault in TryGetNext that never advances or exhausts
            // from hanging the test.
            for (int guard = 0; guard < 200; guard++)
            {
                // TryGetNext writes the chosen index back into index; the skip count is not needed
                // here.
                if (!ExperimentSchedule.TryGetNext(times, index, clock, Grace, out index, out _))
                {
                    break;
                }

                // Waiting for a future entry is simulated by moving the clock to it.
                if (clock < times[index])
                {
                    clock = times[index];
                }

                executed.Add(times[index]);
                clock = clock.AddSeconds(experimentDuration);
                // Move past the entry just run so it cannot be picked again if the clock is still
                // within its grace window.
                index++;

                // During this period the instrument was switched off; afterwards the loop
                // begins again from wherever it should be, skipping what it missed.
                if (!outageConsumed)
                {
                    // The outage always starts after the first executed entry, so everything
                    // between its end and this time counts as missed.
                    clock = resumeAfterOutage.Value;
                    outageConsumed = true;
                }
            }

            return executed;
        }

        private static void LoopSimulationChecks(Action<bool, string, string> check)
        {
            List<DateTime> every6h = new List<DateTime> { At(6), At(12), At(18), At(24) };

            // Normal run: every entry, in order, nothing skipped.
            var normal = SimulateLoop(every6h, At(5), null);
            check(normal.SequenceEqual(every6h), "loop: an uninterrupted run executes every entry exactly once, in order", Describe(normal));

            // Powered off through 12 and 18, back on at 19: resumes at 24.
            var afterOutage = SimulateLoop(every6h, At(5), At(19));
            check(afterOutage.SequenceEqual(new[] { At(6), At(24) }),
                "loop: entries missed during an outage are skipped, never replayed", Describe(afterOutage));

            // Starting mid-schedule runs only what is still ahead.
            var midway = SimulateLoop(every6h, At(17), null);
            check(midway.SequenceEqual(new[] { At(18), At(24) }),
                "loop: starting mid-schedule runs only what is still ahead", Describe(midway));

            // Everything already past: nothing runs.
            var alreadyDone = SimulateLoop(every6h, At(30), null);
            check(alreadyDone.Count == 0, "loop: starting after the last entry runs nothing", Describe(alreadyDone));

            // A gap shorter than the experiment: the second entry passes while the first is
            // still running and is beyond the grace window by the time it ends, so it is
            // dropped. The loop must then recover and run the third entry.
            var tooClose = new List<DateTime> { At(6), At(6).AddMinutes(3), At(8) };
            // A 600 s experiment from 06:00 ends at 06:10; the 06:03 entry is then 420 s late, far
            // beyond Grace.
            var recovered = SimulateLoop(tooClose, At(5), null, 600);
            check(recovered.SequenceEqual(new[] { At(6), At(8) }),
                "loop: an overrunning experiment drops the entry it swallowed and recovers", Describe(recovered));

            // A single-entry schedule runs once and stops.
            var single = SimulateLoop(new List<DateTime> { At(6) }, At(5), null);
            check(single.SequenceEqual(new[] { At(6) }), "loop: a one-entry schedule runs once and stops", Describe(single));

            // Closely spaced entries that each still fit all run.
            List<DateTime> backToBack = new List<DateTime> { At(6), At(6).AddSeconds(400), At(6).AddSeconds(800) };
            var contiguous = SimulateLoop(backToBack, At(5), null);
            check(contiguous.SequenceEqual(backToBack), "loop: back-to-back entries all run when each still fits", Describe(contiguous));
        }

        private static string Describe(List<DateTime> executed)
            => executed.Count == 0 ? "ran nothing"
                                   : "ran " + string.Join(", ", executed.Select(t => t.ToString("MM-dd HH:mm")));

        // ---------------------------------------------------------------------------
        // Daylight saving
        // ---------------------------------------------------------------------------

        /// <summary>
        /// Checks the two daylight-saving behaviours against whatever transition the
        /// machine's own time zone has, so the check works wherever it is run.
        /// </summary>
        private static void DaylightSavingChecks(Action<string> line, Action<bool, string, string> check)
        {
            TimeZoneInfo zone = TimeZoneInfo.Local;
            if (!zone.SupportsDaylightSavingTime)
            {
                line("      INFO  local zone " + zone.Id + " has no daylight saving; transition checks skipped");
                return;
            }

            // Searching from 1 January finds whichever transition of 2026 comes first, which may
            // be either the spring or the autumn shift.
            DateTime? transition = FindNextTransition(zone, new DateTime(2026, 1, 1));
            if (!transition.HasValue)
            {
                line("      INFO  no transition found in 2026; transition checks skipped");
                return;
            }

            // Take wall-clock entries either side of the transition.
            DateTime before = transition.Value.AddHours(-2);
            // transition is the first hour with the new offset, so these two times sit on opposite
            // sides of the shift.
            DateTime after = transition.Value.AddHours(2);

            // The wall-clock spacing is 4 hours, but the time that really elapses differs by
            // the shift of the transition.
            double wallSeconds = (after - before).TotalSeconds;
            // ToUniversalTime treats these Unspecified values as local time, so the real elapsed
            // time differs from the wall-clock time by the size of the shift.
            double actualSeconds = (after.ToUniversalTime() - before.ToUniversalTime()).TotalSeconds;
            // 3000 s is below a one-hour shift but well above zero, so a 30-minute shift would not
            // pass.
            check(Math.Abs(wallSeconds - actualSeconds) > 3000,
                $"dst: wall clock and real elapsed differ across the {transition.Value:yyyy-MM-dd} transition " +
                $"({wallSeconds / 3600:F1} h vs {actualSeconds / 3600:F1} h)",
                "no difference found - the transition may not be where expected");

            // The warning fires.
            List<DateTime> spanning = new List<DateTime> { before, after };
            string warning = ExperimentSchedule.DescribeDaylightSavingRisk(spanning);
            check(warning != null, "dst: a schedule spanning a transition is flagged", "no warning produced");

            // An identical schedule on one side of the year does not.
            List<DateTime> clear = new List<DateTime>
            {
                new DateTime(2026, 6, 1, 6, 0, 0),
                new DateTime(2026, 6, 1, 12, 0, 0)
            };
            check(ExperimentSchedule.DescribeDaylightSavingRisk(clear) == null,
                "dst: an ordinary schedule is not flagged", "false positive");
        }

        /// <summary>
        /// Steps hour by hour until the time zone's UTC offset changes. Returns the first
        /// hour at which it has changed, or null if none is found within a year.
        /// </summary>
        private static DateTime? FindNextTransition(TimeZoneInfo zone, DateTime from)
        {
            TimeSpan start = zone.GetUtcOffset(from);
            // Limited to one leap year of hours, so a zone with no shift in range returns null
            // instead of looping.
            for (int hours = 1; hours < 24 * 366; hours++)
            {
                DateTime candidate = from.AddHours(hours);
                TimeSpan offset = zone.GetUtcOffset(candidate);
                if (offset != start)
                {
                    return candidate;
                }
            }
            return null;
        }

        // ---------------------------------------------------------------------------
        // Worked example
        // ---------------------------------------------------------------------------
        //
        // A sample schedule with some entries too close together, printed as a table with
        // its errors, warnings and notes.

        private static void WorkedExample(Action<string> line)
        {
            List<DateTime> times = new List<DateTime>
            {
                new DateTime(2026, 8, 10, 6, 0, 0),
                new DateTime(2026, 8, 10, 12, 0, 0),
                new DateTime(2026, 8, 10, 18, 0, 0),
                new DateTime(2026, 8, 10, 18, 3, 0),
                new DateTime(2026, 8, 10, 18, 15, 0),
                new DateTime(2026, 8, 11, 6, 0, 0)
            };

            // Entries at 18:00, 18:03 and 18:15 are closer together than 341 s plus sleep, so the
            // table shows overlap flags.
            ScheduleValidation v = ExperimentSchedule.Validate(times, ExperimentDuration, MinSleep, MinAwake, BootTime, Now, false);

            line("");
            line($"    Worked example (experiment takes {ExperimentDuration:F0} s, min sleep {MinSleep:F0} s, boot {BootTime:F0} s):");
            line("");
            line("      #  Start                 Ends      Gap       Note");
            line("      -- --------------------  --------  --------  ------------------------------");
            foreach (ScheduleEntry entry in v.Entries)
            {
                string gap = entry.GapToNext.HasValue ? ExperimentSchedule.Describe(entry.GapToNext.Value) : "-";
                string flag = entry.Verdict == GapVerdict.Overlaps ? "!" : " ";
                line($"     {flag}{entry.Number,2} {entry.Start.ToString("yyyy-MM-dd HH:mm:ss"),-20}  " +
                     $"{entry.End:HH:mm:ss}  {gap,-8}  {entry.Note}");
            }
            line("");
            foreach (string error in v.Errors) line("      ERROR    " + error);
            foreach (string warning in v.Warnings) line("      WARNING  " + warning);
            foreach (string info in v.Info) line("      INFO     " + info);
            line("");
            line($"      {v.Entries.Count} experiments | " +
                 times.First().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " to " +
                 times.Last().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            line($"      Startable: {(v.CanStart ? "yes" : "NO - fix the errors above")}");
        }

        /// <summary>
        /// Fixed reference time, so past and future checks do not depend on when the test runs.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 8, 10, 5, 0, 0);
    }
}
