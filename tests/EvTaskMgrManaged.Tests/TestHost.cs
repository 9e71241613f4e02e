/*
 * Provides a base class for xUnit tests that starts the web server host on a new SQLite file in a
 * unique temp folder, builds CreateTaskReq and TaskOperationReq XML, and sends it through
 * ControlTask with a message tag, as the web server does. Replies are decoded with the managed XML
 * decoder. Database helpers get the ORM context from the handlers' static service provider.
 * Dispose releases pooled SQLite connections, then deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using CV.WebServer.Handlers;
using CV.WebServer.Services;
using TMMsgMsg;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvTaskMgrManaged.Tests
{
    /// <summary>
    /// Starts the task manager's host on a fresh SQLite file in a temp folder for each test, and
    /// sends requests through ControlTask as the web server does.
    /// </summary>
    public abstract class TestHost : IDisposable
    {
        /// <summary>
        /// The "N" format gives a Guid without hyphens, so each test instance gets its own folder
        /// and database.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "tmtest-" + Guid.NewGuid().ToString("N"));

        protected TestHost()
        {
            // xUnit builds a new instance per test, so every test starts on an empty database
            // inside Folder.
            CV.WebServer.Host.Start(Path.Combine(Folder, "test.db"), Folder);
        }

        protected static T Service<T>()
        {
            return (T)CVWebHandlerBase.Services.GetService(typeof(T));
        }

        protected static CommServDBORMContext NewDb()
        {
            return Service<CommServDBORMContext>();
        }

        protected static string Request(TagType type, string xml, int userId = 1, bool ignoreChecks = false)
        {
            var control = new ControlTask();
            // The reply is read from OutputXml once this call returns.
            control.ControlTaskMgr(2, 0, userId, DateTime.Now.Ticks, (int)type, xml, "", false, false, "", ignoreChecks);
            return control.OutputXml;
        }

        protected static T Read<T>(string xml) where T : new()
        {
            // ReadXml fills the new T and returns it as object, hence the cast.
            return (T)XmlManagedMsg.XMLDecoder.ReadXml(xml, new T());
        }

        /// <summary>
        /// The tests expect this seeded subclient with clientId 2 and subclientId 1 to exist in the
        /// database Host.Start creates.
        /// </summary>
        protected const string SeededSubclient = "<associations clientId=\"2\" applicationId=\"33\" instanceId=\"1\" backupsetId=\"1\" subclientId=\"1\" />";

        /// <summary>A backup subtask; with a pattern when one is given.</summary>
        protected static string BackupSubTask(string name, string pattern = null, string level = "INCREMENTAL", int subTaskId = 0)
        {
            // A null pattern interpolates as an empty string, leaving a subtask without a
            // schedule.
            return $"<subTasks><subTask subTaskId=\"{subTaskId}\" subTaskType=\"backup\" operationType=\"2\" subTaskName=\"{name}\" />{pattern}" +
                   $"<options><backupOpts backupLevel=\"{level}\" /></options></subTasks>";
        }

        /// <summary>
        /// active_start_time counts seconds after midnight, so Daily(79200) runs at 22:00 and
        /// Weekly(1, 7200) at 02:00.
        /// </summary>
        protected static string Daily(int startTime) => $"<pattern freq_type=\"DAILY\" freq_interval=\"1\" freq_recurrence_factor=\"1\" active_start_time=\"{startTime}\" />";

        protected static string Weekly(int dayMask, int startTime) => $"<pattern freq_type=\"WEEKLY\" freq_interval=\"{dayMask}\" freq_recurrence_factor=\"1\" active_start_time=\"{startTime}\" />";

        /// <summary>A scheduled backup task on the seeded subclient with a daily and a weekly schedule.</summary>
        protected static string ScheduledTask(string name) =>
            $"<CreateTaskReq><taskInfo><task taskName=\"{name}\" taskType=\"userdefined\" initiatedFrom=\"UserGUI\" />{SeededSubclient}" +
            BackupSubTask("Daily incremental", Daily(79200)) + BackupSubTask("Weekly full", Weekly(1, 7200), "FULL") + "</taskInfo></CreateTaskReq>";

        /// <summary>
        /// The tests expect this create request to return a job id in the reply.
        /// </summary>
        protected static string ImmediateTask() =>
            $"<CreateTaskReq><taskInfo><task taskType=\"iDA\" initiatedFrom=\"UserGUI\" />{SeededSubclient}{BackupSubTask("", null, "FULL")}</taskInfo></CreateTaskReq>";

        protected static int CreateScheduledTask(string name)
        {
            return (int)Read<CreateTaskResp>(Request(TagType.TAG_TMMSG_CREATETASKREQ, ScheduledTask(name))).taskId;
        }

        protected static string Operation(string opType, string body = "") => $"<TaskOperationReq opType=\"{opType}\" initiatedFrom=\"UserGUI\">{body}</TaskOperationReq>";

        /// <summary>Stores the holiday as one of the client's.</summary>
        protected static void AddClientHoliday(SchedHoliday holiday, int clientId)
        {
            using var db = NewDb();
            db.SchedHoliday.Add(holiday);
            // ClientId is set through the change tracker, not a member of SchedHoliday, so the
            // entity must be added before Entry is used.
            db.Entry(holiday).Property("ClientId").CurrentValue = clientId;
            db.SaveChanges();
        }

        protected static int Jobs()
        {
            using var db = NewDb();
            return db.TmJobs.Count();
        }

        public void Dispose()
        {
            // Clearing the pools closes pooled connections so the database file can be deleted; an
            // IOException still leaves the folder behind without failing the test.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
