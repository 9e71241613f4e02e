/*
 * Handles a create-task request: the input XML is decoded into a CreateTaskReq, and machine
 * identity is read from processing-instruction attributes. Unless the request comes from an
 * upgrade or asks to ignore checks, the schedule-policy right, the general create right and the
 * license are then verified. The task object graph is built by the Insert helpers and written
 * under a shared lock inside one ReadCommitted transaction, together with bit options, alerts,
 * immediate jobs, rescheduling, security entities and subscription updates. That transaction
 * commits only when no step leaves an error. After commit, OutputXML is written, metrics alert
 * rules are updated, and audits or alert associations are made depending on the task type.
 * Failures are reported through _error rather than thrown, and database exceptions set bRetry.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Transactions;
using System.Xml.Linq;
using System.Xml.XPath;
using CV.WebServer.Handlers;
using CV.WebServer.Services;
using CvEntitiesMsg;
using Microsoft.EntityFrameworkCore;
using TMMsgMsg;
using EvExternalCppSharp;
using static EvExternalCppSharp.EvAlertManaged;
using CVWebLibStandard;

namespace EvTaskMgrManaged
{
    public partial class TaskMgr : CV.WebServer.Handlers.CVWebHandlerBase
    {
        private int _backupLevel;
        /// <summary>
        /// When true, a successful creation writes an empty OutputXML instead of the task id
        /// response.
        /// </summary>
        private bool _bListMedia;
        private long _jobId;
        private int _optClientId;
        private List<TaskPreview> _previewer;
        /// <summary>
        /// Copied from the request's submitJobId; when nonzero the transaction logs that resubmit
        /// options apply, and SubmitJobResubmitOptions takes such a job id as its input.
        /// </summary>
        private long _resubmitJobId;
        /// <summary>
        /// Set to true only when task creation failed with a DbException, either inside the
        /// transaction or in the outer handler.
        /// </summary>
        private bool bRetry;
        /// <summary>
        /// True only when the OLDSTYLE_CONVERTED attribute equals "1"; it suppresses the
        /// INTELLISNAP audit branch for tasks that are not quick recovery.
        /// </summary>
        private bool isOldStyleTaskConverted;
        static IntPtr _Handle;
        private bool addToWorkQueue;
        private bool shldMaintenanceBeRun;

        /// <summary>
        /// Set to true for sql_plan_report tasks just before DoJobPreview runs.
        /// </summary>
        public bool _bPreview { get; set; }

        /// <summary>
        /// Scans the name/value pairs for MACHINE_UID, MACHINE_UNAME and OLDSTYLE_CONVERTED with
        /// case-sensitive Equals, writing each match into its ref argument, and stops once all
        /// three hold non-empty values. Until then a repeated name overwrites the earlier value:
        /// for MACHINE_UID=a, MACHINE_UID=b, MACHINE_UNAME=n, OLDSTYLE_CONVERTED=1, machineUID ends
        /// as b. Names that never appear leave their argument unchanged. The returned code starts
        /// at 0, and the caller logs an error for any other value.
        /// </summary>
        int ReadMachineUInfo(List<NameValue> piList, ref string machineUID, ref string machineName, ref string oldStyleTaskConverted)
        {
            int rc = 0;

            foreach (NameValue item in piList)
            {
                if (item.name.Equals("MACHINE_UID"))
                {
                    machineUID = item.value;
                }
                if (item.name.Equals("MACHINE_UNAME"))
                {
                    machineName = item.value;
                }
                if (item.name.Equals("OLDSTYLE_CONVERTED"))
                {
                    oldStyleTaskConverted = item.value;
                }
                if (!(string.IsNullOrEmpty(machineUID)) && !(string.IsNullOrEmpty(machineName)) && !(string.IsNullOrEmpty(oldStyleTaskConverted)))
                {
                    break;
                }
            }
            return rc;
        }

        /// <summary>
        /// Every early return leaves OutputXML unset. The checks write a code and display string
        /// into _error before returning, while a failed InsertEntity only logs here, and failed
        /// InsertAssocFilter or InsertSubTask calls return with whatever those helpers recorded.
        /// </summary>
        void _createTask()
        {
            try
            {
                // This instance is reused later for GetTaskInfo, setSchedulePolicyCreator and the
                // metrics alert rule update.
                Util util = new Util();
                _debug.LogFunction(EvDebugLevelWrapper.Debug3, "TaskMgr.createTask", 0, "Step 1 input xml {0}", logXML);

                CreateTaskReq createTaskReq = new CreateTaskReq();
                // Filled only for userdefined and schedulepolicy tasks inside the transaction; it
                // is later handed to DoAudit, which returns at once on null.
                TaskInfo cachedTask = null;

                // Populates createTaskReq in place from the raw request; later steps read this
                // object rather than the XML, except the security check, which gets a separately
                // parsed XElement.
                XmlManagedMsg.XMLDecoder.ReadXml(InputXML, createTaskReq);
                _debug.LogFunction(EvDebugLevelWrapper.Debug3, "TaskMgr.createTask", 0, "Step 2 after reading XML");

                _resubmitJobId = createTaskReq.submitJobId;

                if (FromUpgrade)
                {
                    _debug.LogFunction("TaskMgr.createTask", 0, "Input is from an upgrade request");
                }

                if (ignoreChecks)
                {
                    _debug.LogFunction("TaskMgr.createTask", 0, "Ignore security checks");
                }

                // The subtasks are copied into a List so ModifySubtaskXMLOptions can take them by
                // ref and edit or replace entries. The result is written back before any check or
                // insert reads the subtasks.
                var subTasks = new List<SubTaskInfo>(createTaskReq.taskInfo.subTasks);
                new Util().ModifySubtaskXMLOptions(ref subTasks, createTaskReq.taskInfo, UserId, LocaleId);
                createTaskReq.taskInfo.subTasks = subTasks;

                // Either flag alone skips reading the machine identity, the schedule-policy right,
                // CanCreateTask and the license check.
                if (!FromUpgrade && !ignoreChecks)
                {
                    XElement Input_xmlDoc = null;
                    // Parsed separately as an XElement because CanCreateTask receives the raw
                    // input document.
                    Input_xmlDoc = XElement.Parse(InputXML);

                    if (createTaskReq.processinginstructioninfo != null &&
                        createTaskReq.processinginstructioninfo.attributes != null)
                    {
                        String machineUID = "";
                        String machineName = "";
                        string oldStyleTaskConverted = "";

                        int rc = 0;
                        if ((rc = ReadMachineUInfo(createTaskReq.processinginstructioninfo.attributes, ref machineUID,
                            ref machineName, ref oldStyleTaskConverted)) == 0)
                        {
                            _debug.LogFunction(EvDebugLevelWrapper.Debug3, "TaskMgr.createTask", 0,
                                string.Format(
                                    "ReadMachineUInfo returned machine UID [{0}] UName [{1}] oldStyleConrtedTask [{2}]",
                                    machineUID, machineName, oldStyleTaskConverted));
                        }
                        else
                        {
                            _error.LogError("TaskMgr.createTask",
                                string.Format("ReadMachineUInfo failed with error [{0}]", rc));
                        }

                        // Assigned even when the attributes lack these names, in which case empty
                        // strings reach the security object before CanCreateTask runs.
                        _security.MachineUID = machineUID;
                        _security.MachineUserName = machineName;

                        // Only the exact string "1" marks the task as converted; "0", "true" or
                        // any other value leaves the flag false.
                        if (!(string.IsNullOrEmpty(oldStyleTaskConverted)) && 0 == String.Compare(oldStyleTaskConverted, "1"))
                        {
                            isOldStyleTaskConverted = true;
                        }
                    }
                    //Special case - check if the user has the right to create schedule policy
                    if (createTaskReq.taskInfo.task.taskType == TaskType.schedulepolicy)
                    {
                        EvSecurityNewManagedCppSharp sec = new EvSecurityNewManagedCppSharp(LocaleId);
                        if (!sec.canCreateSchedulePolicy(UserId))
                        {
                            this._error.ErrorCode = 587204041;
                            this._error.DisplayErrorString = sec.getResponseString();
                            _error.LogError("TaskMgr.createTask",
                                string.Format("Security check failed with error [{0}]", sec.getResponseString()));
                            return;
                        }
                    }

                    int nNewCreator = 0;
                    // nNewCreator is an output: CanCreateTask may report a different creator id
                    // through it.
                    if (!_security.CanCreateTask(createTaskReq.taskInfo, UserId, LocaleId, EndUser, Input_xmlDoc,
                        "TaskMgr.createTask", ref nNewCreator, false))
                    {
                        this._error.ErrorCode = _security.ErrorCode;
                        this._error.DisplayErrorString = _security.ErrorString;
                        _error.LogError("TaskMgr.createTask",
                                    string.Format("Security check failed with error [{0}]", _security.ErrorString));
                        return;

                    }

                    // A positive creator id replaces UserId for the rest of the request. Security
                    // entities, the schedule-policy creator, audits, alerts and alert association
                    // then all use the new id.
                    if (nNewCreator > 0)
                    {
                        UserId = nNewCreator;
                        _error.LogError("TaskMgr.createTask",
                                                 string.Format("Modifying creator for this request to [{0}]", nNewCreator));
                    }

                    _debug.LogFunction(EvDebugLevelWrapper.Debug3, "TaskMgr.createTask", 0, "Step 3 after checking security");

                    // Runs only after security passed; failure sets 587204042 with the license
                    // object's error text as display string.
                    if (!_license.IsValidLicense(createTaskReq.taskInfo, LocaleId))
                    {
                        this._error.ErrorCode = 587204042;
                        this._error.DisplayErrorString = _license.GetErrorString();
                        _error.LogError("TaskMgr.createTask",
                                    string.Format("License check failed with error [{0}]", _error.ErrorString));
                        return;
                    }

                    _debug.LogFunction(EvDebugLevelWrapper.Debug3, "TaskMgr.createTask", 0, "Step 4 after checking license");
                }
                else
                {
                    if (FromUpgrade)
                    {
                        _debug.LogFunction(EvDebugLevelWrapper.Debug3, "TaskMgr.createTask", 0,
                            "Request is from upgrade. Skipping security and license check.");
                    }
                    if (ignoreChecks)
                    {
                        _debug.LogFunction(EvDebugLevelWrapper.Debug3, "TaskMgr.createTask", 0,
                            "Internal request. Skipping security and license check.");
                    }
                }

                // InsertTask builds the TmTask from the request; a null result ends the request
                // with only a debug log.
                TmTask taskObj = InsertTask(createTaskReq);
                if (taskObj == null)
                {
                    _debug.LogFunction(EvDebugLevelWrapper.Debug1, "TaskMgr.createTask", 0,
                        "ErrorString [Failed to create Task.]");
                    return;
                }
                _debug.LogFunction(EvDebugLevelWrapper.Debug3, "TaskMgr.createTask", 0, "Step 5 after inserting task");

                // InsertEntity also fills workQueueEntities by ref; that list later decides which
                // clients and client groups get OS-schedule work tokens.
                if (!InsertEntity(createTaskReq, taskObj, ignoreChecks, ref workQueueEntities))
                {
                    _error.LogError("TaskMgr.createTask", "Missing entity information");
                    return;
                }

                _debug.LogFunction(EvDebugLevelWrapper.Debug3, "TaskMgr.createTask", 0, "Step 6 after inserting entity");

                // A missing workflow entity is only logged, and creation continues.
                if (!InsertWorkflowEntity(createTaskReq, taskObj))
                {
                    _debug.LogFunction(EvDebugLevelWrapper.Debug3, "TaskMgr.createTask", 0, "Missing workflow entity information");
                }

                _debug.LogFunction(EvDebugLevelWrapper.Debug3, "TaskMgr.createTask", 0, "Step 6a after inserting workflow entity");

                // taskObj is only added to the database context inside the transaction below, so
                // returning here writes nothing through that context.
                if (!InsertAssocFilter(createTaskReq, taskObj))
                {
                    return;
                }

                if (!InsertSubTask(createTaskReq.taskInfo, taskObj))
                {
                    return;
                }

                _debug.LogFunction(EvDebugLevelWrapper.Debug3, "TaskMgr.createTask", 0, "Step 7 after inserting subtask");

                StringWriter Output_sw = new StringWriter();
                // ObjLock serialises the transactional part across requests sharing that lock.
                // Every return before scope.Complete, including the error checks and the catch,
                // disposes the scope uncompleted, so the transaction's work is rolled back; the
                // scope times out after 300 seconds.
                lock (ObjLock)
                {
                    //An atomic operation
                    using (var dbContext = GetService<CommServDBORMContext>())
                    {
                        using (var scope = new TransactionScope(TransactionScopeOption.Required, new TransactionOptions
                        {
                            IsolationLevel = IsolationLevel.ReadCommitted, Timeout = TimeSpan.FromSeconds(300)
                        }))
                        {
                            try
                            {
                                
                                ICVTMDataContext oldContext = GetService<ICVTMDataContext>();
                                dbContext.TmTask.Add(taskObj);
                                // The first save stores the task graph, so InsertBitOptions,
                                // GetTaskInfo and the later steps work against a stored task and
                                // its TaskId.
                                dbContext.SaveChanges();
                                _debug.LogFunction(EvDebugLevelWrapper.Debug3, "TaskMgr.createTask", 0, "Step 8 after DB insert");
                                InsertBitOptions(taskObj, oldContext, dbContext);
                                _debug.LogFunction(EvDebugLevelWrapper.Debug3, "TaskMgr.createTask", 0, "Step 9 after inserting bit options");
                                if (_resubmitJobId != 0)
                                {
                                    _debug.LogFunction(EvDebugLevelWrapper.Debug3, "TaskMgr.createTask", 0, "After Resubmitting job options");
                                }
                                InsertAlert(createTaskReq, taskObj, oldContext, dbContext);
                                SubmitImmediateJob(createTaskReq, taskObj, dbContext);
                                _debug.LogFunction(EvDebugLevelWrapper.Debug3, "TaskMgr.createTask", 0, "Step 10 after submitting job");
                                if (!FromUpgrade)
                                {
                                    _debug.LogFunction(EvDebugLevelWrapper.Debug1, "TaskMgr.createTask", 0,
                                        "Got taskId [{0}]", taskObj.TaskId);
                                    // Upgrade requests skip rescheduling entirely.
                                    RescheduleJob(createTaskReq.taskInfo, taskObj, dbContext);
                                    _debug.LogFunction(EvDebugLevelWrapper.Debug3, "TaskMgr.createTask", 0, "Step 11 after rescheduleing job");
                                }
                                // RescheduleJob copies the scheduler's error into _error; a
                                // nonzero code here returns before scope.Complete, so the task
                                // insert is rolled back.
                                if (this._error.ErrorCode != 0)
                                {
                                    return;
                                }

                                if ((createTaskReq.taskInfo.task.taskType == TaskType.userdefined) ||
                                    (createTaskReq.taskInfo.task.taskType == TaskType.schedulepolicy)
                                    )
                                {
                                    // cachedTask is read back through the same context, so
                                    // InsertSecurityEntity and the later audit see the stored task
                                    // rather than only the request.
                                    cachedTask = util.GetTaskInfo(taskObj.TaskId, UserId, LocaleId, dbContext);
                                    InsertSecurityEntity(createTaskReq, taskObj, cachedTask);
                                    if (this._error.ErrorCode != 0)
                                    {
                                        return;
                                    }

                                    string sNewCreator = String.Empty;
                                    // setSchedulePolicyCreator returns its error code straight
                                    // into _error. On failure, sNewCreator becomes the error text
                                    // when it is non-empty, and the transaction rolls back.
                                    this._error.ErrorCode = util.setSchedulePolicyCreator(UserId, taskObj.TaskId,
                                        ref sNewCreator, dbContext);
                                    if (this._error.ErrorCode != 0)
                                    {
                                        if (!(String.IsNullOrEmpty(sNewCreator)))
                                        {
                                            this._error.ErrorString = sNewCreator;
                                        }
                                        return;
                                    }
                                }
                                // The second save persists changes made after the first one, such
                                // as subtask flag bits cleared by RescheduleJob.
                                dbContext.SaveChanges();
                                // Work tokens are requested only when some subtask has an OSC
                                // pattern not marked to ignore checks; see hasOSCPatterns.
                                if (hasOSCPatterns(taskObj))
                                {
                                    _debug.LogFunction(EvDebugLevelWrapper.Debug1, "TaskMgr.createTask",
                                                0, "Submitting work queue request");
                                    insertIntoWorkQueue(workQueueEntities);
                                }

                                _debug.LogFunction(EvDebugLevelWrapper.Debug3, "TaskMgr.createTask", 0, "Step 9 after inserting work queue entries");

                                // Subscription updates run last, still inside the transaction.
                                UpdateSubscriptionIfNeeded(createTaskReq, taskObj, dbContext);
                            }
                            catch (Exception exception)
                            {

                                // Sets 587204001 and logs the exception with the input XML, then
                                // replaces the error text with the exception message. DbException
                                // sets bRetry, and returning here skips scope.Complete, so nothing
                                // commits.
                                _debug.LogFunction(EvDebugLevelWrapper.Debug3, "TaskMgr.createTask", 0,
                                    "Step 11 after rescheduleing job");
                                _error.ErrorCode = 587204001;
                                _error.ErrorString = string.Format("Failed to create sub task. Input XML is [{0}]", logXML);
                                Util.LogException("TaskMgr.createTask", 0, _error.ErrorString, exception);
                                _error.ErrorString = string.Format(
                                    "Failed to create sub task. Could not insert task into data base [{0}]",
                                    exception.Message);
                                if (exception is DbException)
                                {
                                    bRetry = true;
                                }
                                return;
                            }
                            // Reached only when no step returned or threw; disposing the scope
                            // afterwards commits.
                            scope.Complete();
                        }
                    }
                }

                // Output is chosen after commit: sql_plan_report runs a preview and returns empty
                // output, and list-media requests return empty output. Every other type returns
                // the new task id plus the job ids collected in _jobIdList.
                if (createTaskReq.taskInfo.task.taskType == TaskType.sql_plan_report)
                {
                    this._bPreview = true;
                    _debug.LogFunction(EvDebugLevelWrapper.Debug3, "TaskMgr.createTask", 0, "Do job preview");
                    DoJobPreview(createTaskReq, taskObj);
                    if (this._error.ErrorCode != 0)
                    {
                        return;
                    }
                    OutputXML = "";
                }
                else if (_bListMedia)
                {
                    _debug.LogFunction(EvDebugLevelWrapper.Debug3, "TaskMgr.createTask", 0, "Do List Media");
                    //Nothing to do, we got the list
                    OutputXML = "";
                }
                else
                {
                    // Serialize created task id.
                    CreateTaskResp createTaskResp = new CreateTaskResp();
                    createTaskResp.taskId = taskObj.TaskId;
                    createTaskResp.jobIds = _jobIdList;

                    OutputXML = XmlManagedMsg.XMLEncoder.encode(createTaskResp);
                }

                // Applies only to a user-defined task whose first subtask is an inline script with
                // an AGENT_METRICS external entity; the rule with that external query id is linked
                // to the new task id. Each link of the chain is null-checked, so other tasks
                // simply fall through.
                if (createTaskReq.taskInfo.task.taskType == TaskType.userdefined
                    && createTaskReq.taskInfo.subTasks != null
                    && createTaskReq.taskInfo.subTasks.Count() > 0
                    && createTaskReq.taskInfo.subTasks[0].subTask != null
                    && createTaskReq.taskInfo.subTasks[0].subTask.subTaskType == SubTaskType.UNDEFINED_TASK
                    && createTaskReq.taskInfo.subTasks[0].subTask.operationType == TaskOperationType.INLINE_SCRIPT
                    && createTaskReq.taskInfo.subTasks[0].options != null
                    && createTaskReq.taskInfo.subTasks[0].options.adminOpts != null
                    && createTaskReq.taskInfo.subTasks[0].options.adminOpts.externalEntityAlertOption != null
                    && createTaskReq.taskInfo.subTasks[0].options.adminOpts.externalEntityAlertOption.externalEntity != null
                    && createTaskReq.taskInfo.subTasks[0].options.adminOpts.externalEntityAlertOption.externalEntity.queryType == CustomQueryType.AGENT_METRICS)
                {
                    _debug.LogFunction(EvDebugLevelWrapper.Debug3, "TaskMgr.createTask", 0, "Updating alert rule details for metrics alarmId [{0}]", createTaskReq.taskInfo.subTasks[0].options.adminOpts.externalEntityAlertOption.externalEntity.externalQueryId);
                    util.UpdateAlertRuleDetailsForMetricsAlerts(createTaskReq.taskInfo.subTasks[0].options.adminOpts.externalEntityAlertOption.externalEntity.externalQueryId, taskObj.TaskId);
                }

                if (!FromUpgrade)
                {
                    // Audits for these two types use cachedTask read from the database.
                    // FillAlertObject first prepares the shared alert with EXECUTE_SCRIPT_ACTION.
                    if ((taskObj.TaskType == (int) TaskType.userdefined) ||
                        (taskObj.TaskType == (int) TaskType.schedulepolicy))
                    {
                        _debug.LogFunction(EvDebugLevelWrapper.Debug3, "TaskMgr.createTask", 0, "Do Audit");
                        FillAlertObject(taskObj.TaskId, CV_ALERT_ACTION.EXECUTE_SCRIPT_ACTION);
                        DoAudit(cachedTask, taskObj.TaskId);
                    }

                    // A quick-recovery INTELLISNAP task is audited only when
                    // Util.IsRestoreAuditRegSet returns true. Otherwise the else-if below also
                    // excludes quick recovery, so such a task gets no audit.
                    if ((taskObj.TaskType == (int) TaskType.INTELLISNAP) &&
                        (createTaskReq?.taskInfo?.subTasks != null) && (createTaskReq.taskInfo.subTasks.Count > 0) &&
                        (createTaskReq != null) && (createTaskReq.taskInfo?.subTasks[0]?.subTask?.subTaskType == SubTaskType.QUICK_RECOVERY) &&
                        (Util.IsRestoreAuditRegSet()))
                    {
                        _debug.LogFunction(EvDebugLevelWrapper.Debug3, "TaskMgr.createTask", 0, "Do Audit");
                        DoAudit(createTaskReq.taskInfo, taskObj.TaskId);
                    }
                    /* old style file level backup and restore conversion new task must not be audited via (testvsa) */
                    else if ((taskObj.TaskType == (int) TaskType.INTELLISNAP) && (!isOldStyleTaskConverted))
                    {
                        // no auditing only for cpl or dr replication of data
                        if ((createTaskReq?.taskInfo?.subTasks != null) &&
                            (createTaskReq.taskInfo.subTasks.Count > 0) &&
                            (createTaskReq != null &&
                             createTaskReq.taskInfo?.subTasks[0]?.subTask?.operationType !=
                             TaskOperationType.ONLINE_CONTINUOUS_DATA_PROTECTION) &&
                            (createTaskReq != null &&
                             createTaskReq.taskInfo?.subTasks[0]?.subTask?.subTaskType !=
                             SubTaskType.QUICK_RECOVERY) &&
                            (createTaskReq == null ||
                             (createTaskReq.taskInfo?.task?.initiatedFrom != InitFromType.INIT_FROM_WEB_SERVICE &&
                              createTaskReq.taskInfo?.task?.initiatedFrom != InitFromType.INIT_FROM_RSD &&
                              createTaskReq.taskInfo?.task?.initiatedFrom != InitFromType.INIT_FROM_NEBULA)))
                        {
                            _debug.LogFunction(EvDebugLevelWrapper.Debug3, "TaskMgr.createTask", 0, "Do Audit");
                            DoAudit(createTaskReq.taskInfo, taskObj.TaskId);
                        }

                    }

                    // ONLY TO SEND ALERT BASED ON POLICY WHERE NOTIFY USER ON COMP is SET)
                    if ((taskObj.TaskType == (int)TaskType.INTELLISNAP) &&
                        (_jobIdList != null) && (_jobIdList.Count > 0) && (taskObj.AlertId <= 0))
                    {
                        if ((createTaskReq?.taskInfo?.subTasks != null) &&
                            (createTaskReq.taskInfo.subTasks.Count > 0) &&
                            (createTaskReq.taskInfo.subTasks[0].options?.commonOpts != null) &&
                            createTaskReq.taskInfo.subTasks[0].options.commonOpts.notifyUserOnJobCompletion)
                        {
                            Util.AssociateAlertToJobs(UserId, LocaleId, createTaskReq, _jobIdList);
                        }
                    }
                }
                _debug.LogFunction(EvDebugLevelWrapper.Debug3, "TaskMgr.createTask", 0,
                    "Successfully created the task with taskId [{0}]", taskObj.TaskId);
            }
            catch (Exception exception)
            {
                // Any exception outside the transaction block, from decoding, checks, inserts or
                // post-commit steps, is reported as 587204001. The first error string, containing
                // the input XML, is only logged, and the stored text is then replaced by the
                // exception message.
                _error.ErrorCode = 587204001;
                _error.ErrorString = string.Format("Failed to create task. Input XML is [{0}]", logXML);
                Util.LogException("TaskMgr.createTask", 0, _error.ErrorString, exception);
                _error.ErrorString =
                    string.Format("Failed to create task. Could not insert task into data base [{0}]",
                        exception.Message);
                if (exception is DbException)
                {
                    bRetry = true;
                }
            }
        }
        /// <summary>
        /// Returns true at the first OSC pattern on a subtask whose SUBTASK_FLAG_IGNORECHECKS value
        /// is not positive; a subtask with no options counts as 0 and qualifies. Example: subtask A
        /// has an OSC pattern with ignore checks 1 and subtask B has an OSC pattern and no options,
        /// so A is passed over and B returns true.
        /// </summary>
        private bool hasOSCPatterns(TmTask taskObj)
        {
            foreach (TmSubTask subTask in taskObj.TmSubTask)
            {
                foreach (TmPatternAssoc patternassoc in subTask.TmPatternAssocs)
                {
                    if ((long)PatternFreqType.OSC == patternassoc.Pattern.FreqType)
                    {
                        //if OSC ignore check is not present
                        int nIgnoreChecks = 0;
                        if (subTask.TmSubTaskOptions != null)
                        {
                            nIgnoreChecks = Util.GetOptionValue(subTask.TmSubTaskOptions, (long)SubTaskOptionsType.SUBTASK_FLAG_IGNORECHECKS);
                        }
                        if (nIgnoreChecks <= 0)
                        {
                            _debug.LogFunction(EvDebugLevelWrapper.Debug2, "TaskMgr.hasOSCPatterns",
                                0, "Found OS schedule for subTaskid [{0}]", subTask.SubTaskId);
                            return true;
                        }
                    }
                } 
            }
            return false;
        }
        /// <summary>
        /// Reduces the entity list to distinct clients and client groups and submits one osSchedule
        /// work token for each, clients first. Group-only entries go to the group list, and
        /// client-only entries or clients within a group that are not excluded go to the client
        /// list. Example: (client 5, group 0), (client 0, group 3), (client 5, group 3), (client 7,
        /// group 3, excluded) yield tokens for client 5 and group 3 only.
        /// </summary>
        private void insertIntoWorkQueue(List<GenericEntity> workQueueEntities)
        {
            WorkQueueRequestManagedCppSharp workQueue = new WorkQueueRequestManagedCppSharp();
            List<int> uniqueClientGroups = new List<int>();
            List<int> uniqueClients = new List<int>();
            foreach (GenericEntity item in workQueueEntities)
            {
                int clientId = item.clientId;
                int clientGroupId = item.clientGroupId;
                // Null flags count as not excluded.
                bool bExcludeClients = (item.flags != null) ? item.flags.exclude : false;
                if (clientGroupId > 0 && clientId == 0)
                {
                    if (!uniqueClientGroups.Exists(x => x == clientGroupId))
                    {
                        uniqueClientGroups.Add(clientGroupId);
                    }
                }
                else if (clientId > 0 && clientGroupId == 0 ||
                    (clientGroupId > 0 && clientId > 0 && !bExcludeClients))
                {
                    if (!uniqueClients.Exists(x => x == clientId))
                    {
                        uniqueClients.Add(clientId);
                    }
                }

            }
            foreach (var clId in uniqueClients)
            {
                _debug.LogFunction(EvDebugLevelWrapper.Debug3,"TaskMgr.insertIntoWorkQueue", 0,
                        "Insert work token for clientId [{0}].", clId);
                // A failed submission is logged and the loop continues with the next id.
                if (!workQueue.SubmitWorkQueueRequestManaged(WorkToken.osSchedule, clId, 0, ""))
                {
                    _debug.LogFunction(EvDebugLevelWrapper.Debug1, "TaskMgr.insertIntoWorkQueue", 0,
                        "ErrorString [Unable to insert work token for clientId [{0}].]", clId);
                }
            }
            foreach (var grpId in uniqueClientGroups)
            {
                _debug.LogFunction(EvDebugLevelWrapper.Debug3, "TaskMgr.insertIntoWorkQueue", 0,
                        "Insert work token for clientGroupId [{0}].", grpId);
                if (!workQueue.SubmitWorkQueueRequestManaged(WorkToken.osSchedule, 0, grpId, ""))
                {
                    _debug.LogFunction(EvDebugLevelWrapper.Debug1, "TaskMgr.insertIntoWorkQueue", 0,
                        "ErrorString [Unable to insert work token for clientGroupId [{0}].]", grpId);
                }
            }
        }

        /// <summary>
        /// Calls TM_InsertJobResubmitOptions on the older data context with the task, the current
        /// user and the job id. The returned code overwrites _error.ErrorCode whatever its value,
        /// and positive codes are logged with the returned text, which is not copied into
        /// _error.ErrorString.
        /// </summary>
        private void SubmitJobResubmitOptions(int taskId, long resubmitJobId)
        {
            int errorCode = 0;
            string errorString = "";

            _debug.LogFunction(EvDebugLevelWrapper.Debug4, "TaskMgr.SubmitJobResubmitOptions", 0,
                "Inserting resubmit job options for taskId [{0}]", taskId);

            //Modify job options
            ICVTMDataContext oldContext = GetService<ICVTMDataContext>();
            oldContext.TM_InsertJobResubmitOptions(taskId,
                                    UserId,
                                    resubmitJobId,
                                    ref errorCode,
                                    ref errorString);

            _error.ErrorCode = errorCode;
            if (_error.ErrorCode > 0)
            {
                errorString = string.Format("Failed to insert job options for task Id {0}: {1}", taskId, errorString);
                _debug.LogFunction("TaskMgr.SubmitJobResubmitOptions", 0, "ErrorString [{0}]", errorString);
            }
        }

        /// <summary>
        /// Loads the stored XML job options of resubmitJobId and selects every element, at any
        /// depth, that carries a password attribute. Those elements are merged into xmlJobOption,
        /// and the result is converted back to an XElement. The XPath result is cast element by
        /// element, so the selection has to yield elements.
        /// </summary>
        private XElement GetMergedXMLOptions(XElement xmlJobOption, long resubmitJobId)
        {
            _debug.LogFunction(EvDebugLevelWrapper.Debug4, "TaskMgr.SubmitJobGetOptions", 0,
                    "Getting resubmit job options for jobId [{0}]", resubmitJobId);

            IEnumerable<XElement> xmlPasswordOption = ((IEnumerable<object>)GetService<ICVTMDataContext>().TM_GetXMLJobOptions(resubmitJobId).XPathEvaluate
                (".//*[@password]")).Cast<XElement>();
            return Util.ToXElement(Util.Merge(Util.ToXmlElement(xmlJobOption), xmlPasswordOption));
        }

        /// <summary>
        /// Only userdefined, schedulepolicy, ASSOCIATION and PREDEFINED tasks are rescheduled. Each
        /// pattern of each subtask gets its own TaskScheduler, created with reschedule set to false
        /// and disposed after use.
        /// </summary>
        private void RescheduleJob(TaskInfo taskInfo, TmTask taskObj, CommServDBORMContext dbContext)
        {
            //Schedule
            if (taskInfo.task.taskType == TaskType.userdefined
                    || taskInfo.task.taskType == TaskType.schedulepolicy
                    || taskInfo.task.taskType == TaskType.ASSOCIATION
                    || taskInfo.task.taskType == TaskType.PREDEFINED)
            {
                foreach (TmSubTask subTask in taskObj.TmSubTask)
                {
                    foreach (TmPatternAssoc patternassoc in subTask.TmPatternAssocs)
                    {
                        using (var schedule = new TaskScheduler(dbContext){Pattern = patternassoc.Pattern, reschedule = false})
                        {
                            TmPattern pattern = schedule.Pattern;
                            // Automatic, smart and after-job patterns are not rescheduled here.
                            // Their modified bit is cleared, unprocessed run times for the pattern
                            // are deleted and saved, and the loop moves on.
                            if ((long)PatternFreqType.AUTOMATIC == pattern.FreqType
                                || (long)PatternFreqType.SMART == pattern.FreqType
                                || (long)PatternFreqType.AFTER_JOB == pattern.FreqType
                                )
                            {
                                _debug.LogFunction(EvDebugLevelWrapper.Debug4, "TaskMgr.RescheduleJob", 0,
                                    "Automatic, Smart or After Job Completes schedule for subtaskId [{0}] will not be re scheduled",
                                    subTask.SubTaskId);
                                //Clear bit
                                if ((subTask.Flags & (int) SubTaskFlags.SUBTASK_FLAG_PATTERN_MODIFIED) ==
                                    ((int) SubTaskFlags.SUBTASK_FLAG_PATTERN_MODIFIED))
                                {
                                    // XOR clears the bit only because the check above proved it
                                    // set; without that check it would turn the bit on.
                                    subTask.Flags = subTask.Flags ^ ((int) SubTaskFlags.SUBTASK_FLAG_PATTERN_MODIFIED);
                                }
                                schedule.DeleteUnprocessedRunTimeForPattern(dbContext);
                                dbContext.SaveChanges();
                                continue;
                            }
                            _debug.LogFunction(EvDebugLevelWrapper.Debug4, "TaskMgr.RescheduleJob", 0,
                                "Re scheduleing subTaskId [{0}]", subTask.SubTaskId);
                            // The modified bit is handed to the scheduler as hasPatternChanged and
                            // cleared on the subtask. The cleared flag is persisted by the
                            // caller's second SaveChanges.
                            if ((subTask.Flags & (int)SubTaskFlags.SUBTASK_FLAG_PATTERN_MODIFIED) ==
                                       ((int)SubTaskFlags.SUBTASK_FLAG_PATTERN_MODIFIED))
                            {
                                subTask.Flags = subTask.Flags ^ ((int)SubTaskFlags.SUBTASK_FLAG_PATTERN_MODIFIED);
                                schedule.hasPatternChanged = true;
                            }
                            else
                            {
                                schedule.hasPatternChanged = false;
                            }
                            schedule.RescheduleTask(FromUpgrade);
                            // Overwritten for every rescheduled pattern, so after the loops _error
                            // holds the outcome of the last pattern processed.
                            this._error.ErrorCode = schedule.errorCode;
                            this._error.ErrorString = schedule.errorString;
                        }
                    }
                }
            }
            else
            {
                _debug.LogFunction(EvDebugLevelWrapper.Debug4, "TaskMgr.RescheduleJob", 0,
                    "Job is not scheduled for task type [{0}]", taskInfo.task.taskType);
            }
        }

        /// <summary>
        /// Builds a GUI audit record for the created task, with an operation and message chosen by
        /// task type. The parameter container is attached only for user-defined tasks that have a
        /// name and for schedule policies. The task id is then set as entity parameter and
        /// DoAuditTaskInfoDifference runs with no previous task. Returns at once on null input.
        /// </summary>
        void DoAudit(TaskInfo taskInfo, int taskId)
        {
            if (taskInfo == null)
            {
                return;
            }

            EvGuiAuditCppSharp auditAgent = new EvGuiAuditCppSharp();
            EvMessageContainerCppSharp auditObject = new EvMessageContainerCppSharp();
            bool bCallFillAudit = true;//AUDIT:TaskMgr
            if (taskInfo.task.taskType == TaskType.userdefined && taskInfo.subTasks != null)
            {
                // The name comes from the nested subTask.subTask when present, otherwise from the
                // subtask itself, and only the first subtask is read. An empty name means no
                // message parameters are attached.
                string taskName = taskInfo.subTasks[0].subTask.subTask != null ? taskInfo.subTasks[0].subTask.subTask.subtaskName : taskInfo.subTasks[0].subTask.subTaskName;
                auditAgent.setGUIAuditOperation((int)EGUIAuditOp.EGUIAuditOp_SCRIPT_CREATE_USER_TASK, UserId);
                auditObject.SetMessageID((int)EMessageOp.EIDS_GUI_AUDIT_FMT, true);
                if (!string.IsNullOrEmpty(taskName))
                {
                    auditObject.push(taskName);
                }
                else
                {
                    bCallFillAudit = false;
                }
            }
            else if (taskInfo.task.taskType == TaskType.schedulepolicy)
            {
                // Same nested-first lookup for the task name; the name is pushed even when null or
                // empty.
                string taskName = taskInfo.task.task != null ? taskInfo.task.task.taskName : taskInfo.task.taskName;
                auditAgent.setGUIAuditOperation((int)EGUIAuditOp.EGUIAuditOp_SCRIPT_CREATE_SCHEDULE_POLICY, UserId);
                auditObject.SetMessageID((int)EMessageOp.EIDS_GUI_AUDIT_FMT_SCHED_POLICY, true);
                auditObject.push(taskName);
            }
            else if (taskInfo.task.taskType == TaskType.INTELLISNAP && 
                     taskInfo?.subTasks != null && 
                     taskInfo?.subTasks[0]?.subTask?.subTaskType == SubTaskType.QUICK_RECOVERY)
            {
                auditAgent.setGUIAuditOperation((int)EGUIAuditOp.EGUIAuditOp_SCRIPT_RESTORE, UserId);
                bCallFillAudit = false;
            }
            else if (taskInfo.task.taskType == TaskType.INTELLISNAP)
            {
                auditAgent.setGUIAuditOperation((int)EGUIAuditOp.EGUIAuditOp_SCRIPT_CREATE_SUBCLIENT, UserId);
                bCallFillAudit = false;//AUDIT:TaskMgr
            }
            if (bCallFillAudit)
            {
                auditAgent.addGUIAuditParam(auditObject);
            }
            auditAgent.SetEntityParam((int)EEntityType_GuiAudit_Defines.GUIAUDIT_ENTITY_TASK_ID, taskId);
            DoAuditTaskInfoDifference(null, taskInfo, auditAgent, UserId);
            auditAgent.Dispose();
        }

        /// <summary>
        /// Fills the shared alert object and sends it with the job id field set to
        /// evGuiOperationId. For audit-based alerts, a negative evGuiOperationId means nothing was
        /// audited, so no alert is sent, though the fields set before the check stay on the object.
        /// sendAlert receives the same two values that FillAlertObject stores as alert type id and
        /// criteria.
        /// </summary>
        void SendAlert(int inTaskId, CV_ALERT_ACTION inAction, bool isAuditBasedAlert)
        {
            string errorString = "SendAlert";
            alert.setCommCellId(SchedulerConstants.DefaultCommcellId);
            alert.setWhoId(UserId);
            alert.setAlertType(((long)CV_ALERT_TYPE.ALL_ALERTS));
            alert.setCondition((long)inAction);
            alert.setTaskId(inTaskId);
            if(evGuiOperationId <0 & isAuditBasedAlert)
            {
                _debug.LogFunction(EvDebugLevelWrapper.Debug3, errorString, 0, 
                    "Not sending alert for taskId [{0}],Operation [{1}] since nothing is auditted", inTaskId, (int)inAction);
                return;
            }
            alert.setJobId((ulong)evGuiOperationId);            
            alert.sendAlert(0x0e, 0x15, 0);
        }

        /// <summary>
        /// Non-audit overload: sends regardless of evGuiOperationId.
        /// </summary>
        void SendAlert(int inTaskId, CV_ALERT_ACTION inAction)
        {
            this.SendAlert(inTaskId, inAction,false);
        }

        /// <summary>
        /// Sets the same fields as SendAlert plus the alert type id and criteria, but sends
        /// nothing. In _createTask it runs with EXECUTE_SCRIPT_ACTION for user-defined and
        /// schedule-policy tasks right before DoAudit.
        /// </summary>
        void FillAlertObject(int inTaskId, CV_ALERT_ACTION inAction)
        {
            alert.setCommCellId(SchedulerConstants.DefaultCommcellId);
            alert.setWhoId(UserId);
            alert.setAlertType(((long)CV_ALERT_TYPE.ALL_ALERTS));
            alert.setCondition((long)inAction);
            alert.setTaskId(inTaskId);
            alert.setAlertTypeId(0x0e);
            alert.setAlertCriteria(0x15);
        }
    }
}
