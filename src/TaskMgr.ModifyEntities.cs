/*
 * Applies a modify-task request to a stored task row and its association rows, and queues entities
 * whose association changed. UpdateTask checks the request, resolves the task name, and rejects
 * name clashes and duplicate restore-option guids. It then writes the name, sequence number and
 * modified time, and copies the optional fields that the request marks as set. InsertEntity and
 * InsertWorkflowEntity rebuild the task's entity and workflow association collections by splitting
 * stored rows and requested entities on their exclude flag and merging each pair. Before
 * rebuilding, InsertEntity puts added and removed entities on the shared workQueueEntities list
 * for tasks with OSC patterns. The copy helpers translate between request entities and association
 * rows in both directions, and updateEntityToWorkQueue does the same add/remove diff for the
 * client lists in update options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AppMgrCppSharp;
using CV.WebServer.Services;
using CV.WebServer.Handlers;
using CvEntitiesMsg;
using TMMsgMsg;
using EntityType = CvEntitiesMsg.EntityType;
using CVWebLibStandard;
using EvExternalCppSharp;

namespace EvTaskMgrManaged
{
    public partial class TaskMgr : CVWebHandlerBase
    {
        /// <summary>
        /// Returns false with _error filled in when the request is rejected, otherwise true after
        /// changing taskObj in memory; the method calls no save on db itself, and db is only
        /// queried for name clashes.
        /// </summary>
        private bool UpdateTask(ModifyTaskReq taskReq, TmTask taskObj, CommServDBORMContext db)
        {
            // Every later step reads taskInfo.task, so a request without it is refused before
            // anything on taskObj is touched.
            if (taskReq.taskInfo == null
                || taskReq.taskInfo.task == null)
            {
                _error.ErrorCode = (int)SDKTMErrorCode.MissingTaskParameter;
                _error.ErrorString = String.Format("Failed to create task. Input XML doesn't have taskInfo [{0}]", logXML);
                return false;
            }

            // The nested task's name is used when it exists and is non-empty; otherwise the outer
            // taskName is used, which may itself be null.
            string taskName = ((taskReq.taskInfo.task.task != null) && (!string.IsNullOrEmpty(taskReq.taskInfo.task.task.taskName)))
                ? taskReq.taskInfo.task.task.taskName
                : taskReq.taskInfo.task.taskName;
            // An empty name makes the clash check below skip entirely, and the empty string is
            // then stored as the task name.
            taskName = (taskName == null ? "" : taskName);
            // The nested task name wins over the outer taskName when the outer one is missing or
            // still equals the stored name. If the outer name changed from the stored one, it is
            // taken instead. Example: stored "A", outer "B", nested "C" gives "B"; stored "A",
            // outer "A" or none, nested "C" gives "C".
            if (taskName.CompareTo(taskReq.taskInfo.task.taskName) != 0
                && taskReq.taskInfo.task.taskName != null && taskReq.taskInfo.task.taskName.CompareTo(taskObj.TaskName) != 0)
            {
                //Take the TaskName set in Task Request
                taskName = taskReq.taskInfo.task.taskName;
            }

            //Check for name conflict
            if (!String.IsNullOrEmpty(taskName))
            {
                // During an upgrade no clash check is made, so duplicate names are let through.
                if (!FromUpgrade)
                {
                    // The id is read from the nested task when one is present, else from the outer
                    // task, and is compared with the id of any task holding the same name.
                    int taskId = (taskReq.taskInfo.task.task != null) ?
                        (int)taskReq.taskInfo.task.task.taskId : (int)taskReq.taskInfo.task.taskId;
                    // Only tasks with Deleted equal to 0 count, so a deleted task's name can be
                    // reused.
                    TmTask ExistingTask = db.TmTask.Where(t => t.TaskName == taskName)
                        .Where(t => t.Deleted == 0).FirstOrDefault();
                    if (ExistingTask != null)
                    {
                        // A match that is the task being modified is not a clash; for example,
                        // renaming task 12 to a name held by undeleted task 12 passes, but one
                        // held by task 30 fails.
                        if (taskId != ExistingTask.TaskId)
                        {
                            _error.ErrorCode = (int)SDKTMErrorCode.TaskAlreadyExist;
                            _error.ErrorString = String.Format("Failed to create task. Schedule policy name [{0}] already exists.", taskName);
                            _error.LogError("TaskMgr.UpdateTask", _error.ErrorString);
                            return false;
                        }
                    }
                }
            }

            // The duplicate-guid check is made only for Linux dynamic restore tasks that have at
            // least one subtask.
            if (taskReq.taskInfo.task.taskType == TaskType.LINUX_DYNAMIC_RESTORE
                && taskReq.taskInfo.subTasks != null
                    && taskReq.taskInfo.subTasks.Count() > 0)
            {
                // Only the first subtask is examined; any further subtasks are not checked here.
                var singleSubTask = taskReq.taskInfo.subTasks[0];
                // The check also needs an advanced-options restore and a non-empty associations
                // list.
                if (singleSubTask.subTask.subTaskType == SubTaskType.RESTORE
                                 && (int)singleSubTask.subTask.operationType == OperationType.ADVANCED_BACKUP_OPTIONS
                                     && taskReq.taskInfo.associations != null
                                         && taskReq.taskInfo.associations.Count() > 0)
                {
                    if (singleSubTask.options.restoreOptions.virtualServerRstOption?.diskLevelVMRestoreOption?.advancedRestoreOptions != null)
                    {
                        // Groups the advanced restore options by guid and keeps guids seen more
                        // than once, ignoring null or empty guids; options named a and b with guid
                        // g1 and c with g2 give the single guid g1.
                        var duplicateGuids = singleSubTask.options.restoreOptions.virtualServerRstOption.diskLevelVMRestoreOption.advancedRestoreOptions
                            .GroupBy(x => x.guid).Where(x => x.Count() > 1).Where(x => !string.IsNullOrEmpty(x.Key)).Select(x => x.Key);

                        if (duplicateGuids != null
                            && duplicateGuids.Count() > 0)
                        {
                            // Only the first duplicate guid is reported, by collecting the names
                            // of every option carrying it; in the example above the text becomes
                            // "a,b".
                            var duplicatedOptions = singleSubTask.options.restoreOptions.virtualServerRstOption.diskLevelVMRestoreOption.advancedRestoreOptions
                                .Where(x => string.Compare(x.guid, duplicateGuids.ToList()[0]) == 0)
                                .Select(x => x.name).ToList();
                            string duplicatedOptionsAppended = string.Join(",", duplicatedOptions);
                            // The joined names are pushed as the single argument of a localized
                            // event message, formatted for LocaleId into a buffer of up to 1024
                            // characters, and used as both the logged and the displayed error
                            // text.
                            EVEventCppSharp ev = new EVEventCppSharp();
                            _error.ErrorCode = (int)ActivityErrorCode.WM_E_REPORT_DUPLICATE_LOC;
                            string buffer = "";
                            ev.push(duplicatedOptionsAppended);
                            ev.evPrintf((uint)_error.ErrorCode, ref buffer, 1024, LocaleId);
                            _error.ErrorString = buffer;
                            _error.DisplayErrorString = buffer;
                            _error.LogError("TaskMgr.UpdateTask");
                            return false;
                        }
                    }
                }
            }

            // The old alert link must be removed while taskObj.AlertId still holds the old id, so
            // this removal has to come before the assignment that follows.
            if (taskReq.taskInfo.task.alert != null)
            {
                //if Alert has changed, remove Association with the Old Alert
                if (taskObj.AlertId != (int)taskReq.taskInfo.task.alert.alertId)
                {
                    ICVTMDataContext TM_DataManager = GetService<ICVTMDataContext>();
                    _debug.LogFunction(2, "TaskMgr.UpdateTask", 0ul, "Removing alertId [{0}]", taskObj.AlertId);
                    TM_DataManager.TM_removeAlert(taskObj.TaskId, taskObj.AlertId);
                }

                taskObj.AlertId = (int)taskReq.taskInfo.task.alert.alertId;
            }

            if (taskReq.taskInfo.task != null)
            {
                
                // Each optional field is copied only when its is...Set marker is true, so fields
                // the request leaves unset keep their stored values.
                if (taskReq.taskInfo.task.isdescriptionSet)
                {
                    taskObj.Description = taskReq.taskInfo.task.description;
                }

                if (taskReq.taskInfo.task.isinitiatedFromSet)
                {
                    taskObj.InitiatedFrom = (int)taskReq.taskInfo.task.initiatedFrom;
                }
            }

            // SequenceNumber is a member of the class, not a value from this request.
            taskObj.SequenceNumber = SequenceNumber;
            taskObj.TaskName = taskName;
            // The modified time is Unix seconds from the local clock.
            taskObj.Modified = Util.GetUnixTime(DateTime.Now);
            // Each flag is converted to a byte and copied only when its own is...Set marker is
            // true; flags left unset keep their stored values.
            if (taskReq.taskInfo.task.taskFlags != null)
            {
                if (taskReq.taskInfo.task.taskFlags.isuninstalledSet)
                {
                    taskObj.Uninstalled = Convert.ToByte(taskReq.taskInfo.task.taskFlags.uninstalled);
                }
                if (taskReq.taskInfo.task.taskFlags.isserialSet)
                {
                    taskObj.Serial = Convert.ToByte(taskReq.taskInfo.task.taskFlags.serial);
                }
                if (taskReq.taskInfo.task.taskFlags.isdisabledSet)
                {
                    taskObj.Disabled = Convert.ToByte(taskReq.taskInfo.task.taskFlags.disabled);
                }
                if (taskReq.taskInfo.task.taskFlags.isisEZOperationSet)
                {
                    taskObj.IsEzoperation = Convert.ToByte(taskReq.taskInfo.task.taskFlags.isEZOperation);
                }
            }

            // createAs only gates the update; the stored run user comes from runUserId.
            if (taskReq.taskInfo.task.createAs != null)
            {
                taskObj.RunUserId = (int)taskReq.taskInfo.task.runUserId;
            }
            return true;
        }

        /// <summary>
        /// Flattens a request entity into an association row; copyAssociationToEntity does the
        /// reverse mapping.
        /// </summary>
        private void copyEntityToAssociation(GenericEntity entity, ref TmAssocEntity assoc)
        {
            assoc.ApptypeId = entity.applicationId;
            assoc.AssocType = (int)entity._type_;
            assoc.BackupsetId = entity.backupsetId;
            assoc.ClientGroupId = entity.clientGroupId;
            assoc.ClientId = entity.clientId;
            assoc.CopyId = entity.copyId;
            // Flags holds the packed integer form of the entity flags, or 0 when the entity has no
            // flags.
            assoc.Flags = entity.flags == null ? 0 : entity.flags.getEntityFlagsasInt();
            assoc.InstanceId = entity.instanceId;
            assoc.PolicyId = entity.storagePolicyId;
            assoc.SrmReportSet = entity.srmReportSet;
            assoc.SrmReportType = entity.srmTemplateId;
            assoc.SubclientId = entity.subclientId;
            assoc.TrackingPolicyId = entity.trackingPolicyId;
            assoc.MediaAgentId = entity.mediaAgentId;
            assoc.AgentlessPolicyId = entity.agentlessPolicyId;
            assoc.WorkflowId = (int)entity.workflowId;
            // Exclude is stored separately as 1 or 0, and InsertEntity splits stored rows on this
            // column.
            assoc.Exclude = (entity.flags != null && entity.flags.exclude) ? (byte)1 : (byte)0;
            assoc.SidbStoreId = entity.sidbStoreId;
            assoc.LibraryId = entity.libraryId;
            assoc.LogMonitoringPolicyId = (int)entity.policyId;
            // entityId is a shared column whose meaning depends on the association type: the SEA
            // data source id for data management rows, the plan id for archive-check subclient
            // rows, and 0 for every other type.
            switch (assoc.AssocType)
            {
                case (int)CVAssocNamespaceObject.GenericType.TYPE_SEADATAMANAGEMENT:
                    {
                        assoc.entityId = entity.seaDataSourceId;
                        break;
                    }
                case (int)CVAssocNamespaceObject.GenericType.TYPE_ARCHIVE_CHECK_SUBCLIENT:
                    {
                        assoc.entityId = entity.planId;
                        break;
                    }
                default:
                    {
                        assoc.entityId = 0;
                        break;
                    }
            }
        }

        /// <summary>
        /// This is the reverse of copyEntityToAssociation. Flags are not restored, only exclude,
        /// and a new EntityFlags is created only when Exclude is above 0.
        /// </summary>
        private void copyAssociationToEntity(TmAssocEntity assoc, ref GenericEntity entity)
        {
            entity.applicationId = assoc.ApptypeId;
            entity._type_ = (EntityType)assoc.AssocType;
            entity.backupsetId = assoc.BackupsetId;
            entity.clientGroupId = assoc.ClientGroupId;
            entity.clientId = assoc.ClientId;
            entity.copyId = assoc.CopyId;
            entity.instanceId = assoc.InstanceId;
            entity.storagePolicyId = assoc.PolicyId;
            entity.srmReportSet = assoc.SrmReportSet;
            entity.srmTemplateId = assoc.SrmReportType;
            entity.subclientId = assoc.SubclientId;
            entity.trackingPolicyId = assoc.TrackingPolicyId;
            entity.mediaAgentId = assoc.MediaAgentId;
            entity.agentlessPolicyId = assoc.AgentlessPolicyId;
            entity.workflowId = (uint)assoc.WorkflowId;
            entity.sidbStoreId = assoc.SidbStoreId;
            entity.libraryId = assoc.LibraryId;
            entity.policyId = (ulong)assoc.LogMonitoringPolicyId;
            // Unlike the forward copy, which switches on GenericType constants, this switch tests
            // EntityType values; for any other type, seaDataSourceId and planId keep whatever the
            // entity already held.
            switch (entity._type_)
            {
                case EntityType.SeaDataSource:
                    {
                        entity.seaDataSourceId = assoc.entityId;
                        break;
                    }
                case EntityType.fsSubclientVM:
                    {
                        entity.planId = assoc.entityId;
                        break;
                    }
            }

            if (assoc.Exclude > 0)
            {
                entity.flags = new EntityFlags();
                entity.flags.exclude = true;
            }
        }

        /// <summary>
        /// Copies the workflow part of a request entry into a workflow association row;
        /// wfEntity.workflow is dereferenced, so the entry must carry a workflow entity.
        /// </summary>
        private void copyWorkflowEntityToAssociation(workflowAssociation wfEntity, ref TmAssocWorkFlowEntity assoc)
        {
            GenericEntity entity = wfEntity.workflow;
            assoc.WorkflowOption = wfEntity.workflowJobOptions;
            assoc.EntityTitle = wfEntity.workflowTitle;
            assoc.AssocType = (int)entity._type_;
            // Modified is set to the current Unix time on every copy, whether or not any value
            // changed.
            assoc.Modified = Util.GetUnixTime(DateTime.Now);
            assoc.Flags = entity.flags == null ? 0 : entity.flags.getEntityFlagsasInt();
            assoc.WorkflowId = (int)entity.workflowId;
            assoc.Exclude = (entity.flags != null && entity.flags.exclude) ? (byte)1 : (byte)0;

        }

        /// <summary>
        /// Fills a workflow association entry from a stored row, reusing its workflow entity when
        /// present or creating one when it is null.
        /// </summary>
        private void copyAssociationToWorkflowEntity(TmAssocWorkFlowEntity assoc, ref workflowAssociation wfEntity)
        {
            GenericEntity entity = wfEntity.workflow ?? new GenericEntity();
            entity._type_ = (EntityType)assoc.AssocType;
            entity.workflowId = (uint)assoc.WorkflowId;
            wfEntity.workflowTitle = assoc.EntityTitle;
            // WorkflowOption is turned into a string when present and left null when absent.
            wfEntity.workflowJobOptions = assoc.WorkflowOption?.ToString();
            // Flags are only ever set here, never cleared, so a row with Exclude 0 leaves any
            // existing flags on a reused entity as they were.
            if (assoc.Exclude > 0)
            {
                entity.flags = new EntityFlags();
                entity.flags.exclude = true;
            }

            // The assignment attaches a newly created entity to wfEntity; without it, the values
            // set above would be lost when no workflow existed before.
            wfEntity.workflow = entity;
        }

        /// <summary>
        /// Rebuilds taskData.TmAssocEntities from the request and, for tasks with OSC patterns,
        /// queues entities whose association was added or removed, using the workQueueEntities
        /// member.
        /// </summary>
        private void InsertEntity(ModifyTaskReq taskReq, TmTask taskData, CommServDBORMContext db)
        {
            var storedData = new List<TmAssocEntity>();
            var newEntities = new List<GenericEntity>();
            var addedSweepEntities = new List<GenericEntity>();
            var origSweepEntities = new List<GenericEntity>();

            var utilEntity = new Util();
            // oscDump decides whether queued entities are also sent through the log-sweep step
            // that fetches media agents.
            bool oscDump = utilEntity.HasSweepSchedule(taskData);
            // candidate for deletion
            if (taskData.TmAssocEntities != null)
            {
                // Copied into a separate list so the comparisons below read the stored rows as
                // they were before this update.
                storedData.AddRange(taskData.TmAssocEntities.ToList());
            }

            // new options
            if (taskReq != null && taskReq.taskInfo != null && taskReq.taskInfo.associations != null)
            {
                newEntities.AddRange(taskReq.taskInfo.associations.ToList());
            }

            // be ready to filter entities which need to be cleanedup
            if (hasOSCPatterns(taskData))
            {

                // New entities are queued only when they name a client or a client group.
                foreach (GenericEntity entity in newEntities)
                {
                    bool isEntityStillAssociated = entity.clientId > 0 || entity.clientGroupId > 0;

                    // A request entity counts as already stored when a row matches all six ids:
                    // client, client group, application type, instance, backupset and subclient.
                    if (isEntityStillAssociated)
                    {
                        // Add new entities for OSC update
                        var assocResult = storedData.Where(e => e.ClientId == entity.clientId &&
                                e.ClientGroupId == entity.clientGroupId &&
                                e.ApptypeId == entity.applicationId &&
                                e.InstanceId == entity.instanceId &&
                                e.BackupsetId == entity.backupsetId &&
                                e.SubclientId == entity.subclientId).FirstOrDefault();
                        // For example, with a stored row for client 5 and a request naming client
                        // 7, client 7 is queued here as added, and client 5 is queued by the loop
                        // further down as removed.
                        if (assocResult == null)
                        {
                            _debug.LogFunction(3, "TaskMgr.InsertEntity", 0ul, "Add new entity to work queue clientId [{0}] clientGroupId [{1}].",
                                entity.clientId, entity.clientGroupId);
                            addEntityToWorkQueue(entity, ref workQueueEntities, db);
                            if (oscDump)
                            {
                                addedSweepEntities.Add(entity);
                            }
                        }
                    }
                }

                // Sweep handling runs once for the whole batch of added entities rather than once
                // per entity.
                if(addedSweepEntities.Count > 0)
                {
                    _debug.LogFunction(4, "TaskMgr.InsertEntity", 0ul, "Fetching media agents as this is OSC dump sweep schedule.");
                    utilEntity.AddLogSweepEntitiesToWorkQueue(addedSweepEntities, ref workQueueEntities, db);
                }

                // Remove old entities
                foreach (TmAssocEntity assoc in storedData)
                {
                    // Only stored rows with a client or client group are checked for removal.
                    bool isEntityStillAssociated = assoc.ClientId > 0 || assoc.ClientGroupId > 0;

                    if (isEntityStillAssociated)
                    {
                        var assocResult = newEntities.Where(e => e.clientId == assoc.ClientId && e.clientGroupId == assoc.ClientGroupId &&
                                e.applicationId == assoc.ApptypeId && e.instanceId == assoc.InstanceId && e.backupsetId == assoc.BackupsetId &&
                                e.subclientId == assoc.SubclientId).FirstOrDefault();
                        // The stored row has no match in the request, so it is turned back into a
                        // GenericEntity and queued with the other entities; the queue holds no
                        // marker telling additions from removals.
                        if (assocResult == null)
                        {
                            GenericEntity entity = new GenericEntity();
                            // Construct the entity information
                            copyAssociationToEntity(assoc, ref entity);

                            _debug.LogFunction(3, "TaskMgr.InsertEntity", 0ul, "Add old entity to work queue clientId [{0}] clientGroupId [{1}].",
                                entity.clientId, entity.clientGroupId);
                            addEntityToWorkQueue(entity, ref workQueueEntities, db);
                            if (oscDump)
                            {
                                origSweepEntities.Add(entity);
                            }
                        }
                    }

                }

                // Removed entities go through the same sweep step as the added ones, as a separate
                // batch.
                if (origSweepEntities.Count > 0)
                {
                    _debug.LogFunction(4, "TaskMgr.InsertEntity", 0ul, "Fetching media agents as this is OSC dump sweep schedule.");
                    utilEntity.AddLogSweepEntitiesToWorkQueue(origSweepEntities, ref workQueueEntities, db);
                }
            }

            // Remove if not associated to the task anymore.
            if (taskReq.taskInfo.associations == null)
            {
                // A request with no associations drops every stored association row.
                taskData.TmAssocEntities.Clear();
                _debug.LogFunction(2, "TaskMgr.InsertEntity", 0ul, "Task does not have any associations.");
                return;
            }

            var updatedData = new List<TmAssocEntity>();
            // The stored rows are split by Exclude: Exclude 1 goes into excludedData and Exclude 0
            // into includedData. The requested entities are split by flags.exclude, where a null
            // flags counts as not excluded.
            var excludedData = taskData.TmAssocEntities.Where(t => t.Exclude == 1).ToList();
            // Stored rows whose Exclude is neither 0 nor 1 fall into neither list, so they are not
            // part of the rebuilt collection.
            var includedData = taskData.TmAssocEntities.Where(t => t.Exclude == 0).ToList();
            var excludedEntityData = taskReq.taskInfo.associations.Where(t => t.flags != null && t.flags.exclude == true).ToList();
            var includedEntityData = taskReq.taskInfo.associations.Where(t => t.flags == null || t.flags.exclude == false).ToList();
            // Each pair, requested entities and stored rows of the same exclude kind, is merged by
            // the list overload of InsertEntity, which may change the stored list through ref.
            InsertEntity(excludedEntityData, ref excludedData);
            InsertEntity(includedEntityData, ref includedData);
            updatedData.AddRange(excludedData);
            updatedData.AddRange(includedData);
            // Because the merged lists are ToList copies, clearing the original collection does
            // not empty them; the rebuilt collection holds the excluded rows first, then the
            // included ones.
            taskData.TmAssocEntities.Clear();
            taskData.TmAssocEntities = updatedData.ToList();
        }

        /// <summary>
        /// Rebuilds taskData.TmAssocWorkFlowEntity from the request's workflow list, splitting and
        /// merging by exclude flag in the same way as InsertEntity.
        /// </summary>
        private void InsertWorkflowEntity(ModifyTaskReq taskReq, TmTask taskData)
        {
            var storedData = new List<TmAssocEntity>();
            var newEntities = new List<workflowAssociation>();
            // candidate for deletion
            if (taskData.TmAssocEntities != null)
            {
                storedData.AddRange(taskData.TmAssocEntities.ToList());
            }

            // new options
            if (taskReq != null && taskReq.taskInfo != null && taskReq.taskInfo.workflows != null)
            {
                newEntities.AddRange(taskReq.taskInfo.workflows.ToList());
            }
            // Remove if not associated to the task anymore.
            if (taskReq.taskInfo.workflows == null)
            {
                // Unlike InsertEntity, a request with no workflow list returns without touching
                // the stored workflow rows.
                _debug.LogFunction(2, "TaskMgr.InsertWorkflowEntity", 0ul, "Task does not have any workflow associations.");
                return;
            }

            var wfupdatedData = new List<TmAssocWorkFlowEntity>();
            var includedData = taskData.TmAssocWorkFlowEntity.Where(t => t.Exclude == 0).ToList();
            var excludedData = taskData.TmAssocWorkFlowEntity.Where(t => t.Exclude == 1).ToList();
            var excludedEntityData = taskReq.taskInfo.workflows.Where(t => (t.workflow != null) && t.workflow.flags != null && t.workflow.flags.exclude == true).ToList();
            // An entry with no workflow entity, or with no flags, counts as included.
            var includedEntityData = taskReq.taskInfo.workflows.Where(t => (t.workflow == null) || t.workflow.flags == null || t.workflow.flags.exclude == false).ToList();
            // The list overload merges each requested group into the matching stored group through
            // ref; the rebuilt collection holds the included rows first, then the excluded ones.
            InsertWorkflowEntity(includedEntityData, ref includedData);
            InsertWorkflowEntity(excludedEntityData, ref excludedData);
            wfupdatedData.AddRange(includedData);
            wfupdatedData.AddRange(excludedData);
            taskData.TmAssocWorkFlowEntity.Clear();
            taskData.TmAssocWorkFlowEntity = wfupdatedData;
        }

        /// <summary>
        /// Finds clients and client groups that differ between the old and new update options and
        /// queues them; nothing is done unless both option sets carry a clientAndClientGroups list.
        /// </summary>
        private void updateEntityToWorkQueue(JobOption newOptions, JobOption oldOptions,
                    ref List<GenericEntity> workQueueEntities, CommServDBORMContext db)
        {
            try
            {
                // Fetch the OSC entities from old options and new options
                // To find the difference of group/client between new and old options
                if (newOptions.adminOpts != null && newOptions.adminOpts.updateOption != null &&
                    newOptions.adminOpts.updateOption.clientAndClientGroups != null &&
                    oldOptions.adminOpts != null && oldOptions.adminOpts.updateOption != null &&
                    oldOptions.adminOpts.updateOption.clientAndClientGroups != null)
                {
                    // The ref parameter workQueueEntities hides the member of the same name, so
                    // entities are added to the list passed in by the caller.
                    List<GenericEntity> newEntities = newOptions.adminOpts.updateOption.clientAndClientGroups;
                    List<GenericEntity> oldEntities = oldOptions.adminOpts.updateOption.clientAndClientGroups;

                    // New additions should already be processed by now
                    // When backup for all is called in OSC form
                    if (addToWorkQueue)
                    {
                        // When the addToWorkQueue member is already true, every new entity is
                        // appended directly, before the diff below and with no matching against
                        // the old list.
                        foreach (GenericEntity entity in newEntities)
                        {
                            addToWorkQueue = true;
                            workQueueEntities.Add(entity);
                        }
                    }

                    // Check for deletions
                    // Check the difference between the old options and the new options
                    foreach (GenericEntity oldEntity in oldEntities)
                    {
                        // if the old entity is not in the new options then add the entity to the work queue
                        // the issue that task manager does not differentiate add, changed, delete when sending the event
                        // i.e. we have to check at the observer application
                        GenericEntity newEntityInOldEnt = newEntities.Where(e => e.clientId == oldEntity.clientId && e.clientGroupId == oldEntity.clientGroupId).FirstOrDefault();
                        // Matching here uses only clientId and clientGroupId, fewer keys than
                        // InsertEntity uses; for example, old {c1, c2} and new {c2, c3} queue c1
                        // in this loop.
                        if (newEntityInOldEnt == null)
                        {
                            _debug.LogFunction(3, "TaskMgr.updateEntityToWorkQueue", 0ul, "Add removed entity to work queue clientId [{0}] clientGroupId [{1}].",
                                oldEntity.clientId, oldEntity.clientGroupId);
                            addEntityToWorkQueue(oldEntity, ref workQueueEntities, db);
                        }
                    }

                    // Check for additions
                    // Check the difference between the new options and the old options
                    foreach (GenericEntity newEntity in newEntities)
                    {
                        // In the same example c3 is queued here as an addition, while c2, present
                        // in both lists, is not queued by either loop.
                        GenericEntity oldEntityInNewOpt = oldEntities.Where(e => e.clientId == newEntity.clientId && e.clientGroupId == newEntity.clientGroupId).FirstOrDefault();
                        if (oldEntityInNewOpt == null)
                        {
                            _debug.LogFunction(3, "TaskMgr.updateEntityToWorkQueue", 0ul, "Add new entity to work queue clientId [{0}] clientGroupId [{1}].",
                                newEntity.clientId, newEntity.clientGroupId);
                            addEntityToWorkQueue(newEntity, ref workQueueEntities, db);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception ends the diff at that point and is only logged, so entities queued
                // before the failure stay on the list.
                _debug.LogFunction(1, "TaskMgr.updateEntityToWorkQueue", 0ul, "ErrorString [Exception while checking for entity change in update schedule.]");
            }
        }
    }
}
