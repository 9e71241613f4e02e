// Stand-in for the server's TMMsgMsg message classes and enums: public fields named as the task
// manager reads them, is<Name>Set flags for optional scalars, enum values where the code gives them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Threading;

namespace TMMsgMsg
{
    /// <summary>
    /// Message data types for a task manager, mostly classes of public fields and enums, with
    /// behaviour in only four places. CVBinaryDecoder.UnserializeObject reads the buffer as UTF-8
    /// XML and takes the root element's local name. It then creates the first TMMsgMsg type of this
    /// assembly with that name, using its parameterless constructor, and lets
    /// XmlManagedMsg.XMLDecoder.ReadXml fill it; a root name with no such type makes First throw
    /// InvalidOperationException. XMLTraverse.Traverse parses XML and hands either the root alone
    /// or the root and every descendant to EntityTypeHandler.Visit, then returns the changed tree.
    /// Visit adds a _type_ attribute holding the subclient entity type only to an element whose
    /// subclientId attribute exists and is not "0" and that has no _type_ yet, so a second pass
    /// changes nothing. EntityFlags.getEntityFlagsasInt packs its three booleans into one int, so
    /// exclude and include set with deleted clear gives 1 | 4 = 5.
    /// </summary>
    public enum ActivityErrorCode
    {
        WM_E_REPORT_DUPLICATE_LOC = 587204271
    }

    public class AdminOpts
    {
        public TMMsgMsg.ContentIndexingOption contentIndexingOption;
        public TMMsgMsg.DedupDBSyncOption dedupDBSyncOption;
        public TMMsgMsg.ExternalEntityAlertOption externalEntityAlertOption;
        public TMMsgMsg.InfoMgmtOption infoMgmtOption;
        public TMMsgMsg.LibraryOption libraryOption;
        public TMMsgMsg.LogMonitoringOption logMonitoringOption;
        public TMMsgMsg.ReportOption reportOption;
        public TMMsgMsg.RunVTPolicyOption runvtPolicyOption;
        public TMMsgMsg.UpdateOption updateOption;
        public TMMsgMsg.VMProvisioningOption vmProvisioningOption;
    }

    public class AdvancedRestoreOption
    {
        public string guid;
        public string name;
    }

    public class AgentTypeEntity
    {
        public int appTypeId;
        public string appTypeName;
        public TMMsgMsg.EntityFlags flags;
    }

    public class AlertEntity
    {
        public int alertId;
    }

    public enum App_Type
    {
        ESX,
        HYPERV,
        AZURE,
        AMAZON,
        AACLOUD,
        GOOGLE,
        HYPERVMANAGER,
        SALESFORCE,
        SHAREPOINTONLINECLIENT,
        NUTANIX,
        OPENSTACK,
        VIRTUALIZATION,
        VIRTUALIZATION_V11,
        SAPMAXDB,
        VSA
    }

    public class AppGroupSelection
    {
        public List<TMMsgMsg.IDAGroupEntity> appGroups;
        public List<TMMsgMsg.AgentTypeEntity> appTypes;
    }

    public enum AppType
    {
        kVirtualServer,
        kVirtualServerAgent
    }

    public class Associations
    {
        public List<CvEntitiesMsg.GenericEntity> entity;
    }

    public enum AsyncRestoreTaskOptions
    {
        OPT_ASYNC_RESTORE_DO_REVERSE_SYNC
    }

    public class AutomaticSchedulePattern
    {
        public TMMsgMsg.Thresholds acPower;
        public TMMsgMsg.Thresholds cpuUtilization;
        public TMMsgMsg.Thresholds cpuUtilizationAbove;
        public string delayBackupsOnStartIntervalMinutes;
        public TMMsgMsg.Thresholds diskSpace;
        public TMMsgMsg.Thresholds diskUsedPercent;
        public TMMsgMsg.Thresholds dontUseMeteredNetwork;
        public TMMsgMsg.EmergencyBackup emergencyBackup;
        public int ignoreOpWindowPastMaxInterval;
        public TMMsgMsg.Thresholds logFileNum;
        public TMMsgMsg.Thresholds logPercent;
        public int maxBackupInterval;
        public int maxBackupIntervalMinutes;
        public TMMsgMsg.Thresholds maxNetworkBandwidth;
        public int minBackupInterval;
        public int minBackupIntervalMinutes;
        public TMMsgMsg.Thresholds minNetworkBandwidth;
        public int minSyncInterval;
        public string minSyncIntervalMinutes;
        public TMMsgMsg.Thresholds newOrModifiedFile;
        public TMMsgMsg.SpecificNetwork specfificNetwork;
        public TMMsgMsg.Thresholds stopIfOnBattery;
        public TMMsgMsg.Thresholds stopSleepIfBackUp;
        public string sweepStartTime;
        public TMMsgMsg.Thresholds throttle;
        public TMMsgMsg.Thresholds useSelectedSSID;
        public bool useStorageSpaceFromMA;
        public TMMsgMsg.Thresholds wiredNetworkConnection;
    }

    public class AuxcopyJobOption
    {
        public int maxNumberOfStreams;
        public bool useMaximumStreams;
    }

    public class BackupEntityInfo
    {
        public List<TMMsgMsg.ScheduleInfo> schedules;
        public TMMsgMsg.SubClientEntity subclient;
    }

    public class BackupEntityInfoList
    {
        public List<TMMsgMsg.BackupEntityInfo> subclientInfo;
    }

    public enum BackupJobStatus
    {
        BACKUPJOB_STATUS_QUEUED,
        BACKUPJOB_STATUS_WAITING,
        BACKUPJOB_STATUS_PENDING_USER_QUEUED
    }

    public enum BackupLevel
    {
        EvLvlFull,
        FULL,
        INCREMENTAL,
        DataVerificationOnly,
        SYNTHETIC_FULL
    }

    public class BackupOpts
    {
        public TMMsgMsg.BackupLevel backupLevel;
        public TMMsgMsg.MediaOpt mediaOpt;
        public TMMsgMsg.VaultTrackerOpt vaultTrackerOpt;
    }

    public class BackupTypes
    {
        public bool automatedSystemRecovery;
    }

    public class BrowseOption
    {
        public CvEntitiesMsg.BackupSetEntity backupset;
        public int commCellId;
        public bool includeMetaData;
        public bool listMedia;
        public TMMsgMsg.MediaOption mediaOption;
        public bool showDeletedItems;
        public CvEntitiesMsg.CVTimeRange timeRange;
    }

    public class CalendarEntity
    {
        public int calendarId;
    }

    public class ClientEntity
    {
        public int clientId;
        public string clientName;
    }

