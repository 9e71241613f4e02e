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
        private static TmPattern DailyPattern(CommServDBORMContext db, int taskId) =>
            db.TmPattern.Single(p => db.TmPatternAssoc.Any(a => a.PatternId == p.PatternId && db.TmSubTask.Any(s => s.SubTaskId == a.SubTaskId && s.TaskId == taskId && s.SubTaskName == "Daily incremental")));

        [Fact]
        public void ScheduleAgent_ComputesTheNextRunTimeOnceARunIsProcessed()
        {
            int taskId = CreateScheduledTask("Nightly");
            using (var db = NewDb())
            {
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
            Assert.Equal(2, runs.Count);
            Assert.Equal(0, runs[1].Processed);
            Assert.Equal(runs[0].TmRunTimeAssoc.Single().NextRunTime.Value.AddDays(1), runs[1].TmRunTimeAssoc.Single().NextRunTime);
        }

        [Fact]
        public void ScheduleAgent_CreatesTheTaskOfAQueuedRequest()
        {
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
            Assert.Equal(1, check.TmCreateTaskRequest.Single().Processed);
            Assert.Equal(2, check.TmSubTask.Count(s => s.Task.TaskName == "Queued"));
        }

        [Fact]
        public void ContinuousAndAfterJobLoops_QueueRunsFromTheRows()
        {
            string continuous = $"<CreateTaskReq><taskInfo><task taskName=\"Continuous\" taskType=\"userdefined\" initiatedFrom=\"UserGUI\" />{SeededSubclient}" +
                                BackupSubTask("Every hour", "<pattern freq_type=\"FREQ_TYPE_CONTINUOUS\" freq_interval=\"60\" />") + "</taskInfo></CreateTaskReq>";
            string afterJob = continuous.Replace("Continuous", "After backups").Replace("FREQ_TYPE_CONTINUOUS", "EvtAcyclicModifiable");
            int continuousId = Read<CreateTaskResp>(Request(TagType.TAG_TMMSG_CREATETASKREQ, continuous)).taskId;
            int afterJobId = Read<CreateTaskResp>(Request(TagType.TAG_TMMSG_CREATETASKREQ, afterJob)).taskId;
            var procedures = Service<ICVTMDataContext>();
            int errorCode = 0;
            string errorString = "";

            procedures.TM_GetContinuousPatterns(ref errorCode, ref errorString);
            procedures.TM_GetJobCompletedPatterns(ref errorCode, ref errorString);
            using (var db = NewDb())
            {
                Assert.Equal(1, db.TmRunTime.Count(r => r.Processed == 0 && db.TmPatternAssoc.Any(a => a.PatternId == r.PatternId && db.TmSubTask.Any(s => s.SubTaskId == a.SubTaskId && s.TaskId == continuousId))));
                Assert.Equal(0, db.TmRunTime.Count(r => db.TmPatternAssoc.Any(a => a.PatternId == r.PatternId && db.TmSubTask.Any(s => s.SubTaskId == a.SubTaskId && s.TaskId == afterJobId))));
            }

            // A backup job of the client since the schedule was made lets the after-job schedule run.
            using (var db = NewDb())
            {
                db.TmPattern.Where(p => db.TmPatternAssoc.Any(a => a.PatternId == p.PatternId && db.TmSubTask.Any(s => s.SubTaskId == a.SubTaskId && s.TaskId == afterJobId)))
                            .ExecuteUpdate(u => u.SetProperty(p => p.Created, p => p.Created - 60));
            }
            Request(TagType.TAG_TMMSG_CREATETASKREQ, ImmediateTask());
            procedures.TM_GetJobCompletedPatterns(ref errorCode, ref errorString);
            procedures.TM_GetVSAJobCompletedPatterns(ref errorCode, ref errorString);
            using var check = NewDb();
            Assert.Equal(1, check.TmRunTime.Count(r => check.TmPatternAssoc.Any(a => a.PatternId == r.PatternId && check.TmSubTask.Any(s => s.SubTaskId == a.SubTaskId && s.TaskId == afterJobId))));
        }

        [Fact]
        public void SyncAgent_IsStartedByTheSettingAndTurnsAPendingRequestIntoARestoreJob()
        {
            Assert.True(ControlTask.isSyncFeatureEnabled());
            using (var db = NewDb())
            {
                db.GxGlobalParam.Add(new GxGlobalParam { Name = "CommServe\\bEnableSyncFeature", Value = "0" });
                db.AppSyncCloudStats.Add(new AppSyncCloudStats { SourceSubclientId = 1, DestClientId = 2, DestPhysicalClientId = 2, SyncWebfolders = "docs", DestPath = "@@SYNC_IN_PLACE@@", SrcItems = "/docs", OwnerId = 1 });
                db.SaveChanges();
            }
            Assert.False(ControlTask.isSyncFeatureEnabled());

            var procedures = Service<ICVTMDataContext>();
            SyncInfo pending = procedures.AppSyncGetSyncList().Single();
            procedures.AppSyncProcessSyncJob(pending.sourceSubclientId, pending.destClientId, pending.syncWebfolders, 0, 0, 1);
            new SyncSubmitter { syncInfo = pending }.startSyncJob();

            using var check = NewDb();
            AppSyncCloudStats request = check.AppSyncCloudStats.Single();
            Assert.Equal(2, request.Status);
            TmJobs job = check.TmJobs.Include(j => j.JobRequest).Single(j => j.JobId == request.JobId);
            Assert.Equal((int)SubTaskTypeConst.RESTORE, job.JobRequest.SubTaskType);
        }

        [Fact]
        public void StartTaskMgr_RepliesAtOnceWhenThisProcessStartedItAlready()
        {
            new AppMgrCppSharp.CVPlatformInfoCppSharp().setValue("__Cache", "nWebServerPid_Scheduler", (uint)Environment.ProcessId);
            var control = new ControlTask();
            control.StartTaskMgr();
            Assert.Equal(0, Read<GenericResp>(control.OutputXml).errorCode);
            Assert.Contains("already done", File.ReadAllText(Path.Combine(Folder, "TaskManager.log")));
        }
    }
}
