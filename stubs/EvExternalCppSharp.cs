// Stand-in for the server's native wrappers (EvExternalCppSharp): security, licence, alerts, audit,
// work queue and the other native services the task manager calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Threading;

namespace EvExternalCppSharp
{
    public class AdminObjectApiManagedCppSharp
    {
        public string doesAutoCopyTaskNeedToBeRunWithOutputList(int p1) { throw new NotImplementedException(); }
        public string doesAutoDDBVerifyTaskNeedToBeRunWithListOutput(int p1) { throw new NotImplementedException(); }
        public bool doesAutoSnapBackupCopyTaskNeedToBeRun(int p1) { throw new NotImplementedException(); }
        public bool doesContentIndexingTaskNeedToRun(int p1) { throw new NotImplementedException(); }
        public int getEventId() { throw new NotImplementedException(); }
        public bool isValidSIDBVersion(int p1, int p2) { throw new NotImplementedException(); }
    }

    public enum AuditHelperMessageIndexCppSharp
    {
        AUDIT_HELPER_ADD
    }

    public class EntityPropertiespManagedCppSharp
    {
        public EntityPropertiespManagedCppSharp(int p1, int p2) { throw new NotImplementedException(); }
        public EntityPropertiespManagedCppSharp(int p1, int p2, bool p3) { throw new NotImplementedException(); }
        public int setSecurity(string p1, string p2, string p3, ref string p4) { throw new NotImplementedException(); }
        public int setSecurityNew(string p1, bool p2, long p3, long p4, ref string p5) { throw new NotImplementedException(); }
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

    public class EvAlertManagedCppSharp
    {
        public void sendAlert(int p1, int p2, int p3) { throw new NotImplementedException(); }
        public string serializeForAuditTrail() { throw new NotImplementedException(); }
        public void setAlertCriteria(int p1) { throw new NotImplementedException(); }
        public void setAlertType(long p1) { throw new NotImplementedException(); }
        public void setAlertTypeId(int p1) { throw new NotImplementedException(); }
        public void setAppTypeId(int p1, string p2) { throw new NotImplementedException(); }
        public void setBackupsetId(int p1, string p2) { throw new NotImplementedException(); }
        public void setClientId(int p1, string p2) { throw new NotImplementedException(); }
        public void setCommCellId(int p1) { throw new NotImplementedException(); }
        public void setCondition(long p1) { throw new NotImplementedException(); }
        public void setCopyId(int p1, string p2) { throw new NotImplementedException(); }
        public void setInstanceId(int p1, string p2) { throw new NotImplementedException(); }
        public void setJobId(ulong p1) { throw new NotImplementedException(); }
        public void setScheduleName(string p1) { throw new NotImplementedException(); }
        public void setStorPolicyId(long p1, string p2) { throw new NotImplementedException(); }
        public void setsubclientId(int p1, string p2) { throw new NotImplementedException(); }
        public void setTaskId(int p1) { throw new NotImplementedException(); }
        public void setWhoId(int p1) { throw new NotImplementedException(); }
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

