/*
 * Submits immediate jobs for the subtasks in a task operation request and returns every job id it
 * gets as a CreateTaskResp in OutputXML. _runTask first turns a bare subtask list into operation
 * entities. Inside one new 120-second read-uncommitted transaction, it finds each subtask's task
 * row, checks the caller's rights unless a schedule started the request, and passes the task to a
 * single shared TaskSubmitter. Job ids collect in the class-level _jobIdList, run task options are
 * stored for each job, and bRetry records whether a database error was reported. After the
 * transaction, GUI-created tasks that produced jobs are audited, and the first job id is kept in
 * _jobId.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Transactions;
using System.Xml.Linq;
using CV.WebServer.Handlers;
using CvEntitiesMsg;
using CV.WebServer.Services;
using CVWebLibStandard;
using EvExternalCppSharp;
using Microsoft.EntityFrameworkCore;
using TMMsgMsg;
using XmlManagedMsg;

namespace EvTaskMgrManaged
{

    public partial class TaskMgr : CVWebHandlerBase
    {
        /// <summary>
        /// Failures are reported through _error and early returns. Exceptions raised inside the
        /// transaction are caught and logged here and are not passed to the caller.
        /// </summary>
        private void _runTask(TaskOperationReq taskReq, CommServDBORMContext db)
        {
            List<OperationEntity> operationEntities = taskReq.operationEntities;
            // When operationEntities is null, each subtask entity is wrapped in an operation
            // entity with an empty association list. If the request has neither list, it is
            // rejected before any transaction is opened.
            if (taskReq.operationEntities == null)
            {
                if (taskReq.subtaskEntity != null)
                {
                    operationEntities = new List<OperationEntity>();
                    foreach (SubtaskEntity subtaskEntity in taskReq.subtaskEntity)
                    {
                        OperationEntity operationEntity = new OperationEntity();
                        operationEntity.subTaskEntity = subtaskEntity;
                        operationEntity.associations = new List<GenericEntity>();
                        operationEntities.Add(operationEntity);
                    }
                }
                else
                {
                    _error.ErrorCode = (int) TaskMgrErrors.InvalidSubtaskCommand;
                    _error.LogError("TaskMgr._runTask", 0, "No subtaskId is passed, missing subtask entity");
                    return;
                }
            }

            try
            {
                // RequiresNew keeps this scope out of any ambient transaction. Database work
                // enlisted here commits only when Complete is reached after every entity is
                // processed. Any return inside the loop disposes the scope without Complete, so
                // that work is rolled back.
                using var transaction = new TransactionScope(TransactionScopeOption.RequiresNew, new TransactionOptions()
                {
                    IsolationLevel = System.Transactions.IsolationLevel.ReadUncommitted,
                    Timeout = TimeSpan.FromSeconds(120)
                });
                try
                {
                    // skipHolidayCheck is false only when the request comes from a schedule. The
                    // other flags start cleared, and dbExceptionOccurred is read back after each
                    // submission.
                    TaskSubmitter ts = new TaskSubmitter(db)
                    {
                        isActivityEnabled = true,
                        isGlobalHoliday = false,
                        userId = UserId,
                        sequenceNumber = SequenceNumber,
                        skipHolidayCheck = taskReq.initiatedFrom != InitFromType.Schedule,
                        dbExceptionOccurred = false
                    };
                    // A single COM_USER_ID option must name a user the caller can manage, or the
                    // whole request fails before any task is looked up. With two or more such
                    // options, all of them are removed and InputXML is re-encoded, so later uses
                    // of InputXML no longer carry them.
                    if (taskReq?.runTaskOptions?.options?.Count > 0)
                    {
                        int optionUserId = 0;
                        var userIdOptions = taskReq.runTaskOptions.options.Where(x => x.optionId == (int)CommonOption.COM_USER_ID);
                        if (userIdOptions != null && userIdOptions.Count() > 0)
                        {
                            if (userIdOptions.Count() > 1)
                            {
                                taskReq.runTaskOptions.options.RemoveAll(x => x.optionId == (int)CommonOption.COM_USER_ID);
                                // since we removed this option from the xml we stored to the taskList, we need to update
                                // inputXml before we store it
                                InputXML = XMLEncoder.encode(taskReq);
                                _debug.LogFunction(1, "TaskMgr._runTask", 0,
                                    "Removing COM_USER_ID run task option from input since it has multiple values.  Modified request [{0}]",
                                    InputXML);
                            }
                            else
                            {
                                // TryParse leaves optionUserId at 0 for a non-numeric value, and
                                // that 0 is what canManageUser then checks.
                                Int32.TryParse(userIdOptions.ToList()[0].value, out optionUserId);
                                using (EvSecurityCheckManagedCppSharp sec = new EvSecurityCheckManagedCppSharp(LocaleId))
                                {
                                    if (!sec.canManageUser(UserId, optionUserId))
                                    {
                                        _error.ErrorCode = (int) TaskMgrErrors.InvalidSubtaskCommand;
                                        _error.DisplayErrorString = sec.getResponseString();
                                        _error.LogError("TaskMgr._runTask", _error.DisplayErrorString);
                                        return;
                                    }
                                }
                            }
                        }
                    }

                    // The submitter keeps the caller's UserId. optionUserId is used only for the
                    // permission check above.
                    ts.userId = UserId;
                    ts.RunTaskOptions = taskReq.runTaskOptions;

                    // Every entity is handled with the same submitter, transaction and database
                    // context. Its jobIdList is cleared before each submission.
                    foreach (OperationEntity operationEntity in operationEntities)
                    {
                        int subTaskId = operationEntity.subTaskEntity.subtaskId;

                        TmTask task = null;
                        // For schedule requests, a task with Disabled != 0 is not found by the
                        // first query. The unfiltered query runs only when the final proxy sweep
                        // option has the value "1". For example, a disabled task with that option
                        // set to "1" is still submitted, and without the option it ends in
                        // TaskInformationNotFound.
                        if (taskReq.initiatedFrom == InitFromType.Schedule)
                        {
                            /** Skip disabled tasks for Schedule requests **/
                            _debug.LogFunction(2, "TaskMgr._runTask", 0,
                                "For Automatic schedules, ignore disabled schedules except when final sweep is set");
                            var opt = taskReq?.runTaskOptions?.options?.Where(x => x.optionId == TaskRunTimeConstants.TM_RUN_TASK_IS_FINAL_PROXY_SWEEP)
                                .FirstOrDefault();
                            // The join to TmSubTask only narrows the result to the task owning
                            // subTaskId. The task row is returned with its associated entities,
                            // filter and workflow entity loaded.
                            task = db.TmTask.Include(t => t.TmAssocEntities)
                                .Include(t => t.TmAssocFilter)
                                .Include(t => t.TmAssocWorkFlowEntity)
                                .Join(db.TmSubTask, t => t.TaskId, st => st.TaskId,
                                    (t, st) => new { t, st })
                                .Where(h => h.st.SubTaskId == subTaskId)
                                .Where(h => h.t.Disabled == 0).Select(h => h.t).FirstOrDefault();
                            if (task == null)
                            {
                                /** Check for final sweep **/
                                if (opt?.value == "1")
                                {
                                    task = db.TmTask.Include(t => t.TmAssocEntities)
                                        .Include(t => t.TmAssocFilter)
                                        .Include(t => t.TmAssocWorkFlowEntity)
                                        .Join(db.TmSubTask, t => t.TaskId, st => st.TaskId,
                                            (t, st) => new { t, st })
                                        .Where(h => h.st.SubTaskId == subTaskId)
                                        .Select(h => h.t).FirstOrDefault();
                                }
                            }
                        }
                        else
                        {
                            task = db.TmTask.Include(t => t.TmAssocEntities)
                                .Include(t => t.TmAssocFilter)
                                .Include(t => t.TmAssocWorkFlowEntity)
                                .Join(db.TmSubTask, t => t.TaskId, st => st.TaskId,
                                    (t, st) => new { t, st })
                                .Where(h => h.st.SubTaskId == subTaskId)
                                .Select(h => h.t).FirstOrDefault();
                        }

                        // A missing task ends the whole request, not just this entity. Ids from
                        // earlier entities stay in _jobIdList, but the scope is disposed without
                        // Complete and OutputXML is not written.
                        if (task == null)
                        {
                            _error.ErrorCode = (int) TaskMgrErrors.TaskInformationNotFound;
                            if (taskReq.initiatedFrom == InitFromType.Schedule)
                            {
                                _error.LogError("TaskMgr._runTask", 0,
                                    $"Task for subTaskId {subTaskId} has been disabled. Automatic schedule will not be submitted");
                            }
                            else
                            {
                                _error.LogError("TaskMgr._runTask", 0,
                                    $"Task information for subtask can not be found, subTaskId {subTaskId}");
                            }

                            transaction.Dispose();
                            return;
                        }

                        if (task != null)
                        {
                            // When the task came back without subtasks, all of its subtasks are
                            // loaded. Each is loaded with its pattern associations and patterns,
                            // options and XML options.
                            if (task.TmSubTask == null || task.TmSubTask.Count == 0)
                            {
                                task.TmSubTask = db.TmSubTask.Include(st => st.TmPatternAssocs).ThenInclude(pa => pa.Pattern)
                                    .Include(st => st.TmSubTaskOptions).Include(st => st.TmSubTaskXmloptions).Where(st => st.TaskId == task.TaskId).ToList();
                            }
                        }
                        // Scheduled runs skip this check. Every other initiator must pass
                        // CheckCredentials for the request's opType, and a failure copies the
                        // security error and ends the request as above.
                        if (taskReq.initiatedFrom != InitFromType.Schedule)
                        {
                            _debug.LogFunction(2, "TaskMgr._runTask", 0, "Checking if user can run tasks");


                            if (!_security.CheckCredentials(task, UserId, LocaleId, taskReq.opType, db))
                            {
                                _error.ErrorCode = _security.ErrorCode;
                                _error.DisplayErrorString = _security.ErrorString;
                                _error.LogError("TaskMgr._runTask",
                                    $"Security check failed with error [{_security.ErrorString}]");
                                transaction.Dispose();
                                return;
                            }
                        }

                        bool isSynchronous = false;
                        // Only EVIDataSynchTask tasks are submitted synchronously.
                        if (task.TaskType == (int) TaskTypes.EVIDataSynchTask)
                        {
                            isSynchronous = true;
                        }
                       
                        // With an Unknown initiator, the task row keeps whatever InitiatedFrom
                        // value it already had.
                        if (taskReq.initiatedFrom != InitFromType.Unknown)
                        {

                            task.InitiatedFrom = (int) taskReq.initiatedFrom;
                        }

                        // This is the InputXML as it stands now, which may be the re-encoded form
                        // without COM_USER_ID.
                        ts.inputXml = this.InputXML;
                        // The submitter is shared by every entity, so only this entity's job ids are kept.
                        ts.jobIdList.Clear();
                        ts.SubmitImmediateTask(task, isSynchronous ,subTaskId, operationEntity.associations);
                        foreach (string id in ts.jobIdList)
                        {
                            _jobIdList.Add(id);
                        }

                        // An entity that yields no job id copies the submitter's error fields into
                        // _error and sets bRetry from its database-exception flag. The loop still
                        // continues and the transaction can still complete, so a later entity can
                        // overwrite these fields.
                        if (ts.jobIdList.Count == 0)
                        {
                            _error.ErrorCode = ts.errorCode;
                            _error.ErrorString = ts.errorString;
                            _error.DisplayErrorString = ts.displayErrorString;
                            _debug.LogFunction(1, "TaskMgr._runTask", 0, "No jobId");
                            bRetry = ts.dbExceptionOccurred;
                        }
                        else
                        {
                            // Each pass hands the whole jobIdList to ProcessRunTaskOptions.
                            // TM_InsertRunTaskOptions gets only the current id. Nothing here runs
                            // unless the request carries at least one run task option.
                            foreach (string id in ts.jobIdList)
                            {
                                // Process run task options to set the event filter options.
                                if (taskReq?.runTaskOptions?.options?.Count > 0)
                                {
                                    ProcessRunTaskOptions(ts.jobIdList, taskReq?.runTaskOptions, db);

                                    TmSubTask subtask = null;
                                    subtask = db.TmSubTask.Where(st => st.SubTaskId == subTaskId).FirstOrDefault();
                                    // Options are not stored when the subtask row is not found or
                                    // its operation type is VerifyLicenseAndExport.
                                    if (subtask != null && subtask.OperationType != (int) TaskOperationMsg.OpCode.VerifyLicenseAndExport)
                                    {
                                        int? errorCode = 0;
                                        string errorString = "";
                                        // The full request XML is stored with each job id. A parse
                                        // failure throws into the catch below.
                                        XElement request = XElement.Parse(InputXML);
                                        _debug.LogFunction(2, "TaskMgr._runTask", 0, "Calling TM_InsertRunTaskOptions with inputs: " +
                                                                                     "taskId [{0}], subTaskId [{1}], jobId [{2}], request [{3}]",
                                            task.TaskId, subTaskId, id, request);

                                        var cvtmContext = GetService<ICVTMDataContext>();

                                        cvtmContext.TM_InsertRunTaskOptions(task.TaskId, subTaskId, Convert.ToInt64(id),
                                                                                                       request,
                                                                                                       ref errorCode, ref errorString,
                                                                                                       db);
                                        // A failed insert is only logged. It does not fail the run
                                        // or stop the transaction from completing.
                                        if (errorCode != 0)
                                        {
                                            _debug.LogFunction(3, "TaskMgr._runTask", 0,
                                                "Failed to insert run task options for subtaskId [{0}] and jobId [{1}] with errorCode [{2}] errorString [{3}].",
                                                subTaskId, id, errorCode, errorString);
                                        }
                                        else
                                        {
                                            _debug.LogFunction(5, "TaskMgr._runTask", 0,
                                                "Inserted run task options for subtaskId [{0}] and jobId [{1}].",
                                                subTaskId, id);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Reached only when every entity was looked up and passed the security check.
                    // Entities that produced no job do not prevent the commit.
                    transaction.Complete();
                }
                catch (Exception ex)
                {
                    // Any exception rolls the scope back and sets InvalidSubtaskCommand, and only
                    // a DbException sets bRetry. Execution then continues below, so ids gathered
                    // before the exception are still audited and returned.
                    transaction.Dispose();
                    _error.ErrorCode = (int)TaskMgrErrors.InvalidSubtaskCommand;
                    _debug.LogFunction(5, "TaskMgr._runTask", 0,
                        $"ErrorString [{_error.DatabaseErrorString}]");
                    _error.ErrorString = ($"Failed to submit job");
                    Util.LogException( "TaskMgr._runTask", 0, _error.ErrorString, ex);
                    if (ex is System.Data.Common.DbException)
                        bRetry = true;
                }
            }
            finally
            {
            }

            // Auditing happens only for CreateTask requests from the GUI that produced at least
            // one job. InputXML is decoded and re-encoded into a fresh request, and its entity ids
            // are then converted to names for the audit text.
            if (taskReq.opType == TaskOpType.CreateTask && taskReq.initiatedFrom == InitFromType.UserGUI && _jobIdList.Count > 0)
            {
                EvGuiAuditCppSharp gui = new EvGuiAuditCppSharp();
                EvMessageContainerCppSharp message = new EvMessageContainerCppSharp();
               //Convert original input message to use entityIds instead of  entityNames.
                TaskOperationReq request = new TaskOperationReq();
                XMLDecoder.ReadXml(this.InputXML, request);
                this.InputXML = XMLEncoder.encode(request);
                string inputXMLWithNames = new Util().ConvertEntityIdToName(this.InputXML);
                TaskOperationReq taskOperation = new TaskOperationReq();
                XMLDecoder.ReadXml(inputXMLWithNames, taskOperation);

                // The audit operation is set before any parameters are added.
                gui.setGUIAuditOperation((int)GUI_OPERATION.GUI_TASK_MANAGEMENT_OP, UserId);

                if (taskOperation != null)
                {
                    if (taskOperation.subtaskEntity?.Count > 0)
                    {
                        // Each subtask adds a task-name parameter and a subtask-name parameter
                        // when those names are non-empty. The same message container is reused for
                        // every parameter.
                        foreach (SubtaskEntity subtaskEntity in taskOperation.subtaskEntity)
                        {
                            if ( !string.IsNullOrEmpty(subtaskEntity.taskName) )
                            {
                                message.SetMessageID((uint)LocaleMessages.TaskName, true);
                                message.push(subtaskEntity.taskName);
                                gui.addGUIAuditParam(message);
                            }
                            if ( !string.IsNullOrEmpty(subtaskEntity.subtaskName) )
                            {
                                message.SetMessageID((uint)LocaleMessages.TaskTypeName, true);
                                message.push(subtaskEntity.subtaskName);
                                gui.addGUIAuditParam(message);
                            }
                        }
                    }
                }

                XmlDiffManagedAuditHelperCppSharp auditHelper = new XmlDiffManagedAuditHelperCppSharp();
                // An empty original and the name-form request as the new side are passed with the
                // add index, so the request is audited as an addition.
                auditHelper.AuditData(gui.GetAuditOpMessageId(), UserId, "" , inputXMLWithNames, gui, (int)AuditHelperMessageIndexCppSharp.AUDIT_HELPER_ADD, null);

                gui.Dispose();
            }

            // _jobId holds only the first job id, converted to a number.
            if (_jobIdList.Count > 0)
            {
                _jobId =  Convert.ToInt64(_jobIdList[0]);
                _debug.LogFunction(2, "TaskMgr._runTask", (ulong)_jobId, "Got JobId [{0}]", _jobId);
            }

            // The response lists every job id collected across all entities. It is empty when
            // nothing was submitted.
            CreateTaskResp createTaskResp = new CreateTaskResp {jobIds = _jobIdList};
            OutputXML = XMLEncoder.encode(createTaskResp);
        }
    }
}
