/*
 * Covers TaskSubmitter's refusals for disabled and deleted tasks and for a client holiday, the
 * licence check for index-free restore, how many jobs workflow and site replication tasks produce,
 * and TaskRunAgent submitting a due run time. Tests create tasks by request or
 * CreateScheduledTask, change rows through fresh contexts and count the resulting jobs.
 */
using System;
using System.Linq;
using System.Threading;
using CV.WebServer.Services;
using Microsoft.EntityFrameworkCore;
using TMMsgMsg;
using Xunit;

namespace EvTaskMgrManaged.Tests
{
    /// <summary>Job submission (TaskSubmitter) and the run agent that feeds it due schedules.</summary>
    public class SubmissionTests : TestHost
    {
        /// <summary>Makes the task's daily run time due a minute ago and returns its association id.</summary>
        private static int MakeDailyRunDue(int taskId)
        {
            using var db = NewDb();
            // Single throws unless the task has exactly one pattern link on its Daily incremental
            // subtask, and that pattern has exactly one run-time association.
            int pattern = db.TmPatternAssoc.Single(a => db.TmSubTask.Any(s => s.SubTaskId == a.SubTaskId && s.TaskId == taskId && s.SubTaskName == "Daily incremental")).PatternId;
            TmRunTimeAssoc assoc = db.TmRunTimeAssoc.Single(a => db.TmRunTime.Any(r => r.RunTimeId == a.RunTimeId && r.PatternId == pattern));
            // A minute in the past makes the run time due for both the submitter and the run
            // agent.
            assoc.NextRunTime = DateTime.Now.AddMinutes(-1);
            db.SaveChanges();
            return assoc.RunTimeAssocId;
        }

        [Fact]
        public void DisabledAndDeletedTasks_AreRefusedWithTheirCodes()
        {
            int taskId = CreateScheduledTask("Nightly");
            using var db = NewDb();
            TmPatternAssoc assoc = db.TmPatternAssoc.First(a => db.TmSubTask.Any(s => s.SubTaskId == a.SubTaskId && s.TaskId == taskId));
            TmTask task = db.TmTask.Single(t => t.TaskId == taskId);

            task.Disabled = 1;
            db.SaveChanges();
            Assert.Equal((int)EnumWebErrors.FAILURE_TASK_SUBMITTING_DISABLE_TASK, new TaskSubmitter(db) { taskid = taskId, isActivityEnabled = true }.SubmitTask(assoc));
            // Deleted is set while Disabled is still 1. The delete code is expected, so that check
            // wins when both flags hold.
            task.Deleted = 1;
            db.SaveChanges();
            Assert.Equal((int)EnumWebErrors.FAILURE_TASK_SUBMITTING_DELETE_TASK, new TaskSubmitter(db) { taskid = taskId, isActivityEnabled = true }.SubmitTask(assoc));
            // Neither refused submission creates a job row.
            Assert.Equal(0, db.TmJobs.Count());
        }

        [Fact]
        public void IndexFreeRestore_NeedsTheLicenceTheSubmitterChecks()
        {
            string restore = "<subTasks><subTask subTaskType=\"restore\" operationType=\"RESTORE\" />" +
                             "<options><restoreOptions><commonOptions indexFreeRestore=\"true\" /></restoreOptions></options></subTasks>";
            string create = $"<CreateTaskReq><taskInfo><task taskType=\"backup\" initiatedFrom=\"UserGUI\" />{SeededSubclient}{restore}</taskInfo></CreateTaskReq>";
            // The task is created with ignoreChecks: true, and the licence check is then called
            // directly on the loaded task.
            int taskId = (int)Read<CreateTaskResp>(Request(TagType.TAG_TMMSG_CREATETASKREQ, create, ignoreChecks: true)).taskId;

            using var db = NewDb();
            // The includes load the associations, the subtasks and their options into the task
            // passed to IsValidLicense.
            TmTask task = db.TmTask.Include(t => t.TmAssocEntities).Include(t => t.TmSubTask).ThenInclude(s => s.TmSubTaskOptions).Single(t => t.TaskId == taskId);
            Assert.False(new License().IsValidLicense(task, 0));
        }

