// Stand-in for the server's native wrappers (EvExternalCppSharp), one plain class for each:
// - the rights services (EvSecurityCheckManagedCppSharp, EvSecurityNewManagedCppSharp) answer from
//   the UMUsers rows; the licence library (LicCSLManagedExternCppSharp) always refuses;
// - the record-keeping services log what they were asked, one line with the values given, in
//   <Area>.log of the host's log folder, and answer from those values: alerts (Alerts), GUI
//   audit and the audit helper (Audit), security properties (Security), the work queue
//   (WorkQueue), the job id return (JobIdReturn), the Oracle/DB2 and restore object APIs
//   (Oracle, Restore), NAS option conversion (Nas), dropped-job statistics (JobManager) and the
//   admin object API's checks (AdminApi);
// - the admin object API and the job manager's database wrapper answer from the database rows;
// - the script generator (EvQCliScriptCppSharp) writes the script and its input file to disk.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CV.WebServer.Services;

namespace EvExternalCppSharp
{
    /// <summary>What every stand-in here shares: its log line and a database context.</summary>
    internal static class Native
    {
        /// <summary>Writes one line in &lt;area&gt;.log.</summary>
        public static void Log(string area, string function, object jobId, string format, params object[] args)
        {
            LogUtil.getLogger(area).LogFunction(1, function, jobId, format, args);
        }

        /// <summary>A new database context from the host's registry; the caller disposes it.</summary>
        public static CommServDBORMContext Db()
        {
            return (CommServDBORMContext)CV.WebServer.Handlers.CVWebHandlerBase.Services.GetService(typeof(CommServDBORMContext));
        }
    }

    /// <summary>
    /// The admin object API's "does this admin job need to run" checks, answered from the task's
    /// association rows: every storage policy copy the task is associated with needs its job.
    /// A check that finds nothing leaves "no eligible storage policy" as its event.
    /// </summary>
    public class AdminObjectApiManagedCppSharp
    {
        private int _eventId;

        public string doesAutoCopyTaskNeedToBeRunWithOutputList(int taskId)
        {
            return CopiesToRun("doesAutoCopyTaskNeedToBeRunWithOutputList", taskId);
        }

        public string doesAutoDDBVerifyTaskNeedToBeRunWithListOutput(int taskId)
        {
            return CopiesToRun("doesAutoDDBVerifyTaskNeedToBeRunWithListOutput", taskId);
        }

        /// <summary>A snapshot backup copy runs when its storage policy exists.</summary>
        public bool doesAutoSnapBackupCopyTaskNeedToBeRun(int storagePolicyId)
        {
            using var db = Native.Db();
            return Answer("doesAutoSnapBackupCopyTaskNeedToBeRun", storagePolicyId, db.ArchGroup.Any(g => g.Id == storagePolicyId));
        }

        /// <summary>Content indexing runs when the task has something associated to index.</summary>
        public bool doesContentIndexingTaskNeedToRun(int taskId)
        {
            using var db = Native.Db();
            return Answer("doesContentIndexingTaskNeedToRun", taskId, db.TmAssocEntity.Any(a => a.TaskId == taskId));
        }

        /// <summary>The event the last check left: 0 when it found work.</summary>
        public int getEventId() { return _eventId; }

        /// <summary>This database keeps no store versions: a copy is valid when an association names it.</summary>
        public bool isValidSIDBVersion(int copyId, int sidbStoreId)
        {
            using var db = Native.Db();
            bool valid = db.TmAssocEntity.Any(a => a.CopyId == copyId);
            Native.Log("AdminApi", "isValidSIDBVersion", 0, "Copy [{0}] store [{1}]: {2}", copyId, sidbStoreId, valid ? "valid" : "unknown copy");
            return valid;
        }

        /// <summary>The task's policy copies as a GenericCopyEntityList, or "" when it has none.</summary>
        private string CopiesToRun(string function, int taskId)
        {
            using var db = Native.Db();
            var copies = db.TmAssocEntity.Where(a => a.TaskId == taskId && a.PolicyId > 0)
                .Select(a => new CvEntitiesMsg.GenericCopyEntity { policyId = a.PolicyId, copyId = a.CopyId, sidbStoreId = a.SidbStoreId })
                .ToList();
            if (!Answer(function, taskId, copies.Count > 0)) return "";
            return XmlManagedMsg.XMLEncoder.encode(new CvEntitiesMsg.GenericCopyEntityList { auxCopyEntityList = copies });
        }

