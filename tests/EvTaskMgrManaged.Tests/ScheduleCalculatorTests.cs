/*
 * Drives ScheduleCalculator through each kind of pattern, sub-day repeats, exception rows and
 * refused patterns. Next saves a pattern and its repeat rows, sets the pattern, the current time
 * and the last run on a calculator, and returns GetNextRunTime's result, the time it wrote through
 * ref and ErrorCode. Start times are seconds after midnight, so 3600 becomes 01:00.
 */
using System;
using CV.WebServer.Services;
using Xunit;

namespace EvTaskMgrManaged.Tests
{
    public class ScheduleCalculatorTests : TestHost
    {
        private static readonly DateTime Never = new DateTime(0);

        /// <summary>Saves the pattern (with its repeat rows) and asks the calculator for its next run.</summary>
        private static (bool ok, DateTime next, int error) Next(TmPattern pattern, DateTime now, DateTime lastRun, params TmRepeatPattern[] repeats)
        {
            using var db = NewDb();
            db.TmPattern.Add(pattern);
            // Saving the pattern first gives it the PatternId that the repeat rows are then
            // pointed at.
            db.SaveChanges();
            foreach (var r in repeats) { r.PatternId = pattern.PatternId; db.TmRepeatPattern.Add(r); }
            db.SaveChanges();
            using var calc = new ScheduleCalculator(db) { Pattern = pattern, CurrentDateTime = now, LastRunDateTime = lastRun };
            DateTime next = Never;
            bool ok = calc.GetNextRunTime(ref next);
            return (ok, next, calc.ErrorCode);
        }

        private static TmPattern Pattern(int freqType, DateTime start, int interval = 0, int recurrence = 1, int relative = 0, int startTime = 0)
        {
            return new TmPattern { FreqType = freqType, ActiveStartDate = start, FreqInterval = interval, FreqRecurrenceFactor = recurrence, FreqRelativeInterval = relative, ActiveStartTime = startTime, ActiveEndTime = 86340 };
        }

        [Fact]
        public void OneTime_RunsAtItsStartOnceAndExpiresAfterwards()
        {
            Assert.Equal(new DateTime(2030, 1, 10, 1, 0, 0), Next(Pattern(1, new DateTime(2030, 1, 10), startTime: 3600), new DateTime(2030, 1, 1), Never).next);
            // By 1 February the single 10 January run has passed; the expected code is the same
            // one an ended pattern gets further down.
            var past = Next(Pattern(1, new DateTime(2030, 1, 10), startTime: 3600), new DateTime(2030, 2, 1), Never);
            Assert.False(past.ok);
            Assert.Equal(587204031, past.error);
        }

        [Fact]
        public void Daily_WalksForwardToTheFirstRunAfterNow()
        {
            // At 5 January 12:00 that day's 02:00 run is already gone, so the next run is 6
            // January 02:00.
            var r = Next(Pattern(4, new DateTime(2030, 1, 1), interval: 1, startTime: 7200), new DateTime(2030, 1, 5, 12, 0, 0), Never);
            Assert.True(r.ok);
            Assert.Equal(new DateTime(2030, 1, 6, 2, 0, 0), r.next);
        }

        /// <summary>
        /// From the 1 January start the first Monday or Friday is Friday 4 January. After a run
        /// then, the next is Monday 7 January, and recurrence 2 skips a week to Monday 14 January.
        /// </summary>
        [Fact]
        public void Weekly_PicksTheNextSelectedDayAndHonoursTheRecurrence()
        {
            // Monday and Friday; 2030-01-01 is a Tuesday.
            Assert.Equal(new DateTime(2030, 1, 4, 1, 0, 0), Next(Pattern(8, new DateTime(2030, 1, 1), interval: 34, startTime: 3600), new DateTime(2029, 12, 31), Never).next);
            Assert.Equal(new DateTime(2030, 1, 7, 1, 0, 0), Next(Pattern(8, new DateTime(2030, 1, 1), interval: 34, startTime: 3600), new DateTime(2030, 1, 4, 3, 0, 0), new DateTime(2030, 1, 4, 1, 0, 0)).next);
            Assert.Equal(new DateTime(2030, 1, 14, 1, 0, 0), Next(Pattern(8, new DateTime(2030, 1, 1), interval: 34, recurrence: 2, startTime: 3600), new DateTime(2030, 1, 4, 3, 0, 0), new DateTime(2030, 1, 4, 1, 0, 0)).next);
        }

        [Fact]
        public void Monthly_FallsBackToTheLastDayOfAShortMonth()
        {
            // February 2030 has no 31st, so the run falls on the 28th, at midnight because
            // startTime is 0.
            Assert.Equal(new DateTime(2030, 2, 28), Next(Pattern(16, new DateTime(2030, 2, 1), interval: 31), new DateTime(2030, 1, 15), Never).next);
            Assert.Equal(new DateTime(2030, 1, 15, 1, 0, 0), Next(Pattern(16, new DateTime(2030, 1, 1), interval: 15, startTime: 3600), new DateTime(2029, 12, 15), Never).next);
        }