    public enum ClientOps
    {
        DATA_ANALYTICS_DATA_EXTRACTION,
        DATA_ANALYTICS_MODEL_TRAIN,
        ADMIN_START_BACKUP,
        ADMIN_START_RESTORE,
        ADMIN_START_AUX_COPY,
        ADMIN_DATA_VERIFICATION,
        ADMIN_WORKFLOW,
        ADMIN_CRAWL_DATASOURCE,
        ADMIN_CRAWL_DATASOURCE_WORKFLOW,
        ADMIN_BULK_IMPORT,
        ADMIN_REPROCESS_DATA
    }

    public class CommCellEntity
    {
        public int commCellId;
    }

    public class CommonOption
    {
        public TMMsgMsg.AutomaticSchedulePattern automaticSchedulePattern;
        public bool isautomaticSchedulePatternSet;
        public TMMsgMsg.JobRetryOptions jobRetryOpts;
        public bool notifyUserOnJobCompletion;
        public TMMsgMsg.PrePostOptions prePostOpts;
        public string subscriptionInfo;
        public bool useJobStartTimeForContinuousSchedule;
    }

    public class ComputerSelectionList
    {
        public bool includeAll;
    }

    public class ContentIndexingOption
    {
        public TMMsgMsg.CrawlType crawlType;
        public bool subClientBasedAnalytics;
    }

    public enum CrawlType
    {
        eManualCrawl
    }

    public class CreateTaskReq
    {
        public CvEntitiesMsg.ProcessingInstructionInfo processinginstructioninfo;
        public uint submitJobId;
        public TMMsgMsg.TaskInfo taskInfo;
    }

    public class CreateTaskResp
    {
        public List<string> jobIds;
        public int taskId;
    }

    public class Credentials
    {
        public string userName;
    }

    public class CSInfo
    {
        public TMMsgMsg.Credentials creds;
    }

    public enum CustomQueryType
    {
        AGENT_METRICS
    }

    public enum CV_ALERT_TYPE
    {
        ALL_ALERTS
    }

    public enum CV_ERROR_CODES
    {
        CV_TASKMGR_ERROR_MISSING_INFORMATION = 587204261,
        CV_TASKMGR_ERROR_LICENSING_FAILURE = 587204262,
        CV_TASKMGR_ERROR_MODIFY_TASK = 587204263
    }

    public class CVAssocNamespaceObject
    {
        public enum GenericType
        {
            TYPE_ARCHIVE_CHECK_SUBCLIENT,
            TYPE_SEADATAMANAGEMENT
        }
    }

    public class CVBinaryDecoder
    {
        /// <summary>
        /// The binary form of a message is its XML as UTF-8 bytes; the root element names the
        /// message class.
        /// </summary>
        public object UnserializeObject(byte[] buffer)
        {
            string xml = System.Text.Encoding.UTF8.GetString(buffer);
            string root = XElement.Parse(xml).Name.LocalName;
            Type type = typeof(CVBinaryDecoder).Assembly.GetTypes().First(t => t.Name == root && t.Namespace == "TMMsgMsg");
            return XmlManagedMsg.XMLDecoder.ReadXml(xml, Activator.CreateInstance(type));
        }
    }

    public enum CVSchedulerSubTaskType
    {
        LOGMONITORING
    }

    public enum CVSchedulerTaskType
    {
        SUBTASK
    }

    public class DataSizeChange
    {
        public int value;
    }

    public class DaysToRun
    {
        public int day;
        public bool Friday;
        public bool Monday;
        public int onDayNumber;
        public bool Saturday;
        public bool Sunday;
        public bool Thursday;
        public bool Tuesday;
        public bool Wednesday;
        public int week;
    }

    public class Db2Option
    {
        public string targetDb;
    }

    public enum DbEntityType
    {
        eTask
    }

    public class DedupDBSyncOption
    {
        public int SIDBStoreId;
    }

    public enum DirectAccessChoice
    {
        USE_DIRECTACCESS_OFF,
        USE_DIRECTACCESS_ON,
        USE_DIRECTACCESS_SYSRECOM
    }

    public class DiskLevelVMRestoreOption
    {
        public List<TMMsgMsg.AdvancedRestoreOption> advancedRestoreOptions;
        public bool endUserVMRestore;
    }

    public static class ECommCellHandlersBase
    {
        public static class ErrorCode
        {
            public const int DELETING_AGENTLESS_POLICY_NOT_ALLOWED = 587204291;
            public const int FAILED = 587204292;
            public const int FAILED_TO_GET_INFO = 587204293;
            public const int MANAGE_SCHEDULE_NOT_ALLOWED = 587204294;
            public const int SCHEDULE_PLAN_ASSOCIATION_FAILED = 587204295;
        }
    }

    public enum ECVTaskFlags
    {
        UM_TASK_IS_VSA,
        UM_TASK_VSA_AUTO
    }

    public enum ECVTaskTypes
    {
        TASK_TYPE_SCHEDULE_POLICY,
        TASK_TYPE_IMMEDIATE,
        TASK_TYPE_SCHEDULE
    }

    public enum EEntityType_GuiAudit_Defines
    {
        GUIAUDIT_ENTITY_TASK_ID
    }

    public enum EGUIAuditOp
    {
        EGUIAuditOp_SCRIPT_CREATE_USER_TASK,
        EGUIAuditOp_SCRIPT_CREATE_SCHEDULE_POLICY,
        EGUIAuditOp_SCRIPT_RESTORE,
        EGUIAuditOp_SCRIPT_CREATE_SUBCLIENT
    }

    public class EmergencyBackup
    {
        public TMMsgMsg.Thresholds emergencyBackup;
        public string emergencyBackupCommandName;
    }

    public enum EMessageOp
    {
        EIDS_GUI_AUDIT_FMT,
        EIDS_GUI_AUDIT_FMT_SCHED_POLICY
    }

    public enum EnableDisable
    {
        ENABLE,
        DISABLE
    }

    public class EntityFlags
    {
        public bool deleted;
        public bool exclude;
        /// <summary>The flags as the association row keeps them: exclude 1, deleted 2, include 4.</summary>
        public int getEntityFlagsasInt()
        {
            return (exclude ? 1 : 0) | (deleted ? 2 : 0) | (include ? 4 : 0);
        }
        public bool include;
    }

    public class EntityListResp
    {
        public List<TMMsgMsg.IdIdName> entities;
    }

    public enum EntityType
    {
        CVClCloudVolume
    }

    /// <summary>Marks each subclient entity of a message with its entity type.</summary>
    public class EntityTypeHandler
    {
        public void Visit(XElement element)
        {
            XAttribute subclientId = element.Attribute("subclientId");
            if (subclientId != null && subclientId.Value != "0" && element.Attribute("_type_") == null)
            element.SetAttributeValue("_type_", CvEntitiesMsg.EntityType.subclientEntity);
        }
    }