        private bool Answer(string function, int id, bool run)
        {
            _eventId = run ? 0 : (int)TMMsgMsg.EventId.EvJmJOB_DONT_RUN_NO_ELIGIBLE_STORE_POLICY;
            Native.Log("AdminApi", function, 0, "[{0}]: {1}", id, run ? "run" : "nothing to run");
            return run;
        }
    }

    public enum AuditHelperMessageIndexCppSharp
    {
        AUDIT_HELPER_ADD
    }

    /// <summary>
    /// The security properties service: records each security change asked for a task. The
    /// acting user must have a UMUsers row; otherwise the change is refused.
    /// </summary>
    public class EntityPropertiespManagedCppSharp
    {
        /// <summary>[ClWebSecurity_InsufficientPrivieges]</summary>
        private const int InsufficientPrivileges = 587204594;
        private readonly int _userId;
        private readonly int _localeId;

        public EntityPropertiespManagedCppSharp(int userId, int localeId) : this(userId, localeId, false) { }

        public EntityPropertiespManagedCppSharp(int userId, int localeId, bool flag)
        {
            _userId = userId;
            _localeId = localeId;
        }

        public int setSecurity(string ownerXml, string existingXml, string newXml, ref string errorString)
        {
            return Record("setSecurity", string.Format("owner {0} existing {1} new {2}", ownerXml, existingXml, newXml), ref errorString);
        }

        public int setSecurityNew(string associationsXml, bool flag, long entityType, long entityId, ref string errorString)
        {
            return Record("setSecurityNew", string.Format("entity type [{0}] id [{1}] flag [{2}] associations {3}", entityType, entityId, flag, associationsXml), ref errorString);
        }

        private int Record(string function, string change, ref string errorString)
        {
            using var db = Native.Db();
            bool allowed = db.Umusers.Any(u => u.Id == _userId);
            errorString = allowed ? "" : string.Format("User [{0}] may not change security", _userId);
            Native.Log("Security", function, 0, "User [{0}] locale [{1}] {2}: {3}", _userId, _localeId, allowed ? "set" : "refused", XmlManagedMsg.XMLEncoder.encodeForLogging(change));
            return allowed ? 0 : InsufficientPrivileges;
        }
    }

    public class EvAlertManaged
    {
        public enum CV_ALERT_ACTION
        {
            CV_ALERT_ACT_SCHED_DELETED,
            CV_ALERT_LOGON_USER,
            CV_ALERT_ACTION_TM_TASK_MODIFY,
            EXECUTE_SCRIPT_ACTION
        }
    }

    /// <summary>
    /// An alert being filled in: the setters keep their values, sendAlert logs the alert with
    /// every field set, and serializeForAuditTrail gives the same fields as text.
    /// </summary>
    public class EvAlertManagedCppSharp
    {
        private readonly SortedDictionary<string, string> _fields = new SortedDictionary<string, string>(StringComparer.Ordinal);

        public void sendAlert(int alertTypeId, int criteria, int flags)
        {
            Native.Log("Alerts", "sendAlert", _fields.TryGetValue("jobId", out string jobId) ? jobId : "0",
                "Alert type [{0}] criteria [{1}] flags [{2}]: {3}", alertTypeId, criteria, flags, serializeForAuditTrail());
        }

        public string serializeForAuditTrail()
        {
            return string.Join("; ", _fields.Select(f => f.Key + "=" + f.Value));
        }

        public void setAlertCriteria(int criteria) { Set("alertCriteria", criteria); }
        public void setAlertType(long alertType) { Set("alertType", alertType); }
        public void setAlertTypeId(int alertTypeId) { Set("alertTypeId", alertTypeId); }
        public void setAppTypeId(int id, string name) { Set("appType", id, name); }
        public void setBackupsetId(int id, string name) { Set("backupset", id, name); }
        public void setClientId(int id, string name) { Set("client", id, name); }
        public void setCommCellId(int commCellId) { Set("commCellId", commCellId); }
        public void setCondition(long condition) { Set("condition", condition); }
        public void setCopyId(int id, string name) { Set("copy", id, name); }
        public void setInstanceId(int id, string name) { Set("instance", id, name); }
        public void setJobId(ulong jobId) { Set("jobId", jobId); }
        public void setScheduleName(string name) { Set("scheduleName", name); }
        public void setStorPolicyId(long id, string name) { Set("storagePolicy", id, name); }
        public void setsubclientId(int id, string name) { Set("subclient", id, name); }
        public void setTaskId(int taskId) { Set("taskId", taskId); }
        public void setWhoId(int userId) { Set("whoId", userId); }

