/*
 * Computes the Unix run times that scheduled tasks fall on within a time range, for a calendar
 * display. GetJobForGivenRange loads every task pattern, hands each one to FillTaskForCalendar on
 * the thread pool, and polls until all workers are done. Each worker converts the task's next run
 * time, asks GetRunTimes to step a ScheduleCalculator forward through the range, and appends a
 * TasksForCalendar to a shared list. That list and the outstanding-worker counter are shared
 * across threads and are only touched under thisLock. StartTime and EndTime must be set before the
 * call and are compared against UTC values.
 */
using CVWebLibStandard;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using AppMsg;
using CV.WebServer.Handlers;
using CV.WebServer.Services;
using TMMsgMsg;
using CommonMsg;
using System.Net.NetworkInformation;
using XmlManagedMsg;

namespace EvTaskMgrManaged
{
    /// <summary>
    /// Public properties carry the caller context and the half-open query range [StartTime,
    /// EndTime); only StartTime and EndTime are read by the range calculation.
    /// </summary>
    public class CalendarView : CVWebHandlerBase
    {
        readonly EvDebugStandardWrapper debug = Singleton.Logger;
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public int LocaleId { get; set; }
        public int CommcellId { get; set; }
        public int UserId { get; set; }
        public string SequenceNumber { get; set; }
        /// <summary>
        /// Zero-tick value used as the "no next run time" marker; DateTime equality compares ticks
        /// only, so Kind does not matter when NextRunTime is checked against it.
        /// </summary>
        static readonly DateTime zeroTime = new DateTime(0, DateTimeKind.Local);
        /// <summary>
        /// Results from all workers; it is written from thread-pool threads, so every access goes
        /// through thisLock.
        /// </summary>
        readonly List<TasksForCalendar> taskInfoList = new List<TasksForCalendar>();
        readonly object thisLock = new object();
        /// <summary>
        /// Number of queued patterns whose workers have not finished; each worker decrements it
        /// once whether it succeeds or throws, and GetJobForGivenRange returns when it reaches
        /// zero.
        /// </summary>
        private int patternCount;

        /// <summary>
        /// Logs the inputs, delegates the check to Util.CheckPermissionAssocToEntity, then logs and
        /// returns its result unchanged; the meaning of the returned number is defined by Util.
        /// </summary>
        public Int64 CheckPermissionAssocToEntity(int userId, int permissionId, CvEntitiesMsg.EntityType entityType, int entityId)
        {
            Int64 userHasRight = 0;
            debug.LogFunction(3, "CVWebApi.CVSecurity.CheckPermissionAssocToEntity", 0x00000000UL, "INPUT userId {0}, permissionId {1}, entityType {2}, entityId {3}"
                                              , userId, permissionId, (int)entityType, entityId);
            
            Util util = new Util();
            userHasRight = util.CheckPermissionAssocToEntity(userId, permissionId, entityType, entityId);
            debug.LogFunction(3, "CVWebApi.CVSecurity.CheckPermissionAssocToEntity", 0x00000000UL, "userHasRight {0} ", userHasRight);
            return userHasRight;
        }