    public enum eTMTaskOpts
    {
        eTMTaskOpt_Suppress_Blackout_Window_Check
    }

    public enum EventId
    {
        EvJmJOB_DONT_RUN_NO_ELIGIBLE_STORE_POLICY = 587204301,
        EV_JM_JOB_DONT_RUN_WORKFLOW_REP_ADDCANDIDATE_INVALID_SIDB_VERSION = 587204302,
        EvTmGuiAudit_LIBRARY_PROPERTIES_4555010 = 4555010,
        EvTmGuiAudit_LIBRARY_DDB_OPERATION_4555011 = 4555011,
        EvJmJOB_CANNOT_RUN_NO_VALID_VOL_FOR_MEDIAAGENT = 587204303
    }

    public class EVGUIMSG
    {
        public static class EVGUI_MSG
        {
            public const int GENERIC_RESP = 2;
        }
    }

    public static class EVTaskAssocOptions
    {
        public static class Flags
        {
            public const int EvOptFlagAcyclicScheduleType = 1;
            public const int EvOptFlagEmulatedContScheduleType = 2;
        }
    }

    public class ExternalEntity
    {
        public int externalQueryId;
        public TMMsgMsg.CustomQueryType queryType;
    }

    public class ExternalEntityAlertOption
    {
        public TMMsgMsg.ExternalEntity externalEntity;
    }

    public class FileLevelVMRestoreOption
    {
        public string vmGuid;
    }

    public class FileRstOption
    {
        public List<string> browseFilters;
        public TMMsgMsg.RestoreMapFiles mapFiles;
        public List<string> sourceItem;
    }

    public enum FreqType
    {
        CPU_WIN32_PROCESS = 16384,
        DAILY = 4,
        EVENT_AUDIT_DRIVEN = 8192,
        EvFreqTypeAlwaysIncr = 65536,
        EvFreqTypeAutomatic = 1024,
        EvtAcyclicModifiable = 512,
        FREQ_TYPE_CONTINUOUS = 4096,
        FREQ_TYPE_WEEKLY_NON_TMR = 2048,
        GIM_FREQ_AUTOMATIC = 1024,
        GIM_FREQ_CONTINUOUS = 4096,
        GIM_FREQ_DAILY = 4,
        GIM_FREQ_MONTHLY = 16,
        GIM_FREQ_RELMONTHLY = 32,
        GIM_FREQ_RELYEARLY = 128,
        GIM_FREQ_WEEKLY = 8,
        GIM_FREQ_YEARLY = 64,
        MONTHLY = 16,
        MONTHLY_RELATIVE = 32,
        MSI_EVENT = 32768,
        ONE_TIME = 1,
        TMTASKMGR_MONTHLY = 16,
        TMTASKMGR_UNCONFIGURED_EVENTS = 256,
        WEEKLY = 8,
        YEARLY = 64,
        YEARLY_RELATIVE = 128
    }

    public enum frequency_type
    {
        CONTINUOUS
    }

    public enum GenericOptionType
    {
        GENERIC_OPTION_TYPE_STRING,
        GENERIC_OPTION_TYPE_INT
    }

    public class GenericResp
    {
        public string displayErrorMessage;
        public int errorCode;
        public string errorMessage;
        public CvEntitiesMsg.ProcessingInstructionInfo processinginstructioninfo;
    }

    public class GetBackupEntityInfoReq
    {
        public CvEntitiesMsg.GenericEntity storagePolicy;
    }

    public class GetBackupEntityResp
    {
        public List<TMMsgMsg.ClientEntity> cloudClients;
        public TMMsgMsg.GenericResp genericResp;
    }

    public class GetDashBoardCompCountsResp
    {
        public class Types
        {
        }
    }

    public class GetTaskDetailByJobReq
    {
        public long jobId;
    }

    public class GetTaskDetailResp
    {
        public TMMsgMsg.TaskInfo taskInfo;
    }

    public class GetTasksForCalendarReq
    {
        public CvEntitiesMsg.CVTimeRange timeRange;
    }

    public class GetTasksForCalendarResp
    {
        public List<TMMsgMsg.TasksForCalendar> tasks;
    }

    public enum GUI_OPERATION
    {
        GUI_TASK_MANAGEMENT_OP
    }

    public enum GUIAuditEntityID
    {
        GUI_A_SCHED
    }

    public class IDAGroupEntity
    {
        public int appGroupId;
        public string appGroupName;
        public TMMsgMsg.EntityFlags flags;
    }

    public class IdIdName
    {
        public uint id1;
        public uint id2;
        public string name;
    }

    public class Impersonation
    {
        public bool useImpersonation;
    }

    public class InfoMgmtOption
    {
        public int runSearchPhase;
    }

    public enum InitFromType
    {
        General_Admin = 3,
        IFT_CONSOLE = 2,
        INIT_FROM_NEBULA = 7,
        INIT_FROM_RSD = 8,
        INIT_FROM_WEB_SERVICE = 9,
        JAVASCRIPT = 4,
        QS_COMMSERV_INITFROM = 6,
        STORAGE_POLICY = 10,
        Schedule = 5,
        Unknown = 0,
        UserGUI = 1,
        smWeb = 11
    }

    public class InstanceEntity
    {
        public int applicationId;
        public int clientId;
        public int instanceId;
    }

    public enum IntelliSnap
    {
        IS_RESTORE_OPT,
        IS_NAS_OPT,
        IS_OPT_RESTORE,
        IS_SQL_RST_OPT,
        IS_ORA_RST_OPT
    }

    public enum JobControllerTypes
    {
        JM_RESOURCE_CLIENTS
    }

    public class JobOption
    {
        public TMMsgMsg.AdminOpts adminOpts;
        public TMMsgMsg.BackupOpts backupOpts;
        public TMMsgMsg.CommonOption commonOpts;
        public bool iscommonOptsSet;
        public TMMsgMsg.RestoreOption restoreOptions;
    }

    public class JobRetryOptions
    {
        public int numberOfRetries;
    }

    public enum JobState
    {
        TASK_STATUS_ACTIVE
    }

    public enum JobStatus
    {
        NOT_STARTED
    }

    public class JobSummaryJobOptions
    {
        public TMMsgMsg.BackupTypes backupTypes;
        public TMMsgMsg.DataSizeChange decreaseInDataSize;
        public TMMsgMsg.DataSizeChange increaseInDataSize;
        public bool isCommserveTimeZone;
        public TMMsgMsg.RptDataSizeUnit sizeUnit;
    }

