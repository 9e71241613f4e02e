/*
 * Builds the child records of a task being created (entity associations, workflow associations,
 * filters, subtasks with schedule patterns) and gathers the clients and client groups that must be
 * queued for initialization. Work-queue entries go into a `workQueueEntities` list. The OSC
 * helpers and `UpdateWorkQueueForTask` use the class-level list, while `InsertEntity` takes it by
 * reference. `InsertSubTask` relies on `taskData.TmAssocEntities` already holding the
 * associations, because it passes `taskData` to the OSC queueing helper. `GetOptions` copies a few
 * option values into instance fields, and `InsertSubTask` calls it only while its counter is still
 * zero. `CheckForLiveSyncSchedule` sends one encoded request to two data-context lookups to find
 * an existing replication subtask between a source and a destination.
 */
using CV.WebServer.Handlers;
using System.Linq;
using System.Xml.Linq;
using CV.WebServer.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AppMsg;
using TMMsgMsg;
using System.Transactions;
using CvEntitiesMsg;
using AppMgrCppSharp;
using XmlManagedMsg;
using CVWebLibStandard;
using System.Xml.XPath;

namespace EvTaskMgrManaged
{
    public partial class TaskMgr : CVWebHandlerBase
    {
        /// <summary>
        /// Returns true and fills errorString as soon as either lookup reports a site whose subTask
        /// has a positive subtaskId; otherwise returns false and leaves errorString unchanged. The
        /// first lookup runs with the request as built. The second uses the same inputs string,
        /// re-encoded only for application IDs 37 and 62.
        /// </summary>
        private bool CheckForLiveSyncSchedule(JobOption options, GenericEntity association,
            ref string errorString)
        {
            // Only a positive applicationId is screened, so an association with applicationId 0
            // skips the switch and still goes through both lookups.
            if (association.applicationId > 0)
            {
                CvAppType appType = (CvAppType)association.applicationId;
                // The listed types fall through to the lookups. Any other positive type returns
                // false without calling the data context.
                switch (appType)
                {
                    case (CvAppType)2:
                    case (CvAppType)3:
                    case (CvAppType)5:
                    case (CvAppType)22:
                    case (CvAppType)23:
                    case (CvAppType)37:
                    case (CvAppType)62:
                    case (CvAppType)80:
                    case (CvAppType)103:
                    case (CvAppType)125:
                    case (CvAppType)128:
                        break;
                    default:
                        _debug.LogFunction(2, "TaskMgr.CheckForLiveSyncSchedule", 0, "Skipping check for apptype [{0}].", association.applicationId);
                        return false;
                }
            }

            var req = new LiveSyncReplicationReq();
            var resp = new LiveSyncReplicationResp();
            // siteInfo is the same object assigned to req.siteInfo, so later changes made through
            // siteInfo (such as backupsetName) reach req when it is encoded again.
            var siteInfo = req.siteInfo = new LiveSyncReplicationInfo();

            siteInfo.source = new SubClientEntity();
            siteInfo.destination = new SubClientEntity();

            // The source side is copied ID by ID from the association; names are left empty.
            siteInfo.source.clientId = association.clientId;
            siteInfo.source.applicationId = association.applicationId;
            siteInfo.source.instanceId = association.instanceId;
            siteInfo.source.backupsetId = association.backupsetId;
            siteInfo.source.subclientId = association.subclientId;

            // destinationInstance wins over destClient. When neither is present, destination stays
            // a new SubClientEntity with default IDs and is still sent.
            if (options.restoreOptions != null && options.restoreOptions.destination != null)
            {
                if (options.restoreOptions.destination.destinationInstance != null)
                {
                    InstanceEntity instanceEntity = options.restoreOptions.destination.destinationInstance;
                    siteInfo.destination.instanceId = instanceEntity.instanceId;
                    siteInfo.destination.applicationId = instanceEntity.applicationId;
                    siteInfo.destination.clientId = instanceEntity.clientId;
                }
                else if (options.restoreOptions.destination.destClient != null)
                {
                    ClientEntity clientEntity = options.restoreOptions.destination.destClient;
                    siteInfo.destination.clientId = clientEntity.clientId;
                }
            }

            req.propertyLevel = (ListPropertyLevels)30;

            // The request is serialized once here; the same string also feeds the
            // reverse-replication call unless the 37/62 branch below re-encodes it.
            XElement inputs = XElement.Parse(XMLEncoder.encode(req));

            _debug.LogFunction(2, "TaskMgr.CheckForLiveSyncSchedule", 0, "Calling AppLiveSyncReplicationsGetInfo with inputs: {0}", inputs.ToString());

            var output = GetService<ICVTMDataContext>().AppLiveSyncReplicationsGetInfo(inputs.ToString());

            if (output != null)
            {
                _debug.LogFunction(2, "TaskMgr.CheckForLiveSyncSchedule", 0, "Got response: {0}", output.ToString());

                // ReadXml fills the existing resp object from the returned XML.
                XMLDecoder.ReadXml(output.ToString(), resp);

                if (resp != null && resp.siteInfo != null && resp.siteInfo.Count() > 0)
                {
                    var error = new Error();
                    // Only the first site with a positive subtaskId is reported; sites without a
                    // subTask or with subtaskId 0 are passed over.
                    foreach (var item in resp.siteInfo)
                    {
                        if (item.subTask != null && item.subTask.subtaskId > 0)
                        {
                            // The error container receives source instance, source client,
                            // destination instance and destination client names, in that order,
                            // for the sides that are present; DisplayErrorString is built from
                            // that code and those values.
                            error.ErrorCode = 587205535;

                            if (item.source != null)
                            {
                                error.Container.Add(item.source.instanceName);
                                error.Container.Add(item.source.clientName);
                            }

                            if (item.destination != null)
                            {
                                error.Container.Add(item.destination.instanceName);
                                error.Container.Add(item.destination.clientName);
                            }

                            errorString = error.DisplayErrorString;
                            _debug.LogFunction(2, "TaskMgr.CheckForLiveSyncSchedule", 0, "Found subTask ID [{0}].", item.subTask.subtaskId);
                            return true;
                        }
                    }
                }
            }

            // check first if destination is SQL and if destination instance and backupset are set to * and then check for reverse replication
            // Backupset name is not reflecting for SQL and DB2 for the time being, hence using restoreOptions object from the request
            if (siteInfo.destination != null)
            {
                // For application IDs 37 and 62 the backupset name comes from db2Option.targetDb,
                // and becomes null if any link on that chain is null. The request is then
                // re-encoded so the second call carries it.
                if (association.applicationId == 37 || association.applicationId == 62)
                {
                    siteInfo.destination.backupsetName = options?.restoreOptions?.db2Option?.targetDb;
                    inputs = XElement.Parse(XMLEncoder.encode(req));
                }
            }

            // This call runs whenever the first lookup found no positive subtaskId, including when
            // the first output was null.
            output = GetService<ICVTMDataContext>().AppLiveSyncCheckReverseReplication(inputs.ToString());

            if (output != null)
            {
                _debug.LogFunction(2, "TaskMgr.CheckForLiveSyncSchedule", 0, "Got response for call from checking for reverse replication: {0}", output.ToString());

                // A new response object is used so that sites decoded from the first reply are not
                // read again here.
                resp = new();
                XMLDecoder.ReadXml(output.ToString(), resp);

                if (resp != null && resp.siteInfo != null && resp.siteInfo.Count() > 0)
                {
                    var error = new Error();
                    foreach (var item in resp.siteInfo)
                    {
                        if (item.subTask != null && item.subTask.subtaskId > 0)
                        {
                            error.ErrorCode = 587205535;

                            if (item.source != null)
                            {
                                error.Container.Add(item.source.instanceName);
                                error.Container.Add(item.source.clientName);
                            }

                            if (item.destination != null)
                            {
                                error.Container.Add(item.destination.instanceName);
                                error.Container.Add(item.destination.clientName);
                            }

                            errorString = error.DisplayErrorString;
                            _debug.LogFunction(2, "TaskMgr.CheckForLiveSyncSchedule", 0, "Found subTask ID [{0}].", item.subTask.subtaskId);
                            return true;
                        }
                    }
                }
            }

            // Reached when neither reply had a site with a positive subtaskId, or both outputs
            // were null.
            return false;
        }


