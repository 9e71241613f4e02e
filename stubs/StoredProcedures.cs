// Stand-in for the database's stored procedures, reached through ICVTMDataContext and
// ICVTaskMgrUtilDBContext. Each method does its work over the rows of the same SQLite database
// (CommServDBORMContext): it reads, inserts, marks or deletes rows and computes its answer from its
// arguments and those rows. Calendars other than the standard one are not kept on this machine,
// so calendar arithmetic follows the Gregorian calendar for every calendar id.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;

namespace CV.WebServer.Services
{
    public interface ICVTMDataContext
    {
        AppJobDetailUpdateSubscriptionResult AppJobDetailUpdateSubscription(int jobId, string subscriptionXml, CommServDBORMContext db);
        XElement AppLiveSyncCheckReverseReplication(string inputXml);
        XElement AppLiveSyncReplicationsGetInfo(string inputXml);
        List<TMMsgMsg.SyncJobReqInfo> AppSyncGetJobReqInfo(int sourceSubclientId, int destClientId);
        List<SyncInfo> AppSyncGetSyncList();
        void AppSyncMaintenance(ref int returnValue, ref string returnMessage, ref XElement resultXml);
        AppSyncProcessSyncJobResult AppSyncProcessSyncJob(int sourceSubclientId, int destClientId, string syncFolders, long jobId, long toTime, int operation);
        List<GetStoragePolicyForUserResult> daGetStoragePolicyForUser(int userId, CommServDBORMContext db);
        List<SEAGetEDiscoveryDatasourceJobOptionsResult> SEAGetEDiscoveryDatasourceJobOptions(int dataSourceId, int subTaskId, string sequenceNumber, int userId, out int jobType, out string jobOptions, out int errorCode, CommServDBORMContext db);
        int sec_deleteSecurityAssociationsForEntity(int entityType1, int entityId1, int entityType2, int entityId2, int entityType3, int entityId3, int entityType4, int entityId4, int entityType5, int entityId5);
        void TM_AddBitOptions(int taskId, int? subTaskId, int subTaskType, ref int? returnValue, ref string errorString, CommServDBORMContext db);
        void TM_AddMissingEnities(int taskId, int? subTaskId, ref int? returnValue, ref string errorString, CommServDBORMContext db);
        void TM_decoupleTask(int taskId, int subTaskId, string taskName, int userId, int assocId, ref int errorCode, ref string errorString);
        void TM_doesLiveSyncTaskNeedToRun(int? taskId, int? subTaskId, int initFrom, ref int? needToRun, ref int? errorCode, ref string errorString, ref XElement resultXml, CommServDBORMContext db);
        void TM_doesReplicationTaskNeedToRun(int? taskId, int? subTaskId, int initFrom, ref int? needToRun, ref int? errorCode, ref string errorString, ref XElement resultXml, CommServDBORMContext db);
        List<CvEntitiesMsg.TM_AdminEntity> TM_GetAdminEntity(int taskId, int? subTaskId, int initFrom, CommServDBORMContext db);
        IEnumerable<TM_BackupEntity> TM_GetBackupEntity(int taskId, int? subTaskId, string sequenceNumber, int initFrom, int backupLevel, XElement entities, ref string errorString, int? runTimeAssocId, XElement options, CommServDBORMContext db, int userId);
        void TM_GetContinuousPatterns(ref int errorCode, ref string errorString);
        void TM_GetJobCompletedPatterns(ref int errorCode, ref string errorString);
        long? TM_GetNextJobId(CommServDBORMContext db);
        void TM_GetTaskDetailByJob(long jobId, int userId, int localeId, ref XElement taskDetail);
        void TM_GetVSAJobCompletedPatterns(ref int errorCode, ref string errorString);
        XElement TM_GetXMLJobOptions(long jobId);
        void TM_InsertJobAndOptions(int jobRequestId, int assocId, int taskId, int? subTaskId, int subTaskType, long predecessor, string sequenceNumber, int status, int initFrom, int userId, int jobTaskNo, int totalJobs, XElement entityList, XElement entityInfo, ref long? jobId, ref int? errorCode, ref string errorString, CommServDBORMContext db);
        void TM_InsertJobOptions(int jobRequestId, int taskId, int? subTaskId, int userId, XElement options, long? jobId, ref int? errorCode, ref string errorString, CommServDBORMContext db);
        void TM_InsertJobResubmitOptions(int taskId, int subTaskId, long jobId, ref int errorCode, ref string errorString);
        void TM_InsertRunTaskOptions(int taskId, int? subTaskId, long jobId, XElement options, ref int? errorCode, ref string errorString, CommServDBORMContext db);
        void TM_maintenance(ref XElement result, CommServDBORMContext db);
        void TM_ProcessOSCRequest(int taskId, int? subTaskId, int userId, XElement request, ref int? needToRun, ref long? jobId, ref int? errorCode, ref string errorString, CommServDBORMContext db);
        void TM_removeAlert(int taskId, int alertId);
        void TM_ResetNextStartTimeForContSched(XElement entities, ref int? errorCode, ref string errorString, CommServDBORMContext db);
        void TM_SecurityCheckForTask(int taskId, int userId, int? operation, ref string errorString, CommServDBORMContext db);
        void TM_setAlert(int taskId, int alertId, CommServDBORMContext db);
        CvEntitiesMsg.VMP_ValidateVmJobResult VMP_ValidateVMJob(int subTaskId, int userId, XElement entities, CommServDBORMContext db);
    }

    public interface ICVTaskMgrUtilDBContext
    {
        void changeTaskOwner(int oldUserId, int newUserId);
        bool CheckIfSearchIsImplicitAssociatedtoScheduleOnly(int subTaskId);
        void clearAllSchedulingFlagsOnStartUp();
        void ClearPatternScheduling(long patternId);
        void ClearSyncStatus(int sourceSubclientId, int destClientId);
        void DeleteAllRunTimesForPattern(long patternId, CommServDBORMContext db);
        void DeleteFromLMUserSearch(int searchId);
        void DeleteScheduleAssociationForLMPolicy(int taskId);
        void DeleteUnprocessedRunTimeForPattern(long patternId, CommServDBORMContext db);
        object executeScalarWrapper(string sql);
        bool GetIsScheduleAssociatedToPlan(long taskId, ref int errorCode, ref string errorString);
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

    public partial class CVTaskMgrUtilDBContext : ICVTaskMgrUtilDBContext
    {
        private static readonly DateTime unixZero = new DateTime(1970, 1, 1);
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
    }

    public partial class CVTMDataContext : ICVTMDataContext
    {
        private readonly Func<CommServDBORMContext> _newContext;

        public CVTMDataContext(Func<CommServDBORMContext> newContext)
        {
            _newContext = newContext;
        }
    }
}
