/*
 * Tests task creation and modification through request XML. Request sends the XML under a message
 * tag, and Read<T> parses the reply: CreateTaskResp on success, or GenericResp carrying an error
 * code. The stored rows are then checked through a new context. The task from CreateScheduledTask
 * or ScheduledTask has two subtasks, "Daily incremental" and "Weekly full". Several tests edit
 * that XML by plain string replacement, so they depend on exact substrings of it, such as the
 * options element, clientId="2" and SeededSubclient.
 */
using System;
using System.Linq;
using CV.WebServer.Services;
using Microsoft.EntityFrameworkCore;
using TMMsgMsg;
using Xunit;

namespace EvTaskMgrManaged.Tests
{
    public class CreateTaskTests : TestHost
    {
        [Fact]
        public void ScheduledCreate_StoresTheTaskWithItsSchedulesAndRunTimes()
        {
            int taskId = CreateScheduledTask("Nightly");
            Assert.True(taskId > 0);

            using var db = NewDb();
            TmTask task = db.TmTask.Include(t => t.TmAssocEntities).Single(t => t.TaskId == taskId);
            Assert.Equal("Nightly", task.TaskName);
            // The task's one association row is for subclient 1, the seeded subclient.
            Assert.Equal(1, task.TmAssocEntities.Single().SubclientId);
            var subTasks = db.TmSubTask.Include(s => s.TmSubTaskOptions).Include(s => s.TmPatternAssocs).ThenInclude(a => a.Pattern)
                             .Where(s => s.TaskId == taskId).OrderBy(s => s.SubTaskId).ToList();
            // Ordering by SubTaskId gives creation order, so the daily subtask comes first and the
            // weekly second.
            Assert.Equal(new[] { "Daily incremental", "Weekly full" }, subTasks.Select(s => s.SubTaskName));
            // Each subtask has exactly one pattern: the daily one stored with FreqType 4, the
            // weekly one with 8.
            Assert.Equal(new[] { 4, 8 }, subTasks.Select(s => s.TmPatternAssocs.Single().Pattern.FreqType));
            // The backup level option is stored under the id of its path.
            Assert.Equal(((int)BackupLevel.FULL).ToString(), subTasks[1].TmSubTaskOptions.Single(o => o.OptionId == 458405394).Value);

            // Finds the next run by following pattern to TmRunTime to TmRunTimeAssoc. Single
            // requires one run per pattern right after creation.
            var dailyRun = db.TmRunTimeAssoc.Single(a => a.RunTimeId == db.TmRunTime.Single(r => r.PatternId == subTasks[0].TmPatternAssocs.Single().PatternId).RunTimeId);
            Assert.Equal(new TimeSpan(22, 0, 0), dailyRun.NextRunTime.Value.TimeOfDay);
            // The first run must lie strictly after now and at most one day ahead. If 22:00 today
            // has already passed, the next run is 22:00 tomorrow.
            Assert.True(dailyRun.NextRunTime > DateTime.Now && dailyRun.NextRunTime <= DateTime.Now.AddDays(1));
            var weeklyRun = db.TmRunTimeAssoc.Single(a => a.RunTimeId == db.TmRunTime.Single(r => r.PatternId == subTasks[1].TmPatternAssocs.Single().PatternId).RunTimeId);
            Assert.Equal(DayOfWeek.Sunday, weeklyRun.NextRunTime.Value.DayOfWeek);
        }

        [Fact]
        public void ImmediateCreate_SubmitsAndRecordsItsJob()
        {
            // jobIds holds the new job ids as strings. Single requires the immediate task to
            // submit exactly one job.
            var reply = Read<CreateTaskResp>(Request(TagType.TAG_TMMSG_CREATETASKREQ, ImmediateTask()));
            long jobId = long.Parse(reply.jobIds.Single());
            using var db = NewDb();
            // Single also requires this to be the only job row in the database.
            TmJobs job = db.TmJobs.Include(j => j.JobRequest).Single();
            Assert.Equal(jobId, job.JobId);
            Assert.Equal(reply.taskId, job.JobRequest.TaskId);
        }

