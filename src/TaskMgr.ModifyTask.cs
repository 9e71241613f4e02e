/*
 * Updates a stored task from an XML request and reports the outcome through `_error` or
 * `OutputXML`. `ModifyTask` decodes the request and finds the stored task by task id, subtask id,
 * subtask name or task name. It snapshots the task's current state, fills gaps in the request from
 * that snapshot, and checks security and license unless `FromUpgrade` is set. It then applies the
 * changes to the EF context through helper methods and saves them inside one transaction, together
 * with alerts, job options, security entities, rescheduling, work queue entries and maintenance.
 * After the commit it writes a response holding the task id and, for subtask and synthetic-full
 * tasks, audits the differences from the snapshot. Every failure sets `_error` and returns early,
 * so `OutputXML` is set only on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CV.WebServer.Handlers;
using CV.WebServer.Services;
using Microsoft.EntityFrameworkCore;
using System.Xml.Linq;
using System.Transactions;
using System.Reflection;
using EvExternalCppSharp;
using TimeZoneConverter;
using System.IO;
using System.Xml.XPath;
using System.Security.Cryptography;
using System.Xml.Serialization;
using TMMsgMsg;
using WorkflowMsg;
using CvEntitiesMsg;

namespace EvTaskMgrManaged
{
    public partial class TaskMgr : CVWebHandlerBase
    {
        /// <summary>
        /// This function modifies an existing task
        /// </summary>
        private void ModifyTask()
        {
            // Shared by the before snapshot here and by the after snapshot built for the audit, so
            // both are produced the same way.
            Util utilities = new Util();

            // Every lookup, helper and `SaveChanges` below uses this one context, so all tracked
            // changes are flushed together inside the transaction further down.
            using (var commservDb = GetService<CommServDBORMContext>())
            {
                try
                {               
                    _debug.LogFunction(3, "TaskMgr.modifyTask", 0, "Step 1 input xml {0}", logXML);
                    ModifyTaskReq taskreq = new ModifyTaskReq();
                    XmlManagedMsg.XMLDecoder.ReadXml(InputXML, taskreq);
                    _debug.LogFunction(3, "TaskMgr.modifyTask", 0, "step 2 After reading XML");

                    // A request without `taskInfo` or `taskInfo.task` is rejected with
                    // MISSING_INFORMATION before any database work happens.
                    if (taskreq == null || taskreq.taskInfo == null || taskreq.taskInfo.task == null)
                    {
                        _error.ErrorCode = (int)CV_ERROR_CODES.CV_TASKMGR_ERROR_MISSING_INFORMATION;
                        _error.LogError("TaskMgr.modifyTask", string.Format("Missing task information"));
                        return;
                    }
                    // During upgrade there is no interactive caller, so the stored owner id from
                    // the request becomes the acting user for every later call.
                    if (FromUpgrade)
                    {
                        UserId = (int)taskreq.taskInfo.task.ownerId;
                    }
                    TmTask task = null;


                    // The nested task object wins when present. For example, a nested task with
                    // taskId 0 gives 0 here even if the outer taskId is 7, so the lookup falls
                    // through to the name-based branches.
                    uint taskId = taskreq.taskInfo.task.task != null ? (uint)taskreq.taskInfo.task.task.taskId : taskreq.taskInfo.task.taskId;

                    // With an id, `Single()` throws when no row or more than one row matches, and
                    // the outer catch turns that into a MODIFY_TASK error.
                    if (taskId > 0)
                    {
                        task = commservDb.TmTask
                            .Include(t => t.TmAssocEntities)
                            .Include(t => t.TmAssocFilter)
                            .Include(t => t.TmAssocWorkFlowEntity)
                            .Where(t => t.TaskId == taskId)
                            .Single();
                    }
                    else
                    {
                        // Without an id, a subtask request finds its parent task by joining to
                        // `TmSubTask` on the first subtask's id, or on its name when that id is 0.
                        // `FirstOrDefault` takes the first match.
                        if (taskreq.taskInfo.task.taskType == TaskType.CV_TASK_TYPE_SUBTASK)
                        {
                            if (taskreq.taskInfo.subTasks[0].subTask.subTaskId > 0)
                            {
                                task = commservDb.TmTask
                                    .Include(t => t.TmAssocEntities)
                                    .Include(t => t.TmAssocFilter)
                                    .Include(t => t.TmAssocWorkFlowEntity)
                                    .Join(commservDb.TmSubTask, t => t.TaskId, s => s.TaskId, (t, s) => new { t, s })
                                    .Where(h => h.s.SubTaskId == taskreq.taskInfo.subTasks[0].subTask.subTaskId)
                                    .Select(h => h.t)
                                    .FirstOrDefault();
                            }
                            else
                            {
                                task = commservDb.TmTask
                                    .Include(t => t.TmAssocEntities)
                                    .Include(t => t.TmAssocFilter)
                                    .Include(t => t.TmAssocWorkFlowEntity)
                                    .Join(commservDb.TmSubTask, t => t.TaskId, s => s.TaskId, (t, s) => new { t, s })
                                    .Where(h => h.s.SubTaskName == taskreq.taskInfo.subTasks[0].subTask.subTaskName)
                                    .Select(h => h.t)
                                    .FirstOrDefault();
                            }

                        }
                        else
                        {
                            // Other task types are matched by task name, and the first matching
                            // row is used.
                            task = commservDb.TmTask
                            .Include(t => t.TmAssocEntities)
                            .Include(t => t.TmAssocFilter)
                            .Include(t => t.TmAssocWorkFlowEntity)
                            .Where(t => t.TaskName == taskreq.taskInfo.task.taskName)
                            .FirstOrDefault();
                        }

                        // Name-based lookups recover the numeric id here, because the subtask and
                        // association queries below and `GetTaskInfo` filter by `taskId`.
                        taskId = (uint)task.TaskId;
                    }
                    if (task != null)
                    {
                        // Subtasks are not part of the includes above, so they are loaded
                        // explicitly, with pattern associations, options and XML options, for
                        // `ModifySubTasks` and the option helpers.
                        if (task.TmSubTask == null || task.TmSubTask.Count == 0)
                        {
                            task.TmSubTask = commservDb.TmSubTask
                                .Include(st => st.TmPatternAssocs).ThenInclude(pa => pa.Pattern)
                                .Include(st => st.TmSubTaskOptions)
                                .Include(st => st.TmSubTaskXmloptions)
                                .Where(st => st.TaskId == taskId)
                                .ToList();
                        }
                    }
                    if (task != null)
                    {
                        // Reloads associated entities by task id when the include produced none,
                        // so later entity steps see every stored association.
                        if (task.TmAssocEntities == null || task.TmAssocEntities.Count == 0)
                        {
                            task.TmAssocEntities = commservDb.TmAssocEntity
                                .Where(t => t.TaskId == taskId).ToList();
                        }
                    }

                    //
                    // construct before xml
                    //
                    TaskInfo before = utilities.GetTaskInfo((int)taskId, UserId, LocaleId, commservDb);
                    // Rebuilt by encoding `before` to XML and decoding it into a new object. This
                    // gives a separate `TaskInfo` for synthetic-full association filling and for
                    // the audit comparison, while `before` is handed to `fillMissingInfo`.
                    TaskInfo before1 = new TaskInfo();
                    XmlManagedMsg.XMLDecoder.ReadXml(XmlManagedMsg.XMLEncoder.encode(before), before1);
                   

                    if (!FromUpgrade)
                    {
                        _debug.LogFunction( "TaskMgr.modifyTask", 0, "Check if user can modify task");

                        // check if task or SP data is a match
                        XElement tmpElement = null;

                        // The raw request is parsed again as an `XElement` for `CanModifyTask`.
                        // Malformed XML throws here and is handled by the outer catch.
                        tmpElement = XElement.Parse(InputXML);

                        // machine Uid & machine User Name
                        if (taskreq.processinginstructioninfo != null && taskreq.processinginstructioninfo.attributes != null)
                        {
                            string machineUName = "";
                            string machineUID = "";
                            int status = 0;
                            string oldStyleTaskConverted = "";

                            // A non-zero status is only logged. Execution continues, and the
                            // security object still receives whatever values came back, possibly
                            // the empty defaults.
                            status = ReadMachineUInfo(taskreq.processinginstructioninfo.attributes, ref machineUID, ref machineUName, ref oldStyleTaskConverted);
                            if (status == 0)
                            {
                                _debug.LogFunction(3, "TaskMgr.modifyTask", 0, string.Format("ReadMachineUInfo returned machine UID [{0}] UName [{1}]",
                                    machineUID, machineUName));
                            }
                            else
                            {
                                _error.LogError("TaskMgr.modifyTask", string.Format("ReadMachineUInfo failed with error [{0}]", status));
                            }

                            _security.MachineUID = machineUID;
                            _security.MachineUserName = machineUName;
                        }

                        // Type and policy always come from the stored task, so a request cannot
                        // change them, and the synthetic-full and audit branches below test the
                        // stored type.
                        taskreq.taskInfo.task.taskType = before.task.taskType;
                        taskreq.taskInfo.task.policyType = before.task.policyType;

                        // Gaps in the request are filled from the stored task before the security
                        // and license checks, so those checks judge the complete task.
                        fillMissingInfo(taskreq, before);

                        // Only synthetic-full tasks get their associations filled from the
                        // snapshot and the tracked entity.
                        if (taskreq.taskInfo.task.taskType == TaskType.CV_TASK_TYPE_SYNTHETIC_FULL)
                        {
                            fillMissingAssociations(taskreq, before1, task);
                        }

                        //Reorder subtask options
                        List<SubTaskInfo> taskList = new List<SubTaskInfo>(taskreq.taskInfo.subTasks.ToArray());
                        Util utilObj = new Util();
                        utilObj.ModifySubtaskXMLOptions(ref taskList, taskreq.taskInfo, UserId, LocaleId);
                        taskreq.taskInfo.subTasks = taskList;

                        // On refusal, the security object's code and message are copied into
                        // `_error` and nothing is saved.
                        if (!_security.CanModifyTask(taskreq.taskInfo, UserId, LocaleId, EndUser, tmpElement))
                        {
                            _error.ErrorCode = _security.ErrorCode;
                            _error.ErrorString = _security.ErrorString;
                            _error.DisplayErrorString = _security.ErrorString;
                            _error.LogError("TaskMgr.modifyTask", _security.ErrorString);
                            return;
                        }

                        _debug.LogFunction(3, "TaskMgr.modifyTask", 0, "Step 3 after checking security");
                    }
                    else
                    {
                        // The upgrade path still fills missing fields but skips the security
                        // checks.
                        fillMissingInfo(taskreq, before);
                    }


                    if (!FromUpgrade)
                    {
                        // The license is checked against the filled request. Upgrades skip this
                        // check as well.
                        if (!_license.IsValidLicense(taskreq.taskInfo, LocaleId))
                        {
                            _error.ErrorCode = (int)CV_ERROR_CODES.CV_TASKMGR_ERROR_LICENSING_FAILURE;
                            _error.ErrorString = _license.GetErrorString();
                            _error.DisplayErrorString = _license.GetErrorString();
                            _error.LogError("TaskMgr.modifyTask", string.Format("License check failed with error [{0}]", _error.ErrorString));
                            return;
                        }

                        _debug.LogFunction(3, "TaskMgr.modifyTask", 0, "Step 4 after checking license");
                    }

                    StringWriter writer = new StringWriter();

                    // The helpers from here to `ModifySubTasks` only change tracked entities.
                    // Returning after a failure leaves those changes unsaved, because
                    // `SaveChanges` first runs inside the transaction below.
                    if (!UpdateTask(taskreq, task, commservDb))
                    {
                        return;
                    }
                    _debug.LogFunction(3, "TaskMgr.modifyTask", 0, "Step 5 after updating task");

                    InsertEntity(taskreq, task, commservDb);
                    _debug.LogFunction(3, "TaskMgr.modifyTask", 0, "Step 6 after inserting entity");

                    // Unlike its neighbours, this step returns no status, so the method continues
                    // regardless of its outcome.
                    InsertWorkflowEntity(taskreq, task);
                    _debug.LogFunction(3, "TaskMgr.modifyTask", 0, "Step 6a after inserting workflow entity");

                    if (!InsertAssocFilter(taskreq, task))
                    {
                        return;
                    }
                    // Receives `before`, so subtask changes can be worked out against the stored
                    // state.
                    if (!ModifySubTasks(taskreq, task, commservDb, before))
                    {
                        _debug.LogFunction(1, "TaskMgr.modifyTask", 0, "ErrorString [{0}]", "Modify subtasks failed.");
                        return;
                    }
                    _debug.LogFunction(3, "TaskMgr.modifyTask", 0, "Step 7 after inserting subtask");

                    // ReadCommitted with a 300-second timeout. Every `SaveChanges` and helper call
                    // inside joins this ambient transaction, so the changes commit together or not
                    // at all.
                    using (TransactionScope ts = new TransactionScope(TransactionScopeOption.Required
                        , new System.Transactions.TransactionOptions { IsolationLevel = IsolationLevel.ReadCommitted, Timeout = TimeSpan.FromSeconds(300) }))
                    {
                        try
                        {
                            // Writes the task, entity, filter and subtask changes before the bit
                            // options and alerts are added.
                            commservDb.SaveChanges();

                            ICVTMDataContext tmDbContext = GetService<ICVTMDataContext>();

                            InsertBitOptions(task, tmDbContext, commservDb);
                            _debug.LogFunction(3, "TaskMgr.modifyTask", 0, "Step 8 after inserting bit options");

                            //
                            // Insert any alerts
                            //
                            ICVTMDataContext tmDBCont = GetService<ICVTMDataContext>();
                            InsertAlert(taskreq, task, tmDBCont, commservDb);
                            // Alert rows are flushed before job options are built, keeping each
                            // group of changes in its own save.
                            commservDb.SaveChanges();

                            InsertJobOptions(task, commservDb);
                            _debug.LogFunction(3, "TaskMgr.modifyTask", 0, "Step 9 after inserting job options");

                            commservDb.SaveChanges();
                            _debug.LogFunction(3, "TaskMgr.modifyTask", 0, "Step 10 after DB insert");

                            // Reports failure only through `_error.ErrorCode`. Returning here
                            // skips `ts.Complete()`, so disposing the scope rolls back everything
                            // saved above.
                            InsertSecurityEntity(taskreq, task, before);
                            if (_error.ErrorCode != 0)
                            {
                                return;
                            }

                            commservDb.SaveChanges();
                            // Rescheduling runs after the save, so it works from the updated rows.
                            RescheduleJob(taskreq.taskInfo, task, commservDb);
                            _debug.LogFunction(3, "TaskMgr.modifyTask", 0, "Step 11 after rescheduleing job");

                            // `addToWorkQueue` and `workQueueEntities` are class fields that this
                            // method does not set. When the flag is true, the collected entries
                            // are submitted inside the transaction.
                            if (addToWorkQueue)
                            {
                                _debug.LogFunction(1, "TaskMgr.modifyTask", 0, "Submitting work queue request");
                                insertIntoWorkQueue(workQueueEntities);
                            }

                            _debug.LogFunction(3, "TaskMgr.modifyTask", 0, "Step 12 after inserting work queue entries");

                            // Maintenance also runs inside the transaction. Its output XML comes
                            // back by ref and is logged only when it is non-null and non-empty.
                            if (shldMaintenanceBeRun)
                            {
                                XElement outputXml = null;
                                _debug.LogFunction(3, "TaskMgr.modifyTask", 0, "Step 13 Running maintenance");
                                tmDBCont.TM_maintenance(ref outputXml, commservDb);
                                if (outputXml != null && !string.IsNullOrEmpty(outputXml.ToString()))
                                {
                                    _debug.LogFunction(1, "TaskMgr.modifyTask", 0, "Ouput from maintenance procedure [{0}]", outputXml.ToString());
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _debug.LogFunction(5, "TaskMgr.modifyTask", 0, writer.GetStringBuilder().ToString());
                            // The first message with the input XML goes to the exception log. It
                            // is then replaced by a shorter one built from `ex.Message` for the
                            // caller. No `Complete()` is reached, so the transaction rolls back.
                            _error.ErrorCode = (int)CV_ERROR_CODES.CV_TASKMGR_ERROR_MODIFY_TASK;
                            _error.ErrorString = string.Format("Failed to modify task. Input XML is [{0}], [{1}]", logXML, _error.ErrorString);
                            Util.LogException("TaskMgr.modifyTask", 0, _error.ErrorString, ex);
                            _error.ErrorString = string.Format("Failed to modify task [{0}]", ex.Message);
                            return;
                        }
                        // Marks the transaction for commit. The commit itself happens when the
                        // using block disposes the scope.
                        ts.Complete();
                    }

                    {

                        // success. prepare output xml

                        CreateTaskResp resp = new CreateTaskResp() { taskId = task.TaskId };

                        // The response has the `CreateTaskResp` shape and holds only the task id.
                        OutputXML = XmlManagedMsg.XMLEncoder.encode(resp);

                        EvGuiAuditCppSharp evAudit = new EvGuiAuditCppSharp();
                        EvMessageContainerCppSharp msg = new EvMessageContainerCppSharp();
                        bool addAuditParam = true;


                        // For subtasks, the audit parameter is the first subtask's name, taken
                        // from the nested subtask object when present. An empty name means no
                        // parameter is added.
                        if (taskreq.taskInfo.task.taskType == TaskType.CV_TASK_TYPE_SUBTASK && taskreq.taskInfo.subTasks!=null && taskreq.taskInfo.subTasks.Count > 0)
                        {
                            string name = taskreq.taskInfo.subTasks[0].subTask.subTask != null ? taskreq.taskInfo.subTasks[0].subTask.subTask.subtaskName : taskreq.taskInfo.subTasks[0].subTask.subTaskName;
                            evAudit.setGUIAuditOperation(0x5400004F, UserId);
                            msg.SetMessageID(0x550000D9, true);
                            if (!string.IsNullOrEmpty(name))
                            {
                                msg.push(name);
                            }
                            else
                                addAuditParam = false;
                        }
                        else if (taskreq.taskInfo.task.taskType == TaskType.CV_TASK_TYPE_SYNTHETIC_FULL)
                        {
                            // For synthetic full, a non-empty nested task name wins over the outer
                            // name, and a null name becomes an empty string so that something is
                            // always pushed.
                            string taskName = (taskreq.taskInfo.task.task != null) && (!string.IsNullOrEmpty(taskreq.taskInfo.task.task.taskName)) ? taskreq.taskInfo.task.task.taskName : taskreq.taskInfo.task.taskName;
                            if (taskName == null)
                                taskName = "";
                            evAudit.setGUIAuditOperation(0x54000052, UserId);
                            msg.SetMessageID(0x550000DA, true);

                            msg.push(taskName);

                        }
                        if (addAuditParam)
                            evAudit.addGUIAuditParam(msg);

                        _debug.LogFunction(3, "TaskMgr.modifyTask", 0, "Do Audit");

                        // Only for subtask and synthetic full as of today
                        if ((taskreq.taskInfo.task.taskType == TaskType.CV_TASK_TYPE_SUBTASK ||
                                taskreq.taskInfo.task.taskType == TaskType.CV_TASK_TYPE_SYNTHETIC_FULL))
                        {
                            {

                                // `after` is read fresh after the commit and compared with
                                // `before1`, the snapshot taken before any change, to produce the
                                // audit entries for the fields that differ.
                                if (before1 != null)
                                {
                                    // Set task id in params so alerts can use it
                                    evAudit.SetEntityParam((uint)DbEntityType.eTask, task.TaskId);

                                    //
                                    // Construct new taskInfo with the updated values
                                    //
                                    TaskInfo after = utilities.GetTaskInfo(task.TaskId, UserId, LocaleId);

                                    //
                                    // fill alert param object with subtask related Id
                                    //
                                    FillAlertObject(task.TaskId, EvExternalCppSharp.EvAlertManaged.CV_ALERT_ACTION.CV_ALERT_ACTION_TM_TASK_MODIFY);

                                    //
                                    // compare original and updated info
                                    //

                                    DoAuditTaskInfoDifference(before1, after, evAudit, UserId);
                                }
                                else
                                {
                                    _error.ErrorString = string.Format("Could not compare XML, original value could not be build");
                                }
                            }
                        }

                        // Released explicitly after auditing, before the method returns with
                        // `OutputXML` already set.
                        evAudit.Dispose();
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures outside the transaction: the lookups, XML decoding and
                    // parsing, and the checks. It reports them with the same MODIFY_TASK code and
                    // two-stage message as the inner catch.
                    _error.ErrorCode = (int)CV_ERROR_CODES.CV_TASKMGR_ERROR_MODIFY_TASK;
                    _error.ErrorString = string.Format("Failed to modify task. Input XML is [{0}], [{1}]", logXML, _error.ErrorString);
                    Util.LogException("TaskMgr.modifyTask", 0, _error.ErrorString, ex);
                    _error.ErrorString = string.Format("Failed to modify task [{0}]", ex.Message);
                    return;
                }
            }
        }
    }
}