    public class JobSummaryReport
    {
        public TMMsgMsg.RptGroupByOption groupBy;
        public TMMsgMsg.JobSummaryJobOptions jobOptions;
        public TMMsgMsg.RptSelections rptSelections;
        public bool subclientFilter;
    }

    public enum LevelTag
    {
        LIBRARY_LEVEL
    }

    public class LibraryEntity
    {
        public int libraryId;
        public string libraryName;
    }

    public enum LibraryOperationType
    {
        REMOVE,
        START
    }

    public class LibraryOption
    {
        public TMMsgMsg.LibraryEntity library;
        public TMMsgMsg.MediaAgentEntity mediaAgent;
        public TMMsgMsg.LibraryOperationType operation;
    }

    public enum ListPropertyLevels
    {

    }

    public class LiveSyncReplicationInfo
    {
        public TMMsgMsg.SubClientEntity source;
        public TMMsgMsg.SubClientEntity destination;
        public CvEntitiesMsg.SubtaskEntity subTask;
        public bool isDumpEnabledSc;
        public bool isisDumpEnabledScSet;
    }

    public class LiveSyncReplicationReq
    {
        public TMMsgMsg.ListPropertyLevels propertyLevel;
        public TMMsgMsg.LiveSyncReplicationInfo siteInfo;
    }

    public enum LocaleMessages
    {
        TaskName,
        TaskTypeName
    }

    public class LogMonitoringOption
    {
        public TMMsgMsg.MonitoringPolicyEntity monitoringPolicyEntity;
    }

    public class LogMonitoringSearchOption
    {
        public List<CvEntitiesMsg.UserEntity> galaxyUsers;
        public string nonGalaxyMailIds;
        public TMMsgMsg.SearchInfoOption search;
        public ulong subTaskId;
    }

    public class MediaAgentEntity
    {
        public int mediaAgentId;
    }

    public class MediaOpt
    {
        public TMMsgMsg.AuxcopyJobOption auxcopyJobOption;
    }

    public class MediaOption
    {
        public byte[] passPhrase;
    }

    public class ModifyTaskReq
    {
        public CvEntitiesMsg.ProcessingInstructionInfo processinginstructioninfo;
        public TMMsgMsg.TaskInfo taskInfo;
    }

    public enum MonitoringApplicationType
    {

    }

    public class MonitoringPolicyEntity
    {
        public ulong policyId;
    }

    public enum MSG_CODE
    {
        TM_ERROR_NO_BACKUP_ENTITY = 587204201,
        TM_ERROR_NO_BACKUP_ENTITY_FOR_ASSOC = 587204202,
        TM_JOB_SKIPPED_DUE_HOLIDAY = 587204203,
        TM_ERROR_SUBMIT_JOB = 587204204
    }

    public class OneTouchResponse
    {
        public TMMsgMsg.CSInfo csinfo;
    }

    public class OperationEntity
    {
        public List<CvEntitiesMsg.GenericEntity> associations;
        public long jobId;
        public CvEntitiesMsg.SubtaskEntity subTaskEntity;
    }

    public class OptionFilter
    {
        public long optionId;
        public int type;
        public string value;
    }

    public enum OptionIDv2
    {
        SECURITYOPTION_RST_MACHINEUID,
        SECURITYOPTION_RST_MACHINEUSERNAME,
        SECURITYOPTION_RST_CAN_OVERWRITE,
        SAPPLICATIONOPTION_RST_OPTION,
        SYBASERSTOPTION_RESTORE_TYPE,
        RESTOPTIONV2_VOLUMELEVELRESTORETYPE,
        COPYPRECEDENCE_APPLY_TO_ALL_THE_LOGS_IN_CYCLE,
        SAPPLICATIONOPTION_RST_OPTION_EXTENDED,
        RESTOPTIONV2_ADV_RESTORE_EXTENDED_OPTIONS,
        UAC_RETRYINTERVAL_OPT,
        RESTOPTIONV2_NFSACCESSCHOICE,
        SAPPLICATIONOPTION_RST_NAS_OPTION,
        SYBASERSTOPTIONV2_SYBASE_RECOVERSTATE,
        SHAREPTRSTOPTIONS_SHAREPOINT_REST_FILE_ACTION,
        NTFSRSTOPTIONS_NTFS_RESTORE_ACL_TYPE,
        NTFSRSTOPTIONS_NTFS_RESTORE_LEVEL,
        NETWARERSTOPTION_TRUSTEE_RST_TYPE,
        SYSTEMSTATEOPTIONS_SYSVOLOPTION,
        SQLRSTOPTIONS_RESTORE_TYPE,
        SQLRSTOPTIONS_RECOVERY_TYPE,
        SAPPLICATIONOPTION_RST_SQL_OPTION,
        SAPPLICATIONOPTION_RST_ORACLE_OPTION
    }

    public enum OptionType
    {
        OPT_TYPE_NULL
    }

    public enum OpWindowOpTypeFlags
    {
        BACKUP,
        RESTORE,
        AUX_COPY,
        DATA_VERIFY,
        ASSESS_ANALYZE,
        ANALYTICS,
        CUSTOM_WF,
        DATASRC_CRAWL,
        BULK_TURIAL_UPLOAD,
        REPROCESSING
    }

    public class OutputFormat
    {
        public TMMsgMsg.RptOutputType outputType;
    }

    public class Pattern
    {
        public int active_end_date;
        public int active_end_occurence;
        public int active_end_time;
        public int active_start_date;
        public int active_start_time;
        public TMMsgMsg.CalendarEntity calendar;
        public int created;
        public TMMsgMsg.DaysToRun daysToRun;
        public string description;
        public int flags;
        public int freq_interval;
        public int freq_recurrence_factor;
        public int freq_relative_interval;
        public int freq_restart_interval;
        public int freq_subday_interval;
        public TMMsgMsg.FreqType freq_type;
        public string name;
        public int patternId;
        public List<TMMsgMsg.RepeatPattern> repeatPattern;
        public int skipDayNumber;
        public int skipOccurence;
        public TMMsgMsg.TimeZoneEntity timeZone;
        public int tzId;
    }

    public enum PatternFreqType
    {
        OSC = 1024,
        AUTOMATIC = 1024,
        SMART = 4096,
        AFTER_JOB = 512
    }

    public enum PolicyType
    {
        POLICY_SCHEDULE,
        POLICY_DDB_MAINTENANCE,
        POLICY_SRM_HOLD_RELEASE,
        POLICY_NOTIFICATION,
        POLICY_RETENTION,
        POLICY_JOBRESULTS_PRUNE,
        QS_RECOVERY_POLICY,
        POLICY_ALERT,
        POLICY_PERIOD_REPORT,
        POLICY_PREFETCH_COLLECTION,
        POLICY_LOG_MONITOR,
        POLICY_VM_CVFX,
        ORACLE,
        DATA_PROTECTION,
        ADMIN
    }