        private void Set(string field, object value)
        {
            _fields[field] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private void Set(string field, long id, string name)
        {
            _fields[field] = string.Format(CultureInfo.InvariantCulture, "{0} [{1}]", id, name);
        }
    }

    public static class EvDebugLevel
    {
        public const int kLevel1 = 1;
        public const int kLevel2 = 2;
        public const int kLevel3 = 3;
        public const int kLevel4 = 4;
        public const int kLevel5 = 5;
    }

    public static class EvDebugLevelWrapper
    {
        public const int Debug1 = 1;
        public const int Debug2 = 2;
        public const int Debug3 = 3;
        public const int Debug4 = 4;
    }

    public enum EvEntityConstants
    {
        UM_ADMIN_SCHEDULE_OP_LM_SEARCH_ID
    }

    /// <summary>
    /// A GUI audit record being built: the operation and acting user, the entity it is about and
    /// its parameter messages. guiAudit logs it in Audit.log; its operation id is the one given to
    /// setGUIAuditOperation.
    /// </summary>
    public class EvGuiAuditCppSharp
    {
        private readonly List<string> _params = new List<string>();
        private readonly List<string> _entities = new List<string>();
        private int _operation;
        private int _userId;

        public void addGUIAuditParam(EvExternalCppSharp.EvMessageContainerCppSharp message)
        {
            _params.Add(message.ToString());
        }

        public void addGUIAuditParam(EvExternalCppSharp.EvMessageContainerCppSharp message, string oldValue, string newValue)
        {
            _params.Add(string.Format("{0} old [{1}] new [{2}]", message, oldValue, newValue));
        }

        /// <summary>Lets go of the parameters; nothing native is held.</summary>
        public void Dispose()
        {
            _params.Clear();
            _entities.Clear();
        }

        public int GetAuditOperationId() { return _operation; }

        /// <summary>The message id of the audited operation, which is the operation id.</summary>
        public int GetAuditOpMessageId() { return _operation; }

        public void guiAudit()
        {
            Native.Log("Audit", "guiAudit", 0, "{0}", this);
        }

        public void SetEntityParam(long entityType, int entityId)
        {
            _entities.Add(string.Format("{0}:{1}", entityType, entityId));
        }

        public void setGUIAuditOperation(int operation, int userId)
        {
            _operation = operation;
            _userId = userId;
        }

        public override string ToString()
        {
            return string.Format("Operation [{0}] user [{1}] entities [{2}] params [{3}]", _operation, _userId,
                string.Join(", ", _entities), string.Join("; ", _params));
        }

        public enum GUIAuditOperation
        {
            GUIAuditOperationDelete,
            GUIAuditOperationDeleteSchedule,
            GUI_ANC_SCHED_SUBTASK_ENABLE,
            GUI_ANC_SCHED_SUBTASK_DISABLE,
            GUI_ANC_SCHED_ENABLE,
            GUI_ANC_SCHED_DISABLE,
            GUI_ANC_SCHED_CHG_CLIENT
        }
        public enum GUIAuditParams
        {
            DeleteStdTasksGUIAuditParams,
            DeleteCVScheduleGUIAuditParams,
            GUI_SCHED_SUBTASK_PARM,
            GUI_SCHED_PARM,
            GUI_SCHED_CHG_CLIENT,
            ANC_CLIENT_IS_REQUIRED
        }
    }

    public static class EvIdTypes
    {
        public const int IDA_REPORTMGR__TYPE_JOBCHARTS__CLIENTFAILURECHART = 1;
        public const int IDA_REPORTMGR__TYPE_JOBCHARTS__TOPCLIENTFAILUREREASONS = 2;
        public const int IDA_REPORTMGR__TYPE_MONITORINGSUMMARY = 3;
    }