        [Fact]
        public void MonthlyRelative_FindsTheNthOrLastDayOfItsKind()
        {
            // Relative 1 with interval 2 gives Monday 7 January, the month's first Monday;
            // relative 5 with interval 6 gives Friday 25 January, its last Friday.
            Assert.Equal(new DateTime(2030, 1, 7), Next(Pattern(32, new DateTime(2030, 1, 1), interval: 2, relative: 1), new DateTime(2029, 12, 1), Never).next);
            Assert.Equal(new DateTime(2030, 1, 25), Next(Pattern(32, new DateTime(2030, 1, 1), interval: 6, relative: 5), new DateTime(2029, 12, 1), Never).next);
            Assert.Equal(new DateTime(2030, 1, 2), Next(Pattern(32, new DateTime(2030, 1, 1), interval: 9, relative: 2), new DateTime(2029, 12, 1), Never).next);
        }

        [Fact]
        public void Yearly_UsesTheRecurrenceAsTheMonth()
        {
            // Recurrence 3 with day 15 gives 15 March; the relative form with recurrence 5 gives
            // the second Monday of May 2030, the 13th.
            Assert.Equal(new DateTime(2030, 3, 15), Next(Pattern(64, new DateTime(2030, 1, 1), interval: 15, recurrence: 3), new DateTime(2029, 12, 1), Never).next);
            Assert.Equal(new DateTime(2030, 5, 13), Next(Pattern(128, new DateTime(2030, 1, 1), interval: 2, recurrence: 5, relative: 2), new DateTime(2029, 12, 1), Never).next);
        }

        [Fact]
        public void Repeat_RunsAgainWithinTheDayAfterItsInterval()
        {
            var p = Pattern(4, new DateTime(2030, 1, 1), interval: 1);
            p.FreqSubdayInterval = 3600;
            // The 10:00 run plus the 3600 second sub-day interval makes 11:00 the next run.
            Assert.Equal(new DateTime(2030, 1, 5, 11, 0, 0), Next(p, new DateTime(2030, 1, 5, 10, 30, 0), new DateTime(2030, 1, 5, 10, 0, 0)).next);
        }

        [Fact]
        public void Exceptions_SkipTheDaysTheyName()
        {
            var dayNumber = new TmRepeatPattern { Exception = 1, OnDayNumber = 1 << 5 };
            // The daily run would be 6 January 02:00. The exception flag 1 << 5 drops the 6th and
            // moves the run to the 7th.
            Assert.Equal(new DateTime(2030, 1, 7, 2, 0, 0), Next(Pattern(4, new DateTime(2030, 1, 1), interval: 1, startTime: 7200), new DateTime(2030, 1, 5, 12, 0, 0), Never, dayNumber).next);

            // Weekly on Mondays with the first Monday of the month skipped.
            var firstMonday = new TmRepeatPattern { Exception = 1, OnOccurence = 1, OnDay = 2 };
            // The first Monday, 7 January, is removed, which leaves 14 January.
            Assert.Equal(new DateTime(2030, 1, 14), Next(Pattern(8, new DateTime(2030, 1, 1), interval: 2), new DateTime(2029, 12, 31), Never, firstMonday).next);

            var bad = Next(Pattern(4, new DateTime(2030, 1, 1), interval: 1), new DateTime(2030, 1, 5), Never, new TmRepeatPattern { Exception = 1, OnDayNumber = -1 });
            Assert.False(bad.ok);
            Assert.Equal(587204030, bad.error);
        }

        [Fact]
        public void BadPatterns_AreRefusedWithTheirErrorCodes()
        {
            Assert.Equal(587204052, Next(Pattern(3, new DateTime(2030, 1, 1)), new DateTime(2029, 12, 1), Never).error);
            Assert.Equal(587204030, Next(Pattern(8, new DateTime(2030, 1, 1), interval: 0), new DateTime(2029, 12, 1), Never).error);
            Assert.Equal(587204030, Next(Pattern(16, new DateTime(2030, 1, 1), interval: 0), new DateTime(2029, 12, 1), Never).error);

            var ended = Pattern(4, new DateTime(2030, 1, 1), interval: 1);
            ended.ActiveEndDate = new DateTime(2030, 1, 3);
            // The active window ends on 3 January, before now, so no run is left.
            Assert.Equal(587204031, Next(ended, new DateTime(2030, 1, 5), Never).error);

            using var db = NewDb();
            var limited = Pattern(4, new DateTime(2030, 1, 1), interval: 1);
            // Two of two occurrences are used up, so the call fails even though the end date is
            // years away.
            limited.ActiveEndOccurence = 2;
            limited.ActiveEndDate = new DateTime(2035, 1, 1);
            DateTime next = Never;
            using (var calc = new ScheduleCalculator(db) { Pattern = limited, Occurence = 2, CurrentDateTime = new DateTime(2030, 1, 5) })
            {
                Assert.False(calc.GetNextRunTime(ref next));
                Assert.Equal(587204051, calc.ErrorCode);
            }
            // PatternId 999, which the test never saved, leaves 587204029 in ErrorCode right after
            // the initializer. GetNextRunTime then fails and replaces that code.
            using (var calc = new ScheduleCalculator(db) { PatternId = 999 })
            {
                Assert.Equal(587204029, calc.ErrorCode);
                Assert.False(calc.GetNextRunTime(ref next));
                Assert.Equal(587204030, calc.ErrorCode);
            }
        }
    }
}