    public class PrePostOptions
    {
        public string postRecoveryCommand;
        public string preRecoveryCommand;
    }

    public enum PrimTaskOpType
    {
        AuxCopy,
        ACTIVITY_CONTROL,
        WorkflowExec,
        VERIFY_AUX_COPY,
        BackupCopy,
        ContentIndexing,
        SnapBackupCopy,
        Backup,
        AUDIT_DDB_LIBRARY,
        VM_MANAGEMENT,
        OSC,
        OperationsReport,
        CrawlData
    }

    public static class ProxyConstants
    {
        public const int AGENT_LESS_POLICY = 1;
    }

    public class RepeatPattern
    {
        public bool exception;
        public int occurrence;
        public int onDay;
        public int onDayNumber;
        public int repeatOn;
    }

    public class ReportCommonOption
    {
        public string dateFormat;
        public TMMsgMsg.OutputFormat outputFormat;
        public int reportType;
        public TMMsgMsg.SavedTo savedTo;
        public string timeFormat;
    }

    public class ReportOption
    {
        public TMMsgMsg.ReportCommonOption commonOpt;
        public TMMsgMsg.ComputerSelectionList computerSelectionList;
        public TMMsgMsg.JobSummaryReport jobSummaryReport;
        public TMMsgMsg.TimeRangeOption timeRangeOption;
        public TMMsgMsg.WebReportOption webReportOption;
    }

    public enum RestoreACLsType
    {
        DONT_RESTORE_ACLs,
        USE_ACL_DATA_FOR_RESTORE,
        USE_ACL_ONLY,
        USE_ACL_NONE
    }

    public class RestoreCommonOptions
    {
        public bool indexFreeRestore;
        public bool overwriteFiles;
        public bool restoreDataInsteadOfStub;
        public bool skipErrorsAndContinue;
    }

    public class RestoreDestination
    {
        public TMMsgMsg.ClientEntity destClient;
        public TMMsgMsg.InstanceEntity destinationInstance;
        public List<string> destPath;
        public bool inPlace;
    }

    public class RestoreMapFiles
    {
        public string mapFilePath;
        public bool useMapFile;
    }

    public enum RestoreNetwareTrustees
    {
        USE_TRUSTEE_DATAONLY,
        USE_TRUSTEE_TRUSTEESONLY,
        USE_TRUSTEE_DATAANDTRUSTEE
    }

    public class RestoreOption
    {
        public TMMsgMsg.BrowseOption browseOption;
        public TMMsgMsg.RestoreCommonOptions commonOptions;
        public TMMsgMsg.Db2Option db2Option;
        public TMMsgMsg.RestoreDestination destination;
        public TMMsgMsg.FileRstOption fileOption;
        public TMMsgMsg.Impersonation impersonation;
        public string onDemandInFile;
        public static int RESTORE_AS_AUTHORITATIVE;
        public static int RESTORE_AS_NON_AUTHORITATIVE;
        public static int RESTORE_AS_PRIMARY_REPLICA;
        public static int RESTORE_HONOR_ACL;
        public static int RESTORE_HONOR_DIR_NAME;
        public static int RESTORE_STATEOPT_NORECOVER;
        public static int RESTORE_STATEOPT_RECOVER;
        public static int RESTORE_STATEOPT_STANDBY;
        public static int RESTORE_STRIP_ONE_LVL;
        public static int RESTORE_WITH_MOVE_OPT;
        public TMMsgMsg.RestoreACLsType restoreACLsType;
        public TMMsgMsg.SearchOption searchOption;
        public TMMsgMsg.SyncOption syncOption;
        public TMMsgMsg.VirtualServerRstOption virtualServerRstOption;
        public TMMsgMsg.VolumeRstOption volumeRstOption;
    }

    public enum RestoreOption2
    {
        RESTORE_BITS2_RESTORE_THIS_DB_ONLY,
        RESTORE_BITS3_VOL_L_VIRTUAL_MACHINE,
        RESTORE_BITS3_VOL_L_PHYSICAL_VOLUME,
        RESTORE_BITS3_VOL_L_VMDK_FILES,
        RESTORE_BITS3_VOL_L_VIRTUAL_HARD_DISKS,
        RESTORE_BITS2_APPLY_TO_ALL_THE_LOGS_IN_CYCLE,
        RESTORE_BITS_CMD_LINE_OPTION,
        RESTORE_BITS_SHAREPOINT_CHECKED_STATE,
        RESTORE_BITS_SHAREPOINT_CREATED_STATE,
        RESTORE_BITS_SHAREPOINT_PUBLISHED_STATE,
        RESTORE_BITS_RESTORE_ACL_ONLY,
        RESTORE_BITS_2_NW_TRUSTEE_RST_WITHOUT,
        RESTORE_BITS_SQL_RECOVER_ONLY
    }

    public enum RptDataSizeUnit
    {
        SIZE_UNIT_BYTES
    }

    public enum RptGroupByOption
    {
        RPT_GROUP_BY_CLIENT_GROUP
    }

    public enum RptOutputType
    {
        RPT_OUTPUT_TYPE_PDF
    }

    public class RptSelections
    {
        public TMMsgMsg.RptSubclientJobInfo subclientJobOpt;
    }

    public enum RptSubclientJobInfo
    {
        RPT_INCLUDE_JOBS_OF_ALL_SUBCLIENTS
    }

    public enum RunMode
    {
        EV_RUNMODE_SUBMIT,
        EV_RUNMODE_EXECUTE
    }

    public class RunTaskOptions
    {
        public List<TMMsgMsg.OptionFilter> options;
    }

    public class RunVTPolicyOption
    {
        public TMMsgMsg.VTPolicy vTPolicy;
    }

    public enum SAPMaxDBBackupType
    {

    }

    public class SaveAsScriptReq
    {
        public int localeId;
        public TMMsgMsg.ScriptObject scriptObj;
        public CvEntitiesMsg.UserEntity user;
        public string xmlReq;
    }

    public class SavedTo
    {
        public string locationURL;
    }

    public class ScheduleInfo
    {
        public int freqType;
        public bool isfreqTypeSet;
        public bool isjobStartTimeSet;
        public int jobStartTime;
        public int nextScheduleTime;
        public CvEntitiesMsg.SubtaskEntity scheduleEntity;
        public TMMsgMsg.TimeZoneEntity timezoneName;
    }