    /// <summary>Hands a started job's id back to the subscription that asked for it: logs it in JobIdReturn.log.</summary>
    public class EvJobIdReturnManagedCppSharp
    {
        private readonly long _subscriptionId;

        public EvJobIdReturnManagedCppSharp(long subscriptionId) { _subscriptionId = subscriptionId; }

        public void SendResponse(long jobId, int taskType, int errorCode, string errorString, string subscriptionInfo)
        {
            Native.Log("JobIdReturn", "SendResponse", jobId, "Subscription [{0}] job [{1}] task type [{2}] error [{3}] [{4}] info [{5}]",
                _subscriptionId, jobId, taskType, errorCode, errorString, subscriptionInfo);
        }
    }

    /// <summary>One audit parameter: a message id and the values pushed into it, in order.</summary>
    public class EvMessageContainerCppSharp
    {
        private readonly List<string> _values = new List<string>();
        private long _messageId;

        public void push(string value) { _values.Add(value); }

        /// <summary>Sets the message id; a new message (isNew) starts with no values.</summary>
        public void SetMessageID(long messageId, bool isNew)
        {
            if (isNew) _values.Clear();
            _messageId = messageId;
        }

        public override string ToString()
        {
            return string.Format("{0}({1})", _messageId, string.Join(", ", _values));
        }
    }

    public static class EvPermManagedUtility
    {
        public static class EntityTypeAppIDs
        {
            public const int STORAGE_POLICY = 1;
            public const int SUB_TASK = 2;
        }
        public static class PermRelAppIDs
        {
            public const int LOCATION_DAP = 1;
            public const int MANAGE_SCHEDULER = 2;
        }
    }

    /// <summary>
    /// The save-as-script generator. GenerateScript writes the request XML to an input file beside
    /// the script (&lt;name&gt;_input.xml) and, at the script path, a script that runs it, marked
    /// with the mode (flags bit 0: execute, else submit) and platform (bit 1: Unix, else Windows).
    /// An existing file is replaced only when overwrite is non-zero. The password is never written.
    /// </summary>
    public class EvQCliScriptCppSharp
    {
        private readonly string _path;
        private readonly int _flags;
        private readonly int _overwrite;
        private int _authenticationMode;
        private int _clientId;
        private string _clientName;
        private string _inputFile = "";
        private string _lastError = "";

        public EvQCliScriptCppSharp(string path, int flags, int overwrite)
        {
            _path = path;
            _flags = flags;
            _overwrite = overwrite;
        }

        /// <summary>Both files are closed once written; nothing is held.</summary>
        public void Dispose() { }

        public bool FileExists() { return !string.IsNullOrEmpty(_path) && File.Exists(_path); }

        public bool IsDirectory() { return !string.IsNullOrEmpty(_path) && Directory.Exists(_path); }

        public bool GenerateScript(string requestXml, int userId, string userName, string password)
        {
            _lastError = "";
            if (string.IsNullOrEmpty(_path)) { _lastError = "No script path given"; return false; }
            if (IsDirectory() || (FileExists() && _overwrite == 0)) return false;
            bool unix = (_flags & 2) != 0;
            string mode = (_flags & 1) != 0 ? "execute" : "submit";
            string nl = unix ? "\n" : "\r\n";
            try
            {
                string folder = Path.GetDirectoryName(Path.GetFullPath(_path));
                Directory.CreateDirectory(folder);
                _inputFile = Path.Combine(folder, Path.GetFileNameWithoutExtension(_path) + "_input.xml");
                File.WriteAllText(_inputFile, requestXml ?? "");
                File.WriteAllText(_path, string.Format("{0}{1}{2} Saved for client {3} [{4}] by user {5} [{6}]: {7} mode, {8}, authentication mode {9}{1}{7} \"{10}\"{1}",
                    unix ? "#!/bin/sh" : "@echo off", nl, unix ? "#" : "rem", _clientName, _clientId, userName, userId, mode,
                    unix ? "Unix" : "Windows", _authenticationMode, _inputFile));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                _lastError = e.Message;
                return false;
            }
            Native.Log("Script", "GenerateScript", 0, "Wrote [{0}] ({1} mode, {2}) with input [{3}] for client [{4}]", _path, mode, unix ? "Unix" : "Windows", _inputFile, _clientName);
            return true;
        }

