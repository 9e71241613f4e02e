/*
 * Enables, disables, decouples and reassigns scheduled tasks in the task manager database, and
 * records each change through GUI audit and alert calls. Each operation method takes the request
 * and an ORM context, resolves the target tasks, and checks the caller's rights through _security.
 * It then changes rows or calls a data-layer service. Failures are reported through the shared
 * _error object rather than thrown, and database exceptions set bRetry. DoAudit builds on
 * CreateAuditObject, and both audit paths leave the last audit operation id in evGuiOperationId,
 * while foundPassword separately scans an XML tree for a password attribute.
 */
using CV.WebServer.Handlers;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using CV.WebServer.Services;
using TMMsgMsg;
using System;
using EvExternalCppSharp;
using System.Xml.Linq;
using CVWebLibStandard;
using Microsoft.EntityFrameworkCore;
using static EvExternalCppSharp.EvAlertManaged;
using static EvExternalCppSharp.EvGuiAuditCppSharp;

namespace EvTaskMgrManaged
{
    public partial class TaskMgr : CVWebHandlerBase
    {
        #region private methods
        /// <summary>
        /// Enable Or Disable task
        /// </summary>
        private void _enableDisableTask(TaskOperationReq taskReq, CommServDBORMContext db, bool isEnable)
        {
            // The whole body runs inside one try, so an exception on any task stops the rest of
            // the list, while tasks already changed earlier in the loop keep their changes on the
            // tracked entities.
            try
            {

                // Targets come from one of three request shapes, tried in this order: explicit
                // task entities, subtask entities mapped to their parent tasks, or operation
                // entities whose associations are matched against association rows.
                List<CvEntitiesMsg.TaskEntity> taskEntities = taskReq.taskEntities;
                // Taken once before the loop so every task changed by one request gets the same
                // Modified stamp, in the Unix-time form returned by Util.GetUnixTime.
                int enableTime = Util.GetUnixTime(DateTime.Now);
                if (taskReq.taskEntities == null)
                {
                    if (taskReq.subtaskEntity != null)
                    {
                        taskEntities = new List<CvEntitiesMsg.TaskEntity>();
                        foreach (CvEntitiesMsg.SubtaskEntity subTaskEntity in taskReq.subtaskEntity)
                        {
                            // Looks up the subtask by id only to learn its owning task id, since
                            // the change loop below works on tasks, not subtasks.
                            TmSubTask subtask = db.TmSubTask
                                                    .Where(s => (s.SubTaskId == subTaskEntity.subtaskId))
                                                    .FirstOrDefault();
                            // A single unknown subtask id aborts the whole request before any task
                            // is changed, because the change loop has not started yet.
                            if (subtask == null)
                            {
                                _error.ErrorCode = (int)TMMsgErrors.CV_ERR_TM_OPERATION_FAILED;
                                _error.LogError("TaskMgr._enableDisableTask", 0,
                                            string.Format("Subtask information can not be found, SubTaskId [{0}]", subTaskEntity.subtaskId));
                                return;
                            }

                            // Two subtasks of the same task add that task once.
                            if (taskEntities.Any(t => t.taskId == subtask.TaskId))
                                continue;
                            // Only taskId is filled in; the change loop reloads the full task and
                            // its related rows from the database.
                            CvEntitiesMsg.TaskEntity taskEntity = new CvEntitiesMsg.TaskEntity();
                            taskEntity.taskId = subtask.TaskId;
                            taskEntities.Add(taskEntity);
                        }
                    }
                    else if (taskReq.operationEntities != null)
                    {
                        // Holds the code returned by Util.isValidEntity, where any nonzero value
                        // means the association is rejected.
                        int errCode = 0;
                        _error.LogError("TaskMgr._enableDisableTask", string.Format("Task operation for entities"));
                        taskEntities = new List<CvEntitiesMsg.TaskEntity>();
                        foreach (OperationEntity operationEntity in taskReq.operationEntities)
                        {
                            if (operationEntity.associations != null)
                            {
                                foreach (CvEntitiesMsg.GenericEntity entity in operationEntity.associations)
                                {
                                    // Validation stops the whole request at the first invalid
                                    // association and passes its code to the caller unchanged;
                                    // tasks matched for earlier associations are never processed
                                    // because the change loop is not reached.
                                    if ((errCode = Util.isValidEntity(entity)) != 0)
                                    {
                                        _error.ErrorCode = errCode;
                                        return;
                                    }

                                    // Joins tasks to their association rows and keeps only
                                    // subtask-type tasks. Each entity field equal to 0 acts as a
                                    // wildcard, so an entity with clientId 5 and every other id 0
                                    // matches every subtask association row whose ClientId is 5,
                                    // whatever its group, agent, backup set, policy or workflow.
                                    List<TmTask> matchedTasks = db.TmTask.Join(db.TmAssocEntity,
                                                                        t => t.TaskId,
                                                                        a => a.TaskId,
                                                                        (t, a) => new { t, a })
                                                                .Where(h0 => h0.t.TaskType == (int)CVSchedulerTaskType.SUBTASK)
                                                                .Where(h0 => (h0.a.ClientGroupId == entity.clientGroupId || entity.clientGroupId == 0))
                                                                .Where(h0 => (h0.a.ClientId == entity.clientId || entity.clientId == 0))
                                                                .Where(h0 => (h0.a.ApptypeId == entity.applicationId || entity.applicationId == 0))
                                                                .Where(h0 => (h0.a.InstanceId == entity.instanceId || entity.instanceId == 0))
                                                                .Where(h0 => (h0.a.BackupsetId == entity.backupsetId || entity.backupsetId == 0))
                                                                .Where(h0 => (h0.a.SubclientId == entity.subclientId || entity.subclientId == 0))
                                                                .Where(h0 => (h0.a.MediaAgentId == entity.mediaAgentId || entity.mediaAgentId == 0))
                                                                .Where(h0 => (h0.a.PolicyId == entity.storagePolicyId || entity.storagePolicyId == 0))
                                                                .Where(h0 => (h0.a.CopyId == entity.copyId || entity.copyId == 0))
                                                                .Where(h0 => (h0.a.WorkflowId == entity.workflowId || entity.workflowId == 0))
                                                                .Where(h0 => (h0.a.TrackingPolicyId == entity.trackingPolicyId || entity.trackingPolicyId == 0))
                                                                .Select(h0 => h0.t).ToList();
                                    if (matchedTasks.Count > 0)
                                    {
                                        foreach (TmTask matchedTask in matchedTasks)
                                        {
                                            CvEntitiesMsg.TaskEntity taskEntity = new CvEntitiesMsg.TaskEntity();
                                            taskEntity.taskId = matchedTask.TaskId;
                                            taskEntities.Add(taskEntity);
                                            _debug.LogFunction(2, "TaskMgr._enableDisableTask", 0,
                                                        "Perform operation on taskId [{0}]", new object[] { matchedTask.TaskId });
                                        }
                                    }
                                    else
                                    {
                                        // No match records the failure code but does not return,
                                        // so later associations are still matched and any tasks
                                        // found for them are still enabled or disabled; the error
                                        // code stays set for the caller.
                                        _error.ErrorCode = (int)TMMsgErrors.CV_ERR_TM_OPERATION_FAILED;
                                        _error.DisplayErrorString = _security.ErrorString;
                                        _error.LogError("TaskMgr._enableDisableTask", string.Format("Task not found"));
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Reached when the request carries none of the three target lists; nothing
                        // is changed.
                        _error.ErrorCode = (int)TMMsgErrors.CV_ERR_TM_OPERATION_FAILED;
                        _error.DisplayErrorString = _security.ErrorString;
                        _error.LogError("TaskMgr._enableDisableTask", string.Format("Missing entity information"));
                        return;
                    }
                }
                
                // With an empty taskEntities list this loop does nothing and no error is set.
                foreach (CvEntitiesMsg.TaskEntity taskEntity in taskEntities)
                {
                    string taskName = "";
                    GUIAuditParams auditParam;
                    GUIAuditOperation operation;

                    // Loads the task with its association, filter and workflow collections
                    // included, so those related rows are already on the tracked task when it is
                    // passed to the security check and the work-queue update.
                    TmTask task = db.TmTask
                                       .Include(t => t.TmAssocEntities)
                                       .Include(t => t.TmAssocFilter)
                                       .Include(t => t.TmAssocWorkFlowEntity)
                                       .Where(t => t.TaskId == taskEntity.taskId)
                                       .FirstOrDefault();

                    // A missing task ends the request, while tasks earlier in the list remain
                    // changed.
                    if (task == null)
                    {
                        _error.ErrorCode = (int)TMMsgErrors.CV_ERR_TM_OPERATION_FAILED;
                        _error.LogError("TaskMgr._enableDisableTask", 0,
                                    string.Format("Task information for task can not be found, TaskId [{0}]", taskEntity.taskId));
                        return;
                    }

                    _debug.LogFunction(2, "TaskMgr._enableDisableTask", 0,
                            "Checking if user [{0}] can manage tasks", new object[] { UserId });

                    bool canManage = false;
                    // Log-monitoring subtasks are authorized against their monitoring policy
                    // through canEditLMSchedule; every other task goes through CheckCredentials
                    // with the request's opType.
                    if (task.TaskType == (int)CVSchedulerTaskType.SUBTASK)
                    {
                        TmSubTask subTask = db.TmSubTask
                                              .Where(s => (s.TaskId == taskEntity.taskId))
                                              .FirstOrDefault();

                        if (subTask != null && subTask.SubTaskType == (int)CVSchedulerSubTaskType.LOGMONITORING && (subTask.OperationType == (int)SchedulerSubtaskType.LOGMONITORING))
                        {
                            // Reads the policy id from the first subtask of the full task info;
                            // the ulong is narrowed to uint for canEditLMSchedule, as are the user
                            // and task ids.
                            ulong policyId = new Util().GetTaskInfo(task.TaskId, UserId, LocaleId, null).subTasks.ElementAt(0).options.adminOpts.logMonitoringOption.monitoringPolicyEntity.policyId;
                            canManage = _security.canEditLMSchedule((uint)UserId, (uint)policyId, (uint)task.TaskId, LocaleId);
                        }
                        else
                        {
                            canManage = _security.CheckCredentials(task, UserId, LocaleId, taskReq.opType, null);
                        }
                    }
                    else
                    {
                        canManage = _security.CheckCredentials(task, UserId, LocaleId, taskReq.opType, null);
                    }

                    // The task's owner passes even when the rights check fails; anyone else
                    // without rights ends the request, with the security error string set for
                    // display.
                    if (!canManage && UserId != task.OwnerId )
                    {
                        _error.ErrorCode = (int)TMMsgErrors.CV_ERR_TM_OPERATION_FAILED;
                        _error.DisplayErrorString = _security.ErrorString;
                        _error.LogError("TaskMgr._enableDisableTask", string.Format("Security check failed with error [{0}]", _security.ErrorString));
                        return;
                    }

                    taskName = task.TaskName;

                    // Subtask-type tasks are audited under the subtask operation and parameter ids
                    // and by the subtask's own name; when no subtask row exists the task name is
                    // kept.
                    if (task.TaskType == (int)CVSchedulerTaskType.SUBTASK)
                    {
                        TmSubTask subTask = db.TmSubTask
                                              .Where(s => (s.TaskId == taskEntity.taskId))
                                              .FirstOrDefault();
                        operation = isEnable == true ? GUIAuditOperation.GUI_ANC_SCHED_SUBTASK_ENABLE : GUIAuditOperation.GUI_ANC_SCHED_SUBTASK_DISABLE; 
                        auditParam = GUIAuditParams.GUI_SCHED_SUBTASK_PARM;
                        if (subTask != null)
                        {
                            taskName = subTask.SubTaskName;
                        }
                    }
                    else
                    {
                        operation = isEnable == true ? GUIAuditOperation.GUI_ANC_SCHED_ENABLE : GUIAuditOperation.GUI_ANC_SCHED_DISABLE;
                        auditParam = GUIAuditParams.GUI_SCHED_PARM;
                    }

                    // Both branches differ only in the flag value and log text. The audit runs
                    // before the work-queue update and alert, and no save call appears in this
                    // method, so the new Disabled and Modified values sit on the tracked entity in
                    // db.
                    if (isEnable)
                    {
                        task.Disabled = (byte)EnableDisable.ENABLE;
                        task.Modified = enableTime;
                        DoAudit(operation, auditParam, taskName, taskEntity.taskId);
                        _debug.LogFunction(2, "TaskMgr._enableDisableTask", 0,
                                "Enabled the task with taskId [{0}]", new object[] { task.TaskId });
                    }
                    else
                    {
                        task.Disabled = (byte)EnableDisable.DISABLE;
                        task.Modified = enableTime;
                        DoAudit(operation, auditParam, taskName, taskEntity.taskId);
                        _debug.LogFunction(2, "TaskMgr._enableDisableTask", 0,
                                "Disabled the task with taskId [{0}]", new object[] { task.TaskId });
                    }
                    // Called after Disabled is set, so the work-queue update receives the task in
                    // its new state; the third argument is passed as false.
                    UpdateWorkQueueForTask(task, isEnable, false, db);

                    // One alert is sent for each task changed.
                    SendAlert(task.TaskId, CV_ALERT_ACTION.CV_ALERT_LOGON_USER);
                }
            }
            catch (Exception e)
            {
                // Any exception from lookups, security calls, auditing or alerts lands here with
                // one generic message; only a DbException marks the call retryable through bRetry.
                _error.ErrorCode = (int)TMMsgErrors.CV_ERR_TM_OPERATION_FAILED;
                _debug.LogFunction(5, "TaskMgr._enableDisableTask", 0, "ErrorString [{0}]", new object[] { _error.DatabaseErrorString });
                _error.ErrorString = string.Format("Failed to perform operation enable or disable on task.");
                Util.LogException("TaskMgr._enableDisableTask", 0, _error.ErrorString, e);
                if(e is DbException)
                {
                    bRetry = true;
                }
            }
        }

        /// <summary>
        /// Task decouple
        /// </summary>
        private void _decoupleTask(TaskOperationReq taskReq, CommServDBORMContext db)
        {
            // Both the task list and the association list must be present. Only the first element
            // of each is used, and an empty list throws at the indexing below, which sits outside
            // any try in this method.
            if (taskReq.taskEntities == null)
            {
                _error.ErrorCode = (int)TMMsgErrors.CV_ERR_TM_DECOUPLE_TASK;
                _error.LogError("TaskMgr._decoupleTask", 0, "Task information for task can not be found.");
                return;
            }

            if (taskReq.entities == null)
            {
                _error.ErrorCode = (int)TMMsgErrors.CV_ERR_TM_DECOUPLE_TASK;
                _error.LogError("TaskMgr._decoupleTask", 0, "Association information for decouple can not be found");
                return;
            }

            CvEntitiesMsg.TaskEntity taskEntity = taskReq.taskEntities[0];
            CvEntitiesMsg.GenericEntity genericEntity = taskReq.entities[0];

            //Start: Check whether or not Schedule Policy & BackUpSet are associated
            if (genericEntity.subclientId == 0 &&
                genericEntity.backupsetId == 0 &&
                genericEntity.storagePolicyId == 0 &&
                genericEntity.srmReportSet == 0 &&
                genericEntity.srmTemplateId == 0)
            {
                // A request whose subclient, backup set, storage policy, report set and template
                // ids are all 0 is refused with CV_ERR_TM_CAN_NOT_DECOUPLE.
                _error.ErrorCode = (int)TMMsgErrors.CV_ERR_TM_CAN_NOT_DECOUPLE;
                _error.LogError("TaskMgr._decoupleTask", 0, "Schedule policy should bot be decoupled if all BackUpSets are associated");
                return;
            }

            // A task with no filter rows can be decoupled only by a storage policy, report set or
            // template id. For example, an entity with backupsetId 7 and those three ids at 0 is
            // refused here with CV_ERR_TM_CANNOT_DECOUPLE_ALLAGENT.
            if ((db.TmAssocFilter.Where(f => f.TaskId == taskEntity.taskId).Count() == 0) &&
                genericEntity.storagePolicyId == 0 &&
                genericEntity.srmReportSet == 0 &&
                genericEntity.srmTemplateId == 0)
            {
                _error.ErrorCode = (int)TMMsgErrors.CV_ERR_TM_CANNOT_DECOUPLE_ALLAGENT;
                _error.LogError("TaskMgr._decoupleTask", 0, "Schedule policy should bot be decoupled when it's All Agent Types");
                return;
            }
            //End: Check whether or not Schedule Policy & BackUpSet are associated

            // Check whether or not client has security to decouple or not
            bool canManage = _security.CanManageTasks(UserId, LocaleId);

            // canManage above is computed once, not per task. Both queries are deferred: taskDb
            // runs when the outer foreach starts, and tmAssocEntityDb runs again each time the
            // inner foreach starts. Matching here is exact on every field, so unlike the wildcard
            // match in _enableDisableTask, an id of 0 matches only rows storing 0.
            IEnumerable<TmTask> taskDb = db.TmTask
                                           .Include(t => t.TmAssocEntities)
                                           .Include(t => t.TmAssocFilter)
                                           .Include(t => t.TmAssocWorkFlowEntity)
                                           .Where(t => t.TaskId == taskEntity.taskId);

            IEnumerable<TmAssocEntity> tmAssocEntityDb = db.TmAssocEntity
                                                           .Where(a => a.TaskId == taskEntity.taskId &&
                                                                       a.ClientGroupId == genericEntity.clientGroupId &&
                                                                       a.ClientId == genericEntity.clientId &&
                                                                       a.ApptypeId == genericEntity.applicationId &&
                                                                       a.InstanceId == genericEntity.instanceId &&
                                                                       a.BackupsetId == genericEntity.backupsetId &&
                                                                       a.SubclientId == genericEntity.subclientId &&
                                                                       a.TrackingPolicyId == genericEntity.trackingPolicyId &&
                                                                       a.MediaAgentId == genericEntity.mediaAgentId &&
                                                                       a.PolicyId == genericEntity.storagePolicyId &&
                                                                       a.CopyId == genericEntity.copyId && 
                                                                       a.SrmReportSet == genericEntity.srmReportSet &&
                                                                       a.SrmReportType == genericEntity.srmTemplateId &&
                                                                       a.AgentlessPolicyId == genericEntity.agentlessPolicyId &&
                                                                       a.WorkflowId == genericEntity.workflowId);
            foreach(TmTask task in taskDb)
            {
                try
                {
                    int errCode = 0;
                    string errMsg = "";
                    foreach (TmAssocEntity selectedAssoc in tmAssocEntityDb)
                    {
                        // Rights are checked per association, and a failure only records the error
                        // and skips that association, so the loop continues; the task owner passes
                        // without the general rights.
                        if (!canManage && UserId != task.OwnerId )
                        {
                            _error.ErrorCode = (int)TMMsgErrors.CV_ERR_TM_OPERATION_FAILED;
                            _error.DisplayErrorString = _security.ErrorString;
                            _error.LogError("TaskMgr._decoupleTask", string.Format("Security check failed with error [{0}]", _security.ErrorString));
                            continue;
                        }

                        // The data service decouples one association id at a time and returns its
                        // result through the ref parameters.
                        this.GetService<ICVTMDataContext>().TM_decoupleTask(UserId, LocaleId, SequenceNumber, task.TaskId, selectedAssoc.AssocId, ref errCode, ref errMsg);
                        // A positive code stops the whole method. The data-layer message is kept
                        // in ErrorString, or a fallback quoting logXML when empty, but the code is
                        // replaced with CV_ERR_TM_DECOUPLE_TASK before returning.
                        if (errCode > 0)
                        {
                            _error.ErrorCode = errCode;
                            _error.ErrorString = errMsg;
                            if (string.IsNullOrEmpty(_error.ErrorString))
                            {
                                _error.ErrorString = string.Format("Failed to decouple task. Input XML is [{0}]]", logXML);
                            }
                            _error.LogError("TaskMgr._decoupleTask", 0, string.Format(" Task {0}", task.TaskId));
                            _error.ErrorCode = (int)TMMsgErrors.CV_ERR_TM_DECOUPLE_TASK;
                            return;
                        }
                    }
                    // Logged even when every association was skipped by the security check or none
                    // matched.
                    _debug.LogFunction(2, "TaskMgr._decoupleTask", 0,
                        "Decoupled the task with taskId [{0}]", new object[] { task.TaskId });
                }
                catch (Exception e)
                {
                    // The catch is per task, so an exception ends only the current task's
                    // associations and the outer loop goes on; only a DbException sets bRetry.
                    _error.ErrorCode = (int)TMMsgErrors.CV_ERR_TM_DECOUPLE_TASK;
                    _error.ErrorString = string.Format("Failed to decouple given task. Input XML is [{0}]", InputXML);
                    Util.LogException("TaskMgr._decoupleTask", 0, _error.ErrorString, e);
                    if (e is DbException)
                    {
                        bRetry = true;
                    }
                }
            }
        }

        /// <summary>
        /// Builds an audit object for the current user with one message container, whose message id
        /// is auditParam and whose single value is taskName; the caller fires and disposes it.
        /// </summary>
        private EvGuiAuditCppSharp CreateAuditObject(GUIAuditOperation operation, GUIAuditParams auditParam, string taskName)
        {
            EvGuiAuditCppSharp evGuiAudit = new EvGuiAuditCppSharp();
            EvMessageContainerCppSharp evMessageContainer;

            evGuiAudit.setGUIAuditOperation((int)operation, UserId);
            evMessageContainer = new EvMessageContainerCppSharp();
            evMessageContainer.SetMessageID((int)auditParam, true);
            evMessageContainer.push(taskName);
            evGuiAudit.addGUIAuditParam(evMessageContainer);
            _debug.LogFunction(3, "TaskMgr.CreateAuditObject", 0, "Do Audit");

            return evGuiAudit;
        }

        /// <summary>
        /// Tags the audit with the schedule entity id and taskId, fires it, and stores its
        /// operation id in the shared evGuiOperationId field, so a later audit in the same request
        /// overwrites the value.
        /// </summary>
        private void DoAudit(GUIAuditOperation operation, GUIAuditParams auditParam, string taskName, int taskId)
        {
            EvGuiAuditCppSharp audit = CreateAuditObject(operation, auditParam, taskName);
            if (audit == null)
            {
                _debug.LogFunction(3, "TaskMgr.DoAudit", 0, "Audit object is null. Hence not auditing");
                return;
            }
            audit.SetEntityParam((int)GUIAuditEntityID.GUI_A_SCHED, taskId);
            audit.guiAudit();
            evGuiOperationId = audit.GetAuditOperationId();
            audit.Dispose();
        }

        /// <summary>
        /// Reassigns tasks from one user to another in a single data-layer call, then audits the
        /// change and sends one alert.
        /// </summary>
        private void _changeTasksOwner(TaskOperationReq taskReq, CommServDBORMContext db)
        {
            _debug.LogFunction(2, "TaskMgr._changeTasksOwner", 0,
                        "Checking if user [{0}] can manage tasks", new object[] { UserId });
            try
            {
                // Unlike enable and decouple, there is no owner exception here: the caller must
                // pass CanManageTasks.
                if (!_security.CanManageTasks(UserId, LocaleId))
                {
                    _error.ErrorCode = (int)TMMsgErrors.CV_ERR_TM_OPERATION_FAILED;
                    _error.DisplayErrorString = _security.ErrorString;
                    _error.LogError("TaskMgr._changeTasksOwner", string.Format("Security check failed with error [{0}]", _security.ErrorString));
                    return;
                }
                
                // The owner change happens before the user lookups and the audit, so a failure in
                // those later steps reaches the catch after ownership has already moved.
                this.GetService<ICVTaskMgrUtilDBContext>().changeTaskOwner(taskReq.oldUser.userId, taskReq.newUser.userId);


                EvGuiAuditCppSharp evGuiAudit = new EvGuiAuditCppSharp();
                EvMessageContainerCppSharp evMessageContainer;
                // FirstOrDefault returns null for an unknown id, and reading Login then throws,
                // which lands in the catch with the generic failure message.
                Umusers oldUser = db.Umusers
                                    .Where(u => u.Id.Equals(taskReq.oldUser.userId))
                                    .FirstOrDefault();
                Umusers newUser = db.Umusers
                                    .Where(u => u.Id.Equals(taskReq.newUser.userId))
                                    .FirstOrDefault();

                evGuiAudit.setGUIAuditOperation((int)GUIAuditOperation.GUI_ANC_SCHED_CHG_CLIENT, UserId);
                evMessageContainer = new EvMessageContainerCppSharp();
                evMessageContainer.SetMessageID((int)GUIAuditParams.GUI_SCHED_CHG_CLIENT, true);

                // The nested container carries only a message id and is added before the main
                // container, so the audit holds two parameters in that order.
                EvMessageContainerCppSharp nestedMessage = new EvMessageContainerCppSharp();
                nestedMessage.SetMessageID((int)GUIAuditParams.ANC_CLIENT_IS_REQUIRED, true);
                evGuiAudit.addGUIAuditParam(nestedMessage);

                // The old login is pushed first, then the new one.
                evMessageContainer.push(oldUser.Login);
                evMessageContainer.push(newUser.Login);
                evGuiAudit.addGUIAuditParam(evMessageContainer);
                evGuiAudit.guiAudit();
                evGuiOperationId = evGuiAudit.GetAuditOperationId();
                // The alert is sent once with task id -1, not per moved task, since this method
                // never enumerates the tasks that changed owner.
                SendAlert(-1, CV_ALERT_ACTION.CV_ALERT_LOGON_USER);
                evGuiAudit.Dispose();
            }
            catch (Exception e)
            {
                _error.ErrorCode = (int)TMMsgErrors.CV_ERR_TM_OPERATION_FAILED;
                _debug.LogFunction(5, "TaskMgr._changeTasksOwner", 0, "ErrorString [{0}]", new object[] { _error.DatabaseErrorString });
                _error.ErrorString = string.Format("Failed to change task owner.");
                Util.LogException("TaskMgr._changeTasksOwner", 0, _error.ErrorString, e);
                if (e is DbException)
                {
                    bRetry = true;
                }
            }
        }

        /// <summary>
        /// Returns true if the element itself or any descendant at any depth has an attribute named
        /// "password". The name carries no namespace and matching is case-sensitive, so an
        /// attribute named "Password" is not found.
        /// </summary>
        private bool foundPassword(XElement element)
        {
            string attributeName = "password";
            XAttribute attr = element.Attribute(attributeName);

            if (attr != null)
            {
                return true;
            }

            // Descendants() walks the subtree in document order and the first hit returns at once;
            // an element with no children and no such attribute falls through to false.
            foreach (XElement e in element.Descendants())
            {
                attr = e.Attribute(attributeName);
                if (attr != null)
                {
                    return true;
                }
            }
            return false;
        }
        #endregion
    }
}
