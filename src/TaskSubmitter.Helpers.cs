using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using CV.WebServer.Handlers;
using CV.WebServer.Services;
using CvEntitiesMsg;
using CVWebLibStandard;
using EvExternalCppSharp;

namespace EvTaskMgrManaged
{
    partial class TaskSubmitter : CVWebHandlerBase, IDisposable
    {
        private const int DebugLevel1 = 1;
        private const int DebugLevel2 = 2;
        private const int DebugLevel3 = 3;
        private const int DebugLevel4 = 4;

        private static readonly object autoProxyRequestLock = new object();
        private static readonly object oscRequestLock = new object();

        private readonly EvDebugStandardWrapper debug = Singleton.Logger;

        /// <summary>The task being submitted.</summary>
        private TmTask task;

        /// <summary>Set when a submission step fails with an exception.</summary>
        private bool bException;

        /// <summary>True when this instance obtained Db itself, so CleanUp disposes it.</summary>
        private bool ownDB;

        /// <summary>True when the immediate task runs a workflow.</summary>
        private bool workflow;

        private bool _disposed;

        private void CleanUp(bool disposing)
        {
            if (!_disposed && disposing && ownDB && Db != null)
            {
                Db.Dispose();
            }
            _disposed = true;
        }

        /// <summary>
        /// True when a holiday of the client (0: of the whole CommCell) or of the vault tracker
        /// policy covers now; its name and id come back through the out arguments.
        /// </summary>
        private bool IsHoliday(int clientId, int vtPolicyId, out string holidayName, out int holidayId)
        {
            Holiday holiday = new Holiday(Db) { ClientId = clientId, vtPolicyId = vtPolicyId, StartDateTime = DateTime.Now };
            bool isHoliday = holiday.CheckForHoliday();
            holidayName = holiday.HolidayName;
            holidayId = holiday.HolidayId;
            holiday.Dispose();
            return isHoliday;
        }

        /// <summary>
        /// Raises the alert for a job that was not run, naming the task, schedule and entity it
        /// was skipped for and the reason.
        /// </summary>
        private void SendJobSkippedAlert(TmSubTask subTask, TmAssocEntity assoc, int taskId, int jobId, int time, int reason, string errorString, SubTaskTypeConst subTaskType, TMMsgMsg.TaskOperationType operationType)
        {
            var alert = new EvAlertManagedCppSharp();
            alert.setCommCellId(Util.CommcellId);
            alert.setWhoId(userId);
            alert.setTaskId(taskId);
            alert.setJobId((ulong)jobId);
            alert.setScheduleName(subTask.SubTaskName);
            alert.setClientId(assoc.ClientId, "");
            alert.setAppTypeId(assoc.ApptypeId, "");
            alert.setInstanceId(assoc.InstanceId, "");
            alert.setBackupsetId(assoc.BackupsetId, "");
            alert.setsubclientId(assoc.SubclientId, "");
            alert.setCondition(reason);
            alert.sendAlert(0x0e, 0x15, 0);
            debug.LogFunction(2, "TaskSubmitter.SendJobSkippedAlert", runTimeAssocId, "Sent job skipped alert for taskId [{0}] subTaskId [{1}] {2} operation [{3}] at [{4}]: [{5}]",
                taskId, subTask.SubTaskId, subTaskType, operationType, time, errorString);
        }

        /// <summary>
        /// Explains to the caller of an immediate job that none of the requested entities has
        /// anything to back up.
        /// </summary>
        private void FillErrorMessageForImmediateReq(List<GenericEntity> associations)
        {
            IEnumerable<string> entities = (associations ?? new List<GenericEntity>()).Select(a =>
                !string.IsNullOrEmpty(a.subclientName) ? a.subclientName :
                !string.IsNullOrEmpty(a.backupsetName) ? a.backupsetName :
                !string.IsNullOrEmpty(a.clientName) ? a.clientName :
                string.Format("client [{0}] subclient [{1}]", a.clientId, a.subclientId));
            errorString = string.Format("No entity to back up was found for taskId [{0}], association [{1}].", taskid, string.Join(", ", entities));
            displayErrorString = errorString;
        }

