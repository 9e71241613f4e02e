/*
 * Runs four endless polling loops that drive task scheduling from the database. TaskScheduleWork
 * reads eligible patterns and unprocessed create-task requests and hands each one to the thread
 * pool. There, DoWork or DoRequest runs a TaskScheduler on the item and then drops it from a
 * shared static in-flight list, so later passes skip an item until its worker finishes. The other
 * three loops each call one database method on a fixed interval and log the code and message it
 * returns. Every loop idles while the sleep-flag file exists and backs off for five minutes after
 * an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using CV;
using CV.WebServer.Handlers;
using CV.WebServer.Services;
using System.IO;
using System.Threading.Tasks;

namespace EvTaskMgrManaged
{
    internal class TaskScheduleAgent : CVWebHandlerBase
    {
        /// <summary>
        /// Guards every read and write of _schedulingPatternList, both the check-then-add in the
        /// polling loop and the removal in DoWork.
        /// </summary>
        private static readonly object schedulingLock = new object();
        /// <summary>
        /// Guards _CreateTaskReqList in the same way for create-task request Ids.
        /// </summary>
        private static readonly object createTaskReqLock = new object();
        /// <summary>
        /// Patterns currently queued or being rescheduled by a pool thread. Entries are matched by
        /// PatternId when added and removed by object reference in DoWork.
        /// </summary>
        public static List<TmPattern> _schedulingPatternList = new List<TmPattern>();
        public static List<int> _CreateTaskReqList = new List<int>();
        /// <summary>
        /// Holds the time of the last sanitize attempt. It starts at class load, so the 30-minute
        /// check counts from then until the startup sanitize resets it.
        /// </summary>
        static DateTime lastRuntimeSanitizedTime = DateTime.Now;


        /// <summary>
        /// bailOut is never set to true, so this loop runs for the life of the thread, polling
        /// about every 10 seconds.
        /// </summary>
        public void TaskScheduleWork()
        {
            bool bailOut = false;
            string message;
            var logger = Singleton.Logger;
            var firstTimeThrough = false;

            while (!bailOut)
            {
                try
                {
                    // While the flag file exists, the loop re-checks every 3 seconds and skips all
                    // work, including the 10-second sleep at the end of the pass.
                    if (File.Exists("C:\\TMScheduleAgent.sleep"))
                    {
                        System.Threading.Thread.Sleep(3000);
                        continue;
                    }

                    var db = GetService<ICVTaskMgrUtilDBContext>();
                    // The startup steps run before the first scheduling pass. If
                    // clearAllSchedulingFlagsOnStartUp throws, firstTimeThrough stays false and
                    // both steps are retried on the next pass.
                    if (!firstTimeThrough)
                    {
                        // Run sanitization on startup
                        db.clearAllSchedulingFlagsOnStartUp();

                        sanitizeTMRunTimes(db);

                        firstTimeThrough = true;
                        logger.LogFunction("TaskScheduleAgent.StartTaskScheduleAgent", 0, "Managed job scheduler thread started");
                    }

                    // For example, a sanitize at 10:00 makes the first pass at or after 10:30 run
                    // it again. Because sanitizeTMRunTimes stamps the time even when it fails, a
                    // failing sanitize is retried every 30 minutes, not on every pass.
                    if (DateTime.Now.Subtract(lastRuntimeSanitizedTime).TotalMinutes >= 30)
                    {
                        sanitizeTMRunTimes(db);
                        logger.LogFunction(
                            LogLevel.DEBUG, "TaskScheduleAgent.StartTaskScheduleAgent",
                            0,
                            "Sanitize runtimes executed successfully."
                            );
                    }

                    // Schedule regular patterns
                    using (var commservdbCtx = GetService<CommServDBORMContext>())
                    {
                        // This is left as a deferred query and composed into the pattern filter
                        // below. It is not loaded on its own.
                        var pendingPatternIds = commservdbCtx.TmRunTime.Where(rt => rt.Processed == 0).Select(rt => rt.PatternId);
                        // A pattern qualifies only if it has no unprocessed run-time row, is
                        // neither deleted nor disabled, and is not of the AFTER_JOB, AUTOMATIC or
                        // SMART frequency types.
                        var patterns = commservdbCtx.TmPattern.Where(pa =>
                                                                        !pendingPatternIds.Contains(pa.PatternId) &&
                                                                        pa.Deleted != 1 &&
                                                                        pa.Disabled != 1 &&
                                                                        pa.FreqType != (int)TMMsgMsg.PatternFreqType.AFTER_JOB &&
                                                                        pa.FreqType != (int)TMMsgMsg.PatternFreqType.AUTOMATIC &&
                                                                        pa.FreqType != (int)TMMsgMsg.PatternFreqType.SMART);

                        foreach (var p in patterns)
                        {
                            // The check and the add share one lock, so a pattern whose worker has
                            // not yet removed it is not queued a second time.
                            lock (schedulingLock)
                            {
                                if (_schedulingPatternList.Find(y => p.PatternId == y.PatternId) != null) continue;
                                _schedulingPatternList.Add(p);
                            }

                            // The same object that was added to the list is passed as state. That
                            // lets DoWork's reference-based Remove find it.
                            ThreadPool.QueueUserWorkItem(DoWork, p);
                        }

                        // Process any tasks waiting for Create Task Requests
                        var Task_Create_Requests = commservdbCtx.TmCreateTaskRequest.Where(rt => rt.Processed == 0);

                        // Each unprocessed create-task request gets its own thread-pool work item,
                        // deduplicated by Id.
                        foreach (var r in Task_Create_Requests)
                        {
                            lock (createTaskReqLock)
                            {
                                // Find returns 0 when no Id matches. So with list {5} and r.Id 7,
                                // 0 != 7 and the request is added. A request with Id 0 always
                                // compares equal and is skipped.
                                if (_CreateTaskReqList.Find(y => r.Id == y) == r.Id) continue;
                                _CreateTaskReqList.Add(r.Id);
                            }

                            ThreadPool.QueueUserWorkItem(DoRequest, r);
                        }

                        commservdbCtx.Dispose();
                    }
                }

                catch (Exception ex)
                {
                    // After an exception the loop waits five minutes and then still takes the
                    // normal 10-second sleep, so the next pass starts about 310 seconds later.
                    message = string.Format("Exception in main reschedule thread");
                    Util.LogException("TaskScheduleAgent.StartTaskScheduleAgent", 0, message, ex);
                    // sleep a long time if exception occurs in listener thread
                    System.Threading.Thread.Sleep(300000);
                }

                System.Threading.Thread.Sleep(10000);
            }
        }

        /// <summary>
        /// The loop waits 12 seconds at start, then calls TM_GetContinuousPatterns once every 60
        /// seconds. It keeps no state between passes.
        /// </summary>
        public void ContinuousTaskScheduleWork()
        {
            bool bailOut = false;
            string message;
            var logger = Singleton.Logger;

            Thread.Sleep(12000);
            while (!bailOut)
            {

                try
                {
                    if (File.Exists("C:\\TMScheduleAgent.sleep"))
                    {
                        System.Threading.Thread.Sleep(3000);
                        continue;
                    }

                    logger.LogFunction(LogLevel.DEBUGDETAIL, "TaskScheduleAgent.ContinuousTaskScheduleWork", 0,
                                                   "TM_GetContinuouspatterns execution beginning.");

                    var db = GetService<ICVTMDataContext>();
                    int ret = 0;
                    string message1 = string.Empty;
                    // ret and message1 are reset on every pass, then filled through ref by the
                    // database call.
                    db.TM_GetContinuousPatterns(ref ret, ref message1);

                    if (!String.IsNullOrEmpty(message1))
                    {
                        logger.LogFunction(LogLevel.DEBUGDETAIL, "TaskScheduleAgent.ContinuousTaskScheduleWork", 0,
                                                                @"TM_GetContinuousPatterns [{0}]",
                                                                message1);
                    }

                    // Only a positive ret is logged as an error, at MINIMAL level. Zero or a
                    // negative value counts as a normal finish.
                    if (ret > 0)
                    {
                        logger.LogFunction(LogLevel.MINIMAL, "TaskScheduleAgent.ContinuousTaskScheduleWork", 0,
                                                            @"TM_GetContinuousPatterns returned errorCode [{0}] [{1}]",
                                                            ret,
                                                            message1);
                    }
                    else
                    {
                        logger.LogFunction(LogLevel.DEBUGDETAIL, "TaskScheduleAgent.ContinuousTaskScheduleWork", 0,
                                                                "TM_GetContinuousPatterns execution done.");
                    }

                }
                catch (Exception ex)
                {
                    message = string.Format("Exception in start continuous schedule thread");
                    Util.LogException("TaskScheduleAgent.ContinuousTaskScheduleWork", 0, message, ex);
                    // sleep a long time if exception occurs in listener thread
                    Thread.Sleep(300000);
                }

                Thread.Sleep(60000);
            }
        }

        /// <summary>
        /// This loop has the same structure, with a 2.3-second start delay and a 55-second
        /// interval. It calls TM_GetJobCompletedPatterns and writes no begin or done log lines.
        /// </summary>
        public void LiveSyncTaskScheduleWork()
        {
            bool bailOut = false;
            string message;
            var logger = Singleton.Logger;
            Thread.Sleep(2300);
            while (!bailOut)
            {
                try
                {
                    if (File.Exists("C:\\TMScheduleAgent.sleep"))
                    {
                        System.Threading.Thread.Sleep(3000);
                        continue;
                    }

                    var db = GetService<ICVTMDataContext>();
                    int ret = 0;
                    string message1 = string.Empty;
                    db.TM_GetJobCompletedPatterns(ref ret, ref message1);

                    if (!String.IsNullOrEmpty(message1))
                    {
                        // The returned message is logged at MAX level here, while the error branch
                        // below uses MINIMAL.
                        logger.LogFunction(LogLevel.MAX, "TaskScheduleAgent.LiveSyncTaskScheduleWork", 0,
                                                                @"TM_GetJobCompletedPatterns [{0}]",
                                                                message1);
                    }

                    if (ret > 0)
                    {
                        logger.LogFunction(LogLevel.MINIMAL, "TaskScheduleAgent.LiveSyncTaskScheduleWork", 0,
                                                            @"TM_GetJobCompletedPatterns returned errorCode [{0}] [{1}]",
                                                            ret,
                                                            message1);
                    }

                }
                catch (Exception ex)
                {
                    message = string.Format("Exception in start live sync schedule thread");
                    Util.LogException("TaskScheduleAgent.LiveSyncTaskScheduleWork", 0, message, ex);
                    // sleep a long time if exception occurs in listener thread
                    Thread.Sleep(300000);
                }

                Thread.Sleep(55000);
            }
        }

        /// <summary>
        /// This loop has the same structure, with a 9-second start delay and a 40-second interval,
        /// and calls TM_GetVSAJobCompletedPatterns.
        /// </summary>
        public void vsaLiveSyncTaskScheduleWork()
        {
            bool bailOut = false;
            string message;
            var logger = Singleton.Logger;
            Thread.Sleep(9000);
            while (!bailOut)
            {
                try
                {
                    if (File.Exists("C:\\TMScheduleAgent.sleep"))
                    {
                        System.Threading.Thread.Sleep(3000);
                        continue;
                    }

                    logger.LogFunction(LogLevel.EXCESSIVE, "TaskScheduleAgent.vsaLiveSyncTaskScheduleWork", 0,
                                                   "TM_GetVSAJobCompletedPatterns execution beginning.");

                    var db = GetService<ICVTMDataContext>();
                    int ret = 0;
                    string message1 = string.Empty;
                    db.TM_GetVSAJobCompletedPatterns(ref ret, ref message1);

                    if (!String.IsNullOrEmpty(message1))
                    {
                        // Unlike the other loops, any returned message is logged at MINIMAL level,
                        // even when ret is zero.
                        logger.LogFunction(LogLevel.MINIMAL, "TaskScheduleAgent.vsaLiveSyncTaskScheduleWork", 0,
                                                                @"TM_GetVSAJobCompletedPatterns [{0}]",
                                                                message1);
                    }

                    if (ret > 0)
                    {
                        logger.LogFunction(LogLevel.MINIMAL, "TaskScheduleAgent.vsaLiveSyncTaskScheduleWork", 0,
                                                            @"TM_GetVSAJobCompletedPatterns returned errorCode [{0}] [{1}]",
                                                            ret,
                                                            message1);
                    }
                    else
                    {
                        logger.LogFunction(LogLevel.EXCESSIVE, "TaskScheduleAgent.vsaLiveSyncTaskScheduleWork", 0,
                                                                "TM_GetVSAJobCompletedPatterns execution done.");
                    }

                }
                catch (Exception ex)
                {
                    message = string.Format("Exception in start VSA live sync schedule thread");
                    Util.LogException("TaskScheduleAgent.vsaLiveSyncTaskScheduleWork", 0, message, ex);
                    // sleep a long time if exception occurs in listener thread
                    Thread.Sleep(300000);
                }

                Thread.Sleep(40000);
            }
        }

        /// <summary>
        /// Swallows any exception from the database and stamps lastRuntimeSanitizedTime either way.
        /// Callers never see a failure, and the 30-minute schedule always moves forward.
        /// </summary>
        private static void sanitizeTMRunTimes(ICVTaskMgrUtilDBContext db)
        {
            try
            {
                db.sanitizeTMRunTimes();
                lastRuntimeSanitizedTime = DateTime.Now;
            }
            catch (Exception ex)
            {
                Util.LogException("TaskScheduleAgent.sanitizeTMRunTimes", 0, "Exception Occurred during sanitize TM_Runtimes", ex);
                lastRuntimeSanitizedTime = DateTime.Now;
                return;
            }
        }

        /// <summary>
        /// This thread-pool callback creates the tasks for one TmCreateTaskRequest. The Id is
        /// removed only after CreateRequest returns, so the polling loop cannot queue the same
        /// request again while it is still running.
        /// </summary>
        static void DoRequest(object state)
        {
            using (var scheduler = new TaskScheduler(null))
            {
                scheduler.Request = (TmCreateTaskRequest)state;
                scheduler.CreateRequest();
                lock (createTaskReqLock)
                {
                    _CreateTaskReqList.Remove(((TmCreateTaskRequest)state).Id);
                }

                return;
            }
        }

        /// <summary>
        /// This thread-pool callback reschedules one TmPattern. It removes the pattern from the
        /// in-flight list only after RescheduleTask returns, so a later polling pass can pick it up
        /// again.
        /// </summary>
        static void DoWork(object state)
        {
            using (var scheduler = new TaskScheduler(null))
            {
                scheduler.Pattern = (TmPattern)state;
                scheduler.RescheduleTask(false);
                lock (schedulingLock)
                {
                    // Remove matches by reference here, which works because TaskScheduleWork
                    // passes the same object it added to the list.
                    _schedulingPatternList.Remove((TmPattern)state);
                }

                return;
            }
        }
    }
}
