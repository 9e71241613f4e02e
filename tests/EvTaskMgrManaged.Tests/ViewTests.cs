/*
 * Tests the task manager's view requests through ControlTask. They cover calendar run times inside
 * a range, each subclient's next scheduled run and how an operation window moves it, task detail
 * looked up by job id, and a request given as UTF-8 bytes answered as its XML form. Tasks are
 * first created with the TestHost helpers, then the decoded replies are checked.
 */
using System;
using System.Linq;
using System.Text;
using CV.WebServer.Services;
using TMMsgMsg;
using Xunit;

namespace EvTaskMgrManaged.Tests
{
    public class ViewTests : TestHost
    {
        /// <summary>
        /// Both range ends are sent as Unix times.
        /// </summary>
        private static string Calendar(DateTime from, DateTime to) =>
            $"<GetTasksForCalendarReq><timeRange fromTime=\"{Util.GetUnixTime(from)}\" toTime=\"{Util.GetUnixTime(to)}\" /></GetTasksForCalendarReq>";

        [Fact]
        public void Calendar_ListsEachRunTimeInsideTheRange()
        {
            int taskId = CreateScheduledTask("Nightly");
            var reply = Read<GetTasksForCalendarResp>(Request(TagType.TAG_TMMSG_VIEWCALENDARREQ, Calendar(DateTime.UtcNow, DateTime.UtcNow.AddDays(14))));

            // The daily subtask is found as the one with more than two run times; over 14 days it
            // runs 14 times at 22:00, while the weekly one runs twice.
            TasksForCalendar daily = reply.tasks.Single(t => t.runTimes != null && t.runTimes.Count > 2);
            Assert.Equal((uint)taskId, daily.taskId);
            Assert.Equal(14, daily.runTimes.Count);
            Assert.All(daily.runTimes, t => Assert.Equal(new TimeSpan(22, 0, 0), Util.GetDateTime((int)t).TimeOfDay));
            Assert.Equal(2, reply.tasks.Single(t => t != daily).runTimes.Count);

            var past = Read<GetTasksForCalendarResp>(Request(TagType.TAG_TMMSG_VIEWCALENDARREQ, Calendar(DateTime.UtcNow.AddDays(-3), DateTime.UtcNow.AddDays(-1))));
            // A range in the past yields no tasks, which decodes as a null list.
            Assert.Null(past.tasks);
        }

        [Fact]
        public void NextRunTimes_GiveEachSubclientItsNextScheduleOutsideOperationWindows()
        {
            string task = $"<CreateTaskReq><taskInfo><task taskName=\"Nightly\" taskType=\"userdefined\" initiatedFrom=\"UserGUI\" />{SeededSubclient}{BackupSubTask("Daily", Daily(79200))}</taskInfo></CreateTaskReq>";
            Request(TagType.TAG_TMMSG_CREATETASKREQ, task);
            string request = "<GetBackupEntityInfoReq><storagePolicy storagePolicyId=\"1\" /></GetBackupEntityInfoReq>";
            // The first run is today at 22:00 if that is still ahead, otherwise tomorrow at 22:00.
            DateTime first = DateTime.Today.AddHours(22) > DateTime.Now ? DateTime.Today.AddHours(22) : DateTime.Today.AddDays(1).AddHours(22);

            var reply = Read<BackupEntityInfoList>(Request(TagType.TAG_TMMSG_GETNEXTRUNTIMEFORSCSREQ, request));
            Assert.Equal(1, reply.subclientInfo.Single().subclient.subclientId);
            Assert.Equal(Util.GetUnixTime(first), reply.subclientInfo.Single().schedules.Single().nextScheduleTime);

            using (var db = NewDb())
            {
                // The day bit comes from DayOfWeek (Sunday is bit 0), and 21:00 to 23:00 in
                // seconds covers the 22:00 run, so the next run moves one day later.
                db.OperationWindow.Add(new OperationWindow { ClientId = 2, DayMask = 1 << (int)first.DayOfWeek, StartTime = 21 * 3600, EndTime = 23 * 3600 });
                db.SaveChanges();
            }
            reply = Read<BackupEntityInfoList>(Request(TagType.TAG_TMMSG_GETNEXTRUNTIMEFORSCSREQ, request));
            Assert.Equal(Util.GetUnixTime(first.AddDays(1)), reply.subclientInfo.Single().schedules.Single().nextScheduleTime);
        }

        [Fact]
        public void TaskDetailByJob_HoldsTheJobsTaskAndRefusesAnUnknownJob()
        {
            var created = Read<CreateTaskResp>(Request(TagType.TAG_TMMSG_CREATETASKREQ, ImmediateTask()));
            // The immediate task gives exactly one job id, which is used to look the task up
            // again.
            var detail = Read<GetTaskDetailResp>(Request(TagType.TAG_TMMSG_GETTASKDETAILBYJOBREQ, $"<GetTaskDetailByJobReq jobId=\"{created.jobIds.Single()}\" />"));
            Assert.Equal(created.taskId, detail.taskInfo.subTasks.Single().subTask.subTask.taskId);
            Assert.Equal(BackupLevel.FULL, detail.taskInfo.subTasks.Single().options.backupOpts.backupLevel);
            Assert.Equal(1, detail.taskInfo.associations.Single().subclientId);

            // Job 99 was never created, so the reply is a GenericResp carrying the failure code.
            Assert.Equal((int)Error.Codes.TM_GET_TASKDETAIL_FAILED, Read<GenericResp>(Request(TagType.TAG_TMMSG_GETTASKDETAILBYJOBREQ, "<GetTaskDetailByJobReq jobId=\"99\" />")).errorCode);
        }

        [Fact]
        public void BinaryRequest_AnswersAsTheXmlRequestDoes()
        {
            CreateScheduledTask("Nightly");
            string xml = Calendar(DateTime.UtcNow, DateTime.UtcNow.AddDays(7));
            var control = new ControlTask();
            // This overload takes the request as UTF-8 bytes and passes 0 ticks.
            control.ControlTaskMgr(2, 0, 1, 0, (int)TagType.TAG_TMMSG_VIEWCALENDARREQ, Encoding.UTF8.GetBytes(xml), "", false, false, "", false);
            // The calendar lists tasks in the order their run times are worked out, so compare per subtask.
            string Sorted(string reply) => string.Join(";", Read<GetTasksForCalendarResp>(reply).tasks.OrderBy(t => t.subTaskId)
                .Select(t => t.subTaskId + ":" + string.Join(",", t.runTimes)));
            // Both replies are reduced to sorted subtask ids with their run times before they are
            // compared.
            Assert.Equal(Sorted(Request(TagType.TAG_TMMSG_VIEWCALENDARREQ, xml)), Sorted(control.OutputXml));
        }
    }
}
