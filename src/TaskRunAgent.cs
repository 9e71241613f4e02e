using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CV.WebServer.Handlers;
using CV.WebServer.Services;

namespace EvTaskMgrManaged
{
    /// <summary>
    /// Runs the schedules that are due. Every 10 seconds each run time association whose next run
    /// time has come and that is not processed yet is handed to a TaskSubmitter, which submits its
    /// jobs and marks it processed; the schedule agent then computes the pattern's next run time.
    /// </summary>
    internal class TaskRunAgent : CVWebHandlerBase
    {
        /// <summary>
        /// Endless loop for its own thread. A failed pass is logged and the loop goes on.
        /// </summary>
        public void TaskRunAgentWork()
        {
            Singleton.Logger.LogFunction("TaskRunAgent.TaskRunAgentWork", 0, "Managed job submission thread started");
            while (true)
            {
                try
                {
                    SubmitDueRunTimes();
                }
                catch (Exception ex)
                {
                    Util.LogException("TaskRunAgent.TaskRunAgentWork", 0, "Exception in job submission thread", ex);
                }
                Thread.Sleep(10000);
            }
        }

        /// <summary>
        /// One pass: submits every due, unprocessed run time association, earliest first.
        /// </summary>
        internal void SubmitDueRunTimes()
        {
            List<int> due;
            using (var db = GetService<CommServDBORMContext>())
            {
                DateTime now = DateTime.Now;
                due = db.TmRunTimeAssoc.Where(a => a.Processed == 0 && a.NextRunTime <= now)
                                       .OrderBy(a => a.NextRunTime)
                                       .Select(a => a.RunTimeAssocId).ToList();
            }
            foreach (int runTimeAssocId in due)
            {
                using (var submitter = new TaskSubmitter(null) { runTimeAssocId = runTimeAssocId, isActivityEnabled = true, isGlobalHoliday = false })
                {
                    submitter.SubmitScheduleTask();
                }
            }
        }
    }
}