    public enum SchedulerSubtaskType
    {
        LOGMONITORING
    }

    public enum SchOperationType
    {
        ARCHIVELIFECYCLE
    }

    public class ScriptCredentials
    {
        public byte[] password;
        public string userName;
    }

    public class ScriptObject
    {
        public bool bUnix;
        public int clientId;
        public bool isbUnixSet;
        public bool ismodeSet;
        public bool isoverWriteSet;
        public bool isuserCreationSet;
        public TMMsgMsg.RunMode mode;
        public int overWrite;
        public string path;
        public TMMsgMsg.ScriptCredentials scriptCredentials;
        public TMMsgMsg.UserPasswordCreation userCreation;
    }

    public enum SDKTMErrorCode
    {
        MissingTaskParameter = 587204241,
        TaskAlreadyExist = 587204242
    }

    public class SearchInfoOption
    {
        public TMMsgMsg.MonitoringApplicationType appType;
        public CvEntitiesMsg.UserEntity creator;
        public ulong searchId;
        public string searchName;
        public string urlInfo;
    }

    public class SearchOption
    {
        public int powerSearchId;
    }

    public enum SharePointDocRstOptionType
    {
        SPFILE_REST_IN_CHECKEDIN_STATE,
        SPFILE_REST_IN_UNDER_VERSN_CONTROL,
        SPFILE_REST_IN_PUBLISHED_STATE
    }

    public class SpecificNetwork
    {
        public bool enabled;
        public CommonMsg.IPAddress ipAddress;
    }

    public enum SqlRecoverType
    {
        SQL_RECOVER,
        SQL_NORECOVER,
        SQL_STANDBY
    }

    public enum SqlRestoreType
    {
        LEVEL_WITH_MOVE,
        SQL_RECOVERONLY
    }

    public enum StripLevelType
    {
        NTFS_RESTORE_STRIP_NONE,
        NTFS_RESTORE_STRIP_ONE
    }

    public class SubClientEntity
    {
        public int clientId;
        public int subclientId;
        public int applicationId;
        public int instanceId;
        public int backupsetId;
        public string backupsetName;
        public string clientName;
        public string instanceName;
    }

    public class Subscription
    {
        public int subscriptionId;
    }

    public enum SubscriptionType
    {
        JOB
    }

    public class SubTask
    {
        public int flags;
        public TMMsgMsg.TaskOperationType operationType;
        public string subOperations;
        public CvEntitiesMsg.SubtaskEntity subTask;
        public int subTaskId;
        public string subTaskName;
        public int subTaskOrder;
        public TMMsgMsg.SubTaskType subTaskType;
    }

    public enum SubTaskFlags
    {
        SUBTASK_FLAG_PATTERN_MODIFIED
    }

    public class SubTaskInfo
    {
        public bool isoptionsSet;
        public bool ispatternSet;
        public TMMsgMsg.JobOption options;
        public TMMsgMsg.Pattern pattern;
        public TMMsgMsg.SubTask subTask;
        public TMMsgMsg.TModifyOperationType subTaskOperation;
    }

    public enum SubTaskOptionsType
    {
        SUBTASK_FLAG_IGNORECHECKS
    }

    public enum SubTaskType
    {
        admin = 1,
        backup = 2,
        restore = 3,
        RESTORE = 3,
        SUBTASK_BACKUP = 2,
        SUBTASK_RESTORE = 3,
        SUBTASK_AUXCOPY = 6,
        SUBTASK_ADMIN = 1,
        UNDEFINED_TASK = 0,
        QUICK_RECOVERY = 7,
        workflow = 4
    }

    public enum SybaseRecoverType
    {
        SYBASE_STATE_RECOVER,
        SYBASE_STATE_NORECOVER
    }

    public static class SyncJobFlags
    {
        public static int SYNC_RESTORE_FLAGS;
    }

    public class SyncJobReqInfo
    {
        public int destClientId;
        public string destConfigOptions;
        public string destPath;
        public int fromTime;
        public int ownerId;
        public string sourceConfigOptions;
        public int srcApplicationId;
        public int srcBackupSetId;
        public int srcClientId;
        public int srcInstanceId;
        public string srcItems;
        public int srcSubClientId;
        public int syncJobFlags;
        public string syncWebfolders;
        public int toTime;
        public int useMapFile;
    }

    public class SyncOption
    {
        public bool isSyncRestore;
    }

    public enum SysOpCategoryFlags
    {
        TASK
    }

    public enum SysOpErrorCodeFlags
    {
        SERVICECOMMCELL,
        RESOURCE_POOL
    }

    public enum SysVolOptionsType
    {
        ERAUTH_RESTORE,
        ERNON_AUTH_RESTORE,
        ERPRIMARY_RESTORE
    }

    public enum TagType
    {
        TAG_TMMSG_GETTASKDETAILRESP = 1,
        TAG_TMMSG_CREATETASKREQ = 216380445,
        TAG_TMMSG_MODIFYTASKREQ = 2,
        TAG_TMMSG_VIEWCALENDARREQ = 3,
        TAG_TMMSG_CREATETASKSLOGONLYREQ = 4,
        TAG_TMMSG_TASKOPERATIONREQ = 5,
        TAG_TMMSG_GETTASKDETAILBYJOBREQ = 6,
        TAG_TMMSG_GETNEXTRUNTIMEFORSCSREQ = 7
    }

    public class Task
    {
        public TMMsgMsg.AlertEntity alert;
        public string createAs;
        public string description;
        public string GUID;
        public TMMsgMsg.InitFromType initiatedFrom;
        public bool isdescriptionSet;
        public bool isinitiatedFromSet;
        public TMMsgMsg.CommCellEntity originalCC;
        public uint ownerId;
        public TMMsgMsg.PolicyType policyType;
        public long runUserId;
        public string securityAssociations;
        public long sequenceNumber;
        public CvEntitiesMsg.TaskEntity task;
        public TMMsgMsg.TaskFlags taskFlags;
        public uint taskId;
        public string taskName;
        public string taskSecurity;
        public TMMsgMsg.TaskType taskType;
    }

    public class TaskFlags
    {
        public const int DDB_DR_BACKUP_POLICY = 1;
        public string disabled;
        public string hidden;
        public bool isdisabledSet;
        public bool isEdgeDrive;
        public bool isEdiscovery;
        public bool isEZOperation;
        public bool isisEZOperationSet;
        public bool isserialSet;
        public bool isuninstalledSet;
        public string serial;
        public const int TM_TASK_FLAG_IS_EDGEDRIVE_MASK = 2;
        public const int TM_TASK_FLAG_IS_EDISCOVERY_MASK = 3;
        public string uninstalled;
        public bool workFlow;
    }

