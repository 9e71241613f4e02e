/*
 * Drives, one step at a time, the classes that the task manager's endless loops call, against the
 * database that TestHost provides. Each test sets up rows through one context from NewDb, runs a
 * single step, and then checks the result through a new context. The steps are
 * TaskScheduler.RescheduleTask or CreateRequest, the sync procedures followed by
 * SyncSubmitter.startSyncJob, and ControlTask.StartTaskMgr. Because the check uses a separate
 * context, the assertions read what was saved rather than entities still tracked by the setup
 * context.
 */
using System;
using System.IO;
using System.Linq;
using CV.WebServer.Services;
using Microsoft.EntityFrameworkCore;
using TMMsgMsg;
using Xunit;

namespace EvTaskMgrManaged.Tests
{
    /// <summary>
    /// The work of the task manager's threads, through the classes each loop calls, as it calls
    /// them (the loops themselves never end).
    /// </summary>
    public class AgentTests : TestHost
    {
        /// <summary>
        /// Finds the pattern of the task's "Daily incremental" subtask by following TmPatternAssoc
        /// to TmSubTask. Single throws unless exactly one pattern matches.
        /// </summary>
        private static TmPattern DailyPattern(CommServDBORMContext db, int taskId) =>
            db.TmPattern.Single(p => db.TmPatternAssoc.Any(a => a.PatternId == p.PatternId && db.TmSubTask.Any(s => s.SubTaskId == a.SubTaskId && s.TaskId == taskId && s.SubTaskName == "Daily incremental")));

        [Fact]
        public void ScheduleAgent_ComputesTheNextRunTimeOnceARunIsProcessed()
        {
            int taskId = CreateScheduledTask("Nightly");
            using (var db = NewDb())
            {
                // Marking the first run as processed is what the test name makes the condition for
                // the scheduler computing a further run.
                TmRunTime run = db.TmRunTime.Single(r => r.PatternId == DailyPattern(db, taskId).PatternId);
                run.Processed = 1;
                db.SaveChanges();
            }

            using (var db = NewDb())
            using (var scheduler = new TaskScheduler(null) { Pattern = DailyPattern(db, taskId) })
            {
                scheduler.RescheduleTask(false);
            }

            using var check = NewDb();
            var runs = check.TmRunTime.Include(r => r.TmRunTimeAssoc).Where(r => r.PatternId == DailyPattern(check, taskId).PatternId).OrderBy(r => r.RunTimeId).ToList();
            // The two rows are the original run and the new unprocessed one. For example, a run at
            // 22:00 on day D (the time CreateTaskTests checks) must be followed by one at 22:00 on
            // D+1.
            Assert.Equal(2, runs.Count);
            Assert.Equal(0, runs[1].Processed);
            Assert.Equal(runs[0].TmRunTimeAssoc.Single().NextRunTime.Value.AddDays(1), runs[1].TmRunTimeAssoc.Single().NextRunTime);
        }

        [Fact]
        public void ScheduleAgent_CreatesTheTaskOfAQueuedRequest()
        {
            // The queued request carries the same XML that CreateScheduledTask would send.
            TmCreateTaskRequest request = new TmCreateTaskRequest { Guid = "", LocaleId = 0, SequenceNumber = "7", UserId = 1, XmlValue = ScheduledTask("Queued") };
            using (var db = NewDb())
            {
                db.TmCreateTaskRequest.Add(request);
                db.SaveChanges();
            }

            using (var scheduler = new TaskScheduler(null) { Request = request })
            {
                scheduler.CreateRequest();
            }

            using var check = NewDb();
            // CreateRequest flags the request row as processed and creates the task. The task gets
            // both of its subtasks, "Daily incremental" and "Weekly full".
            Assert.Equal(1, check.TmCreateTaskRequest.Single().Processed);
            Assert.Equal(2, check.TmSubTask.Count(s => s.Task.TaskName == "Queued"));
        }

        [Fact]
        public void SyncAgent_IsStartedByTheSettingAndTurnsAPendingRequestIntoARestoreJob()
        {
            // With no setting row, the feature reads as enabled.
            Assert.True(ControlTask.isSyncFeatureEnabled());
            using (var db = NewDb())
            {
                // The setting with value "0" switches the feature off. The AppSyncCloudStats row
                // is the pending sync request that the rest of the test submits.
                db.GxGlobalParam.Add(new GxGlobalParam { Name = "CommServe\\bEnableSyncFeature", Value = "0" });
                db.AppSyncCloudStats.Add(new AppSyncCloudStats { SourceSubclientId = 1, DestClientId = 2, DestPhysicalClientId = 2, SyncWebfolders = "docs", DestPath = "@@SYNC_IN_PLACE@@", SrcItems = "/docs", OwnerId = 1 });
                db.SaveChanges();
            }
            Assert.False(ControlTask.isSyncFeatureEnabled());

            // Runs the sync loop's steps by hand: fetch the pending list, record the job as being
            // processed, then submit it.
            var procedures = Service<ICVTMDataContext>();
            SyncInfo pending = procedures.AppSyncGetSyncList().Single();
            procedures.AppSyncProcessSyncJob(pending.sourceSubclientId, pending.destClientId, pending.syncWebfolders, 0, 0, 1);
            new SyncSubmitter { syncInfo = pending }.startSyncJob();

            using var check = NewDb();
            AppSyncCloudStats request = check.AppSyncCloudStats.Single();
            // After submission the request row has status 2. Its JobId points to a job whose
            // request is a restore subtask.
            Assert.Equal(2, request.Status);
            TmJobs job = check.TmJobs.Include(j => j.JobRequest).Single(j => j.JobId == request.JobId);
            Assert.Equal((int)SubTaskTypeConst.RESTORE, job.JobRequest.SubTaskType);
        }

        [Fact]
        public void StartTaskMgr_RepliesAtOnceWhenThisProcessStartedItAlready()
        {
            // Storing this process's id as the Scheduler's cached web server pid makes
            // StartTaskMgr treat the task manager as already started. It then answers with error
            // code 0 and logs "already done" instead of starting anything.
            new AppMgrCppSharp.CVPlatformInfoCppSharp().setValue("__Cache", "nWebServerPid_Scheduler", (uint)Environment.ProcessId);
            var control = new ControlTask();
            control.StartTaskMgr();
            Assert.Equal(0, Read<GenericResp>(control.OutputXml).errorCode);
            Assert.Contains("already done", File.ReadAllText(Path.Combine(Folder, "TaskManager.log")));
        }
    }
}