        public string GetInputFileName() { return _inputFile; }

        public string GetLastError() { return _lastError; }

        /// <summary>Keeps the client the script is saved for; a client needs a name.</summary>
        public bool SetDestClientInfo(int clientId, string clientName)
        {
            _clientId = clientId;
            _clientName = clientName;
            return !string.IsNullOrEmpty(clientName);
        }

        public void SetUserAuthenticationMode(int mode) { _authenticationMode = mode; }
    }

    public static class EvSecurityCheckManaged
    {
        public static class BrowseSource
        {
            public const int BROWSE_FROM_BACKUPSET = 1;
            public const int BROWSE_FROM_CLIENT = 2;
            public const int BROWSE_FROM_INSTANCE = 3;
            public const int BROWSE_FROM_SUBCLIENT = 4;
        }
        public static class CapabilityType
        {
            public const int CTYPE_ADMIN_EDIT_CITASK = 1;
            public const int CTYPE_ADMIN_SCHEDULE_DATA_BACKUP = 2;
            public const int CTYPE_ADMIN_SCHEDULE_METADATA_BACKUP = 3;
        }
        public static class EmSqlTaskTypes
        {
            public const int EMSQL_AUTOMATED_DATA_LOADING = 1;
        }
        public static class EntityTypes
        {
            public const int TM_ENTY_NODAL = 1;
        }
        public static class ValidationArguments
        {
            public static class apptypeIdValues
            {
                public const int App_AixFSBackupSet = 1;
                public const int App_AttachmateUnixFileSystem = 2;
                public const int App_FSArchiveDeleteSet = 3;
                public const int App_FSBackupSet = 4;
                public const int App_FSQSnap = 5;
                public const int App_HpuxFSBackupSet = 6;
                public const int App_Last = 7;
                public const int App_LinuxFileSystem = 8;
                public const int App_MacFileSystem = 9;
                public const int App_SunLinuxFSBackupSet = 10;
                public const int App_TruUnixFileSystem = 11;
                public const int App_VirtualServer = 12;
            }
        }
        public enum RstOverwriteFlags
        {
            CanOverwriteData,
            CanBrowse,
            CanFilterForOverwriteCheck,
            None
        }
    }

    /// <summary>The server's rights service: a right is granted to a user that has a row in UMUsers.</summary>
    public class EvSecurityCheckManagedCppSharp : IDisposable
    {
        private readonly Rights _rights = new Rights();
        public EvSecurityCheckManagedCppSharp(int localeId) { }
        public bool canAdministerAdminSchedule(int userId, int p2) { return _rights.Has(userId, "canAdministerAdminSchedule"); }
        public bool canAdminLibrary(int userId, int p2, int p3) { return _rights.Has(userId, "canAdminLibrary"); }
        public bool canAdminLibraryMA(int userId, int p2, int p3, int p4, int p5) { return _rights.Has(userId, "canAdminLibraryMA"); }
        public bool canDeleteLMSchedule(uint userId, uint p2, uint p3, uint p4) { return _rights.Has((int)userId, "canDeleteLMSchedule"); }
        public bool canEditLMSchedule(uint userId, uint p2, uint p3, uint p4) { return _rights.Has((int)userId, "canEditLMSchedule"); }
        public bool canExecuteWorkflow(int userId, int p2, int p3) { return _rights.Has(userId, "canExecuteWorkflow"); }
        public bool canManageArchive(int userId, int p2, long p3) { return _rights.Has(userId, "canManageArchive"); }
        public bool canManageCommServe(int userId, int p2) { return _rights.Has(userId, "canManageCommServe"); }
        public bool canManageReports(int userId, int p2) { return _rights.Has(userId, "canManageReports"); }
        public bool canManageUser(int userId, int otherUserId) { return _rights.Has(userId, "canManageUser") && _rights.Has(otherUserId, "canManageUser"); }
        public bool canManageVaultTrackerPolicy(int userId, int p2, int p3) { return _rights.Has(userId, "canManageVaultTrackerPolicy"); }
        public int canOverwriteData(int userId, int p2, int p3, int p4) { return _rights.Has(userId, "canOverwriteData") ? 1 : 0; }
        public bool canPerformLMOperation(int userId, int p2, int p3, int p4) { return _rights.Has(userId, "canPerformLMOperation"); }
        public bool canRestore(int userId, int p2, int p3, int p4, int p5, int p6, int p7, int p8, bool p9, bool p10, bool p11, string p12) { return _rights.Has(userId, "canRestore"); }
        public bool canRunVMe(string p1, int userId, int p3, int p4, int p5, int p6) { return _rights.Has(userId, "canRunVMe"); }
        public bool canScheduleRestore(int userId, int p2, int p3, int p4, int p5, int p6, int p7, bool p8, bool p9, bool p10, string p11) { return _rights.Has(userId, "canScheduleRestore"); }
        public void Dispose() { }
        public int getLastCapabilityId() { return _rights.LastCheck; }
        public string getResponseString() { return _rights.Response; }
        public bool usercanSaveAsScriptAndBrowse(ulong userId, ulong clientId) { return _rights.Has((int)userId, "usercanSaveAsScriptAndBrowse"); }
        public bool userHasCapability(uint userId, uint capability) { return _rights.Has((int)userId, "userHasCapability", (int)capability); }
        public bool validateClientDataSecurity(uint userId, uint p2, int p3) { return _rights.Has((int)userId, "validateClientDataSecurity"); }
    }

