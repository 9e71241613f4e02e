/*
 * Computes the next run time of a task-manager schedule held in a TmPattern row, stepping forward
 * from the last run until it finds a slot later than CurrentDateTime. Callers set PatternId, which
 * loads the row through the database context, or set Pattern directly; they may also set
 * LastRunDateTime, CurrentDateTime and Occurence, and then call GetNextRunTime. That call
 * validates the state in CalculateNextRunTime, which seeds the last run from the pattern's start
 * date on a first run and dispatches on FreqType to a routine for each kind of frequency. Those
 * routines move the shared fields LastRunDateTime, lastRunDate, nextRunTime, _isFirstRun and _done
 * forward, consult exception rows in TmRepeatPattern through CheckIfException, and fail with
 * ErrorCode and ErrorString once the end date or the calendar's range is passed. Calendars with an
 * id above 1 are resolved through the ICVTaskMgrUtilDBContext service instead of the local Util
 * date helpers.
 */
using CVWebLibStandard;
using CV.WebServer.Handlers;
using CV.WebServer.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvTaskMgrManaged
{
    /// <summary>
    /// Keeps its calculation state in fields across calls, so one instance works on one pattern at
    /// a time; disposing it releases the database context only when the constructor obtained that
    /// context itself.
    /// </summary>
    public class ScheduleCalculator : CVWebHandlerBase, IDisposable
    {
        /// <summary>
        /// Error codes stored in ErrorCode; each failing path sets one of these together with a
        /// matching ErrorString.
        /// </summary>
        private const int ERROR_PATTERN_LOOKUP = 587204029;
        private const int ERROR_SCH_CAL_PARAM = 587204030;
        private const int ERROR_SCH_CAL_OCCURENCE_EXCEEDED = 587204031;
        private const int ERROR_SCH_CAL_MAX_OCCURENCE = 587204051;
        private const int ERROR_SCH_CAL_INVALID_TYPE = 587204052;

        /// <summary>
        /// Context used for the pattern lookup and for the exception rows; ownDB is true only when
        /// the constructor fetched the context itself, and CleanUp disposes it only in that case.
        /// </summary>
        CommServDBORMContext db;
        private bool ownDB;
        static readonly EvDebugStandardWrapper debug = Singleton.Logger;
        /// <summary>
        /// DateTime at tick 0, used as the "not set" marker for LastRunDateTime and
        /// CurrentDateTime, and as the value nextRunTime takes when a calculation fails.
        /// </summary>
        static readonly DateTime zeroTime = new DateTime(0);

        /// <summary>
        /// The static CheckIfException reads only entries 0 to 6 and casts the same index to
        /// DayOfWeek, so these seven must stay in Sunday-to-Saturday order to match DayOfWeek
        /// values 0 to 6.
        /// </summary>
        static readonly CV_Day[] CALC_DAYS = new CV_Day[] { CV_Day.Sunday, CV_Day.Monday, CV_Day.Tuesday, CV_Day.Wednesday,
                                                        CV_Day.Thursday, CV_Day.Friday, CV_Day.Saturday, CV_Day.Day,
                                                        CV_Day.Weekday, CV_Day.Weekend_Day};
        /// <summary>
        /// CheckIfException treats position i as the (i+1)th occurrence in the month, so First to
        /// Fourth map to 1 to 4; the Last entry takes its own branch.
        /// </summary>
        static readonly CV_WeekOfMonth[] CALC_WEEKSOF = new CV_WeekOfMonth[]{ CV_WeekOfMonth.First, CV_WeekOfMonth.Second, CV_WeekOfMonth.Third,
                                                        CV_WeekOfMonth.Fourth, CV_WeekOfMonth.Last};
        #region property

        /// <summary>
        /// Reference "now" for the search: a candidate counts as the next run only once it is later
        /// than this value. GetNextRunTime replaces a zeroTime value with DateTime.Now.
        /// </summary>
        public DateTime CurrentDateTime { get; set; }

        /// <summary>
        /// Run count supplied by the caller; this class only reads it, and CalculateNextRunTime
        /// stops once it reaches ActiveEndOccurence.
        /// </summary>
        public int Occurence { get; set; }
        /// <summary>
        /// Set together with ErrorString on failing paths; nothing in this class clears them, so a
        /// value can remain from an earlier call.
        /// </summary>
        public int ErrorCode { get; protected set; }
        public string ErrorString { get; protected set; }

        private TmPattern _pattern;
        private int _patternId;
        /// <summary>
        /// Effective end date computed in Intialize; isScheduleExpired adds the active end time to
        /// it to get the deadline.
        /// </summary>
        private DateTime _activeEndDate;
        private DateTime _lastRunDateTime;

        /// <summary>
        /// Assigning a different pattern re-runs Intialize without a database lookup. The value
        /// must not be null, because its PatternId is read at once.
        /// </summary>
        public TmPattern Pattern
        {
            get { return _pattern; }
            set
            {
                if (_pattern != value)
                {
                    _pattern = value;
                    Intialize(_pattern.PatternId, false);
                }
            }
        }
        /// <summary>
        /// True while no run has happened from the current start point. The routines use it to
        /// place the first slot on the start day itself instead of one interval later, and they
        /// clear it after their first pass.
        /// </summary>
        private bool _isFirstRun = true;

        /// <summary>
        /// Assigning a new id reloads the row through Intialize with a lookup; assigning the
        /// current id does nothing, so that cannot be used to reload.
        /// </summary>
        public int PatternId
        {
            get { return _patternId; }
            set
            {

                if (_patternId != value)
                {
                    Intialize(value, true);

                }
            }
        }

        #endregion



        /// <summary>
        /// The setter recomputes lastRunDate as the day start of the value on every assignment,
        /// even an unchanged one. Code that writes _lastRunDateTime directly has to update
        /// lastRunDate itself, as CalculateNextRunTime does.
        /// </summary>
        public DateTime LastRunDateTime
        {
            get
            {
                return _lastRunDateTime;
            }
            set
            {
                if (_lastRunDateTime != value)
                {
                    _lastRunDateTime = value;
                }
                lastRunDate = Util.GetDayStart(_lastRunDateTime);

            }
        }

        /// <summary>
        /// With a null context the instance fetches one through GetService and owns it, so Dispose
        /// releases it; a context passed in is left for the caller to dispose.
        /// </summary>
        public ScheduleCalculator(CommServDBORMContext _db)
        {
            if (_db == null)
            {
                db = GetService<CommServDBORMContext>();
                ownDB = true;
            }

            else
            {
                db = _db;
            }
        }


        /// <summary>
        /// Resets _initialize first, so any early return leaves the calculator unusable until a
        /// later pattern assignment succeeds.
        /// </summary>
        private void Intialize(int value, bool dblookup)
        {
            _patternId = value;
            _initialize = false;
            if (dblookup)
            {
                try
                {
                    // Single throws when no row or more than one row matches, and the catch below
                    // handles it. When the fetched row differs from the current pattern, assigning
                    // Pattern re-enters this method with dblookup false, which runs the steps
                    // below once; this call then runs them again with the same result.
                    Pattern = db.TmPattern.Where(p => p.PatternId == _patternId).Single();
                }
                catch (Exception e)
                {
                    // A failed lookup leaves _initialize false, so the next CalculateNextRunTime
                    // reports "not initialized" and overwrites this code with ERROR_SCH_CAL_PARAM.
                    ErrorCode = ERROR_PATTERN_LOOKUP;
                    ErrorString = $"Failed to get the pattern information for given PatternId [{this._patternId}]";
                    Util.LogException("ScheduleCalculator.Intialize", 0, ErrorString, e);
                    return;
                }
            }
            // A missing end date becomes the last representable date. An end date stored in year
            // 1970 is also replaced, with 9999-01-01, so it does not end the schedule.
            _activeEndDate = Pattern.ActiveEndDate ?? DateTime.MaxValue.Date;
            if (_activeEndDate.Year == 1970) _activeEndDate = new DateTime(9999, 1, 1);
            // An end date before the start date returns here with _initialize still false and no
            // ErrorCode set, so every later calculation fails as not initialized.
            if (_activeEndDate < Pattern.ActiveStartDate) return;
            // A daily pattern needs a freq interval of at least 1
            if (Pattern.FreqInterval == 0 && Pattern.FreqType == (int)TMMsgMsg.FreqType.DAILY)
                Pattern.FreqInterval = 1;
            _initialize = true;
        }

        /// <summary>
        /// _initialize gates CalculateNextRunTime. _done ends the routines' loops and is reset at
        /// the start of each calculation. lastRunDate is the day start of LastRunDateTime.
        /// nextRunTime holds the current candidate, and zeroTime after a failure.
        /// </summary>
        bool _initialize = false;
        bool _done = false;
        DateTime currentDate;
        DateTime lastRunDate;
        DateTime nextRunTime;

        /// <summary>
        /// Checks run in this order: the occurrence limit, the pattern id, then initialization. The
        /// first check that fails sets the error and returns false before any date work is done.
        /// </summary>
        private bool CalculateNextRunTime()
        {
            // The null-conditional comparison is false when Pattern is null, so a missing pattern
            // falls through to the checks that follow.
            if (Pattern?.ActiveEndOccurence > 0)
            {
                if (Occurence >= Pattern.ActiveEndOccurence)
                {
                    ErrorCode = ERROR_SCH_CAL_MAX_OCCURENCE;
                    ErrorString = $"Pattern {_patternId} exceeded the max occurence = {Pattern.ActiveEndOccurence}";
                    return false;
                }
            }
            if (_patternId < 1)
            {
                ErrorCode = ERROR_SCH_CAL_PARAM;
                ErrorString = $"Invalid Pattern {_patternId} passed";
                return false;
            }
            if (!_initialize)
            {
                ErrorCode = ERROR_SCH_CAL_PARAM;
                ErrorString = $"Object not inialized";
                return false;
            }
            // A zero LastRunDateTime means there has been no run yet, so the search starts from
            // ActiveStartDate, or from DateTime.MaxValue when the pattern has none. The backing
            // field and lastRunDate are written as a pair here.
            if (LastRunDateTime == zeroTime)
            {
                _isFirstRun = true;
                _lastRunDateTime = Pattern.ActiveStartDate ?? DateTime.MaxValue;
                lastRunDate = Util.GetDayStart(_lastRunDateTime);
            }
            else
            {

                // A stored last run continues the schedule from that point, so the routines add
                // one interval instead of placing the first slot.
                _isFirstRun = false;
                lastRunDate = Util.GetDayStart(LastRunDateTime);
            }
            // Must be cleared here: it stays true after a previous successful call, and every
            // routine's loop tests it.
            _done = false;
            debug.LogFunction(5, "ScheduleCalculator.CalculateNextRunTime", 0, "Calculate next run time for frequency type [{0}], _lastRunDateTime [{1}], lastRunDate [{2}]",
               ((TMMsgMsg.FreqType)Pattern.FreqType).ToString(), _lastRunDateTime.ToString(), lastRunDate.ToString());

            return DoCalculationNextRunTime();

        }

        private bool DoCalculationNextRunTime()
        {
            // A last run earlier than the pattern's start moves up to the start date, through the
            // setter so lastRunDate follows, and is treated as a first run. With no
            // ActiveStartDate the lifted comparison is false and nothing changes.
            if (Pattern.ActiveStartDate > LastRunDateTime)
            {
                LastRunDateTime = Pattern.ActiveStartDate ?? DateTime.MinValue;
                _isFirstRun = true;
            }
            // WEEKLY and FREQ_TYPE_WEEKLY_NON_TMR share one routine. Each routine leaves its
            // answer in nextRunTime and returns whether it is usable.
            switch ((TMMsgMsg.FreqType)Pattern.FreqType)
            {
                case TMMsgMsg.FreqType.ONE_TIME:

                    return DoCalculationNextRunTimeOneTime();


                case TMMsgMsg.FreqType.DAILY:

                    return DoCalculationNextRunTimeDaily();


                case TMMsgMsg.FreqType.WEEKLY:
                case TMMsgMsg.FreqType.FREQ_TYPE_WEEKLY_NON_TMR:

                    return DoCalculationNextRunTimeWeekly();


                case TMMsgMsg.FreqType.MONTHLY:

                    return DoCalculationNextRunTimeMonthly();


                case TMMsgMsg.FreqType.MONTHLY_RELATIVE:

                    return DoCalculationNextRunTimeMonthlyRelative();

                case TMMsgMsg.FreqType.YEARLY:
                    return DoCalculationNextRunTimeYearly();

                case TMMsgMsg.FreqType.YEARLY_RELATIVE:
                    return DoCalculationNextRunTimeYearlyRelative();

                // Event-driven types have no clock schedule; they return false without setting
                // ErrorCode.
                case TMMsgMsg.FreqType.EVENT_AUDIT_DRIVEN:
                case TMMsgMsg.FreqType.CPU_WIN32_PROCESS:
                case TMMsgMsg.FreqType.MSI_EVENT:
                    return false;

                default:
                    ErrorCode = ERROR_SCH_CAL_INVALID_TYPE;
                    ErrorString = $"Invalid Pattern Type passed {_patternId}";
                    return false;
            }
        }

        /// <summary>
        /// The deadline is _activeEndDate plus ActiveEndTime seconds. An ActiveEndTime of 0 is
        /// replaced by 86340 seconds, which lands at 23:59:00 of the end date, so any candidate
        /// after that fails the calculation.
        /// </summary>
        private bool isScheduleExpired(DateTime schedTime)
        {
            int activeEndTime = Pattern.ActiveEndTime != 0 ? Pattern.ActiveEndTime : 86340;
            if (schedTime > _activeEndDate.AddSeconds(activeEndTime))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Loops until a candidate is later than both CurrentDateTime and LastRunDateTime. It moves
        /// LastRunDateTime forward to each candidate, so the next pass computes from the newer
        /// point.
        /// </summary>
        private bool DoCalculationNextRunTimeYearly()
        {
            if (Pattern.FreqInterval < 1)
            {
                ErrorCode = ERROR_SCH_CAL_PARAM;
                ErrorString = $"Invalid Pattern freq interval passed for patternId [{_patternId}] in DoCalculationNextRunTimeYearly, freq {Pattern.FreqInterval}";
                return false;
            }
            while (!_done)
            {
                int year = 0, month = 0;
                // The two calendar parts of the last run, computed for CalendarId, feed
                // IncrementDay below; a fresh Util is created for each instance call.
                new Util().GetYearMonthOfDay(LastRunDateTime, Pattern.CalendarId, ref year, ref month);
                if (_isFirstRun)
                {
                    // A first run uses the last run's own month value. Later runs use month + 1.
                    // FreqInterval, the month value and FreqRecurrenceFactor are passed
                    // positionally to IncrementDay, and ActiveStartTime seconds are added to the
                    // result.
                    nextRunTime = new Util().IncrementDay(Pattern.FreqInterval, month, Pattern.FreqRecurrenceFactor, Pattern.CalendarId).AddSeconds(Pattern.ActiveStartTime);
                }
                else if (Pattern.FreqSubdayInterval == 0)
                {
                    nextRunTime = new Util().IncrementDay(Pattern.FreqInterval, (month + 1), Pattern.FreqRecurrenceFactor, Pattern.CalendarId).AddSeconds(Pattern.ActiveStartTime);

                }
                else
                {
                    // With a sub-day interval the runs repeat inside the daily window. Example:
                    // ActiveStartTime 28800 (08:00), ActiveEndTime 36000 (10:00),
                    // FreqSubdayInterval 3600, last run 09:30. The step gives 10:30, which is past
                    // the window end, so the candidate jumps to the next period at the start time.
                    nextRunTime = LastRunDateTime.AddSeconds(Pattern.FreqSubdayInterval);
                    //Check whether the last run and new run falls in te same day else increment to next day.
                    if ((nextRunTime.Day != LastRunDateTime.Day) || nextRunTime > Util.GetDayStart(nextRunTime).AddSeconds(Pattern.ActiveEndTime) || nextRunTime < Util.GetDayStart(nextRunTime).AddSeconds(Pattern.ActiveStartTime))
                    {
                        nextRunTime = new Util().IncrementDay(Pattern.FreqInterval, (month + 1), Pattern.FreqRecurrenceFactor, Pattern.CalendarId).AddSeconds(Pattern.ActiveStartTime);

                    }
                }
                // Both comparisons are needed: a candidate that is later than now but not later
                // than the last run would repeat a run.
                if (nextRunTime > CurrentDateTime && nextRunTime > LastRunDateTime)
                {
                    _done = true;
                }

                // The end-date check runs after _done is set, so even a candidate that was found
                // fails if it lies past the deadline, and nextRunTime is reset to zeroTime.
                if (isScheduleExpired(nextRunTime))
                {
                    ErrorCode = ERROR_SCH_CAL_OCCURENCE_EXCEEDED;
                    ErrorString = $"Pattern  {_patternId} passed the end date {Pattern.ActiveEndDate} and time {Pattern.ActiveEndTime}, next time {nextRunTime}";
                    nextRunTime = zeroTime;
                    return false;
                }
                // Dates for calendars above 1 come from the database service. A result in 1970 or
                // earlier is treated as outside that calendar's range.
                if (nextRunTime.Year <= 1970 && Pattern.CalendarId > 1)
                {
                    ErrorCode = ERROR_SCH_CAL_PARAM;
                    ErrorString = $"Invalid Pattern [{_patternId}], time range is not within valid time frame for calendar [{Pattern.CalendarId}]";
                    nextRunTime = zeroTime;
                    return false;

                }
                // Advancing LastRunDateTime, and through the setter lastRunDate, is what makes the
                // next pass produce a later candidate; after success it equals nextRunTime.
                if (nextRunTime > LastRunDateTime)
                {
                    LastRunDateTime = nextRunTime;
                }
                _isFirstRun = false;

            }
            return true;
        }


        /// <summary>
        /// Same loop as the yearly routine, but the day inside the period is a relative one taken
        /// from incrementMonthByPattern. FreqInterval must therefore be 1 to 10 and
        /// FreqRelativeInterval 1 to 5, the ranges that method's switches handle.
        /// </summary>
        private bool DoCalculationNextRunTimeYearlyRelative()
        {
            if (Pattern.FreqInterval < 1 || Pattern.FreqInterval > 10)
            {
                ErrorCode = ERROR_SCH_CAL_PARAM;
                ErrorString = $"Invalid Pattern freq interval passed for patternId [{_patternId}] in DoCalculationNextRunTimeYearlyRelative, freq {Pattern.FreqInterval}";
                return false;
            }
            if (Pattern.FreqRelativeInterval < 1 || Pattern.FreqRelativeInterval > 5)
            {
                ErrorCode = ERROR_SCH_CAL_PARAM;
                ErrorString = $"Invalid Pattern freq  relative interval passed for patternId [{_patternId}] in DoCalculationNextRunTimeYearlyRelative, freq {Pattern.FreqRelativeInterval}";
                return false;
            }
            while (!_done)
            {
                int year = 0, month = 0;
                new Util().GetYearMonthOfDay(LastRunDateTime, Pattern.CalendarId, ref year, ref month);
                if (_isFirstRun)
                {
                    // As in the yearly routine, the month value and FreqRecurrenceFactor fill the
                    // year and month arguments by position.
                    nextRunTime = incrementMonthByPattern(Pattern.CalendarId, Pattern.FreqInterval, Pattern.FreqRelativeInterval, month, Pattern.FreqRecurrenceFactor).AddSeconds(Pattern.ActiveStartTime);
                }
                else if (Pattern.FreqSubdayInterval == 0)
                {
                    nextRunTime = incrementMonthByPattern(Pattern.CalendarId, Pattern.FreqInterval, Pattern.FreqRelativeInterval, (month + 1), Pattern.FreqRecurrenceFactor).AddSeconds(Pattern.ActiveStartTime);

                }
                else
                {
                    // Same sub-day window rule as the yearly routine: a step that leaves the day
                    // or the ActiveStartTime to ActiveEndTime window jumps to the next period.
                    nextRunTime = LastRunDateTime.AddSeconds(Pattern.FreqSubdayInterval);
                    //Check whether the last run and new run falls in te same day else increment to next day.
                    if ((nextRunTime.Day != LastRunDateTime.Day) || nextRunTime > Util.GetDayStart(nextRunTime).AddSeconds(Pattern.ActiveEndTime) || nextRunTime < Util.GetDayStart(nextRunTime).AddSeconds(Pattern.ActiveStartTime))
                    {
                        nextRunTime = incrementMonthByPattern(Pattern.CalendarId, Pattern.FreqInterval, Pattern.FreqRelativeInterval, (month + 1), Pattern.FreqRecurrenceFactor).AddSeconds(Pattern.ActiveStartTime);

                    }
                }
                if (nextRunTime > CurrentDateTime && nextRunTime > LastRunDateTime)
                {
                    _done = true;
                }

                if (isScheduleExpired(nextRunTime))
                {
                    ErrorCode = ERROR_SCH_CAL_OCCURENCE_EXCEEDED;
                    ErrorString = $"Pattern  {_patternId} passed the end date {Pattern.ActiveEndDate} and time {Pattern.ActiveEndTime}, next time {nextRunTime}";
                    nextRunTime = zeroTime;
                    return false;
                }
                if (nextRunTime.Year <= 1970 && Pattern.CalendarId > 1)
                {
                    ErrorCode = ERROR_SCH_CAL_PARAM;
                    ErrorString = $"Invalid Pattern [{_patternId}], time range is not within valid time frame for calendar [{Pattern.CalendarId}]";
                    nextRunTime = zeroTime;
                    return false;

                }
                if (nextRunTime > LastRunDateTime)
                {
                    LastRunDateTime = nextRunTime;
                }
                _isFirstRun = false;

            }
            return true;
        }


        /// <summary>
        /// Moves in months. IncrementMonth advances LastRunDateTime by FreqRecurrenceFactor months
        /// for CalendarId, and IncrementMonthByPattern then picks the relative day in that month.
        /// When a future candidate is found, exception rows may reject it; that clears _done, and
        /// the loop goes on from that candidate.
        /// </summary>
        private bool DoCalculationNextRunTimeMonthlyRelative()
        {
            if (Pattern.FreqInterval < 1 || Pattern.FreqInterval > 10)
            {
                ErrorCode = ERROR_SCH_CAL_PARAM;
                ErrorString = $"Invalid Pattern freq interval passed for patternId [{_patternId}] in DoCalculationNextRunTimeMonthlyRelative, freq {Pattern.FreqInterval}";
                return false;
            }
            if (Pattern.FreqRelativeInterval < 1 || Pattern.FreqRelativeInterval > 5)
            {
                ErrorCode = ERROR_SCH_CAL_PARAM;
                ErrorString = $"Invalid Pattern freq  relative interval passed for patternId [{_patternId}] in DoCalculationNextRunTimeMonthlyRelative, freq {Pattern.FreqRelativeInterval}";
                return false;
            }
            // skipFlag stays true until a future candidate passes every exception. isSchedule_Set
            // is never reset within a call, so exceptions are checked only if some pass in this
            // call jumped to a new period instead of only stepping within a day.
            bool skipFlag = true;
            bool isSchedule_Set = false;
            while (skipFlag && !_done)
            {
                int year = 0, month = 0;
                new Util().GetYearMonthOfDay(LastRunDateTime, Pattern.CalendarId, ref year, ref month);
                if (_isFirstRun)
                {
                    // A first run picks the relative day in the month of the start date itself.
                    nextRunTime = IncrementMonthByPattern(LastRunDateTime, Pattern.CalendarId, Pattern.FreqInterval, Pattern.FreqRelativeInterval).AddSeconds(Pattern.ActiveStartTime);
                    isSchedule_Set = true;
                }
                else if (Pattern.FreqSubdayInterval == 0)
                {
                    nextRunTime = new Util().IncrementMonth(Pattern.FreqRecurrenceFactor, LastRunDateTime, Pattern.CalendarId);
                    // A Unix time of zero or less, meaning at or before the epoch, marks an
                    // unusable month. The relative-day step and the start time are skipped, and
                    // the value goes on unchanged to the checks below.
                    if (Util.GetUnixTime(nextRunTime) > 0)
                    {
                        nextRunTime = IncrementMonthByPattern(nextRunTime, Pattern.CalendarId, Pattern.FreqInterval, Pattern.FreqRelativeInterval).AddSeconds(Pattern.ActiveStartTime);

                    }
                    isSchedule_Set = true;
                }
                else
                {
                    // Same sub-day window rule as the other routines; only a jump out of the
                    // window advances the month.
                    nextRunTime = LastRunDateTime.AddSeconds(Pattern.FreqSubdayInterval);
                    //Check whether the last run and new run falls in te same day else increment to next day.
                    if ((nextRunTime.Day != LastRunDateTime.Day) || nextRunTime > Util.GetDayStart(nextRunTime).AddSeconds(Pattern.ActiveEndTime) || nextRunTime < Util.GetDayStart(nextRunTime).AddSeconds(Pattern.ActiveStartTime))
                    {
                        nextRunTime = new Util().IncrementMonth(Pattern.FreqRecurrenceFactor, LastRunDateTime, Pattern.CalendarId);

                        if (Util.GetUnixTime(nextRunTime) > 0)
                        {
                            nextRunTime = IncrementMonthByPattern(nextRunTime, Pattern.CalendarId, Pattern.FreqInterval, Pattern.FreqRelativeInterval).AddSeconds(Pattern.ActiveStartTime);

                        }
                        isSchedule_Set = true;
                    }
                }
                if (nextRunTime > CurrentDateTime && nextRunTime > LastRunDateTime)
                {
                    _done = true;
                }

                if (_done)
                {
                    if (isSchedule_Set)
                    {
                        // Exception rows for this pattern are reloaded from the database each time
                        // a candidate is found. An OnDayNumber of -1 stops the whole calculation
                        // with ERROR_SCH_CAL_PARAM.
                        List<TmRepeatPattern> exceptions = db.TmRepeatPattern.Where(ex => ex.PatternId == Pattern.PatternId && ex.Exception == 1).ToList();
                        if (exceptions.Count > 0)
                        {
                            foreach (TmRepeatPattern expattern in exceptions)
                            {
                                if (expattern.OnDayNumber == -1)
                                {
                                    ErrorCode = ERROR_SCH_CAL_PARAM;
                                    ErrorString = $"Invalid repeate Pattern freq recurrenct passed for patternId [{_patternId}] in DoCalculationNextRunTimeMonthlyRelative, freq {Pattern.FreqRecurrenceFactor}";
                                    return false;
                                }

                                // The first matching exception rejects the candidate. _done is
                                // cleared and the loop runs again, starting from this candidate,
                                // because LastRunDateTime is advanced to it below.
                                skipFlag = CheckIfException(nextRunTime, Pattern.CalendarId, expattern.OnOccurence, expattern.OnDay, expattern.RepeatOn, (uint)expattern.OnDayNumber);
                                if (skipFlag)
                                {
                                    _done = false;
                                    break;
                                }
                            }

                        }
                        else
                        {
                            // No exception rows means nothing to reject, so the loop ends with
                            // this candidate.
                            skipFlag = false;
                        }
                    }
                    else
                        skipFlag = false;
                }

                // This check also runs for a rejected candidate, so skipping past the end date
                // fails the calculation.
                if (isScheduleExpired(nextRunTime))
                {
                    ErrorCode = ERROR_SCH_CAL_OCCURENCE_EXCEEDED;
                    ErrorString = $"Pattern  {_patternId} passed the end date {Pattern.ActiveEndDate} and time {Pattern.ActiveEndTime}, next time {nextRunTime}";
                    nextRunTime = zeroTime;
                    return false;
                }
                if (nextRunTime.Year <= 1970 && Pattern.CalendarId > 1)
                {
                    ErrorCode = ERROR_SCH_CAL_PARAM;
                    ErrorString = $"Invalid Pattern [{_patternId}], time range is not within valid time frame for calendar [{Pattern.CalendarId}]";
                    nextRunTime = zeroTime;
                    return false;

                }
                if (nextRunTime > LastRunDateTime)
                {
                    LastRunDateTime = nextRunTime;
                }
                _isFirstRun = false;

            }
            return true;
        }

        /// <summary>
        /// Resolves the relative day in the month that inputTime falls in. GetYearMonthOfDay fills
        /// the two parts, and they go to incrementMonthByPattern as its year and month arguments in
        /// the order written.
        /// </summary>
        DateTime IncrementMonthByPattern(DateTime inputTime,int calendarId, int FreqInterval, int FreqRelativeInterval)
        {
            int year = 0;int nextMonth  = 0;
            new Util().GetYearMonthOfDay(inputTime, calendarId, ref nextMonth, ref year);
            return incrementMonthByPattern(calendarId, FreqInterval, FreqRelativeInterval, year, nextMonth);
        }

        /// <summary>
        /// Calendars above 1 are resolved by the ICVTaskMgrUtilDBContext service using this
        /// context, and Util.GetDateTime converts the result. Other calendars use the static
        /// overload, which takes FreqRelativeInterval before FreqInterval.
        /// </summary>
        DateTime incrementMonthByPattern(int calendarId, int FreqInterval, int FreqRelativeInterval, int year, int month)
        {
            if (calendarId > 1)
            {
                return Util.GetDateTime(GetService<ICVTaskMgrUtilDBContext>().incrementMonthByPattern(calendarId, FreqInterval, FreqRelativeInterval, year, month, db));
            }
            return incrementMonthByPattern( year, month, FreqRelativeInterval, FreqInterval);
        }

        /// <summary>
        /// FreqInterval selects the kind of day: 10 for a weekend day, 9 for a weekday, 8 for any
        /// day, and 1 to 7 for DayOfWeek FreqInterval - 1, so 1 is Sunday. FreqRelativeInterval 5
        /// picks the last such day and 1 to 4 the Nth. Example: FreqInterval 2 with
        /// FreqRelativeInterval 3 calls GetNthDayOfWeek with Monday and 3, which gives the third
        /// Monday.
        /// </summary>
        static DateTime incrementMonthByPattern(int year, int month, int FreqRelativeInterval, int FreqInterval)
        {
            if (FreqRelativeInterval == 5)//Get from last.
            {
                switch (FreqInterval)
                {
                    case 10:
                        return Util.GetlastWeekend(year, month);
                    case 9:
                        return Util.GetlastWeekday(year, month);
                    case 8:
                        return Util.GetlastDay(year, month);
                    default:
                        return Util.GetlastWeekOfday(year, month, (DayOfWeek)(FreqInterval - 1));
                }
            }
            switch (FreqInterval)
            {
                case 10:
                    return Util.GetNthWeekendday(year, month, FreqRelativeInterval);
                case 9:
                    return Util.GetNthWeekday(year, month, FreqRelativeInterval);
                case 8:
                    // The Nth plain day is day FreqRelativeInterval of the month, with calendar 1
                    // passed to IncrementDay.
                    return new Util().IncrementDay(FreqRelativeInterval, year, month, 1);
                default:
                    return Util.GetNthDayOfWeek(year, month, (DayOfWeek)(FreqInterval - 1), FreqRelativeInterval);
            }
        }

        /// <summary>
        /// Day-of-month schedule: FreqInterval is passed as the day to IncrementDay, and
        /// FreqRecurrenceFactor is the month step given to IncrementMonth.
        /// </summary>
        private bool DoCalculationNextRunTimeMonthly()
        {
            if (Pattern.FreqInterval < 1)
            {
                ErrorCode = ERROR_SCH_CAL_PARAM;
                ErrorString = $"Invalid Pattern freq interval passed for patternId [{_patternId}] in DoCalculationNextRunTimeMonthly, freq {Pattern.FreqInterval}";
                return false;
            }
            bool skipFlag = true;
            bool isSchedule_Set = false;
            while (skipFlag && !_done)
            {
                int month = 0, year = 0;
                // Here the parts are requested with month first and year second, the reverse of
                // the yearly routines, and they are passed on in that same order.
                new Util().GetYearMonthOfDay(LastRunDateTime, Pattern.CalendarId, ref month, ref year);
                if (_isFirstRun)
                {
                    // A first run uses the start month, with a short-month fallback from
                    // CheckForMonthWithFewerDays.
                    nextRunTime = CheckForMonthWithFewerDays(month, year);
                    isSchedule_Set = true;
                }
                else if (Pattern.FreqSubdayInterval == 0)
                {
                    // Advances FreqRecurrenceFactor months from the last run, then splits the new
                    // date again so that CheckForMonthWithFewerDays can place the day in that
                    // month.
                    nextRunTime = new Util().IncrementMonth(Pattern.FreqRecurrenceFactor, LastRunDateTime, Pattern.CalendarId);
                    new Util().GetYearMonthOfDay(nextRunTime, Pattern.CalendarId, ref month, ref year);
                    nextRunTime = CheckForMonthWithFewerDays(month, year);
                    isSchedule_Set = true;

                }
                else
                {
                    // Same sub-day window rule as the other routines.
                    nextRunTime = LastRunDateTime.AddSeconds(Pattern.FreqSubdayInterval);
                    //Check whether the last run and new run falls in te same day else increment to next day.
                    if ((nextRunTime.Day != LastRunDateTime.Day) || nextRunTime > Util.GetDayStart(nextRunTime).AddSeconds(Pattern.ActiveEndTime)
                        || nextRunTime < Util.GetDayStart(nextRunTime).AddSeconds(Pattern.ActiveStartTime))
                    {
                        // A jump out of the window goes straight to IncrementDay, without the
                        // short-month handling that CheckForMonthWithFewerDays applies in the
                        // other branches.
                        nextRunTime = new Util().IncrementMonth(Pattern.FreqRecurrenceFactor, LastRunDateTime, Pattern.CalendarId);
                        new Util().GetYearMonthOfDay(nextRunTime, Pattern.CalendarId, ref month, ref year);
                        if (Util.GetUnixTime(nextRunTime) > 0)
                        {
                            nextRunTime = new Util().IncrementDay(Pattern.FreqInterval, year, month, Pattern.CalendarId).AddSeconds(Pattern.ActiveStartTime);
                        }
                        isSchedule_Set = true;
                    }
                }
                if (nextRunTime > CurrentDateTime && nextRunTime > LastRunDateTime)
                {
                    _done = true;
                }

                // Same exception handling as the monthly relative routine: a rejected candidate
                // clears _done and becomes the new starting point.
                if (_done)
                {
                    if (isSchedule_Set)
                    {
                        List<TmRepeatPattern> exceptions = db.TmRepeatPattern.Where(ex => ex.PatternId == Pattern.PatternId && ex.Exception == 1).ToList();
                        if (exceptions.Count > 0)
                        {
                            foreach (TmRepeatPattern expattern in exceptions)
                            {
                                if (expattern.OnDayNumber == -1)
                                {
                                    ErrorCode = ERROR_SCH_CAL_PARAM;
                                    ErrorString = $"Invalid repeate Pattern freq recurrenct passed for patternId [{_patternId}] in DoCalculationNextRunTimeMonthly, freq {Pattern.FreqRecurrenceFactor}";
                                    return false;
                                }

                                skipFlag = CheckIfException(nextRunTime, Pattern.CalendarId, expattern.OnOccurence, expattern.OnDay, expattern.RepeatOn, (uint)expattern.OnDayNumber);
                                if (skipFlag)
                                {
                                    _done = false;
                                    break;
                                }
                            }

                        }
                        else
                        {
                            skipFlag = false;
                        }
                    }
                    else
                        skipFlag = false;
                }

                if (isScheduleExpired(nextRunTime))
                {
                    ErrorCode = ERROR_SCH_CAL_OCCURENCE_EXCEEDED;
                    ErrorString = $"Pattern  {_patternId} passed the end date {Pattern.ActiveEndDate} and time {Pattern.ActiveEndTime}, next time {nextRunTime}";
                    nextRunTime = zeroTime;
                    return false;
                }
                if (nextRunTime.Year <= 1970 && Pattern.CalendarId > 1)
                {
                    ErrorCode = ERROR_SCH_CAL_PARAM;
                    ErrorString = $"Invalid Pattern [{_patternId}], time range is not within valid time frame for calendar [{Pattern.CalendarId}]";
                    nextRunTime = zeroTime;
                    return false;

                }
                if (nextRunTime > LastRunDateTime)
                {
                    LastRunDateTime = nextRunTime;
                }
                _isFirstRun = false;

            }
            return true;
        }

        /// <summary>
        /// When Util.IsMonthWithFewerDays reports that the month cannot hold day FreqInterval, the
        /// date comes from Util.GetlastDayOrPreviosMonth with the following month number. Otherwise
        /// it is day FreqInterval of the month.
        /// </summary>
        private DateTime CheckForMonthWithFewerDays(int month, int year)
        {
            var fn = "ScheduleCalculator.CheckForMonthWithFewerDays";
            DateTime retvalue;
            if (Util.IsMonthWithFewerDays(Pattern.FreqInterval, month, year, Pattern.CalendarId))
            {
                debug.LogFunction(5, fn, 0, "Month [{0}] has fewer days than selected in schedules", month);
                retvalue = Util.GetlastDayOrPreviosMonth(year,(month + 1));
            }
            else
            {
                retvalue = new Util().IncrementDay(Pattern.FreqInterval, year, month, Pattern.CalendarId);
            }
            // The start time is added only to a result with a positive Unix time, so an unusable
            // date stays at or before the epoch for the callers' checks.
            if (Util.GetUnixTime(retvalue) > 0)
            {
                retvalue = retvalue.AddSeconds(Pattern.ActiveStartTime);
            }
            return retvalue;
        }

        /// <summary>
        /// FreqInterval is a day mask with bit 0 for Sunday through bit 6 for Saturday, so 1 to 127
        /// covers every non-empty mask. FreqRecurrenceFactor is the week step and must be at least
        /// 1.
        /// </summary>
        private bool DoCalculationNextRunTimeWeekly()
        {
            if (Pattern.FreqInterval < 1 || Pattern.FreqInterval > 127)
            {
                ErrorCode = ERROR_SCH_CAL_PARAM;
                ErrorString = $"Invalid Pattern freq interval passed for patternId [{_patternId}] in DoCalculationNextRunTimeWeekly, freq {Pattern.FreqInterval}";
                return false;
            }
            if (Pattern.FreqRecurrenceFactor < 1)
            {
                ErrorCode = ERROR_SCH_CAL_PARAM;
                ErrorString = $"Invalid Pattern freq recurrenct passed for patternId [{_patternId}] in DoCalculationNextRunTimeWeekly, freq {Pattern.FreqRecurrenceFactor}";
                return false;
            }

            bool skipFlag = true;
            bool isSchedule_Set = false;
            while (skipFlag && !_done)
            {
                if (_isFirstRun)
                {
                    // On a first run CalculateWeekOffset counts from the day before the last run,
                    // so subtracting one Day_Seconds brings the result back to the start day
                    // itself. Example: a start on Wednesday with Wednesday in the mask gives an
                    // offset of one day counted from Tuesday; minus one day leaves Wednesday at
                    // ActiveStartTime.
                    int offset = CalculateWeekOffset();
                    nextRunTime = lastRunDate.AddSeconds(Pattern.ActiveStartTime + offset - Util.Day_Seconds);
                    isSchedule_Set = true;
                }
                else if (Pattern.FreqSubdayInterval == 0)
                {
                    // The offset counts from the last run's day to the next masked day, adding the
                    // extra weeks when the search wraps around.
                    int offset = CalculateWeekOffset();
                    nextRunTime = lastRunDate.AddSeconds(Pattern.ActiveStartTime + offset);
                    isSchedule_Set = true;
                }
                else
                {
                    nextRunTime = LastRunDateTime.AddSeconds(Pattern.FreqSubdayInterval);
                    //Check whether the last run and new run falls in te same day else increment to next day.
                    if ((nextRunTime.Day != LastRunDateTime.Day) || nextRunTime > Util.GetDayStart(nextRunTime).AddSeconds(Pattern.ActiveEndTime) || nextRunTime < Util.GetDayStart(nextRunTime).AddSeconds(Pattern.ActiveStartTime))
                    {
                        int offset = CalculateWeekOffset();
                        nextRunTime = lastRunDate.AddSeconds(Pattern.ActiveStartTime + offset);
                        isSchedule_Set = true;
                    }
                }

                // The weekly routine checks the end date before testing for a future candidate, so
                // an expired candidate fails even when it would otherwise have been returned.
                if (isScheduleExpired(nextRunTime))
                {
                    ErrorCode = ERROR_SCH_CAL_OCCURENCE_EXCEEDED;
                    ErrorString = $"Pattern  {_patternId} passed the end date {Pattern.ActiveEndDate} and time {Pattern.ActiveEndTime}, next time {nextRunTime}";
                    nextRunTime = zeroTime;
                    return false;
                }
                // Only CurrentDateTime decides completion here, because every pass advances
                // LastRunDateTime to the candidate anyway.
                if (nextRunTime > CurrentDateTime)
                {
                    _done = true;
                }
                if (_done)
                {
                    if (isSchedule_Set)
                    {
                        // Same exception handling as the monthly routines; a rejected candidate
                        // becomes the last run, so the next pass searches from its day.
                        List<TmRepeatPattern> exceptions = db.TmRepeatPattern.Where(ex => ex.PatternId == Pattern.PatternId && ex.Exception == 1).ToList();
                        if (exceptions.Count > 0)
                        {
                            foreach (TmRepeatPattern expattern in exceptions)
                            {
                                if (expattern.OnDayNumber == -1)
                                {
                                    ErrorCode = ERROR_SCH_CAL_PARAM;
                                    ErrorString = $"Invalid repeate Pattern freq recurrenct passed for patternId [{_patternId}] in DoCalculationNextRunTimeWeekly, freq {Pattern.FreqRecurrenceFactor}";
                                    return false;
                                }
                                skipFlag = CheckIfException(nextRunTime, Pattern.CalendarId, expattern.OnOccurence, expattern.OnDay, expattern.RepeatOn, (uint)expattern.OnDayNumber);
                                if (skipFlag)
                                {
                                    _done = false;
                                    LastRunDateTime = nextRunTime;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            skipFlag = false;
                        }
                    }
                    else
                        skipFlag = false;
                }

                LastRunDateTime = nextRunTime;// copy the value of nextruntime in case recurrency is every week with multiple days
                _isFirstRun = false;
            }
            return true;
        }

        // Get Offset between nextRunTime the LastRunDateTime based on week.
        private int CalculateWeekOffset()
        {
            // On a first run the day before the last run is the starting point, so the start day
            // itself can be the first masked day found.
            DayOfWeek currentDayOfWeek;
            if (_isFirstRun)
            {
                currentDayOfWeek = LastRunDateTime.AddDays(-1).DayOfWeek;
            }
            else
            {
                currentDayOfWeek = LastRunDateTime.DayOfWeek;
            }
            bool isOffsetDay_set = false;
            DayOfWeek offsetDay = currentDayOfWeek;
            // Walks forward one day at a time until it reaches a day whose bit is set in
            // FreqInterval. The range 1 to 127 checked in the weekly routine guarantees a hit
            // within seven steps.
            while (!isOffsetDay_set)
            {
                // DayOfWeek values wrap by hand from Saturday (6) back to Sunday (0).
                if (offsetDay == DayOfWeek.Saturday)
                {
                    offsetDay = DayOfWeek.Sunday;
                }
                else
                {
                    offsetDay = offsetDay + 1;
                }
                // Bit n of FreqInterval stands for DayOfWeek n; for example, Friday is 2^5 = 32.
                if (((int)Math.Pow(2, (int)offsetDay) & Pattern.FreqInterval) != 0)
                {
                    isOffsetDay_set = true;
                }

            }
            int offset;
            // A later day in the same week needs only the day difference. Otherwise the search
            // wrapped around or came back to the same day, so a week is added, and on later runs
            // FreqRecurrenceFactor - 1 more weeks. Example: mask Monday+Thursday (2 + 16 = 18),
            // recurrence 2, last run Thursday. The search finds Monday, which is not after
            // Thursday, so the offset is (7 + 1 - 4) + 7 = 11 days, the Monday of the week after
            // next.
            if (offsetDay > currentDayOfWeek)
            {
                offset = (offsetDay - currentDayOfWeek) * Util.Day_Seconds;
            }
            else
            {
                if (_isFirstRun)
                {
                    // On a first run the recurrence weeks are not added, so the first masked day
                    // after the start is used.
                    offset = (7 + offsetDay - currentDayOfWeek) * Util.Day_Seconds;
                }
                else
                {
                    offset = (7 + offsetDay - currentDayOfWeek) * Util.Day_Seconds + (Pattern.FreqRecurrenceFactor - 1) * 7 * Util.Day_Seconds;
                }
            }
            return offset;
        }

        /// <summary>
        /// Calendars above 1 are checked by the database service with the candidate's Unix time,
        /// where a result of 1 means skip; other calendars use the static overload.
        /// </summary>
        private bool CheckIfException(DateTime nextRunTime, int calId, int skipOccurence, int skipDay, int skipWhen, long skipDayNumber)
        {
            if (calId > 1)
            {
                if (GetService<ICVTaskMgrUtilDBContext>().CheckIfException(Util.GetUnixTime(nextRunTime), calId, skipOccurence, skipDay, skipWhen, skipDayNumber, db) == 1)
                {
                    return true;
                }

                return false;
            }
            return CheckIfException(nextRunTime, skipOccurence, skipDay, skipWhen, skipDayNumber);

        }

        private static bool CheckIfException(DateTime nextRunTime, int skipOccurence, int skipDay, int skipWhen, long skipDayNumber)
        {
            // A row with neither a day-of-month mask nor week occurrences never matches. Otherwise
            // the row matches when the candidate's date equals any day its masks describe.
            if (skipDayNumber == 0 && skipOccurence == 0)
                return false;
            int mo = nextRunTime.Month;
            int yr = nextRunTime.Year;
            // The time of day is dropped so that the comparisons with the Util results are by date
            // only.
            DateTime current = new DateTime(yr, mo, nextRunTime.Day);
            if (skipDayNumber > 0)
            {
                // skipDayNumber has one bit per day of the month, bit 0 for day 1. Example: day 15
                // gives bit 14, value 16384; if that bit is set, the candidate is skipped before
                // any week rule is looked at.
                int daybit = 1 << (current.Day - 1);
                if ((skipDayNumber & daybit) == daybit)
                {
                    return true;
                }
            }

            for (int i = 0; i < CALC_WEEKSOF.Length; i++)
            {
                // Each CV_WeekOfMonth flag set in skipOccurence is tried in turn, and any single
                // match skips the candidate.
                if ((skipOccurence & (int)CALC_WEEKSOF[i]) == (int)CALC_WEEKSOF[i])
                {
                    // we need to handle the special case the special case where the last days of week
                    // is set in the scheduler. Dont ask why we set this way in the scheduler, 
                    // this is the form of the bitmap that is set to indicate the last day of week
                    if (CALC_WEEKSOF[i] == CV_WeekOfMonth.Last)
                    {
                        // For the last week, the weekday, weekend-day and plain-day flags, and
                        // each of Sunday to Saturday, are compared with the month's last such day.
                        if ((skipDay & (int)CV_Day.Weekday) == (int)CV_Day.Weekday)
                        {
                            DateTime val = Util.GetlastWeekday(yr, mo);
                            if (val == current)
                            {
                                debug.LogFunction(1, "ScheduleCalculator.CheckIfException", 0, "Skipping last weekday of month");
                                return true;
                            }
                        }

                        if ((skipDay & (int)CV_Day.Weekend_Day) == (int)CV_Day.Weekend_Day)
                        {
                            DateTime val = Util.GetlastWeekend(yr, mo);
                            if (val == current)
                            {
                                debug.LogFunction(1, "ScheduleCalculator.CheckIfException", 0, "Skipping last weekend of month");
                                return true;
                            }
                        }
                        if ((skipDay & (int)CV_Day.Day) == (int)CV_Day.Day)
                        {
                            DateTime val = Util.GetlastDay(yr, mo);
                            if (val == current)
                            {
                                debug.LogFunction(1, "ScheduleCalculator.CheckIfException", 0, "Skipping last day of month");
                                return true;
                            }
                        }
                        // j serves both as an index into CALC_DAYS and as the DayOfWeek value.
                        for (int j = 0; j <= 6; j++)
                        {
                            if ((skipDay & (int)CALC_DAYS[j]) == (int)CALC_DAYS[j])
                            {
                                DateTime val = Util.GetlastWeekOfday(yr, mo, (DayOfWeek)j);
                                if (val == current)
                                {
                                    debug.LogFunction(1, "ScheduleCalculator.CheckIfException", 0, "Skipping last [{0}]", (DayOfWeek)j);
                                    return true;
                                }
                            }
                        }
                    }
                    else
                    {
                        // For First to Fourth, the same flags are compared with the (i+1)th such
                        // day of the month.
                        if ((skipDay & (int)CV_Day.Weekend_Day) == (int)CV_Day.Weekend_Day)
                        {
                            DateTime val = Util.GetNthWeekendday(yr, mo, (i + 1));
                            if (val == current)
                            {
                                debug.LogFunction(1, "ScheduleCalculator.CheckIfException", 0, "Skipping [{0}] weekend", CALC_WEEKSOF[i]);
                                return true;
                            }
                        }
                        if ((skipDay & (int)CV_Day.Weekday) == (int)CV_Day.Weekday)
                        {
                            DateTime val = Util.GetNthWeekday(yr, mo, (i + 1));
                            if (val == current)
                            {
                                debug.LogFunction(1, "ScheduleCalculator.CheckIfException", 0, "Skipping [{0}] weekday", CALC_WEEKSOF[i]);
                                return true;
                            }
                        }
                        if ((skipDay & (int)CV_Day.Day) == (int)CV_Day.Day)
                        {
                            // The Nth plain day is simply day i + 1 of the month, computed with
                            // calendar 1.
                            DateTime val = (new Util()).IncrementDay(i + 1,yr, mo,1);
                            if (val == current)
                            {
                                debug.LogFunction(1, "ScheduleCalculator.CheckIfException", 0, "Skipping [{0}] day", CALC_WEEKSOF[i]);
                                return true;
                            }
                        }
                        for (int j = 0; j <= 6; j++)
                        {
                            if ((skipDay & (int)CALC_DAYS[j]) == (int)CALC_DAYS[j])
                            {
                                DateTime val = Util.GetNthDayOfWeek(yr, mo, (DayOfWeek)j, (i + 1));
                                if (val == current)
                                {
                                    debug.LogFunction(1, "ScheduleCalculator.CheckIfException", 0, "Skipping [{0}] [{1}]", CALC_WEEKSOF[i], (DayOfWeek)j);
                                    return true;
                                }
                            }
                        }
                    }
                }

            }
            return false;
        }

        /// <summary>
        /// FreqInterval is the day step, and 0 was already raised to 1 in Intialize.
        /// FreqRecurrenceFactor must still be at least 1 to pass validation.
        /// </summary>
        private bool DoCalculationNextRunTimeDaily()
        {
            if (Pattern.FreqInterval < 0)
            {
                ErrorCode = ERROR_SCH_CAL_PARAM;
                ErrorString = $"Invalid Pattern freq interval passed for patternId [{_patternId}] in DoCalculationNextRunTimeDaily, freq {Pattern.FreqInterval}";
                return false;
            }
            if (Pattern.FreqRecurrenceFactor < 1)
            {
                ErrorCode = ERROR_SCH_CAL_PARAM;
                ErrorString = $"Invalid Pattern freq recurrenct passed for patternId [{_patternId}] in DoCalculationNextRunTimeDaily, freq {Pattern.FreqRecurrenceFactor}";
                return false;
            }
            bool skipFlag = true;
            bool isSchedule_Set = false;
            while (skipFlag && !_done)
            {
                if (_isFirstRun)
                {
                    // A first run fires on the start day itself at ActiveStartTime.
                    nextRunTime = lastRunDate.AddSeconds(Pattern.ActiveStartTime);
                    isSchedule_Set = true;
                }
                else if (Pattern.FreqSubdayInterval == 0)
                {
                    // Later runs add FreqInterval whole days to the last run's day.
                    nextRunTime = lastRunDate.AddDays(Pattern.FreqInterval).AddSeconds(Pattern.ActiveStartTime);
                    isSchedule_Set = true;
                }
                else
                {
                    // Same sub-day window rule as the other routines; a step that leaves the
                    // window moves on FreqInterval days.
                    nextRunTime = LastRunDateTime.AddSeconds(Pattern.FreqSubdayInterval);
                    //Check whether the last run and new run falls in te same day else increment to next day.
                    if ((nextRunTime.Day != LastRunDateTime.Day) || nextRunTime > Util.GetDayStart(nextRunTime).AddSeconds(Pattern.ActiveEndTime) || nextRunTime < Util.GetDayStart(nextRunTime).AddSeconds(Pattern.ActiveStartTime))
                    {
                        nextRunTime = lastRunDate.AddDays(Pattern.FreqInterval).AddSeconds(Pattern.ActiveStartTime);
                        isSchedule_Set = true;
                    }
                }

                if (isScheduleExpired(nextRunTime))
                {
                    ErrorCode = ERROR_SCH_CAL_OCCURENCE_EXCEEDED;
                    ErrorString = $"Pattern  {_patternId} passed the end date {Pattern.ActiveEndDate} and time {Pattern.ActiveEndTime}, next time {nextRunTime}";
                    nextRunTime = zeroTime;
                    return false;
                }
                // Past candidates become the new last run, so the loop steps FreqInterval days at
                // a time until a candidate is in the future. Example: first run on day 1 at 08:00,
                // FreqInterval 2, CurrentDateTime on day 4 at 10:00. Day 1 08:00 and day 3 08:00
                // are past and each becomes the last run; day 5 08:00 is returned, and
                // LastRunDateTime stays at day 3.
                if (nextRunTime > CurrentDateTime)
                {
                    _done = true;
                }
                else
                {
                    LastRunDateTime = nextRunTime;
                }
                if (_done)
                {
                    if (isSchedule_Set)
                    {
                        List<TmRepeatPattern> exceptions = db.TmRepeatPattern.Where(ex => ex.PatternId == Pattern.PatternId && ex.Exception == 1).ToList();
                        if (exceptions.Count > 0)
                        {
                            foreach (TmRepeatPattern expattern in exceptions)
                            {
                                if (expattern.OnDayNumber == -1)
                                {
                                    ErrorCode = ERROR_SCH_CAL_PARAM;
                                    ErrorString = $"Invalid repeate Pattern freq recurrenct passed for patternId [{_patternId}] in DoCalculationNextRunTimeWeekly, freq {Pattern.FreqRecurrenceFactor}";
                                    return false;
                                }
                                // A rejected candidate becomes the last run, so the next pass
                                // moves on another FreqInterval days from it.
                                skipFlag = CheckIfException(nextRunTime, Pattern.CalendarId, expattern.OnOccurence, expattern.OnDay, expattern.RepeatOn, expattern.OnDayNumber);
                                if (skipFlag)
                                {
                                    _done = false;
                                    LastRunDateTime = nextRunTime;
                                    break;
                                }
                            }

                        }
                        else
                        {
                            skipFlag = false;
                        }
                    }
                    else
                        skipFlag = false;
                }
                _isFirstRun = false;
            }
            return true;
        }

        /// <summary>
        /// Valid only as a first run; once a last run exists, it returns false without setting
        /// ErrorCode.
        /// </summary>
        private bool DoCalculationNextRunTimeOneTime()
        {
            if (!_isFirstRun)
                return false;
            // Patterns in the client time zone take the full ActiveStartDate; others use
            // lastRunDate, the day start of the seeded last run.
            if (Pattern.TzId == (int)PatternTimeZone.CLIENT)
            {
                nextRunTime = (Pattern.ActiveStartDate ?? DateTime.MinValue).AddSeconds(Pattern.ActiveStartTime);
            }
            else
            {
                nextRunTime = lastRunDate.AddSeconds(Pattern.ActiveStartTime);
            }

            if (nextRunTime > CurrentDateTime)
                return true;

            // A run missed by less than 120 seconds is moved to one second after CurrentDateTime.
            // Example: start 10:00:00 and now 10:01:30 give 90 seconds late, so the run becomes
            // 10:01:31.
            var diffTotalSec = ((CurrentDateTime - nextRunTime).TotalSeconds);
            if (diffTotalSec < 120)
            {
                nextRunTime = nextRunTime.AddSeconds(diffTotalSec + 1);
                if (nextRunTime > CurrentDateTime)
                {
                    return true;
                }
            }
            // Anything later than the grace window fails and leaves nextRunTime at zeroTime.
            ErrorCode = ERROR_SCH_CAL_OCCURENCE_EXCEEDED;
            ErrorString = $"Pattern  {_patternId} passed already start date {Pattern.ActiveStartDate}, start time {Pattern.ActiveStartTime}";
            nextRunTime = zeroTime;
            return false;
        }

        /// <summary>
        /// Public entry point. The ref argument is written only on success, so on failure it keeps
        /// the caller's value, while ErrorCode, ErrorString and LastRunDateTime may have changed.
        /// The advanced LastRunDateTime persists in the instance for later calls.
        /// </summary>
        public bool GetNextRunTime(ref DateTime i_nextRunTime)
        {
            // Once set, CurrentDateTime is kept, so repeated calls use the same "now" unless the
            // caller changes it.
            if (CurrentDateTime == zeroTime)
                CurrentDateTime = DateTime.Now;
            currentDate = Util.GetDayStart(CurrentDateTime);
            debug.LogFunction(5, "ScheduleCalculator.GetNextRunTime", 0, "Calculate next run time for current date [{0}]", currentDate.ToString());
            bool retval = CalculateNextRunTime();
            if (retval)
            {
                i_nextRunTime = nextRunTime;

            }
            debug.LogFunction(5, "ScheduleCalculator.GetNextRunTime", 0ul, "PatternId [{0}] new next run time {1}, last run time {2}", 
                this._patternId, nextRunTime, LastRunDateTime);
            return retval;
        }

        /// <summary>
        /// string format.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return $"LastRuntime = {LastRunDateTime}, currentTime = {CurrentDateTime}, occurence={Occurence}, \r\n {Pattern}";
        }
        #region Dispose

        // Track whether Dispose has been called.
        bool disposed = false;

        // Implement IDisposable.
        public void Dispose()
        {
            CleanUp(true);
            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Runs at most once. The finalizer passes false, so the context is disposed only through
        /// Dispose, and only when this instance owns it.
        /// </summary>
        private void CleanUp(bool disposing)
        {
            // only dispose if we are disposing and we own the DB
            if (!disposed)
            {
                if (disposing && ownDB && db != null)
                {
                    db.Dispose();
                }

                // Note disposing has been done.
                disposed = true;
            }
        }

        // Use C# destructor syntax for finalization code.
        // This destructor will run only if the Dispose method
        // does not get called.
        ~ScheduleCalculator()
        {
            // Finalizer path: sets the disposed flag and leaves the context untouched.
            CleanUp(false);
        }
        #endregion
    }
}
