// Stand-in for the database's stored procedures, reached through ICVTMDataContext and
// ICVTaskMgrUtilDBContext. Each method does its work over the rows of the same SQLite database
// (CommServDBORMContext): it reads, inserts, marks or deletes rows and computes its answer, and the
// XML it returns, from its arguments and those rows. A procedure given the caller's context works
// and saves through it; the others open their own context.
// Where the real procedure would start work on other machines (the job manager running a job), it
// records the job (TmJobs, with its options in TmJobOptions) and returns its id: that is its whole
// part. What this machine does not keep is answered from the rows it does keep:
// - calendars other than the standard one: calendar arithmetic follows the Gregorian calendar;
// - clients' own time zones: a client is taken to be in the CommServe's zone;
// - client group members: a client group association covers no subclient;
// - job ends: nothing reports them, so a recorded job counts as run (after-job-completes
//   schedules) and a job not yet started takes new requests of its subtask (OSC);
// - replication pairs: a live-sync or VM replication pair is a replication task's association
//   with the destination of its restore options;
// - VM provisioning quotas, e-discovery data source options, log monitoring searches (kept only
//   as the search-id option of their schedules) and storage policy rights: every user with a row
//   in UMUsers passes, with no quota and no data source options.
// executeScalarWrapper runs the given SQL after CommServDBORMContext.ToSqlite has turned its SQL
// Server words ([dbo]., (NOLOCK)) into SQLite's.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using XmlManagedMsg;

namespace CV.WebServer.Services
{
    public interface ICVTMDataContext
    {
        AppJobDetailUpdateSubscriptionResult AppJobDetailUpdateSubscription(int subscriptionId, string jobIdsXml, CommServDBORMContext db);
        XElement AppLiveSyncCheckReverseReplication(string inputXml);
        XElement AppLiveSyncReplicationsGetInfo(string inputXml);
        List<TMMsgMsg.SyncJobReqInfo> AppSyncGetJobReqInfo(int sourceSubclientId, int destClientId);
        List<SyncInfo> AppSyncGetSyncList();
        void AppSyncMaintenance(ref int returnValue, ref string returnMessage, ref XElement resultXml);
        AppSyncProcessSyncJobResult AppSyncProcessSyncJob(int sourceSubclientId, int destClientId, string syncFolders, long jobId, long toTime, int operation);
        List<GetStoragePolicyForUserResult> daGetStoragePolicyForUser(int userId, CommServDBORMContext db);
        List<SEAGetEDiscoveryDatasourceJobOptionsResult> SEAGetEDiscoveryDatasourceJobOptions(int entityId, int entityType, string dataSourceId, int clientId, out int errorCode, out string errorString, out int isEntityAUser, CommServDBORMContext db);
        int sec_deleteSecurityAssociationsForEntity(int entityType1, int entityId1, int entityType2, int entityId2, int entityType3, int entityId3, int entityType4, int entityId4, int entityType5, int entityId5);
        void TM_AddBitOptions(int taskId, int? subTaskId, int subTaskType, ref int? returnValue, ref string errorString, CommServDBORMContext db);
        void TM_AddMissingEnities(int taskId, int? subTaskId, ref int? returnValue, ref string errorString, CommServDBORMContext db);
        void TM_decoupleTask(int userId, int localeId, string sequenceNumber, int taskId, int assocId, ref int errorCode, ref string errorString);
        void TM_doesLiveSyncTaskNeedToRun(int? subTaskId, int? initFrom, int localeId, ref int? needToRun, ref int? errorCode, ref string errorString, ref XElement replicationXml, CommServDBORMContext db);
        void TM_doesReplicationTaskNeedToRun(int? subTaskId, int? initFrom, int localeId, ref int? needToRun, ref int? errorCode, ref string errorString, ref XElement replicationXml, CommServDBORMContext db);
        List<CvEntitiesMsg.TM_AdminEntity> TM_GetAdminEntity(int taskId, int? subTaskId, int initFrom, CommServDBORMContext db);
        IEnumerable<TM_BackupEntity> TM_GetBackupEntity(int taskId, int? subTaskId, string timeZoneName, int flags, int initFrom, XElement runTaskOptions, ref string errorXml, int? jobStartTime, XElement associations, CommServDBORMContext db, int localeId);
        void TM_GetContinuousPatterns(ref int errorCode, ref string errorString);
        void TM_GetJobCompletedPatterns(ref int errorCode, ref string errorString);
        long? TM_GetNextJobId(CommServDBORMContext db);
        void TM_GetTaskDetailByJob(long jobId, int userId, int localeId, ref XElement taskDetail);
        void TM_GetVSAJobCompletedPatterns(ref int errorCode, ref string errorString);
        XElement TM_GetXMLJobOptions(long jobId);
        void TM_InsertJobAndOptions(int jobRequestId, int assocId, int taskId, int? subTaskId, int subTaskType, long predecessor, string sequenceNumber, int appId, int status, int userId, int backupLevel, int jobTaskNo, XElement entityList, XElement entityInfo, ref long? jobId, ref int? errorCode, ref string errorString, CommServDBORMContext db);
        void TM_InsertJobOptions(int jobRequestId, int taskId, int? subTaskId, int userId, XElement options, long? jobId, ref int? errorCode, ref string errorString, CommServDBORMContext db);
        void TM_InsertJobResubmitOptions(int taskId, int userId, long resubmittedJobId, ref int errorCode, ref string errorString);
        void TM_InsertRunTaskOptions(int taskId, int? subTaskId, long jobId, XElement request, ref int? errorCode, ref string errorString, CommServDBORMContext db);
        void TM_maintenance(ref XElement result, CommServDBORMContext db);
        void TM_ProcessOSCRequest(int taskId, int? subTaskId, int userId, XElement request, ref int? jobIsRunning, ref long? jobId, ref int? errorCode, ref string errorString, CommServDBORMContext db);
        void TM_removeAlert(int taskId, int alertId);
        void TM_ResetNextStartTimeForContSched(XElement entities, ref int? errorCode, ref string errorString, CommServDBORMContext db);
        void TM_SecurityCheckForTask(int userId, int localeId, int? operation, ref string requestAndResponseXml, CommServDBORMContext db);
        void TM_setAlert(int taskId, int alertId, CommServDBORMContext db);
        CvEntitiesMsg.VMP_ValidateVmJobResult VMP_ValidateVMJob(int userId, int localeId, XElement vmOptions, CommServDBORMContext db);
    }

    public interface ICVTaskMgrUtilDBContext
    {
        void changeTaskOwner(int oldUserId, int newUserId);
        bool CheckIfSearchIsImplicitAssociatedtoScheduleOnly(int searchId);
        void clearAllSchedulingFlagsOnStartUp();
        void ClearPatternScheduling(long patternId);
        void ClearSyncStatus(int sourceSubclientId, int destClientId);
        void DeleteAllRunTimesForPattern(long patternId, CommServDBORMContext db);
        void DeleteFromLMUserSearch(int searchId);
        void DeleteScheduleAssociationForLMPolicy(int policyId);
        void DeleteUnprocessedRunTimeForPattern(long patternId, CommServDBORMContext db);
        object executeScalarWrapper(string sql);
        bool GetIsScheduleAssociatedToPlan(long taskId, ref int planId, ref string planName);
        void MarkCreateTaskReqProcessed(int requestId);
        void MarkPatternDeleted(long patternId, CommServDBORMContext db);
        void MarkPatternDeletedForDeletedTask(long patternId, CommServDBORMContext db);
        void MarkRunTimeAssocProcssed(int runTimeAssocId);
        void MarkRunTimeProcssed(int runTimeId);
        void sanitizeTMRunTimes();
        void TM_GetNextBackupInfo(ref string xml);
        IEnumerable<TM_TimezoneJobstartTime> TM_getTaskTimezones(int patternId, CommServDBORMContext db);
        void TMFilterSubclientsByOperationWindowWrapper(ref string xml, int operation);
        TmTask GetTaskForPattern(long patternId, CommServDBORMContext db);
        TmRunTime GetRunTimeForPattern(long patternId, CommServDBORMContext db);
        TmSubTask GetSubTaskForRunTimeAssocId(int runTimeAssocId);
        IEnumerable<SchedHoliday> GetHolidaysForClient(int clientId, CommServDBORMContext db);
        IEnumerable<SchedHoliday> GetHolidaysForVaultTracker(int vtPolicyId, CommServDBORMContext db);
        int incrementMonthByPattern(int calendarId, int freqInterval, int freqRelativeInterval, int year, int month, CommServDBORMContext db);
        int CheckIfException(int unixTime, int calendarId, int skipOccurence, int skipDay, int skipWhen, long skipDayNumber, CommServDBORMContext db);
    }

    /// <summary>What the procedures of both interfaces share: codes, row lookups and message codec calls.</summary>
    internal static class ProcedureRows
    {
        /// <summary>The procedures' failure codes; callers only tell zero from non-zero.</summary>
        public const int ErrNotFound = 1;
        public const int ErrRefused = 2;

        public const int BackupSubTaskType = 2;
        public const long BackupLevelOption = 458405394L;
        public const int LiveSyncOperation = 1007;
        public const int VsaAppType = 106;
        public const int AfterJobCompletes = 512;
        public const int Continuous = 4096;
        public const string JobOptionsKind = "JobOptions";
        public const string RunTaskOptionsKind = "RunTaskOptions";
        public const string EntitiesKind = "Entities";