    /// <summary>The server's newer rights service, answering like EvSecurityCheckManagedCppSharp.</summary>
    public class EvSecurityNewManagedCppSharp : IDisposable
    {
        private readonly Rights _rights = new Rights();
        public EvSecurityNewManagedCppSharp(int localeId) { }
        public bool canCreateSchedulePolicy(int userId) { return _rights.Has(userId, "canCreateSchedulePolicy"); }
        public bool canDeleteSchedulePolicy(int userId, int p2) { return _rights.Has(userId, "canDeleteSchedulePolicy"); }
        public bool canExecuteCustomReport(int userId, short p2) { return _rights.Has(userId, "canExecuteCustomReport"); }
        public void Dispose() { }
        public string getResponseString() { return _rights.Response; }
        public bool hasPermissionForUserOnEntity(int permissionId, int userId, int entityType, long entityId) { return _rights.Has(userId, "hasPermissionForUserOnEntity", permissionId); }
    }

    /// <summary>The rule both rights services share: the user must have a row in UMUsers.</summary>
    internal class Rights
    {
        public string Response = "";
        public int LastCheck;

        public bool Has(int userId, string check, int capability = 0)
        {
            LastCheck = capability;
            using var db = (CV.WebServer.Services.CommServDBORMContext)CV.WebServer.Handlers.CVWebHandlerBase.Services.GetService(typeof(CV.WebServer.Services.CommServDBORMContext));
            bool granted = db.Umusers.Any(u => u.Id == userId);
            Response = granted ? "" : $"User [{userId}] has no rights for {check}";
            return granted;
        }
    }

    /// <summary>The web layer's error codes: EvWebError_OK is 0 (success), every other one is non-zero.</summary>
    public enum EvWeb_Error_t
    {
        EvWebError_OK = 0,
        EvWebError_InvalidParameter,
        EvWebError_ScriptExists,
        EvWebError_get_name_invalids,
        EvWebError_DoSchedulePreviewFailed,
        EvWebError_DataExists,
        EvWebError_cant_save_to_live_sync_file,
        EvWebError_DataMgmt_LS_AlreadyExists,
        EvWebError_DBCreateTaskFailed
    }

    /// <summary>The job manager's dropped-job statistics: each dropped job is a line in JobManager.log.</summary>
    public class JMDropJobStatsCppSharp
    {
        public void createAdmStats(EvExternalCppSharp.JMDropJobStatsCppSharp.CV_Initiated_From initiatedFrom, ulong subTaskId, int extra, int time, int jmOperationType, EvExternalCppSharp.JMDropJobStatsCppSharp.CVJob_Submit_Error error, string reason)
        {
            Record("createAdmStats", initiatedFrom, subTaskId, string.Format("operation type [{0}] extra [{1}]", jmOperationType, extra), time, error, reason);
        }