        [Fact]
        public void Modify_RenamesAddsRemovesAndReschedules()
        {
            int taskId = CreateScheduledTask("Nightly");
            int daily, weekly;
            using (var db = NewDb())
            {
                daily = db.TmSubTask.Single(s => s.TaskId == taskId && s.SubTaskName == "Daily incremental").SubTaskId;
                weekly = db.TmSubTask.Single(s => s.TaskId == taskId && s.SubTaskName == "Weekly full").SubTaskId;
            }
            // The daily subtask keeps its id but gets a start of 75600 seconds, which is 21:00
            // (75600 / 3600 = 21). "Monthly full" is new, starting at 3600 seconds (01:00) on day
            // 1 of each month. The weekly subtask appears only by id, with no body, in a
            // MODIFY_SUBTASKS list, and the assertions expect it gone afterwards.
            string modify = $"<ModifyTaskReq><taskInfo><task taskId=\"{taskId}\" taskName=\"Nightly v2\" taskType=\"userdefined\" />{SeededSubclient}" +
                            BackupSubTask("Daily incremental", Daily(75600), subTaskId: daily) +
                            BackupSubTask("Monthly full", "<pattern freq_type=\"MONTHLY\" freq_interval=\"1\" freq_recurrence_factor=\"1\" active_start_time=\"3600\" />", "FULL") +
                            $"<subTasks subTaskOperation=\"MODIFY_SUBTASKS\"><subTask subTaskId=\"{weekly}\" /></subTasks></taskInfo></ModifyTaskReq>";

            // A successful modify answers with a CreateTaskResp carrying the same task id.
            Assert.Equal(taskId, Read<CreateTaskResp>(Request(TagType.TAG_TMMSG_MODIFYTASKREQ, modify)).taskId);

            using var check = NewDb();
            Assert.Equal("Nightly v2", check.TmTask.Single(t => t.TaskId == taskId).TaskName);
            var subTasks = check.TmSubTask.Include(s => s.TmPatternAssocs).ThenInclude(a => a.Pattern).Where(s => s.TaskId == taskId).ToList();
            Assert.Equal(new[] { "Daily incremental", "Monthly full" }, subTasks.Select(s => s.SubTaskName).OrderBy(n => n));
            int dailyPattern = subTasks.Single(s => s.SubTaskId == daily).TmPatternAssocs.Single().PatternId;
            var dailyRun = check.TmRunTimeAssoc.Single(a => a.RunTimeId == check.TmRunTime.Single(r => r.PatternId == dailyPattern).RunTimeId);
            // The daily run moved from the created 22:00 to the modified 21:00, so the modify
            // recomputes the run time in place: Single still finds one run for the pattern.
            Assert.Equal(new TimeSpan(21, 0, 0), dailyRun.NextRunTime.Value.TimeOfDay);
            int monthlyPattern = subTasks.Single(s => s.SubTaskName == "Monthly full").TmPatternAssocs.Single().PatternId;
            Assert.Equal(1, check.TmRunTimeAssoc.Single(a => a.RunTimeId == check.TmRunTime.Single(r => r.PatternId == monthlyPattern).RunTimeId).NextRunTime.Value.Day);
        }