        public static int UnixNow()
        {
            return (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        public static string Text(object message)
        {
            return XMLEncoder.encode(message);
        }

        public static XElement Xml(object message)
        {
            return XElement.Parse(XMLEncoder.encode(message));
        }

        /// <summary>The message read from the XML; a fresh message when there is none.</summary>
        public static T Read<T>(string xml) where T : new()
        {
            var message = new T();
            if (!string.IsNullOrWhiteSpace(xml)) XMLDecoder.ReadXml(xml, message);
            return message;
        }

        public static T Read<T>(XElement xml) where T : new()
        {
            return Read<T>(xml?.ToString());
        }

        public static bool UserExists(CommServDBORMContext db, int userId)
        {
            return db.Umusers.Any(u => u.Id == userId);
        }

        /// <summary>
        /// The system zone id of a pattern's zone: its SchedTimeZone row, else (1000 the CommServe's
        /// zone, 1001 the client's zone, which this machine does not keep) the local zone.
        /// </summary>
        public static string ZoneName(CommServDBORMContext db, int tzId)
        {
            return db.SchedTimeZone.Where(z => z.TimeZoneId == tzId).Select(z => z.TimeZoneStdName).FirstOrDefault()
                   ?? TimeZoneInfo.Local.Id;
        }

        /// <summary>The subclients an entity covers: each id above 0 narrows; all 0 covers none.</summary>
        public static List<AppApplication> Subclients(CommServDBORMContext db, int clientId, int appTypeId, int instanceId, int backupsetId, int subclientId)
        {
            if (clientId <= 0 && appTypeId <= 0 && instanceId <= 0 && backupsetId <= 0 && subclientId <= 0)
                return new List<AppApplication>();
            return db.AppApplication.AsNoTracking()
                .Where(a => (clientId <= 0 || a.ClientId == clientId) && (appTypeId <= 0 || a.AppTypeId == appTypeId) &&
                            (instanceId <= 0 || a.InstanceId == instanceId) && (backupsetId <= 0 || a.BackupSetId == backupsetId) &&
                            (subclientId <= 0 || a.Id == subclientId))
                .ToList();
        }

        public static List<AppApplication> Subclients(CommServDBORMContext db, TmAssocEntity a)
        {
            return Subclients(db, a.ClientId, a.ApptypeId, a.InstanceId, a.BackupsetId, a.SubclientId);
        }

        /// <summary>The subclients a task's associations cover, less those its excluded ones cover.</summary>
        public static List<AppApplication> SubclientsOfTask(CommServDBORMContext db, int taskId)
        {
            var assocs = db.TmAssocEntity.AsNoTracking().Where(a => a.TaskId == taskId).ToList();
            var excluded = assocs.Where(a => a.Exclude == 1).SelectMany(a => Subclients(db, a)).Select(a => a.Id).ToHashSet();
            return assocs.Where(a => a.Exclude != 1).SelectMany(a => Subclients(db, a))
                .Where(a => !excluded.Contains(a.Id)).GroupBy(a => a.Id).Select(g => g.First()).ToList();
        }

        public static TMMsgMsg.SubClientEntity SubClientEntity(CommServDBORMContext db, int clientId, int appTypeId, int instanceId, int backupsetId, int subclientId)
        {
            return new TMMsgMsg.SubClientEntity
            {
                clientId = clientId, applicationId = appTypeId, instanceId = instanceId, backupsetId = backupsetId, subclientId = subclientId,
                clientName = db.AppClient.Where(c => c.Id == clientId).Select(c => c.Name).FirstOrDefault() ?? "",
                instanceName = ""
            };
        }

        /// <summary>An association row as the GenericEntity the create request carried.</summary>
        public static CvEntitiesMsg.GenericEntity GenericEntity(TmAssocEntity a)
        {
            return new CvEntitiesMsg.GenericEntity
            {
                _type_ = (CvEntitiesMsg.EntityType)a.AssocType,
                agentlessPolicyId = a.AgentlessPolicyId, applicationId = a.ApptypeId, backupsetId = a.BackupsetId,
                clientGroupId = a.ClientGroupId, clientId = a.ClientId, copyId = a.CopyId, instanceId = a.InstanceId,
                libraryId = a.LibraryId, mediaAgentId = a.MediaAgentId, policyId = (ulong)a.LogMonitoringPolicyId,
                sidbStoreId = a.SidbStoreId, srmReportSet = a.SrmReportSet, srmTemplateId = a.SrmReportType,
                storagePolicyId = a.PolicyId, subclientId = a.SubclientId, trackingPolicyId = a.TrackingPolicyId,
                workflowId = a.WorkflowId,
                entityId = a.AssocType == 158 ? a.entityId : 0,
                seaDataSourceId = a.AssocType == 132 ? a.entityId : 0,
                flags = a.Exclude == 1 ? new TMMsgMsg.EntityFlags { exclude = true } : null
            };
        }

        /// <summary>The XML options a subtask runs with.</summary>
        public static string SubTaskOptionsXml(CommServDBORMContext db, int? subTaskId)
        {
            return db.TmSubTask.Where(s => s.SubTaskId == subTaskId).Select(s => s.TmSubTaskXmloptions.XmlValue).FirstOrDefault();
        }

        /// <summary>The options of the given kind stored with a job, or null.</summary>
        public static string JobOptions(CommServDBORMContext db, long jobId, string kind)
        {
            return db.TmJobOptions.Where(o => o.JobId == jobId && o.Kind == kind)
                .OrderByDescending(o => o.Id).Select(o => o.XmlValue).FirstOrDefault();
        }

        /// <summary>
        /// A due run time for a pattern the scheduling loop does not compute (continuous, after job
        /// completes), with one association per zone of the pattern; the run agent submits it.
        /// </summary>
        public static void AddDueRunTime(CommServDBORMContext db, TmPattern pattern, TmRunTime last)
        {
            var runTime = new TmRunTime
            {
                PatternId = pattern.PatternId, Occurence = (last?.Occurence ?? 0) + 1,
                NextRunTime = DateTime.UtcNow, NextTime = UnixNow(), Processed = 0, Firing = 0, Flags = 0
            };
            runTime.TmRunTimeAssoc.Add(new TmRunTimeAssoc
            {
                NextRunTime = DateTime.Now, TimeZoneNames = ZoneName(db, pattern.TzId), JobStartTime = -1,
                Processed = 0, Firing = 0, Flags = 0
            });
            db.TmRunTime.Add(runTime);
        }

        /// <summary>Live patterns of the given frequency, with the task they schedule.</summary>
        public static List<(TmPattern Pattern, int TaskId)> LivePatterns(CommServDBORMContext db, int freqType)
        {
            return (from p in db.TmPattern
                    join pa in db.TmPatternAssoc on p.PatternId equals pa.PatternId
                    join st in db.TmSubTask on pa.SubTaskId equals st.SubTaskId
                    join t in db.TmTask on st.TaskId equals t.TaskId
                    where p.FreqType == freqType && p.Deleted == 0 && p.Disabled == 0 && pa.Deleted == 0 && pa.Disabled == 0 &&
                          st.Deleted == 0 && t.Deleted == 0 && t.Disabled == 0
                    select new { p, t.TaskId }).ToList()
                   .Select(r => (r.p, r.TaskId)).ToList();
        }

        public static TmRunTime LastRunTime(CommServDBORMContext db, int patternId)
        {
            return db.TmRunTime.Where(r => r.PatternId == patternId).OrderByDescending(r => r.RunTimeId).FirstOrDefault();
        }

        public static bool HasPendingRunTime(CommServDBORMContext db, int patternId)
        {
            return db.TmRunTime.Any(r => r.PatternId == patternId && r.Processed == 0);
        }

        /// <summary>Deletes the chosen run times with their associations, through the given context.</summary>
        public static int RemoveRunTimes(CommServDBORMContext db, Expression<Func<TmRunTime, bool>> which)
        {
            var runTimes = db.TmRunTime.Include(r => r.TmRunTimeAssoc).Where(which).ToList();
            db.TmRunTimeAssoc.RemoveRange(runTimes.SelectMany(r => r.TmRunTimeAssoc).ToList());
            db.TmRunTime.RemoveRange(runTimes);
            db.SaveChanges();
            return runTimes.Count;
        }
    }

    public class CVTaskMgrUtilDBContext : ICVTaskMgrUtilDBContext
    {
        private static readonly DateTime unixZero = new DateTime(1970, 1, 1);
        private static readonly long LmSearchIdOption = (long)(uint)EvExternalCppSharp.EvEntityConstants.UM_ADMIN_SCHEDULE_OP_LM_SEARCH_ID;
        private const int LmScheduleOperation = 4039;
        private const int LmSearchScheduleOperation = 5015;
        private static readonly string[] PlanSchedulePolicyProps = { "Schedule policy", "Log schedule policy", "Backup copy schedule policy", "Index copy schedule policy" };
        private readonly Func<CommServDBORMContext> _newContext;

        public CVTaskMgrUtilDBContext(Func<CommServDBORMContext> newContext)
        {
            _newContext = newContext;
        }

        /// <summary>The task a pattern belongs to, or null when that task is deleted or gone.</summary>
        public TmTask GetTaskForPattern(long patternId, CommServDBORMContext db)
        {
            return (from pa in db.TmPatternAssoc
                    join st in db.TmSubTask on pa.SubTaskId equals st.SubTaskId
                    join t in db.TmTask on st.TaskId equals t.TaskId
                    where pa.PatternId == patternId && t.Deleted == 0
                    select t).FirstOrDefault();
        }

        /// <summary>The pattern's latest run time with its associations, or null before its first one.</summary>
        public TmRunTime GetRunTimeForPattern(long patternId, CommServDBORMContext db)
        {
            return db.TmRunTime.Include(r => r.TmRunTimeAssoc)
                .Where(r => r.PatternId == patternId)
                .OrderByDescending(r => r.RunTimeId).FirstOrDefault();
        }

        public TmSubTask GetSubTaskForRunTimeAssocId(int runTimeAssocId)
        {
            using var db = _newContext();
            return (from ra in db.TmRunTimeAssoc
                    join r in db.TmRunTime on ra.RunTimeId equals r.RunTimeId
                    join pa in db.TmPatternAssoc on r.PatternId equals pa.PatternId
                    join st in db.TmSubTask.Include(s => s.Task) on pa.SubTaskId equals st.SubTaskId
                    where ra.RunTimeAssocId == runTimeAssocId
                    select st).FirstOrDefault();
        }

        /// <summary>The client's own holidays and those of the whole CommCell (client id 0).</summary>
        public IEnumerable<SchedHoliday> GetHolidaysForClient(int clientId, CommServDBORMContext db)
        {
            return db.SchedHoliday.Where(h => EF.Property<int>(h, "ClientId") == clientId || EF.Property<int>(h, "ClientId") == 0).ToList();
        }

        public IEnumerable<SchedHoliday> GetHolidaysForVaultTracker(int vtPolicyId, CommServDBORMContext db)
        {
            return db.SchedHoliday.Where(h => EF.Property<int>(h, "VtPolicyId") == vtPolicyId).ToList();
        }

        /// <summary>
        /// The Unix time of the relative day of the month: freqInterval 1 to 7 is Sunday to
        /// Saturday, 8 any day, 9 a weekday, 10 a weekend day; freqRelativeInterval 1 to 4 is the
        /// occurrence and 5 the last one. 0 when the month has no such day.
        /// </summary>
        public int incrementMonthByPattern(int calendarId, int freqInterval, int freqRelativeInterval, int year, int month, CommServDBORMContext db)
        {
            year += (month - 1) / 12;
            month = (month - 1) % 12 + 1;
            var days = Enumerable.Range(1, DateTime.DaysInMonth(year, month)).Select(d => new DateTime(year, month, d))
                .Where(d => IsDayKind(d, freqInterval)).ToList();
            if (days.Count == 0 || freqRelativeInterval < 1) return 0;
            DateTime day = freqRelativeInterval == 5 ? days.Last() : freqRelativeInterval <= days.Count ? days[freqRelativeInterval - 1] : unixZero;
            return (int)(day - unixZero).TotalSeconds;
        }

        /// <summary>
        /// 1 when the day of the given time is skipped: its bit (day - 1) is set in skipDayNumber,
        /// or it is the N-th (bits 1, 2, 4, 8) or last (bit 16) day of a kind set in skipDay
        /// (bits 1 to 64 Sunday to Saturday, 128 any day, 256 weekday, 512 weekend day).
        /// </summary>
        public int CheckIfException(int unixTime, int calendarId, int skipOccurence, int skipDay, int skipWhen, long skipDayNumber, CommServDBORMContext db)
        {
            DateTime day = unixZero.AddSeconds(unixTime).Date;
            if (skipDayNumber > 0 && (skipDayNumber & (1L << (day.Day - 1))) != 0) return 1;
            var kinds = new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }.Where(k => (skipDay & (1 << (k - 1))) != 0);
            for (int occurrence = 1; occurrence <= 5; occurrence++)
            {
                if ((skipOccurence & (1 << (occurrence - 1))) == 0) continue;
                foreach (int kind in kinds)
                {
                    int match = incrementMonthByPattern(calendarId, kind, occurrence, day.Year, day.Month, db);
                    if (match != 0 && unixZero.AddSeconds(match) == day) return 1;
                }
            }
            return 0;
        }

        private static bool IsDayKind(DateTime day, int kind)
        {
            bool weekend = day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday;
            switch (kind)
            {
                case 8: return true;
                case 9: return !weekend;
                case 10: return weekend;
                default: return (int)day.DayOfWeek == kind - 1;
            }
        }

        /// <summary>Every task the old user owns or runs as passes to the new user.</summary>
        public void changeTaskOwner(int oldUserId, int newUserId)
        {
            using var db = _newContext();
            db.TmTask.Where(t => t.OwnerId == oldUserId).ExecuteUpdate(s => s.SetProperty(t => t.OwnerId, newUserId));
            db.TmTask.Where(t => t.RunUserId == oldUserId).ExecuteUpdate(s => s.SetProperty(t => t.RunUserId, newUserId));
        }

        /// <summary>
        /// True when the log monitoring search is known only through schedules that run it: every
        /// subtask option naming it belongs to a log monitoring search schedule (operation 5015).
        /// </summary>
        public bool CheckIfSearchIsImplicitAssociatedtoScheduleOnly(int searchId)
        {
            using var db = _newContext();
            string id = searchId.ToString();
            var operations = (from o in db.TmSubTaskOptions
                              join st in db.TmSubTask on o.SubTaskId equals st.SubTaskId
                              where o.OptionId == LmSearchIdOption && o.Value == id
                              select st.OperationType).ToList();
            return operations.Count > 0 && operations.All(op => op == LmSearchScheduleOperation);
        }

        /// <summary>Clears the scheduling and firing marks a stopped task manager may have left.</summary>
        public void clearAllSchedulingFlagsOnStartUp()
        {
            using var db = _newContext();
            db.TmPattern.Where(p => p.Scheduling != 0).ExecuteUpdate(s => s.SetProperty(p => p.Scheduling, 0));
            db.TmPatternAssoc.Where(p => p.Scheduling != 0).ExecuteUpdate(s => s.SetProperty(p => p.Scheduling, 0));
            db.TmRunTime.Where(r => r.Processed == 0 && r.Firing != 0).ExecuteUpdate(s => s.SetProperty(r => r.Firing, 0));
            db.TmRunTimeAssoc.Where(r => r.Processed == 0 && r.Firing != 0).ExecuteUpdate(s => s.SetProperty(r => r.Firing, 0));
        }

        public void ClearPatternScheduling(long patternId)
        {
            using var db = _newContext();
            db.TmPattern.Where(p => p.PatternId == patternId).ExecuteUpdate(s => s.SetProperty(p => p.Scheduling, 0));
            db.TmPatternAssoc.Where(p => p.PatternId == patternId).ExecuteUpdate(s => s.SetProperty(p => p.Scheduling, 0));
        }

        /// <summary>A sync request that could not be started waits again.</summary>
        public void ClearSyncStatus(int sourceSubclientId, int destClientId)
        {
            using var db = _newContext();
            db.AppSyncCloudStats.Where(r => r.SourceSubclientId == sourceSubclientId && r.DestClientId == destClientId && r.Status == 1)
                .ExecuteUpdate(s => s.SetProperty(r => r.Status, 0));
        }

        public void DeleteAllRunTimesForPattern(long patternId, CommServDBORMContext db)
        {
            ProcedureRows.RemoveRunTimes(db, r => r.PatternId == patternId);
        }

        /// <summary>
        /// The search is kept on this machine only as the search-id option of the schedules that run
        /// it, so deleting the search deletes those options.
        /// </summary>
        public void DeleteFromLMUserSearch(int searchId)
        {
            using var db = _newContext();
            string id = searchId.ToString();
            db.TmSubTaskOptions.Where(o => o.OptionId == LmSearchIdOption && o.Value == id).ExecuteDelete();
        }

        /// <summary>Removes the log monitoring policy's associations from its schedules (operation 4039).</summary>
        public void DeleteScheduleAssociationForLMPolicy(int policyId)
        {
            using var db = _newContext();
            var scheduleTasks = db.TmSubTask.Where(s => s.OperationType == LmScheduleOperation).Select(s => s.TaskId);
            db.TmAssocEntity.Where(a => a.LogMonitoringPolicyId == policyId && scheduleTasks.Contains(a.TaskId)).ExecuteDelete();
        }

        public void DeleteUnprocessedRunTimeForPattern(long patternId, CommServDBORMContext db)
        {
            ProcedureRows.RemoveRunTimes(db, r => r.PatternId == patternId && r.Processed == 0);
        }

        /// <summary>The first column of the first row of the given SQL, or null.</summary>
        public object executeScalarWrapper(string sql)
        {
            using var db = _newContext();
            db.Database.OpenConnection();
            try
            {
                using var command = db.Database.GetDbConnection().CreateCommand();
                command.CommandText = CommServDBORMContext.ToSqlite(sql);
                object value = command.ExecuteScalar();
                return value is DBNull ? null : value;
            }
            finally
            {
                db.Database.CloseConnection();
            }
        }

        /// <summary>
        /// True when a plan names the task as one of its schedule policies. Plans have no name column
        /// here, so the plan is named by its id.
        /// </summary>
        public bool GetIsScheduleAssociatedToPlan(long taskId, ref int planId, ref string planName)
        {
            using var db = _newContext();
            string id = taskId.ToString();
            int plan = (from pp in db.AppPlanProp
                        join p in db.AppPlan on pp.ComponentNameId equals p.Id
                        where PlanSchedulePolicyProps.Contains(pp.AttrName) && pp.AttrVal == id
                        select p.Id).FirstOrDefault();
            if (plan == 0) return false;
            planId = plan;
            planName = plan.ToString();
            return true;
        }

        public void MarkCreateTaskReqProcessed(int requestId)
        {
            using var db = _newContext();
            db.TmCreateTaskRequest.Where(r => r.Id == requestId).ExecuteUpdate(s => s.SetProperty(r => r.Processed, 1));
        }

        /// <summary>The pattern is marked deleted and its run times still to come are dropped.</summary>
        public void MarkPatternDeleted(long patternId, CommServDBORMContext db)
        {
            TmPattern pattern = db.TmPattern.Find((int)patternId);
            if (pattern == null) return;
            pattern.Deleted = 1;
            db.SaveChanges();
            DeleteUnprocessedRunTimeForPattern(patternId, db);
        }

        /// <summary>Marks the pattern deleted only when no live task uses it any more.</summary>
        public void MarkPatternDeletedForDeletedTask(long patternId, CommServDBORMContext db)
        {
            if (GetTaskForPattern(patternId, db) == null)
                MarkPatternDeleted(patternId, db);
        }

        public void MarkRunTimeAssocProcssed(int runTimeAssocId)
        {
            using var db = _newContext();
            db.TmRunTimeAssoc.Where(r => r.RunTimeAssocId == runTimeAssocId)
                .ExecuteUpdate(s => s.SetProperty(r => r.Processed, 1).SetProperty(r => r.Firing, 0));
        }

        public void MarkRunTimeProcssed(int runTimeId)
        {
            using var db = _newContext();
            db.TmRunTime.Where(r => r.RunTimeId == runTimeId)
                .ExecuteUpdate(s => s.SetProperty(r => r.Processed, 1).SetProperty(r => r.Firing, 0));
        }

        /// <summary>
        /// Drops run times still to come of patterns that are gone, deleted or disabled, and all but the
        /// newest still to come of a pattern; marks processed a run time whose associations all are,
        /// so that its pattern is scheduled again.
        /// </summary>
        public void sanitizeTMRunTimes()
        {
            using var db = _newContext();
            var livePatterns = db.TmPattern.Where(p => p.Deleted == 0 && p.Disabled == 0).Select(p => p.PatternId);
            ProcedureRows.RemoveRunTimes(db, r => r.Processed == 0 && !livePatterns.Contains(r.PatternId));
            var newest = db.TmRunTime.Where(r => r.Processed == 0).GroupBy(r => r.PatternId).Select(g => g.Max(r => r.RunTimeId));
            ProcedureRows.RemoveRunTimes(db, r => r.Processed == 0 && !newest.Contains(r.RunTimeId));
            db.TmRunTime.Where(r => r.Processed == 0 && r.TmRunTimeAssoc.Any() && r.TmRunTimeAssoc.All(a => a.Processed == 1))
                .ExecuteUpdate(s => s.SetProperty(r => r.Processed, 1));
        }

        /// <summary>
        /// For the storage policy the GetBackupEntityInfoReq names (any storagePolicyId attribute; none
        /// means every storage policy), the BackupEntityInfoList of its subclients, each with the
        /// scheduled backup subtasks that cover it; an automatic or continuous one also carries the time
        /// of its pending run.
        /// </summary>
        public void TM_GetNextBackupInfo(ref string xml)
        {
            int storagePolicyId = XElement.Parse(xml).DescendantsAndSelf().Attributes()
                .Where(a => a.Name.LocalName.Equals("storagePolicyId", StringComparison.OrdinalIgnoreCase))
                .Select(a => int.TryParse(a.Value, out int id) ? id : 0).FirstOrDefault();
            using var db = _newContext();
            var scheduled = (from t in db.TmTask
                             join st in db.TmSubTask on t.TaskId equals st.TaskId
                             join pa in db.TmPatternAssoc on st.SubTaskId equals pa.SubTaskId
                             join p in db.TmPattern on pa.PatternId equals p.PatternId
                             where t.Deleted == 0 && t.Disabled == 0 && st.Deleted == 0 && st.SubTaskType == ProcedureRows.BackupSubTaskType &&
                                   pa.Deleted == 0 && p.Deleted == 0 && p.Disabled == 0
                             select new { t.TaskId, t.TaskName, st.SubTaskId, st.SubTaskName, p.PatternId, p.FreqType, p.TzId }).ToList();
            var schedules = new Dictionary<int, List<TMMsgMsg.ScheduleInfo>>();
            foreach (var s in scheduled)
            {
                int next = db.TmRunTime.Where(r => r.PatternId == s.PatternId && r.Processed == 0)
                    .OrderByDescending(r => r.RunTimeId).Select(r => r.NextTime).FirstOrDefault();
                string zone = ProcedureRows.ZoneName(db, s.TzId);
                foreach (AppApplication subclient in ProcedureRows.SubclientsOfTask(db, s.TaskId))
                {
                    if (!schedules.ContainsKey(subclient.Id)) schedules[subclient.Id] = new List<TMMsgMsg.ScheduleInfo>();
                    schedules[subclient.Id].Add(new TMMsgMsg.ScheduleInfo
                    {
                        scheduleEntity = new CvEntitiesMsg.SubtaskEntity
                        {
                            _type_ = CvEntitiesMsg.EntityType.SUBTASK, subtaskId = s.SubTaskId, subtaskName = s.SubTaskName,
                            taskId = s.TaskId, taskName = s.TaskName
                        },
                        // The task manager computes the next time of time-based schedules itself; only
                        // automatic and continuous schedules come with the time of their pending run.
                        freqType = s.FreqType, isfreqTypeSet = true,
                        nextScheduleTime = s.FreqType == 1024 || s.FreqType == ProcedureRows.Continuous ? next : 0,
                        timezoneName = new TMMsgMsg.TimeZoneEntity { TimeZoneID = (uint)s.TzId, TimeZoneName = zone }
                    });
                }
            }
            var list = new TMMsgMsg.BackupEntityInfoList
            {
                subclientInfo = db.AppApplication.AsNoTracking().Where(a => storagePolicyId == 0 || a.StoragePolicyId == storagePolicyId).ToList()
                    .Select(a => new TMMsgMsg.BackupEntityInfo
                    {
                        subclient = ProcedureRows.SubClientEntity(db, a.ClientId, a.AppTypeId, a.InstanceId, a.BackupSetId, a.Id),
                        schedules = schedules.TryGetValue(a.Id, out var found) ? found : new List<TMMsgMsg.ScheduleInfo>()
                    }).ToList()
            };
            xml = ProcedureRows.Text(list);
        }

        /// <summary>The pattern's zone with no job start time of its own (-1).</summary>
        public IEnumerable<TM_TimezoneJobstartTime> TM_getTaskTimezones(int patternId, CommServDBORMContext db)
        {
            var pattern = db.TmPattern.AsNoTracking().FirstOrDefault(p => p.PatternId == patternId);
            if (pattern == null) return new List<TM_TimezoneJobstartTime>();
            return new List<TM_TimezoneJobstartTime>
            {
                new TM_TimezoneJobstartTime { timezoneStdName = ProcedureRows.ZoneName(db, pattern.TzId), jobStartTime = -1 }
            };
        }

        /// <summary>
        /// The BackupEntityInfoList less every schedule whose next time falls in a closed operation
        /// window for the operation on the subclient's client; subclients left without schedules go.
        /// </summary>
        public void TMFilterSubclientsByOperationWindowWrapper(ref string xml, int operation)
        {
            var list = ProcedureRows.Read<TMMsgMsg.BackupEntityInfoList>(xml);
            using var db = _newContext();
            var windows = db.OperationWindow.AsNoTracking().Where(w => w.Operations == 0 || (w.Operations & operation) != 0).ToList();
            var open = new TMMsgMsg.BackupEntityInfoList { subclientInfo = new List<TMMsgMsg.BackupEntityInfo>() };
            foreach (TMMsgMsg.BackupEntityInfo info in list.subclientInfo ?? new List<TMMsgMsg.BackupEntityInfo>())
            {
                int clientId = info.subclient?.clientId ?? 0;
                var schedules = (info.schedules ?? new List<TMMsgMsg.ScheduleInfo>())
                    .Where(s => !windows.Any(w => Closes(w, clientId, s.nextScheduleTime))).ToList();
                if (schedules.Count > 0)
                    open.subclientInfo.Add(new TMMsgMsg.BackupEntityInfo { subclient = info.subclient, schedules = schedules });
            }
            xml = ProcedureRows.Text(open);
        }

        private static bool Closes(OperationWindow w, int clientId, int unixTime)
        {
            if (unixTime <= 0 || (w.ClientId != 0 && w.ClientId != clientId)) return false;
            DateTime local = DateTimeOffset.FromUnixTimeSeconds(unixTime).LocalDateTime;
            if (w.DayMask != 0 && (w.DayMask & (1 << (int)local.DayOfWeek)) == 0) return false;
            int second = (int)local.TimeOfDay.TotalSeconds;
            return w.StartTime <= w.EndTime ? second >= w.StartTime && second < w.EndTime
                                            : second >= w.StartTime || second < w.EndTime;
        }
    }