        public void createBkpStats(EvExternalCppSharp.JMDropJobStatsCppSharp.CV_Initiated_From initiatedFrom, ulong subTaskId, int backupLevel, int extra, uint appId, int time, EvExternalCppSharp.JMDropJobStatsCppSharp.CVJob_Submit_Error error, string reason)
        {
            Record("createBkpStats", initiatedFrom, subTaskId, string.Format("backup level [{0}] app [{1}] extra [{2}]", backupLevel, appId, extra), time, error, reason);
        }

        public void createRstStats(EvExternalCppSharp.JMDropJobStatsCppSharp.CV_Initiated_From initiatedFrom, ulong subTaskId, int extra, int time, EvExternalCppSharp.JMDropJobStatsCppSharp.CVJob_Submit_Error error, string reason)
        {
            Record("createRstStats", initiatedFrom, subTaskId, string.Format("extra [{0}]", extra), time, error, reason);
        }

        private static void Record(string function, CV_Initiated_From initiatedFrom, ulong subTaskId, string job, int time, CVJob_Submit_Error error, string reason)
        {
            Native.Log("JobManager", function, 0, "Dropped job of subtask [{0}] {1} initiated from [{2}] at [{3}]: error [{4}] {5}",
                subTaskId, job, initiatedFrom, time, error, reason);
        }
        public enum CV_Initiated_From
        {
            TASKMGR,
            CVInitiatedFrom_SCHEDULE
        }
        public enum CVJob_Submit_Error
        {
            JOB_NOT_SUBMITTED_DUE_TO_HOLIDAYS,
            SubmitError_HolidaySkip,
            SubmitError_JobDroppedActivtyDisabled
        }
    }

    /// <summary>
    /// The job manager's database wrapper, answering from the TmJobs rows. The job manager removes
    /// a job's row when the job ends, so every row is a job not yet finished.
    /// </summary>
    public class JMManagedDBForJMCppSharp
    {
        public bool areJobsRunningForAgentLessPolicy(uint taskId, bool flag)
        {
            using var db = Native.Db();
            return db.TmJobs.Any(j => j.JobRequest.TaskId == (int)taskId);
        }

        /// <summary>The job manager's operation type is the subtask's operation type.</summary>
        public int GetJmOperationType(int subTaskType, int operationType, int flags) { return operationType; }

        /// <summary>No client or agent priorities are kept here: a job ranks by its operation number.</summary>
        public int getPriorities(uint resourceType, uint clientId, uint appId, int operation) { return operation; }
    }

    /// <summary>The licence library. No licence is installed on this machine, so every check is refused.</summary>
    public class LicCSLManagedExternCppSharp
    {
        /// <summary>The message id of the last refusal.</summary>
        public int m_msgId;

        public bool ValidateLicense(sbyte appType, int licenseType)
        {
            m_msgId = 587204009;
            CV.WebServer.Services.LogUtil.getLogger("Licence").LogFunction(1, "ValidateLicense", 0, "Licence {0} for app type {1} refused: no licence installed", licenseType, appType);
            return false;
        }
    }

    /// <summary>NAS option conversion: no NAS option maps to a restore bit here, so the bits come back as given.</summary>
    public class NasObjectApiManagedCppSharp
    {
        public long convertNasOption(int direction, int clientId, long bitOptions, int nasOptions)
        {
            Native.Log("Nas", "convertNasOption", 0, "Direction [{0}] client [{1}] bits [{2}] NAS options [{3}]", direction, clientId, bitOptions, nasOptions);
            return bitOptions;
        }
    }

    /// <summary>
    /// The Oracle/DB2 object API: records each restore item given for a job, accepted when it has
    /// a value and a job; a preview needs a job.
    /// </summary>
    public class OracleObjectApiManagedCppSharp
    {
        private readonly int _instanceId;

        public OracleObjectApiManagedCppSharp(int instanceId) { _instanceId = instanceId; }

        public bool doClientPreview(long jobId, string sequenceNumber, bool isRestore, int backupLevel, int commCellId, int appTypeId, int sourceClientId, int destClientId, int subClientId, ref string errorString)
        {
            return Preview("doClientPreview", jobId, string.Format("sequence [{0}] restore [{1}] level [{2}] commcell [{3}] app type [{4}] clients [{5}]->[{6}] subclient [{7}]",
                sequenceNumber, isRestore, backupLevel, commCellId, appTypeId, sourceClientId, destClientId, subClientId), ref errorString);
        }