    public class EvGuiAuditCppSharp
    {
        public void addGUIAuditParam(EvExternalCppSharp.EvMessageContainerCppSharp p1) { throw new NotImplementedException(); }
        public void addGUIAuditParam(EvExternalCppSharp.EvMessageContainerCppSharp p1, string p2, string p3) { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
        public int GetAuditOperationId() { throw new NotImplementedException(); }
        public int GetAuditOpMessageId() { throw new NotImplementedException(); }
        public void guiAudit() { throw new NotImplementedException(); }
        public void SetEntityParam(long p1, int p2) { throw new NotImplementedException(); }
        public void setGUIAuditOperation(int p1, int p2) { throw new NotImplementedException(); }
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

    public class EvJobIdReturnManagedCppSharp
    {
        public EvJobIdReturnManagedCppSharp(long p1) { throw new NotImplementedException(); }
        public void SendResponse(long p1, int p2, int p3, string p4, string p5) { throw new NotImplementedException(); }
    }

    public class EvMessageContainerCppSharp
    {
        public void push(string p1) { throw new NotImplementedException(); }
        public void SetMessageID(long p1, bool p2) { throw new NotImplementedException(); }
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

    public class EvQCliScriptCppSharp
    {
        public EvQCliScriptCppSharp(string p1, int p2, int p3) { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
        public bool FileExists() { throw new NotImplementedException(); }
        public bool GenerateScript(string p1, int p2, string p3, string p4) { throw new NotImplementedException(); }
        public string GetInputFileName() { throw new NotImplementedException(); }
        public string GetLastError() { throw new NotImplementedException(); }
        public bool IsDirectory() { throw new NotImplementedException(); }
        public bool SetDestClientInfo(int p1, string p2) { throw new NotImplementedException(); }
        public void SetUserAuthenticationMode(int p1) { throw new NotImplementedException(); }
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

    public enum EvWeb_Error_t
    {
        EvWebError_InvalidParameter,
        EvWebError_ScriptExists,
        EvWebError_get_name_invalids,
        EvWebError_OK,
        EvWebError_DoSchedulePreviewFailed,
        EvWebError_DataExists,
        EvWebError_cant_save_to_live_sync_file,
        EvWebError_DataMgmt_LS_AlreadyExists,
        EvWebError_DBCreateTaskFailed
    }

    public class JMDropJobStatsCppSharp
    {
        public void createAdmStats(EvExternalCppSharp.JMDropJobStatsCppSharp.CV_Initiated_From p1, ulong p2, int p3, int p4, int p5, EvExternalCppSharp.JMDropJobStatsCppSharp.CVJob_Submit_Error p6, string p7) { throw new NotImplementedException(); }
        public void createBkpStats(EvExternalCppSharp.JMDropJobStatsCppSharp.CV_Initiated_From p1, ulong p2, int p3, int p4, uint p5, int p6, EvExternalCppSharp.JMDropJobStatsCppSharp.CVJob_Submit_Error p7, string p8) { throw new NotImplementedException(); }
        public void createRstStats(EvExternalCppSharp.JMDropJobStatsCppSharp.CV_Initiated_From p1, ulong p2, int p3, int p4, EvExternalCppSharp.JMDropJobStatsCppSharp.CVJob_Submit_Error p5, string p6) { throw new NotImplementedException(); }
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

    public class JMManagedDBForJMCppSharp
    {
        public bool areJobsRunningForAgentLessPolicy(uint p1, bool p2) { throw new NotImplementedException(); }
        public int GetJmOperationType(object p1, int p2, int p3) { throw new NotImplementedException(); }
        public int getPriorities(uint p1, uint p2, uint p3, int p4) { throw new NotImplementedException(); }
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

    public class NasObjectApiManagedCppSharp
    {
        public long convertNasOption(int p1, int p2, long p3, int p4) { throw new NotImplementedException(); }
    }

    public class OracleObjectApiManagedCppSharp
    {
        public OracleObjectApiManagedCppSharp(int p1) { throw new NotImplementedException(); }
        public bool doClientPreview(long p1, string p2, bool p3, int p4, int p5, int p6, int p7, int p8, int p9, ref string p10) { throw new NotImplementedException(); }
        public bool doPreview(ulong p1, string p2, bool p3, int p4, int p5, int p6, ref string p7) { throw new NotImplementedException(); }
        public bool renameDB2TableSpaceItem(string p1, int p2, int p3, int p4, ulong p5) { throw new NotImplementedException(); }
        public bool renameTableSpaceItem(string p1, int p2, int p3, ulong p4) { throw new NotImplementedException(); }
        public bool setDB2SourcePath(string p1, int p2, int p3, int p4, ulong p5) { throw new NotImplementedException(); }
        public bool setOracleDiffDestinationItem(string p1, int p2, int p3, ulong p4) { throw new NotImplementedException(); }
        public bool setOracleSourcePath(string p1, int p2, int p3, ulong p4) { throw new NotImplementedException(); }
    }

    public class RestoreObjectApiManagedCppSharp
    {
        public void sendPassPhraseToArMgrCS(string p1, int? p2) { throw new NotImplementedException(); }
    }

    public class WorkQueueRequestManagedCppSharp
    {
        public bool SubmitWorkQueueRequestManaged(TMMsgMsg.WorkToken p1, int p2, int p3, string p4) { throw new NotImplementedException(); }
    }

    public class XmlDiffManagedAuditHelperCppSharp
    {
        public void AuditData(int p1, int p2, string p3, string p4, EvExternalCppSharp.EvGuiAuditCppSharp p5, int p6, string p7) { throw new NotImplementedException(); }
    }

}