    public class TaskInfo
    {
        public TMMsgMsg.AppGroupSelection appGroup;
        public List<CvEntitiesMsg.GenericEntity> associations;
        public List<TMMsgMsg.SubTaskInfo> subTasks;
        public TMMsgMsg.Task task;
        public TMMsgMsg.TModifyOperationType taskOperation;
        public List<TMMsgMsg.workflowAssociation> workflows;
    }

    public enum TaskMgrErrors
    {
        InvalidSubtaskCommand = 587204251,
        TaskInformationNotFound = 587204252
    }

    public static class TaskOperationMsg
    {
        public static class OpCode
        {
            public const int VerifyLicenseAndExport = 1;
        }
    }

    public class TaskOperationReq
    {
        public List<CvEntitiesMsg.GenericEntity> entities;
        public TMMsgMsg.InitFromType initiatedFrom;
        public long jobId;
        public CvEntitiesMsg.UserEntity newUser;
        public CvEntitiesMsg.UserEntity oldUser;
        public List<TMMsgMsg.OperationEntity> operationEntities;
        public TMMsgMsg.TaskOpType opType;
        public TMMsgMsg.RunTaskOptions runTaskOptions;
        public List<CvEntitiesMsg.SubtaskEntity> subtaskEntity;
        public List<CvEntitiesMsg.TaskEntity> taskEntities;
    }

    public enum TaskOperationType
    {
        EvtskOpTypeNone = 0,
        EvtskOpTypeCreate = 5001,
        EvtskOpTypePolicy = 5002,
        EvtskOpTypeLiveBrowse = 5003,
        TASK_RESTORE = 1001,
        STOP = 5004,
        EV_JOB_CTRL_OP_CUSTOM_REPORT = 5005,
        EV_JOB_CTRL_OP_BULK_CLIENT_OPERATIONS = 5006,
        RESTORE = 1001,
        TASK_OPERATION_VIRTUAL_SERVER_BACKUP = 5007,
        TASK_OPERATION_PST_TO_PDB = 5008,
        TASK_ADMIN_REPORT = 5009,
        EV_SCHED_REPORT = 5010,
        TASK_OPERATION_EMSQL_RUN_SCHEDULED_REPORT = 5011,
        TASK_OPERATION_EXTERNAL_NOTIFICATION_EMAIL = 5012,
        TASK_OPERATION_SCHEDULED_ARCHIVING = 5013,
        TASK_OPERATION_RECONCILIATION = 5014,
        TASK_OPERATION_AGING = 5015,
        TASK_OPERATION_ADV_AGING = 5016,
        TASK_OPERATION_SUMMARY_GEN = 5017,
        TASK_OPERATION_MOVE_DATA_SET = 5018,
        TASK_OPERATION_CI = 5019,
        TASK_OPERATION_EMSQL_DELETE_RETENTION = 5020,
        TASK_OPERATION_AGE_OR_DELETE_DATA = 5021,
        TASK_OPERATION_EXCHANGE_PUBLIC_FOLDER_SYNC = 5022,
        TASK_OPERATION_EMSQL_AUTOMATED_DATA_LOADING = 5023,
        TASK_OPERATION_GET_GLOBAL_FILTER_LIST = 5024,
        TASK_OPERATION_GENERIC_FULL_BROWSE_REQUEST = 5025,
        TASK_OPERATION_INDEX_NODE_ATS = 5026,
        TASK_OPERATION_EMSQL_METRICS_COLLECTION = 5027,
        TASK_OPERATION_LMS_INFO_COLLECTION = 5028,
        TASK_ADMIN_SRM_SUGGESTED_RELEASES = 5029,
        TASK_OPERATION_EMSQL_DO_BACKUP = 5030,
        TASK_OPERATION_VAULT_TRACKER = 5031,
        TASK_OPERATION_RUN_VAULT_TRACKER_POLICY = 5032,
        TASK_OPERATION_INVENTORY = 5033,
        TASK_OPERATION_DRIVE_CLEANING = 5034,
        TASK_OPERATION_EXPORT_MEDIA = 5035,
        TASK_OPERATION_ERASE_MEDIA = 5036,
        TASK_OPERATION_VERIFY_MEDIA = 5037,
        TASK_OPERATION_DISCOVER_MEDIA = 5038,
        TASK_OPERATION_MEDIA_REFRESH = 5039,
        TASK_OPERATION_EMSQL_AUTOMATED_LOG_MONITORING = 5040,
        TASK_OPERATION_DRIVE_VALIDATION = 5041,
        INLINE_SCRIPT = 5042,
        ONLINE_CONTINUOUS_DATA_PROTECTION = 5043
    }

    public enum TaskOpType
    {
        TASK_OP_ENABLE = 1,
        TASK_OP_DISABLE = 2,
        TASK_OP_DELETE = 3,
        TASK_OP_EXECUTE = 5,
        TASK_OP_DELETE_ALERTS = 6,
        TASK_OP_CLONE = 7,
        TASK_OP_DECOUPLE = 4,
        TASK_OP_CHANGE_OWNER = 8,
        TASK_OP_RESUBMIT_JOB = 9,
        CreateTask = 10,
        OP_BACKUP = 11,
        OP_TASK_AUTH_ENCRYPT = 12,
        OP_UNKNOWN = 13,
        OP_TASK_MODIFY = 14,
        OP_TASK_MOVE = 15,
        OP_TASK_ALTER = 16
    }

    public class TasksForCalendar
    {
        public TMMsgMsg.TaskOperationType operationType;
        public List<uint> runTimes;
        public int subTaskId;
        public TMMsgMsg.SubTaskType subTaskType;
        public uint taskId;
        public string taskName;
    }

    public enum TaskType
    {
        EvtskTypeAgentlessPolicy = 11,
        EvtskTypeSchedulePolicy = 4,
        EvtskTypeReports = 5,
        EvtskTypeBackup = 12,
        TASKTYPE_AUTOMATIC = 13,
        SCHEDULE_JOB = 14,
        TASK_TYPE_SCHEDULE_POLICY = 4,
        IMMEDIATE = 1,
        ADMIN = 3,
        SCHEDULE = 2,
        backup = 10,
        scalable_resource_backup = 15,
        snap_source = 16,
        snap_mount = 17,
        continuous_data_replicator = 18,
        ONETIME = 1,
        iDA = 1,
        eDiscovery = 21,
        TASK_BACKUP = 10,
        TASK_BACKUP_RESTORE = 2,
        TASK_REPLICATION = 1,
        TASK_POLICY = 4,
        TASK_REPORT = 5,
        TASK_SRM = 3,
        TASK_LOG = 22,
        DataExportSch = 23,
        srmReport = 5,
        HybridCloudOps = 24,
        Restore = 25,
        CV_TASK_TYPE_SUBTASK = 26,
        CV_TASK_TYPE_SYNTHETIC_FULL = 27,
        Admin_Task = 28,
        LINUX_DYNAMIC_RESTORE = 29,
        schedulepolicy = 4,
        userdefined = 2,
        sql_plan_report = 31,
        INTELLISNAP = 32,
        ASSOCIATION = 4,
        PREDEFINED = 3
    }

