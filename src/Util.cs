using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using CV.WebServer.Handlers;
using CV.WebServer.Services;
using CVWebLibStandard;
using CvEntitiesMsg;
using Microsoft.EntityFrameworkCore;

namespace EvTaskMgrManaged
{
    /// <summary>
    /// Shared helpers of the task manager: time and day arithmetic on the Gregorian calendar,
    /// subtask option lookups and the option catalogue, the task read back from its rows, entity
    /// helpers, global parameters and exception logging. Times are plain DateTimes; the Unix form
    /// counts seconds from 1970-01-01 with no zone conversion, and a date that does not exist is
    /// returned as that zero time.
    /// </summary>
    public partial class Util : CVWebHandlerBase
    {
        public const int Day_Seconds = 86400;
        private static readonly DateTime unixZero = new DateTime(1970, 1, 1);

        public static void LogException(string function, int jobId, string message, Exception e)
        {
            Singleton.Logger.LogFunction(1, function, jobId, "Exception: {0} [{1}]", message, e);
        }

        public static string getFocus()
        {
            return AppConf.getFocus();
        }

        #region time helpers

        public static int GetUnixTime(DateTime time)
        {
            return (int)(time - unixZero).TotalSeconds;
        }

        public static DateTime GetDateTime(int unixTime)
        {
            return unixZero.AddSeconds(unixTime);
        }

        public static DateTime GetDayStart(DateTime time)
        {
            return time.Date;
        }