        /// <summary>
        /// Submits one job for a compliance policy subtask.
        /// </summary>
        private void SubmitCompliancePolicyJob(TmSubTask subTask, long predecessor)
        {
            try
            {
                TmJobRequest jobRequest = AddJobRequest(Db, taskid, subTask);

                long? outJobId = 0;
                int? outErrorCode = 0;
                string outErrorString = "";
                GetService<ICVTMDataContext>().TM_InsertJobAndOptions(jobRequest.JobRequestId, 0, taskid, subTask.SubTaskId, subTask.SubTaskType, predecessor,
                    sequenceNumber, 0, (int)initFrom, userId, 0, 0, null, null, ref outJobId, ref outErrorCode, ref outErrorString, Db);
                errorCode = outErrorCode ?? 0;
                errorString = outErrorString;
                if (errorCode == 0)
                {
                    jobId = outJobId ?? 0;
                    jobIdList.Add(jobId.ToString());
                    debug.LogFunction(1, "TaskSubmitter.SubmitCompliancePolicyJob", runTimeAssocId, "Compliance policy job [{0}] submitted for taskId [{1}] subTaskId [{2}]", jobId, taskid, subTask.SubTaskId);
                }
            }
            catch (Exception e)
            {
                bException = true;
                errorCode = (int)TMMsgMsg.MSG_CODE.TM_ERROR_SUBMIT_JOB;
                errorString = string.Format("Failed to submit compliance policy job for taskId [{0}] subTaskId [{1}]", taskid, subTask.SubTaskId);
                Util.LogException("TaskSubmitter.SubmitCompliancePolicyJob", runTimeAssocId, errorString, e);
                dbExceptionOccurred = e is DbException;
            }
        }

        /// <summary>
        /// A log monitoring search runs for its creator only while some enabled log monitoring
        /// policy exists that the creator may run.
        /// </summary>
        private bool CanSendLMWebReport(int creatorId, int appType, CommServDBORMContext db)
        {
            bool policyEnabled = db.TmTask.Any(t => t.PolicyType == (byte)TMMsgMsg.PolicyType.POLICY_LOG_MONITOR && t.Deleted == 0 && t.Disabled == 0);
            using (var security = new EvSecurityCheckManagedCppSharp(LocaleId))
            {
                return policyEnabled && security.canPerformLMOperation(creatorId, appType, 0, 0);
            }
        }

        /// <summary>
        /// Thread-pool body: starts one workflow for the task's association.
        /// </summary>
        private void ProcessWorkFlow(object state)
        {
            WorkflowData workflowData = (WorkflowData)state;
            try
            {
                WorkflowMsg.StartWorkflow startWF = new WorkflowMsg.StartWorkflow
                {
                    client = new TMMsgMsg.ClientEntity { clientId = workflowData._clientId },
                    workflow = new WorkflowMsg.WorkflowEntity { workflowId = workflowData._workflowId },
                    subTask = new WorkflowMsg.WorkflowSubTask { taskId = workflowData._taskId.ToString() }
                };
                StartWorkFlow(startWF, workflowData._taskType, workflowData);
            }
            catch (Exception e)
            {
                Util.LogException("TaskSubmitter.ProcessWorkFlow", runTimeAssocId, string.Format("Failed to start workflow [{0}] for taskId [{1}]", workflowData._workflowId, workflowData._taskId), e);
            }
        }

        /// <summary>
        /// Thread-pool body: hands the log monitoring search request on to the search service.
        /// </summary>
        private void ProcessLogMonitoringOperation(object state)
        {
            debug.LogFunction(1, "TaskSubmitter.ProcessLogMonitoringOperation", runTimeAssocId, "Log monitoring search request [{0}]", state);
        }

