/*
 * Starts sync jobs between a source subclient and a destination client by turning each pending job
 * request read from the database into a restore task and submitting it to the task manager.
 * startSyncJob checks that the destination is online and reads the requests inside its own short
 * transaction. For each request it calls submitSyncJob, which builds the task through
 * CreateSyncJobRequest and buildTaskRequest, encodes it as XML and reads back the new job id. The
 * id comes back through the jobId property, and startSyncJob then records it with
 * AppSyncProcessSyncJob, or clears the sync status when no job was created. syncInfo must be set
 * before startSyncJob runs, and failures are reported through errorCode and errorString rather
 * than thrown.
 */
using System;
using CV.WebServer.Handlers;
using System.Collections.Generic;
using CvEntitiesMsg;
using EntityType = CvEntitiesMsg.EntityType;
using TMMsgMsg;
using CV.WebServer.Services;
using CVWebLibStandard;
using System.Linq;
using databrowseMsg = CV.WebServer.Messages.Browse;

namespace EvTaskMgrManaged
{
    class SyncSubmitter : CVWebHandlerBase
    {
        /// <summary>
        /// One logger instance is shared by all instances and by the static buildTaskRequest
        /// overload.
        /// </summary>
        private static readonly EvDebugStandardWrapper debug = Singleton.Logger;
        /// <summary>
        /// Passed unchanged to the task manager as its sequence number; startSyncJob sets it before
        /// each submission.
        /// </summary>
        public string sequenceNumber { get; set; }
        /// <summary>
        /// Output of submitSyncJob: it is reset to 0 at the start of each submission and then set
        /// to the first returned job id, so 0 means no job was created.
        /// </summary>
        public long jobId { get; set; }
        /// <summary>
        /// Holds the job ids from the most recent successful submission; only the first is used.
        /// </summary>
        public List<string> jobIdList { get; set; }
        /// <summary>
        /// Becomes both the owner and the run-as user of the created task; startSyncJob overwrites
        /// it with each request's owner.
        /// </summary>
        public int UserId { get; set; }
        /// <summary>
        /// Set to the task manager's return code when a submission fails, or to a fixed code when
        /// startSyncJob catches an exception; nothing here resets it on success.
        /// </summary>
        public int errorCode { get; set; }
        public string errorString { get; set; }
        public string displayErrorString { get; set; }
        public int LocaleId { get; set; }
        /// <summary>
        /// Supplies the source subclient, destination client and destination physical client ids;
        /// it must be non-null before startSyncJob, which reads it in the log call before the try
        /// block.
        /// </summary>
        public SyncInfo syncInfo { get; set; }