        [Fact]
        public void HolidayOfTheClient_SkipsTheScheduledJob()
        {
            int taskId = CreateScheduledTask("Nightly");
            int due = MakeDailyRunDue(taskId);
            DateTime now = DateTime.Now;
            // A holiday covering all of today for client 2; the month is stored zero based.
            AddClientHoliday(new SchedHoliday { Id = 3, Description = "Closed", StartYear = now.Year, StartMonth = now.Month - 1, StartDay = now.Day, EndYear = now.Year, EndMonth = now.Month - 1, EndDay = now.Day, EndHour = 23, EndMinute = 59, EndSecond = 59 }, 2);

            var submitter = new TaskSubmitter(null) { runTimeAssocId = due, isActivityEnabled = true };
            submitter.SubmitScheduleTask();

            // The holiday's description reaches errorString and no job is made. The run-time
            // association is still marked processed.
            Assert.Contains("Closed", submitter.errorString);
            Assert.Equal(0, Jobs());
            using var check = NewDb();
            Assert.Equal(1, check.TmRunTimeAssoc.Single(a => a.RunTimeAssocId == due).Processed);
        }

        [Fact]
        public void ArchiveLifecycle_StartsOneWorkflowPerEntity()
        {
            string create = "<CreateTaskReq><taskInfo><task taskType=\"iDA\" initiatedFrom=\"UserGUI\" />" + SeededSubclient.Replace(" />", " workflowId=\"7\" />") +
                            "<subTasks><subTask subTaskType=\"admin\" operationType=\"0\" /><options><adminOpts /></options></subTasks></taskInfo></CreateTaskReq>";

            var reply = Read<CreateTaskResp>(Request(TagType.TAG_TMMSG_CREATETASKREQ, create));
            // The workflows start on the thread pool.
            SpinWait.SpinUntil(() => Jobs() > 1, 2000);
            Assert.Single(reply.jobIds);
            Assert.Equal(1, Jobs());
        }

        [Fact]
        public void SiteReplication_RunWithOtherOptions_KeepsOneJobPerVm()
        {
            // Three associations that differ only by instanceId, one per VM.
            string vm(int instanceId) => $"<associations clientId=\"2\" applicationId=\"106\" instanceId=\"{instanceId}\" backupsetId=\"1\" subclientId=\"1\" />";
            string create = $"<CreateTaskReq><taskInfo><task taskName=\"Site replication\" taskType=\"userdefined\" initiatedFrom=\"UserGUI\" />{vm(1)}{vm(2)}{vm(3)}" +
                            $"<subTasks><subTask subTaskType=\"restore\" operationType=\"1007\" subTaskName=\"Replicate\" />{Daily(3600)}<options><restoreOptions /></options></subTasks></taskInfo></CreateTaskReq>";
            int taskId = (int)Read<CreateTaskResp>(Request(TagType.TAG_TMMSG_CREATETASKREQ, create)).taskId;
            int subTaskId;
            using (var db = NewDb())
            {
                subTaskId = db.TmSubTask.Single(s => s.TaskId == taskId).SubTaskId;
                // maxJobsPerSyncSchedule is stored as 4 before the run is requested.
                db.GxGlobalParam.Add(new GxGlobalParam { Name = "maxJobsPerSyncSchedule", Value = "4" });
                db.SaveChanges();
            }

            // Run option 7 is passed with the execute request. Three jobs are expected, one per
            // association.
            Request(TagType.TAG_TMMSG_TASKOPERATIONREQ, Operation("TASK_OP_EXECUTE", $"<operationEntities><subTaskEntity subtaskId=\"{subTaskId}\" /></operationEntities>" +
                    "<runTaskOptions><options optionId=\"7\" type=\"1\" value=\"1\" /></runTaskOptions>"));

            Assert.Equal(3, Jobs());
        }

        [Fact]
        public void RunAgent_SubmitsADueRunTimeOnceAndMarksItProcessed()
        {
            int taskId = CreateScheduledTask("Nightly");
            int due = MakeDailyRunDue(taskId);

            // Two calls in a row still give a single job, whose request points at the task. Both
            // the association and its run time end up processed.
            new TaskRunAgent().SubmitDueRunTimes();
            new TaskRunAgent().SubmitDueRunTimes();

            using var db = NewDb();
            Assert.Equal(taskId, db.TmJobs.Include(j => j.JobRequest).Single().JobRequest.TaskId);
            TmRunTimeAssoc assoc = db.TmRunTimeAssoc.Single(a => a.RunTimeAssocId == due);
            Assert.Equal(1, assoc.Processed);
            Assert.Equal(1, db.TmRunTime.Single(r => r.RunTimeId == assoc.RunTimeId).Processed);
        }
    }
}