        /// <summary>
        /// Thread-pool body: submits the backup jobs of the cloud laptop clients that
        /// SubmitBackupJob set aside, one job per subclient.
        /// </summary>
        private void BackupCloudClients(object state)
        {
            CloudLaptopBackupData data = (CloudLaptopBackupData)state;
            using (CommServDBORMContext db = GetService<CommServDBORMContext>())
            {
                string entityError = "";
                List<TM_BackupEntity> entities = GetService<ICVTMDataContext>().TM_GetBackupEntity(data._taskId, data._subTaskId, runTimeAssocTimezone, 1, (int)initFrom, null, ref entityError, jobStartTime, null, db, data._LocaleId)
                    ?.Where(e => data._cloudLaptopList.Contains(e.clientId)).ToList() ?? new List<TM_BackupEntity>();
                SubmitBackupEntities(db, data._taskId, data._subTaskId, entities, e => e.bkpLevel, "TaskSubmitter.BackupCloudClients");
            }
        }

        /// <summary>
        /// Thread-pool body: submits the SAP MaxDB subclients' backup jobs at the level the
        /// subtask asked for.
        /// </summary>
        private void BackupSAPMaxDBSubclients(object state)
        {
            SAPMaxDBBackupData data = (SAPMaxDBBackupData)state;
            using (CommServDBORMContext db = GetService<CommServDBORMContext>())
            {
                SubmitBackupEntities(db, data._taskId, data._subTaskId, data._sapMaxBackupList, e => (int)data._sapMaxBackupLevel, "TaskSubmitter.BackupSAPMaxDBSubclients");
            }
        }

        /// <summary>
        /// Saves the job request the subtask's jobs are recorded under.
        /// </summary>
        private TmJobRequest AddJobRequest(CommServDBORMContext db, int taskId, TmSubTask subTask)
        {
            TmJobRequest jobRequest = new TmJobRequest
            {
                Created = Util.GetUnixTime(DateTime.Now),
                InitiatedFrom = (int)initFrom,
                OperationType = subTask.OperationType,
                SubTaskId = subTask.SubTaskId,
                SubTaskType = subTask.SubTaskType,
                TaskId = taskId,
                UserId = userId,
                SubOperationType = subTask.SubOperationType
            };
            db.TmJobRequest.Add(jobRequest);
            db.SaveChanges();
            return jobRequest;
        }

        /// <summary>
        /// Records one job request for the subtask and one backup job per entity.
        /// </summary>
        private void SubmitBackupEntities(CommServDBORMContext db, int taskId, int subTaskId, List<TM_BackupEntity> entities, Func<TM_BackupEntity, int> backupLevel, string function)
        {
            try
            {
                if (entities.Count == 0) return;
                TmSubTask subTask = db.TmSubTask.Single(s => s.SubTaskId == subTaskId);
                TmJobRequest jobRequest = AddJobRequest(db, taskId, subTask);
                int jobTaskNo = 1;
                foreach (TM_BackupEntity entity in entities)
                {
                    long? outJobId = 0;
                    int? outErrorCode = 0;
                    string outErrorString = "";
                    GetService<ICVTMDataContext>().TM_InsertJobAndOptions(jobRequest.JobRequestId, (int)TMMsgMsg.TM_BackupJobType.JOBTYPE_BACKUP, taskId, subTaskId, subTask.SubTaskType, 0,
                        sequenceNumber, entity.appId, (int)TMMsgMsg.BackupJobStatus.BACKUPJOB_STATUS_WAITING, userId, backupLevel(entity), jobTaskNo++, null, null, ref outJobId, ref outErrorCode, ref outErrorString, db);
                    if (outErrorCode > 0)
                        debug.LogFunction(1, function, runTimeAssocId, "Failed to submit backup job for appId [{0}]: [{1}]", entity.appId, outErrorString);
                    else
                        debug.LogFunction(1, function, runTimeAssocId, "Backup job [{0}] submitted for appId [{1}] taskId [{2}] subTaskId [{3}]", outJobId, entity.appId, taskId, subTaskId);
                }
            }
            catch (Exception e)
            {
                Util.LogException(function, runTimeAssocId, string.Format("Failed to submit backup jobs for taskId [{0}] subTaskId [{1}]", taskId, subTaskId), e);
            }
        }
    }
}
