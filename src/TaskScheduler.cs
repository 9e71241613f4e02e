/*
 * Computes and stores the next run time for a schedule pattern, and passes queued create-task
 * requests on to TaskMgr. RescheduleTask loads the pattern's task and checks that it may run. It
 * then clears old run times and, for each of the pattern's time zones, asks ScheduleCalculator
 * (through GetRunTimes) for the next time after the last one. From these it builds one TmRunTime
 * holding one TmRunTimeAssoc per zone, then saves. Callers set Pattern or Request and the flags
 * first, and read errorCode and errorString afterwards, because failures are reported there rather
 * than thrown. One database context is shared by every method.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using Microsoft.EntityFrameworkCore;
using System.Data.Common;
using CV.WebServer.Services;
using CVWebLibStandard;

namespace EvTaskMgrManaged
{
    internal class TaskScheduler : CV.WebServer.Handlers.CVWebHandlerBase, IDisposable
    {
        private bool disposed;
        /// <summary>
        /// True only when the constructor fetched the context itself because null was passed in.
        /// CleanUp disposes the context only in that case, so a context supplied by the caller
        /// stays open for its owner.
        /// </summary>
        private readonly bool ownDB;
        private readonly CommServDBORMContext db;
        /// <summary>
        /// Together with errorString, this is how RescheduleTask, CreateRequest and the helpers
        /// report failure. Neither is cleared on entry, so a value left by an earlier call on the
        /// same instance stays until a later step overwrites it.
        /// </summary>
        public int errorCode;
        public string errorString = "";
        /// <summary>
        /// When true, RescheduleTask deletes every run time of the pattern instead of only the
        /// unprocessed ones. Unless reschedule or FromUpgrade is set, it also ignores any remaining
        /// run time and computes from time zero.
        /// </summary>
        public bool hasPatternChanged;
        /// <summary>
        /// Read only by RescheduleTask: while true, an existing run time is always continued from,
        /// even when hasPatternChanged is set.
        /// </summary>
        public bool reschedule = true;
        private static readonly EvDebugStandardWrapper debug = Singleton.Logger;

        /// <summary>
        /// A null context makes the scheduler resolve and own one. A non-null context is used as
        /// given and never disposed here.
        /// </summary>
        public TaskScheduler(CommServDBORMContext _db)
        {
            if(_db == null)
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
        /// Must be set before RescheduleTask, since every helper reads Pattern.PatternId.
        /// RescheduleTask changes ActiveStartTime per time zone and puts the pattern's own value
        /// back once each zone is done.
        /// </summary>
        public TmPattern Pattern { get; set; }
        /// <summary>
        /// CreateRequest reads only Id from this object and reloads the full row from the database.
        /// </summary>
        public TmCreateTaskRequest Request { get; set; }

        // Dispose()
        //
        // Generic entry point to dispose of an instance of the TaskScheduler.
        //
        // We make sure we clean up all resources here
        //
        public void Dispose()
        {
            // Passing true lets CleanUp dispose an owned context. The finalizer passes false so
            // that it never touches the managed context.
            CleanUp(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// FromUpgrade skips the deleted, invalid and task-type checks, and it also keeps an
        /// existing run time as the starting point when the pattern has changed. Every exception is
        /// caught and turned into errorCode 587204028.
        /// </summary>
        public void RescheduleTask(bool FromUpgrade)
        {
            // Stays true until the first time zone without a per-zone start time has supplied the
            // TmRunTime's UTC next run time.
            bool fUseUTC = true;  // the next run time is in UTC in the TmRuntime
            int Occurence = 0;
            // Set only for data aging tasks whose pattern is daily and in the default time zone.
            // It lets a zone whose computation fails be skipped instead of deleting the pattern.
            bool fSetNextRunTimeEveryDayAtMidnight = false;

            try
            {

                debug.LogFunction(5, "TaskScheduler.RescheduleTask", 0,
                                      "Getting task for patternId [{0}]",
                                      Pattern.PatternId);

                var task = new QueriesUtility().GetTaskForPattern(Pattern.PatternId, db);

                debug.LogFunction(5, "TaskScheduler.RescheduleTask", 0,
                                      "After getting task for patternId [{0}]", Pattern.PatternId);

                // No task means the pattern has lost its task. Clean-up is delegated and nothing
                // is scheduled.
                if (task == null)
                {
                    debug.LogFunction(1, "TaskScheduler.RescheduleTask", 0,
                                          "Task information for pattern can not be found, Checking to see if pattern can be deleted for patternId [{0}]",
                                          Pattern.PatternId);

                    //Check if pattern can be deleted
                    MarkPatternDeletedForDeletedTask(db);
                    return;
                }

                // An uninstalled task passes the check but still leaves errorCode set, so callers
                // may see a non-zero code after a successful reschedule.
                if (!FromUpgrade && !CheckIfTaskCanBeScheduled(task))
                {
                    errorCode = 587204028;
                    debug.LogFunction(2, "TaskScheduler.RescheduleTask", 0,
                                          "Task can not be scheduled for taskId [{0}], errorcode [{1}], errorString [{2}]",
                                          task.TaskId, errorCode, errorString);
                    return;
                }

                if (task.TaskType == (int)TaskState.eDATAAGING)
                {
                    if ((Pattern.TzId == (int)DefaultTimeZones.eCS_DEFAULTTZ_TIME_ZONE_ID) && Pattern.FreqType == (int)TaskSubType.eDAILY)
                    {
                        fSetNextRunTimeEveryDayAtMidnight = true;
                    }
                }

                // Each entry pairs a zone's standard name with a job start time. A negative start
                // time means the pattern's own ActiveStartTime applies.
                var timezoneList = GetListOfTimezones(Pattern.PatternId, db).ToList();
                if (timezoneList == null)
                {
                    errorCode = 587204027;
                    errorString = "Invalid timezone for task";
                    debug.LogFunction(1, "TaskScheduler.RescheduleTask", 0,
                                          "Task can not be scheduled taskId [{0}], errorcode [{1}], errorString [{2}]",
                                          task.TaskId, errorCode, errorString);
                    return;
                }

                debug.LogFunction(5, "TaskScheduler.RescheduleTask", 0,
                                      "Getting run time for patternId [{0}]", Pattern.PatternId);
                // Old run times are removed before the latest one is read back. As a result, the
                // lookup below only finds rows that survive this deletion.
                if (!hasPatternChanged)
                {
                    DeleteUnprocessedRunTimeForPattern(db);
                }
                else
                {
                    debug.LogFunction(2, "TaskScheduler.RescheduleTask", 0,
                                          "Pattern has changed for patternId [{0}]. Dropping existing runtimes and re-calculating afresh.",
                                          Pattern.PatternId);

                    DeleteAllRunTimesForPattern(db);
                }
                // Commits the deletions before any new rows are added, so the read that follows
                // sees the table without them.
                db.SaveChanges();

                //Get Run time
                var runTime = new QueriesUtility().GetRunTimeForPattern(Pattern.PatternId, db);

                debug.LogFunction(5, "TaskScheduler.RescheduleTask", 0,
                                      "AFTER getting run time for patternId [{0}]", Pattern.PatternId);

                DateTime lastRunTime;
                // Continue from the stored run: its NextRunTime becomes the base for the
                // calculation, and the new row's Occurence is one more than the stored one.
                if (runTime != null && (reschedule || FromUpgrade || !hasPatternChanged))
                {
                    lastRunTime = runTime.NextRunTime.Value;
                    Occurence = runTime.Occurence;

                    debug.LogFunction(5, "TaskScheduler.RescheduleTask", 0,
                                          "RuntimeId retrieved [{0}]. Updated last run time to [{1}], occurence to [{2}]",
                                          runTime.RunTimeId, lastRunTime, runTime.Occurence);
                }
                else
                {
                    // DateTime with zero ticks serves as the "never ran" marker. It is tested
                    // against in the loop, and the new row gets Occurence 1.
                    lastRunTime = new DateTime(0);
                    DeleteUnprocessedRunTimeForPattern(db);
                    debug.LogFunction(5, "TaskScheduler.RescheduleTask", 0, "Reset last run time");
                }
                // The new run time is built in memory first. Its NextRunTime stays null unless
                // some zone without a start time override fills it in.
                TmRunTime r_new = new TmRunTime { Flags = 0, Occurence = Occurence + 1, PatternId = Pattern.PatternId, Processed = 0, Firing = 0, NextTime = 0 };

                // TimeZoneLeft counts down before each zone is handled, so it is 0 while the last
                // zone is being processed. TimeZoneProcessed counts zones that produced an assoc
                // row.
                int TimeZoneLeft = timezoneList.Count();
                int TimeZoneProcessed = 0;
                int currentPatternStartTime = Pattern.ActiveStartTime;

                foreach (var timezone in timezoneList)
                {
                    // If the stored name is unknown to the system, the local zone stays in place
                    // and the run is computed in server time.
                    TimeZoneInfo tzi = TimeZoneInfo.Local;
                    try
                    {
                        TimeZoneLeft--;
                        tzi = TimeZoneInfo.FindSystemTimeZoneById(timezone.timezoneStdName);
                    }
                    catch (TimeZoneNotFoundException ex)
                    {
                        debug.LogFunction(10, "TaskScheduler.RescheduleTask", 0,
                                              "Exception [{0}]. ErrorString [...\n\t{1}]",
                                              ex.GetType(), ex.Message);
                        debug.LogFunction(1, "TaskScheduler.RescheduleTask", 0,
                                              "Could not find timezone [{0}] using local timezone [{1}]",
                                              timezone.timezoneStdName, TimeZoneInfo.Local);
                    }

                    ////Compute current time in CS's timezone
                    DateTime currentTime = Util.TaskConvertTime(DateTime.Now, TimeZoneInfo.Local, tzi);

                    DateTime lastRunTimeInCSTimeZone = new DateTime(0);

                    //Compute last run time in CS's timezone
                    if (lastRunTime != new DateTime(0))
                    {
                        debug.LogFunction(5, "TaskScheduler.RescheduleTask", 0,
                                              "Getting last run time for patternId [{0}] timezone [{1}] start Time [{2}]",
                                              Pattern.PatternId, tzi.Id, timezone.jobStartTime);

                        // The previous next-run time for this zone is the assoc row of the stored
                        // run time whose zone name and start time both match. Assoc times are
                        // stored in server local time, which is why they are converted into the
                        // zone.
                        var lastRuntimeAssoc = db.TmRunTimeAssoc.Where(run => run.RunTimeId == runTime.RunTimeId && run.TimeZoneNames == timezone.timezoneStdName && run.JobStartTime == timezone.jobStartTime).OrderByDescending(run => run.RunTimeId).Take(1).FirstOrDefault();
                        if (lastRuntimeAssoc != null)
                        {
                            lastRunTimeInCSTimeZone = lastRuntimeAssoc.NextRunTime.Value;
                            lastRunTimeInCSTimeZone = Util.TaskConvertTime(lastRunTimeInCSTimeZone, TimeZoneInfo.Local, tzi);

                            debug.LogFunction(5, "TaskScheduler.RescheduleTask", 0,
                                                  "Last run time in CS timezone [{0}]. Last run time [{1}] in .NET timezone [{2}] for client timezone string [{3}], Start time [{4}]",
                                                  lastRuntimeAssoc.NextRunTime.Value, lastRunTimeInCSTimeZone, tzi.StandardName, timezone.timezoneStdName, timezone.jobStartTime);
                        }
                        else
                        {
                            // With no matching assoc row, time zero is read as UTC and shifted
                            // into the zone.
                            lastRunTimeInCSTimeZone = Util.TaskConvertTime(new DateTime(0), TimeZoneInfo.Utc, tzi);

                            debug.LogFunction(5, "TaskScheduler.RescheduleTask", 0,
                                                  "Last run time [{0}] in .NET timezone [{1}] for client timezone string [{2}], start Time [{3}]",
                                                  lastRunTimeInCSTimeZone, tzi.StandardName, timezone.timezoneStdName, timezone.jobStartTime);
                        }
                    }

                    //Compute next run time in given timezone
                    DateTime nextRunTimesInTimezone = new DateTime(0);
                    bool fChangedPatternStartTimes = false;
                    // A non-negative jobStartTime overrides the pattern start for this zone only.
                    // Each zone starts from the pattern's own start, so an override left by a
                    // skipped zone does not carry over; it is also restored once the zone is done.
                    Pattern.ActiveStartTime = currentPatternStartTime;
                    if (timezone.jobStartTime >= 0)
                    {
                        Pattern.ActiveStartTime = timezone.jobStartTime;
                        fChangedPatternStartTimes = true;
                    }
                    // On failure, GetRunTimes has already copied the calculator's errorCode and
                    // errorString onto this instance.
                    if (!GetRunTimes(lastRunTimeInCSTimeZone, currentTime, ref nextRunTimesInTimezone, Occurence))
                    {
                        if (fSetNextRunTimeEveryDayAtMidnight)
                        {
                            // The midnight case skips a failing zone unless no zone has succeeded
                            // and this is the last one. For example, with three zones that all
                            // fail, zones 1 and 2 are skipped (left 2 and 1), and zone 3 (left 0,
                            // processed 0) falls through.
                            if (TimeZoneProcessed != 0 || TimeZoneLeft != 0)
                            {
                                // A zone is also not skipped when a run time exists and all of its
                                // assoc rows are already processed.
                                if (runTime == null || (runTime != null && !allRuntimeProcessed(runTime.RunTimeId)))
                                {
                                    errorCode = 0;
                                    errorString = "";
                                    debug.LogFunction(1, "TaskScheduler.RescheduleTask", 0,
                                                          "Skipping timezone [{0}] in patternId [{1}]",
                                                          timezone, Pattern.PatternId);
                                    continue; // we don't want to delete existing runtime
                                }
                            }
                        }

                        // These frequencies are not time-driven, so a failed calculation skips the
                        // zone and leaves the pattern in place.
                        if ((int)TMMsgMsg.PatternFreqType.AFTER_JOB == Pattern.FreqType || (int)TMMsgMsg.PatternFreqType.AUTOMATIC == Pattern.FreqType || (int)TMMsgMsg.PatternFreqType.SMART == Pattern.FreqType)
                        {
                            //skip automatic, smart, after job completes
                            debug.LogFunction(1, "TaskScheduler.RescheduleTask", 0,
                                                  "Skipping Automatic, Smart or After Job Completes schedules in patternId [{0}]", Pattern.PatternId);
                            continue;
                        }

                        //Computation of next run tiem failed
                        debug.LogFunction(1, "TaskScheduler.RescheduleTask", 0, errorString);
                        debug.LogFunction(1, "TaskScheduler.RescheduleTask", 0,
                                              "Marking the pattern as deleted => patternId [{0}]", Pattern.PatternId);
                        // Any other failure deletes the pattern and leaves before the final
                        // SaveChanges, so the rows built for earlier zones are not stored.
                        MarkPatternDeleted(db);
                        return;
                    }

                    //Compute local time to which we should set the last run time for TmRuntimeAssoc since
                    //seconds are truncated for the next run times, so we want to take the converted time bound to
                    //seconds
                    DateTime nextTimeInLocalTimeZoneForAssoc = Util.TaskConvertTime(nextRunTimesInTimezone, tzi, TimeZoneInfo.Local);

                    // Because fUseUTC starts true, the first zone without a start time override
                    // sets the UTC next run time. After that, only a zone equal to the server's
                    // own zone can replace it.
                    if (fUseUTC || tzi.Id == TimeZoneInfo.Local.Id)
                    {
                        //Update when client is in same timezone as ours
                        if (timezone.jobStartTime < 0)
                        {
                            // The value is converted from the zone's time to UTC, since TmRunTime
                            // keeps its next run time in UTC.
                            r_new.NextRunTime = Util.TaskConvertTime(nextRunTimesInTimezone, tzi, TimeZoneInfo.Utc);

                            debug.LogFunction("TaskScheduler.RescheduleTask", 0,
                                                "Pattern next run time => patternId [{0}], UTC nextruntime [{1}]",
                                                Pattern.PatternId, r_new.NextRunTime);

                            fUseUTC = false;
                        }
                    }
                    // Restores the pattern's start time so the next zone, and the caller, see the
                    // original value.
                    if (fChangedPatternStartTimes)
                    {
                        Pattern.ActiveStartTime = currentPatternStartTime;
                    }

                    debug.LogFunction("TaskScheduler.RescheduleTask", 0,
                                      "Pattern next run time => patternId[{0}], local nextruntime [{1}], timezone [{2}], start time on client [{3}]",
                                      Pattern.PatternId, nextTimeInLocalTimeZoneForAssoc, timezone.timezoneStdName, timezone.jobStartTime);

                    //Insert TmruntimeAssoc
                    TmRunTimeAssoc runTimeAssoc = new TmRunTimeAssoc
                    {
                        Flags = 0,
                        NextRunTime = nextTimeInLocalTimeZoneForAssoc,
                        TimeZoneNames = timezone.timezoneStdName,
                        Firing = 0,
                        Processed = 0,
                        JobStartTime = timezone.jobStartTime
                    };
                    TimeZoneProcessed++;
                    // The assoc row is reachable only through r_new. It is stored only if r_new is
                    // added below.
                    r_new.TmRunTimeAssoc.Add(runTimeAssoc);
                }

                //Insert TmRuntime record
                if (r_new.NextRunTime != null)
                {
                    // NextTime holds the same instant as Unix seconds. The int is valid up to
                    // 2038-range values.
                    r_new.NextTime = Util.GetUnixTime((DateTime)r_new.NextRunTime);

                    debug.LogFunction(5, "TaskScheduler.RescheduleTask", 0,
                                          "Insert on Submit for patternId [{0}]", Pattern.PatternId);
                    // When no zone supplied a UTC time, r_new is never added, and neither are its
                    // assoc rows.
                    db.TmRunTime.Add(r_new);
                }

                debug.LogFunction(5, "TaskScheduler.RescheduleTask", 0,
                                      "Submit changes for patternId [{0}]", Pattern.PatternId);

                //Update database
                db.SaveChanges();
            }
            catch (Exception e)
            {
                //Mark error
                errorCode = 587204028;
                // Any failure in the steps above ends up here. Deletions already committed at the
                // earlier SaveChanges stay in place.
                errorString = $"Failed to schedule next run time for patternId [{Pattern.PatternId}]";

                Util.LogException("TaskScheduler.RescheduleTask", 0, errorString, e);
            }
        }

        /// <summary>
        /// Loads the queued request, resolves the user, marks the request processed and then hands
        /// its XML to TaskMgr. The request is marked processed before decoding and submission, so a
        /// later failure is only logged and reported in errorCode.
        /// </summary>
        public void CreateRequest()
        {
            try
            {
                var taskMgr = new TaskMgr();
                Umusers user = null;

                var createRequest = db.TmCreateTaskRequest.Where(r => r.Id == Request.Id).FirstOrDefault();
                // A vanished request is still marked processed, so it is not looked up again.
                if (createRequest == null)
                {
                    debug.LogFunction("TaskScheduler.CreateRequest", 0,
                                      "Request information can not be found. Marking the requestId [{0}] as processed",
                                      Request.Id);
                    GetService<ICVTaskMgrUtilDBContext>().MarkCreateTaskReqProcessed(Request.Id);
                    return;
                }

                // A non-empty Guid is resolved to a user. The user's Id is preferred over the
                // UserId stored on the request, which is used when no user matches.
                if (createRequest.Guid.Length > 0)
                {
                    user = db.Umusers.Where(u => u.UserGuid.Equals(createRequest.Guid)).FirstOrDefault();
                }

                taskMgr.CommcellId = SchedulerConstants.DefaultCommcellId;
                taskMgr.LocaleId = createRequest.LocaleId;
                taskMgr.SequenceNumber = createRequest.SequenceNumber;

                if (user != null)
                {
                    taskMgr.UserId = user.Id;
                }
                else
                {
                    taskMgr.UserId = createRequest.UserId;
                }

                //decode message type
                taskMgr.InputXML = createRequest.XmlValue.ToString();
                GetService<ICVTaskMgrUtilDBContext>().MarkCreateTaskReqProcessed(createRequest.Id);

                Enum messageType = XmlManagedMsg.XMLDecoder.getTagType(taskMgr.InputXML);
                if (messageType != null)
                {
                    // TaskMgr receives the decoded message type as the enum value's hash code.
                    taskMgr.MessageType = messageType.GetHashCode();

                    debug.LogFunction("TaskScheduler.CreateRequest", 0,
                                      string.Format(
                                          "Submitting task request for requestId [{0}] with tag type [{1}] localeId [{2}], sequenceNumber [{3}], userId [{4}]",
                                          createRequest.Id, messageType.ToString(), createRequest.LocaleId, createRequest.SequenceNumber, createRequest.UserId));

                    // The message type has been decoded, so the request is now dispatched to
                    // TaskMgr.
                    taskMgr.ControlTaskMgr();
                }
                else
                {
                    debug.LogFunction("TaskScheduler.CreateRequest", 0,
                                      "Could not get tag type from XML message [{0}]", taskMgr.logXML);
                }
            }
            catch (Exception e)
            {
                errorCode = 587204001;
                errorString = string.Format("Failed to get request to create task from data base");

                Util.LogException("TaskScheduler.CreateRequest", 0, errorString, e);
            }
        }

        //Check if task can be scheduled and update error code if not
        private bool CheckIfTaskCanBeScheduled(TmTask task)
        {
            debug.LogFunction(5, "TaskScheduler.CheckIfTaskCanBeScheduled", 0,
                              "Checking if task can be scheduled for patternId [{0}]", Pattern.PatternId);

            if (task.Deleted != 0)
            {
                //Task is deleted, patternId needs to be deleted
                errorCode = 587204026;
                errorString = "Task is deleted";
                return false;
            }
            else if (task.Uninstalled != 0)
            {
                //Task is for an uninstalled entity, it can still be scheduled
                errorCode = 587204026;
                errorString = "Task is for uninstalled entity";
                // This is the only branch that sets an error and still returns true.
                return true;
            }
            else if (task.Invalid != 0)
            {
                //Invalid task, patternId needs to be deleted
                errorCode = 587204024;
                errorString = "Task is marked invalid";
                return false;
            }
            else if (task.TaskType != (int)TaskState.eADMIN &&
                     task.TaskType != (int)TaskState.eDATAAGING &&
                     task.TaskType != (int)TaskState.eCSCOPYPREP &&
                     task.TaskType != (int)TaskState.eDATASYNC)
            {
                //Invalid task, patternId needs to be deleted
                errorCode = 587204024;
                errorString = $"Invalid Task type = [{task.TaskType}] passed for schedule";
                return false;
            }

            return true;
        }

        //Mark pattern as deleted
        private void MarkPatternDeleted(CommServDBORMContext db)
        {
            debug.LogFunction(5, "TaskScheduler.MarkPatternDeleted", 0,
                              "Marking pattern deleted for patternId [{0}]", Pattern.PatternId);

            // Passes the shared context so that the deletion is part of the same unit of work.
            GetService<ICVTaskMgrUtilDBContext>().MarkPatternDeleted(Pattern.PatternId, db);
        }

        //Mark patternId deleted if no associate task found for patternId
        //This is a clean up action and takes care of deleting pattern record
        //when task is deleted, no need to check associations for pattern since
        //strict dependency between task and pattern is enforced when pattern
        //is created/updated.
        private void MarkPatternDeletedForDeletedTask(CommServDBORMContext db)
        {
            debug.LogFunction(5, "TaskScheduler.MarkPatternDeletedForDeletedTask", 0,
                              "Task information could not be found, checking if pattern can be deleted for patternId [{0}]",
                              Pattern.PatternId);

            // Used when a pattern has no task left. The decision about whether the pattern can go
            // is left to the utility context.
            GetService<ICVTaskMgrUtilDBContext>().MarkPatternDeletedForDeletedTask(Pattern.PatternId, db);
        }

        //Clear scheduling flag on the pattern
        private void ClearPatternScheduling()
        {
            debug.LogFunction(5, "TaskScheduler.ClearPatternScheduling", 0,
                              "Clearing scheduling flag for patternId [{0}]", Pattern.PatternId);
            try
            {
                GetService<ICVTaskMgrUtilDBContext>().ClearPatternScheduling(Pattern.PatternId);
            }
            catch (Exception ex)
            {
                errorString = $"Failed to clear scheduling flag for patternId [{Pattern.PatternId}]";
                Util.LogException("TaskScheduler.ClearPatternScheduling", 0, errorString, ex);
            }
        }

        public void DeleteUnprocessedRunTimeForPattern(CommServDBORMContext db)
        {
            debug.LogFunction(5, "TaskScheduler.DeleteUnprocessedRunTimeForPattern", 0,
                              "Deleting unprocessed run time for patternId [{0}]", Pattern.PatternId);

            GetService<ICVTaskMgrUtilDBContext>().DeleteUnprocessedRunTimeForPattern(Pattern.PatternId, db);
        }

        //Delete all run times for pattern
        private void DeleteAllRunTimesForPattern(CommServDBORMContext db)
        {
            debug.LogFunction(5, "TaskScheduler.DeleteAllRunTimesForPattern", 0,
                              "Deleting all run times for patternId [{0}]", Pattern.PatternId);

            GetService<ICVTaskMgrUtilDBContext>().DeleteAllRunTimesForPattern(Pattern.PatternId, db);
        }

        //Get timezone list for the pattern
        private IEnumerable<TM_TimezoneJobstartTime> GetListOfTimezones(int patternId, CommServDBORMContext db)
        {
            return GetService<ICVTaskMgrUtilDBContext>().TM_getTaskTimezones(patternId, db);
        }

        //Get run times since the last run time
        private bool GetRunTimes(DateTime lastRunTime, DateTime curTime, ref DateTime nextRunTimes, int Occurence)
        {
            debug.LogFunction(5, "TaskScheduler.GetRunTimes", 0,
                              "Getting run times for patternId [{0}]", Pattern.PatternId);

            ScheduleCalculator calc = new ScheduleCalculator(db)
            {
                CurrentDateTime = curTime,
                Occurence = Occurence
            };
            nextRunTimes = lastRunTime;
            calc.LastRunDateTime = nextRunTimes;
            calc.Pattern = Pattern;
            DateTime nextTime = new DateTime(0);

            debug.LogFunction(5, "TaskScheduler.GetRunTimes", 0,
                              "Get next run time for patternId [{0}]", Pattern.PatternId);

            //Compute next run time
            if (!calc.GetNextRunTime(ref nextTime))
            {
                errorCode = calc.ErrorCode;
                errorString = calc.ErrorString;
                return false;
            }

            debug.LogFunction(5, "TaskScheduler.GetRunTimes", 0,
                              "Next run time for patternId [{0}] is [{1}]", Pattern.PatternId, nextTime.ToString());

            //Save it
            nextRunTimes = nextTime;
            return true;
        }

        /// <summary>
        /// Returns true only when the run time has at least one assoc row and none of them has
        /// Processed different from 1. Each query relies on First throwing when it finds nothing.
        /// </summary>
        private bool allRuntimeProcessed(int runTimeId)
        {
            bool retVal = false;
            debug.LogFunction(5, "TaskScheduler.allRuntimeProcessed", 0,
                              "Checking Run time processed for runTimeId [{0}]", runTimeId);

            TmRunTimeAssoc runTimeAssoc = null;
            try
            {
                // If no row exists at all, First throws and the catch returns false.
                runTimeAssoc = db.TmRunTimeAssoc.Where(run => run.RunTimeId == runTimeId).Take(1).First();
            }
            catch (Exception ex)
            {
                debug.LogFunction(10, "TaskScheduler.allRuntimeProcessed", 0,
                                      "Exception [{0}]. ErrorString [ ...\n\t{1}]",
                                      ex.GetType(), ex.Message);
                if (runTimeAssoc == null)
                {
                    return false;
                }
            }

            runTimeAssoc = null;

            try
            {
                // If this throws because no unprocessed row is left, retVal becomes true. If an
                // unprocessed row is found, retVal stays false.
                runTimeAssoc = db.TmRunTimeAssoc.Where(run => run.RunTimeId == runTimeId && run.Processed != 1).Take(1).First();
            }
            catch (Exception ex)
            {
                debug.LogFunction(10, "TaskScheduler.allRuntimeProcessed", 0,
                                      "Exception [{0}]. ErrorString [ ...\n\t{1}]",
                                      ex.GetType(), ex.Message);
                if (runTimeAssoc == null)
                {
                    retVal = true;
                }
            }

            return retVal;
        }

        // our finalizer
        ~TaskScheduler()
        {
            CleanUp(false);
        }

        // Code common to all dispose methods
        private void CleanUp(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (ownDB && db != null)
                    {
                        db.Dispose();
                    }

                }
            }
            disposed = true;
        }

    }
}
