/*
 * Submits scheduled and administrative task work and records the outcome on the instance.
 * SubmitScheduleTask loads the run-time association, run time, pattern association and subtask for
 * runTimeAssocId and skips runs that are too old. Otherwise it calls SubmitTask, then marks the
 * records processed and saves. StartWorkFlow sends an encoded start-workflow request through a
 * native controller and decodes the reply. SubmitAdminJob inserts an admin job through
 * TM_InsertJobAndOptions after a holiday check. CheckAdminOpWindow maps an operation type to an
 * operation-window flag and message id. Results pass back through the shared fields jobId,
 * jobIdList, errorCode, errorString and dbExceptionOccurred rather than through return values
 * alone.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CV.WebServer.Services;
using TMMsgMsg;

namespace EvTaskMgrManaged
{
    internal partial class TaskSubmitter : CV.WebServer.Handlers.CVWebHandlerBase, IDisposable
    {
        #region public fields

        /// <summary>
        /// Key of the TmRunTimeAssoc row that SubmitScheduleTask loads, so it must be set before
        /// that call. It is also passed as context to most log calls and is embedded in the wrapped
        /// failure messages.
        /// </summary>
        public int runTimeAssocId { get; set; }

        public bool isGlobalHoliday { get; set; }
        public bool isActivityEnabled { get; set; }
        public string holidayName { get; set; }
        public int holidayId { get; set; }

        public bool createDroppedStats { get; set; }
        /// <summary>
        /// Filled by SubmitScheduleTask from the run-time association's TimeZoneNames before
        /// SubmitTask runs.
        /// </summary>
        public string runTimeAssocTimezone { get; set; }

        #endregion
        /// <summary>
        /// Set by SubmitScheduleTask from the subtask found through the pattern association.
        /// SubmitAdminJob passes it to TM_InsertJobAndOptions as the task id.
        /// </summary>
        public int taskid { get; set; }
        public int subTaskid { get; set; }

        /// <summary>
        /// StartWorkFlow parses this as a long to get the subscription id used for job id replies.
        /// SubmitAdminJob passes the raw string to the job insert.
        /// </summary>
        public string sequenceNumber { get; set; }
        /// <summary>
        /// Holds the most recent job id. SubmitAdminJob also feeds it back in as the starting
        /// outJobId for automatic data-analytics subtasks.
        /// </summary>
        public long jobId { get; set; }

        /// <summary>
        /// Collects every job id obtained on this instance, as strings, across calls. The
        /// constructor creates it, so the Add calls never meet a null list.
        /// </summary>
        public List<string> jobIdList { get; set; }

        public List<TaskPreview> previewer { get; set; }

        /// <summary>
        /// User Id 
        /// </summary>
        public int userId { get; set; }

        /// <summary>
        /// Error Code of submission.
        /// </summary>
        public int errorCode { get; set; }
        /// <summary>
        /// Error String 
        /// </summary>
        public string errorString { get; set; }
        /// <summary>
        /// Display error String 
        /// </summary>
        public string displayErrorString { get; set; }

        /// <summary>
        /// Read by checkForHoliday. When true, holiday checks are skipped for every task type.
        /// </summary>
        public bool skipHolidayCheck { get; set; }

        /// <summary>
        /// Locale Id
        /// </summary>
        public int LocaleId { get; set; }
        /// <summary>
        /// Set to true when a DbException is caught in StartWorkFlow or FetchEntityCrawlJobOptions,
        /// so callers can tell a database fault from other failures.
        /// </summary>
        public bool dbExceptionOccurred { get; set; }
        /// <summary>
        /// Its buffer is written to the log at stackTrace verbosity on the failure paths of
        /// StartWorkFlow, SubmitAdminJob and FetchEntityCrawlJobOptions.
        /// </summary>
        private readonly StringWriter SQlwriter = new StringWriter();
        /// <summary>
        /// Command Line Input Xml
        /// </summary>
        public string inputXml { get; set; }
        /// <summary>
        /// Enum for Frequence Type 
        /// </summary>
        public int freq_type { get; set; }
        /// <summary>
        /// Defaults to schedule. SubmitAdminJob passes the script value to the job insert only when
        /// this is script, and 0 otherwise. Only the automatic value lets jobId be reused as the
        /// seed job id.
        /// </summary>
        private initFromConst initFrom = initFromConst.schedule;
        Util util { get; set; }
        // runtimeassoc defined tart time
        public int? jobStartTime { get; set; }
        /// <summary>
        /// Holiday checks are skipped for file system preview tasks, when explicitly suppressed,
        /// and for immediate tasks unless they were initiated automatically.
        /// </summary>
        private bool checkForHoliday
        {
            get
            {
                if (task.TaskType == (int)TaskTypeConst.IMMEDIATE_FS_PREVIEW || skipHolidayCheck)
                    return false;

                // For example, an IMMEDIATE task started from the GUI returns false here, while
                // the same task type started automatically falls through and is checked.
                if (task.TaskType == (int)TaskTypeConst.IMMEDIATE && task.InitiatedFrom != (int)initFromConst.automatic)
                    return false;

                return true;
            }
        }

        public RunTaskOptions RunTaskOptions { get; set; } // holds the options besides filter as a list

        /// <summary>
        /// Creates the collections first, then chooses the database context. A null argument makes
        /// the instance resolve its own context from the service container and set ownDB. A
        /// non-null argument makes it share the caller's context.
        /// </summary>
        public TaskSubmitter(CommServDBORMContext _db)
        {
            previewer = new List<TaskPreview>();
            jobIdList = new List<string>();
            util = new Util();

            if (_db == null)
            {
                Db = GetService<CommServDBORMContext>();
                ownDB = true;
            }
            else
            {
                Db = _db;
            }
        }

        /// <summary>
        /// Method to start workflow for a manual task
        /// </summary>
        /// <param name="startWF">Request to Start Workflow </param>
        /// <param name="taskType">Type of task</param>
        /// <returns>workflow job id</returns>
        private int StartWorkFlow(WorkflowMsg.StartWorkflow startWF, int taskType, WorkflowData workflowData)
        {
            string fun = "TaskSubmitter.StartWorkFlow";

            // This variable first carries the encoded request and is then overwritten with the
            // reply XML through the ref argument below.
            var encodedResponse = XmlManagedMsg.XMLEncoder.encode(startWF);
            // Responses are sent back to the caller only for requests from the GUI or the command
            // line or for immediate tasks, and only when the sequence number parsed to a nonzero id.
            var called_FromGUI = (workflowData._initFrom == (int)initFromConst.GUI || workflowData._initFrom == (int)initFromConst.CommandLine || taskType == (int)TaskTypeConst.IMMEDIATE);

            /* For async calls returning Job ID */
            long subscriptionId = 0;
            // Generic text sent back to the caller when the reply is missing, unrecognised or an
            // exception occurs. The two GENERIC_RESP branches send the server's own message
            // instead.
            var defaultErrString = "Could not start workflow job. Please refer to logs for more details";

            // A sequence number that does not parse leaves subscriptionId at 0, which only suppresses
            // the job id reply; the workflow is still started.
            if (!long.TryParse(sequenceNumber, out subscriptionId))
                debug.LogFunction((uint)CV.WebServer.VerbosityLevels.error, fun, 0, "Invalid sequence number [{0}]", sequenceNumber);
            /* End:For async calls returning Job ID */

            try
            {
                // Logs the subtask, workflow and client ids of the request before it is sent.
                debug.LogFunction(fun, runTimeAssocId, "Starting workflow request for taskId [{0}], workflowId [{1}], clientId [{2}]", startWF.subTask.taskId, startWF.workflow.workflowId, startWF.client.clientId);

                // The request goes to the client in startWF.client.clientId. When the call
                // returns, encodedResponse holds whatever reply came back.
                AppMgrCppSharp.WorkflowControlerManagedCppSharp wfControl = new AppMgrCppSharp.WorkflowControlerManagedCppSharp();
                wfControl.SendWorkflowRequest(startWF.client.clientId, ref encodedResponse);

                debug.LogFunction((uint)CV.WebServer.VerbosityLevels.detail, fun, runTimeAssocId, "StartWorkflowRequest output [{0}]", encodedResponse);
                // getTagType classifies the reply. Each branch below compares its hash code with a
                // known message-type constant. A null result means the reply could not be
                // classified.
                var response = XmlManagedMsg.XMLDecoder.getTagType(encodedResponse);
                if (response != null)
                {
                    // Response has workflow job id
                    if (response.GetHashCode() == WorkflowMsg.WORKFLOW_MSG.START_WORKFLOW_RESP)
                    {
                        // On success jobId is overwritten and appended to jobIdList. errorCode is
                        // not touched on this path, so the method returns whatever errorCode held
                        // on entry.
                        WorkflowMsg.StartWorkflowResponse resp = new WorkflowMsg.StartWorkflowResponse();
                        XmlManagedMsg.XMLDecoder.ReadXml(encodedResponse, resp);
                        this.jobId = resp.jobId;
                        jobIdList.Add(this.jobId.ToString());
                        
                        debug.LogFunction((uint)CV.WebServer.VerbosityLevels.error, fun, 0, string.Format("Got Workflow JobId [{0}]", jobId));


                        // Sends the real job id with an empty error text to the subscribed caller.
                        if (called_FromGUI && subscriptionId != 0)
                        {
                            var jobIdReturn = new EvExternalCppSharp.EvJobIdReturnManagedCppSharp(subscriptionId);
                            jobIdReturn.SendResponse(jobId, taskType, 0, "", workflowData?._subscriptionInfo);
                        }
                    }
                    else if (response.GetHashCode() == EVGUIMSG.EVGUI_MSG.GENERIC_RESP)
                    {
                        // This reply and the AppMsg GENERIC_RESP below are handled the same way.
                        // The server's code and message are copied into errorCode, errorString and
                        // displayErrorString, and the caller receives job id 0 with that message.
                        GenericResp resp = new GenericResp();
                        XmlManagedMsg.XMLDecoder.ReadXml(encodedResponse, resp);
                        errorCode = resp.errorCode;
                        errorString = resp.errorMessage;
                        displayErrorString = errorString;

                        debug.LogFunction((uint)CV.WebServer.VerbosityLevels.error, fun, runTimeAssocId, "ErrorString [{0}]", errorString);

                        if (called_FromGUI && subscriptionId != 0)
                        {
                            var jobIdReturn = new EvExternalCppSharp.EvJobIdReturnManagedCppSharp(subscriptionId);
                            jobIdReturn.SendResponse(0, taskType, 0, displayErrorString, workflowData?._subscriptionInfo);
                        }
                        
                        return errorCode;
                    }
                    else if (response.GetHashCode() == AppMsg.APP_MSG.GENERIC_RESP)
                    {
                        AppMsg.GenericResp resp = new AppMsg.GenericResp();
                        XmlManagedMsg.XMLDecoder.ReadXml(encodedResponse, resp);
                        errorCode = resp.errorCode;
                        errorString = resp.errorMessage;
                        displayErrorString = errorString;

                        debug.LogFunction((uint)CV.WebServer.VerbosityLevels.error, fun, runTimeAssocId, "ErrorString [{0}]", errorString);

                        if (called_FromGUI && subscriptionId != 0)
                        {
                            var jobIdReturn = new EvExternalCppSharp.EvJobIdReturnManagedCppSharp(subscriptionId);
                            jobIdReturn.SendResponse(0, taskType, 0, displayErrorString, workflowData?._subscriptionInfo);
                        }
                        
                        return errorCode;
                    }
                    else
                    {
                        // An unrecognised reply type gets a fixed error code. The raw reply is
                        // embedded in errorString so that the log shows what came back.
                        errorCode = unchecked((int)0x32050019);
                        errorString = string.Format("Could not start workflowId [{0}] for clientId [{1}] because of error [{2}]", startWF.workflow.workflowId, startWF.client.clientId, encodedResponse);
                        debug.LogFunction((uint)CV.WebServer.VerbosityLevels.error, fun, runTimeAssocId, "ErrorString [{0}]", errorString);

                        if (called_FromGUI && subscriptionId != 0)
                        {
                            var jobIdReturn = new EvExternalCppSharp.EvJobIdReturnManagedCppSharp(subscriptionId);
                            jobIdReturn.SendResponse(0, taskType, 0, defaultErrString, workflowData?._subscriptionInfo);
                        }
                        return errorCode;
                    }
                }
                else
                {
                    // Same handling when the reply could not be classified at all.
                    errorCode = unchecked((int)0x32050019); // Job submission failed
                    errorString = string.Format("Could not start workflowId [{0}] for clientId [{1}], error out [{2}]", startWF.workflow.workflowId, startWF.client.clientId, encodedResponse);
                    debug.LogFunction((uint)CV.WebServer.VerbosityLevels.error, fun, runTimeAssocId, "ErrorString [{0}]", errorString);

                    if (called_FromGUI && subscriptionId != 0)
                    {
                        var jobIdReturn = new EvExternalCppSharp.EvJobIdReturnManagedCppSharp(subscriptionId);
                        jobIdReturn.SendResponse(0, taskType, 0, defaultErrString, workflowData?._subscriptionInfo);
                    }
                    return errorCode;
                }
            }
            catch (Exception e)
            {
                // The exception is not rethrown. The method records the fixed failure code and
                // dumps SQlwriter's buffer, wraps errorString with runTimeAssocId, notifies the
                // caller with the default text and returns errorCode.
                debug.LogFunction((uint)CV.WebServer.VerbosityLevels.error, fun, runTimeAssocId, "ErrorString [{0}]", errorString);
                errorCode = unchecked((int)0x32050019); // Job submission failed
                debug.LogFunction((uint)CV.WebServer.VerbosityLevels.stackTrace, fun, 0, SQlwriter.GetStringBuilder().ToString());
                errorString = string.Format("Failed to submit job for run time assoc id= {0} [{1}]", runTimeAssocId, errorString);

                if (called_FromGUI && subscriptionId != 0)
                {
                    var jobIdReturn = new EvExternalCppSharp.EvJobIdReturnManagedCppSharp(subscriptionId);
                    jobIdReturn.SendResponse(0, taskType, 0, defaultErrString, workflowData?._subscriptionInfo);
                }
                Util.LogException(fun, runTimeAssocId, errorString, e);
                // Flags database failures separately so the caller can tell them apart from other
                // errors.
                if ((e is DbException))
                {
                    dbExceptionOccurred = true;
                }
            }
            return errorCode;
        }

        /// <summary>
        /// Inserts one admin job for a subtask. It checks for a holiday, encodes the associations
        /// and optional crawl options as XML, and calls TM_InsertJobAndOptions with ref outputs. It
        /// then copies the resulting job id, error code and error text into the instance fields.
        /// </summary>
        private void SubmitAdminJob(TmSubTask subTask, long predecessor, TmJobRequest jobRequest, int assocId, List<CvEntitiesMsg.GenericEntity> associations, string crawlJobOptionsXML = null)
        {
            // Seed for the ref job id. It is the current jobId only for automatic data-extraction
            // or model-train subtasks, and 0 otherwise. For example, an automatic MODEL_TRAIN
            // subtask with jobId 500 passes 500 in.
            long? outJobId = (subTask.OperationType == (int)ClientOps.DATA_ANALYTICS_DATA_EXTRACTION
                || subTask.OperationType == (int)ClientOps.DATA_ANALYTICS_MODEL_TRAIN) && this.initFrom == initFromConst.automatic ? jobId : 0;
            // These locals shadow the fields of the same name. They receive the stored procedure's
            // outputs and are copied to the fields after the call.
            int? errorCode = 0;
            string errorString = "";
            // This local also shadows the field and becomes the int passed to the job insert: the
            // script value for script submissions, otherwise 0.
            int initFrom = this.initFrom == initFromConst.script ? (int)initFromConst.script : 0;

            string holidayName = "";
            int holidayId = 0;
            // On a holiday the method sends an alert and returns without inserting. jobId,
            // errorCode and errorString keep their earlier values.
            if (checkForHoliday && IsHoliday(0, 0, out holidayName, out holidayId))
            {
                SendHolidayAlert(subTask, "TaskSubmitter.SubmitAdminJob", holidayName, task.TmAssocEntities.ToList());
                return;
            }
            debug.LogFunction((uint)CV.WebServer.VerbosityLevels.debug, "TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Step 4 Admin Job is getting submitted for subTaskId [{0}]", subTask.SubTaskId);
            // Associations are wrapped in an OperationEntity, encoded to XML text, and parsed into
            // an XElement for the data-context call.
            string encodedAssociations = XmlManagedMsg.XMLEncoder.encode(new OperationEntity() { associations = associations });
            XElement xmlAssociationsAsXElement = XElement.Parse(encodedAssociations);
            
            XElement xmlCrawlJobOptions = null;
            // Crawl options are parsed only when non-empty. Otherwise a null XElement is passed to
            // the insert.
            if (!string.IsNullOrEmpty(crawlJobOptionsXML))
            {
                xmlCrawlJobOptions = XElement.Parse(crawlJobOptionsXML);
            }

            debug.LogFunction((uint)CV.WebServer.VerbosityLevels.detail, "TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Calling TM_InsertJobAndOptions with inputs: " +
                "JobRequestId [{0}], assocId [{1}], taskId [{2}], subtaskId [{3}], subTaskType [{4}]," +
                " predecessor [{5}], sequeceNumber [{6}], status [{7}], userid [{8}] association [{9}], crawlJobOptions[{10}]",
                jobRequest.JobRequestId, assocId, taskid, subTask.SubTaskId, subTask.SubTaskType, predecessor,
                sequenceNumber, initFrom, userId, encodedAssociations, crawlJobOptionsXML);

            // The insert runs on this instance's Db context and returns the new job id, error code
            // and error string through the ref arguments.
            GetService<ICVTMDataContext>().TM_InsertJobAndOptions(jobRequest.JobRequestId, assocId, taskid, subTask.SubTaskId,
                    subTask.SubTaskType, predecessor, sequenceNumber, 0, initFrom, userId, 0, 0, xmlAssociationsAsXElement, xmlCrawlJobOptions, ref outJobId, ref errorCode, ref errorString, Db);
            debug.LogFunction((uint)CV.WebServer.VerbosityLevels.stackTrace, "TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Step 4 Admin Job submission returned for subTaskId [{0}]", subTask.SubTaskId);

            // outJobId is read only when the procedure reports code 0.
            if (errorCode == 0)
            {
                jobId = (int)outJobId;
                if (associations != null && associations.Count > 0)
                {
                    // Logs the encoded associations with the job id when any were supplied.
                    debug.LogFunction((uint)CV.WebServer.VerbosityLevels.error, "TaskSubmitter.SubmitAdminJob", runTimeAssocId, string.Format("Got Admin JobId [{0}] for subtaskId [{1}], taskId [{2}], association [{3}]", jobId, subTask.SubTaskId, taskid, encodedAssociations));
                }
                else
                {
                    debug.LogFunction((uint)CV.WebServer.VerbosityLevels.error, "TaskSubmitter.SubmitAdminJob", runTimeAssocId, string.Format("Got Admin JobId [{0}] for subtaskId [{1}], taskId [{2}]", jobId, subTask.SubTaskId, taskid));
                }
                jobIdList.Add(this.jobId.ToString());
            }
            // The fields are overwritten whatever the outcome, so a successful call also resets
            // errorCode to 0 and errorString to the procedure's text.
            this.errorCode = (int)errorCode;
            this.errorString = errorString;
            // Only positive codes get the failure logging and the message wrapped with
            // runTimeAssocId.
            if (this.errorCode > 0)
            {
                debug.LogFunction((uint)CV.WebServer.VerbosityLevels.error, "TaskSubmitter.SubmitAdminJob", runTimeAssocId, "ErrorString [{0}]", this.errorString);
                debug.LogFunction((uint)CV.WebServer.VerbosityLevels.stackTrace, "TaskSubmitter.SubmitAdminJob", 0, SQlwriter.GetStringBuilder().ToString());
                this.errorString = string.Format("Failed to submit job for run time assoc id= {0} [{1}]", runTimeAssocId, this.errorString);
                debug.LogFunction((uint)CV.WebServer.VerbosityLevels.error, "TaskSubmitter.SubmitAdminJob", runTimeAssocId, "ErrorString [{0}]", this.errorString);

            }
        }
        /// <summary>
        /// Fetches the stored crawl job options for one entity and data source and drops those the
        /// subtask already carries with equal values. Exclude-mailbox values are expanded into one
        /// option per mailbox. The result is returned as encoded RunTaskOptions XML.
        /// </summary>
        private string FetchEntityCrawlJobOptions(TmSubTask subTask, CvEntitiesMsg.GenericEntity entity, CommServDBORMContext Db)
        {
            // Get the Crawl JobOptions
            int outErrorCode = 0;
            string outErrorString = "Success";
            int isEntityAUser = entity.entityType == (int)TreeItemType.USER_ACCOUNT ? 1 : 0;

            debug.LogFunction((uint)CV.WebServer.VerbosityLevels.detail, "AdminTaskSubmitter.FetchEntityCrawlJobOptions", runTimeAssocId,
                "Fetching crawl job options with subTaskId [{0}] clientId[{1}] entityId[{2}] entityType [{3}] dataSourceId [{4}].",
                subTask.SubTaskId, entity.clientId, entity.entityId, entity.entityType, entity.dataSourceId);

            try
            {
                // The options are fetched on the supplied context for the entity's id, type, data
                // source and client. The result is a list, since RemoveAll is called on it below.
                var crawlJobOptions = GetService<ICVTMDataContext>().SEAGetEDiscoveryDatasourceJobOptions(entity.entityId, entity.entityType, entity.dataSourceId, entity.clientId,
                    out outErrorCode, out outErrorString, out isEntityAUser, Db);

                RunTaskOptions runTaskOptions = new RunTaskOptions();

                // The options list stays null when there are no crawl options, so an empty
                // RunTaskOptions is encoded in that case.
                if (crawlJobOptions?.Count > 0)
                {
                    // The list is created before filtering, so an empty list (not null) is encoded
                    // when every fetched option is removed. An option is dropped only when the
                    // subtask has the same option id with an equal value. For example, id 5 with
                    // "a" on both sides is dropped, while id 5 with "a" and "b" is kept.
                    runTaskOptions.options = new List<OptionFilter>();
                    // Remove crawl job options provided by the UI user to run the task.
                    crawlJobOptions.RemoveAll(x => subTask.TmSubTaskOptions.Any(y => y.OptionId == x.optionId && y.Value.Equals(x.value)));

                    // Preprocess if any in the list of the options 
                    foreach (var crawlJobOption in crawlJobOptions)
                    {
                        // The exclude-mailboxes value is split on ';', and each piece is decoded
                        // from JSON into UserMailBoxInfo and re-encoded as XML. For example, a
                        // value holding two entries yields two OptionFilter rows with the same
                        // optionId and type.
                        if (crawlJobOption.optionId == (int)IdaMsg.TAXONOMY.eDiscovery_EXCLUDE_INDIVIDUAL_MAILBOXES)
                        {
                            // Need to convert individual mailboxes in json format
                            List<string> jsonMailBoxes = new List<string>();
                            jsonMailBoxes.AddRange(crawlJobOption.value.Split(';').ToList());
                            foreach (var jsonMailBox in jsonMailBoxes)
                            {
                                var vMailBoxInfo = new IdaMsg.UserMailBoxInfo();
                                string encodedMailBoxInfo = "";
                                encodedMailBoxInfo = XmlManagedMsg.XMLEncoder.encode(XmlManagedMsg.JsonDecoder.ReadJson(jsonMailBox, vMailBoxInfo) as IdaMsg.UserMailBoxInfo);
                                runTaskOptions.options.Add(new OptionFilter()
                                {
                                    optionId = crawlJobOption.optionId,
                                    type = crawlJobOption.type,
                                    value = encodedMailBoxInfo
                                });
                            }
                            // Skips the generic add below so the combined value is not added
                            // alongside its expanded entries.
                            continue;
                        }
                        // Add rest of the options to the list
                        runTaskOptions.options.Add(new OptionFilter()
                        {
                            optionId = crawlJobOption.optionId,
                            type = crawlJobOption.type,
                            value = crawlJobOption.value
                        });
                    }
                }

                // Returns the encoded options, which may hold no options list when nothing was
                // fetched.
                return XmlManagedMsg.XMLEncoder.encode(runTaskOptions);
            }
            catch (Exception e)
            {
                // Sets bException, logs the entity details, flags database errors, and rethrows so
                // the caller sees the failure.
                bException = true;
                debug.LogFunction((uint)CV.WebServer.VerbosityLevels.stackTrace, "AdminTaskSubmitter.FetchEntityCrawlJobOptions", 0, SQlwriter.GetStringBuilder().ToString());
                errorString = string.Format("Failed to fetch crawl job options for subTaskId [{0}] clientId[{1}] entityId[{2}] entityType [{3}] dataSourceId [{4}].",
                subTask.SubTaskId, entity.clientId, entity.entityId, entity.entityType, entity.dataSourceId);
                Util.LogException("AdminTaskSubmitter.FetchEntityCrawlJobOptions", runTimeAssocId, errorString, e);
                if ((e is DbException))
                {
                    dbExceptionOccurred = true;
                }
                throw;
            }
        }

        /// <summary>
        /// Checks whether the subtask's operation may run now under operation-window rules. It
        /// returns 0 when the operation is allowed, suppressed or not covered by any window type,
        /// and otherwise returns a message id that describes the refusal.
        /// </summary>
        private int CheckAdminOpWindow(TmSubTask subTask, CommServDBORMContext db, TmAssocEntity assocEntity)
        {
            // These scope values are used for every operation type except the data-extraction case
            // with a subclient, which replaces them with the entity's own ids.
            int clientId = 2;
            int appTypeId = 0, instanceId = 0, backupSetId = 0, subClientId = 0;

            int saOpType = 0;
            int errorMessageId = 0;

            // Each branch pairs an operation type with an operation-window flag and the message id
            // reported when that window blocks it.
            if (subTask.OperationType == (int)ClientOps.ADMIN_START_BACKUP)
            {
                saOpType = (int)OpWindowOpTypeFlags.BACKUP;
                errorMessageId = unchecked((int)0x1300030D);
            }
            else if (subTask.OperationType == (int)ClientOps.ADMIN_START_RESTORE)
            {
                // Restores marked with the suppress-blackout option skip the check entirely.
                if (Util.GetOptionBool(subTask.TmSubTaskOptions, (int)TMMsgMsg.eTMTaskOpts.eTMTaskOpt_Suppress_Blackout_Window_Check))
                    return 0;

                saOpType = (int)OpWindowOpTypeFlags.RESTORE;
                errorMessageId = unchecked((int)0x1300030E);
            }
            else if (subTask.OperationType == (int)ClientOps.ADMIN_START_AUX_COPY)
            {
                saOpType = (int)OpWindowOpTypeFlags.AUX_COPY;
                errorMessageId = unchecked((int)0x130005E6);
            }
            else if (subTask.OperationType == (int)ClientOps.ADMIN_DATA_VERIFICATION)
            {
                saOpType = (int)OpWindowOpTypeFlags.DATA_VERIFY;
                errorMessageId = unchecked((int)0x13000312);
            }
            else if (subTask.OperationType == (int)ClientOps.DATA_ANALYTICS_DATA_EXTRACTION)
            {
                //Get the full spectrum of client that this associated entity has access to.
                if (assocEntity != null && assocEntity.SubclientId > 0 && Util.isDataAnalyticsSubTask(subTask.TmSubTaskOptions))
                {
                    // A data-classification subtask tied to a subclient is checked at that
                    // subclient's full scope with the assess-analyze flag. Any other extraction is
                    // checked at the default scope as generic analytics.
                    clientId = assocEntity.ClientId;
                    appTypeId = assocEntity.ApptypeId;
                    instanceId = assocEntity.InstanceId;
                    backupSetId = assocEntity.BackupsetId;
                    subClientId = assocEntity.SubclientId;

                    //Setting Data Classification task specific blackout window options
                    saOpType = (int)OpWindowOpTypeFlags.ASSESS_ANALYZE;
                    errorMessageId = unchecked((int)0x1300077A);
                }
                else
                {
                    saOpType = (int)OpWindowOpTypeFlags.ANALYTICS; //Data Analytics
                    errorMessageId = unchecked((int)0x13000494);
                }
            }
            else if (subTask.OperationType == (int)ClientOps.ADMIN_WORKFLOW)
            {
                saOpType = (int)OpWindowOpTypeFlags.CUSTOM_WF;
                errorMessageId = unchecked((int)0x13000313);
            }
            else if (subTask.OperationType == (int)ClientOps.ADMIN_CRAWL_DATASOURCE || subTask.OperationType == (int)ClientOps.ADMIN_CRAWL_DATASOURCE_WORKFLOW)
            {
                saOpType = (int)OpWindowOpTypeFlags.DATASRC_CRAWL;
                errorMessageId = unchecked((int)0x13000314);
            }
            else if (subTask.OperationType == (int)ClientOps.ADMIN_BULK_IMPORT)
            {
                // Bulk import and reprocessing report the same message id.
                saOpType = (int)OpWindowOpTypeFlags.BULK_TURIAL_UPLOAD;
                errorMessageId = unchecked((int)0x130003FF);
            }
            else if (subTask.OperationType == (int)ClientOps.ADMIN_REPROCESS_DATA)
            {
                saOpType = (int)OpWindowOpTypeFlags.REPROCESSING;
                errorMessageId = unchecked((int)0x130003FF);
            }
            else if (subTask.OperationType == 4025)
            {
                saOpType = 16384;
                errorMessageId = unchecked((int)0x130005A5);
            }
            else if (subTask.OperationType == 4028)
            {
                saOpType = 262144;
                errorMessageId = unchecked((int)0x130008A4);
            }

            int saOpErrCode = 0;
            // Operation types that matched no branch leave saOpType at 0 and are always allowed.
            if (saOpType == 0)
            {
                return 0;
            }

            // The check is made for the task category, with the subtask id as the object. A true
            // result means no window currently blocks the operation.
            if (Util.IsOperationAllowed(clientId, appTypeId, saOpType, instanceId, backupSetId, subClientId, (long)subTask.SubTaskId, (int)SysOpCategoryFlags.TASK, db, out saOpErrCode))
                return 0;

            // When the refusal comes from either of these two reasons, its message id replaces the
            // per-operation one. Other reasons keep the id chosen above.
            if (saOpErrCode == (int)SysOpErrorCodeFlags.SERVICECOMMCELL)
                errorMessageId = unchecked((int)0x13000851);
            else if (saOpErrCode == (int)SysOpErrorCodeFlags.RESOURCE_POOL)
                errorMessageId = unchecked((int)0x130008DF);

            return errorMessageId;  // message id
        }


        /// <summary>
        /// Submit scheduled task
        /// </summary>
        public void SubmitScheduleTask()
        {
            // bMarkProcessed records that the run-time association was marked in memory. If
            // SaveChanges then throws, the recovery path can still persist that mark through the
            // utility context.
            bool bSubmitFailed = false;
            bool bMarkProcessed = false;
            TmRunTimeAssoc vRunTimeAssoc = null;
            TmRunTime vRunTime = null;
            TmPatternAssoc vPatternAssoc = null;
            int vRunTimeId = 0;

            debug.LogFunction((uint)CV.WebServer.VerbosityLevels.detail, "TaskSubmitter.SubmitScheduleTask", (uint)runTimeAssocId, "Main 1 Starting the Submission of task for runTimeAssocId [{0}]", runTimeAssocId);

            try
            {
                // Single throws when no row or more than one row matches, which sends control to
                // the catch block. vRunTimeId is captured first so recovery can still mark the run
                // time if later lookups fail.
                vRunTimeAssoc = Db.TmRunTimeAssoc.Where(rta => rta.RunTimeAssocId == runTimeAssocId).Single();
                vRunTimeId = vRunTimeAssoc.RunTimeId;
                debug.LogFunction((uint)CV.WebServer.VerbosityLevels.debug, "TaskSubmitter.SubmitScheduleTask", (uint)runTimeAssocId, "Using runTimeId [{0}]", vRunTimeId);

                vRunTime = Db.TmRunTime.Where(rt => rt.RunTimeId == vRunTimeAssoc.RunTimeId).Single();
                // An association already processed is left as is. The context is disposed and the
                // method returns without saving or submitting.
                if (vRunTimeAssoc.Processed == 1)
                {
                    debug.LogFunction((uint)CV.WebServer.VerbosityLevels.detail, "TaskSubmitter.SubmitScheduleTask", (uint)runTimeAssocId, "RunTimeAssocId [{0}] is marked processed. So not triggering job. ", runTimeAssocId);
                    Db.Dispose();
                    return;
                }
                debug.LogFunction((uint)CV.WebServer.VerbosityLevels.debug, "TaskSubmitter.SubmitScheduleTask", (uint)runTimeAssocId, "Getting patternAssoc");

                // The pattern association links the run time's pattern to the subtask. Single
                // again requires exactly one match.
                vPatternAssoc = Db.TmPatternAssoc.Where(pa => pa.PatternId == vRunTime.PatternId).Single();

                debug.LogFunction((uint)CV.WebServer.VerbosityLevels.debug, "TaskSubmitter.SubmitScheduleTask", (uint)runTimeAssocId, "Getting taskId");
                // taskid comes from the subtask row, and subTaskid comes straight from the pattern
                // association.
                taskid = Db.TmSubTask.Where(st => st.SubTaskId == vPatternAssoc.SubTaskId).Single().TaskId;
                subTaskid = vPatternAssoc.SubTaskId;

                debug.LogFunction((uint)CV.WebServer.VerbosityLevels.debug, "TaskSubmitter.SubmitScheduleTask", (uint)runTimeAssocId, "Using taskId [{0}] and subtaskId [{1}]", taskid, subTaskid);
                
                runTimeAssocTimezone = vRunTimeAssoc.TimeZoneNames; // TimeZone
                debug.LogFunction((uint)CV.WebServer.VerbosityLevels.debug, "TaskSubmitter.SubmitScheduleTask", (uint)runTimeAssocId, "Time Zone for taskId [{0}] is [{1}]", taskid, runTimeAssocTimezone);
                
                // Stored so later submission steps can use the association's own job start time.
                jobStartTime = vRunTimeAssoc.JobStartTime;
                debug.LogFunction((uint)CV.WebServer.VerbosityLevels.debug, "TaskSubmitter.SubmitScheduleTask", (uint)runTimeAssocId, "Job start time for taskID [{0}] is [{1}]", taskid, jobStartTime);

                if (vRunTimeAssoc.Flags > 0)
                {
                    debug.LogFunction((uint)CV.WebServer.VerbosityLevels.debug, "TaskSubmitter.SubmitScheduleTask", (uint)runTimeAssocId, "Re-submitting job for taskId [{0}]", taskid);
                }
                // Cleared before submission so that after SubmitTask it reflects only this run.
                bException = false;
                int expirationTime = Util.GetScheduleExpirationTime();
                DateTime? scheduleExpiryTime = vRunTimeAssoc.NextRunTime;
                // For example, with a 30-minute expiration at 10:00 the threshold is 09:30. A
                // NextRunTime of 09:20 is skipped with errorCode 0, while 09:45 is submitted. A
                // null NextRunTime makes the comparison false, so the run is submitted.
                DateTime currentTime = DateTime.Now.AddMinutes(-1 * expirationTime);
                if (scheduleExpiryTime < currentTime)
                {
                    debug.LogFunction((uint)CV.WebServer.VerbosityLevels.error, "TaskSubmitter.SubmitScheduleTask", runTimeAssocId, "Main 2 Skipping the task because it's not kicked for last [{1}] minutes runTimeAssocId [{0}]", runTimeAssocId, expirationTime);
                    errorCode = 0;
                }
                else
                {
                    debug.LogFunction((uint)CV.WebServer.VerbosityLevels.debug, "TaskSubmitter.SubmitScheduleTask", (uint)runTimeAssocId, "Calling TaskMgr::SubmitTask");
                    debug.LogFunction((uint)CV.WebServer.VerbosityLevels.trace, "TaskSubmitter.SubmitScheduleTask", (uint)runTimeAssocId, "Schedule expiration time [{0}]", expirationTime);
                    // SubmitTask's return value becomes errorCode.
                    errorCode = SubmitTask(vPatternAssoc);
                }

                if (errorCode > 0)
                {
                    debug.LogFunction((uint)CV.WebServer.VerbosityLevels.error, "TaskSubmitter.SubmitScheduleTask", runTimeAssocId, "Main 2 Submission of task failed for runTimeAssocId [{0}], errorCode [{1}]", runTimeAssocId, errorCode);
                }
                else
                {
                    debug.LogFunction((uint)CV.WebServer.VerbosityLevels.debug, "TaskSubmitter.SubmitScheduleTask", (uint)runTimeAssocId, "TaskMgr::SubmitTask completed successfully");
                }

                // The association is marked processed when submission succeeded or no exception
                // was flagged. For example, errorCode 5 with bException false is still marked, but
                // errorCode 5 with bException true is left unprocessed.
                if (errorCode == 0 || (bException == false))
                {
                    vRunTimeAssoc.Processed = 1;
                    bMarkProcessed = true;
                    debug.LogFunction((uint)CV.WebServer.VerbosityLevels.debug, "TaskSubmitter.SubmitScheduleTask", (uint)runTimeAssocId, "Mark run time as processed and not firing");
                }
                // Even if some exception occurs, make run time as processed. This is to avoid timer procedure to repeat certain run time if it fails first time,
                // which will creates problems.
                vRunTime.Processed = 1;
                // Both Processed flags are persisted in this single save.
                debug.LogFunction((uint)CV.WebServer.VerbosityLevels.debug, "TaskSubmitter.SubmitScheduleTask", (uint)runTimeAssocId, "Submit changes to DB");
                Db.SaveChanges();
                if (errorCode == 0)
                {
                    // On success errorString is wrapped with the association id and logged at
                    // debug level.
                    errorString = string.Format("Main 3 successful to submit job for runtimeassocid [{0}] [{1}]", runTimeAssocId, errorString);
                    debug.LogFunction((uint)CV.WebServer.VerbosityLevels.debug, "TaskSubmitter.SubmitScheduleTask", runTimeAssocId, "{0}", errorString);
                }
                else
                {
                    debug.LogFunction((uint)CV.WebServer.VerbosityLevels.error, "TaskSubmitter.SubmitScheduleTask", (uint)runTimeAssocId, "Failed to submitting job for taskId [{0}], ErrorString [{1}]", taskid, errorString);
                }
                // The context is disposed after a normal run.
                Db.Dispose();
            }
            catch (Exception ex)
            {
                bSubmitFailed = true;
                // Any exception from the lookups, the submission or the save ends up here with the
                // fixed failure code.
                errorCode = unchecked((int)0x32050019);
                errorString = string.Format("Main 3 Failed to submit job for runTimeAssocId [{0}]", runTimeAssocId);
                Util.LogException("TaskSubmitter.SubmitScheduleTask", runTimeAssocId, errorString, ex);
            }

            // Recovery disposes the failed context and marks rows through the separate utility
            // database context. The run time is marked whenever its id was read. The association
            // is marked only if it had already been flagged in memory.
            if (bSubmitFailed == true)
            {
                try
                {
                    debug.LogFunction((uint)CV.WebServer.VerbosityLevels.error, "TaskSubmitter.SubmitScheduleTask", runTimeAssocId, "Disposing DB connection because of exception");
                    Db.Dispose();
                    // A zero id means the first lookup failed, so there is no run time to mark.
                    if (vRunTimeId > 0)
                    {
                        if (bMarkProcessed)
                        {
                            debug.LogFunction((uint)CV.WebServer.VerbosityLevels.error, "TaskSubmitter.SubmitScheduleTask", runTimeAssocId, "Setting run time association as processed for runTimeAssocId [{0}]", runTimeAssocId);
                            GetService<ICVTaskMgrUtilDBContext>().MarkRunTimeAssocProcssed(runTimeAssocId);
                        }
                        debug.LogFunction((uint)CV.WebServer.VerbosityLevels.error, "TaskSubmitter.SubmitScheduleTask", runTimeAssocId, "Setting run time as processed for runTimeId [{0}]", vRunTimeId);
                        GetService<ICVTaskMgrUtilDBContext>().MarkRunTimeProcssed(vRunTimeId);
                        debug.LogFunction((uint)CV.WebServer.VerbosityLevels.error, "TaskSubmitter.SubmitScheduleTask", runTimeAssocId, "Submitting changes after exception");
                    }
                    else
                    {
                        debug.LogFunction((uint)CV.WebServer.VerbosityLevels.error, "TaskSubmitter.SubmitScheduleTask", runTimeAssocId, "Invalid runTimeId after exception");
                    }
                }
                catch (Exception ex)
                {
                    // A failure during recovery is logged and flagged but not rethrown, so the
                    // method still returns normally.
                    bException = true;
                    Util.LogException("TaskSubmitter.SubmitScheduleTask", runTimeAssocId, "Could not commit run time changes to DB", ex);
                }
            }

            return;
        }

        /// <summary>
        /// Runs CleanUp(true) and suppresses finalization, so the cleanup is not repeated by a
        /// finalizer.
        /// </summary>
        public void Dispose()
        {
            CleanUp(true);
            GC.SuppressFinalize(this);
        }
    }
}
