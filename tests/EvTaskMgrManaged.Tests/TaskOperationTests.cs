/*
 * Sends TaskOperationReq requests for disable, enable, delete, execute, alert removal, clone,
 * decouple, owner change and job resubmission, then checks the database rows, log files and reply
 * each one leaves. Perform wraps a body in an operation request and returns the errorCode of the
 * generic reply, which the successful cases expect to be 0. Execute, clone and resubmit replies
 * are read as CreateTaskResp for their task and job ids.
 */
using System.IO;
using System.Linq;
using CV.WebServer.Services;
using Microsoft.EntityFrameworkCore;
using TMMsgMsg;
using Xunit;

namespace EvTaskMgrManaged.Tests
{
    public class TaskOperationTests : TestHost
    {
        private static string TaskEntity(int taskId) => $"<taskEntities taskId=\"{taskId}\" />";

        private static int Perform(string opType, string body)
        {
            return Read<GenericResp>(Request(TagType.TAG_TMMSG_TASKOPERATIONREQ, Operation(opType, body))).errorCode;
        }

        [Fact]
        public void DisableThenEnable_FollowsTheTaskAndRecordsAuditAndAlerts()
        {
            int taskId = CreateScheduledTask("Nightly");
            Assert.Equal(0, Perform("TASK_OP_DISABLE", TaskEntity(taskId)));
            // Disabled is read back through a new context after each operation.
            using (var db = NewDb()) Assert.Equal(1, db.TmTask.Single(t => t.TaskId == taskId).Disabled);
            Assert.Equal(0, Perform("TASK_OP_ENABLE", TaskEntity(taskId)));
            using (var db = NewDb()) Assert.Equal(0, db.TmTask.Single(t => t.TaskId == taskId).Disabled);
            // Each of the two operations writes one guiAudit line to Audit.log and one sendAlert
            // line for this task to Alerts.log.
            Assert.Equal(2, File.ReadAllLines(Path.Combine(Folder, "Audit.log")).Count(l => l.Contains("guiAudit")));
            Assert.Equal(2, File.ReadAllLines(Path.Combine(Folder, "Alerts.log")).Count(l => l.Contains("sendAlert") && l.Contains($"taskId={taskId}")));
        }

        [Fact]
        public void Delete_MarksTheTaskAndDropsItsSchedulesAlertAndSecurity()
        {
            // The replace turns the self-closing task element into one that holds an alert with id
            // 5.
            int taskId = (int)Read<CreateTaskResp>(Request(TagType.TAG_TMMSG_CREATETASKREQ, ScheduledTask("Nightly").Replace("initiatedFrom=\"UserGUI\" />", "initiatedFrom=\"UserGUI\"><alert alertId=\"5\" /></task>"))).taskId;
            using (var db = NewDb())
            {
                Assert.Equal(5, db.TmTask.Single(t => t.TaskId == taskId).AlertId);
                // Links group 1 to the task id under the subtask entity type, a row the delete is
                // expected to remove.
                db.UmgroupAssociation.Add(new UmgroupAssociation { GroupId = 1, Type1 = (int)TmEntityTypes.entityType_Subtask, Id1 = taskId });
                db.SaveChanges();
            }

            Assert.Equal(0, Perform("TASK_OP_DELETE", TaskEntity(taskId)));

            using var check = NewDb();
            TmTask task = check.TmTask.Single(t => t.TaskId == taskId);
            Assert.Equal(1, task.Deleted);
            Assert.Equal(0, task.AlertId);
            Assert.Empty(check.UmgroupAssociation);
            // The task row stays, marked deleted, while its alert, its group link and its
            // unprocessed run times go.
            Assert.Empty(check.TmRunTime.Where(r => r.Processed == 0));
        }

        [Fact]
        public void Execute_SubmitsTheSubtaskAsAJob()
        {
            int taskId = CreateScheduledTask("Nightly");
            int subTaskId;
            using (var db = NewDb()) subTaskId = db.TmSubTask.First(s => s.TaskId == taskId).SubTaskId;
            var reply = Read<CreateTaskResp>(Request(TagType.TAG_TMMSG_TASKOPERATIONREQ, Operation("TASK_OP_EXECUTE", $"<operationEntities><subTaskEntity subtaskId=\"{subTaskId}\" /></operationEntities>")));
            using var check = NewDb();
            // The reply's one job id is a string. It is parsed and matched against the job whose
            // request names the subtask.
            Assert.Equal(long.Parse(reply.jobIds.Single()), check.TmJobs.Include(j => j.JobRequest).Single(j => j.JobRequest.SubTaskId == subTaskId).JobId);
        }