    public class CVTMDataContext : ICVTMDataContext
    {
        private readonly Func<CommServDBORMContext> _newContext;

        public CVTMDataContext(Func<CommServDBORMContext> newContext)
        {
            _newContext = newContext;
        }

        /// <summary>The subscription follows the jobs the CreateTaskResp lists; the answer is a GenericResp.</summary>
        public AppJobDetailUpdateSubscriptionResult AppJobDetailUpdateSubscription(int subscriptionId, string jobIdsXml, CommServDBORMContext db)
        {
            var jobIds = (ProcedureRows.Read<TMMsgMsg.CreateTaskResp>(jobIdsXml).jobIds ?? new List<string>())
                .Select(j => long.TryParse(j, out long id) ? id : 0).Where(id => id > 0).Distinct().ToList();
            var resp = new TMMsgMsg.GenericResp();
            if (jobIds.Count == 0)
            {
                resp.errorCode = ProcedureRows.ErrNotFound;
                resp.errorMessage = $"No job ids to add to subscription [{subscriptionId}]";
            }
            else
            {
                foreach (long jobId in jobIds.Where(id => !db.AppJobSubscription.Any(s => s.SubscriptionId == subscriptionId && s.JobId == id)))
                    db.AppJobSubscription.Add(new AppJobSubscription { SubscriptionId = subscriptionId, JobId = jobId });
                db.SaveChanges();
                resp.errorMessage = $"Subscription [{subscriptionId}] follows jobs [{string.Join(",", jobIds)}]";
            }
            return new AppJobDetailUpdateSubscriptionResult { o_responseXML = ProcedureRows.Text(resp) };
        }