        [Fact]
        public void Modify_KeepsRepeatRowsOfAPatternWithNoTimeZone()
        {
            int taskId = CreateScheduledTask("Nightly");
            int daily;
            using (var db = NewDb()) daily = db.TmSubTask.Single(s => s.TaskId == taskId && s.SubTaskName == "Daily incremental").SubTaskId;
            // Turns the self-closing daily pattern into one holding a repeatPattern child. The XML
            // gives no time zone.
            string repeat = Daily(75600).Replace(" />", "><repeatPattern exception=\"true\" occurrence=\"1\" onDay=\"1\" onDayNumber=\"1\" repeatOn=\"1\" /></pattern>");
            string modify = $"<ModifyTaskReq><taskInfo><task taskId=\"{taskId}\" taskName=\"Nightly\" taskType=\"userdefined\" />{SeededSubclient}" +
                            BackupSubTask("Daily incremental", repeat, subTaskId: daily) + "</taskInfo></ModifyTaskReq>";

            Assert.Equal(taskId, Read<CreateTaskResp>(Request(TagType.TAG_TMMSG_MODIFYTASKREQ, modify)).taskId);

            using var check = NewDb();
            TmPattern pattern = check.TmPatternAssoc.Include(a => a.Pattern).ThenInclude(p => p.TmRepeatPattern).Single(a => a.SubTaskId == daily).Pattern;
            // The stored repeat row gets TzId 1000 rather than being dropped.
            Assert.Equal(1000, pattern.TmRepeatPattern.Single().TzId);
        }

        [Fact]
        public void CreateWithoutOptions_StoresTheSubtask()
        {
            // Removing the options element leaves subtasks with no options, and both are still
            // stored.
            string noOptions = ScheduledTask("Plain").Replace("<options><backupOpts backupLevel=\"INCREMENTAL\" /></options>", "");
            int taskId = (int)Read<CreateTaskResp>(Request(TagType.TAG_TMMSG_CREATETASKREQ, noOptions)).taskId;
            using var db = NewDb();
            Assert.Equal(2, db.TmSubTask.Count(s => s.TaskId == taskId));
        }

        [Fact]
        public void Modify_TakesTheNestedNameAndKeepsStoredAssociations()
        {
            string client = "<associations clientId=\"2\" />";
            // The task is associated with client 2 instead of the seeded subclient.
            int taskId = (int)Read<CreateTaskResp>(Request(TagType.TAG_TMMSG_CREATETASKREQ, ScheduledTask("Nightly").Replace(SeededSubclient, client))).taskId;
            // The argument starts inside the taskInfo start tag, so callers can add attributes
            // before the closing '>'.
            string Modify(string taskInfo) => Request(TagType.TAG_TMMSG_MODIFYTASKREQ, $"<ModifyTaskReq><taskInfo{taskInfo}</taskInfo></ModifyTaskReq>");
            // A nested name without an outer one renames the task.
            Assert.Equal(taskId, Read<CreateTaskResp>(Modify($" taskOperation=\"EV_ADD\"><task taskType=\"userdefined\"><task taskId=\"{taskId}\" taskName=\"Renamed\" /></task>{client}")).taskId);
            // The client sent again keeps its one row, and an excluded subclient gets a row of its own.
            string task = $"><task taskId=\"{taskId}\" taskName=\"Renamed\" />";
            Assert.Equal(taskId, Read<CreateTaskResp>(Modify(task + client)).taskId);
            Assert.Equal(taskId, Read<CreateTaskResp>(Modify(task + client + SeededSubclient.Replace(" />", "><flags exclude=\"true\" /></associations>"))).taskId);

            using var db = NewDb();
            Assert.Equal("Renamed", db.TmTask.Single(t => t.TaskId == taskId).TaskName);
            var rows = db.TmAssocEntity.Where(a => a.TaskId == taskId).OrderBy(a => a.AssocId).Select(a => $"{a.SubclientId}/{a.Exclude}");
            // Rows are ordered by AssocId. The client row created first stays the only one for it
            // ("0/0", not excluded), and the excluded subclient adds "1/1".
            Assert.Equal(new[] { "0/0", "1/1" }, rows);
        }

        [Fact]
        public void Modify_ResendsAWorkflowWithoutATitle()
        {
            string workflow = "<workflows><workflow workflowId=\"7\" /></workflows>";
            // Appends a workflows element to the created task.
            int taskId = (int)Read<CreateTaskResp>(Request(TagType.TAG_TMMSG_CREATETASKREQ, ScheduledTask("Nightly").Replace("</taskInfo>", workflow + "</taskInfo>"))).taskId;
            string modify = $"<ModifyTaskReq><taskInfo><task taskId=\"{taskId}\" taskName=\"Nightly\" />{workflow}</taskInfo></ModifyTaskReq>";
            Assert.Equal(taskId, Read<CreateTaskResp>(Request(TagType.TAG_TMMSG_MODIFYTASKREQ, modify)).taskId);
            using var db = NewDb();
            // After the modify, the task still has one workflow association, with id 7.
            Assert.Equal(7, db.TmTask.Include(t => t.TmAssocWorkFlowEntity).Single(t => t.TaskId == taskId).TmAssocWorkFlowEntity.Single().WorkflowId);
        }

