/*
 * Holds shared definitions for the task manager: two key classes with nested equality comparers, a
 * holder for schedule info per subclient, and many integer enums and constant classes.
 * SubtaskMapKey and SubclientClient are meant to be dictionary keys used through their own
 * comparers, which compare chosen id fields rather than references. RunTimeInfo passes
 * SubclientClient's comparer to its dictionary. The enums and constant classes hold no logic.
 * Several are bit flags, combined with OR and tested with AND, and several group option ids into
 * numeric bands such as 100xxx for backup and 120xxx for restore.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CV.WebServer.Services;
using TimeZoneConverter;
using System.Collections;


namespace EvTaskMgrManaged
{
    /// <summary>
    /// Key for a subtask entry. Only subtaskId, timezoneName and jobStartTime take part in
    /// equality, so calenderInfo and lastRunTime can change on a stored key without moving it to
    /// another dictionary entry.
    /// </summary>
    internal class SubtaskMapKey
    {
        public int subtaskId;
        public string timezoneName;
        public int jobStartTime;
        public CalenderTaskInfo calenderInfo;
        /// <summary>
        /// Starts at DateTime.MinValue, so a key that has never been given a run time compares
        /// earlier than any real time.
        /// </summary>
        public DateTime lastRunTime = DateTime.MinValue;

        /// <summary>
        /// Comparer to pass to a Dictionary or HashSet of SubtaskMapKey. Without it, keys compare
        /// by reference, and two keys built from the same values would become separate entries.
        /// </summary>
        public class EqualityComparer : IEqualityComparer<SubtaskMapKey>
        {
            public bool Equals(SubtaskMapKey x, SubtaskMapKey y)
            {
                // Null and empty timezone names count as the same, which string.Compare alone
                // would not give: Compare(null, "") is not zero, because null sorts before every
                // string. Other names are compared with the current culture and case-sensitively.
                // Example: subtask 5 starting at 3600 with a null timezone equals subtask 5 at
                // 3600 with "", but not subtask 5 at 7200.
                if (x.subtaskId == y.subtaskId && x.jobStartTime == y.jobStartTime &&
                    ((string.IsNullOrEmpty(x.timezoneName) && string.IsNullOrEmpty(y.timezoneName)) ||
                     string.Compare(x.timezoneName, y.timezoneName) == 0))
                {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Hashes on subtaskId alone. This stays consistent with Equals, since equal keys
            /// always share a subtaskId. Keys for one subtask with different timezones or start
            /// times land in the same bucket, and Equals tells them apart.
            /// </summary>
            public int GetHashCode(SubtaskMapKey x)
            {
                if (x == null)
                {
                    // A null key gets the comparer instance's own object hash instead of throwing.
                    return GetHashCode();
                }
                return x.subtaskId.GetHashCode();
            }
        }
    }

    /// <summary>
    /// Pairs a subclient id with a client id. A positive subclientId identifies the key by
    /// subclient; otherwise the client id does. Both default to 0, which puts an untouched key in
    /// the client branch with client 0.
    /// </summary>
    internal class SubclientClient
    {
        internal int subclientId = 0;
        internal int clientId = 0;

        public class EqualityComparer : IEqualityComparer<SubclientClient>
        {
            public bool Equals(SubclientClient x, SubclientClient y)
            {
                // Client ids are compared only when neither side has a subclient, matching
                // GetHashCode, which hashes such keys by client.
                if ((x.subclientId > 0 && x.subclientId == y.subclientId) ||
                    (x.subclientId <= 0 && y.subclientId <= 0 && x.clientId == y.clientId))
                {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Builds a string whose prefix names the branch, so a subclient and a client with the
            /// same number hash differently. Subclient 5 hashes "Subclient:5", while subclient 0
            /// with client 5 hashes "Client:5". Keys that are equal under Equals give the same
            /// string: subclient 0 and subclient -1, both with client 7, give "Client:7".
            /// </summary>
            public int GetHashCode(SubclientClient x)
            {
                if (x == null)
                {
                    // A null key gets the comparer instance's own object hash instead of throwing.
                    return GetHashCode();
                }
                string str = null;

                if (x.subclientId > 0)
                {
                    str = "Subclient:" + Convert.ToString(x.subclientId);
                }
                else
                {
                    str = "Client:" + Convert.ToString(x.clientId);
                }

                return str.GetHashCode();
            }


        }
    }

    internal class RunTimeInfo
    {
        /// <summary>
        /// Schedule info per subclient or client. Lookups follow SubclientClient.EqualityComparer,
        /// so two separately built keys with the same positive subclientId reach the same entry
        /// whatever their client ids.
        /// </summary>
        public Dictionary<SubclientClient, TMMsgMsg.ScheduleInfo> scScheduleInfo;
        public RunTimeInfo()
        {
            scScheduleInfo = new Dictionary<SubclientClient, TMMsgMsg.ScheduleInfo>(new SubclientClient.EqualityComparer());
        }

    }

    /// <summary>
    /// Bit flags with one member, tested with AND against an association's flags.
    /// </summary>
    [Flags]
    internal enum AssocEntityConst : int
    {
        exclude               =  0x0001,
    }

    internal enum AssocFilterTypeConst : int
    {
        appGroup=1,
        appType=2
    }

    /// <summary>
    /// Backup option ids in the 100xxx band. BKP_NAS_OPTION has 100005, the same number as
    /// BitOptionTypeConst.BKP_NAS_OPTION, so either enum gives the same stored value.
    /// </summary>
    internal enum BackupOptionConst : int
    {
        BKP_APPID = 100001,
        BKP_BACKUP_LEVEL      =  100002,  
        BKP_NAS_OPTION        =  100005,
        BKP_PARENT_APPID      =  100006,
        BKP_PARENT_JOB        =  100007,
    }

    /// <summary>
    /// Option-type ids spread across bands: 100xxx for backup, 120xxx for restore and 130xxx for
    /// admin. ADM_OPTION has 130005, the same number as ExtendedOptionTypeConst.ADM_EXTENDED, so
    /// the two cannot be told apart by value alone.
    /// </summary>
    internal enum BitOptionTypeConst : int
    {
        BKP_OPTION             =  100003,
        BKP_NAS_OPTION         =  100005,
        RST_OPTION             =  120001,
        RST_SQL_OPTION         =  120003,
        RST_SYBASE_OPTION      =  120004,
        RST_ORACLE_OPTION      =  120005,
        RST_NAS_OPTION         =  120006,
        ADM_OPTION             =  130005,
        ADM_REPORT_OPTION      =  130006,
        RST_MACHINE_UID        =  120010,
        RST_MACHINE_UNAME      =  120011,
        RST_CAN_OVERWRITE      =  120013,
    }

    /// <summary>
    /// Each day owns one bit, so a set of days is an OR of them: Monday|Wednesday|Friday = 2+8+32 =
    /// 42, and a day belongs to the set when (mask &amp; day) != 0. Day, Weekday and Weekend_Day
    /// use bits above the seven single days, so they never overlap a day's bit. Without a [Flags]
    /// attribute, ToString on a combination returns its number.
    /// </summary>
    internal enum CV_Day : int
    {
        None=0,
        Sunday=1,
        Monday=2,
        Tuesday=4,
        Wednesday=8,
        Thursday=16,
        Friday=32,
        Saturday=64,
        Day=128,
        Weekday=256,
        Weekend_Day=512,
    }

    /// <summary>
    /// Each week position owns one bit, so First|Last = 1+16 = 17. Last is written in hex as 0x010,
    /// which is 16.
    /// </summary>
    internal enum CV_WeekOfMonth : int
    {
        None = 0,
        First = 1,
        Second = 2,
        Third = 4,
        Fourth = 8,
        Last = 0x010,
    }

    /// <summary>
    /// App type ids as integer constants, not in numeric order. The region holds the ids marked
    /// unused or legacy together with several others; the four constants after it lie outside the
    /// region.
    /// </summary>
    public class APPTYPECONSTANTS
    {
        #region Unused APPIDS
        public const int UNUSED_CV_APPTYPE_8         = 8 ;
        public const int LEGACY_CV_APPTYPE_14        = 14 ;
        public const int UNUSED_CV_APPTYPE_35 = 35;
        public const int UNUSED_CV_APPTYPE_45 = 45;
        public const int CV_APPTYPE_MSEXCHANGE_MAILBOX = 54;
        public const int CV_APPTYPE_MSEXCHANGE_MAILBOX_ARCHIVER = 56;
        public const int UNUSED_CV_APPTYPE_57 = 57;
        public const int CV_EXCHANGE_PF_ARCHIVER = 82;
        public const int CV_APPTYPE_MS_EXCHANGE_ARCHIVER = 67;
        public const int UNUSED_CV_APPTYPE_68 = 68;
        public const int CV_APPTYPE_NOTES_DOC_DATA_MIGRATOR = 90;
        public const int CV_APPTYPE_LOTUSNOTES_DOC = 52;
        public const int UNUSED_CV_APPTYPE_1 = 1;
        public const int UNUSED_CV_APPTYPE_11 = 11;
        /// <summary>
        /// Application type constant for Netware file server
        /// </summary>
        public const int CV_APPTYPE_NETWARE_FS = 12;
        /// <summary>
        /// Application type constant for HP UX 32 file system
        /// </summary>
        public const int CV_APPTYPE_HPUX32_FS = 17;
        public const int UNUSED_CV_APPTYPE_18 = 18;
        /// <summary>
        /// Application type constant for Solaris SPARC 64 bit UFS 32 bit application
        /// </summary>
        public const int CV_APPTYPE_SOLARIS32_FS = 19;
        public const int UNUSED_CV_APPTYPE_20 = 20;
        /// <summary>
        /// Application type constant AIX operating system file system
        /// </summary>
        public const int CV_APPTYPE_AIX_FS = 21;
        /// <summary>
        /// Application type constant for Linux-Netclient linux intel
        /// </summary>
        public const int CV_APPTYPE_LINUX_FS = 29;
        /// <summary>
        /// Application type constant for windows file server
        /// </summary>
        public const int CV_APPTYPE_WINDOWS_FILESYSTEM = 33;
        /// <summary>
        /// Application type constant for Windows File System-32 bit-XP Agent-64 bit
        /// </summary>
        public const int LEGACY_CV_APPTYPE_XP64_BIT = 34;
        /// <summary>
        /// Application type constant for Tru64 UNIX 64 bit file system
        /// </summary>
        public const int CV_APPTYPE_UNIX_TRU64_FS_64 = 36;
        public const int LEGACY_CV_APPTYPE_WIN2003_32BIT = 42;
        public const int LEGACY_CV_APPTYPE_WIN2003_64BIT = 43;
        public const int CV_APPTYPE_MS_FILE_ARCHIVER = 58;
        public const int CV_APPTYPE_APPLEMAC_FS = 63;
        public const int CV_APPTYPE_SGI_FS = 64;
        public const int LEGACY_CV_APPTYPE_FILE_SHARE_ARCHIVER = 73;
        public const int CV_APPTYPE_FREE_BSD = 74;
        /// <summary>
        /// Application type constant for file system NetClient - OES Server
        /// </summary>
        public const int CV_APPTYPE_LINUX_OES_FS = 86;
        public const int CV_APPTYPE_DPM_AGENT = 91;
        public const int CV_APPTYPE_MS_SHAREPOINTV2_DOC = 78;
        /// <summary>
        /// Application type constant for SPP data migrator
        /// </summary>
        public const int CV_APPTYPE_SPP_DATA_MIGRATOR = 89;
        public const int UNUSED_CV_APPTYPE_46 = 46;
        #endregion //Unused APPIDS

        public const int CV_ONLINE_DATA = 93;
        public const int CV_APPTYPE_UNIX_FS_DATA_MIGRATOR = 66;
        public const int CV_APPTYPE_NAS_FS = 13;

        public const int CV_APPTYPE_OCI_EXCH_MB_IDA = 105;
        public const int CV_APPTYPE_WBA_IDA = 107;
        public const int CV_APPTYPE_DOCUMENTUM_IDA = 128;
        public const int CV_APPTYPE_VIRTUAL_SERVER = 106;
    }

    public class SLACONSTANTS
    {
        /// <summary>
        /// Subtask flag bits: 65536 is bit 16 (0x10000), 4194304 is bit 22 (0x400000) and 33554432
        /// is bit 25 (0x2000000). Each is a single bit, so a subtask's flags can be tested with
        /// AND. Each ATT_TYPE number is paired with the ATT_NAME string next to it.
        /// </summary>
        public const int SUBTASK_FLAGS_DEFAULT_DAILYINCR = 65536;
        public const int ATT_TYPE_RPO = 283;
        public const string ATT_NAME_RPO = "RPO In Minutes";

        public const int ATT_TYPE_SCHEDULE_POLICY = 265;
        public const string ATT_NAME_SCHEDULE_POLICY = "Schedule policy";

        public const int ATT_TYPE_LOG_RPO = 285;
        public const string ATT_NAME_LOG_RPO = "Log RPO In Minutes";
        public const int ATT_TYPE_LOG_SCHEDULE_POLICY = 281;
        public const string ATT_NAME_LOG_SCHEDULE_POLICY = "Log schedule policy";
        public const string ATT_NAME_INDEX_COPY_SCHEDULE_POLICY = "Index copy schedule policy";
        public const int SUBTASK_FLAGS_DEFAULT_WEEKLYFULL = 4194304;

        public const int SUBTASK_FLAGS_PLAN_BACKUP_COPY = 33554432;

        public const string ATT_NAME__BACKUPCOPY_SCHEDULE_POLICY = "Backup copy schedule policy";

        public const string ATT_NAME__BACKUPCOPY_RPO = "Backup copy RPO In Minutes";

    }

    public class TaskRunTimeConstants
    {
        /// <summary>
        /// Pairs a run-time option number with its name string, so the option can be matched by id
        /// or by name.
        /// </summary>
        public const int TM_RUN_TASK_IS_FINAL_PROXY_SWEEP = 160004;
        public const string TM_RUN_TASK_IS_FINAL_PROXY_SWEEP_NAME = "TM_RUN_TASK_IS_FINAL_PROXY_SWEEP";
    }

    

    /// <summary>
    /// Common option ids from 140001 to 140028. The list jumps from COM_MEDIA_AGENT_ID (140013) to
    /// COM_TASK_TYPE (140016): 140014 is not named here, and 140015 is
    /// ExtendedOptionTypeConst.COM_EXTENDED.
    /// </summary>
    internal enum CommonOption : int
    {
        COM_SEQUENCE_NUMBER = 140001,
        COM_CLIENT_GROUP_ID = 140002,
        COM_CLIENT_ID = 140003,
        COM_APPTYPE_ID = 140004,
        COM_INSTANCE_ID = 140005,
        COM_BACKUPSET_ID = 140006,
        COM_SUBCLIENT_ID = 140007,
        COM_POLICY_ID = 140008,
        COM_COPY_ID = 140009,
        COM_SRM_REPORT_SET = 140010,
        COM_SRM_REPORT_TYPE = 140011,
        COM_TRACKING_POLICY_ID = 140012,
        COM_MEDIA_AGENT_ID = 140013,
        COM_TASK_TYPE = 140016,
        COM_SUB_TASK_TYPE = 140017,
        COM_OPERATION_TYPE = 140018,
        COM_USER_ID = 140019,
        COM_ALERT_ID = 140020,
        COM_OWNER_ID = 140021,
        COM_LOCALE_ID = 140022,
        COM_AGENTLESS_POLICY_ID = 140023,
        COM_AGENTLESS_POLICY_NAME = 140024,
        COM_TASK_ID = 140025,
        COM_TASK_NAME = 140026,
        COM_SUB_TASK_ID = 140027,
        COM_SUB_TASK_NAME = 140028
    }

    /// <summary>
    /// Error codes that run without gaps from NoError (0) to TaskInfoNotFound (34).
    /// </summary>
    internal enum ErrorConstant : int
    {
        NoError = 0,
        PatternIdNotFound = 1,
        PatternExcceededMaxOccurence = 2,
        InvalidPatternId = 3,
        ObjectNotInialized = 4,
        InvalidPatternType = 5,
        InvalidFreqInterval = 6,
        InvalidFreqRelInterval = 7,
        ScheduleExpired = 8,
        TaskDeleted = 9,
        TaskUninstalled = 10,
        TaskDirty = 11,
        InvalidTask = 12,
        InvalidTaskTypeForSchedule = 13,
        TaskInvalidTimezone = 14,
        RescheduleException = 15,
        InsertTaskException = 16,
        InsertTaskXMLInvalid = 17,
        InsertTaskXMLInvalidSubTask = 18,
        SubmitTaskFailed = 19,
        HolidayCheckFailed = 20,
        UserNoRights = 21,
        InvalidLicense = 22,
        TaskNotFound = 23,
        SaveAsScriptFailed = 24,
        previewFailed = 25,
        SaveAsScriptFileExists = 26,
        taskDisabled = 27,
        LicenseNotValid = 28,
        CreateRequestException = 29,
        SaveAsScriptInvalidPath = 30,
        DuplicateTaskName = 31,
        DuplicateSubTaskName = 32,
        MissingSubTaskId = 33,
        TaskInfoNotFound = 34
    }

    /// <summary>
    /// Exit codes run without gaps from 0 to 7, then jump to 10 and 16.
    /// </summary>
    internal enum ExitCodes : int
    {
        SUCCESSFULL = 0,
        GENERIC_ERROR = 1,
        DBERROR = 2,
        OBJECT_ALREADY_EXISTS = 3,
        OBJECT_NOT_FOUND = 4,
        ACCESS_DENIED = 5,
        UKNOWN_ERROR = 6,
        INVALID_INPUT = 7,
        _WARNING_ = 10,
        WARNING_ASK_USER = 16,
    }

    /// <summary>
    /// One extended option id per band: backup 100xxx, restore 120xxx, admin 130xxx and common
    /// 140xxx.
    /// </summary>
    internal enum ExtendedOptionTypeConst : int
    {
        BKP_EXTENDED = 100004,
        RST_EXTENDED = 120002,
        ADM_EXTENDED = 130005,
        COM_EXTENDED = 140015,
    }

    internal enum HolidayLevelConst : int
    {
        ANY = 0,
        COMMCELL = 1,
        CLIENTGROUP = 2,
        CLIENT = 3,
    }

    /// <summary>
    /// Type tags 0 to 15 for option values, with 0 for an unknown type.
    /// </summary>
    internal enum OptionTypeConst : int
    {
            TM_OPTION_TYPE_UNKNOWN     =  0, 
            TM_OPTION_TYPE_STRING      =  1,
            TM_OPTION_TYPE_BOOLEAN     =  2,
            TM_OPTION_TYPE_BYTE        =  3,
            TM_OPTION_TYPE_CHARACTER   =  4,
            TM_OPTION_TYPE_SHORT       =  5,
            TM_OPTION_TYPE_USHORT      =  6,
            TM_OPTION_TYPE_INTEGER     =  7,
            TM_OPTION_TYPE_UINTEGER    =  8,
            TM_OPTION_TYPE_LONG        =  9,
            TM_OPTION_TYPE_ULONG       =  10,
            TM_OPTION_TYPE_FLOAT       =  11,
            TM_OPTION_TYPE_DOUBLE      =  12,
            TM_OPTION_TYPE_COMPLEX     =  13,
            TM_OPTION_TYPE_64LONG      =  14,
            TM_OPTION_TYPE_UINT64      =  15,
    }

    /// <summary>
    /// Pattern state bits that can be combined; a pattern that is both disabled and deleted carries
    /// 0x0003.
    /// </summary>
    [Flags]
    internal enum PatternConst : int
    {
        disabled = 0x0001,
        deleted = 0x0002,
        scheduling = 0x0004
    }

    /// <summary>
    /// Values start at 1000, apart from the small numbers used by the other enums.
    /// </summary>
    internal enum PatternTimeZone : int
    {
        COMMSERVE = 1000,
        CLIENT = 1001
    }

    /// <summary>
    /// Report ids lie mostly in the 77xx range and are not in sorted order; the last three are in
    /// 80xx.
    /// </summary>
    internal enum ReportTypes : int
    {
        EVENT_REPORT = 7705,
        SCHEDULE_VIEW_REPORT = 7710,
        SCHEDULE_SUMMARY_REPORT = 7711,
        DAILY_BACKUP_REPORT = 7712,
        COMMCELL_GROWTH_REPORT = 7713,
        BACKUP_STATUS_TRACKING_REPORT = 7714,
        BACKUP_HISTORY_REPORT = 7715,
        QR_CREATION_REPORT = 7716,
        MIGRATION_REPORT = 7717,
        QR_RECOVERY_REPORT = 7718,
        DM_RECOVERY_REPORT = 7719,
        RESTORE_HISTORY_REPORT = 7720,
        CALENDAR_MIGRATION_REPORT = 7721,
        CONDENSED_MIGRATION_REPORT = 7722,
        CALENDAR_QR_REPORT = 7723,
        SPARE_MEDIA_GROUP_REPORT = 7725,
        MEDIA_MGT_HOUSEKEEPING_REPORT = 7730,
        STORAGE_ASSOCIATION_REPORT = 7731,
        EXCH_STUB_RECALL_REPORT = 7732,
        REPLICA_RECOVERY_REPORT = 7733,
        AGING_REPORT = 7735,
        EXDM_DATA_PRUNE_HISTORY_REPORT = 7736,
        DRIVE_AND_LIBRARY_DETAILS_REPORT = 7740,
        INCOMPLETE_AUX_COPY_REPORT = 7745,
        MEDIA_IN_MEDIA_GROUPS_REPORT = 7750,
        MEDIA_IN_STORAGE_POLICY_COPIES_REPORT = 7755,
        SCRATCH_POOL_REPORT = 7756,
        MEDIA_IN_LIBRARY_REPORT = 7760,
        MEDIA_EXPORT_REPORT = 7765,
        MEDIA_INFO_REPORT = 7766,
        MEDIA_SHELF_MANAGEMENT_REPORT = 7767,
        NAS_BACKUP_ARCHIVE_REPORT = 7770,
        AUX_COPY_HISTORY_REPORT = 7775,
        BACKUPS_ON_MEDIA_REPORT = 7780,
        FTP_DOWNLOAD_HISTORY_REPORT = 7782,
        PATCH_INSTALL_HISTORY_REPORT = 7783,
        ADMIN_HISTORY_REPORT = 7784,
        ARCH_PRUNE_HISTORY_REPORT = 7785,
        ARCH_CHECK_HISTORY_REPORT = 7786,
        CONTENT_INDEXING_HISTORY_REPORT = 7787,
        ONLINE_CONTENT_INDEXING_REPORT = 7788,
        SEARCH_RESTORE_HISTORY_REPORT = 7789,
        COMMSERVE_ER_HISTORY_REPORT = 7790,
        COMMCELL_READINESS_REPORT = 7791,
        FILE_REPLICATION_REPORT = 7792,
        JOB_HISTORY_REPORT = 7795,
        JOBS_IN_AGC_REPORT = 7796,
        LICENSE_REPORT = 7797,
        GUI_AUDIT_REPORT = 7798,
        USER_CAPABILITY_REPORT = 7799,
        JOBS_ON_MEDIA_REPORT = 7737,
        DATA_RETENTION_FORECAST_REPORT = 7738,
        DATA_AGING_TROUBLESHOOTING_REPORT = 7739,
        MEDIA_FOR_RECOVERY_REPORT = 7761,
        SRM_ADMIN_REPORT = 7743,
        COMMCELL_EXPORT_REPORT = 7751,
        COMMCELL_IMPORT_REPORT = 7752,
        RECONSTRUCT_DEDUPE_DATABASE_JOB_REPORT = 7794,
        MEDIA_REFRESHING_JOB_REPORT = 7762,
        INFORMATION_MGMT_JOB_REPORT = 7746,
        MAGNETIC_LIBRARY_MAINTANENCE_REPORT = 7742,
        SILO_RETRIEVE_REPORT = 7759,
        SILO_ARCHIVE_REPORT = 7758,
        SRMJOB_REPORT = 7744,
        SRM_AGENTLESS_JOB_REPORT = 7724,
        REPLICATION_REPORT = 8014,
        LOG_MONITORING = 8015,
        SPACE_RECLAMATION_JOB_SUMMARY_REPORT = 8019,
    }

    internal enum RestoreOptionConst : int
    {
        RST_REPLICATION_IDS =   120012,
        RST_REPLICATION_FAILBACK = 120015,
        RST_REPLICATION_FAILBACK_IDS = 120017,
        RST_CONTINUOUS_FREQ_INTERVAL = 120018
    }

    /// <summary>
    /// Run-time state bits; a run time that is both processed and firing carries 0x0003.
    /// </summary>
    [Flags]
    internal enum RunTimeConst : int
    {
        processed   = 0x0001,
        firing      = 0x0002,
    }

    /// <summary>
    /// Holds only constants. Consts are compile-time values read through the type name, so no
    /// instance of this struct is ever needed.
    /// </summary>
    public struct SchedulerConstants
    {
        public const int DefaultCommcellId = 2;
        public const int retryCount = 3;
        public const int SysDDBSchedulePolicy = 32;
    }

    internal enum StaticFlagType : int
    {
        RESTORE_FLAG              = 1,
        RESTORE_EXTENDED_OPTION   = 2,
        REPORT_FLAG               = 3,
        BACKUP_FLAG               = 4,
        BACKUP_EXTENDED_OPTION    = 5,
        ADMIN_EXTENDED_OPTION     = 7,
        RST_SQL_OPTION            = 8,
        RST_SYBASE_OPTION         = 9,
        RST_ORACLE_OPTION         = 10,
        RST_NAS_OPTION            = 11,
        BKP_NAS_OPTION            = 12,
    }

    internal enum SubTaskTypeConst : int
    {
        NONE = 0,
        ADMIN = 1,
        BACKUP = 2,
        RESTORE = 3,
        WORKFLOW = 4,
        COMPLIANCE_POLICY = 5,
    }

    public struct SyncConstants
    {
        public const int DefaultSyncThreshold = 100;
    }

    public struct SyncJobFlags
    {
        public const int SYNC_JOB_ONE_PASS_SUBCLIENT = 0x0001;
    }

    /// <summary>
    /// Task flag bits. 0x0001, 0x0002 and 0x0008 are not named here. TASK_FLAGS_PLAN_ASSOCIATED
    /// sits far above the rest at bit 29 (0x20000000), and members are not in bit order, since
    /// TASK_FLAGS_E_DISCOVERY (0x080000, bit 19) comes after it.
    /// </summary>
    [Flags]
    internal enum TaskFlagsConst : int
    {
        TASK_FLAGS_SYSTEM_SCHED     = 0x0004,
        TASK_FLAGS_DEFAULT          = 0x0010,
        TASK_FLAGS_DDB              = 0x0020,
        TASK_FLAGS_EDGE_DRIVE       = 0x0040,
        TASK_FLAGS_INDEX_BACKUP     = 0x0080,
        TASK_FLAGS_SPROV            = 0x0100,
        TASK_FLAGS_RVSET_MIGRATION  = 0x0200,
        TASK_FLAGS_AUX_AUTOCOPY     = 0x0400,
        TASK_FLAGS_DV2              = 0x0800,
        TASK_FLAGS_MSP_MORNING      = 0x1000,
        TASK_FLAGS_MSP_EVENING      = 0x2000,
        TASK_FLAGS_DEFAULT_PUSH_INSTALL = 0x004000,
        TASK_FLAGS_FAILOVER_BACKUP = 0x08000,
        TASK_FLAGS_PLAN_ASSOCIATED  = 0x20000000,
        TASK_FLAGS_E_DISCOVERY      = 0x080000,
    }

    /// <summary>
    /// Shares part of TaskFlagsConst's bit layout: defaultTask, isDDB and isEdgeDrive equal
    /// TASK_FLAGS_DEFAULT, TASK_FLAGS_DDB and TASK_FLAGS_EDGE_DRIVE (0x10, 0x20, 0x40), so those
    /// bits can be tested with either enum. Without [Flags], ToString on a combined value such as
    /// disabled|serial (5) gives "5".
    /// </summary>
    internal enum TaskFlagsEnum : int
    {
        disabled =     0x0001,
        savedReport =  0x0002,
        serial =       0x0004,
        useClientTimezone = 0x0008,
        defaultTask = 0x0010,
        isDDB = 0x0020,
        isEdgeDrive = 0x0040,
    }

    internal enum TaskOpTypeConst : int
    {
        NONE = 0,
        ENABLE = 1,
        DISABLE = 2,
        DELETE = 3,
        DECOUPLE = 4,
        RUN = 5,
        DELETE_ALERT = 6,
        CLONE = 7,
    }

    /// <summary>
    /// Operation types grouped in three bands: 0 to 5, 1001 to 1005, and 4001 to 4021.
    /// </summary>
    internal enum TaskOperationTypeConst : int
    {
        NONE = 0,
        ALL_BACKUP_JOBS = 1,
        BACKUP = 2,
        RECOVERY_POINT_CREATION = 3,
        CONSISTENTCY_POINT_CREATION = 4,
        SRM = 5,
        RESTORE = 1001,
        POWER_RESTORE = 1002,
        BROWSE = 1003,
        SEARCH = 1004,
        RESTORE_BY_JOB = 1005,
        PRUNE = 4001,
        DRBACKUP = 4002,
        AUX_COPY = 4003,
        REPORT = 4004,
        MEDIA_INVENTORY = 4005,
        SCHED_EXPORT = 4006,
        ARCHIVE_CHECK = 4007,
        MEDIA_PREDICTION = 4008,
        TAPE_ERASE = 4009,
        VT = 4010,
        SELECTIVE_DELETE = 4011,
        WORKFLOW = 4012,
        DRIVE_VALIDATION = 4013,
        DRIVE_CLEANING = 4014,
        STAMP_MEDIA = 4015,
        BROWSE_DELETE = 4016,
        CATALOGUE_MEDIA = 4017,
        DATA_AGING = 4018,
        DOWNLOAD_UPDATES = 4019,
        INSTALL_UPDATES = 4020,
        SRM_REPORT = 4021,
    }



    /// <summary>
    /// Task status bits that can be combined; a task that is deleted and dirty carries 0x0005.
    /// </summary>
    [Flags]
    internal enum TaskStatusConst : int
    {
        deleted =       0x0001,
        uninstalled =   0x0002,
        dirty =         0x0004,
    }

    internal enum VMOperationType : int
    {
        CREATE_VM = 0,
        RESTART_VM = 1,
        SHUTDOWN_VM = 2,
        SNAPSHOT_VM = 3,
        RESTORE_SNAP_VM = 4,
        DELETE_VM = 5,
        CLONE_VM = 6,
        PAUSE_VM = 7,
        ARCHIVE_VM = 8,
        RESTORE_VM = 9,
        POWERON_VM = 10,
        EDIT_VM = 11,
        VIEW_SNAPSHOTS = 12,
        GET_TASK_INFO = 13,
        VIRTUALIZE = 14,
        DELETE_SNAP_VM = 15,
        GET_VM_INFO = 16,
        RENEW_VM = 17,
        CUSTOMIZE_VM = 18
    }

    /// <summary>
    /// Only GUI is given a value; the rest count on from it, so CommandLine is 2 and
    /// app_commandline is 8.
    /// </summary>
    internal enum initFromConst : int
    {
        GUI = 1,
        CommandLine,
        system,
        script,
        schedule,
        automatic,
        alert,
        app_commandline
    }

    internal enum policyTypeConst : int
    {
        dataProtection = 1,
        auxCopy = 2,
        SRMReport = 3,
        SingleInstancing = 4,
        SRMJobs = 5
    }

    /// <summary>
    /// Starts at 150000, and each later member adds one, so SOURCE is 150001 and TIME_STAMPS is
    /// 150014. Inserting a member in the middle shifts every number after it.
    /// </summary>
    internal enum subTaskFileType : int
    {
        PRIMITIVE = 150000,
        SOURCE,
        DESTINATION,
        FILTER,
        USERNAME,
        PASSWORD,
        FCS,
        ORACLE_RAC_INST,
        SEARCH_PATH,
        ORACLE_INSTANCE_SCRIPT,
        POWER_SEARCH_PATH,
        JOBID,
        DATA_STREAMS,
        TABLE_SPACES,
        TIME_STAMPS
    }

}