        /// <summary>Live-sync replications whose source is the request's destination and whose destination is its source.</summary>
        public XElement AppLiveSyncCheckReverseReplication(string inputXml)
        {
            var site = ProcedureRows.Read<TMMsgMsg.LiveSyncReplicationReq>(inputXml).siteInfo ?? new TMMsgMsg.LiveSyncReplicationInfo();
            using var db = _newContext();
            var found = LiveSyncPairs(db, null).Where(p => Same(site.destination, p.source) && Same(site.source, p.destination)).ToList();
            return ProcedureRows.Xml(new AppMsg.LiveSyncReplicationResp { siteInfo = found });
        }

        /// <summary>Live-sync replications with the request's source and destination.</summary>
        public XElement AppLiveSyncReplicationsGetInfo(string inputXml)
        {
            var site = ProcedureRows.Read<TMMsgMsg.LiveSyncReplicationReq>(inputXml).siteInfo ?? new TMMsgMsg.LiveSyncReplicationInfo();
            using var db = _newContext();
            var found = LiveSyncPairs(db, null).Where(p => Same(site.source, p.source) && Same(site.destination, p.destination)).ToList();
            return ProcedureRows.Xml(new AppMsg.LiveSyncReplicationResp { siteInfo = found });
        }

        /// <summary>The restore jobs to start for the sync requests of the pair that are being started.</summary>
        public List<TMMsgMsg.SyncJobReqInfo> AppSyncGetJobReqInfo(int sourceSubclientId, int destClientId)
        {
            using var db = _newContext();
            var source = db.AppApplication.AsNoTracking().FirstOrDefault(a => a.Id == sourceSubclientId);
            if (source == null) return new List<TMMsgMsg.SyncJobReqInfo>();
            int now = ProcedureRows.UnixNow();
            return db.AppSyncCloudStats.AsNoTracking()
                .Where(r => r.SourceSubclientId == sourceSubclientId && r.DestClientId == destClientId && r.Status == 1).ToList()
                .Select(r => new TMMsgMsg.SyncJobReqInfo
                {
                    srcClientId = source.ClientId, srcApplicationId = source.AppTypeId, srcInstanceId = source.InstanceId,
                    srcBackupSetId = source.BackupSetId, srcSubClientId = source.Id, destClientId = r.DestClientId,
                    destPath = r.DestPath ?? "", srcItems = r.SrcItems ?? "", syncWebfolders = r.SyncWebfolders ?? "",
                    ownerId = r.OwnerId, fromTime = r.FromTime, toTime = now, useMapFile = 0, syncJobFlags = 0,
                    sourceConfigOptions = "", destConfigOptions = ""
                }).ToList();
        }

        /// <summary>The sync requests that wait.</summary>
        public List<SyncInfo> AppSyncGetSyncList()
        {
            using var db = _newContext();
            return db.AppSyncCloudStats.AsNoTracking().Where(r => r.Status == 0).ToList()
                .Select(r => new SyncInfo
                {
                    sourceSubclientId = r.SourceSubclientId, destClientId = r.DestClientId,
                    destPhysicalClientId = r.DestPhysicalClientId, syncWebfolders = r.SyncWebfolders
                }).ToList();
        }

        /// <summary>
        /// Drops sync requests whose source subclient or destination client is gone. The answer lists
        /// the share users to mail, which this machine does not keep (ShareFolderEmailResp, empty).
        /// </summary>
        public void AppSyncMaintenance(ref int returnValue, ref string returnMessage, ref XElement resultXml)
        {
            using var db = _newContext();
            int removed = db.AppSyncCloudStats
                .Where(r => !db.AppApplication.Any(a => a.Id == r.SourceSubclientId) || !db.AppClient.Any(c => c.Id == r.DestClientId))
                .ExecuteDelete();
            returnValue = 0;
            returnMessage = $"Removed [{removed}] sync requests of deleted subclients or clients";
            resultXml = ProcedureRows.Xml(new AppMsg.ShareFolderEmailResp());
        }

        /// <summary>
        /// operation 1: the pair's waiting requests are being started. operation -1 with a pair: its
        /// restore job was recorded up to toTime. operation -1 without a pair: requests whose job is
        /// recorded are handed over to it (deleted); those whose job is not wait again.
        /// </summary>
        public AppSyncProcessSyncJobResult AppSyncProcessSyncJob(int sourceSubclientId, int destClientId, string syncFolders, long jobId, long toTime, int operation)
        {
            using var db = _newContext();
            var pair = db.AppSyncCloudStats.Where(r => r.SourceSubclientId == sourceSubclientId && r.DestClientId == destClientId &&
                                                       (syncFolders == null || syncFolders == "" || r.SyncWebfolders == syncFolders));
            if (operation == 1)
            {
                pair.Where(r => r.Status == 0).ExecuteUpdate(s => s.SetProperty(r => r.Status, 1));
            }
            else if (sourceSubclientId > 0 || destClientId > 0)
            {
                pair.Where(r => r.Status == 1).ExecuteUpdate(s => s.SetProperty(r => r.Status, 2).SetProperty(r => r.JobId, jobId).SetProperty(r => r.ToTime, (int)toTime));
            }
            else
            {
                db.AppSyncCloudStats.Where(r => r.Status == 2 && db.TmJobs.Any(j => j.JobId == r.JobId)).ExecuteDelete();
                db.AppSyncCloudStats.Where(r => r.Status == 2).ExecuteUpdate(s => s.SetProperty(r => r.Status, 0));
            }
            return new AppSyncProcessSyncJobResult { o_syncStatus = 0 };
        }