        [Fact]
        public void Execute_OfTwoSubtasksAnswersEachJobOnce()
        {
            int taskId = CreateScheduledTask("Nightly");
            int[] subTaskIds;
            using (var db = NewDb()) subTaskIds = db.TmSubTask.Where(s => s.TaskId == taskId).Select(s => s.SubTaskId).ToArray();
            // Each subtask gets its own operationEntities element.
            string entities = string.Concat(subTaskIds.Select(id => $"<operationEntities><subTaskEntity subtaskId=\"{id}\" /></operationEntities>"));
            var reply = Read<CreateTaskResp>(Request(TagType.TAG_TMMSG_TASKOPERATIONREQ, Operation("TASK_OP_EXECUTE", entities)));
            using var check = NewDb();
            // Both lists are sorted as strings, so the reply must name every job exactly once and
            // no other job.
            Assert.Equal(check.TmJobs.Select(j => j.JobId.ToString()).OrderBy(j => j), reply.jobIds.OrderBy(j => j));
        }

        [Fact]
        public void DeleteAlerts_TakesTheAlertOffTheTask()
        {
            int taskId = (int)Read<CreateTaskResp>(Request(TagType.TAG_TMMSG_CREATETASKREQ, ScheduledTask("Nightly").Replace("initiatedFrom=\"UserGUI\" />", "initiatedFrom=\"UserGUI\"><alert alertId=\"5\" /></task>"))).taskId;
            Assert.Equal(0, Perform("TASK_OP_DELETE_ALERTS", TaskEntity(taskId)));
            using var db = NewDb();
            Assert.Equal(0, db.TmTask.Single(t => t.TaskId == taskId).AlertId);
        }

        [Fact]
        public void Clone_CopiesTheTaskUnderTheNewName()
        {
            int taskId = CreateScheduledTask("Nightly");
            // The clone request names the source task and the new name in one taskEntities
            // element.
            int cloneId = Read<CreateTaskResp>(Request(TagType.TAG_TMMSG_TASKOPERATIONREQ, Operation("TASK_OP_CLONE", $"<taskEntities taskId=\"{taskId}\" taskName=\"Nightly copy\" />"))).taskId;

            using var db = NewDb();
            TmTask clone = db.TmTask.Include(t => t.TmAssocEntities).Single(t => t.TaskId == cloneId);
            Assert.Equal("Nightly copy", clone.TaskName);
            Assert.Equal(1, clone.TmAssocEntities.Single().SubclientId);
            var subTasks = db.TmSubTask.Include(s => s.TmSubTaskOptions).Include(s => s.TmPatternAssocs).ThenInclude(a => a.Pattern).Where(s => s.TaskId == cloneId).ToList();
            Assert.Equal(new[] { "Daily incremental", "Weekly full" }, subTasks.Select(s => s.SubTaskName).OrderBy(n => n));
            // Subtask names, pattern types and options are all compared, so the clone has to copy
            // each subtask with its schedule and options, not only the task row.
            Assert.Equal(new[] { 4, 8 }, subTasks.Select(s => s.TmPatternAssocs.Single().Pattern.FreqType).OrderBy(f => f));
            Assert.All(subTasks, s => Assert.Contains(s.TmSubTaskOptions, o => o.OptionId == 458405394));
        }