        public bool doPreview(ulong jobId, string sequenceNumber, bool isRestore, int backupLevel, int commCellId, int subClientId, ref string errorString)
        {
            return Preview("doPreview", (long)jobId, string.Format("sequence [{0}] restore [{1}] level [{2}] commcell [{3}] subclient [{4}]",
                sequenceNumber, isRestore, backupLevel, commCellId, subClientId), ref errorString);
        }

        public bool renameDB2TableSpaceItem(string item, int instanceId, int backupSetId, int jobId, ulong restoreTime) { return Item("renameDB2TableSpaceItem", item, backupSetId, jobId, restoreTime); }
        public bool renameTableSpaceItem(string item, int instanceId, int jobId, ulong restoreTime) { return Item("renameTableSpaceItem", item, 0, jobId, restoreTime); }
        public bool setDB2SourcePath(string item, int instanceId, int backupSetId, int jobId, ulong restoreTime) { return Item("setDB2SourcePath", item, backupSetId, jobId, restoreTime); }
        public bool setOracleDiffDestinationItem(string item, int instanceId, int jobId, ulong restoreTime) { return Item("setOracleDiffDestinationItem", item, 0, jobId, restoreTime); }
        public bool setOracleSourcePath(string item, int instanceId, int jobId, ulong restoreTime) { return Item("setOracleSourcePath", item, 0, jobId, restoreTime); }

        private bool Item(string function, string item, int backupSetId, int jobId, ulong restoreTime)
        {
            bool accepted = !string.IsNullOrEmpty(item) && jobId > 0;
            Native.Log("Oracle", function, jobId, "Instance [{0}] backup set [{1}] to time [{2}] item [{3}]: {4}", _instanceId, backupSetId, restoreTime, item, accepted ? "set" : "refused");
            return accepted;
        }

        private bool Preview(string function, long jobId, string request, ref string errorString)
        {
            errorString = jobId > 0 ? "" : string.Format("No job to preview for instance [{0}]", _instanceId);
            Native.Log("Oracle", function, jobId, "Instance [{0}] {1}: {2}", _instanceId, request, jobId > 0 ? "previewed" : errorString);
            return jobId > 0;
        }
    }

    /// <summary>The restore object API: records that a job's passphrase went to the archive manager (never the passphrase).</summary>
    public class RestoreObjectApiManagedCppSharp
    {
        public void sendPassPhraseToArMgrCS(string passPhrase, int? subTaskId)
        {
            Native.Log("Restore", "sendPassPhraseToArMgrCS", 0, "Passphrase of {0} characters sent for subtask [{1}]", passPhrase?.Length ?? 0, subTaskId);
        }
    }

    /// <summary>The work queue: records each work token; a token needs a client or a client group.</summary>
    public class WorkQueueRequestManagedCppSharp
    {
        public bool SubmitWorkQueueRequestManaged(TMMsgMsg.WorkToken token, int clientId, int clientGroupId, string extra)
        {
            bool queued = clientId > 0 || clientGroupId > 0;
            Native.Log("WorkQueue", "SubmitWorkQueueRequestManaged", 0, "Token [{0}] client [{1}] client group [{2}] [{3}]: {4}", token, clientId, clientGroupId, extra, queued ? "queued" : "refused");
            return queued;
        }
    }

    /// <summary>The audit helper: records an audited change (old and new XML, passwords masked) in Audit.log.</summary>
    public class XmlDiffManagedAuditHelperCppSharp
    {
        public void AuditData(int messageId, int userId, string oldXml, string newXml, EvExternalCppSharp.EvGuiAuditCppSharp audit, int format, string alerts)
        {
            Native.Log("Audit", "AuditData", 0, "Message [{0}] user [{1}] format [{2}] {3} alerts [{4}] old [{5}] new [{6}]", messageId, userId, format, audit,
                alerts, XmlManagedMsg.XMLEncoder.encodeForLogging(oldXml), XmlManagedMsg.XMLEncoder.encodeForLogging(newXml));
        }
    }

}