        /// <summary>One entry per storage policy for a user with a row in UMUsers; none otherwise.</summary>
        public List<GetStoragePolicyForUserResult> daGetStoragePolicyForUser(int userId, CommServDBORMContext db)
        {
            if (!ProcedureRows.UserExists(db, userId)) return new List<GetStoragePolicyForUserResult>();
            return db.ArchGroup.Select(g => g.Id).ToList().Select(_ => new GetStoragePolicyForUserResult()).ToList();
        }

        /// <summary>No e-discovery data source keeps crawl options on this machine: an empty list.</summary>
        public List<SEAGetEDiscoveryDatasourceJobOptionsResult> SEAGetEDiscoveryDatasourceJobOptions(int entityId, int entityType, string dataSourceId, int clientId, out int errorCode, out string errorString, out int isEntityAUser, CommServDBORMContext db)
        {
            errorCode = 0;
            errorString = "";
            isEntityAUser = entityType == (int)TMMsgMsg.TreeItemType.USER_ACCOUNT ? 1 : 0;
            return new List<SEAGetEDiscoveryDatasourceJobOptionsResult>();
        }

        /// <summary>Deletes the security associations of each (type, id) pair with an id; 0 on success.</summary>
        public int sec_deleteSecurityAssociationsForEntity(int entityType1, int entityId1, int entityType2, int entityId2, int entityType3, int entityId3, int entityType4, int entityId4, int entityType5, int entityId5)
        {
            using var db = _newContext();
            var pairs = new[] { (entityType1, entityId1), (entityType2, entityId2), (entityType3, entityId3), (entityType4, entityId4), (entityType5, entityId5) };
            foreach (var (type, id) in pairs.Where(p => p.Item2 != 0))
                db.UmgroupAssociation.Where(u => u.Type1 == type && u.Id1 == id).ExecuteDelete();
            return 0;
        }

        /// <summary>
        /// Adds the option rows the submitter reads that the option XML walk does not write: a backup
        /// subtask's backup level (option 458405394) from its backupOpts. Admin subtasks have none.
        /// </summary>
        public void TM_AddBitOptions(int taskId, int? subTaskId, int subTaskType, ref int? returnValue, ref string errorString, CommServDBORMContext db)
        {
            var subTask = db.TmSubTask.Include(s => s.TmSubTaskOptions).Include(s => s.TmSubTaskXmloptions)
                .FirstOrDefault(s => s.SubTaskId == subTaskId && s.TaskId == taskId);
            if (subTask == null)
            {
                returnValue = ProcedureRows.ErrNotFound;
                errorString = $"Subtask [{subTaskId}] of task [{taskId}] not found";
                return;
            }
            returnValue = 0;
            errorString = "";
            if (subTaskType != ProcedureRows.BackupSubTaskType || subTask.TmSubTaskOptions.Any(o => o.OptionId == ProcedureRows.BackupLevelOption))
                return;
            var options = ProcedureRows.Read<TMMsgMsg.JobOption>(subTask.TmSubTaskXmloptions?.XmlValue);
            int level = (int)(options.backupOpts?.backupLevel ?? 0);
            db.TmSubTaskOptions.Add(new TmSubTaskOptions
            {
                SubTaskId = subTask.SubTaskId, OptionId = ProcedureRows.BackupLevelOption,
                Type = (int)TMMsgMsg.GenericOptionType.GENERIC_OPTION_TYPE_INT, Value = level.ToString()
            });
            db.SaveChanges();
            errorString = $"Backup level [{level}] set for subtask [{subTask.SubTaskId}]";
        }

        /// <summary>Subclient associations of the task missing their client, agent, instance or backup set get them from the subclient.</summary>
        public void TM_AddMissingEnities(int taskId, int? subTaskId, ref int? returnValue, ref string errorString, CommServDBORMContext db)
        {
            var incomplete = db.TmAssocEntity.Where(a => a.TaskId == taskId && a.SubclientId > 0 &&
                                                        (a.ClientId <= 0 || a.ApptypeId <= 0 || a.InstanceId <= 0 || a.BackupsetId <= 0)).ToList();
            foreach (TmAssocEntity a in incomplete)
            {
                var subclient = db.AppApplication.AsNoTracking().FirstOrDefault(s => s.Id == a.SubclientId);
                if (subclient == null) continue;
                a.ClientId = subclient.ClientId;
                a.ApptypeId = subclient.AppTypeId;
                a.InstanceId = subclient.InstanceId;
                a.BackupsetId = subclient.BackupSetId;
            }
            db.SaveChanges();
            returnValue = 0;
            errorString = "";
        }

        /// <summary>
        /// Splits one association off a task: a copy of the task (subtasks, options, patterns and
        /// filters) owned by the user takes the association, which leaves the original.
        /// </summary>
        public void TM_decoupleTask(int userId, int localeId, string sequenceNumber, int taskId, int assocId, ref int errorCode, ref string errorString)
        {
            using var db = _newContext();
            TmTask copy = db.TmTask.AsNoTrackingWithIdentityResolution()
                .Include(t => t.TmAssocFilter).Include(t => t.TmAssocWorkFlowEntity)
                .Include(t => t.TmSubTask).ThenInclude(s => s.TmSubTaskOptions)
                .Include(t => t.TmSubTask).ThenInclude(s => s.TmSubTaskXmloptions)
                .Include(t => t.TmSubTask).ThenInclude(s => s.TmPatternAssocs).ThenInclude(pa => pa.Pattern).ThenInclude(p => p.TmRepeatPattern)
                .FirstOrDefault(t => t.TaskId == taskId && t.Deleted == 0);
            TmAssocEntity assoc = db.TmAssocEntity.FirstOrDefault(a => a.AssocId == assocId && a.TaskId == taskId);
            if (copy == null || assoc == null)
            {
                errorCode = ProcedureRows.ErrNotFound;
                errorString = $"Task [{taskId}] with association [{assocId}] not found";
                return;
            }
            string name = $"{copy.TaskName}_{assocId}";
            if (db.TmTask.Any(t => t.TaskName == name && t.Deleted == 0))
            {
                errorCode = ProcedureRows.ErrRefused;
                errorString = $"A task named [{name}] already exists";
                return;
            }
            copy.TaskId = 0;
            copy.TaskName = name;
            copy.Guid = Guid.NewGuid().ToString();
            copy.OwnerId = userId;
            copy.LocaleId = localeId;
            copy.SequenceNumber = sequenceNumber;
            copy.Created = ProcedureRows.UnixNow();
            copy.Modified = 0;
            copy.TmAssocEntities = new List<TmAssocEntity> { assoc };
            foreach (TmAssocFilter filter in copy.TmAssocFilter) filter.TaskId = 0;
            foreach (TmSubTask subTask in copy.TmSubTask)
            {
                subTask.SubTaskId = 0;
                subTask.TaskId = 0;
                subTask.Task = copy;
                foreach (TmSubTaskOptions option in subTask.TmSubTaskOptions) option.SubTaskId = 0;
                foreach (TmPatternAssoc patternAssoc in subTask.TmPatternAssocs)
                {
                    patternAssoc.SubTaskId = 0;
                    patternAssoc.PatternId = 0;
                    patternAssoc.Pattern.PatternId = 0;
                    patternAssoc.Pattern.Scheduling = 0;
                    foreach (TmRepeatPattern repeat in patternAssoc.Pattern.TmRepeatPattern) repeat.PatternId = 0;
                }
            }
            db.TmTask.Add(copy);
            db.SaveChanges();
            errorCode = 0;
            errorString = "";
        }

        /// <summary>
        /// The live-sync pairs of the subtask (LiveSyncReplicationResp); it needs to run when it has
        /// one. The request's run task options change nothing here.
        /// </summary>
        public void TM_doesLiveSyncTaskNeedToRun(int? subTaskId, int? initFrom, int localeId, ref int? needToRun, ref int? errorCode, ref string errorString, ref XElement replicationXml, CommServDBORMContext db)
        {
            if (!LiveSubTask(db, subTaskId, ref needToRun, ref errorCode, ref errorString)) return;
            var pairs = LiveSyncPairs(db, subTaskId);
            needToRun = pairs.Count > 0 ? 1 : 0;
            errorCode = 0;
            errorString = pairs.Count > 0 ? "" : $"Subtask [{subTaskId}] has no live sync replication pair";
            replicationXml = ProcedureRows.Xml(new AppMsg.LiveSyncReplicationResp { siteInfo = pairs });
        }

        /// <summary>
        /// The VM replication entities of the subtask (GetVSAReplicationResp: one site per association
        /// of its task, none reverting); it needs to run when it has one.
        /// </summary>
        public void TM_doesReplicationTaskNeedToRun(int? subTaskId, int? initFrom, int localeId, ref int? needToRun, ref int? errorCode, ref string errorString, ref XElement replicationXml, CommServDBORMContext db)
        {
            if (!LiveSubTask(db, subTaskId, ref needToRun, ref errorCode, ref errorString)) return;
            int taskId = db.TmSubTask.Where(s => s.SubTaskId == subTaskId).Select(s => s.TaskId).First();
            var sites = db.TmAssocEntity.AsNoTracking().Where(a => a.TaskId == taskId && a.Exclude != 1).ToList()
                .Select(a => new AppMsg.VSAReplicationInfo
                {
                    replicationId = a.AssocId, flags = 0,
                    entity = ProcedureRows.SubClientEntity(db, a.ClientId, a.ApptypeId, a.InstanceId, a.BackupsetId, a.SubclientId)
                }).ToList();
            needToRun = sites.Count > 0 ? 1 : 0;
            errorCode = 0;
            errorString = sites.Count > 0 ? "" : $"Subtask [{subTaskId}] has no replication entity";
            replicationXml = ProcedureRows.Xml(new AppMsg.GetVSAReplicationResp { siteInfo = sites });
        }