        [Fact]
        public void ReusedControlTask_AnswersAFailedCallWithAnError()
        {
            var control = new ControlTask();
            // Every call goes through the same ControlTask, so OutputXml holds the reply to the
            // latest call.
            void Send(string xml) => control.ControlTaskMgr(2, 0, 1, 0, (int)TagType.TAG_TMMSG_CREATETASKREQ, System.Text.Encoding.UTF8.GetBytes(xml), "", false, false, "", false);
            Send(ImmediateTask());
            Assert.True(Read<CreateTaskResp>(control.OutputXml).taskId > 0);
            // An unknown root element must replace the earlier CreateTaskResp with a GenericResp
            // carrying 587204001.
            Send("<NoSuchMessage />");
            Assert.Equal(587204001, Read<GenericResp>(control.OutputXml).errorCode);
        }

        [Fact]
        public void Mistakes_AreAnsweredWithTheCodesErrorAndWriteNothing()
        {
            CreateScheduledTask("Nightly");
            // A second task with an existing name is refused with DataExists.
            Assert.Equal((int)EvExternalCppSharp.EvWeb_Error_t.EvWebError_DataExists, Read<GenericResp>(Request(TagType.TAG_TMMSG_CREATETASKREQ, ScheduledTask("Nightly"))).errorCode);
            string negative = ScheduledTask("Negative").Replace("clientId=\"2\"", "clientId=\"-2\"");
            Assert.Equal(587204223, Read<GenericResp>(Request(TagType.TAG_TMMSG_CREATETASKREQ, negative)).errorCode);
            // Task id 99 is one the test expects not to exist, so the modify fails with
            // CV_TASKMGR_ERROR_MODIFY_TASK.
            string ghost = $"<ModifyTaskReq><taskInfo><task taskId=\"99\" taskName=\"Ghost\" taskType=\"userdefined\" />{BackupSubTask("Daily", Daily(0))}</taskInfo></ModifyTaskReq>";
            Assert.Equal((int)CV_ERROR_CODES.CV_TASKMGR_ERROR_MODIFY_TASK, Read<GenericResp>(Request(TagType.TAG_TMMSG_MODIFYTASKREQ, ghost)).errorCode);
            // An empty CreateTaskReq gets the same 587204001 as an unknown message.
            Assert.Equal(587204001, Read<GenericResp>(Request(TagType.TAG_TMMSG_CREATETASKREQ, "<CreateTaskReq />")).errorCode);
            // A licensed backup task with associations is refused at the licence check.
            string licensed = ImmediateTask().Replace("taskType=\"iDA\"", "taskType=\"backup\"");
            Assert.Equal(587204042, Read<GenericResp>(Request(TagType.TAG_TMMSG_CREATETASKREQ, licensed)).errorCode);
            // A later subtask that needs no licence does not lift the refusal.
            string withAuxCopy = licensed.Replace("</taskInfo>", "<subTasks><subTask subTaskType=\"SUBTASK_AUXCOPY\" operationType=\"2\" /></subTasks></taskInfo>");
            Assert.Equal(587204042, Read<GenericResp>(Request(TagType.TAG_TMMSG_CREATETASKREQ, withAuxCopy)).errorCode);

            using var db = NewDb();
            // Only the first "Nightly" task is stored and no job exists, so every refused request
            // above left no rows behind.
            Assert.Equal(1, db.TmTask.Count());
            Assert.Equal(0, db.TmJobs.Count());
        }
    }
}