        [Fact]
        public void Decouple_SplitsOneAssociationOffASchedulePolicy()
        {
            using (var db = NewDb())
            {
                // A second subclient, id 2, on the same client gives the policy two associations.
                db.AppApplication.Add(new AppApplication { Id = 2, ClientId = 2, AppTypeId = 33, InstanceId = 1, BackupSetId = 1, SubclientName = "logs", StoragePolicyId = 1 });
                db.SaveChanges();
            }
            // The policy holds subclients 1 and 2 under app group 1, with one daily backup
            // subtask.
            string policy = "<CreateTaskReq><taskInfo><task taskName=\"Policy\" taskType=\"schedulepolicy\" initiatedFrom=\"UserGUI\" /><appGroup><appGroups appGroupId=\"1\" /></appGroup>" +
                            SeededSubclient + SeededSubclient.Replace("subclientId=\"1\"", "subclientId=\"2\"") + BackupSubTask("Policy daily", Daily(3600)) + "</taskInfo></CreateTaskReq>";
            int policyId = Read<CreateTaskResp>(Request(TagType.TAG_TMMSG_CREATETASKREQ, policy)).taskId;

            // The decouple request names subclient 2 by reusing the association XML under an
            // entities element.
            Assert.Equal(0, Perform("TASK_OP_DECOUPLE", TaskEntity(policyId) + SeededSubclient.Replace("associations", "entities").Replace("subclientId=\"1\"", "subclientId=\"2\"")));

            using var check = NewDb();
            Assert.Equal(1, check.TmAssocEntity.Single(a => a.TaskId == policyId).SubclientId);
            // Single needs exactly one task besides the policy: the one the decouple created,
            // holding subclient 2.
            TmTask split = check.TmTask.Include(t => t.TmAssocEntities).Single(t => t.TaskId != policyId);
            Assert.Equal(2, split.TmAssocEntities.Single().SubclientId);
        }

        [Fact]
        public void ChangeOwner_PassesTheTasksToTheNewUser()
        {
            using (var db = NewDb())
            {
                db.Umusers.Add(new Umusers { Id = 2, Login = "operator" });
                db.SaveChanges();
            }
            int taskId = CreateScheduledTask("Nightly");
            // No task is named. The change goes from user 1 to user 2, and the new task is
            // expected to follow.
            Assert.Equal(0, Perform("TASK_OP_CHANGE_OWNER", "<oldUser userId=\"1\" /><newUser userId=\"2\" />"));
            using var check = NewDb();
            Assert.Equal(2, check.TmTask.Single(t => t.TaskId == taskId).OwnerId);
        }

        [Fact]
        public void ResubmitJob_RunsTheJobAgainWithItsTaskDetail()
        {
            int taskId = CreateScheduledTask("Nightly");
            int subTaskId;
            using (var db = NewDb()) subTaskId = db.TmSubTask.First(s => s.TaskId == taskId).SubTaskId;
            string first = Read<CreateTaskResp>(Request(TagType.TAG_TMMSG_TASKOPERATIONREQ, Operation("TASK_OP_EXECUTE", $"<operationEntities><subTaskEntity subtaskId=\"{subTaskId}\" /></operationEntities>"))).jobIds.Single();

            // The resubmit request names only the earlier job id, not the task or the subtask.
            var again = Read<CreateTaskResp>(Request(TagType.TAG_TMMSG_TASKOPERATIONREQ, $"<TaskOperationReq opType=\"TASK_OP_RESUBMIT_JOB\" jobId=\"{first}\" initiatedFrom=\"UserGUI\" />"));

            // The resubmitted job gets a new id, and the first job row stays, which gives two
            // jobs.
            Assert.NotEqual(first, again.jobIds.Single());
            Assert.Equal(2, Jobs());
        }

        [Fact]
        public void Mistakes_AreAnsweredWithTheCodesError()
        {
            // Empty bodies and the unknown task 99 each get a specific code. Disable gives the
            // same code in both cases, while delete of a missing task gets a different one.
            Assert.Equal((int)TMMsgErrors.CV_ERR_TM_OPERATION_FAILED, Perform("TASK_OP_DISABLE", ""));
            Assert.Equal((int)TaskMgrErrors.InvalidSubtaskCommand, Perform("TASK_OP_EXECUTE", ""));
            Assert.Equal(ECommCellHandlersBase.ErrorCode.FAILED, Perform("TASK_OP_CLONE", ""));
            Assert.Equal((int)TMMsgErrors.CV_ERR_TM_OPERATION_FAILED, Perform("TASK_OP_DISABLE", TaskEntity(99)));
            Assert.Equal(ECommCellHandlersBase.ErrorCode.FAILED_TO_GET_INFO, Perform("TASK_OP_DELETE", TaskEntity(99)));
        }
    }
}