        /// <summary>The entities an admin subtask runs on: its task's included associations and workflows.</summary>
        public List<CvEntitiesMsg.TM_AdminEntity> TM_GetAdminEntity(int taskId, int? subTaskId, int initFrom, CommServDBORMContext db)
        {
            if (!db.TmSubTask.Any(s => s.SubTaskId == subTaskId && s.TaskId == taskId && s.Deleted == 0))
                return new List<CvEntitiesMsg.TM_AdminEntity>();
            var entities = db.TmAssocEntity.AsNoTracking().Where(a => a.TaskId == taskId && a.Exclude != 1).ToList()
                .Select(a => new CvEntitiesMsg.TM_AdminEntity
                {
                    agentLessPolicyId = a.AgentlessPolicyId, appId = a.SubclientId, appTypeId = a.ApptypeId, backupsetId = a.BackupsetId,
                    clientGroupId = a.ClientGroupId, clientId = a.ClientId, copyId = a.CopyId, entityId = a.entityId, entityType = a.AssocType,
                    instanceId = a.InstanceId, libraryId = a.LibraryId, logMonitoringPolicyId = (int)a.LogMonitoringPolicyId,
                    mediaAgentId = a.MediaAgentId, policyId = a.PolicyId, sidbStoreId = a.SidbStoreId, srmReportSet = a.SrmReportSet,
                    srmReportType = a.SrmReportType, trackingPolicyId = a.TrackingPolicyId, workFlowId = a.WorkflowId
                }).ToList();
            entities.AddRange(db.TmTask.Where(t => t.TaskId == taskId).SelectMany(t => t.TmAssocWorkFlowEntity).Where(w => w.Exclude != 1).ToList()
                .Select(w => new CvEntitiesMsg.TM_AdminEntity { workFlowId = w.WorkflowId, clientId = w.ClientId, workflowOption = w.WorkflowOption }));
            return entities;
        }

        /// <summary>
        /// The subclients a backup subtask runs on: those its task's associations cover, narrowed to the
        /// given associations when there are any, each at the run's backup level (run task option
        /// 458405394, else the subtask's option, else its backupOpts). Clients' own time zones and job
        /// start times are not kept here, so every subclient belongs to the run's zone; flags,
        /// initFrom and localeId change nothing.
        /// </summary>
        public IEnumerable<TM_BackupEntity> TM_GetBackupEntity(int taskId, int? subTaskId, string timeZoneName, int flags, int initFrom, XElement runTaskOptions, ref string errorXml, int? jobStartTime, XElement associations, CommServDBORMContext db, int localeId)
        {
            errorXml = "";
            var subTask = db.TmSubTask.Include(s => s.Task).Include(s => s.TmSubTaskOptions).Include(s => s.TmSubTaskXmloptions)
                .FirstOrDefault(s => s.SubTaskId == subTaskId && s.TaskId == taskId);
            if (subTask == null || subTask.Deleted != 0 || subTask.Task.Deleted != 0)
            {
                string message = $"Backup subtask [{subTaskId}] of task [{taskId}] not found";
                errorXml = ProcedureRows.Text(new TMMsgMsg.GetBackupEntityResp
                {
                    genericResp = new TMMsgMsg.GenericResp { errorCode = ProcedureRows.ErrNotFound, errorMessage = message, displayErrorMessage = message }
                });
                return new List<TM_BackupEntity>();
            }
            var subclients = ProcedureRows.SubclientsOfTask(db, taskId);
            var wanted = ProcedureRows.Read<TMMsgMsg.Associations>(associations).entity ?? new List<CvEntitiesMsg.GenericEntity>();
            if (wanted.Count > 0)
            {
                var named = wanted.SelectMany(e => ProcedureRows.Subclients(db, e.clientId, e.applicationId, e.instanceId, e.backupsetId, e.subclientId)).ToList();
                subclients = db.TmAssocEntity.Any(a => a.TaskId == taskId)
                    ? subclients.Where(s => named.Any(n => n.Id == s.Id)).ToList()
                    : named.GroupBy(n => n.Id).Select(g => g.First()).ToList();
            }
            int level = BackupLevel(subTask, runTaskOptions);
            return subclients.Select(s => new TM_BackupEntity
            {
                appId = s.Id, clientId = s.ClientId, appTypeId = s.AppTypeId, instanceId = s.InstanceId, backupsetId = s.BackupSetId, bkpLevel = level
            }).ToList();
        }

        /// <summary>
        /// Queues a run for each live continuous schedule (frequency 4096) with none waiting whose last
        /// run is at least its interval (freq_interval minutes, at least 1) ago.
        /// </summary>
        public void TM_GetContinuousPatterns(ref int errorCode, ref string errorString)
        {
            using var db = _newContext();
            int now = ProcedureRows.UnixNow();
            var queued = new List<int>();
            foreach (var (pattern, _) in ProcedureRows.LivePatterns(db, ProcedureRows.Continuous))
            {
                if (queued.Contains(pattern.PatternId) || ProcedureRows.HasPendingRunTime(db, pattern.PatternId)) continue;
                TmRunTime last = ProcedureRows.LastRunTime(db, pattern.PatternId);
                if (last != null && last.NextTime + Math.Max(pattern.FreqInterval, 1) * 60 > now) continue;
                ProcedureRows.AddDueRunTime(db, pattern, last);
                queued.Add(pattern.PatternId);
            }
            db.SaveChanges();
            errorCode = 0;
            errorString = queued.Count > 0 ? $"Queued runs of continuous patterns [{string.Join(",", queued)}]" : "";
        }

        /// <summary>After-job-completes schedules of tasks without VM (app type 106) associations.</summary>
        public void TM_GetJobCompletedPatterns(ref int errorCode, ref string errorString)
        {
            QueueAfterJobRuns(false, ref errorCode, ref errorString);
        }

        /// <summary>The next job id: the largest recorded job id plus one, starting at 1.</summary>
        public long? TM_GetNextJobId(CommServDBORMContext db)
        {
            return (db.TmJobs.Max(j => (long?)j.JobId) ?? 0) + 1;
        }

        /// <summary>
        /// GetTaskDetailResp with the task the job ran for, as the immediate task it ran as: the job's
        /// subtask with the options stored with the job (else the subtask's), and the entities the
        /// job ran on (else the task's associations). An unknown job raises an error; an unknown
        /// user gives a GenericResp with an error.
        /// </summary>
        public void TM_GetTaskDetailByJob(long jobId, int userId, int localeId, ref XElement taskDetail)
        {
            using var db = _newContext();
            TmJobRequest request = (from j in db.TmJobs
                                    join r in db.TmJobRequest on j.JobRequestId equals r.JobRequestId
                                    where j.JobId == jobId
                                    select r).FirstOrDefault();
            TmTask task = request == null ? null : db.TmTask.AsNoTracking().Include(t => t.TmAssocEntities).FirstOrDefault(t => t.TaskId == request.TaskId);
            // Like the procedure, an unknown job raises an error; an unknown user is answered.
            if (task == null)
                throw new InvalidOperationException($"No task found for job [{jobId}]");
            if (!ProcedureRows.UserExists(db, userId))
            {
                string reason = $"User [{userId}] not found";
                taskDetail = ProcedureRows.Xml(new TMMsgMsg.GenericResp { errorCode = ProcedureRows.ErrNotFound, errorMessage = reason, displayErrorMessage = reason });
                return;
            }
            var subTasks = db.TmSubTask.AsNoTracking().Include(s => s.TmSubTaskXmloptions)
                .Include(s => s.TmPatternAssocs).ThenInclude(pa => pa.Pattern).ThenInclude(p => p.TmRepeatPattern)
                .Where(s => s.TaskId == task.TaskId && (request.SubTaskId == 0 || s.SubTaskId == request.SubTaskId)).ToList();
            string jobOptions = ProcedureRows.JobOptions(db, jobId, ProcedureRows.JobOptionsKind);
            string entitiesXml = ProcedureRows.JobOptions(db, jobId, ProcedureRows.EntitiesKind);
            var jobEntities = entitiesXml != null && XElement.Parse(entitiesXml).Name.LocalName == nameof(TMMsgMsg.OperationEntity)
                ? ProcedureRows.Read<TMMsgMsg.OperationEntity>(entitiesXml).associations : null;
            var info = new TMMsgMsg.TaskInfo
            {
                task = TaskMessage(task),
                subTasks = subTasks.Select(s => SubTaskMessage(task, s, jobOptions ?? s.TmSubTaskXmloptions?.XmlValue)).ToList(),
                associations = jobEntities != null && jobEntities.Count > 0 ? jobEntities : task.TmAssocEntities.Select(ProcedureRows.GenericEntity).ToList()
            };
            // A job runs as an immediate job of its subtask, so its detail is that immediate task:
            // no name or pattern of its own; the subtasks still name the task they belong to.
            info.task.taskType = TMMsgMsg.TaskType.iDA;
            info.task.taskId = 0;
            info.task.taskName = null;
            info.task.task = null;
            info.task.GUID = null;
            info.subTasks.ForEach(s => s.pattern = null);
            taskDetail = ProcedureRows.Xml(new TMMsgMsg.GetTaskDetailResp { taskInfo = info });
        }

        /// <summary>After-job-completes schedules of tasks with VM (app type 106) associations.</summary>
        public void TM_GetVSAJobCompletedPatterns(ref int errorCode, ref string errorString)
        {
            QueueAfterJobRuns(true, ref errorCode, ref errorString);
        }

        /// <summary>The JobOption XML stored with the job; an empty JobOption when none is.</summary>
        public XElement TM_GetXMLJobOptions(long jobId)
        {
            using var db = _newContext();
            string xml = ProcedureRows.JobOptions(db, jobId, ProcedureRows.JobOptionsKind);
            return string.IsNullOrWhiteSpace(xml) ? ProcedureRows.Xml(new TMMsgMsg.JobOption()) : XElement.Parse(xml);
        }

        /// <summary>
        /// Records a job of the job request and returns its id: the given id when positive, else the
        /// job row already reserved for the request (TM_ProcessOSCRequest), else the next job id. The
        /// job keeps the options waiting for its subtask (else the subtask's own), the entities it runs
        /// on (the given XML, or the backup subclient appId) and the entity options given.
        /// </summary>
        public void TM_InsertJobAndOptions(int jobRequestId, int assocId, int taskId, int? subTaskId, int subTaskType, long predecessor, string sequenceNumber, int appId, int status, int userId, int backupLevel, int jobTaskNo, XElement entityList, XElement entityInfo, ref long? jobId, ref int? errorCode, ref string errorString, CommServDBORMContext db)
        {
            if (!db.TmJobRequest.Any(r => r.JobRequestId == jobRequestId))
            {
                errorCode = ProcedureRows.ErrNotFound;
                errorString = $"Job request [{jobRequestId}] not found";
                return;
            }
            long id = jobId ?? 0;
            if (id <= 0)
                id = db.TmJobs.Where(j => j.JobRequestId == jobRequestId && !db.TmJobOptions.Any(o => o.JobId == j.JobId))
                         .Select(j => (long?)j.JobId).FirstOrDefault() ?? TM_GetNextJobId(db).Value;
            TmJobs job = db.TmJobs.Find(id);
            if (job == null) db.TmJobs.Add(job = new TmJobs { JobId = id });
            job.JobRequestId = jobRequestId;
            job.Predecessor = (int)predecessor;
            job.Status = status;

            int waitingFor = subTaskId ?? 0;
            string options = db.TmJobOptions.Where(o => o.JobId == 0 && o.SubTaskId == waitingFor && o.Kind == ProcedureRows.JobOptionsKind)
                                 .OrderByDescending(o => o.Id).Select(o => o.XmlValue).FirstOrDefault()
                             ?? ProcedureRows.SubTaskOptionsXml(db, subTaskId);
            AddJobOption(db, id, taskId, subTaskId, ProcedureRows.JobOptionsKind, options);
            if (entityList == null && appId > 0)
                entityList = SubclientEntities(db, appId);
            if (entityList != null)
                AddJobOption(db, id, taskId, subTaskId, ProcedureRows.EntitiesKind, entityList.ToString());
            if (entityInfo != null)
                AddJobOption(db, id, taskId, subTaskId, ProcedureRows.RunTaskOptionsKind, entityInfo.ToString());
            db.SaveChanges();
            jobId = id;
            errorCode = 0;
            errorString = "";
        }

