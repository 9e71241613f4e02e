using System;
using System.Collections.Generic;
using CV.WebServer.Handlers;
using CV.WebServer.Services;
using CVWebLibStandard;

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

        // PENDING
        private bool IsHoliday(int clientId, int vtPolicyId, out string holidayName, out int holidayId) { throw new NotImplementedException(); }
        private void SendJobSkippedAlert(TmSubTask subTask, TmAssocEntity assoc, int taskId, int jobId, int time, int reason, string errorString, SubTaskTypeConst subTaskType, TMMsgMsg.TaskOperationType operationType) { throw new NotImplementedException(); }
        private void FillErrorMessageForImmediateReq(List<CvEntitiesMsg.GenericEntity> associations) { throw new NotImplementedException(); }
        private void SubmitCompliancePolicyJob(TmSubTask subTask, long predecessor) { throw new NotImplementedException(); }
        private bool CanSendLMWebReport(int userId, int appType, CommServDBORMContext db) { throw new NotImplementedException(); }
        private void ProcessWorkFlow(object state) { throw new NotImplementedException(); }
        private void ProcessLogMonitoringOperation(object state) { throw new NotImplementedException(); }
        private void BackupCloudClients(object state) { throw new NotImplementedException(); }
        private void BackupSAPMAxDBSubclients(object state) { throw new NotImplementedException(); }
    }
}