        /// <summary>
        /// Used to update the work queue Table.
        /// </summary>
        /// <param name="task"></param>
        /// <param name="isEnable"></param>
        /// <param name="isDelete"></param>
        private void UpdateWorkQueueForTask(TmTask task, bool isEnable, bool isDelete, CommServDBORMContext db)
        {
            // The Util instance serves the plan expansion, the sweep-schedule test and the
            // log-sweep expansion below.
            Util util = new();
            // Nothing is queued unless hasOSCPatterns reports true for the task; entries go into
            // the class-level workQueueEntities list.
            if (hasOSCPatterns(task))
            {
                // With stored associations the work queue is fed from them; with none, it is fed
                // from the clientAndClientGroups lists in the subtasks' option XML.
                if (task.TmAssocEntities.Count > 0)
                {
                    foreach (var item in task.TmAssocEntities)
                    {

                        // A client-group association yields an entity with only clientGroupId set;
                        // a client association also gets a ClientEntity carrying the same
                        // clientId.
                        if (item.ClientGroupId > 0 || item.ClientId > 0)
                        {
                            GenericEntity entity = new();
                            entity.clientGroupId = item.ClientGroupId;

                            if (item.ClientId > 0)
                            {
                                entity.client = new ClientEntity();
                                entity.client.clientId = item.ClientId;
                                entity.clientId = item.ClientId;
                            }

                            workQueueEntities.Add(entity);
                        }
                        else if (item.AssocType == 158 && item.entityId > 0)
                        {
                            util.AddPlanAssociatedEntities(item.entityId, ref workQueueEntities, db);
                        }
                    }
                }
                else
                {
                    //If the task is system created from config TM.. then we need to check the destination
                    //client id/group id and then add it to the token.
                    //This is done to force the first job run, when the Agent comes server(installation, upgrade,
                    //system OS update or any other job type).. it should run the scan media or op windows
                    //configuration.
                    InsertUpdateEntityToWorkQueue(task, ref workQueueEntities);
                }


                //If the log sweep task or media agent configuration backup is enabled then
                //insert associated entities to the log sweeping and media agent backup list.
                if (util.HasSweepSchedule(task))
                {
                    List<GenericEntity> entities = new List<GenericEntity>();

                    foreach (var item in task.TmAssocEntities)
                    {
                        GenericEntity entity = new GenericEntity();
                        copyAssociationToEntity(item, ref entity);
                        entities.Add(entity);

                    }

                    if (entities.Count > 0)
                    {
                        // Logged at level 5 just before the collected entities are handed to
                        // AddLogSweepEntitiesToWorkQueue.
                        _debug.LogFunction(5, "TaskMgr.UpdateWorkQueueForTask", 0, "Inserting media agents into work token");
                        util.AddLogSweepEntitiesToWorkQueue(entities, ref workQueueEntities, db);
                    }
                }
            }
        }