    public enum TaskTypes
    {
        EVIDataSynchTask
    }

    public class Thresholds
    {
        public bool enabled;
        public int threshold;
    }

    public class TimeRangeOption
    {
        public TMMsgMsg.TimeRangeType type;
    }

    public enum TimeRangeType
    {
        kTimeRange_24Hour,
        kTimeRange_DOMAINS
    }

    public class TimeZoneEntity
    {
        public uint TimeZoneID;
        public string TimeZoneName;
    }

    public enum TM_BackupJobstatus
    {
        JOBSTATUS_PENDING_READY
    }

    public enum TM_BackupJobType
    {
        JOBTYPE_BACKUP
    }

    public enum TMMsgErrors
    {
        CV_ERR_TM_OPERATION_FAILED = 587204211,
        CV_ERR_TM_DECOUPLE_TASK = 587204212,
        CV_ERR_TM_CAN_NOT_DECOUPLE = 587204213,
        CV_ERR_TM_CANNOT_DECOUPLE_ALLAGENT = 587204214
    }

    public enum TModifyOperationType
    {
        EvTaskModifyDelete = 1,
        EvTaskModifyAdd = 2,
        EV_ADD = 3,
        EV_WIZARD_ADD = 4,
        EV_ADD_SUBTASKS = 5,
        MODIFY_SUBTASKS = 6
    }

    public enum TmOperationType
    {
        UPDATE_ALERT_NEXT_RUN_TIME,
        GET_LOG_MONITORING_SEARCH_RESULTS
    }

    public enum TMOption
    {
        PARAM_L_WORKFLOW_OP,
        PARAM_S_ALERT_SUBSCRIPTION,
        PARAM_S_EXTERNAL_ALERT_IDS,
        PARAM_L_EXTERNAL_ALERT_TYPE,
        PARAM_L_SEARCH_ID,
        PARAM_L_SEARCH_APP_TYPE,
        PARAM_S_SEARCH_NAME,
        PARAM_L_SEARCH_CREATOR,
        PARAM_S_SEARCH_URL_INFO,
        PARAM_S_SEARCH_NON_GALAXY_EMAIL_LIST,
        PARAM_LS_SEARCH_GALAXY_USER_LIST,
        PARAM_L_SIDB_STORE_Id,
        PARAM_RUN_WHAT,
        PARAM_L_CI_ISINDEXINGFROMAUTO,
        PARAM_L_CI_ISINDEXINGFROMAUTO_OPTIONS,
        PARAM_L_VM_OPERATION,
        PARAM_LS_VM_MANAGEMENT_OPTIONS,
        PARAM_L_VIRTUALAPPID,
        PARAM_LS_VM_SNAP_OPTIONS
    }

    public enum TMResponseErrorCodes
    {
        SUBTASK_TYPE_NOT_RECOGNIZED = 587204221,
        NO_TYPE_SPECIFIED = 587204222,
        TASK_TYPE_NOT_RECOGNIZED = 587204223,
        NO_RIGHTS_BROWSE = 587204224,
        RESTORE_DIFFERENT_DIRECTORY_PATH_NOT_PROVIDED = 587204225,
        USER_LACK_RST_OVERWRITE_CAPABILITY = 587204226,
        CORRUPT_ENTITY = 587204227,
        AC_GENERIC_RESP_STR = 587204228,
        DIFF_UI_GENERAL_ERR = 587204229
    }

    public enum TreeItemType
    {
        USER_ACCOUNT
    }

    public class UpdateOption
    {
        public List<CvEntitiesMsg.GenericEntity> clientAndClientGroups;
    }

    public enum UserPasswordCreation
    {
        EV_SAVEASSCRIPT_SECURECLOGIN
    }

    public class VaultTrackerOpt
    {
        public bool exportMediaAfterJobFinishes;
    }

    public class VirtualServerRstOption
    {
        public TMMsgMsg.DiskLevelVMRestoreOption diskLevelVMRestoreOption;
        public TMMsgMsg.FileLevelVMRestoreOption fileLevelVMRestoreOption;
    }

    public enum VMOperationType
    {
        VIRTUAL_MACHINE_RECOVERY,
        INSTANT_RECOVERY,
        VMDK_RECOVERY,
        VIRTUAL_MACHINE_REMOVAL,
        AUTO_DISCOVER_PROXY
    }

    public class VMProvisioningOption
    {
        public TMMsgMsg.VMOperationType operationType;
        public CvEntitiesMsg.VirtualAppEntity vAppEntity;
        public List<CvEntitiesMsg.VMOpReq> virtualMachineOption;
        public List<CvEntitiesMsg.VMSnapOpReq> vmSnapOption;
    }

    public enum VolumeLevelRestoreType
    {
        bareMetalRecovery,
        bareMetalRecoveryVM,
        VOL_L_V_VIRTUAL_MACHINE,
        VOL_L_PHYSICAL_VOLUME,
        VOL_L_VMDK_FILES,
        VOL_L_VIRTUAL_HARD_DISKS
    }

    public class VolumeRstOption
    {
        public TMMsgMsg.VolumeLevelRestoreType volumeLevelRestoreType;
    }

    public class VTPolicy
    {
        public int trackingPolicyId;
    }

    public class WebReportOption
    {
        public string reportId;
        public string reportType;
    }

    public class workflowAssociation
    {
        public TMMsgMsg.ClientEntity clientEntity;
        public CvEntitiesMsg.GenericEntity workflow;
        public string workflowJobOptions;
        public string workflowTitle;
    }

    public enum WorkToken
    {
        osSchedule
    }

    public static class XMLTraverse
    {
        /// <summary>
        /// Parses the message and lets the handler visit its root element and, when recursive,
        /// every element below it.
        /// </summary>
        public static XElement Traverse(string xml, TMMsgMsg.EntityTypeHandler handler, string path, bool recursive, bool attributesOnly)
        {
            XElement root = XElement.Parse(xml);
            foreach (XElement element in recursive ? root.DescendantsAndSelf().ToList() : new List<XElement> { root })
            handler.Visit(element);
            return root;
        }
    }

}