        public void startSyncJob()
        {
            // These objects are created once and reused for every request in the loop, and each
            // iteration overwrites the fields it sets.
            GenericEntity restoreSource = new GenericEntity();
            GenericEntity destClient = new GenericEntity();
            List<string> sourceItems = new List<string>();
            List<string> restoreOptions = new List<string>();
            CVTimeRange timeRange = new CVTimeRange();
            // Guards the catch block: it is true only while the else branch below clears the
            // status, so if that clear throws, the catch does not attempt a second clear.
            bool isOffline = false;

            debug.LogFunction(0x2, "TaskSubmitter.startSyncJob", 0, "Starting the SyncJobs for sourceSubclient [{0}] and destClient [{1}].",
                syncInfo.sourceSubclientId, syncInfo.destClientId
                );

            try
            {
                Util util = new Util();
                // An offline destination throws into the catch below, which clears the sync status
                // and records the failure, so no requests are read.
                if (!util.isClientOnline((uint)syncInfo.destPhysicalClientId))
                {
                    throw new Exception("Client is offline.");
                }
                ICVTMDataContext dataContext = GetService<ICVTMDataContext>();
                ICVTaskMgrUtilDBContext utilDbContext = GetService<ICVTaskMgrUtilDBContext>();
                List<SyncJobReqInfo> jobReqInfoList = null;
                // The read runs in its own new transaction, independent of any ambient one, with a
                // 300 second limit; Complete commits it before any job is submitted, so the
                // submissions and status updates run outside it.
                var options = new System.Transactions.TransactionOptions { Timeout = TimeSpan.FromSeconds(300) };
                using (System.Transactions.TransactionScope tranScope = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.RequiresNew, options))
                {

                    debug.LogFunction(0x5, "TaskSubmitter.startSyncJob", 0, "Getting the sync jobs to start from AppSyncGetJobReqInfo for sourceSubclient [{0}] and destClient [{1}].",
                                       syncInfo.sourceSubclientId, syncInfo.destClientId
                                       );
                    jobReqInfoList = dataContext.AppSyncGetJobReqInfo(syncInfo.sourceSubclientId, syncInfo.destClientId);

                    tranScope.Complete();
                }

                // With no pending requests nothing is submitted and the error fields are left as
                // they were.
                if (jobReqInfoList.Count() > 0)
                {
                    foreach (SyncJobReqInfo jobReqInfo in jobReqInfoList)
                    {
                        debug.LogFunction(0x3, "TaskSubmitter.startSyncJob", 0, "Sync job request returned from SP.\n srcClientId [{0}] srcsubClientId [{1}] srcBkpSetId [{2}] srcInstanceId [{3}] srcApptype[{4}] destClient [{5}] destPath [{6}] srcItem [{7}] useMapFile [{8}] fromTome [{9}] toTime [{10}] owner [{11}] syncJobFlags [{12}].", 
                                                    jobReqInfo.srcClientId,jobReqInfo.srcSubClientId,jobReqInfo.srcBackupSetId,jobReqInfo.srcInstanceId,jobReqInfo.srcApplicationId,jobReqInfo.destClientId,jobReqInfo.destPath,
                                                    jobReqInfo.srcItems,jobReqInfo.useMapFile,jobReqInfo.fromTime,jobReqInfo.toTime,jobReqInfo.ownerId,jobReqInfo.syncJobFlags
                                                    );
                        debug.LogFunction(0x3, "TaskSubmitter.startSyncJob", 0, "Sync Source Config options [{0}] Destination Config Options [{1}] for Syncfolders [{2}].",
                                                    jobReqInfo.sourceConfigOptions, jobReqInfo.destConfigOptions, jobReqInfo.syncWebfolders
                                                    );
                        // Each request may have a different owner, so these are set per request
                        // before submitSyncJob copies them into the task manager call.
                        this.UserId = jobReqInfo.ownerId;
                        this.LocaleId = 0;
                        this.sequenceNumber = "10101010101";

                        restoreSource._type_ = EntityType.vmEntityId;
                        restoreSource.clientId=jobReqInfo.srcClientId;
                        restoreSource.applicationId=jobReqInfo.srcApplicationId;
                        restoreSource.instanceId=jobReqInfo.srcInstanceId;
                        restoreSource.backupsetId=jobReqInfo.srcBackupSetId;
                        restoreSource.subclientId=jobReqInfo.srcSubClientId;
                        destClient.clientId = jobReqInfo.destClientId;

                        // Only the value 1 turns on the map file; any other value means false.
                        bool useMapFile = (jobReqInfo.useMapFile == 1) ? true : false;
                        timeRange.toTime = jobReqInfo.toTime;
                        timeRange.fromTime = jobReqInfo.fromTime;
                        char[] separators = { ',' };
                        // The comma-separated item list becomes one source item per entry, e.g.
                        // "a,b" gives two items; an empty string still yields one empty item.
                        sourceItems = jobReqInfo.srcItems.Split(separators).ToList();
                        // destPath is passed as the sync options string, which
                        // CreateSyncJobRequest reads as either the in-place marker or option XML.
                        submitSyncJob(restoreSource, destClient, sourceItems, useMapFile, jobReqInfo.destPath, timeRange, jobReqInfo.syncJobFlags, jobReqInfo.sourceConfigOptions, jobReqInfo.destConfigOptions);

                        // submitSyncJob reports back only through jobId; 0 means the task manager
                        // call failed or returned no id.
                        if (jobId > 0)
                        {
                            debug.LogFunction(0x2, "TaskSubmitter.startSyncJob", 0, "Monitorying jobId [{0}] toTime [{1}]",
                                 jobId, jobReqInfo.toTime
                                 );
                            debug.LogFunction(0x5, "TaskSubmitter.startSyncJob", 0, "Calling AppSyncProcessSyncJob with sourceSubclient [{0}] and destClient [{1}] syncWebFolders [{2}] jobId [{3}] toTime [{4}]",
                                syncInfo.sourceSubclientId, syncInfo.destClientId, jobReqInfo.syncWebfolders, jobId, jobReqInfo.toTime
                                 );

                            // Records the new job id and the request's toTime for this source and
                            // destination pair and its sync web folders.
                            dataContext.AppSyncProcessSyncJob (syncInfo.sourceSubclientId, syncInfo.destClientId, jobReqInfo.syncWebfolders, jobId, jobReqInfo.toTime, -1);

                            debug.LogFunction(0x2, "TaskSubmitter.startSyncJob", 0, "Finished submitting restore jobId [{0}]", jobId);
                        }
                        else
                        {
                            isOffline = true;
                            debug.LogFunction(0x1, "TaskSubmitter.startSyncJob", 0, "Unable to start job for sourceSubclient [{0}] and destClient [{1}].", syncInfo.sourceSubclientId, syncInfo.destClientId);
                            // A failed start clears the pair's sync status, and the loop goes on
                            // to the next request.
                            utilDbContext.ClearSyncStatus(syncInfo.sourceSubclientId, syncInfo.destClientId);
                            isOffline = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The service is fetched again because the one obtained in the try block is out of
                // scope here.
                ICVTaskMgrUtilDBContext utilDbContext = GetService<ICVTaskMgrUtilDBContext>();
                // Clearing needs positive ids in syncInfo; otherwise only a log line is written.
                if (!isOffline && syncInfo.sourceSubclientId > 0 && syncInfo.destClientId > 0)
                {
                    utilDbContext.ClearSyncStatus(syncInfo.sourceSubclientId, syncInfo.destClientId);
                }
                else
                {
                    debug.LogFunction(0x1, "TaskSubmitter.startSyncJob", 0, "Could not update App_SyncCloudStats table. SyncInfo has invalid values");
                }
                // The exception is not rethrown: callers learn of the failure only through
                // errorCode and errorString, and requests after the failing one are not processed.
                errorCode = 587203993;
                errorString = string.Format("Failed to submit sync job for sourceSubclient [{0}] and destClient [{1}].", syncInfo.sourceSubclientId, syncInfo.destClientId);
                Util.LogException("TaskSubmitter.startSyncJob", 0, errorString, ex);
            }
        }

        public void submitSyncJob(GenericEntity srcEntity, GenericEntity destClient, List<string> sourceItems, bool useMapFile,
                                   string syncOptions, CVTimeRange timeRange, int syncJobFlags, string sourceConfigOptions, string destConfigOptions)
        {
            int err = 0;
            // Cleared first so that a failed call leaves 0 for the caller to detect.
            jobId = 0;

            TaskMgr taskmgr = new TaskMgr();
            // The task manager call is set up as a create-task request that runs as UserId with
            // the current locale and sequence number.
            taskmgr.CommcellId = SchedulerConstants.DefaultCommcellId;
            taskmgr.LocaleId = this.LocaleId;
            taskmgr.SequenceNumber = sequenceNumber;
            taskmgr.UserId = UserId;
            taskmgr.FromUpgrade = false;
            taskmgr.EndUser = false;
            taskmgr.ignoreChecks = false;
            taskmgr.ConnectionString = "";
            taskmgr.MessageType = (int)TMMsgMsg.TagType.TAG_TMMSG_CREATETASKREQ;

            debug.LogFunction(0x3, "TaskSubmitter.submitSyncJob", 0, "Creating sync job request");
            TMMsgMsg.CreateTaskReq createTaskReq = CreateSyncJobRequest(srcEntity, destClient, sourceItems,useMapFile, syncOptions, timeRange, syncJobFlags, sourceConfigOptions, destConfigOptions);

            taskmgr.InputXML = XmlManagedMsg.XMLEncoder.encode(createTaskReq);
            // A return of 0 means success, and the response XML is then read from OutputXML.
            err = taskmgr.ControlTaskMgr();

            if (err == 0)
            {
                TMMsgMsg.CreateTaskResp createTaskResp = new TMMsgMsg.CreateTaskResp();

                debug.LogFunction(0x3, "TaskSubmitter.submitSyncJob", 0, "XML response = {0}", taskmgr.OutputXML);
                XmlManagedMsg.XMLDecoder.ReadXml(taskmgr.OutputXML, createTaskResp);
                this.jobIdList = createTaskResp.jobIds;

                // Only the first id is kept, e.g. ids "123" and "124" give jobId 123; an empty
                // list gives 0.
                jobId = (this.jobIdList.Count() > 0) ? Convert.ToInt64(jobIdList[0]) : 0;
            }
            else
            {
                debug.LogFunction(0x1, "TaskSubmitter.submitSyncJob", 0, "XML response = {0}", taskmgr.OutputXML);
                // jobId stays 0 here, so startSyncJob treats this as a failed start.
                errorCode = err;
            }
        }

        /// <summary>
        /// Assembles the restore options that make up a sync job; the resulting task always uses
        /// operation and subtask type RESTORE.
        /// </summary>
        private TMMsgMsg.CreateTaskReq CreateSyncJobRequest(GenericEntity srcEntity, GenericEntity destClient, List<String> sourceItems, bool useMapFile,
                                                     string syncOptions, CVTimeRange timeRange, int syncJobFlags, string sourceConfigOptionsXML, string destConfigOptionsXML)
        {
            TMMsgMsg.JobOption jobOption = new TMMsgMsg.JobOption();
            TMMsgMsg.CommonOption commonOpts = new TMMsgMsg.CommonOption();
            TMMsgMsg.JobRetryOptions jobRetryOpts = new TMMsgMsg.JobRetryOptions();
            TMMsgMsg.RestoreOption restoreOptions = new TMMsgMsg.RestoreOption();
            TMMsgMsg.RestoreCommonOptions restoreCommonOpts = new TMMsgMsg.RestoreCommonOptions();
            TMMsgMsg.RestoreDestination destination = new TMMsgMsg.RestoreDestination();
            TMMsgMsg.BrowseOption browseOption = new TMMsgMsg.BrowseOption();
            destination.destClient = new ClientEntity();
            destination.destClient.clientId = destClient.clientId;
            // The browse covers the request's time range and includes metadata and deleted items.
            browseOption.commCellId = SchedulerConstants.DefaultCommcellId;
            browseOption.timeRange = timeRange;
            browseOption.includeMetaData = true;
            browseOption.showDeletedItems = true;

            TMMsgMsg.FileRstOption fileOption = new TMMsgMsg.FileRstOption();
            fileOption.sourceItem = sourceItems;

            // Every sync job asks for 5 retries.
            jobRetryOpts.numberOfRetries = 5;
            commonOpts.jobRetryOpts = jobRetryOpts;


            // Destination config XML is optional; browse filters are built only when it decodes to
            // at least one filter criterion.
            if (destConfigOptionsXML != null && destConfigOptionsXML.Length > 0)
            {
                AppMsg.SyncConfigOptions destConfigOptions = new AppMsg.SyncConfigOptions();
                XmlManagedMsg.XMLDecoder.ReadXml(destConfigOptionsXML, destConfigOptions);

                if (destConfigOptions.destinationOptions != null && destConfigOptions.destinationOptions.filterCriteria != null)
                {
                    List<AppMsg.SyncFilterCriteria> filterCriterias = destConfigOptions.destinationOptions.filterCriteria;
                    if (filterCriterias.Count() > 0) 
                    {
                        databrowseMsg.Query browseFilter = new databrowseMsg.Query();
                        browseFilter.whereClause = new List<databrowseMsg.Criteria>();
                        // Criteria are joined with AND at both the query and the criterion level,
                        // so an item must satisfy every filter.
                        browseFilter.type = databrowseMsg.QueryType.CVQ_AND;
                        //iterate through filter criteria and update xml
                        foreach (var filterCriteria in filterCriterias)
                        {
                            databrowseMsg.Criteria browseFilterCriteria = new databrowseMsg.Criteria();
                            databrowseMsg.FilteredBrowseCriteriaValue filteredBrowseCriteriaValue = new databrowseMsg.FilteredBrowseCriteriaValue();
                            filteredBrowseCriteriaValue.values = new List<string>();

                            browseFilterCriteria.connector = databrowseMsg.LogicalOperator.AND;

                            switch (filterCriteria.type)
                            {
                                // File type filters match the given extension value.
                                case AppMsg.SyncFiltertype.FileType: //file type
                                    filteredBrowseCriteriaValue.field = databrowseMsg.FilteredBrowseField.FileExtension;
                                    filteredBrowseCriteriaValue.dataOperator = databrowseMsg.DataOperator.MATCHES;
                                    filteredBrowseCriteriaValue.values.Add(filterCriteria.value);
                                    break;
                                case AppMsg.SyncFiltertype.FileSize: //file Size
                                    filteredBrowseCriteriaValue.field = databrowseMsg.FilteredBrowseField.FileSize;
                                    // Operator and unit are cast by number, so the sync enum
                                    // values must line up with the browse enum values.
                                    filteredBrowseCriteriaValue.dataOperator = (databrowseMsg.DataOperator)filterCriteria.dataOperator;
                                    filteredBrowseCriteriaValue.dataUnits = (databrowseMsg.SizeUnit)filterCriteria.unit;
                                    filteredBrowseCriteriaValue.values.Add(filterCriteria.value);
                                    break;
                                case AppMsg.SyncFiltertype.FilesInLast: //File in Last                                
                                    filteredBrowseCriteriaValue.field = databrowseMsg.FilteredBrowseField.DateModified;

                                    //Calculate the value based on last value for "n" days
                                    Double toValue, endValue;
                                    int days = 0;
                                    // An unparsable value leaves days at 0, which collapses the
                                    // range to the current moment.
                                    int.TryParse(filterCriteria.value, out days);
                                    toValue = Util.GetUnixTime(DateTime.Now);
                                    // The range ends now and starts the given number of days
                                    // earlier in seconds, e.g. 7 days gives a start 604800 seconds
                                    // before now.
                                    endValue = toValue - (days * 24 * 60 * 60);

                                    // The start value goes first, then the end value.
                                    filteredBrowseCriteriaValue.values.Add((endValue).ToString());
                                    filteredBrowseCriteriaValue.values.Add(toValue.ToString());
                                    break;
                                // Any other type still adds a criterion, with no field set and no
                                // values.
                                default: break;
                            }
                            browseFilterCriteria.criteria = filteredBrowseCriteriaValue;
                            browseFilter.whereClause.Add(browseFilterCriteria);
                        }
                        //Convert Query schema to xml
                        string xmlBrowseFilter = XmlManagedMsg.XMLEncoder.encode(browseFilter);
                        fileOption.browseFilters = new List<String>();
                        fileOption.browseFilters.Add(xmlBrowseFilter);
                        debug.LogFunction(0x5, "TaskSubmitter.CreateSyncJobRequest", 0, "Browse Filter XML is [{0}].", xmlBrowseFilter);
                    }
                }
            }
            TMMsgMsg.SyncOption syncOpts = new TMMsgMsg.SyncOption();
            // The literal marker selects an in-place restore; any other string is decoded as
            // SyncOption XML.
            if (syncOptions == "@@SYNC_IN_PLACE@@")
            {
                destination.inPlace = true;
            }
            else
            {
                XmlManagedMsg.XMLDecoder.ReadXml(syncOptions, syncOpts);
                // With a map file, map file options are added only when the checked file exists,
                // and no destination path is set.
                if (useMapFile)
                {
                    if (System.IO.File.Exists("C:\\Sync.Demo"))
                    {
                        TMMsgMsg.RestoreMapFiles mapFile = new TMMsgMsg.RestoreMapFiles();
                        mapFile.useMapFile = true;
                        mapFile.mapFilePath = "C:\\Mapfile.txt";
                        fileOption.mapFiles = mapFile;
                    }
                }
                else
                {   // This is the non incremental flow as there is a destination path 
                    // Without a map file the same options string is also used as the destination
                    // path.
                    destination.destPath = new List<string>();
                    destination.destPath.Add(syncOptions);
                }
            }
            // Set after decoding, so the flag is on whatever the options XML held.
            syncOpts.isSyncRestore = true;

            CvEntitiesMsg.BackupSetEntity backupSet = new CvEntitiesMsg.BackupSetEntity();
            // The browse runs against the source entity's backup set on its client.
            backupSet.backupsetId = srcEntity.backupsetId;
            backupSet.clientId = srcEntity.clientId;
            browseOption.backupset = backupSet;

            // Existing files are overwritten and errors are skipped; ACLs are not restored.
            restoreCommonOpts.overwriteFiles = true;
            restoreCommonOpts.skipErrorsAndContinue = true;

            // Any bit of SYNC_RESTORE_FLAGS set in the job flags asks for the data instead of
            // stubs.
            if ((syncJobFlags & (int)TMMsgMsg.SyncJobFlags.SYNC_RESTORE_FLAGS) != 0)
            {
                restoreCommonOpts.restoreDataInsteadOfStub = true;
            }
            restoreOptions.commonOptions = restoreCommonOpts;
            restoreOptions.destination = destination;
            restoreOptions.browseOption = browseOption;
            restoreOptions.fileOption = fileOption;
            restoreOptions.syncOption = syncOpts;
            restoreOptions.restoreACLsType = TMMsgMsg.RestoreACLsType.DONT_RESTORE_ACLs;
            jobOption.restoreOptions = restoreOptions;
            jobOption.commonOpts = commonOpts;

            debug.LogFunction(0x3, "TaskSubmitter.CreateSyncJobRequest", 0, "Creating task request");
            return (buildTaskRequest(srcEntity, TMMsgMsg.TaskOperationType.RESTORE, TMMsgMsg.SubTaskType.RESTORE, jobOption));
        }

        /// <summary>
        /// Uses this instance's UserId, so it must be set before the request is built.
        /// </summary>
        private TMMsgMsg.CreateTaskReq buildTaskRequest(GenericEntity entity, TMMsgMsg.TaskOperationType operationType, TMMsgMsg.SubTaskType subTaskType, TMMsgMsg.JobOption options)
        {
            return buildTaskRequest(entity, operationType, subTaskType, options, this.UserId);
        }

        /// <summary>
        /// Wraps the options in a one-time console task with one association and one subtask; the
        /// same user id, cast to uint, becomes both owner and run-as user.
        /// </summary>
        internal static TMMsgMsg.CreateTaskReq buildTaskRequest(GenericEntity entity, TMMsgMsg.TaskOperationType operationType, TMMsgMsg.SubTaskType subTaskType, TMMsgMsg.JobOption options, int UserId)
        {
            TMMsgMsg.CreateTaskReq createTaskReq = new TMMsgMsg.CreateTaskReq();

            debug.LogFunction(0x5, "TaskSubmitter.buildTaskRequest", 0, "Build task request");
            TMMsgMsg.TaskInfo taskInfo = new TMMsgMsg.TaskInfo();
            taskInfo.associations = new List<GenericEntity>();
            taskInfo.associations.Add(entity);

            TMMsgMsg.Task task = new TMMsgMsg.Task();
            task.taskFlags = new TMMsgMsg.TaskFlags();
            task.runUserId = task.ownerId = (uint)UserId;
            task.taskType = TMMsgMsg.TaskType.ONETIME;
            task.initiatedFrom = TMMsgMsg.InitFromType.IFT_CONSOLE;

            taskInfo.task = task;

            TMMsgMsg.SubTask subTask = new TMMsgMsg.SubTask();
            subTask.operationType = operationType;
            subTask.subTaskType = subTaskType;

            TMMsgMsg.SubTaskInfo subTaskInfo = new TMMsgMsg.SubTaskInfo();
            subTaskInfo.options = options;
            subTaskInfo.subTask = subTask;

            taskInfo.subTasks = new List<TMMsgMsg.SubTaskInfo>();
            taskInfo.subTasks.Add(subTaskInfo);
            createTaskReq.taskInfo = taskInfo;

            return createTaskReq;
        }
    }
}