        /// <summary>
        /// Appends each clientAndClientGroups entry found in the option XML of every subtask, as
        /// given; duplicates across subtasks are not removed.
        /// </summary>
        private void InsertUpdateEntityToWorkQueue(TmTask taskObj, ref List<GenericEntity> workQueueEntities)
        {
            foreach (var subtask in taskObj.TmSubTask)
            {
                // XmlValue is parsed before decoding; a value that is not well-formed XML makes
                // XElement.Parse throw, and the exception leaves this method.
                XElement optionXml = XElement.Parse(subtask.TmSubTaskXmloptions.XmlValue);
                JobOption optionsObject = new JobOption();
                XMLDecoder.ReadXml(optionXml.ToString(), optionsObject);
                if (optionsObject.adminOpts != null
                    && optionsObject.adminOpts.updateOption != null
                    && optionsObject.adminOpts.updateOption.clientAndClientGroups != null)
                {
                    foreach (var association in optionsObject.adminOpts.updateOption.clientAndClientGroups)
                    {
                        workQueueEntities.Add(association);
                    }
                }
            }

        }
        /// <summary>
        /// Adds one TmAssocEntity per request association to taskData and appends client and
        /// client-group associations to workQueueEntities. Returns false with _error.ErrorCode set
        /// when an association fails validation or a system task request is rejected; otherwise
        /// returns true.
        /// </summary>
        private bool InsertEntity(CreateTaskReq taskReq, TmTask taskData, bool ignoreChecks, ref List<GenericEntity> workQueueEntities)
        {
            int error = 0;
            bool bSystemTask = false;
            bool bEntitySpecified = false;
            bool isOSUpdate = false;

            // A null association list succeeds at once, before any system-task handling. An empty
            // list continues and can still qualify as a system task below.
            if (taskReq.taskInfo.associations == null)
            {
                _debug.LogFunction(2, "TaskMgr.InsertEntity", 0, "Task does not have any association.");

                // if no assocaition return success
                return true;
            }

            // Only subTasks[0] decides isOSUpdate; the types of later subtasks are not checked.
            if (taskReq.taskInfo.subTasks != null && taskReq.taskInfo.subTasks.Count() > 0)
            {
                isOSUpdate = taskReq.taskInfo.subTasks[0].subTask.subTaskType == (SubTaskType)2;
            }

            foreach (var item in taskReq.taskInfo.associations)
            {
                // Validation stops at the first invalid association. Associations already added to
                // taskData.TmAssocEntities stay there when false is returned.
                if ((error = Util.isValidEntity(item)) != 0)
                {
                    _error.ErrorCode = error;
                    return false;
                }

                // Null flags give Flags 0 and Exclude 0. When flags are present, Exclude is stored
                // separately as byte 1 or 0 from flags.exclude.
                TmAssocEntity taskAsscData = new TmAssocEntity()
                {
                    ApptypeId = item.applicationId,
                    AssocType = (int)item._type_,
                    BackupsetId = item.backupsetId,
                    ClientGroupId = item.clientGroupId,
                    ClientId = item.clientId,
                    CopyId = item.copyId,
                    Created = taskData.Created,
                    Flags = item.flags == null ? 0 : item.flags.getEntityFlagsasInt(),
                    InstanceId = item.instanceId,
                    PolicyId = item.storagePolicyId,
                    SrmReportSet = item.srmReportSet,
                    SrmReportType = item.srmTemplateId,
                    SubclientId = item.subclientId,
                    Exclude = (byte)((item.flags != null && item.flags.exclude) ? 1 : 0),
                    TrackingPolicyId = item.trackingPolicyId,
                    MediaAgentId = item.mediaAgentId,
                    AgentlessPolicyId = item.agentlessPolicyId,
                    WorkflowId = (int)item.workflowId,
                    SidbStoreId = item.sidbStoreId,
                    LibraryId = item.libraryId,
                    LogMonitoringPolicyId = (int)item.policyId
                };

                // AssocType decides entityId: 132 takes seaDataSourceId, 158 takes entityId, which
                // UpdateWorkQueueForTask later expands, and every other type stores 0.
                switch (taskAsscData.AssocType)
                {
                    case 132:
                        taskAsscData.entityId = item.seaDataSourceId;
                        break;
                    case 158:
                        taskAsscData.entityId = item.entityId;
                        break;
                    default:
                        taskAsscData.entityId = 0;
                        break;
                }

                taskData.TmAssocEntities.Add(taskAsscData);

                //If task is created for client/client group or any entity (instance/backupset/subclient)
                //or combination of this.
                //If  client  or client group is specified in the attached association,
                //then add it to the initialze client/group work queue, so that Client Cache Daemon can perform
                //the initialization work.
                if (item.clientId > 0
                    || item.clientGroupId > 0
                    || item.instanceId > 0
                    || item.backupsetId > 0
                    || item.subclientId > 0)
                {
                    // Any of the five positive IDs marks an entity as specified, but only client
                    // or client-group IDs are queued. For example, an association with just
                    // instanceId 7 sets the flag and adds nothing to the queue.
                    bEntitySpecified = true;

                    if (item.clientId > 0 || item.clientGroupId > 0)
                    {
                        workQueueEntities.Add(item);
                    }
                }
            }

            // For system task, if no entities are associated, then associate all clients with an OSU subtasks

            if (taskReq.taskInfo.task.policyType == (PolicyType)0 && isOSUpdate && !bEntitySpecified)
            {
                bSystemTask = true;
            }

            if (bSystemTask)
            {
                // Ignore the request to start job for system task
                // or only intializaiton control panel is supposed to be the one calling this
                // system task method. Hence return immediately
                if (taskReq.taskInfo.task.initiatedFrom == (InitFromType)4 || taskReq.taskInfo.task.taskType != (TaskType)4)
                {
                    _debug.LogFunction(1, "TaskMgr.InsertEntity", 0, "Error: Ignore system request to start jobs for all clients");
                    _error.ErrorCode = 587204226;
                    return false;
                }
            }

            // An accepted system task queues every client row whose Status is 0, each as an entity
            // with client ID and name.
            if (bSystemTask)
            {
                // Get the client list and attach it to the workqueue list
                using (CommServDBORMContext db = GetService<CommServDBORMContext>())
                {
                    // ToList loads the rows before the using block disposes the context.
                    var clientCollection = db.AppClient.Where(c => c.Status == 0).ToList();

                    foreach (var item in clientCollection)
                    {
                        GenericEntity entity = new();
                        entity.client = new();
                        entity.client.clientId = item.Id;
                        entity.client.clientName = item.Name;
                        entity.clientId = item.Id;
                        workQueueEntities.Add(entity);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Copies each workflow association in the request onto taskData.TmAssocWorkFlowEntity.
        /// Every path in this method returns true, including a null workflows list.
        /// </summary>
        private bool InsertWorkflowEntity(CreateTaskReq taskReq, TmTask taskData)
        {
            if (taskReq.taskInfo.workflows == null)
            {
                _debug.LogFunction(2, "TaskMgr.InsertWorkflowEntity", 0, "Task does not have any workflow association.");

                // if no assocaition return success
                return true;
            }

            foreach (var item in taskReq.taskInfo.workflows)
            {
                // An item without a workflow is skipped; the items after it are still stored.
                if (item.workflow == null)
                {
                    _debug.LogFunction(2, "TaskMgr.InsertWorkflowEntity", 0, "Association list is missing the workflow.");
                    continue;
                }
                var entity = item.workflow;
                // Flags and Exclude follow the same rule as in InsertEntity. ClientId becomes 0
                // when the item has no clientEntity, and Modified starts at 0.
                TmAssocWorkFlowEntity taskAsscData = new()
                {
                    AssocType = (int)entity._type_,
                    Created = taskData.Created,
                    Modified = 0,
                    Flags = entity.flags == null ? 0 : entity.flags.getEntityFlagsasInt(),
                    Exclude = (byte)((entity.flags != null && entity.flags.exclude) ? 1 : 0),
                    WorkflowId = (int)entity.workflowId,
                    ClientId = item.clientEntity == null ? 0 : item.clientEntity.clientId,
                    EntityTitle = item.workflowTitle,
                    WorkflowOption = item.workflowJobOptions,
                };

                taskData.TmAssocWorkFlowEntity.Add(taskAsscData);
            }

            return true;
        }

        /// <summary>
        /// Turns the request's appGroups list and appTypes list into TmAssocFilter rows, groups
        /// first. Either list may be missing and is then only logged. Returns false with _error set
        /// at the first rejected ID; filters added before that point remain on taskData.
        /// </summary>
        private bool InsertAssocFilter(CreateTaskReq taskReq, TmTask taskData)
        {
            if (taskReq.taskInfo.appGroup == null || taskReq.taskInfo.appGroup.appGroups == null)
            {
                _debug.LogFunction(4, "TaskMgr.InsertAssocFilter", 0, "Task does not have any appgroup filter.");
            }
            else
            {
                foreach (var membership in taskReq.taskInfo.appGroup.appGroups)
                {
                    // Only negative IDs are rejected, so an appGroupId of 0 is stored as a filter.
                    if (membership.appGroupId < 0)
                    {
                        _error.ErrorCode = 587204223;
                        _error.ErrorString = $"Invalid application group [{membership.appGroupId}] [{membership.appGroupName}].";
                        _error.LogError("TaskMgr.InsertAssocFilter", _error.ErrorString);
                        return false;
                    }

                    TmAssocFilter filter = new();
                    filter.FilterType = (int)AssocFilterTypeConst.appGroup;
                    filter.FilterValue = membership.appGroupId;
                    taskData.TmAssocFilter.Add(filter);
                }
            }

            if (taskReq.taskInfo.appGroup == null || taskReq.taskInfo.appGroup.appTypes == null)
            {
                _debug.LogFunction(4, "TaskMgr.InsertAssocFilter", 0, "Task does not have any appId filter.");
            }
            else
            {
                foreach (var membership in taskReq.taskInfo.appGroup.appTypes)
                {
                    // Outside an upgrade, the five listed Windows file-system app type constants
                    // are refused before the negative check. During an upgrade they are accepted
                    // like any other non-negative ID.
                    if (!FromUpgrade)
                    {
                        if (APPTYPECONSTANTS.UNUSED_CV_APPTYPE_11 == membership.appTypeId ||
                            APPTYPECONSTANTS.CV_APPTYPE_WINDOWS_FILESYSTEM == membership.appTypeId ||
                            APPTYPECONSTANTS.LEGACY_CV_APPTYPE_XP64_BIT == membership.appTypeId ||
                            APPTYPECONSTANTS.LEGACY_CV_APPTYPE_WIN2003_32BIT == membership.appTypeId ||
                            APPTYPECONSTANTS.LEGACY_CV_APPTYPE_WIN2003_64BIT == membership.appTypeId)
                        {
                            _error.ErrorCode = 587204534;
                            _error.ErrorString = $"Association for specific Windows File System agent is not allowed.";
                            _error.LogError("TaskMgr.InsertAssocFilter", _error.ErrorString);
                            return false;
                        }
                    }
                    // As with groups, 0 passes and only a negative appTypeId stops the loop.
                    if (membership.appTypeId < 0)
                    {
                        _error.ErrorCode = 587204223;
                        _error.ErrorString = $"Invalid application type [{membership.appTypeId}] [{membership.appTypeName}].";
                        _error.LogError("TaskMgr.InsertAssocFilter", _error.ErrorString);
                        return false;
                    }

                    TmAssocFilter filter = new();
                    filter.FilterType = (int)AssocFilterTypeConst.appType;
                    filter.FilterValue = membership.appTypeId;
                    taskData.TmAssocFilter.Add(filter);
                }
            }


            return true;
        }

        /// <summary>
        /// Queues work for a subtask only when its pattern frequency is OSC. Update-install
        /// subtasks queue the clientAndClientGroups from their options. Other subtasks queue from
        /// taskData.TmAssocEntities, so associations must already be on taskData for them to be
        /// queued.
        /// </summary>
        private void AddToWorkQueueListForOsc(SubTaskInfo subtaskInfo,
            TmTask taskData,
            JobOption options,
            CommServDBORMContext db)
        {
            Util util = new ();
            // Both sides are compared as int because freq_type and PatternFreqType are different
            // enum types.
            if (subtaskInfo.pattern != null && (int)subtaskInfo.pattern.freq_type == (int)PatternFreqType.OSC)
            {
                if ((int)subtaskInfo.subTask.operationType == (int)TaskOperationTypeConst.INSTALL_UPDATES)
                {
                    // For OSU subtasks create separate work items for each client,
                    // Skip client group, plan and client association
                    if (options.adminOpts != null
                        && options.adminOpts.updateOption != null
                        && options.adminOpts.updateOption.clientAndClientGroups != null)
                    {
                        foreach (var association in options.adminOpts.updateOption.clientAndClientGroups)
                        {
                            addEntityToWorkQueue(association, ref workQueueEntities, db);
                        }
                    }
                }
                else
                {
                    //For media agent config backup we need to add all individual media agents to the work queue 
                    //as each media agent will run media config backup.
                    if (subtaskInfo.isoptionsSet
                        && subtaskInfo.options.iscommonOptsSet
                        && subtaskInfo.options.commonOpts.isautomaticSchedulePatternSet
                        && subtaskInfo.options.commonOpts.automaticSchedulePattern.useStorageSpaceFromMA)
                    {
                        //MediaSweep task has plan and clients

                        List<GenericEntity> entities = new List<GenericEntity>();
                        // In this branch every association is queued one by one and also
                        // collected, so AddLogSweepEntitiesToWorkQueue receives the full list,
                        // including plan or other non-client entries.
                        foreach (var association in taskData.TmAssocEntities)
                        {
                            GenericEntity entity = new GenericEntity();
                            copyAssociationToEntity(association, ref entity);
                            addEntityToWorkQueue(entity, ref workQueueEntities, db);
                            entities.Add(entity);
                        }

                        util.AddLogSweepEntitiesToWorkQueue(entities, ref workQueueEntities, db);
                    }
                    else
                    {
                        // Without the storage-space option, only associations with a positive
                        // ClientId or ClientGroupId are queued.
                        foreach (var item in taskData.TmAssocEntities)
                        {
                            GenericEntity entity = new GenericEntity();
                            copyAssociationToEntity(item, ref entity);

                            if (item.ClientId > 0 || item.ClientGroupId > 0)
                            {
                                addEntityToWorkQueue(entity, ref workQueueEntities, db);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does the same OSC queueing for a subtask already stored as a TmSubTask: the pattern is
        /// read from its pattern association and the options from its stored XML. For non-update
        /// subtasks the caller's association list is used in place of taskData.
        /// </summary>
        private void AddToWorkQueueListForOsc(TmSubTask subtask,
            List<GenericEntity> associations, CommServDBORMContext db)
        {
            Util util = new ();

            if (subtask == null || subtask.TmPatternAssocs == null)
            {
                return;
            }

            // SingleOrDefault throws when the subtask carries more than one pattern association;
            // none returns null and ends the method.
            TmPatternAssoc tmPatternAssoc = subtask.TmPatternAssocs.SingleOrDefault();

            if (tmPatternAssoc == null)
            {
                return;
            }

            TmPattern? pattern = tmPatternAssoc.Pattern;
            if (pattern != null && pattern.FreqType == (int)PatternFreqType.OSC)
            {
                JobOption options = new JobOption();
                // The stored option string is decoded directly; TmSubTaskXmloptions must be
                // present for this line to run.
                XMLDecoder.ReadXml(subtask.TmSubTaskXmloptions.XmlValue, options);
                if (subtask.OperationType == (int)TaskOperationTypeConst.INSTALL_UPDATES)
                {
                    // For OSU subtasks create separate work items for each client,
                    // Skip client group, plan and client association
                    if (options.adminOpts != null
                        && options.adminOpts.updateOption != null
                        && options.adminOpts.updateOption.clientAndClientGroups != null)
                    {
                        foreach (var association in options.adminOpts.updateOption.clientAndClientGroups)
                        {
                            addEntityToWorkQueue(association, ref workQueueEntities, db);
                        }
                    }
                }
                else
                {
                    // A null association list queues nothing for non-update subtasks, and the
                    // sweep expansion is then skipped as well.
                    if (associations != null)
                    {
                        foreach (GenericEntity association in associations)
                        {
                            addEntityToWorkQueue(association, ref workQueueEntities, db);
                        }

                        // The storage-space option adds the log-sweep expansion on top of the
                        // individual entries queued just above.
                        if (options.iscommonOptsSet
                            && options.commonOpts.isautomaticSchedulePatternSet
                            && options.commonOpts.automaticSchedulePattern.useStorageSpaceFromMA)
                        {
                            //MediaSweep task has plan and clients
                            util.AddLogSweepEntitiesToWorkQueue(associations, ref workQueueEntities, db);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one TmSubTask with its options and optional schedule pattern, appends it to
        /// taskData.TmSubTask, and returns the counter, raised by one when option XML exists. For
        /// example, a caller passing 0 for a first subtask with options gets GetOptions run and 1
        /// back; a first subtask without options returns 0, so the next one still runs GetOptions.
        /// </summary>
        private int InsertSubTask(TmTask taskData, string function, int iCount, SubTaskInfo subtaskInfo)
        {
            // One context serves the OSC queueing and the time zone lookup for this subtask and is
            // disposed at the end of the call.
            using (CommServDBORMContext context = GetService<CommServDBORMContext>())
            {
                XElement? subToptionXElement = null;
                // subOperations, when present, are encoded to XML and kept as a string in
                // SubOperationType; otherwise that column is null.
                if (subtaskInfo.subTask.subOperations != null)
                {
                    subToptionXElement = XElement.Parse(XMLEncoder.encode(subtaskInfo.subTask.subOperations));
                }

                TmSubTask tmSubTask = new()
                {
                    SubTaskName = subtaskInfo.subTask.subTask != null ? subtaskInfo.subTask.subTask.subtaskName : subtaskInfo.subTask.subTaskName,
                    OperationType = (int)subtaskInfo.subTask.operationType,
                    Flags = subtaskInfo.subTask.flags,
                    SubTaskOrder = subtaskInfo.subTask.subTaskOrder,
                    SubTaskType = (int)subtaskInfo.subTask.subTaskType,
                    Deleted = 0,
                    Uninstalled = 0,
                    DefaultTask = 0,
                    SubOperationType = subToptionXElement?.ToString(),
                };

                XElement? optionXML = GetOptionXML(subtaskInfo, false);
                JobOption options;

                if (optionXML != null)
                {
                    options = new();
                    XMLDecoder.ReadXml(optionXML.ToString(), options);

                    // OSC work-queue entries are added here, before the option rows are read from
                    // the XML.
                    AddToWorkQueueListForOsc(subtaskInfo, taskData, options, context);

                    //recheduling is used to change the default job profile when it is schedule policy
                    //This will work only with first sub client
                    if (iCount == 0)
                    {
                        GetOptions(options);
                    }
                    iCount++;

                    // ReadNode fills TmSubTaskOptions from both the raw XML and the decoded
                    // options.
                    ReadNode(optionXML, tmSubTask.TmSubTaskOptions, options);
                }

                // Without option XML the subtask is stored with its option row holding no value.
                tmSubTask.TmSubTaskXmloptions = new TmSubTaskXmloptions { XmlValue = optionXML?.ToString() };

                // if pattern is missing for the subtask it means its an immediate job and insert the subtask to be executed now
                if (subtaskInfo.pattern == null)
                {
                    _debug.LogFunction(2, function, 0, "SubTask does not have any pattern at task level. It's must be immediate job");
                }
                else if (taskData.TaskType == 6)
                {
                    _debug.LogFunction(2, function, 0, "Not adding pattern for Preview task");
                }
                else
                {
                    // Calendar 1 is used when the pattern carries no calendar.
                    int CalId = 1;

                    if (subtaskInfo.pattern.calendar != null)
                    {
                        CalId = subtaskInfo.pattern.calendar.calendarId;
                    }
                    else
                    {
                        _debug.LogFunction(4, function, 0, "Pattern does not have Calendar Info. Using default calendar.");
                    }

                    //TmPattern
                    uint timezoneId = (uint)PatternTimeZone.COMMSERVE;
                    if (subtaskInfo.pattern.timeZone != null)
                    {
                        timezoneId = subtaskInfo.pattern.timeZone.TimeZoneID;

                        if (timezoneId == 0)
                        {
                            _debug.LogFunction(1, function, 0, "Pattern does not have TimeZone ID. Using Commcell Time Zone");
                            timezoneId = (uint)PatternTimeZone.COMMSERVE;
                        }
                        else if (timezoneId != (uint)PatternTimeZone.CLIENT
                              && timezoneId != (uint)PatternTimeZone.COMMSERVE)
                        {
                            SchedTimeZone? schedTimeZone = context.SchedTimeZone.Where(tz => tz.TimeZoneId == timezoneId).FirstOrDefault();

                            if (schedTimeZone == null || schedTimeZone.Flags > 0)
                            {
                                _debug.LogFunction(1, function, 0, "Pattern has invalid TimeZone ID. Using Commcell Time Zone");
                                timezoneId = (uint)PatternTimeZone.COMMSERVE;
                            }
                        }
                    }
                    else
                    {
                        _debug.LogFunction(1, function, 0, "Pattern does not have TimeZone. Using Commcell Time Zone");
                    }

                    // A positive active_start_date is converted with GetDateTime and stored raw in
                    // LocalStartDate. Otherwise both fields use the start of the current day,
                    // LocalStartDate as its Unix time. LocalEndDate stores the end date as its raw
                    // integer.
                    TmPatternAssoc subtaskPatternAssociation = new()
                    {
                        Pattern = new TmPattern
                        {
                            ActiveEndDate = Util.GetDateTime(subtaskInfo.pattern.active_end_date),
                            ActiveEndOccurence = (int)subtaskInfo.pattern.active_end_occurence,
                            ActiveEndTime = (int)subtaskInfo.pattern.active_end_time,
                            ActiveStartDate = subtaskInfo.pattern.active_start_date > 0 ?
                                Util.GetDateTime(subtaskInfo.pattern.active_start_date) : Util.GetDayStart(DateTime.Now),
                            ActiveStartTime = (int)subtaskInfo.pattern.active_start_time,
                            CalendarId = CalId,
                            Created = taskData.Created,
                            Description = subtaskInfo.pattern.description != null ? subtaskInfo.pattern.description : "",
                            Flags = (int)subtaskInfo.pattern.flags,
                            FreqInterval = (int)subtaskInfo.pattern.freq_interval,
                            FreqRecurrenceFactor = (int)subtaskInfo.pattern.freq_recurrence_factor,
                            FreqRelativeInterval = (int)subtaskInfo.pattern.freq_relative_interval,
                            FreqSubdayInterval = (int)subtaskInfo.pattern.freq_subday_interval,
                            FreqType = (int)subtaskInfo.pattern.freq_type,
                            LocalEndDate = (int)subtaskInfo.pattern.active_end_date,
                            LocalStartDate = subtaskInfo.pattern.active_start_date > 0
                                ? Convert.ToInt32(subtaskInfo.pattern.active_start_date) : Util.GetUnixTime(Util.GetDayStart(DateTime.Now)),
                            Name = subtaskInfo.pattern.name,
                            OwnerId = UserId,
                            SkipDayNumber = (int)subtaskInfo.pattern.skipDayNumber,
                            SkipOccurence = (int)subtaskInfo.pattern.skipOccurence,
                            TzId = (int)timezoneId,
                            Disabled = 0,
                            Deleted = 0,
                            Scheduling = 0,
                            FreqRestartInterval = (int)subtaskInfo.pattern.freq_restart_interval,
                        },
                        Disabled = 0,
                        Scheduling = 0,
                        Deleted = 0
                    };

                    // These adjustments overwrite FreqInterval, and for monthly types also
                    // FreqRelativeInterval, set in the initializer above; other frequency types
                    // keep the request values.
                    switch (subtaskInfo.pattern.freq_type)
                    {
                        case FreqType.WEEKLY:
                        case FreqType.FREQ_TYPE_WEEKLY_NON_TMR:
                            {
                                // Weekly mask: a positive freq_interval is used as is; otherwise
                                // daysToRun is converted by FormFreqIntervalFromDaysToRun; with
                                // neither, the mask stays 1.
                                int iMask = 1;
                                if (subtaskInfo.pattern.freq_interval > 0)
                                {
                                    iMask = (int)subtaskInfo.pattern.freq_interval;
                                }
                                else if (subtaskInfo.pattern.daysToRun != null)
                                {
                                    FormFreqIntervalFromDaysToRun(subtaskInfo.pattern.daysToRun, ref iMask);
                                }

                                subtaskPatternAssociation.Pattern.FreqInterval = iMask;
                            }

                            break;

                        case FreqType.DAILY:
                            {
                                // A daily pattern with freq_interval 0 is stored as 1; any other
                                // value is kept.
                                if (subtaskInfo.pattern.freq_interval == 0)
                                {
                                    subtaskPatternAssociation.Pattern.FreqInterval = 1;
                                }
                            }
                            break;

                        case FreqType.MONTHLY:
                        case FreqType.MONTHLY_RELATIVE:
                            {
                                // for monthly relative or yearly relative pattern, daysToRun does not have freq_interval
                                int iMask = 1;    //if days To Run is noy specified it is set to first Day of the month
                                int iValue = 0;

                                // Only a positive freq_interval keeps the request's relative
                                // interval. For example, freq_interval 0, no daysToRun and
                                // freq_relative_interval 3 store FreqInterval 1 and
                                // FreqRelativeInterval 0.
                                if (subtaskInfo.pattern.freq_interval > 0)
                                {
                                    iMask = (int)subtaskInfo.pattern.freq_interval;
                                    iValue = (int)subtaskInfo.pattern.freq_relative_interval;
                                }
                                else if (subtaskInfo.pattern.daysToRun != null)
                                {
                                    FormFreqIntervalsFromDaysToRun(subtaskInfo.pattern.daysToRun, (int)subtaskInfo.pattern.freq_type,
                                                                   ref iMask, ref iValue);
                                }

                                subtaskPatternAssociation.Pattern.FreqInterval = iMask;
                                subtaskPatternAssociation.Pattern.FreqRelativeInterval = iValue;
                                break;
                            }
                        default:
                            break;
                    }

                    // Each repeat entry is stored under the pattern with the same resolved time
                    // zone, and its description is built for the current LocaleId.
                    if (subtaskInfo.pattern.repeatPattern != null)
                    {
                        foreach (var repeat in subtaskInfo.pattern.repeatPattern)
                        {
                            TmRepeatPattern repeatPattern = new()
                            {
                                Created = taskData.Created,
                                Modified = 0,
                                OnDayNumber = repeat.onDayNumber,
                                PatternId = subtaskPatternAssociation.PatternId,
                                OnDay = (int)repeat.onDay,
                                OnOccurence = (int)repeat.occurrence,
                                RepeatOn = (int)repeat.repeatOn,
                                Exception = (byte)(repeat.exception ? 1 : 0),
                                TzId = (int)timezoneId,
                                Description = Util.GetDescriptionForRepeatPattern(repeat, LocaleId)
                            };

                            subtaskPatternAssociation.Pattern.TmRepeatPattern.Add(repeatPattern);
                        }
                    }

                    tmSubTask.TmPatternAssocs.Add(subtaskPatternAssociation);
                }
                // The subtask is appended whether or not a pattern was attached, so immediate and
                // type 6 subtasks are stored without pattern rows.
                taskData.TmSubTask.Add(tmSubTask);
            }

            return iCount;
        }

        // Code extracted from old C++ code to extract extra param from the option xml
        private void GetOptions(JobOption options)
        {
            if (options.restoreOptions != null)
            {
                var restoreOption = options.restoreOptions;

                if (restoreOption.browseOption != null)
                {
                    var mediaOption = restoreOption.browseOption.mediaOption;

                    if (mediaOption != null && mediaOption.passPhrase != null)
                    {
                        // The passphrase bytes are turned into a string with the platform's
                        // default encoding.
                        _passPhrase = System.Text.Encoding.Default.GetString(mediaOption.passPhrase);
                    }
                    // listMedia is taken whenever browseOption exists, even when mediaOption is
                    // null.
                    _bListMedia = options.restoreOptions.browseOption.listMedia;
                }

                if (restoreOption.destination != null && restoreOption.destination.destClient != null)
                {
                    // The destination client ID is stored only when both destination and
                    // destClient are present.
                    _optClientId = options.restoreOptions.destination.destClient.clientId;
                }
            }


            if (options.backupOpts != null)
            {
                var backupOption = options.backupOpts;
                // The backup level is stored as its integer enum value whenever backupOpts is
                // present.
                _backupLevel = (int)backupOption.backupLevel;
            }
        }
    }
}