        /// <summary>The wall-clock time of one zone read in another.</summary>
        public static DateTime TaskConvertTime(DateTime time, TimeZoneInfo from, TimeZoneInfo to)
        {
            return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), from, to);
        }

        /// <summary>The month and the year of the given time.</summary>
        public void GetYearMonthOfDay(DateTime time, int calendarId, ref int month, ref int year)
        {
            month = time.Month;
            year = time.Year;
        }

        /// <summary>Day <paramref name="day"/> of the month, or the zero time when the month has no such day.</summary>
        public DateTime IncrementDay(int day, int year, int month, int calendarId)
        {
            year += (month - 1) / 12;
            month = (month - 1) % 12 + 1;
            if (year < 1 || year > 9999 || day < 1 || day > DateTime.DaysInMonth(year, month))
                return unixZero;
            return new DateTime(year, month, day);
        }

        public DateTime IncrementMonth(int months, DateTime time, int calendarId)
        {
            return time.Date.AddMonths(months);
        }

        public static bool IsMonthWithFewerDays(int day, int month, int year, int calendarId)
        {
            return DateTime.DaysInMonth(year, month) < day;
        }

        /// <summary>The last day of the month before the given one.</summary>
        public static DateTime GetlastDayOrPreviosMonth(int year, int month)
        {
            return new DateTime(year, 1, 1).AddMonths(month - 1).AddDays(-1);
        }

        public static DateTime GetlastDay(int year, int month)
        {
            return new DateTime(year, month, DateTime.DaysInMonth(year, month));
        }

        public static DateTime GetNthDayOfWeek(int year, int month, DayOfWeek day, int n)
        {
            return DaysOfMonth(year, month).Where(d => d.DayOfWeek == day).ElementAt(n - 1);
        }

        public static DateTime GetlastWeekOfday(int year, int month, DayOfWeek day)
        {
            return DaysOfMonth(year, month).Last(d => d.DayOfWeek == day);
        }

        public static DateTime GetNthWeekday(int year, int month, int n)
        {
            return DaysOfMonth(year, month).Where(d => !IsWeekend(d)).ElementAt(n - 1);
        }

        public static DateTime GetlastWeekday(int year, int month)
        {
            return DaysOfMonth(year, month).Last(d => !IsWeekend(d));
        }

        public static DateTime GetNthWeekendday(int year, int month, int n)
        {
            return DaysOfMonth(year, month).Where(IsWeekend).ElementAt(n - 1);
        }

        public static DateTime GetlastWeekend(int year, int month)
        {
            return DaysOfMonth(year, month).Last(IsWeekend);
        }

        private static bool IsWeekend(DateTime day)
        {
            return day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday;
        }

        private static IEnumerable<DateTime> DaysOfMonth(int year, int month)
        {
            return Enumerable.Range(1, DateTime.DaysInMonth(year, month)).Select(d => new DateTime(year, month, d));
        }

        #endregion

        /// <summary>1 when the user holds the permission on the entity, else 0.</summary>
        public long CheckPermissionAssocToEntity(int userId, int permissionId, CvEntitiesMsg.EntityType entityType, int entityId)
        {
            using (var security = new EvExternalCppSharp.EvSecurityNewManagedCppSharp(0))
            {
                return security.hasPermissionForUserOnEntity(permissionId, userId, (int)entityType, entityId) ? 1 : 0;
            }
        }

        #region option lookups

        public static string GetOptionString(ICollection<TmSubTaskOptions> options, long optionId)
        {
            return options?.FirstOrDefault(o => o.OptionId == optionId)?.Value;
        }

        public static int GetOptionValue(ICollection<TmSubTaskOptions> options, long optionId)
        {
            return int.TryParse(GetOptionString(options, optionId), out int value) ? value : 0;
        }

        public static long GetOptionLong(ICollection<TmSubTaskOptions> options, long optionId)
        {
            return long.TryParse(GetOptionString(options, optionId), out long value) ? value : 0;
        }

        /// <summary>True when the option is stored as "1" or "true" (any case), or as another non-zero number.</summary>
        public static bool GetOptionBool(ICollection<TmSubTaskOptions> options, long optionId)
        {
            string value = GetOptionString(options, optionId);
            if (string.IsNullOrEmpty(value))
                return false;
            if (long.TryParse(value, out long number))
                return number != 0;
            return value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Every row stored under the option id, in stored order; empty when there is none.</summary>
        public static List<TmSubTaskOptions> GetOptionStringList(ICollection<TmSubTaskOptions> options, long optionId)
        {
            if (options == null)
                return new List<TmSubTaskOptions>();
            return options.Where(o => o.OptionId == optionId).ToList();
        }

        /// <summary>
        /// A data analytics (data classification) subtask: its content indexing options run
        /// analytics on the associated subclients.
        /// </summary>
        public static bool isDataAnalyticsSubTask(ICollection<TmSubTaskOptions> options)
        {
            return GetOptionBool(options, OptionIdOfPath(SubclientBasedAnalyticsPath));
        }

        #endregion

        #region option catalogue

        // The option rows of a subtask are read from its option XML (TaskMgr.ReadNodeChilds). Each
        // node is addressed by its path, "options" for the root and then "<parent>[1]/<name>" for
        // elements and "<parent>[1]/@<name>" for attributes. The id of an option is the 32-bit
        // string hash of its path (h = 31 * h + c over the characters), taken as a positive number:
        // the ids the code itself reads follow this rule, for example 458405394 for
        // options[1]/backupOpts[1]/@backupLevel, 502381390 for the media passphrase, 237388043 for
        // the browse time range's toTime and 1709915698 (0x65EB3E32) for commonOpts/@subscriptionInfo.
        //
        // The catalogue below is the data: the containers (list type -1: their known attributes
        // become rows and their child elements are walked), and the attributes the code reads by
        // id with their value type (OptionTypeConst). An attribute that is not catalogued is not an
        // option (id -1) and is skipped; an element that is neither a container nor a list is
        // stored whole, under the id of its path. No list element is catalogued: ReadNodeChilds
        // reads list values from a "val" attribute, which the option XML does not carry.

        private const string SubclientBasedAnalyticsPath = "options[1]/adminOpts[1]/contentIndexingOption[1]/@subClientBasedAnalytics";

        private class OptionEntry
        {
            public string Path;
            public int ListType;
            public int ValueType;
            public Type EnumType;

            public OptionEntry(string path, int listType, OptionTypeConst valueType, Type enumType = null)
            {
                Path = path;
                ListType = listType;
                ValueType = (int)valueType;
                EnumType = enumType;
            }
        }

        private const int Container = -1;

        private static readonly OptionEntry[] optionCatalogue =
        {
            new OptionEntry("options", Container, OptionTypeConst.TM_OPTION_TYPE_UNKNOWN),
            new OptionEntry("options[1]/backupOpts", Container, OptionTypeConst.TM_OPTION_TYPE_UNKNOWN),
            new OptionEntry("options[1]/backupOpts[1]/@backupLevel", 0, OptionTypeConst.TM_OPTION_TYPE_INTEGER, typeof(TMMsgMsg.BackupLevel)),
            new OptionEntry("options[1]/restoreOptions", Container, OptionTypeConst.TM_OPTION_TYPE_UNKNOWN),
            new OptionEntry("options[1]/restoreOptions[1]/browseOption", Container, OptionTypeConst.TM_OPTION_TYPE_UNKNOWN),
            new OptionEntry("options[1]/restoreOptions[1]/browseOption[1]/mediaOption", Container, OptionTypeConst.TM_OPTION_TYPE_UNKNOWN),
            new OptionEntry("options[1]/restoreOptions[1]/browseOption[1]/mediaOption[1]/@passPhrase", 0, OptionTypeConst.TM_OPTION_TYPE_STRING),
            new OptionEntry("options[1]/restoreOptions[1]/browseOption[1]/timeRange", Container, OptionTypeConst.TM_OPTION_TYPE_UNKNOWN),
            new OptionEntry("options[1]/restoreOptions[1]/browseOption[1]/timeRange[1]/@toTime", 0, OptionTypeConst.TM_OPTION_TYPE_INTEGER),
            new OptionEntry("options[1]/restoreOptions[1]/commonOptions", Container, OptionTypeConst.TM_OPTION_TYPE_UNKNOWN),
            new OptionEntry("options[1]/restoreOptions[1]/commonOptions[1]/@indexFreeRestore", 0, OptionTypeConst.TM_OPTION_TYPE_BOOLEAN),
            new OptionEntry("options[1]/restoreOptions[1]/oracleOpt", Container, OptionTypeConst.TM_OPTION_TYPE_UNKNOWN),
            new OptionEntry("options[1]/restoreOptions[1]/oracleOpt[1]/@renamePathForAllTablespaces", 0, OptionTypeConst.TM_OPTION_TYPE_STRING),
            new OptionEntry("options[1]/adminOpts", Container, OptionTypeConst.TM_OPTION_TYPE_UNKNOWN),
            new OptionEntry("options[1]/adminOpts[1]/contentIndexingOption", Container, OptionTypeConst.TM_OPTION_TYPE_UNKNOWN),
            new OptionEntry(SubclientBasedAnalyticsPath, 0, OptionTypeConst.TM_OPTION_TYPE_BOOLEAN),
            new OptionEntry("options[1]/commonOpts", Container, OptionTypeConst.TM_OPTION_TYPE_UNKNOWN),
            new OptionEntry("options[1]/commonOpts[1]/@subscriptionInfo", 0, OptionTypeConst.TM_OPTION_TYPE_STRING),
        };

        private static readonly Dictionary<string, OptionEntry> optionsByPath = optionCatalogue.ToDictionary(o => o.Path);

        private static readonly Dictionary<long, OptionEntry> optionsById = optionCatalogue
            .Where(o => o.ListType >= 0).ToDictionary(o => OptionIdOfPath(o.Path));

        /// <summary>The option id of a path: its 32-bit string hash as a positive number.</summary>
        private static long OptionIdOfPath(string path)
        {
            int hash = 0;
            foreach (char c in path)
            {
                hash = unchecked(31 * hash + c);
            }
            return Math.Abs((long)hash);
        }

        private static bool IsAttributePath(string path)
        {
            return path.Contains("/@");
        }

        private static OptionEntry FindOption(string path)
        {
            return path != null && optionsByPath.TryGetValue(path, out OptionEntry entry) ? entry : null;
        }

        /// <summary>Negative for a container, a subTaskFileType for a list, 0 for anything else.</summary>
        public int GetListType(string path)
        {
            return FindOption(path)?.ListType ?? 0;
        }

        /// <summary>
        /// The id of the option at the path; -1 for an attribute that is not a known option. An
        /// element always has the id of its path, so an element stored whole can be found again.
        /// </summary>
        public long GetOptionid(string path)
        {
            if (string.IsNullOrEmpty(path) || (IsAttributePath(path) && FindOption(path) == null))
                return -1;
            return OptionIdOfPath(path);
        }

        /// <summary>The value type (OptionTypeConst) of the option at the path; 0 when unknown.</summary>
        public int GetTypeOfOption(string path)
        {
            return FindOption(path)?.ValueType ?? (int)OptionTypeConst.TM_OPTION_TYPE_UNKNOWN;
        }

        /// <summary>The value type (OptionTypeConst) of the option id; 0 when unknown.</summary>
        public int GetTypeOfOption(long optionId)
        {
            return optionsById.TryGetValue(optionId, out OptionEntry entry) ? entry.ValueType : (int)OptionTypeConst.TM_OPTION_TYPE_UNKNOWN;
        }

        /// <summary>The list type of the option id when it is a list option (several rows), else -1.</summary>
        public int IsOptionListOption(long optionId)
        {
            return optionsById.TryGetValue(optionId, out OptionEntry entry) && entry.ListType > 0 ? entry.ListType : -1;
        }

        /// <summary>
        /// Turns the attribute's XML text into the stored form of its option type: booleans become
        /// "1" or "0", a named value of an integer option becomes its number (when the catalogue
        /// knows the enum), and strings have their escaped invalid XML characters decoded.
        /// </summary>
        public static void DecodeXMLString(XAttribute attribute, string path, int optionType)
        {
            if (attribute == null)
                return;
            string value = attribute.Value;
            switch ((OptionTypeConst)optionType)
            {
                case OptionTypeConst.TM_OPTION_TYPE_BOOLEAN:
                    if (value.Equals("true", StringComparison.OrdinalIgnoreCase))
                        attribute.Value = "1";
                    else if (value.Equals("false", StringComparison.OrdinalIgnoreCase))
                        attribute.Value = "0";
                    break;
                case OptionTypeConst.TM_OPTION_TYPE_BYTE:
                case OptionTypeConst.TM_OPTION_TYPE_SHORT:
                case OptionTypeConst.TM_OPTION_TYPE_USHORT:
                case OptionTypeConst.TM_OPTION_TYPE_INTEGER:
                case OptionTypeConst.TM_OPTION_TYPE_UINTEGER:
                case OptionTypeConst.TM_OPTION_TYPE_LONG:
                case OptionTypeConst.TM_OPTION_TYPE_ULONG:
                case OptionTypeConst.TM_OPTION_TYPE_64LONG:
                case OptionTypeConst.TM_OPTION_TYPE_UINT64:
                    Type enumType = FindOption(path)?.EnumType;
                    if (!long.TryParse(value, out _) && enumType != null && Enum.TryParse(enumType, value, true, out object named))
                        attribute.Value = Convert.ToInt64(named).ToString();
                    break;
                case OptionTypeConst.TM_OPTION_TYPE_STRING:
                    attribute.Value = DecodeInvalidXMLChar(value);
                    break;
            }
        }

        /// <summary>
        /// Decodes the characters XML cannot hold, which are written escaped as _xHHHH_ (the .NET
        /// XmlConvert form); other text is returned as it is.
        /// </summary>
        public static string DecodeInvalidXMLChar(string value)
        {
            return string.IsNullOrEmpty(value) ? value : XmlConvert.DecodeName(value);
        }

        #endregion

        #region bit and extended options

        /// <summary>The stored option row that holds each kind of restore bits.</summary>
        private static long StoredBitsOptionId(TMMsgMsg.IntelliSnap kind)
        {
            switch (kind)
            {
                case TMMsgMsg.IntelliSnap.IS_OPT_RESTORE: return (long)BitOptionTypeConst.RST_OPTION;
                case TMMsgMsg.IntelliSnap.IS_SQL_RST_OPT: return (long)BitOptionTypeConst.RST_SQL_OPTION;
                case TMMsgMsg.IntelliSnap.IS_ORA_RST_OPT: return (long)BitOptionTypeConst.RST_ORACLE_OPTION;
                case TMMsgMsg.IntelliSnap.IS_NAS_OPT: return (long)BitOptionTypeConst.RST_NAS_OPTION;
                case TMMsgMsg.IntelliSnap.IS_RESTORE_OPT: return (long)ExtendedOptionTypeConst.RST_EXTENDED;
                default: return -1;
            }
        }

        /// <summary>
        /// The value stored for the kind of restore bits in the database: the option row of the
        /// subtask (or, with no subtask id, of the task's subtasks), or null when none is stored.
        /// </summary>
        private string GetStoredBits(int taskId, int? subTaskId, TMMsgMsg.IntelliSnap kind, CommServDBORMContext db)
        {
            long optionId = StoredBitsOptionId(kind);
            return WithDb(db, context =>
            {
                var rows = context.TmSubTaskOptions.AsNoTracking().Where(o => o.OptionId == optionId);
                if (subTaskId.HasValue)
                    rows = rows.Where(o => o.SubTaskId == subTaskId.Value);
                else
                    rows = rows.Where(o => context.TmSubTask.Any(s => s.SubTaskId == o.SubTaskId && s.TaskId == taskId));
                return rows.Select(o => o.Value).FirstOrDefault();
            });
        }

        /// <summary>The restore bits of the kind already stored for the subtask; 0 when none are.</summary>
        public int GetBitWiseOption(int taskId, int? subTaskId, TMMsgMsg.IntelliSnap kind, CommServDBORMContext db)
        {
            return long.TryParse(GetStoredBits(taskId, subTaskId, kind, db), out long bits) ? unchecked((int)bits) : 0;
        }

        /// <summary>The extended restore option string already stored for the subtask; "" when none is.</summary>
        public string GetExtendedOptionString(int taskId, int? subTaskId, TMMsgMsg.IntelliSnap kind, CommServDBORMContext db)
        {
            return GetStoredBits(taskId, subTaskId, kind, db) ?? "";
        }

        /// <summary>The number of bits an extended option string can hold.</summary>
        private const int ExtendedOptionBits = 1024;

        /// <summary>
        /// Sets one bit in an extended option string, which holds one '0' or '1' per bit with bit 0
        /// first and grows as needed. A negative bit, or one past the string's 1024 bits, leaves the
        /// string as it is.
        /// </summary>
        public static string SetExtendedOption(string extendedOptions, long bit)
        {
            extendedOptions = extendedOptions ?? "";
            if (bit < 0 || bit >= ExtendedOptionBits)
                return extendedOptions;
            char[] bits = extendedOptions.PadRight((int)bit + 1, '0').ToCharArray();
            bits[bit] = '1';
            return new string(bits);
        }

        #endregion

        #region task read back from its rows

        public TMMsgMsg.TaskInfo GetTaskInfo(int taskId, int userId, int localeId)
        {
            return GetTaskInfo(taskId, userId, localeId, null);
        }

        /// <summary>
        /// Rebuilds the task as a create request carries it, from its rows in the given context (or
        /// a new one): the task, its associations, workflows and application filters, and each
        /// subtask that is not deleted, in subtask order, with its options and pattern. Null when
        /// there is no such task. The user and locale do not narrow what is read.
        /// </summary>
        public TMMsgMsg.TaskInfo GetTaskInfo(int taskId, int userId, int localeId, CommServDBORMContext db)
        {
            return WithDb(db, context =>
            {
                TmTask task = context.TmTask.AsNoTracking()
                    .Include(t => t.TmAssocEntities)
                    .Include(t => t.TmAssocFilter)
                    .Include(t => t.TmAssocWorkFlowEntity)
                    .FirstOrDefault(t => t.TaskId == taskId);
                if (task == null)
                {
                    Singleton.Logger.LogFunction(2, "Util.GetTaskInfo", 0, "TaskId [{0}] was not found", taskId);
                    return null;
                }

                List<TmSubTask> subTasks = context.TmSubTask.AsNoTracking()
                    .Include(s => s.TmSubTaskXmloptions)
                    .Include(s => s.TmPatternAssocs).ThenInclude(pa => pa.Pattern).ThenInclude(p => p.TmRepeatPattern)
                    .Where(s => s.TaskId == taskId && s.Deleted == 0)
                    .OrderBy(s => s.SubTaskOrder).ThenBy(s => s.SubTaskId)
                    .ToList();

                var taskInfo = new TMMsgMsg.TaskInfo
                {
                    task = ToTaskMessage(task, context),
                    associations = task.TmAssocEntities.Select(ToGenericEntity).ToList(),
                    subTasks = subTasks.Select(s => ToSubTaskInfo(task, s, context)).ToList(),
                };

                if (task.TmAssocWorkFlowEntity.Count > 0)
                {
                    taskInfo.workflows = task.TmAssocWorkFlowEntity.Select(ToWorkflowAssociation).ToList();
                }

                if (task.TmAssocFilter.Count > 0)
                {
                    var appGroups = task.TmAssocFilter.Where(f => f.FilterType == (int)AssocFilterTypeConst.appGroup)
                        .Select(f => new TMMsgMsg.IDAGroupEntity { appGroupId = f.FilterValue }).ToList();
                    var appTypes = task.TmAssocFilter.Where(f => f.FilterType == (int)AssocFilterTypeConst.appType)
                        .Select(f => new TMMsgMsg.AgentTypeEntity { appTypeId = f.FilterValue }).ToList();
                    taskInfo.appGroup = new TMMsgMsg.AppGroupSelection
                    {
                        appGroups = appGroups.Count > 0 ? appGroups : null,
                        appTypes = appTypes.Count > 0 ? appTypes : null,
                    };
                }

                return taskInfo;
            });
        }

        /// <summary>The inverse of TaskMgr.InsertTask.</summary>
        private static TMMsgMsg.Task ToTaskMessage(TmTask task, CommServDBORMContext db)
        {
            bool isEdgeDrive = (task.Flags & TMMsgMsg.TaskFlags.TM_TASK_FLAG_IS_EDGEDRIVE_MASK) == TMMsgMsg.TaskFlags.TM_TASK_FLAG_IS_EDGEDRIVE_MASK;
            var message = new TMMsgMsg.Task
            {
                taskId = (uint)task.TaskId,
                taskName = task.TaskName,
                task = new TaskEntity { taskId = task.TaskId, taskName = task.TaskName },
                description = task.Description,
                isdescriptionSet = task.Description != null,
                taskType = (TMMsgMsg.TaskType)task.TaskType,
                policyType = (TMMsgMsg.PolicyType)task.PolicyType,
                initiatedFrom = (TMMsgMsg.InitFromType)task.InitiatedFrom,
                isinitiatedFromSet = true,
                ownerId = (uint)task.OwnerId,
                runUserId = task.RunUserId,
                sequenceNumber = long.TryParse(task.SequenceNumber, out long sequence) ? sequence : 0,
                GUID = task.Guid,
                originalCC = new TMMsgMsg.CommCellEntity { commCellId = task.OrigCcid },
                alert = task.AlertId != 0 ? new TMMsgMsg.AlertEntity { alertId = task.AlertId } : null,
                taskFlags = new TMMsgMsg.TaskFlags
                {
                    disabled = task.Disabled.ToString(),
                    isdisabledSet = true,
                    hidden = task.Hidden.ToString(),
                    serial = task.Serial.ToString(),
                    isserialSet = true,
                    uninstalled = task.Uninstalled.ToString(),
                    isuninstalledSet = true,
                    isEZOperation = task.IsEzoperation != 0,
                    isisEZOperationSet = true,
                    isEdgeDrive = isEdgeDrive,
                    isEdiscovery = !isEdgeDrive && (task.Flags & TMMsgMsg.TaskFlags.TM_TASK_FLAG_IS_EDISCOVERY_MASK) == TMMsgMsg.TaskFlags.TM_TASK_FLAG_IS_EDISCOVERY_MASK,
                },
            };

            // A task created to run as another user names that user in createAs.
            if (task.RunUserId != 0 && task.RunUserId != task.OwnerId)
            {
                message.createAs = db.Umusers.AsNoTracking().Where(u => u.Id == task.RunUserId).Select(u => u.Login).FirstOrDefault();
            }
            return message;
        }

        /// <summary>The inverse of TaskMgr.InsertSubTask.</summary>
        private static TMMsgMsg.SubTaskInfo ToSubTaskInfo(TmTask task, TmSubTask subTask, CommServDBORMContext db)
        {
            var info = new TMMsgMsg.SubTaskInfo
            {
                subTask = new TMMsgMsg.SubTask
                {
                    subTaskId = subTask.SubTaskId,
                    subTaskName = subTask.SubTaskName,
                    subTask = new SubtaskEntity
                    {
                        _type_ = EntityType.SUBTASK,
                        subtaskId = subTask.SubTaskId,
                        subtaskName = subTask.SubTaskName,
                        taskId = task.TaskId,
                        taskName = task.TaskName,
                    },
                    operationType = (TMMsgMsg.TaskOperationType)subTask.OperationType,
                    subTaskType = (TMMsgMsg.SubTaskType)subTask.SubTaskType,
                    subTaskOrder = subTask.SubTaskOrder,
                    flags = subTask.Flags,
                    subOperations = subTask.SubOperationType,
                },
            };

            string optionsXml = subTask.TmSubTaskXmloptions?.XmlValue;
            if (!string.IsNullOrEmpty(optionsXml))
            {
                info.options = new TMMsgMsg.JobOption();
                XmlManagedMsg.XMLDecoder.ReadXml(optionsXml, info.options);
                info.isoptionsSet = true;
            }

            TmPattern pattern = subTask.TmPatternAssocs.Where(pa => pa.Deleted == 0).Select(pa => pa.Pattern).FirstOrDefault(p => p != null);
            if (pattern != null)
            {
                info.pattern = ToPatternMessage(pattern, db);
                info.ispatternSet = true;
            }
            return info;
        }

        /// <summary>The inverse of the pattern part of TaskMgr.InsertSubTask.</summary>
        private static TMMsgMsg.Pattern ToPatternMessage(TmPattern pattern, CommServDBORMContext db)
        {
            return new TMMsgMsg.Pattern
            {
                patternId = pattern.PatternId,
                name = pattern.Name,
                description = pattern.Description,
                flags = pattern.Flags,
                created = pattern.Created,
                freq_type = (TMMsgMsg.FreqType)pattern.FreqType,
                freq_interval = pattern.FreqInterval,
                freq_relative_interval = pattern.FreqRelativeInterval,
                freq_recurrence_factor = pattern.FreqRecurrenceFactor,
                freq_subday_interval = (int)pattern.FreqSubdayInterval,
                freq_restart_interval = pattern.FreqRestartInterval,
                active_start_date = pattern.LocalStartDate,
                active_end_date = pattern.LocalEndDate,
                active_start_time = pattern.ActiveStartTime,
                active_end_time = pattern.ActiveEndTime,
                active_end_occurence = pattern.ActiveEndOccurence,
                skipOccurence = pattern.SkipOccurence,
                skipDayNumber = pattern.SkipDayNumber,
                calendar = new TMMsgMsg.CalendarEntity { calendarId = pattern.CalendarId },
                tzId = pattern.TzId,
                timeZone = new TMMsgMsg.TimeZoneEntity
                {
                    TimeZoneID = (uint)pattern.TzId,
                    TimeZoneName = db.SchedTimeZone.AsNoTracking().Where(z => z.TimeZoneId == pattern.TzId).Select(z => z.TimeZoneName).FirstOrDefault(),
                },
                repeatPattern = pattern.TmRepeatPattern.Count == 0 ? null : pattern.TmRepeatPattern.Select(r => new TMMsgMsg.RepeatPattern
                {
                    exception = r.Exception != 0,
                    occurrence = r.OnOccurence,
                    onDay = r.OnDay,
                    onDayNumber = r.OnDayNumber,
                    repeatOn = r.RepeatOn,
                }).ToList(),
            };
        }

        /// <summary>
        /// The inverse of TaskMgr.InsertEntity: the stored ids, the exclude flag, and the entity id
        /// of a data source (type 132) or plan (type 158) association.
        /// </summary>
        private static GenericEntity ToGenericEntity(TmAssocEntity assoc)
        {
            var entity = new GenericEntity
            {
                _type_ = (EntityType)assoc.AssocType,
                applicationId = assoc.ApptypeId,
                backupsetId = assoc.BackupsetId,
                clientGroupId = assoc.ClientGroupId,
                clientId = assoc.ClientId,
                copyId = assoc.CopyId,
                instanceId = assoc.InstanceId,
                storagePolicyId = assoc.PolicyId,
                srmReportSet = assoc.SrmReportSet,
                srmTemplateId = assoc.SrmReportType,
                subclientId = assoc.SubclientId,
                trackingPolicyId = assoc.TrackingPolicyId,
                mediaAgentId = assoc.MediaAgentId,
                agentlessPolicyId = assoc.AgentlessPolicyId,
                workflowId = assoc.WorkflowId,
                sidbStoreId = assoc.SidbStoreId,
                libraryId = assoc.LibraryId,
                policyId = (ulong)assoc.LogMonitoringPolicyId,
                entityId = assoc.entityId,
            };
            if (assoc.AssocType == 132)
                entity.seaDataSourceId = assoc.entityId;
            else if (assoc.AssocType == 158)
                entity.planId = assoc.entityId;
            if (assoc.Exclude > 0)
                entity.flags = new TMMsgMsg.EntityFlags { exclude = true };
            return entity;
        }

        /// <summary>The inverse of TaskMgr.InsertWorkflowEntity.</summary>
        private static TMMsgMsg.workflowAssociation ToWorkflowAssociation(TmAssocWorkFlowEntity assoc)
        {
            var workflow = new GenericEntity { _type_ = (EntityType)assoc.AssocType, workflowId = assoc.WorkflowId };
            if (assoc.Exclude > 0)
                workflow.flags = new TMMsgMsg.EntityFlags { exclude = true };
            return new TMMsgMsg.workflowAssociation
            {
                workflow = workflow,
                workflowTitle = assoc.EntityTitle,
                workflowJobOptions = assoc.WorkflowOption,
                clientEntity = assoc.ClientId > 0 ? new TMMsgMsg.ClientEntity { clientId = assoc.ClientId } : null,
            };
        }

        /// <summary>
        /// Puts the request's subtasks in their subtask order (stable, so subtasks with the same
        /// order keep their places), which is the order their options are stored and run in.
        /// </summary>
        public void ModifySubtaskXMLOptions(ref List<TMMsgMsg.SubTaskInfo> subTasks, TMMsgMsg.TaskInfo taskInfo, int userId, int localeId)
        {
            if (subTasks == null || subTasks.Count < 2)
                return;
            subTasks = subTasks.OrderBy(s => s?.subTask?.subTaskOrder ?? 0).ToList();
            Singleton.Logger.LogFunction(5, "Util.ModifySubtaskXMLOptions", 0, "Ordered [{0}] subtasks by subtask order for user [{1}]", subTasks.Count, userId);
        }

        /// <summary>
        /// An English description of a repeat pattern, for example "Skip on the First, Last Monday
        /// of the month" or "Run on day 1, 15 of the month". Other locales read the same text.
        /// </summary>
        public static string GetDescriptionForRepeatPattern(TMMsgMsg.RepeatPattern repeat, int localeId)
        {
            if (repeat == null)
                return "";

            var weeks = new[] { CV_WeekOfMonth.First, CV_WeekOfMonth.Second, CV_WeekOfMonth.Third, CV_WeekOfMonth.Fourth, CV_WeekOfMonth.Last }
                .Where(w => (repeat.occurrence & (int)w) != 0).Select(w => w.ToString()).ToList();
            var days = new[] { CV_Day.Sunday, CV_Day.Monday, CV_Day.Tuesday, CV_Day.Wednesday, CV_Day.Thursday, CV_Day.Friday, CV_Day.Saturday, CV_Day.Day, CV_Day.Weekday, CV_Day.Weekend_Day }
                .Where(d => (repeat.onDay & (int)d) != 0).Select(d => d.ToString().Replace('_', ' ')).ToList();
            var dayNumbers = repeat.onDayNumber > 0
                ? Enumerable.Range(1, 31).Where(n => (repeat.onDayNumber & (1L << (n - 1))) != 0).Select(n => n.ToString()).ToList()
                : new List<string>();

            var parts = new List<string>();
            if (weeks.Count > 0 && days.Count > 0)
                parts.Add("the " + string.Join(", ", weeks) + " " + string.Join(", ", days));
            if (dayNumbers.Count > 0)
                parts.Add("day " + string.Join(", ", dayNumbers));
            if (parts.Count == 0)
                return "";
            return (repeat.exception ? "Skip on " : "Run on ") + string.Join(" and ", parts) + " of the month";
        }

        #endregion

        #region entities

        /// <summary>0 when the entity can be stored; 587204223 (invalid entity) when one of its ids is negative.</summary>
        public static int isValidEntity(GenericEntity entity)
        {
            if (entity == null)
                return 587204223;
            int[] ids =
            {
                entity.clientGroupId, entity.clientId, entity.applicationId, entity.instanceId, entity.backupsetId,
                entity.subclientId, entity.storagePolicyId, entity.copyId, entity.srmReportSet, entity.srmTemplateId,
                entity.trackingPolicyId, entity.mediaAgentId, entity.agentlessPolicyId, entity.sidbStoreId,
                entity.libraryId, entity.seaDataSourceId, entity.entityId, entity.planId,
            };
            if (ids.Any(id => id < 0) || entity.workflowId < 0)
            {
                Singleton.Logger.LogFunction(1, "Util.isValidEntity", 0, "Entity with a negative id: clientGroupId [{0}] clientId [{1}] appId [{2}] instanceId [{3}] backupsetId [{4}] subclientId [{5}]",
                    entity.clientGroupId, entity.clientId, entity.applicationId, entity.instanceId, entity.backupsetId, entity.subclientId);
                return 587204223;
            }
            return 0;
        }

        /// <summary>The association rows of the entities, mapped as TaskMgr.InsertEntity maps them.</summary>
        public static IEnumerable<TmAssocEntity> ConvertGenericEntityListToAssocEntityList(List<GenericEntity> entities)
        {
            var assocs = new List<TmAssocEntity>();
            if (entities == null)
                return assocs;
            foreach (GenericEntity item in entities)
            {
                var assoc = new TmAssocEntity
                {
                    ApptypeId = item.applicationId,
                    AssocType = (int)item._type_,
                    BackupsetId = item.backupsetId,
                    ClientGroupId = item.clientGroupId,
                    ClientId = item.clientId,
                    CopyId = item.copyId,
                    Created = GetUnixTime(DateTime.Now),
                    Flags = item.flags == null ? 0 : item.flags.getEntityFlagsasInt(),
                    InstanceId = item.instanceId,
                    PolicyId = item.storagePolicyId,
                    SrmReportSet = item.srmReportSet,
                    SrmReportType = item.srmTemplateId,
                    SubclientId = item.subclientId,
                    Exclude = (item.flags != null && item.flags.exclude) ? 1 : 0,
                    TrackingPolicyId = item.trackingPolicyId,
                    MediaAgentId = item.mediaAgentId,
                    AgentlessPolicyId = item.agentlessPolicyId,
                    WorkflowId = (int)item.workflowId,
                    SidbStoreId = item.sidbStoreId,
                    LibraryId = item.libraryId,
                    LogMonitoringPolicyId = (long)item.policyId,
                };
                switch (assoc.AssocType)
                {
                    case 132:
                        assoc.entityId = item.seaDataSourceId;
                        break;
                    case 158:
                        assoc.entityId = item.entityId;
                        break;
                }
                assocs.Add(assoc);
            }
            return assocs;
        }

        /// <summary>
        /// True when the entity lies within the filter: every id the filter sets (above zero) is
        /// the same in the entity. A filter for client 7 matches every entity on client 7.
        /// </summary>
        public static bool DoesGenericEntityMatch(GenericEntity entity, GenericEntity filter)
        {
            if (entity == null || filter == null)
                return false;
            return Same(filter.clientGroupId, entity.clientGroupId)
                && Same(filter.clientId, entity.clientId)
                && Same(filter.applicationId, entity.applicationId)
                && Same(filter.instanceId, entity.instanceId)
                && Same(filter.backupsetId, entity.backupsetId)
                && Same(filter.subclientId, entity.subclientId)
                && Same(filter.storagePolicyId, entity.storagePolicyId)
                && Same(filter.copyId, entity.copyId)
                && Same(filter.mediaAgentId, entity.mediaAgentId)
                && Same(filter.libraryId, entity.libraryId)
                && Same(filter.trackingPolicyId, entity.trackingPolicyId)
                && Same(filter.agentlessPolicyId, entity.agentlessPolicyId)
                && Same(filter.sidbStoreId, entity.sidbStoreId)
                && Same(filter.srmReportSet, entity.srmReportSet)
                && Same(filter.srmTemplateId, entity.srmTemplateId)
                && Same(filter.workflowId, entity.workflowId)
                && (filter.policyId == 0 || filter.policyId == entity.policyId);
        }

        private static bool Same(long filterId, long entityId)
        {
            return filterId <= 0 || filterId == entityId;
        }

        public static bool DoesGenericEntityMatchToAssocEntity(TmAssocEntity assoc, GenericEntity filter)
        {
            return assoc != null && DoesGenericEntityMatch(ToGenericEntity(assoc), filter);
        }

        /// <summary>
        /// Replaces each client group in the list by its member clients. Membership is known from
        /// the stored associations that name a client together with its group; a group with no
        /// known member stays in the list as it is.
        /// </summary>
        public List<GenericEntity> ExpandCGInAssociations(List<GenericEntity> associations, CommServDBORMContext db)
        {
            var expanded = new List<GenericEntity>();
            if (associations == null)
                return expanded;
            foreach (GenericEntity entity in associations)
            {
                if (entity.clientGroupId <= 0 || entity.clientId > 0)
                {
                    expanded.Add(entity);
                    continue;
                }
                List<int> members = ClientGroupMembers(entity.clientGroupId, db);
                if (members.Count == 0)
                {
                    expanded.Add(entity);
                    continue;
                }
                foreach (int clientId in members)
                {
                    if (expanded.Any(e => e.clientId == clientId && e.clientGroupId == 0))
                        continue;
                    expanded.Add(ClientEntity(clientId, db));
                }
            }
            return expanded;
        }

        private List<int> ClientGroupMembers(int clientGroupId, CommServDBORMContext db)
        {
            return WithDb(db, context => context.TmAssocEntity.AsNoTracking()
                .Where(a => a.ClientGroupId == clientGroupId && a.ClientId > 0)
                .Select(a => a.ClientId).Distinct().ToList());
        }

        private GenericEntity ClientEntity(int clientId, CommServDBORMContext db)
        {
            string name = WithDb(db, context => context.AppClient.AsNoTracking().Where(c => c.Id == clientId).Select(c => c.Name).FirstOrDefault());
            return new GenericEntity
            {
                clientId = clientId,
                clientName = name,
                client = new TMMsgMsg.ClientEntity { clientId = clientId, clientName = name },
            };
        }

        /// <summary>
        /// The subclient with its client, agent type, instance and backup set, from its row; an
        /// entity with only the subclient id when there is no such subclient.
        /// </summary>
        public GenericEntity RetrieveParentsForSc(int subclientId, CommServDBORMContext db)
        {
            return WithDb(db, context =>
            {
                var entity = new GenericEntity { _type_ = EntityType.subclientEntity, subclientId = subclientId };
                AppApplication subclient = context.AppApplication.AsNoTracking().FirstOrDefault(a => a.Id == subclientId);
                if (subclient == null)
                {
                    Singleton.Logger.LogFunction(2, "Util.RetrieveParentsForSc", 0, "Subclient [{0}] was not found", subclientId);
                    return entity;
                }
                entity.subclientName = subclient.SubclientName;
                entity.clientId = subclient.ClientId;
                entity.clientName = context.AppClient.AsNoTracking().Where(c => c.Id == subclient.ClientId).Select(c => c.Name).FirstOrDefault();
                entity.applicationId = subclient.AppTypeId;
                entity.instanceId = subclient.InstanceId;
                entity.backupsetId = subclient.BackupSetId;
                return entity;
            });
        }

        /// <summary>
        /// Fills the names beside the entity ids of a request: client, subclient, storage policy,
        /// task and subtask names come from their rows. The ids stay; an id without a row keeps
        /// whatever name the request had.
        /// </summary>
        public string ConvertEntityIdToName(string xml)
        {
            if (string.IsNullOrEmpty(xml))
                return xml;
            XElement root = XElement.Parse(xml);
            using (var db = GetService<CommServDBORMContext>())
            {
                foreach (XElement element in root.DescendantsAndSelf())
                {
                    SetName(element, "clientId", "clientName", id => db.AppClient.AsNoTracking().Where(c => c.Id == id).Select(c => c.Name).FirstOrDefault());
                    SetName(element, "subclientId", "subclientName", id => db.AppApplication.AsNoTracking().Where(a => a.Id == id).Select(a => a.SubclientName).FirstOrDefault());
                    SetName(element, "storagePolicyId", "storagePolicyName", id => db.ArchGroup.AsNoTracking().Where(g => g.Id == id).Select(g => g.Name).FirstOrDefault());
                    SetName(element, "taskId", "taskName", id => db.TmTask.AsNoTracking().Where(t => t.TaskId == id).Select(t => t.TaskName).FirstOrDefault());
                    SetName(element, "subtaskId", "subtaskName", id => db.TmSubTask.AsNoTracking().Where(s => s.SubTaskId == id).Select(s => s.SubTaskName).FirstOrDefault());
                }
            }
            return root.ToString(SaveOptions.DisableFormatting);
        }

        private static void SetName(XElement element, string idAttribute, string nameAttribute, Func<int, string> lookup)
        {
            if (!int.TryParse((string)element.Attribute(idAttribute), out int id) || id <= 0)
                return;
            string name = lookup(id);
            if (name != null)
                element.SetAttributeValue(nameAttribute, name);
        }

        /// <summary>True when one of the subtasks has the operation type.</summary>
        public static bool FindOperation(List<TmSubTask> subTasks, TMMsgMsg.TaskOperationType operationType)
        {
            return subTasks != null && subTasks.Any(s => s.OperationType == (int)operationType);
        }

        /// <summary>
        /// The id of the edge clients' client group, kept in the global parameter
        /// EdgeClientsClientGroupId; -1 when it is not set, so that no association matches it.
        /// </summary>
        public int GetEdgeClientsClientGroup()
        {
            int groupId = getGlobalParamValueInt("EdgeClientsClientGroupId");
            return groupId > 0 ? groupId : -1;
        }

        /// <summary>
        /// True when the client belongs to the edge clients' client group, as the stored
        /// associations that name a client with its group record it.
        /// </summary>
        public static bool isEdgeClient(int clientId, CommServDBORMContext db)
        {
            var util = new Util();
            int groupId = util.GetEdgeClientsClientGroup();
            return clientId > 0 && groupId > 0 && util.ClientGroupMembers(groupId, db).Contains(clientId);
        }

        /// <summary>True when the client has a row and its status is 0, the status of an active client.</summary>
        public bool isClientOnline(uint clientId)
        {
            using (var db = GetService<CommServDBORMContext>())
            {
                int status = db.AppClient.AsNoTracking().Where(c => c.Id == (int)clientId).Select(c => (int?)c.Status).FirstOrDefault() ?? -1;
                return status == 0;
            }
        }

        #endregion

        #region work queue

        /// <summary>
        /// Adds the media agents among the entities, each as its own client, to the work queue
        /// list, so that every media agent runs its own sweep. The storage policies' media agents
        /// are not kept on this machine, so only entities that name a media agent give one.
        /// </summary>
        public void AddLogSweepEntitiesToWorkQueue(List<GenericEntity> entities, ref List<GenericEntity> workQueueEntities, CommServDBORMContext db)
        {
            if (entities == null)
                return;
            if (workQueueEntities == null)
                workQueueEntities = new List<GenericEntity>();
            foreach (int mediaAgentId in entities.Where(e => e.mediaAgentId > 0).Select(e => e.mediaAgentId).Distinct())
            {
                if (workQueueEntities.Any(e => e.clientId == mediaAgentId && e.clientGroupId == 0))
                    continue;
                Singleton.Logger.LogFunction(4, "Util.AddLogSweepEntitiesToWorkQueue", 0, "Adding media agent [{0}] to the work queue", mediaAgentId);
                workQueueEntities.Add(ClientEntity(mediaAgentId, db));
            }
        }

        /// <summary>
        /// Adds the clients associated with the plan to the work queue list. No rows associate
        /// clients with plans on this machine, so nothing is added; the plan is only looked up.
        /// </summary>
        public void AddPlanAssociatedEntities(int planId, ref List<GenericEntity> workQueueEntities, CommServDBORMContext db)
        {
            bool planExists = WithDb(db, context => context.AppPlan.AsNoTracking().Any(p => p.Id == planId));
            Singleton.Logger.LogFunction(4, "Util.AddPlanAssociatedEntities", 0, "Plan [{0}] {1}; no client is associated with it on this machine",
                planId, planExists ? "found" : "not found");
        }

        /// <summary>
        /// True when one of the task's subtasks has an automatic pattern whose options sweep with
        /// the media agents' storage space (the log and media agent configuration sweep schedule).
        /// A stored task is judged by its stored subtasks, a new one by the subtasks it carries.
        /// </summary>
        public bool HasSweepSchedule(TmTask task)
        {
            if (task == null)
                return false;
            List<TmSubTask> subTasks = task.TmSubTask?.ToList() ?? new List<TmSubTask>();
            if (task.TaskId > 0)
            {
                using (var db = GetService<CommServDBORMContext>())
                {
                    subTasks = db.TmSubTask.AsNoTracking()
                        .Include(s => s.TmSubTaskXmloptions)
                        .Include(s => s.TmPatternAssocs).ThenInclude(pa => pa.Pattern)
                        .Where(s => s.TaskId == task.TaskId && s.Deleted == 0).ToList();
                }
            }
            foreach (TmSubTask subTask in subTasks)
            {
                bool automatic = subTask.TmPatternAssocs.Any(pa => pa.Pattern != null && pa.Pattern.FreqType == (int)TMMsgMsg.FreqType.EvFreqTypeAutomatic);
                string xml = subTask.TmSubTaskXmloptions?.XmlValue;
                if (!automatic || string.IsNullOrEmpty(xml))
                    continue;
                var options = new TMMsgMsg.JobOption();
                XmlManagedMsg.XMLDecoder.ReadXml(xml, options);
                if (options.commonOpts?.automaticSchedulePattern != null && options.commonOpts.automaticSchedulePattern.useStorageSpaceFromMA)
                    return true;
            }
            return false;
        }

        #endregion

        #region global parameters and registry

        public static int CommcellId = SchedulerConstants.DefaultCommcellId;
        public static string ConnectionString = "";

        public static class Backup_Level
        {
            /// <summary>The synthetic full level, as a backup level option stores it.</summary>
            public const int SYNTHFULL_JOB = (int)TMMsgMsg.BackupLevel.SYNTHETIC_FULL;
        }

        public static class EvFreq_Types
        {
            public const int EV_FREQ_CONTINUOUS = (int)TMMsgMsg.FreqType.FREQ_TYPE_CONTINUOUS;
        }

        private static string ReadGlobalParam(string name, CommServDBORMContext db)
        {
            return new Util().WithDb(db, context => context.GxGlobalParam.AsNoTracking().Where(g => g.Name == name).Select(g => g.Value).FirstOrDefault());
        }

        /// <summary>The global parameter as a number; 0 when it is absent or not a number.</summary>
        public static int getGlobalParamValueInt(string name)
        {
            return getGlobalParamValueInt(name, null);
        }

        public static int getGlobalParamValueInt(string name, CommServDBORMContext db)
        {
            return int.TryParse(ReadGlobalParam(name, db), out int value) ? value : 0;
        }

        /// <summary>The global parameter's value; "" when it is absent.</summary>
        public string getGlobalParamValueString(string name)
        {
            return ReadGlobalParam(name, null) ?? "";
        }

        /// <summary>
        /// The global parameter as a flag: "1" or "true" is on, "0" or "false" off; any other or
        /// no value gives the default. The caller's name and log level go into the log line.
        /// </summary>
        public bool GetGlobalParam(string name, bool defaultValue, string caller, int logLevel)
        {
            string value = ReadGlobalParam(name, null);
            bool result = defaultValue;
            if (value == "1" || "true".Equals(value, StringComparison.OrdinalIgnoreCase))
                result = true;
            else if (value == "0" || "false".Equals(value, StringComparison.OrdinalIgnoreCase))
                result = false;
            Singleton.Logger.LogFunction(logLevel, caller, 0, "Global parameter [{0}] is [{1}]", name, result);
            return result;
        }

        /// <summary>
        /// A registry value of the instance. This machine has no registry: the value named
        /// "&lt;key&gt;\&lt;value&gt;" is read from the global parameters (one instance, so the focus
        /// does not narrow it). "" when it is absent.
        /// </summary>
        public static string readRegistry(string focus, string key, string value)
        {
            return ReadGlobalParam(key + "\\" + value, null) ?? "";
        }

        /// <summary>True when the CommServe registry value bEnableRestoreAudit is "1".</summary>
        public static bool IsRestoreAuditRegSet()
        {
            return readRegistry(getFocus(), "CommServe", "bEnableRestoreAudit") == "1";
        }

        /// <summary>
        /// Minutes after its run time that a scheduled run is still submitted: the global parameter
        /// ScheduleExpirationTime, or 30 when it is not set.
        /// </summary>
        public static int GetScheduleExpirationTime()
        {
            int minutes = getGlobalParamValueInt("ScheduleExpirationTime");
            return minutes > 0 ? minutes : 30;
        }

        /// <summary>The most sync jobs at once: the global parameter SyncJobThreshold, 0 when not set.</summary>
        public int getSyncThreshold()
        {
            return getGlobalParamValueInt("SyncJobThreshold");
        }

        /// <summary>
        /// The sync jobs not yet started: job rows still at NOT_STARTED whose subtask is a sync
        /// restore (restoreOptions/syncOption/@isSyncRestore set in its options).
        /// </summary>
        public int GetSyncJobCount()
        {
            int notStarted = (int)TMMsgMsg.JobStatus.NOT_STARTED;
            using (var db = GetService<CommServDBORMContext>())
            {
                List<string> optionXmls = (from job in db.TmJobs.AsNoTracking()
                                           join request in db.TmJobRequest.AsNoTracking() on job.JobRequestId equals request.JobRequestId
                                           join subTask in db.TmSubTask.AsNoTracking() on request.SubTaskId equals subTask.SubTaskId
                                           where job.Status == notStarted
                                           select subTask.TmSubTaskXmloptions.XmlValue).ToList();
                return optionXmls.Count(IsSyncRestoreOptions);
            }
        }

        private static bool IsSyncRestoreOptions(string optionsXml)
        {
            if (string.IsNullOrEmpty(optionsXml))
                return false;
            var options = new TMMsgMsg.JobOption();
            XmlManagedMsg.XMLDecoder.ReadXml(optionsXml, options);
            return options.restoreOptions?.syncOption != null && options.restoreOptions.syncOption.isSyncRestore;
        }

        #endregion

        #region operations, maintenance and alerts

        /// <summary>
        /// Whether the operation may run now: not while an operation window of the client (or of
        /// every client) that covers the operation is closed. A window closes [StartTime, EndTime)
        /// seconds after local midnight, on the days of its DayMask (bit 0 Sunday; 0 every day).
        /// The error code stays 0; the caller names the refusal.
        /// </summary>
        public static bool IsOperationAllowed(int clientId, int appTypeId, int operation, int instanceId, int backupsetId, int subclientId,
            long taskId, int category, CommServDBORMContext db, out int errorCode)
        {
            errorCode = 0;
            DateTime now = DateTime.Now;
            int second = (int)now.TimeOfDay.TotalSeconds;
            bool closed = db.OperationWindow.AsNoTracking()
                .Where(w => (w.ClientId == 0 || w.ClientId == clientId) && (w.Operations == 0 || (w.Operations & operation) != 0)).ToList()
                .Any(w => (w.DayMask == 0 || (w.DayMask & (1 << (int)now.DayOfWeek)) != 0) &&
                          (w.StartTime <= w.EndTime ? second >= w.StartTime && second < w.EndTime : second >= w.StartTime || second < w.EndTime));
            Singleton.Logger.LogFunction(5, "Util.IsOperationAllowed", 0, "Operation [{0}] on client [{1}] subclient [{2}] for task [{3}]: {4}",
                operation, clientId, subclientId, taskId, closed ? "operation window closed" : "allowed");
            return !closed;
        }

        public static bool IsOperationAllowed(int clientId, int appTypeId, int operation, int instanceId, int backupsetId, int subclientId,
            int taskId, int category, CommServDBORMContext db)
        {
            return IsOperationAllowed(clientId, appTypeId, operation, instanceId, backupsetId, subclientId, taskId, category, db, out _);
        }

        /// <summary>Runs the database's task manager maintenance and hands its output back.</summary>
        public void TM_maintenance(ref XElement result)
        {
            using (var db = GetService<CommServDBORMContext>())
            {
                GetService<ICVTMDataContext>().TM_maintenance(ref result, db);
            }
        }

        /// <summary>
        /// Makes the user the creator of the schedule policy when the task has no owner yet, and
        /// hands back the creator's login. Not 0 (587204001, with the reason in creator) when the
        /// task or the user has no row.
        /// </summary>
        public int setSchedulePolicyCreator(int userId, int taskId, ref string creator, CommServDBORMContext db)
        {
            TmTask task = db.TmTask.FirstOrDefault(t => t.TaskId == taskId);
            if (task == null)
            {
                creator = $"Schedule policy [{taskId}] was not found.";
                return 587204001;
            }
            string login = db.Umusers.AsNoTracking().Where(u => u.Id == userId).Select(u => u.Login).FirstOrDefault();
            if (login == null)
            {
                creator = $"User [{userId}] was not found.";
                return 587204001;
            }
            if (task.OwnerId <= 0)
            {
                task.OwnerId = userId;
            }
            creator = login;
            return 0;
        }

        /// <summary>
        /// Sends the user a job alert for each job the task started, so that the user is told when
        /// it completes; the alert goes through the task manager's alert channel (type 0x0e,
        /// criteria 0x15), one per job.
        /// </summary>
        public static void AssociateAlertToJobs(int userId, int localeId, TMMsgMsg.CreateTaskReq createTaskReq, List<string> jobIds)
        {
            if (jobIds == null)
                return;
            string subTaskName = createTaskReq?.taskInfo?.subTasks?.FirstOrDefault()?.subTask?.subTaskName ?? "";
            foreach (string jobId in jobIds)
            {
                if (!ulong.TryParse(jobId, out ulong id))
                    continue;
                var alert = new EvExternalCppSharp.EvAlertManagedCppSharp();
                alert.setCommCellId(CommcellId);
                alert.setWhoId(userId);
                alert.setAlertType((long)TMMsgMsg.CV_ALERT_TYPE.ALL_ALERTS);
                alert.setJobId(id);
                alert.setScheduleName(subTaskName);
                alert.sendAlert(0x0e, 0x15, 0);
                Singleton.Logger.LogFunction(3, "Util.AssociateAlertToJobs", id, "Job completion alert set for user [{0}]", userId);
            }
        }

        /// <summary>
        /// Links the metrics alert rule to the task that updates it. Alert rules are not kept on
        /// this machine, so the link is only logged.
        /// </summary>
        public void UpdateAlertRuleDetailsForMetricsAlerts(int alertRuleId, int taskId)
        {
            Singleton.Logger.LogFunction(3, "Util.UpdateAlertRuleDetailsForMetricsAlerts", 0,
                "Metrics alert rule [{0}] is updated by task [{1}]; no alert rule rows are kept on this machine", alertRuleId, taskId);
        }

        /// <summary>
        /// Gives the metrics alerts the task's next run time. Alert rules are not kept on this
        /// machine, so the run time read from the task's rows is only logged.
        /// </summary>
        public void UpdateNextRunTimeForMetricsAlerts(string alertIds, int alertType, int taskId, CommServDBORMContext db)
        {
            DateTime? next = NextRunTimeOfTask(taskId, db);
            Singleton.Logger.LogFunction(3, "Util.UpdateNextRunTimeForMetricsAlerts", 0,
                "Alerts [{0}] of type [{1}] next run at [{2}] from task [{3}]; no alert rule rows are kept on this machine",
                alertIds, alertType, next?.ToString("s") ?? "none", taskId);
        }

        /// <summary>
        /// Gives the custom queries the task's next run time. Custom queries are not kept on this
        /// machine, so the run time read from the task's rows is only logged.
        /// </summary>
        public void UpdateNextRunTimeForCustomQueries(int taskId, CommServDBORMContext db)
        {
            DateTime? next = NextRunTimeOfTask(taskId, db);
            Singleton.Logger.LogFunction(3, "Util.UpdateNextRunTimeForCustomQueries", 0,
                "Custom queries next run at [{0}] from task [{1}]; no custom query rows are kept on this machine",
                next?.ToString("s") ?? "none", taskId);
        }

        /// <summary>The earliest unprocessed run time of the task's patterns, or null.</summary>
        private DateTime? NextRunTimeOfTask(int taskId, CommServDBORMContext db)
        {
            return WithDb(db, context => (from subTask in context.TmSubTask.AsNoTracking()
                                          join patternAssoc in context.TmPatternAssoc.AsNoTracking() on subTask.SubTaskId equals patternAssoc.SubTaskId
                                          join runTime in context.TmRunTime.AsNoTracking() on patternAssoc.PatternId equals runTime.PatternId
                                          where subTask.TaskId == taskId && runTime.Processed == 0
                                          orderby runTime.NextRunTime
                                          select runTime.NextRunTime).FirstOrDefault());
        }

        #endregion

        #region XML

        public static XElement ToXElement(XmlElement element)
        {
            return element == null ? null : XElement.Parse(element.OuterXml);
        }

        public static XmlElement ToXmlElement(XElement element)
        {
            if (element == null)
                return null;
            var document = new XmlDocument();
            document.LoadXml(element.ToString(SaveOptions.DisableFormatting));
            return document.DocumentElement;
        }

        /// <summary>
        /// Copies the password attributes of the given elements into the options: each element is
        /// found in the options by its path below its own root (element names, with the position
        /// among same-named siblings), creating the missing elements on the way.
        /// </summary>
        public static XmlElement Merge(XmlElement options, IEnumerable<XElement> passwordElements)
        {
            if (options == null || passwordElements == null)
                return options;
            foreach (XElement source in passwordElements)
            {
                XmlElement target = options;
                foreach (XElement step in source.AncestorsAndSelf().Reverse().Skip(1))
                {
                    int position = step.ElementsBeforeSelf(step.Name).Count();
                    List<XmlElement> sameNamed = target.ChildNodes.OfType<XmlElement>().Where(e => e.Name == step.Name.LocalName).ToList();
                    for (int i = sameNamed.Count; i <= position; i++)
                    {
                        XmlElement created = options.OwnerDocument.CreateElement(step.Name.LocalName);
                        target.AppendChild(created);
                        sameNamed.Add(created);
                    }
                    target = sameNamed[position];
                }
                foreach (XAttribute attribute in source.Attributes().Where(a => a.Name.LocalName.Equals("password", StringComparison.OrdinalIgnoreCase)))
                {
                    target.SetAttribute(attribute.Name.LocalName, attribute.Value);
                }
            }
            return options;
        }

        #endregion

        /// <summary>Runs the work in the given context, or in a new one that is disposed after.</summary>
        private T WithDb<T>(CommServDBORMContext db, Func<CommServDBORMContext, T> work)
        {
            if (db != null)
                return work(db);
            using (var own = GetService<CommServDBORMContext>())
            {
                return work(own);
            }
        }
    }
}