        /// <summary>
        /// Stores job options for the subtask (the given XML, else the subtask's): with the job when a
        /// job id is given, else as the options waiting for the subtask's next job.
        /// </summary>
        public void TM_InsertJobOptions(int jobRequestId, int taskId, int? subTaskId, int userId, XElement options, long? jobId, ref int? errorCode, ref string errorString, CommServDBORMContext db)
        {
            if (!db.TmSubTask.Any(s => s.SubTaskId == subTaskId && s.TaskId == taskId))
            {
                errorCode = ProcedureRows.ErrNotFound;
                errorString = $"Subtask [{subTaskId}] of task [{taskId}] not found";
                return;
            }
            string xml = options?.ToString() ?? ProcedureRows.SubTaskOptionsXml(db, subTaskId);
            long id = jobId ?? 0;
            if (id > 0)
                AddJobOption(db, id, taskId, subTaskId, ProcedureRows.JobOptionsKind, xml);
            else
                SetWaitingOptions(db, taskId, subTaskId.Value, xml);
            db.SaveChanges();
            errorCode = 0;
            errorString = "";
        }

        /// <summary>
        /// The options of the resubmitted job wait for the next job of each subtask of the new task that
        /// does the same operation.
        /// </summary>
        public void TM_InsertJobResubmitOptions(int taskId, int userId, long resubmittedJobId, ref int errorCode, ref string errorString)
        {
            using var db = _newContext();
            int operation = (from j in db.TmJobs
                             join r in db.TmJobRequest on j.JobRequestId equals r.JobRequestId
                             where j.JobId == resubmittedJobId
                             select (int?)r.OperationType).FirstOrDefault() ?? -1;
            string xml = ProcedureRows.JobOptions(db, resubmittedJobId, ProcedureRows.JobOptionsKind);
            if (operation < 0 || xml == null)
            {
                errorCode = ProcedureRows.ErrNotFound;
                errorString = $"No options stored with job [{resubmittedJobId}]";
                return;
            }
            foreach (int subTaskId in db.TmSubTask.Where(s => s.TaskId == taskId && s.OperationType == operation).Select(s => s.SubTaskId).ToList())
                SetWaitingOptions(db, taskId, subTaskId, xml);
            db.SaveChanges();
            errorCode = 0;
            errorString = "";
        }

        /// <summary>Stores the run task options of the TaskOperationReq with the job.</summary>
        public void TM_InsertRunTaskOptions(int taskId, int? subTaskId, long jobId, XElement request, ref int? errorCode, ref string errorString, CommServDBORMContext db)
        {
            if (jobId <= 0)
            {
                errorCode = ProcedureRows.ErrNotFound;
                errorString = $"No job [{jobId}] to store run task options with";
                return;
            }
            var runTaskOptions = ProcedureRows.Read<TMMsgMsg.TaskOperationReq>(request).runTaskOptions;
            if (runTaskOptions?.options?.Count > 0)
            {
                AddJobOption(db, jobId, taskId, subTaskId, ProcedureRows.RunTaskOptionsKind, ProcedureRows.Text(runTaskOptions));
                db.SaveChanges();
            }
            errorCode = 0;
            errorString = "";
        }

        /// <summary>
        /// Deletes the run times of patterns no live task uses, the processed run times older than the
        /// last processed one of their pattern (which the scheduler counts on), and processed
        /// create-task requests; answers a GenericResp summary.
        /// </summary>
        public void TM_maintenance(ref XElement result, CommServDBORMContext db)
        {
            var livePatterns = from pa in db.TmPatternAssoc
                               join st in db.TmSubTask on pa.SubTaskId equals st.SubTaskId
                               join t in db.TmTask on st.TaskId equals t.TaskId
                               join p in db.TmPattern on pa.PatternId equals p.PatternId
                               where pa.Deleted == 0 && st.Deleted == 0 && t.Deleted == 0 && p.Deleted == 0
                               select pa.PatternId;
            int dead = ProcedureRows.RemoveRunTimes(db, r => !livePatterns.Contains(r.PatternId));
            var lastOfPattern = db.TmRunTime.Where(r => r.Processed == 1).GroupBy(r => r.PatternId).Select(g => g.Max(r => r.RunTimeId));
            int old = ProcedureRows.RemoveRunTimes(db, r => r.Processed == 1 && !lastOfPattern.Contains(r.RunTimeId));
            var requests = db.TmCreateTaskRequest.Where(r => r.Processed == 1).ToList();
            db.TmCreateTaskRequest.RemoveRange(requests);
            db.SaveChanges();
            result = ProcedureRows.Xml(new TMMsgMsg.GenericResp
            {
                errorCode = 0,
                errorMessage = $"Deleted [{dead}] run times of deleted schedules, [{old}] old processed run times and [{requests.Count}] processed create-task requests"
            });
        }

        /// <summary>
        /// An OSC request joins the subtask's job that has not started yet (Status NOT_STARTED) when
        /// there is one; otherwise it gets the next job id, which the caller records.
        /// </summary>
        public void TM_ProcessOSCRequest(int taskId, int? subTaskId, int userId, XElement request, ref int? jobIsRunning, ref long? jobId, ref int? errorCode, ref string errorString, CommServDBORMContext db)
        {
            if (!db.TmSubTask.Any(s => s.SubTaskId == subTaskId && s.TaskId == taskId && s.Deleted == 0))
            {
                errorCode = ProcedureRows.ErrNotFound;
                errorString = $"Subtask [{subTaskId}] of task [{taskId}] not found";
                return;
            }
            long waiting = (from j in db.TmJobs
                            join r in db.TmJobRequest on j.JobRequestId equals r.JobRequestId
                            where r.SubTaskId == subTaskId && j.Status == (int)TMMsgMsg.JobStatus.NOT_STARTED
                            orderby j.JobId descending
                            select j.JobId).FirstOrDefault();
            jobIsRunning = waiting > 0 ? 1 : 0;
            jobId = waiting > 0 ? waiting : TM_GetNextJobId(db);
            errorCode = 0;
            errorString = "";
        }

        public void TM_removeAlert(int taskId, int alertId)
        {
            using var db = _newContext();
            db.TmTask.Where(t => t.TaskId == taskId && t.AlertId == alertId).ExecuteUpdate(s => s.SetProperty(t => t.AlertId, 0));
        }

        /// <summary>
        /// For the subtasks the AssociationsForNextRunTimeRecompute names, the last run of each continuous
        /// schedule counts from now, so its next start is one interval away.
        /// </summary>
        public void TM_ResetNextStartTimeForContSched(XElement entities, ref int? errorCode, ref string errorString, CommServDBORMContext db)
        {
            var request = ProcedureRows.Read<AppMsg.AssociationsForNextRunTimeRecompute>(entities);
            var subTaskIds = (request.scheduleEntity ?? new List<CvEntitiesMsg.SubtaskEntity>()).Select(s => s.subtaskId)
                .Concat((request.entity ?? new List<CvEntitiesMsg.GenericEntity>()).Where(e => e.subtask != null).Select(e => e.subtask.subtaskId))
                .Distinct().ToList();
            var patternIds = (from pa in db.TmPatternAssoc
                              join p in db.TmPattern on pa.PatternId equals p.PatternId
                              where subTaskIds.Contains(pa.SubTaskId) && p.FreqType == ProcedureRows.Continuous
                              select p.PatternId).Distinct().ToList();
            foreach (int patternId in patternIds)
            {
                TmRunTime last = ProcedureRows.LastRunTime(db, patternId);
                if (last == null) continue;
                last.NextRunTime = DateTime.UtcNow;
                last.NextTime = ProcedureRows.UnixNow();
            }
            db.SaveChanges();
            errorCode = 0;
            errorString = $"Next start reset for continuous patterns [{string.Join(",", patternIds)}]";
        }

        /// <summary>The request passes (GenericResp errorCode 0) for a user with a row in UMUsers.</summary>
        public void TM_SecurityCheckForTask(int userId, int localeId, int? operation, ref string requestAndResponseXml, CommServDBORMContext db)
        {
            bool known = ProcedureRows.UserExists(db, userId);
            requestAndResponseXml = ProcedureRows.Text(new TMMsgMsg.GenericResp
            {
                errorCode = known ? 0 : ProcedureRows.ErrRefused,
                errorMessage = known ? "" : $"User [{userId}] has no rights for the task"
            });
        }

        public void TM_setAlert(int taskId, int alertId, CommServDBORMContext db)
        {
            TmTask task = db.TmTask.Find(taskId);
            if (task == null) return;
            task.AlertId = alertId;
            db.SaveChanges();
        }

        /// <summary>No VM quota is kept on this machine: a user with a row in UMUsers may provision.</summary>
        public CvEntitiesMsg.VMP_ValidateVmJobResult VMP_ValidateVMJob(int userId, int localeId, XElement vmOptions, CommServDBORMContext db)
        {
            bool known = ProcedureRows.UserExists(db, userId);
            return new CvEntitiesMsg.VMP_ValidateVmJobResult
            {
                errorCode = known ? 0 : ProcedureRows.ErrRefused,
                errorString = known ? "" : $"User [{userId}] not found"
            };
        }

