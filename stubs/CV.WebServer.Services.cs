// Stand-in for the server's service types (CV.WebServer.Services): the database's entity and
// result classes, and the small constant and helper types the task manager uses.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Threading;

namespace CV.WebServer.Services
{
    public class AppClient
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Status { get; set; }
    }

    public class AppJobDetailUpdateSubscriptionResult
    {
        public string o_responseXML;
    }

    public class AppPlan
    {
        public int Id { get; set; }
        public int SubType { get; set; }
    }

    public class AppPlanProp
    {
        public string AttrName { get; set; }
        public string AttrVal { get; set; }
        public int ComponentNameId { get; set; }
    }

    public class AppSyncProcessSyncJobResult
    {
        public int o_syncStatus;
    }

    public static class CvfsConstants
    {
        public static class ClientStatusFlags
        {
            public const int StatusSecurityEnabling = 1;
        }
    }

    public enum DefaultTimeZones
    {
        eCS_DEFAULTTZ_TIME_ZONE_ID = 1000
    }

    public static class Enums
    {
        public static class EnLogLevel
        {
            public const int Enum_DEBUG = 1;
            public const int Enum_ERROR = 2;
            public const int Enum_INFO = 3;
            public const int Enum_WARNING = 4;
        }
    }

    public enum EnumWebErrors
    {
        FAILURE_TASK_SUBMITTING_DELETE_TASK = 587204281,
        FAILURE_TASK_SUBMITTING_DISABLE_TASK = 587204282,
        FAILURE_TASK_SUBMITTING_LICENSE_CHECK = 587204283,
        FAILURE_TASK_SUBMITTING_TASK = 587204284
    }

    public static class FxNamedEventManaged
    {
        /// <summary>Signals the named event of the job manager service; recorded in the Events log.</summary>
        public static void SetEvent_Service(string eventName)
        {
            LogUtil.getLogger("Events").LogFunction(1, "FxNamedEventManaged.SetEvent_Service", 0, "Event [{0}] signalled", eventName);
        }
    }

    public class GetStoragePolicyForUserResult
    {
    }

    public class SchedHoliday
    {
        public string Description { get; set; }
        public int EndDay { get; set; }
        public int EndHour { get; set; }
        public int EndMinute { get; set; }
        public int EndMonth { get; set; }
        public int EndSecond { get; set; }
        public int EndYear { get; set; }
        public int Id { get; set; }
        public int StartDay { get; set; }
        public int StartHour { get; set; }
        public int StartMinute { get; set; }
        public int StartMonth { get; set; }
        public int StartSecond { get; set; }
        public int StartYear { get; set; }
    }

    public class SchedTimeZone
    {
        public int Bias { get; set; }
        public int Dstbias { get; set; }
        public int Dstday { get; set; }
        public int DstdayOfWeek { get; set; }
        public int Dstflag { get; set; }
        public int Dstmonth { get; set; }
        public int Dstseconds { get; set; }
        public int Flags { get; set; }
        public int Stdbias { get; set; }
        public int Stdday { get; set; }
        public int StddayOfWeek { get; set; }
        public int Stdmonth { get; set; }
        public int Stdseconds { get; set; }
        public int TimeZoneId { get; set; }
        public string TimeZoneName { get; set; }
        public string TimeZoneStdName { get; set; }
        public string WindowsTimeZoneStdName { get; set; }
    }

    public class SEAGetEDiscoveryDatasourceJobOptionsResult
    {
        public int optionId;
        public int type;
        public string value;
    }

    public class ShareHelper
    {
        /// <summary>
        /// The web server's shared folders are not kept on this machine, so no share is found and
        /// the share information is left as given.
        /// </summary>
        public void GetShareInfoForShareId(int shareId, ref CV.WebServer.Services.ShareInfo shareInfo)
        {
            LogUtil.getLogger("TaskManager").LogFunction(1, "ShareHelper.GetShareInfoForShareId", 0, "No shared folder [{0}] on this server", shareId);
        }
    }

    public class ShareInfo
    {
        public int apptypeId;
        public int clientId;
        public string sharePath;
        public int subclientId;
        public int userId;
    }

    public class SyncInfo
    {
        public int destClientId;
        public int destPhysicalClientId;
        public int sourceSubclientId;
        public string syncWebfolders;
    }

    public enum TaskState
    {
        eDATAAGING = 3,
        eADMIN = 2,
        eCSCOPYPREP = 4,
        eDATASYNC = 7
    }

    public enum TaskSubType
    {
        eDAILY = 4
    }

    public enum TaskTypeConst
    {
        IMMEDIATE = 1,
        IMMEDIATE_FS_PREVIEW = 6
    }

    public class TM_BackupEntity
    {
        public int appId { get; set; }
        public int appTypeId { get; set; }
        public int backupsetId { get; set; }
        public int bkpLevel { get; set; }
        public int clientId { get; set; }
        public int instanceId { get; set; }
        public int parentAppId { get; set; }
        public int parentJobId { get; set; }
    }

    public class TM_TimezoneJobstartTime
    {
        public int jobStartTime { get; set; }
        public string timezoneStdName { get; set; }
    }

    public class TmAssocEntity
    {
        public int AgentlessPolicyId { get; set; }
        public int ApptypeId { get; set; }
        public int AssocId { get; set; }
        public int AssocType { get; set; }
        public int BackupsetId { get; set; }
        public int ClientGroupId { get; set; }
        public int ClientId { get; set; }
        public int CopyId { get; set; }
        public int Created { get; set; }
        public int entityId { get; set; }
        public int Exclude { get; set; }
        public int Flags { get; set; }
        public int InstanceId { get; set; }
        public int LibraryId { get; set; }
        public long LogMonitoringPolicyId { get; set; }
        public int MediaAgentId { get; set; }
        public int PolicyId { get; set; }
        public int SidbStoreId { get; set; }
        public int SrmReportSet { get; set; }
        public int SrmReportType { get; set; }
        public int SubclientId { get; set; }
        public int TaskId { get; set; }
        public int TrackingPolicyId { get; set; }
        public int WorkflowId { get; set; }
    }

    public class TmAssocFilter
    {
        public int FilterType { get; set; }
        public int FilterValue { get; set; }
        public int TaskId { get; set; }
    }

    public class TmAssocWorkFlowEntity
    {
        public int AssocType { get; set; }
        public int ClientId { get; set; }
        public int Created { get; set; }
        public string EntityTitle { get; set; }
        public int Exclude { get; set; }
        public int Flags { get; set; }
        public int Modified { get; set; }
        public int WorkflowId { get; set; }
        public string WorkflowOption { get; set; }
    }

    public class TmCreateTaskRequest
    {
        public string Guid { get; set; }
        public int Id { get; set; }
        public int LocaleId { get; set; }
        public int Processed { get; set; }
        public string SequenceNumber { get; set; }
        public int UserId { get; set; }
        public string XmlValue { get; set; }
    }

    public enum TmEntityTypes
    {
        entityType_Subtask,
        entityType_SyncSchedule,
        dataSetDescription_tag
    }

    public class TmJobRequest
    {
        public int Created { get; set; }
        public int InitiatedFrom { get; set; }
        public int JobRequestId { get; set; }
        public int OperationType { get; set; }
        public string SubOperationType { get; set; }
        public int SubTaskId { get; set; }
        public int SubTaskType { get; set; }
        public int TaskId { get; set; }
        public int UserId { get; set; }
    }

    public class TmJobs
    {
        public long JobId { get; set; }
        public CV.WebServer.Services.TmJobRequest JobRequest { get; set; }
        public int JobRequestId { get; set; }
        public int Predecessor { get; set; }
        public int Status { get; set; }
    }

    public enum TmOptions
    {
        nDestClientId
    }

    public class TmPattern
    {
        public DateTime? ActiveEndDate { get; set; }
        public int ActiveEndOccurence { get; set; }
        public int ActiveEndTime { get; set; }
        public DateTime? ActiveStartDate { get; set; }
        public int ActiveStartTime { get; set; }
        public int CalendarId { get; set; }
        public int Created { get; set; }
        public int Deleted { get; set; }
        public string Description { get; set; }
        public int Disabled { get; set; }
        public int Flags { get; set; }
        public int FreqInterval { get; set; }
        public int FreqRecurrenceFactor { get; set; }
        public int FreqRelativeInterval { get; set; }
        public int FreqRestartInterval { get; set; }
        public double FreqSubdayInterval { get; set; }
        public int FreqType { get; set; }
        public int LocalEndDate { get; set; }
        public int LocalStartDate { get; set; }
        public string Name { get; set; }
        public int OwnerId { get; set; }
        public int PatternId { get; set; }
        public int Scheduling { get; set; }
        public int SkipDayNumber { get; set; }
        public int SkipOccurence { get; set; }
        public ICollection<CV.WebServer.Services.TmRepeatPattern> TmRepeatPattern { get; set; } = new List<CV.WebServer.Services.TmRepeatPattern>();
        public int TzId { get; set; }
    }

    public class TmPatternAssoc
    {
        public int Deleted { get; set; }
        public int Disabled { get; set; }
        public CV.WebServer.Services.TmPattern Pattern { get; set; }
        public int PatternId { get; set; }
        public int Scheduling { get; set; }
        public int SubTaskId { get; set; }
    }

    public class TmRepeatPattern
    {
        public int Created { get; set; }
        public string Description { get; set; }
        public int Exception { get; set; }
        public int Modified { get; set; }
        public int OnDay { get; set; }
        public int OnDayNumber { get; set; }
        public int OnOccurence { get; set; }
        public int PatternId { get; set; }
        public int RepeatOn { get; set; }
        public int TzId { get; set; }
    }

    public class TmRunTime
    {
        public int Firing { get; set; }
        public int Flags { get; set; }
        public DateTime? NextRunTime { get; set; }
        public int NextTime { get; set; }
        public int Occurence { get; set; }
        public int PatternId { get; set; }
        public int Processed { get; set; }
        public int RunTimeId { get; set; }
        public List<CV.WebServer.Services.TmRunTimeAssoc> TmRunTimeAssoc { get; set; } = new List<CV.WebServer.Services.TmRunTimeAssoc>();
    }

    public class TmRunTimeAssoc
    {
        public int Firing { get; set; }
        public int Flags { get; set; }
        public int? JobStartTime { get; set; }
        public DateTime? NextRunTime { get; set; }
        public int Processed { get; set; }
        public int RunTimeAssocId { get; set; }
        public int RunTimeId { get; set; }
        public string TimeZoneNames { get; set; }
    }

    public class TmSubTask
    {
        public int DefaultTask { get; set; }
        public int Deleted { get; set; }
        public int Flags { get; set; }
        public int OperationType { get; set; }
        public string SubOperationType { get; set; }
        public int SubTaskId { get; set; }
        public string SubTaskName { get; set; }
        public int SubTaskOrder { get; set; }
        public int SubTaskType { get; set; }
        public CV.WebServer.Services.TmTask Task { get; set; }
        public int TaskId { get; set; }
        public List<CV.WebServer.Services.TmPatternAssoc> TmPatternAssocs { get; set; } = new List<CV.WebServer.Services.TmPatternAssoc>();
        public ICollection<CV.WebServer.Services.TmSubTaskOptions> TmSubTaskOptions { get; set; } = new List<CV.WebServer.Services.TmSubTaskOptions>();
        public CV.WebServer.Services.TmSubTaskXmloptions TmSubTaskXmloptions { get; set; }
        public int Uninstalled { get; set; }
    }

    public enum TmSubTaskFlags
    {
        EvSubTaskOptBkpCopyRpo,
        EvSubTaskOptBkpCopyPlan,
        EvSubTaskOptBkpLiveSyncWithAdditional
    }

    public class TmSubTaskOptions
    {
        public long OptionId { get; set; }
        public int SubTaskId { get; set; }
        public int Type { get; set; }
        public string Value { get; set; }
    }

    public class TmSubTaskXmloptions
    {
        public string XmlValue { get; set; }
    }

    public class TmTask
    {
        public int AlertId { get; set; }
        public int Created { get; set; }
        public int Deleted { get; set; }
        public string Description { get; set; }
        public int Disabled { get; set; }
        public int Flags { get; set; }
        public string Guid { get; set; }
        public int Hidden { get; set; }
        public int InitiatedFrom { get; set; }
        public byte Invalid { get; set; }
        public byte IsAgentlessSrm { get; set; }
        public int IsEzoperation { get; set; }
        public int LocaleId { get; set; }
        public int Modified { get; set; }
        public byte OrigCcid { get; set; }
        public int OwnerId { get; set; }
        public byte PolicyType { get; set; }
        public int RunUserId { get; set; }
        public byte SavedReport { get; set; }
        public string SequenceNumber { get; set; }
        public int Serial { get; set; }
        public int Status { get; set; }
        public int TaskId { get; set; }
        public string TaskName { get; set; }
        public int TaskType { get; set; }
        public ICollection<CV.WebServer.Services.TmAssocEntity> TmAssocEntities { get; set; } = new List<CV.WebServer.Services.TmAssocEntity>();
        public List<CV.WebServer.Services.TmAssocFilter> TmAssocFilter { get; set; } = new List<CV.WebServer.Services.TmAssocFilter>();
        public List<CV.WebServer.Services.TmAssocWorkFlowEntity> TmAssocWorkFlowEntity { get; set; } = new List<CV.WebServer.Services.TmAssocWorkFlowEntity>();
        public ICollection<CV.WebServer.Services.TmSubTask> TmSubTask { get; set; } = new List<CV.WebServer.Services.TmSubTask>();
        public int Uninstalled { get; set; }
    }

    public class UmgroupAssociation
    {
        public int GroupId { get; set; }
        public int Id1 { get; set; }
        public int Type1 { get; set; }
    }

    public class Umusers
    {
        public int Id { get; set; }
        public string Login { get; set; }
        public string UserGuid { get; set; }
    }

}
