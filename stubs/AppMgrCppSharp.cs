// Stand-in for the server's native application-manager wrappers (AppMgrCppSharp): the app type
// groups, client names from the APP_Client rows, password decryption, the process-wide platform
// value cache, the event and message library (its events are logged in Events.log) and the
// workflow engine, which records each workflow job it is asked to start as a TmJobs row and logs
// it in Workflow.log.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CV.WebServer.Services;

namespace AppMgrCppSharp
{
    /// <summary>
    /// App type groups. File systems: NetWare 12, NAS 13, HP-UX 17, Solaris 19, AIX 21, Linux 29,
    /// Windows 33, Tru64 36, Mac 63, SGI 64, FreeBSD 74, Linux OES 86. Databases: the app types the
    /// task manager treats as databases (live sync and Oracle-style restore options: 2, 3, 5, 22
    /// Oracle, 23, 37, 62, 80, 103, 125) and SQL Server 81.
    /// </summary>
    public static class CvAppGroupCppSharp
    {
        private static readonly HashSet<int> fileSystems = new HashSet<int> { 12, 13, 17, 19, 21, 29, 33, 36, 63, 64, 74, 86 };
        private static readonly HashSet<int> databases = new HashSet<int> { 2, 3, 5, 22, 23, 37, 62, 80, 81, 103, 125 };

        public static bool isDBAppType(int appTypeId) { return databases.Contains(appTypeId); }
        public static bool isFileSystemAppType(int appTypeId) { return fileSystems.Contains(appTypeId); }
    }

    public enum CvAppType
    {
        CLONEDB = 201,
        ORACLE_DATA_GUARD = 202,
        RDBS_RAW_BACKUP = 203,
        RDBS_ARCHIVE_BACKUP = 204,
        INFORMIX_BACKUP = 205,
        NETWORK_SHARE = 206
    }

    /// <summary>A client, read from its APP_Client row.</summary>
    public class CVClientCppSharp
    {
        private readonly int _clientId;

        public CVClientCppSharp(uint clientId) { _clientId = (int)clientId; }

        /// <summary>The client's name; an unknown client leaves the name as it was.</summary>
        public void getName(ref string name)
        {
            using var db = EvExternalCppSharp.Native.Db();
            name = db.AppClient.Where(c => c.Id == _clientId).Select(c => c.Name).FirstOrDefault() ?? name;
        }

        /// <summary>APP_Client keeps no release here, so every client's release is 0 (unknown).</summary>
        public void getReleaseId(ref uint releaseId) { releaseId = 0; }
    }

    /// <summary>Stored passwords here are the Base64 of their UTF-8 text; one that is not decrypts to "".</summary>
    public class CVPasswordCppSharp
    {
        public void decrypt(string encrypted, ref string plain)
        {
            try { plain = Encoding.UTF8.GetString(Convert.FromBase64String(encrypted ?? "")); }
            catch (FormatException) { plain = ""; }
        }
    }

    /// <summary>The platform's value store, kept for the life of the process and keyed by (key, name).</summary>
    public class CVPlatformInfoCppSharp
    {
        private static readonly ConcurrentDictionary<(string, string), uint> values = new ConcurrentDictionary<(string, string), uint>();

        /// <summary>The stored value; a value never set leaves the given one.</summary>
        public void getValue(string key, string name, ref uint value)
        {
            if (values.TryGetValue((key, name), out uint stored)) value = stored;
        }

        public void setValue(string key, string name, uint value) { values[(key, name)] = value; }
    }

    /// <summary>
    /// The server's event and message library. Inserts pushed before evPrintf fill the message's
    /// text; events raised through info are recorded in the Events log.
    /// </summary>
    public class EVEventCppSharp
    {
        private readonly List<string> _inserts = new List<string>();
        private string _focus;
        private string _module;

        public string evPrintf(uint messageId, ref string text, long maxLength, long locale)
        {
            text = _inserts.Count == 0 ? $"Error {messageId}" : $"Error {messageId}: {string.Join(", ", _inserts)}";
            _inserts.Clear();
            if (text.Length > maxLength) text = text.Substring(0, (int)maxLength);
            return text;
        }

        public int getLoggerFromUniStr(string name) { return 2; }

        public void info(long jobId, uint messageId, int severity)
        {
            string text = null;
            evPrintf(messageId, ref text, 1024, 0);
            CV.WebServer.Services.LogUtil.getLogger("Events").LogFunction(severity, _module + ".info", jobId, text);
        }

        public void initializeEventManaged(int logger, string module, int flags) { _module = module; }

        public void push(string insert) { _inserts.Add(insert); }

        public void setFocusForManaged(string focus) { _focus = focus; }

        public void setFocusForManaged(string focus, int flags, bool managed) { _focus = focus; }
    }

    /// <summary>
    /// The workflow engine, which runs the workflow on other machines: it records the job as a
    /// TmJobs row under the next job id (largest JobId + 1) and answers the StartWorkflow request
    /// with a StartWorkflowResponse carrying that id.
    /// </summary>
    public class WorkflowControlerManagedCppSharp
    {
        private static readonly object nextJobId = new object();

        public void SendWorkflowRequest(int clientId, ref string xml)
        {
            var request = (WorkflowMsg.StartWorkflow)XmlManagedMsg.XMLDecoder.ReadXml(xml, new WorkflowMsg.StartWorkflow());
            int.TryParse(request.subTask?.taskId, out int taskId);
            long jobId;
            lock (nextJobId)
            {
                using var db = EvExternalCppSharp.Native.Db();
                jobId = (db.TmJobs.Max(j => (long?)j.JobId) ?? 0) + 1;
                var jobRequest = new TmJobRequest { TaskId = taskId, Created = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
                db.TmJobs.Add(new TmJobs { JobId = jobId, JobRequest = jobRequest, Status = (int)TMMsgMsg.JobStatus.NOT_STARTED });
                db.SaveChanges();
            }
            LogUtil.getLogger("Workflow").LogFunction(1, "SendWorkflowRequest", jobId, "Workflow [{0}] of task [{1}] started on client [{2}] as job [{3}]",
                request.workflow?.workflowId, taskId, clientId, jobId);
            xml = XmlManagedMsg.XMLEncoder.encode(new WorkflowMsg.StartWorkflowResponse { jobId = jobId });
        }
    }

}