        /// <summary>
        /// Queues a run for each live after-job-completes schedule (frequency 512), VM or not, with none
        /// waiting, once a backup job was recorded since its last run (else since it was made) for a
        /// client its task is associated with.
        /// </summary>
        private void QueueAfterJobRuns(bool vsa, ref int errorCode, ref string errorString)
        {
            using var db = _newContext();
            var queued = new List<int>();
            foreach (var (pattern, taskId) in ProcedureRows.LivePatterns(db, ProcedureRows.AfterJobCompletes))
            {
                var clients = db.TmAssocEntity.Where(a => a.TaskId == taskId && a.Exclude != 1).Select(a => new { a.ClientId, a.ApptypeId }).ToList();
                if (clients.Any(c => c.ApptypeId == ProcedureRows.VsaAppType) != vsa) continue;
                if (queued.Contains(pattern.PatternId) || ProcedureRows.HasPendingRunTime(db, pattern.PatternId)) continue;
                TmRunTime last = ProcedureRows.LastRunTime(db, pattern.PatternId);
                int since = last?.NextTime ?? pattern.Created;
                var clientIds = clients.Select(c => c.ClientId).Where(c => c > 0).ToList();
                bool jobDone = (from j in db.TmJobs
                                join r in db.TmJobRequest on j.JobRequestId equals r.JobRequestId
                                join a in db.TmAssocEntity on r.TaskId equals a.TaskId
                                where r.SubTaskType == ProcedureRows.BackupSubTaskType && r.Created > since && clientIds.Contains(a.ClientId)
                                select j.JobId).Any();
                if (!jobDone) continue;
                ProcedureRows.AddDueRunTime(db, pattern, last);
                queued.Add(pattern.PatternId);
            }
            db.SaveChanges();
            errorCode = 0;
            errorString = queued.Count > 0 ? $"Queued runs of after-job-completes patterns [{string.Join(",", queued)}]" : "";
        }

        /// <summary>False, with needToRun 0 and an error, when the subtask is gone or deleted.</summary>
        private static bool LiveSubTask(CommServDBORMContext db, int? subTaskId, ref int? needToRun, ref int? errorCode, ref string errorString)
        {
            if (db.TmSubTask.Any(s => s.SubTaskId == subTaskId && s.Deleted == 0 && s.Task.Deleted == 0)) return true;
            needToRun = 0;
            errorCode = ProcedureRows.ErrNotFound;
            errorString = $"Subtask [{subTaskId}] not found";
            return false;
        }

        /// <summary>
        /// Live-sync pairs (of one subtask, or of all): each included association of a live task's
        /// live-sync subtask (operation 1007) is a source, and the destination of the subtask's restore
        /// options (instance, else client) its destination.
        /// </summary>
        private static List<TMMsgMsg.LiveSyncReplicationInfo> LiveSyncPairs(CommServDBORMContext db, int? subTaskId)
        {
            var subTasks = db.TmSubTask.AsNoTracking().Include(s => s.Task).Include(s => s.TmSubTaskXmloptions)
                .Where(s => s.OperationType == ProcedureRows.LiveSyncOperation && s.Deleted == 0 && s.Task.Deleted == 0 &&
                            (subTaskId == null || s.SubTaskId == subTaskId)).ToList();
            var pairs = new List<TMMsgMsg.LiveSyncReplicationInfo>();
            foreach (TmSubTask subTask in subTasks)
            {
                var destination = ProcedureRows.Read<TMMsgMsg.JobOption>(subTask.TmSubTaskXmloptions?.XmlValue).restoreOptions?.destination;
                var instance = destination?.destinationInstance;
                int destClientId = instance?.clientId ?? destination?.destClient?.clientId ?? 0;
                foreach (TmAssocEntity a in db.TmAssocEntity.AsNoTracking().Where(a => a.TaskId == subTask.TaskId && a.Exclude != 1).ToList())
                {
                    pairs.Add(new TMMsgMsg.LiveSyncReplicationInfo
                    {
                        source = ProcedureRows.SubClientEntity(db, a.ClientId, a.ApptypeId, a.InstanceId, a.BackupsetId, a.SubclientId),
                        destination = ProcedureRows.SubClientEntity(db, destClientId, instance?.applicationId ?? 0, instance?.instanceId ?? 0, 0, 0),
                        subTask = new CvEntitiesMsg.SubtaskEntity
                        {
                            _type_ = CvEntitiesMsg.EntityType.SUBTASK, subtaskId = subTask.SubTaskId, subtaskName = subTask.SubTaskName,
                            taskId = subTask.TaskId, taskName = subTask.Task.TaskName
                        }
                    });
                }
            }
            return pairs;
        }

        /// <summary>The same entity: every id both sides give (above 0) is equal.</summary>
        private static bool Same(TMMsgMsg.SubClientEntity want, TMMsgMsg.SubClientEntity have)
        {
            if (want == null || have == null) return true;
            static bool Fits(int a, int b) => a <= 0 || b <= 0 || a == b;
            return Fits(want.clientId, have.clientId) && Fits(want.applicationId, have.applicationId) && Fits(want.instanceId, have.instanceId) &&
                   Fits(want.backupsetId, have.backupsetId) && Fits(want.subclientId, have.subclientId);
        }

        private static int BackupLevel(TmSubTask subTask, XElement runTaskOptions)
        {
            var chosen = ProcedureRows.Read<TMMsgMsg.RunTaskOptions>(runTaskOptions).options?.FirstOrDefault(o => o.optionId == ProcedureRows.BackupLevelOption);
            if (chosen != null && int.TryParse(chosen.value, out int level)) return level;
            var row = subTask.TmSubTaskOptions.FirstOrDefault(o => o.OptionId == ProcedureRows.BackupLevelOption);
            if (row != null && int.TryParse(row.Value, out level)) return level;
            return (int)(ProcedureRows.Read<TMMsgMsg.JobOption>(subTask.TmSubTaskXmloptions?.XmlValue).backupOpts?.backupLevel ?? 0);
        }

        /// <summary>The OperationEntity of one subclient, for the job that backs it up.</summary>
        private static XElement SubclientEntities(CommServDBORMContext db, int subclientId)
        {
            var s = db.AppApplication.AsNoTracking().FirstOrDefault(a => a.Id == subclientId);
            var entity = new CvEntitiesMsg.GenericEntity { _type_ = CvEntitiesMsg.EntityType.subclientEntity, subclientId = subclientId };
            if (s != null)
            {
                entity.clientId = s.ClientId;
                entity.applicationId = s.AppTypeId;
                entity.instanceId = s.InstanceId;
                entity.backupsetId = s.BackupSetId;
                entity.subclientName = s.SubclientName;
            }
            return ProcedureRows.Xml(new TMMsgMsg.OperationEntity { associations = new List<CvEntitiesMsg.GenericEntity> { entity } });
        }

        private static void AddJobOption(CommServDBORMContext db, long jobId, int taskId, int? subTaskId, string kind, string xml)
        {
            db.TmJobOptions.Add(new TmJobOptions { JobId = jobId, TaskId = taskId, SubTaskId = subTaskId ?? 0, Kind = kind, XmlValue = xml });
        }

        /// <summary>The options waiting for the subtask's next job (JobId 0) are replaced.</summary>
        private static void SetWaitingOptions(CommServDBORMContext db, int taskId, int subTaskId, string xml)
        {
            db.TmJobOptions.RemoveRange(db.TmJobOptions.Where(o => o.JobId == 0 && o.SubTaskId == subTaskId).ToList());
            AddJobOption(db, 0, taskId, subTaskId, ProcedureRows.JobOptionsKind, xml);
        }

        private static TMMsgMsg.Task TaskMessage(TmTask t)
        {
            return new TMMsgMsg.Task
            {
                taskId = (uint)t.TaskId, taskName = t.TaskName, taskType = (TMMsgMsg.TaskType)t.TaskType,
                task = new CvEntitiesMsg.TaskEntity { taskId = t.TaskId, taskName = t.TaskName },
                description = t.Description, GUID = t.Guid, initiatedFrom = (TMMsgMsg.InitFromType)t.InitiatedFrom,
                ownerId = (uint)t.OwnerId, runUserId = t.RunUserId, policyType = (TMMsgMsg.PolicyType)t.PolicyType,
                sequenceNumber = long.TryParse(t.SequenceNumber, out long sequence) ? sequence : 0,
                alert = t.AlertId != 0 ? new TMMsgMsg.AlertEntity { alertId = t.AlertId } : null,
                originalCC = new TMMsgMsg.CommCellEntity { commCellId = t.OrigCcid },
                taskFlags = new TMMsgMsg.TaskFlags
                {
                    disabled = t.Disabled.ToString(), hidden = t.Hidden.ToString(), uninstalled = t.Uninstalled.ToString(), serial = t.Serial.ToString(),
                    isEZOperation = t.IsEzoperation != 0,
                    isEdgeDrive = t.Flags == TMMsgMsg.TaskFlags.TM_TASK_FLAG_IS_EDGEDRIVE_MASK,
                    isEdiscovery = t.Flags == TMMsgMsg.TaskFlags.TM_TASK_FLAG_IS_EDISCOVERY_MASK
                }
            };
        }

        private static TMMsgMsg.SubTaskInfo SubTaskMessage(TmTask t, TmSubTask s, string optionsXml)
        {
            TmPattern p = s.TmPatternAssocs.Where(pa => pa.Deleted == 0 && pa.Pattern != null && pa.Pattern.Deleted == 0).Select(pa => pa.Pattern).FirstOrDefault();
            return new TMMsgMsg.SubTaskInfo
            {
                subTask = new TMMsgMsg.SubTask
                {
                    subTaskId = s.SubTaskId, subTaskName = s.SubTaskName, subTaskType = (TMMsgMsg.SubTaskType)s.SubTaskType,
                    operationType = (TMMsgMsg.TaskOperationType)s.OperationType, flags = s.Flags, subTaskOrder = s.SubTaskOrder,
                    subTask = new CvEntitiesMsg.SubtaskEntity
                    {
                        _type_ = CvEntitiesMsg.EntityType.SUBTASK, subtaskId = s.SubTaskId, subtaskName = s.SubTaskName, taskId = t.TaskId, taskName = t.TaskName
                    }
                },
                options = string.IsNullOrWhiteSpace(optionsXml) ? null : ProcedureRows.Read<TMMsgMsg.JobOption>(optionsXml),
                pattern = p == null ? null : new TMMsgMsg.Pattern
                {
                    patternId = p.PatternId, name = p.Name, description = p.Description, flags = p.Flags,
                    active_start_date = p.LocalStartDate, active_start_time = p.ActiveStartTime,
                    active_end_date = p.LocalEndDate, active_end_time = p.ActiveEndTime, active_end_occurence = p.ActiveEndOccurence,
                    calendar = new TMMsgMsg.CalendarEntity { calendarId = p.CalendarId },
                    freq_type = (TMMsgMsg.FreqType)p.FreqType, freq_interval = p.FreqInterval, freq_recurrence_factor = p.FreqRecurrenceFactor,
                    freq_relative_interval = p.FreqRelativeInterval, freq_restart_interval = p.FreqRestartInterval,
                    freq_subday_interval = (int)p.FreqSubdayInterval, skipDayNumber = p.SkipDayNumber, skipOccurence = p.SkipOccurence,
                    tzId = p.TzId, timeZone = new TMMsgMsg.TimeZoneEntity { TimeZoneID = (uint)p.TzId },
                    repeatPattern = p.TmRepeatPattern.Select(r => new TMMsgMsg.RepeatPattern
                    {
                        exception = r.Exception != 0, occurrence = r.OnOccurence, onDay = r.OnDay, onDayNumber = r.OnDayNumber, repeatOn = r.RepeatOn
                    }).ToList()
                }
            };
        }
    }
}