        /// <summary>
        /// The run times of every scheduled task pattern inside [StartTime, EndTime). Each pattern
        /// is worked out by FillTaskForCalendar on the thread pool; this waits until patternCount
        /// is back to zero and returns what they collected.
        /// </summary>
        public List<TasksForCalendar> GetJobForGivenRange()
        {
            Dictionary<int, CalenderTaskInfo> patterns = new TaskMgr().GetInfoForPattern();
            // The count is set before any work item is queued; a worker that finished before the
            // assignment would have its decrement overwritten and the wait below would never end.
            lock (thisLock)
            {
                patternCount = patterns.Count;
            }
            foreach (CalenderTaskInfo info in patterns.Values)
            {
                System.Threading.ThreadPool.QueueUserWorkItem(FillTaskForCalendar, info);
            }
            // Polls every 10 ms instead of blocking on a signal; with no patterns the count is
            // zero and an empty list is returned on the first check.
            while (true)
            {
                lock (thisLock)
                {
                    if (patternCount <= 0)
                        return new List<TasksForCalendar>(taskInfoList);
                }
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Thread-pool worker for one CalenderTaskInfo: copies its identity fields into a new
        /// TasksForCalendar, resolves the task's time zone, collects the run times in range and
        /// adds the entry to taskInfoList. A pattern whose processing throws is logged and
        /// contributes no entry, but it still decrements patternCount so the waiting caller is
        /// released.
        /// </summary>
        private void FillTaskForCalendar(object state)
        {
            CalenderTaskInfo taskInfo = (CalenderTaskInfo)state;
            TmPattern p = taskInfo.Pattern;
            TimeZoneInfo _timezone = TimeZoneInfo.Local;
            string errorString = "";
            var pTaskInfo = new TasksForCalendar();
            try
            {
                pTaskInfo.operationType = (TaskOperationType)(taskInfo.OperationType);
                pTaskInfo.subTaskType = (SubTaskType)(taskInfo.SubTaskType);
                pTaskInfo.taskId = (uint)taskInfo.TaskId;
                pTaskInfo.taskName = taskInfo.TaskName;
                pTaskInfo.subTaskId = taskInfo.SubTaskId;
                try
                {
                    // An unknown zone id falls back to the local zone assigned above, so the
                    // pattern is still computed, only in local time.
                    _timezone = TimeZoneInfo.FindSystemTimeZoneById(taskInfo.timeZoneName);
                }
                catch (TimeZoneNotFoundException ex)
                {
                    debug.LogFunction(0x0A, "CalendarView.FillTaskForCalendar", 0x00,
                                      "Exception [{0}]. ErrorString [\n\t{1}]",
                                      ex.GetType(), ex.Message);
                    debug.LogFunction(0x01, "CalendarView.FillTaskForCalendar", 0x00,
                                     "Could not find timezone [{0}] using local timezone [{1}]",
                                     taskInfo.timeZoneName, TimeZoneInfo.Local);
                }

                pTaskInfo.runTimes = new List<uint>();

                DateTime actualExecStartTime;


                // A stored next run time (non-zero ticks) is converted from local to UTC and
                // counted itself if it lies in [StartTime, EndTime); it is also the starting point
                // for later occurrences. Example: with StartTime 00:00 UTC and EndTime 24:00 UTC
                // of one day, a next run at 23:59 UTC is added but one at 24:00 is not.
                if (taskInfo.NextRunTime != zeroTime)
                {
                    actualExecStartTime = Util.TaskConvertTime(taskInfo.NextRunTime, TimeZoneInfo.Local, TimeZoneInfo.Utc);
                    if (actualExecStartTime >= this.StartTime && actualExecStartTime < this.EndTime)
                    {
                        pTaskInfo.runTimes.Add((uint)Util.GetUnixTime(actualExecStartTime));
                    }
                }
                else
                {
                    // Without a next run time, a tick-zero UTC value is passed to GetRunTimes as
                    // the last run.
                    actualExecStartTime = new DateTime(0, DateTimeKind.Utc);
                }


                this.GetRunTimes(p, pTaskInfo, actualExecStartTime, taskInfo.Occurence, _timezone);

                // Adding the result and decrementing the counter happen under one lock, so the
                // caller never sees the count reach zero before the last entry is in the list.
                lock (thisLock)
                {
                    this.taskInfoList.Add(pTaskInfo);
                    --this.patternCount;
                }
            }
            catch (Exception ex)
            {

                errorString = string.Format("Error in getting next run times for taskId [{0}]", taskInfo.TaskId);
                Util.LogException("CalendarView.FillTaskForCalendar", 0, errorString, ex);
                lock (thisLock)
                {
                    // Decrementing here too keeps the wait in GetJobForGivenRange from spinning
                    // forever on a failed pattern.
                    --this.patternCount;
                }
                return;
            }
        }


        /// <summary>
        /// Steps a ScheduleCalculator from lastRunTime one occurrence at a time and adds each run
        /// in [StartTime, EndTime) to taskInfo.runTimes as Unix seconds. Runs are computed in the
        /// task's time zone and converted to UTC for the range check. The loop stops when the
        /// calculator reports no further run or the latest computed run reaches EndTime; if the
        /// current UTC time is already at or past EndTime, nothing is added.
        /// </summary>
        private void GetRunTimes(
            TmPattern pattern,
            TasksForCalendar taskInfo,
            DateTime lastRunTime,
            int Occurence,
            TimeZoneInfo timezone
            )
        {
            DateTime currentDateTime = Util.TaskConvertTime(System.DateTime.Now, TimeZoneInfo.Local, timezone);
            // workingDateTime starts at the current UTC time and afterwards holds the latest
            // computed run in UTC; it is the loop's stop condition.
            DateTime workingDateTime = Util.TaskConvertTime(System.DateTime.Now, TimeZoneInfo.Local, TimeZoneInfo.Utc);

            using (ScheduleCalculator scheduleCalc = new ScheduleCalculator(null))
            {
                DateTime dtStart;
                dtStart = default(DateTime);

                // A UTC or unspecified start is taken as UTC and moved into the task's zone; a
                // local-kind value is used unchanged. The tick-zero UTC start used when there is
                // no next run time takes the first branch.
                if (lastRunTime.Kind == DateTimeKind.Utc || lastRunTime.Kind == DateTimeKind.Unspecified)
                {
                    dtStart = Util.TaskConvertTime(lastRunTime, TimeZoneInfo.Utc, timezone);
                }
                else
                {
                    dtStart = lastRunTime;
                }

                scheduleCalc.Occurence = Occurence;
                scheduleCalc.CurrentDateTime = currentDateTime;

                int iterations = 0;


                scheduleCalc.Pattern = pattern;
                while (workingDateTime < EndTime)
                {
                    // Each pass feeds the previous result back as the last run, so the calculator
                    // advances one occurrence per pass.
                    scheduleCalc.LastRunDateTime = dtStart;
                    DateTime nextRunTime = new DateTime(0, DateTimeKind.Local);
                    if (false == scheduleCalc.GetNextRunTime(ref nextRunTime))
                    {
                        return;
                    }
                    dtStart = nextRunTime;
                    // A run that falls in a clock-forward gap of the zone is logged and not added;
                    // workingDateTime is not updated for it, but dtStart has already advanced, so
                    // the loop still moves on.
                    if (timezone.IsInvalidTime(nextRunTime))
                    {
                        debug.LogFunction(0x01, "GetRunTimes", 0x00,
                                            "Got invalid time [{0}] in TimeZone [{1}]",
                                           nextRunTime, timezone.StandardName);
                    }
                    else
                    {
                        workingDateTime = Util.TaskConvertTime(nextRunTime, timezone, TimeZoneInfo.Utc);
                        if (workingDateTime >= StartTime && workingDateTime < EndTime)
                        {
                            taskInfo.runTimes.Add((uint)Util.GetUnixTime(workingDateTime));
                        }
                    }
                    ++iterations;

                    // Occurence advances with every computed run, including skipped invalid times.
                    ++scheduleCalc.Occurence;
                }
            }
        }

        /// <summary>
        /// Dispatches on the pattern's frequency type to the matching handler; an unknown type
        /// returns false and adds nothing. Every handler performs the same check regardless of
        /// frequency.
        /// </summary>
        bool DoCalculationStartRunTime(TmPattern pattern, TasksForCalendar taskInfo, ref DateTime lastRunTime)
        {
            switch ((FreqType)pattern.FreqType)
            {
                case FreqType.ONE_TIME:
                    return DoCalculationStartRunOneTime(pattern, taskInfo, ref lastRunTime);

                case FreqType.DAILY:
                    return DoCalculationStartRunTimeDaily(pattern, taskInfo, ref lastRunTime);

                case FreqType.WEEKLY:
                    return DoCalculationStartRunTimeWeekly(pattern, taskInfo, ref lastRunTime);

                case FreqType.MONTHLY:
                    return DoCalculationStartRunTimeMonthly(pattern, taskInfo, ref lastRunTime);

                case FreqType.MONTHLY_RELATIVE:
                    return DoCalculationNextStartMonthlyRelative(pattern, taskInfo, ref lastRunTime);

                case FreqType.YEARLY:
                    return DoCalculationStartRunTimeYearly(pattern, taskInfo, ref lastRunTime);

                case FreqType.YEARLY_RELATIVE:
                    return DoCalculationStartRunTimeYearlyRelative(pattern, taskInfo, ref lastRunTime);

                default:
                    return false;
            }
        }

        /// <summary>
        /// Adds lastRunTime as Unix seconds when it lies strictly between StartTime and EndTime;
        /// unlike GetRunTimes, a run exactly at StartTime is excluded. Always returns true and
        /// leaves lastRunTime unchanged.
        /// </summary>
        private bool DoCalculationStartRunTimeYearlyRelative(TmPattern pattern, TasksForCalendar taskInfo, ref DateTime lastRunTime)
        {
            if (StartTime < lastRunTime && lastRunTime < EndTime)
            {
                taskInfo.runTimes.Add((uint)Util.GetUnixTime(lastRunTime));
            }
            return true;
        }

        /// <summary>
        /// Same strict range check and result as DoCalculationStartRunTimeYearlyRelative.
        /// </summary>
        private bool DoCalculationStartRunTimeYearly(TmPattern pattern, TasksForCalendar taskInfo, ref DateTime lastRunTime)
        {
            if (StartTime < lastRunTime && lastRunTime < EndTime)
            {
                taskInfo.runTimes.Add((uint)Util.GetUnixTime(lastRunTime));
            }
            return true;
        }

        /// <summary>
        /// Same strict range check and result as DoCalculationStartRunTimeYearlyRelative.
        /// </summary>
        private bool DoCalculationNextStartMonthlyRelative(TmPattern pattern, TasksForCalendar taskInfo, ref DateTime lastRunTime)
        {
            if (StartTime < lastRunTime && lastRunTime < EndTime)
            {
                taskInfo.runTimes.Add((uint)Util.GetUnixTime(lastRunTime));
            }
            return true;
        }

        /// <summary>
        /// Same strict range check and result as DoCalculationStartRunTimeYearlyRelative.
        /// </summary>
        private bool DoCalculationStartRunTimeMonthly(TmPattern pattern, TasksForCalendar taskInfo, ref DateTime lastRunTime)
        {
            if (StartTime < lastRunTime && lastRunTime < EndTime)
            {
                taskInfo.runTimes.Add((uint)Util.GetUnixTime(lastRunTime));
            }
            return true;
        }

        /// <summary>
        /// Same strict range check and result as DoCalculationStartRunTimeYearlyRelative.
        /// </summary>
        private bool DoCalculationStartRunTimeWeekly(TmPattern pattern, TasksForCalendar taskInfo, ref DateTime lastRunTime)
        {
            if (StartTime < lastRunTime && lastRunTime < EndTime)
            {
                taskInfo.runTimes.Add((uint)Util.GetUnixTime(lastRunTime));
            }
            return true;
        }

        /// <summary>
        /// Same strict range check and result as DoCalculationStartRunTimeYearlyRelative.
        /// </summary>
        private bool DoCalculationStartRunTimeDaily(TmPattern pattern, TasksForCalendar taskInfo, ref DateTime lastRunTime)
        {
            if (StartTime < lastRunTime && lastRunTime < EndTime)
            {
                taskInfo.runTimes.Add((uint)Util.GetUnixTime(lastRunTime));
            }
            return true;
        }

        /// <summary>
        /// Same strict range check and result as DoCalculationStartRunTimeYearlyRelative.
        /// </summary>
        private bool DoCalculationStartRunOneTime(TmPattern pattern, TasksForCalendar taskInfo, ref DateTime lastRunTime)
        {
            if (StartTime < lastRunTime && lastRunTime < EndTime)
            {
                taskInfo.runTimes.Add((uint)Util.GetUnixTime(lastRunTime));
            }
            return true;
        }
    }
    /// <summary>
    /// Per-task input for a calendar worker. NextRunTime uses zero ticks for "none" and is read as
    /// local time; timeZoneName is a system time-zone id, and an unknown id makes the worker use
    /// the local zone. Occurence seeds the calculator's occurrence counter.
    /// </summary>
    [Serializable]
    public class CalenderTaskInfo
    {
        public TmPattern Pattern { get; set; }
        public int TaskId { get; set; }
        public string TaskName { get; set; }
        public int SubTaskType { get; set; }
        public int OperationType { get; set; }
        public DateTime NextRunTime { get; set; }
        public int SubTaskId { get; set; }
        public int Occurence { get; set; }
        public string timeZoneName { get; set; }
    }
}
