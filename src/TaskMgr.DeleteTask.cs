/*
 * Soft-deletes scheduled tasks for a request that names them either directly as task entities or
 * through subtask IDs, which are resolved to their owning tasks. For each task, _deleteTask loads
 * the row with its associations and runs plan, system-flag and permission checks. It then removes
 * alerts, updates the work queue and security entity, sets Deleted, cleans up log monitoring
 * search links, audits the old task info and sends a schedule-deleted alert. Each rejected check
 * writes to the shared _error object and returns, so later tasks in the same request are not
 * processed. Exceptions become a generic failure, and database exceptions also set bRetry.
 */
namespace EvTaskMgrManaged
{
    using EvExternalCppSharp;
    using CV.WebServer.Handlers;
    using CV.WebServer.Services;
    using CVWebLibStandard;
    using TMMsgMsg;
    using Microsoft.EntityFrameworkCore;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Linq;
    using System;

    #region TaskMgr Class

    #region Partial Class TaskMgr

    public partial class TaskMgr : CVWebHandlerBase
    {
        /// <summary>
        /// To delete the specified task.
        /// </summary>
        /// <param name="taskReq">Input Task Operation request.</param>
        /// <param name="db">DB context instance to access the data related to the commcell.</param>
        private void _deleteTask(TMMsgMsg.TaskOperationReq taskReq, CommServDBORMContext db)
        {
            // Any exception thrown by the lookups, security calls or cleanup below lands in the
            // catch at the end, which reports a failure instead of rethrowing.
            try
            {
                // Direct task entities take priority: when taskEntities is set, subtaskEntity is
                // ignored. An empty list passes through the loop with no error and nothing
                // deleted.
                List<CvEntitiesMsg.TaskEntity> taskEntityToDelete = taskReq.taskEntities;
                if (taskReq.taskEntities == null)
                {
                    if (taskReq.subtaskEntity != null)
                    {
                        // The list is rebuilt from subtask IDs with one database query per
                        // subtask. For example, subtasks 11 and 12 that both belong to task 5
                        // produce a single entry with taskId 5.
                        taskEntityToDelete = new List<CvEntitiesMsg.TaskEntity>();
                        foreach (CvEntitiesMsg.SubtaskEntity subTaskEntity in taskReq.subtaskEntity)
                        {
                            TmSubTask subtaskRecord2Del = db.TmSubTask.Where(s => s.SubTaskId == subTaskEntity.subtaskId).FirstOrDefault();
                            // A single unknown subtask ID ends the whole request before any task
                            // is touched.
                            if (subtaskRecord2Del == null)
                            {
                                _error.ErrorCode = ECommCellHandlersBase.ErrorCode.FAILED_TO_GET_INFO;
                                _error.LogError(string.Format("Subtask information can not be found, SubTaskId [{0}]", subTaskEntity.subtaskId));
                                return;
                            }
                            // Two subtasks of the same task add that task once.
                            if (!taskEntityToDelete.Any(t => t.taskId == subtaskRecord2Del.TaskId))
                                taskEntityToDelete.Add(new CvEntitiesMsg.TaskEntity { taskId = subtaskRecord2Del.TaskId });
                        }
                    }
                    else
                    {
                        // Neither tasks nor subtasks were given; the display string is copied from
                        // the security helper's current ErrorString.
                        _error.ErrorCode = ECommCellHandlersBase.ErrorCode.FAILED;
                        _error.DisplayErrorString = _security.ErrorString;
                        _error.LogError(string.Format("Missing entity information"));
                        return;
                    }
                }
                bool operationResult = true;
                // Tasks are handled in list order. A failure on one returns from the method, so
                // tasks earlier in the list keep the changes already made to their tracked
                // entities and through service calls, and later ones are skipped.
                foreach (CvEntitiesMsg.TaskEntity taskEntity in taskEntityToDelete)
                {
                    {
                        string taskName = "";
                        EvGuiAuditCppSharp.GUIAuditParams param;
                        EvGuiAuditCppSharp.GUIAuditOperation auditOperation;
                        bool removeAssociationInLMUS = false;
                        ulong logMonitoringSearchID = 0;
                        // The task row is loaded together with its associated entities, filters
                        // and workflow entities.
                        var task = db.TmTask
                            .Include(t => t.TmAssocEntities)
                            .Include(t => t.TmAssocFilter)
                            .Include(t => t.TmAssocWorkFlowEntity).Where(t => t.TaskId == taskEntity.taskId).FirstOrDefault();

                        if (task == null)
                        {
                            _error.ErrorCode = ECommCellHandlersBase.ErrorCode.FAILED_TO_GET_INFO;
                            _error.LogError(string.Format("Task information for task can not be found, TaskId [{0}]", taskEntity.taskId));
                            _debug.LogFunction(0, string.Format("Task information for task can not be found, TaskId [{0}]", taskEntity.taskId));
                            return;
                        }

                        int planId = 0;
                        string planName = "";

                        // Schedule policies and immediate tasks can be blocked here. A VSA flag
                        // blocks outright without a plan lookup; otherwise the plan lookup decides
                        // and fills planId and planName by reference, and the name goes into the
                        // error container.
                        if (task.TaskType == (int)ECVTaskTypes.TASK_TYPE_SCHEDULE_POLICY || task.TaskType == (int)ECVTaskTypes.TASK_TYPE_IMMEDIATE)
                        {
                            bool deleteNotAllowed = false;
                            if (((task.Flags & (int)ECVTaskFlags.UM_TASK_IS_VSA) == (int)ECVTaskFlags.UM_TASK_IS_VSA))
                            {
                                deleteNotAllowed = true;
                            }
                            if (!deleteNotAllowed)
                            {
                                deleteNotAllowed = GetService<ICVTaskMgrUtilDBContext>().GetIsScheduleAssociatedToPlan(taskEntity.taskId, ref planId, ref planName);
                            }
                            if (deleteNotAllowed)
                            {
                                _error.ErrorCode = ECommCellHandlersBase.ErrorCode.SCHEDULE_PLAN_ASSOCIATION_FAILED;
                                _error.Container.Add(planName);
                                _error.LogError(string.Format("Schedule policy [{0}] is associated to plan. So deletion isnt allowed", taskEntity.taskId));
                                _debug.LogFunction(0, string.Format("Schedule policy [{0}] is associated to plan. So deletion isnt allowed", taskEntity.taskId));
                                return;
                            }
                        }

                        // The full task info is read before anything changes. It feeds the log
                        // monitoring policy ID, the audit difference and the alert's association
                        // fields later on.
                        TaskInfo cvTask = new Util().GetTaskInfo(task.TaskId, UserId, LocaleId);

                        // Tasks with the VSA auto flag are rejected whatever their type.
                        if ((task.Flags & (int)ECVTaskFlags.UM_TASK_VSA_AUTO) == (int)ECVTaskFlags.UM_TASK_VSA_AUTO)
                        {
                            _error.ErrorCode = ECommCellHandlersBase.ErrorCode.MANAGE_SCHEDULE_NOT_ALLOWED;
                            _error.LogError(string.Format("Can not delete system created schedules"));
                            _debug.LogFunction(2, 0, string.Format("Can not delete system created schedules"));
                            return;
                        }

                        _debug.LogFunction(2, string.Format("Checking if user [{0}] can manage tasks", UserId));
                        bool securityCheckResult = false;

                        bool isDDBBackupPolicy = false;

                        // The permission check depends on the task type. An immediate task whose
                        // first subtask is a schedule with operation type 4039 is treated as a log
                        // monitoring schedule. Its policy ID is taken from the first subtask's
                        // options in the task info and checked with canDeleteLMSchedule, and the
                        // flag set here later drives removal of the policy association.
                        if (task.TaskType == (int)ECVTaskTypes.TASK_TYPE_IMMEDIATE)
                        {
                            // Only the first subtask found for the task is inspected.
                            var subTask = db.TmSubTask.Where(s => s.TaskId == taskEntity.taskId).FirstOrDefault();

                            if (subTask != null && subTask.SubTaskType == (int)ECVTaskTypes.TASK_TYPE_SCHEDULE && subTask.OperationType == 4039)
                            {
                                removeAssociationInLMUS = true;
                                logMonitoringSearchID = (ulong)cvTask.subTasks.ElementAt(0).options.adminOpts.logMonitoringOption.monitoringPolicyEntity.policyId;
                                securityCheckResult = _security.canDeleteLMSchedule((uint)task.TaskId, (uint)logMonitoringSearchID, (uint)UserId, LocaleId);
                            }
                            else
                            {
                                securityCheckResult = _security.CheckCredentials(task, UserId, LocaleId, taskReq.opType);
                            }
                        }
                        else if (task.TaskType == (int)ECVTaskTypes.TASK_TYPE_SCHEDULE_POLICY)
                        {
                            // Schedule policies use a separate security object and return at once
                            // on refusal, so the owner fallback below never applies to them.
                            EvSecurityNewManagedCppSharp evSecurity = new EvSecurityNewManagedCppSharp(LocaleId);
                            securityCheckResult = evSecurity.canDeleteSchedulePolicy(UserId, task.TaskId);
                            if (!securityCheckResult)
                            {
                                _error.ErrorCode = ECommCellHandlersBase.ErrorCode.FAILED_TO_GET_INFO;
                                _error.DisplayErrorString = evSecurity.getResponseString();
                                _error.LogError(string.Format("Security check failed for schedule policy with error [{0}]", evSecurity.getResponseString()));
                                return;
                            }
                        }
                        else
                        {
                            securityCheckResult = _security.CheckCredentials(task, UserId, LocaleId, taskReq.opType);
                        }
                        // A failed check is overridden when the caller owns the task. For example,
                        // UserId 7 with OwnerId 7 continues even though securityCheckResult is
                        // false, while UserId 8 stops here with the security helper's error
                        // string.
                        if (!securityCheckResult && UserId != task.OwnerId)
                        {
                            _error.ErrorCode = ECommCellHandlersBase.ErrorCode.FAILED;
                            _error.DisplayErrorString = _security.ErrorString;
                            _error.LogError(string.Format("Security check failed with error [{0}]", _security.ErrorString));
                            return;
                        }

                        // DDB DR backup policies are recognised only on schedule policies, and
                        // they are refused only after the permission check has passed.
                        if (task.TaskType == (int)TaskType.TASK_TYPE_SCHEDULE_POLICY)
                        {
                            if (((task.Flags & (int)TaskFlags.DDB_DR_BACKUP_POLICY)
                            == (int)TaskFlags.DDB_DR_BACKUP_POLICY))
                                isDDBBackupPolicy = true;
                        }

                        if (isDDBBackupPolicy)
                        {
                            _error.ErrorCode = ErrorCode.PSEUDO_CLIENT_SCHEDULE_NOT_ALLOWED;
                            _error.LogError(string.Format("Can not delete system created DDB schedule"));
                            _debug.LogFunction(2, 0, string.Format("Can not delete system created DDB schedule"));
                            return;
                        }

                        // The name used for audit and alert is the task name, replaced by the
                        // first subtask's name for immediate tasks. Immediate tasks and all other
                        // types also get different audit parameter and operation pairs.
                        taskName = task.TaskName;
                        if (task.TaskType == (int)ECVTaskTypes.TASK_TYPE_IMMEDIATE)
                        {
                            var subTask = db.TmSubTask.Where(s => s.TaskId == taskEntity.taskId).FirstOrDefault();
                            param = EvGuiAuditCppSharp.GUIAuditParams.DeleteStdTasksGUIAuditParams;
                            auditOperation = EvGuiAuditCppSharp.GUIAuditOperation.GUIAuditOperationDelete;
                            if (subTask != null)
                                taskName = subTask.SubTaskName;

                        }
                        else
                        {
                            param = EvGuiAuditCppSharp.GUIAuditParams.DeleteCVScheduleGUIAuditParams;
                            auditOperation = EvGuiAuditCppSharp.GUIAuditOperation.GUIAuditOperationDeleteSchedule;
                        }

                        // A null name becomes empty so the audit object and the alert get a
                        // string.
                        if (taskName == null)
                            taskName = "";

                        // If the agentless policy is deleted, then deactivate all the entity
                        // level policies associated with this agentless policy.
                        if (task.IsAgentlessSrm == ProxyConstants.AGENT_LESS_POLICY)
                        {
                            // Check if there are any jobs running for the policy. If jobs are running,
                            // then cannot delete the policy.
                            if (new EvExternalCppSharp.JMManagedDBForJMCppSharp().areJobsRunningForAgentLessPolicy((uint)(task.TaskId), false))
                            {
                                _error.ErrorCode = ECommCellHandlersBase.ErrorCode.DELETING_AGENTLESS_POLICY_NOT_ALLOWED;
                                _error.ErrorString = string.Format("Agentless policy [{0}] cannot be deleted. Jobs are still running", task.TaskName);
                                _error.LogError("TaskMgr._deleteTask");
                                return;
                            }

                            // The join yields one row per associated entity whose
                            // AgentlessPolicyId is this task, so a task with several such rows
                            // appears several times. Each occurrence is flagged deleted, and
                            // TM_removeAlert runs for each occurrence that has a nonzero AlertId.
                            var policiesToDeactivate = (from t in db.TmTask
                                                        join a in db.TmAssocEntity on t.TaskId equals a.TaskId
                                                        where (a.AgentlessPolicyId == task.TaskId)
                                                        select t);

                            // ToList runs the query in full before any of the returned entities
                            // are modified.
                            foreach (TmTask policy in policiesToDeactivate.ToList())
                            {
                                policy.Deleted = 1;
                                if (policy.AlertId != 0)
                                {
                                    _debug.LogFunction(2, string.Format("For Agentless policy, removing alertId [{0}] from task [{1}] taskId [{2}]", policy.AlertId, policy.TaskName, policy.TaskId));
                                    GetService<ICVTMDataContext>().TM_removeAlert(policy.TaskId, policy.AlertId);
                                }
                            }
                        }

                        // The task's own alert is removed whether or not the task is an agentless
                        // policy.
                        if (task.AlertId != 0)
                        {
                            _debug.LogFunction(2, string.Format("Removing alertId [{0}] from task [{1}] taskId [{2}]", task.AlertId, task.TaskName, task.TaskId));
                            GetService<ICVTMDataContext>().TM_removeAlert(task.TaskId, task.AlertId);
                        }

                        UpdateWorkQueueForTask(task, false, true, db);

                        // Also remove the security entity
                        _debug.LogFunction(2, string.Format("Removing security from task [{0}] taskId [{1}]", task.TaskName, task.TaskId));
                        RemoveSecurityEntity(task);
                        // Only the tracked entity is flagged here. This method has no SaveChanges
                        // call, so persisting the soft delete depends on how the caller's context
                        // is saved.
                        task.Deleted = 1;

                        // The log monitoring policy ID found during the permission check is
                        // narrowed from ulong to int for the association removal.
                        if (removeAssociationInLMUS)
                        {
                            GetService<ICVTaskMgrUtilDBContext>().DeleteScheduleAssociationForLMPolicy((int)logMonitoringSearchID);
                        }
                        // For an immediate task whose first subtask is a schedule with operation
                        // type 5015, the saved log monitoring search ID is read from the subtask
                        // options. The user search record is deleted only if no other subtask
                        // option holds the same search ID and the search is implicitly tied to
                        // schedules only.
                        if (task.TaskType == (int)ECVTaskTypes.TASK_TYPE_IMMEDIATE)
                        {
                            string searchIDStr;
                            var subTask = db.TmSubTask
                                            .Include(st => st.TmSubTaskOptions)
                                            .Where(s => s.TaskId == taskEntity.taskId).FirstOrDefault();

                            if (subTask != null && subTask.SubTaskType == (int)ECVTaskTypes.TASK_TYPE_SCHEDULE && subTask.OperationType == 5015)
                            {
                                logMonitoringSearchID = (ulong)Util.GetOptionValue(subTask.TmSubTaskOptions, (uint)EvEntityConstants.UM_ADMIN_SCHEDULE_OP_LM_SEARCH_ID);
                                // Option values are stored as strings, so the ID is formatted to
                                // compare against Value. For example, ID 42 matches only the exact
                                // text 42, not 042.
                                searchIDStr = string.Format("{0}", logMonitoringSearchID);
                                bool CheckForImplictSearch = false;

                                _debug.LogFunction(10, string.Format("Starting to check whether any other schedule is created for LM search. TaskId in request : [{0}]", task.TaskId));

                                // CHECK WETHER ANY OTHER SCHEDULE IS CREATED FOR THE SEARCH

                                var searchOption = db.TmSubTaskOptions.Where(t => t.OptionId == (uint)EvEntityConstants.UM_ADMIN_SCHEDULE_OP_LM_SEARCH_ID && t.SubTaskId != subTask.SubTaskId && t.Value == searchIDStr).FirstOrDefault();
                                // CheckForImplictSearch becomes true when no other subtask
                                // references the same search ID.
                                if (searchOption == null || searchOption.OptionId != (uint)EvEntityConstants.UM_ADMIN_SCHEDULE_OP_LM_SEARCH_ID)
                                {
                                    CheckForImplictSearch = true;
                                }

                                _debug.LogFunction(10, string.Format("Checked whether any other schedule is created for LM search. TaskId in request : [{0}]. CheckForImplictSearch : [{1}]", task.TaskId, CheckForImplictSearch));

                                // Both conditions must hold; a search still referenced by another
                                // schedule is left in place.
                                if (CheckForImplictSearch && GetService<ICVTaskMgrUtilDBContext>().CheckIfSearchIsImplicitAssociatedtoScheduleOnly((int)logMonitoringSearchID))
                                {
                                    GetService<ICVTaskMgrUtilDBContext>().DeleteFromLMUserSearch((int)logMonitoringSearchID);
                                }
                            }
                        }

                        // Audit param for delete 
                        var auditParam = CreateAuditObject(auditOperation, param, taskName);
                        auditParam.SetEntityParam(35, task.TaskId);
                        TaskInfo newInfo = null;
                        // The difference is taken between the task info read before deletion and a
                        // null new state.
                        DoAuditTaskInfoDifference(cvTask, newInfo, auditParam, UserId);

                        // Only immediate tasks with associations feed the alert, and only the
                        // first association is used. Each ID above zero is set with its name, with
                        // a null or empty name becoming an empty string. Zero or negative IDs
                        // leave that alert field unset.
                        if (cvTask.associations != null && cvTask.associations.Count > 0 && task.TaskType == (int)ECVTaskTypes.TASK_TYPE_IMMEDIATE)
                        {
                            CvEntitiesMsg.GenericEntity firstAssoc = cvTask.associations[0];
                            if (firstAssoc.subclientId > 0)
                            {
                                alert.setsubclientId(firstAssoc.subclientId,
                                                        string.IsNullOrEmpty(firstAssoc.subclientName) ? "" : firstAssoc.subclientName);
                            }

                            if (firstAssoc.backupsetId > 0)
                            {
                                alert.setBackupsetId(firstAssoc.backupsetId,
                                                        string.IsNullOrEmpty(firstAssoc.backupsetName) ? "" : firstAssoc.backupsetName);
                            }

                            if (firstAssoc.clientId > 0)
                            {
                                alert.setClientId(firstAssoc.clientId,
                                                        string.IsNullOrEmpty(firstAssoc.clientName) ? "" : firstAssoc.clientName);
                            }

                            if (firstAssoc.instanceId > 0)
                            {
                                alert.setInstanceId(firstAssoc.instanceId,
                                                        string.IsNullOrEmpty(firstAssoc.instanceName) ? "" : firstAssoc.instanceName);
                            }

                            if (firstAssoc.applicationId > 0)
                            {
                                alert.setAppTypeId(firstAssoc.applicationId,
                                                        string.IsNullOrEmpty(firstAssoc.appName) ? "" : firstAssoc.appName);
                            }

                            if (firstAssoc.storagePolicyId > 0)
                            {
                                alert.setStorPolicyId(firstAssoc.storagePolicyId,
                                                        string.IsNullOrEmpty(firstAssoc.storagePolicyName) ? "" : firstAssoc.storagePolicyName);
                            }

                            if (firstAssoc.copyId > 0)
                            {
                                alert.setCopyId(firstAssoc.copyId,
                                                        string.IsNullOrEmpty(firstAssoc.copyName) ? "" : firstAssoc.copyName);
                            }
                        }

                        // Each task that reaches this point gets its schedule name set on the
                        // alert, followed by SendAlert with -1 and the schedule-deleted action.
                        alert.setScheduleName(taskName);
                        _debug.LogFunction(2, string.Format("Soft delete the task with taskId [{0}]", task.TaskId));
                        SendAlert(-1, EvAlertManaged.CV_ALERT_ACTION.CV_ALERT_ACT_SCHED_DELETED);

                        // The audit object is released after the alert is sent; a new one is
                        // created for each task.
                        auditParam.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception marks the request FAILED with a generic message. The loop is not
                // resumed, so the remaining tasks are skipped.
                _error.ErrorCode = ECommCellHandlersBase.ErrorCode.FAILED;
                _debug.LogFunction(5, 0, string.Format("ErrorString [{0}]", _error.DatabaseErrorString));
                _error.ErrorString = string.Format("Failed to delete the given task.");
                Util.LogException("TaskMgr._deleteTask", 0, _error.ErrorString, e);
                // Only database exceptions set bRetry; other exceptions leave it unchanged.
                if (e is DbException)
                {
                    bRetry = true;
                }
            }
        }
    }

    #endregion // Partial Class TaskMgr
    #endregion // TaskMgr Class
}
