// Stored procedures whose stand-ins are still to be written.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace CV.WebServer.Services
{
    public partial class CVTaskMgrUtilDBContext
    {
        public void changeTaskOwner(int oldUserId, int newUserId) { throw new NotImplementedException(); }
        public bool CheckIfSearchIsImplicitAssociatedtoScheduleOnly(int subTaskId) { throw new NotImplementedException(); }
        public void clearAllSchedulingFlagsOnStartUp() { throw new NotImplementedException(); }
        public void ClearPatternScheduling(long patternId) { throw new NotImplementedException(); }
        public void ClearSyncStatus(int sourceSubclientId, int destClientId) { throw new NotImplementedException(); }
        public void DeleteAllRunTimesForPattern(long patternId, CommServDBORMContext db) { throw new NotImplementedException(); }
        public void DeleteFromLMUserSearch(int searchId) { throw new NotImplementedException(); }
        public void DeleteScheduleAssociationForLMPolicy(int taskId) { throw new NotImplementedException(); }
        public void DeleteUnprocessedRunTimeForPattern(long patternId, CommServDBORMContext db) { throw new NotImplementedException(); }
        public object executeScalarWrapper(string sql) { throw new NotImplementedException(); }
        public bool GetIsScheduleAssociatedToPlan(long taskId, ref int errorCode, ref string errorString) { throw new NotImplementedException(); }
        public void MarkCreateTaskReqProcessed(int requestId) { throw new NotImplementedException(); }
        public void MarkPatternDeleted(long patternId, CommServDBORMContext db) { throw new NotImplementedException(); }
        public void MarkPatternDeletedForDeletedTask(long patternId, CommServDBORMContext db) { throw new NotImplementedException(); }
        public void MarkRunTimeAssocProcssed(int runTimeAssocId) { throw new NotImplementedException(); }
        public void MarkRunTimeProcssed(int runTimeId) { throw new NotImplementedException(); }
        public void sanitizeTMRunTimes() { throw new NotImplementedException(); }
        public void TM_GetNextBackupInfo(ref string xml) { throw new NotImplementedException(); }
        public IEnumerable<TM_TimezoneJobstartTime> TM_getTaskTimezones(int patternId, CommServDBORMContext db) { throw new NotImplementedException(); }
        public void TMFilterSubclientsByOperationWindowWrapper(ref string xml, int operation) { throw new NotImplementedException(); }
    }

    public partial class CVTMDataContext : ICVTMDataContext
    {
        public AppJobDetailUpdateSubscriptionResult AppJobDetailUpdateSubscription(int jobId, string subscriptionXml, CommServDBORMContext db) { throw new NotImplementedException(); }
        public XElement AppLiveSyncCheckReverseReplication(string inputXml) { throw new NotImplementedException(); }
        public XElement AppLiveSyncReplicationsGetInfo(string inputXml) { throw new NotImplementedException(); }
        public List<TMMsgMsg.SyncJobReqInfo> AppSyncGetJobReqInfo(int sourceSubclientId, int destClientId) { throw new NotImplementedException(); }
        public List<SyncInfo> AppSyncGetSyncList() { throw new NotImplementedException(); }
        public void AppSyncMaintenance(ref int returnValue, ref string returnMessage, ref XElement resultXml) { throw new NotImplementedException(); }
        public AppSyncProcessSyncJobResult AppSyncProcessSyncJob(int sourceSubclientId, int destClientId, string syncFolders, long jobId, long toTime, int operation) { throw new NotImplementedException(); }
        public List<GetStoragePolicyForUserResult> daGetStoragePolicyForUser(int userId, CommServDBORMContext db) { throw new NotImplementedException(); }
        public List<SEAGetEDiscoveryDatasourceJobOptionsResult> SEAGetEDiscoveryDatasourceJobOptions(int dataSourceId, int subTaskId, string sequenceNumber, int userId, out int jobType, out string jobOptions, out int errorCode, CommServDBORMContext db) { throw new NotImplementedException(); }
        public int sec_deleteSecurityAssociationsForEntity(int entityType1, int entityId1, int entityType2, int entityId2, int entityType3, int entityId3, int entityType4, int entityId4, int entityType5, int entityId5) { throw new NotImplementedException(); }
        public void TM_AddBitOptions(int taskId, int? subTaskId, int subTaskType, ref int? returnValue, ref string errorString, CommServDBORMContext db) { throw new NotImplementedException(); }
        public void TM_AddMissingEnities(int taskId, int? subTaskId, ref int? returnValue, ref string errorString, CommServDBORMContext db) { throw new NotImplementedException(); }
        public void TM_decoupleTask(int taskId, int subTaskId, string taskName, int userId, int assocId, ref int errorCode, ref string errorString) { throw new NotImplementedException(); }
        public void TM_doesLiveSyncTaskNeedToRun(int? taskId, int? subTaskId, int initFrom, ref int? needToRun, ref int? errorCode, ref string errorString, ref XElement resultXml, CommServDBORMContext db) { throw new NotImplementedException(); }
        public void TM_doesReplicationTaskNeedToRun(int? taskId, int? subTaskId, int initFrom, ref int? needToRun, ref int? errorCode, ref string errorString, ref XElement resultXml, CommServDBORMContext db) { throw new NotImplementedException(); }
        public List<CvEntitiesMsg.TM_AdminEntity> TM_GetAdminEntity(int taskId, int? subTaskId, int initFrom, CommServDBORMContext db) { throw new NotImplementedException(); }
        public IEnumerable<TM_BackupEntity> TM_GetBackupEntity(int taskId, int? subTaskId, string sequenceNumber, int initFrom, int backupLevel, XElement entities, ref string errorString, int? runTimeAssocId, XElement options, CommServDBORMContext db, int userId) { throw new NotImplementedException(); }
        public void TM_GetContinuousPatterns(ref int errorCode, ref string errorString) { throw new NotImplementedException(); }
        public void TM_GetJobCompletedPatterns(ref int errorCode, ref string errorString) { throw new NotImplementedException(); }
        public long? TM_GetNextJobId(CommServDBORMContext db) { throw new NotImplementedException(); }
        public void TM_GetTaskDetailByJob(long jobId, int userId, int localeId, ref XElement taskDetail) { throw new NotImplementedException(); }
        public void TM_GetVSAJobCompletedPatterns(ref int errorCode, ref string errorString) { throw new NotImplementedException(); }
        public XElement TM_GetXMLJobOptions(long jobId) { throw new NotImplementedException(); }
        public void TM_InsertJobAndOptions(int jobRequestId, int assocId, int taskId, int? subTaskId, int subTaskType, long predecessor, string sequenceNumber, int status, int initFrom, int userId, int jobTaskNo, int totalJobs, XElement entityList, XElement entityInfo, ref long? jobId, ref int? errorCode, ref string errorString, CommServDBORMContext db) { throw new NotImplementedException(); }
        public void TM_InsertJobOptions(int jobRequestId, int taskId, int? subTaskId, int userId, XElement options, long? jobId, ref int? errorCode, ref string errorString, CommServDBORMContext db) { throw new NotImplementedException(); }
        public void TM_InsertJobResubmitOptions(int taskId, int subTaskId, long jobId, ref int errorCode, ref string errorString) { throw new NotImplementedException(); }
        public void TM_InsertRunTaskOptions(int taskId, int? subTaskId, long jobId, XElement options, ref int? errorCode, ref string errorString, CommServDBORMContext db) { throw new NotImplementedException(); }
        public void TM_maintenance(ref XElement result, CommServDBORMContext db) { throw new NotImplementedException(); }
        public void TM_ProcessOSCRequest(int taskId, int? subTaskId, int userId, XElement request, ref int? needToRun, ref long? jobId, ref int? errorCode, ref string errorString, CommServDBORMContext db) { throw new NotImplementedException(); }
        public void TM_removeAlert(int taskId, int alertId) { throw new NotImplementedException(); }
        public void TM_ResetNextStartTimeForContSched(XElement entities, ref int? errorCode, ref string errorString, CommServDBORMContext db) { throw new NotImplementedException(); }
        public void TM_SecurityCheckForTask(int taskId, int userId, int? operation, ref string errorString, CommServDBORMContext db) { throw new NotImplementedException(); }
        public void TM_setAlert(int taskId, int alertId, CommServDBORMContext db) { throw new NotImplementedException(); }
        public CvEntitiesMsg.VMP_ValidateVmJobResult VMP_ValidateVMJob(int subTaskId, int userId, XElement entities, CommServDBORMContext db) { throw new NotImplementedException(); }
    }
}
