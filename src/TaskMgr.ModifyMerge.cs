/*
 * Folds a partial task-modify request into the task as stored, so anything the caller left out
 * keeps its stored value. fillMissingInfo merges associations, app groups, security, alert, names
 * and subtasks, changing both the request and the stored TaskInfo in place.
 * fillMissingAssociations takes a different approach: it compares request and stored associations
 * exactly, and rebuilds the request list from the new entries plus the stored TmAssocEntity rows
 * that are not being removed. InsertAlert and InsertSecurityEntity then write the alert and the
 * security settings for the task id, and report security results through the shared _error object.
 */
using System;
using System.Collections.Generic;
using CV.WebServer.Services;
using CV.WebServer.Handlers;
using System.Transactions;
using CvEntitiesMsg;
using TMMsgMsg;
using CVWebLibStandard;
using EvExternalCppSharp;

namespace EvTaskMgrManaged
{
    public partial class TaskMgr : CVWebHandlerBase
    {
        /// <summary>
        /// Treats each request list as edit instructions against the stored task and fills unsent
        /// fields from it. Both arguments are changed, and afterwards the request often refers to
        /// the same list objects as origTaskInfo.
        /// </summary>
        private static void fillMissingInfo(ModifyTaskReq taskReq, TaskInfo origTaskInfo)
        {           

            // EV_ADD and EV_WIZARD_ADD skip this block, so their associations, security and alert
            // stay as sent; every other operation is treated as an edit of the stored task.
            if (taskReq.taskInfo.taskOperation != TModifyOperationType.EV_ADD && taskReq.taskInfo.taskOperation != TModifyOperationType.EV_WIZARD_ADD)
            {
                if (taskReq.taskInfo.associations != null)
                {                    
                    foreach (GenericEntity associaton in taskReq.taskInfo.associations)
                    {
                        // An entry sent without flags counts as an include.
                        if(associaton.flags == null)
                            { associaton.flags = new EntityFlags(); associaton.flags.include = true; }

                        // When the stored list is null or empty the entry is simply appended.
                        // After that first append Count is above zero, so later entries in the
                        // same request go through matching: with no stored entries and two
                        // identical request entries, the second one updates the first instead of
                        // being added again.
                        if (origTaskInfo.associations != null && origTaskInfo.associations.Count>0)
                        {
                            // The full-key match compares every id; entityId counts only for
                            // stored entries of type 158.
                            GenericEntity existedEntity = origTaskInfo.associations.Find(a => a.clientGroupId == associaton.clientGroupId && 
                            a.clientId == associaton.clientId && a.applicationId == associaton.applicationId && 
                            a.instanceId == associaton.instanceId && a.backupsetId == associaton.backupsetId && 
                            a.subclientId == associaton.subclientId && a.storagePolicyId == associaton.storagePolicyId && 
                            a.copyId == associaton.copyId && a.srmReportSet == associaton.srmReportSet && 
                            a.srmReportType == associaton.srmReportType && 
                            a.trackingPolicyId == associaton.trackingPolicyId && a.mediaAgentId == associaton.mediaAgentId && 
                            a.agentlessPolicyId == associaton.agentlessPolicyId && a.workflowId == associaton.workflowId && 
                            a.sidbStoreId == associaton.sidbStoreId && a.libraryId == associaton.libraryId && 
                            a.policyId == associaton.policyId && ((int)a._type_ != 158 || a.entityId == associaton.entityId));

                            // If the full key differs, the first stored entry with the same
                            // subclientId is used instead, provided the request's subclientId is
                            // above 0.
                            if (existedEntity == null && associaton.subclientId > 0)
                            {
                                existedEntity = origTaskInfo.associations.Find(a => a.subclientId == associaton.subclientId);
                            }
                           
                            // Example: a stored entry marked include and a request entry with the
                            // same key marked exclude=true, include=false. The stored entry's
                            // flags are overwritten and nothing is added.
                            if (associaton.flags.include == true || associaton.flags.exclude == true)
                            {
                                 if(existedEntity == null)
                                {
                                    origTaskInfo.associations.Add(associaton);
                                }
                                else
                                {
                                    if(existedEntity.flags == null)
                                        { existedEntity.flags = new EntityFlags(); }
                                    existedEntity.flags.exclude = associaton.flags.exclude;
                                    existedEntity.flags.include = associaton.flags.include;
                                }
                            }
                            // A delete only removes a matched stored entry; a delete for an entity
                            // not stored does nothing, unless include was also set, in which case
                            // the entry was just added above.
                            if(associaton.flags.deleted == true && existedEntity != null)
                            {
                                origTaskInfo.associations.Remove(existedEntity);
                            }
                        }
                        else
                        {
                            if(origTaskInfo.associations == null) { origTaskInfo.associations = new List<GenericEntity>(); }
                            origTaskInfo.associations.Add(associaton);
                        }
                    }

                    // From here on the request and origTaskInfo share one list, so a change made
                    // through either object is seen by both.
                    taskReq.taskInfo.associations = origTaskInfo.associations;
                }
                else
                {
                   taskReq.taskInfo.associations = origTaskInfo.associations;
                }

                if(taskReq.taskInfo.appGroup != null)
                {
                   if(taskReq.taskInfo.appGroup.appGroups != null)
                   {
                        // App groups match on appGroupId alone. Unlike associations, a match's
                        // flags are never updated, and an entry flagged only exclude is not added.
                        foreach (IDAGroupEntity appGroups in taskReq.taskInfo.appGroup.appGroups)
                        {
                            if (appGroups.flags == null)
                            { appGroups.flags = new EntityFlags(); appGroups.flags.include = true; }

                            if (origTaskInfo.appGroup != null && origTaskInfo.appGroup.appGroups != null && origTaskInfo.appGroup.appGroups.Count > 0)
                            {
                                IDAGroupEntity existedEntity = origTaskInfo.appGroup.appGroups.Find(a => a.appGroupId == appGroups.appGroupId);                                
                                if (appGroups.flags.include == true && existedEntity == null)
                                {
                                    origTaskInfo.appGroup.appGroups.Add(appGroups);
                                }
                                if (appGroups.flags.deleted == true && existedEntity != null) //  delete
                                {
                                    origTaskInfo.appGroup.appGroups.Remove(existedEntity);
                                }                                
                            }
                            else
                            {
                                // Missing containers are created when needed, so the first entry
                                // always lands in a list.
                                if (origTaskInfo.appGroup == null) { origTaskInfo.appGroup = new AppGroupSelection();  }
                                if (origTaskInfo.appGroup.appGroups == null) { origTaskInfo.appGroup.appGroups = new List<IDAGroupEntity>(); }
                                origTaskInfo.appGroup.appGroups.Add(appGroups);
                            }
                        }
                   }

                    if (taskReq.taskInfo.appGroup.appTypes != null)
                    {
                        // App types follow the same rules, matched on appTypeId.
                        foreach (AgentTypeEntity appTypes in taskReq.taskInfo.appGroup.appTypes)
                        {
                            if (appTypes.flags == null)
                            { appTypes.flags = new EntityFlags(); appTypes.flags.include = true; }

                            if (origTaskInfo.appGroup != null && origTaskInfo.appGroup.appTypes != null  && origTaskInfo.appGroup.appTypes.Count > 0)
                            {
                                AgentTypeEntity existedEntity = origTaskInfo.appGroup.appTypes.Find(a => a.appTypeId == appTypes.appTypeId);
                                if (appTypes.flags.include == true && existedEntity == null)
                                {                                      
                                        origTaskInfo.appGroup.appTypes.Add(appTypes);
                                }
                                if (appTypes.flags.deleted == true && existedEntity != null) // delete
                                {                                    
                                        origTaskInfo.appGroup.appTypes.Remove(existedEntity);
                                }                                
                            }
                            else
                            {
                                if (origTaskInfo.appGroup == null) { origTaskInfo.appGroup = new AppGroupSelection(); }
                                if (origTaskInfo.appGroup.appTypes == null) { origTaskInfo.appGroup.appTypes = new List<AgentTypeEntity>(); }
                                origTaskInfo.appGroup.appTypes.Add(appTypes);
                            }
                        }
                    }

                    // The request's AppGroupSelection is replaced by the stored one. Only its two
                    // lists carry over, through the merge above; any other fields set on the
                    // request object are dropped.
                    taskReq.taskInfo.appGroup = origTaskInfo.appGroup;
                }
                else
                {
                    taskReq.taskInfo.appGroup = origTaskInfo.appGroup;
                }
                
                // A null security or alert means it was not sent, so the stored value is used.
                if(taskReq.taskInfo.task.taskSecurity == null)
                {
                    taskReq.taskInfo.task.taskSecurity = origTaskInfo.task.taskSecurity;
                }

                if(taskReq.taskInfo.task.alert == null)
                {
                    taskReq.taskInfo.task.alert = origTaskInfo.task.alert;
                }

                // If the name was given only on the nested task entity, it is copied to the
                // top-level taskName.
                if(taskReq.taskInfo.task.task != null && 
                    !string.IsNullOrEmpty(taskReq.taskInfo.task.task.taskName) && string.IsNullOrEmpty(taskReq.taskInfo.task.taskName))
                {
                    taskReq.taskInfo.task.taskName = taskReq.taskInfo.task.task.taskName;
                }

            }
            else if (taskReq.taskInfo.taskOperation == TModifyOperationType.EV_WIZARD_ADD)
            {
                // A wizard add keeps its own appGroup when one was sent; otherwise it takes the
                // stored one.
                if(taskReq.taskInfo.appGroup == null)
                {
                    taskReq.taskInfo.appGroup = origTaskInfo.appGroup;                    
                }
            }

            // Runs after the branch above. For an admin task that is adding subtasks, this fills
            // the task identity and the description from the stored task.
            if (taskReq.taskInfo.taskOperation == TModifyOperationType.EV_ADD_SUBTASKS && taskReq.taskInfo.task != null &&
                taskReq.taskInfo.task.taskType == TaskType.Admin_Task && origTaskInfo.task != null && 
                origTaskInfo.task.task != null)
            {
                // If the nested task entity is missing, a new one is built from the stored task id
                // and name.
                if(taskReq.taskInfo.task.task == null)
                {
                    taskReq.taskInfo.task.task = new TaskEntity();
                    taskReq.taskInfo.task.task.taskId = origTaskInfo.task.task.taskId;
                    taskReq.taskInfo.task.task.taskName = origTaskInfo.task.task.taskName;                    
                }

                // The test looks at the stored nested name, but both the stored top-level name and
                // the stored nested name are copied.
                if(string.IsNullOrEmpty(taskReq.taskInfo.task.taskName) && !string.IsNullOrEmpty(origTaskInfo.task.task.taskName))
                {
                    taskReq.taskInfo.task.taskName = origTaskInfo.task.taskName;
                    taskReq.taskInfo.task.task.taskName = origTaskInfo.task.task.taskName;
                }

                // The description is copied only while isdescriptionSet is false, so a request
                // with that flag set keeps an empty description.
                if (string.IsNullOrEmpty(taskReq.taskInfo.task.description) && 
                    !string.IsNullOrEmpty(origTaskInfo.task.description) && 
                    taskReq.taskInfo.task.isdescriptionSet == false)
                    taskReq.taskInfo.task.description = origTaskInfo.task.description;
                }


            // A null subtask list means none were sent, and the stored list is used as is.
            if (taskReq.taskInfo.subTasks == null)
            {
                taskReq.taskInfo.subTasks = origTaskInfo.subTasks;
            } else
            {
                // Added for using wizard4 with add association, which is a merge function
                if (taskReq.taskInfo.taskOperation != TModifyOperationType.EV_ADD || taskReq.taskInfo.subTasks.Count == 0)
                {

                    // EV_ADD with a non-empty list keeps the request's subtasks untouched. An
                    // EV_ADD with an empty list, and every other operation, merges with the stored
                    // subtasks.
                    foreach (SubTaskInfo subTask in taskReq.taskInfo.subTasks)
                    {
                        // Id and name come from the nested subTask entity when present, otherwise
                        // from the flat fields.
                        int subTaskId = subTask.subTask.subTask != null ? subTask.subTask.subTask.subtaskId : subTask.subTask.subTaskId;
                        string subTaskName = subTask.subTask.subTask != null ? subTask.subTask.subTask.subtaskName : subTask.subTask.subTaskName;

                        // Lookup order is: nested id first, then flat id, then, only when the id
                        // is 1 or less, a non-empty stored name. Example: a request subtask with
                        // id 0 named "Daily" matches stored id 7 named "Daily" through the name
                        // test.
                        SubTaskInfo result = origTaskInfo.subTasks.Find(s => s.subTask.subTask != null && s.subTask.subTask.subtaskId == subTaskId);

                        if (result == null)
                            result = origTaskInfo.subTasks.Find(s => s.subTask.subTaskId == subTaskId || (subTaskId <= 1 && !string.IsNullOrEmpty(s.subTask.subTaskName) && s.subTask.subTaskName.CompareTo(subTaskName) == 0));

                        if (result != null)
                        {
                            // Each field the request left null is taken from the matched stored
                            // subtask.
                            if (subTask.pattern == null)
                                subTask.pattern = result.pattern;

                            // Need to make sure the options are not null
                            if (subTask.options == null)
                                subTask.options = result.options;

                            if (subTask.subTask == null)
                                subTask.subTask = result.subTask;

                            // for subtask updates the external modules must be passing in something => need to put a workaround for fact that external modules are not doing this.
                            if (subTask.subTask.subTask == null && result.subTask.subTask != null)
                                subTask.subTask.subTask = result.subTask.subTask;

                            if (string.IsNullOrEmpty(subTask.subTask.subTaskName) && !string.IsNullOrEmpty(result.subTask.subTaskName))
                                subTask.subTask.subTaskName = result.subTask.subTaskName;

                            // The name is never left null; an empty string stands for no name.
                            if (string.IsNullOrEmpty(subTask.subTask.subTaskName))
                                subTask.subTask.subTaskName = "";

                            if (result.subTask != null)
                            {
                                // operationType and subTaskType always come from the stored
                                // subtask, so a request cannot change them for an existing
                                // subtask.
                                subTask.subTask.operationType = result.subTask.operationType;
                                subTask.subTask.subTaskType = result.subTask.subTaskType;
                            }
                        }
                    }

                    // Reverse pass: every stored subtask the request does not mention is appended.
                    // A request naming one of three stored subtasks therefore ends up with all
                    // three.
                    foreach (SubTaskInfo subTask in origTaskInfo.subTasks)
                    {
                        int subTaskId = subTask.subTask.subTask != null ? subTask.subTask.subTask.subtaskId : subTask.subTask.subTaskId;
                        string subTaskName = subTask.subTask.subTask != null ? subTask.subTask.subTask.subtaskName : subTask.subTask.subTaskName;

                        // On this side the name fallback applies when the request's nested id is 1
                        // or less. It needs the flat name to be non-empty and compares the nested
                        // name.
                        SubTaskInfo result = taskReq.taskInfo.subTasks.Find(s => s.subTask.subTask != null && (s.subTask.subTask.subtaskId == subTaskId || (s.subTask.subTask.subtaskId <= 1 && !string.IsNullOrEmpty(s.subTask.subTaskName) && s.subTask.subTask.subtaskName.CompareTo(subTaskName) == 0)));

                        if (result == null)
                            result = taskReq.taskInfo.subTasks.Find(s => s.subTask.subTaskId == subTaskId || (s.subTask.subTaskId <= 1 && !string.IsNullOrEmpty(s.subTask.subTaskName) && s.subTask.subTaskName.CompareTo(subTaskName) == 0));

                        if (result == null)
                            taskReq.taskInfo.subTasks.Add(subTask);
                        else
                        {
                            // A matched request entry marked MODIFY_SUBTASKS is removed from the
                            // request list; any other matched entry stays.
                            if (taskReq.taskInfo != null && TModifyOperationType.MODIFY_SUBTASKS == result.subTaskOperation)
                                taskReq.taskInfo.subTasks.Remove(result);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns the request associations into the final set. The result is the request entries
        /// that have no exact stored match, plus every stored TmAssocEntity row whose stored
        /// association was not dropped.
        /// </summary>
        private void fillMissingAssociations(ModifyTaskReq taskReq, TaskInfo origTaskInfo, CV.WebServer.Services.TmTask task)
        {
            List<GenericEntity> associatonsToInsert = new List<GenericEntity>();
            List<GenericEntity> associatonsToDelete = new List<GenericEntity>();

            // When nothing is stored, there is nothing to delete and every request entry counts as
            // an insert.
            bool checkOrignalEntity = (origTaskInfo != null && origTaskInfo.associations != null);

            bool checkNewEntity = false;

            if (taskReq != null && taskReq.taskInfo != null && taskReq.taskInfo.associations != null)
            {

                checkNewEntity = true;
                foreach (GenericEntity associaton in taskReq.taskInfo.associations)
                {
                    GenericEntity existedEntity = null;
                    if (checkOrignalEntity)
                    {
                        // An exact match takes the whole key plus seaDataSourceId, planId and
                        // type, and needs the flags to agree. Both must be null, or both present
                        // with equal include and exclude; flags present on one side only never
                        // match.
                        existedEntity = origTaskInfo.associations.Find(a => a.clientGroupId == associaton.clientGroupId &&
                        a.clientId == associaton.clientId && a.applicationId == associaton.applicationId &&
                        a.instanceId == associaton.instanceId && a.backupsetId == associaton.backupsetId &&
                        a.subclientId == associaton.subclientId && a.storagePolicyId == associaton.storagePolicyId &&
                        a.copyId == associaton.copyId && a.srmReportSet == associaton.srmReportSet &&
                        a.srmReportType == associaton.srmReportType &&
                        a.trackingPolicyId == associaton.trackingPolicyId && a.mediaAgentId == associaton.mediaAgentId &&
                        a.agentlessPolicyId == associaton.agentlessPolicyId && a.workflowId == associaton.workflowId &&
                        a.sidbStoreId == associaton.sidbStoreId && a.libraryId == associaton.libraryId &&
                        a.policyId == associaton.policyId && a.seaDataSourceId == associaton.seaDataSourceId &&
                        a.planId == associaton.planId && (a._type_ == associaton._type_) 
                        && ((a.flags == null && associaton.flags == null) || 
                        ((a.flags != null && associaton.flags != null) && (a.flags.include == associaton.flags.include && a.flags.exclude == associaton.flags.exclude))));
                    }
                    // If only the flags changed, the request entry becomes an insert and its
                    // stored counterpart becomes a delete.
                    if (existedEntity == null)
                    {
                        associatonsToInsert.Add(associaton);
                    }
                }
            }

            if (checkOrignalEntity)
            {
                foreach (GenericEntity associaton in origTaskInfo.associations)
                {
                    GenericEntity existedEntity = null;
                    // When the request sent no associations, every stored entry becomes a delete
                    // candidate.
                    if (checkNewEntity)
                    {
                        existedEntity = taskReq.taskInfo.associations.Find(a => a.clientGroupId == associaton.clientGroupId &&
                        a.clientId == associaton.clientId && a.applicationId == associaton.applicationId &&
                        a.instanceId == associaton.instanceId && a.backupsetId == associaton.backupsetId &&
                        a.subclientId == associaton.subclientId && a.storagePolicyId == associaton.storagePolicyId &&
                        a.copyId == associaton.copyId && a.srmReportSet == associaton.srmReportSet &&
                        a.srmReportType == associaton.srmReportType &&
                        a.trackingPolicyId == associaton.trackingPolicyId && a.mediaAgentId == associaton.mediaAgentId &&
                        a.agentlessPolicyId == associaton.agentlessPolicyId && a.workflowId == associaton.workflowId &&
                        a.sidbStoreId == associaton.sidbStoreId && a.libraryId == associaton.libraryId &&
                        a.policyId == associaton.policyId && a.seaDataSourceId == associaton.seaDataSourceId && 
                        a.planId == associaton.planId && (a._type_ == associaton._type_)
                        && ((a.flags == null && associaton.flags == null) ||
                        ((a.flags != null && associaton.flags != null) && (a.flags.include == associaton.flags.include && a.flags.exclude == associaton.flags.exclude))));
                    }
                    if (existedEntity == null)
                    {
                        associatonsToDelete.Add(associaton);
                    }
                }
            }

            // At this point the request list holds only the inserts.
            if (taskReq != null && taskReq.taskInfo != null)
                taskReq.taskInfo.associations = associatonsToInsert;

            // Example: request {A,B}, stored {B,C}, rows {B,C}. The inserts are {A} and the
            // deletes are {C}; row B is appended and row C is skipped, so the request ends with
            // {A,B}.
            if (task.TmAssocEntities != null)
                foreach (TmAssocEntity associaton in task.TmAssocEntities)
                {
                    // Field names differ between the two types. ApptypeId maps to applicationId,
                    // PolicyId to storagePolicyId and LogMonitoringPolicyId to policyId; entityId
                    // may equal either seaDataSourceId or planId. Only exclude is compared, as
                    // Exclude > 0, and include is not compared.
                    GenericEntity eToDelete = associatonsToDelete.Find(a => a.clientGroupId == associaton.ClientGroupId &&
                    a.clientId == associaton.ClientId && a.applicationId == associaton.ApptypeId &&
                    a.instanceId == associaton.InstanceId && a.backupsetId == associaton.BackupsetId &&
                    a.subclientId == associaton.SubclientId && a.storagePolicyId == associaton.PolicyId &&
                    a.copyId == associaton.CopyId && a.srmReportSet == associaton.SrmReportSet &&
                    a.srmReportType == associaton.SrmReportType &&
                    a.trackingPolicyId == associaton.TrackingPolicyId && a.mediaAgentId == associaton.MediaAgentId &&
                    a.agentlessPolicyId == associaton.AgentlessPolicyId && a.workflowId == associaton.WorkflowId &&
                    a.sidbStoreId == associaton.SidbStoreId && a.libraryId == associaton.LibraryId &&
                    (int)a.policyId == associaton.LogMonitoringPolicyId && (a.seaDataSourceId == associaton.entityId || a.planId == associaton.entityId) &&
                    ((int)a._type_ == associaton.AssocType)  && ((a.flags == null && associaton.Exclude == 0) ||
                        ((a.flags != null) && (a.flags.exclude == (associaton.Exclude > 0) ))));

                    if (eToDelete == null)
                    {
                        GenericEntity associatonToAdd = new GenericEntity();
                        // The new GenericEntity is passed by ref and filled from the stored row.
                        copyAssociationToEntity(associaton, ref associatonToAdd);
                        taskReq.taskInfo.associations.Add(associatonToAdd);
                    }
                }
        }

        /// <summary>
        /// Links an alert to the task only when one with a non-zero id was sent; otherwise it only
        /// logs.
        /// </summary>
        private void InsertAlert(ModifyTaskReq taskReq, CV.WebServer.Services.TmTask taskObj, ICVTMDataContext db, CommServDBORMContext dbContext)
        {
            if (taskReq.taskInfo.task.alert != null && taskReq.taskInfo.task.alert.alertId != 0)
            {
                _debug.LogFunction(3, "TaskMgr.ModifyAlert", 0, string.Format("Adding alertId [{0}]", taskReq.taskInfo.task.alert.alertId));
                // The alert id is narrowed to int and written for the task within the given
                // dbContext.
                db.TM_setAlert(taskObj.TaskId, (int)taskReq.taskInfo.task.alert.alertId, dbContext);
            }
            else
            {
                _debug.LogFunction(5, "TaskMgr.ModifyAlert", 0, "AlertId is 0, nothing to insert");
            }
        }

        /// <summary>
        /// Applies up to two security updates for the task, each through its own
        /// EntityPropertiespManagedCppSharp created with the current UserId and LocaleId. Results
        /// are reported through _error rather than returned.
        /// </summary>
        private void InsertSecurityEntity(ModifyTaskReq taskReq, CV.WebServer.Services.TmTask taskObj, TaskInfo taskInfo)
        {
            if (taskReq.taskInfo.task.taskSecurity != null)
            {
                string xmlExtraInfo = "";
                string xmlSecurity = "";
                string xmlSecurityMaster = "";
                string outBuf = "";
                GenericEntity tmpEntity = new GenericEntity();
                EntityPropertiespManagedCppSharp ep = new EntityPropertiespManagedCppSharp(UserId, LocaleId);

                // The extra-info XML carries only the task id, wrapped in a subtask entity.
                tmpEntity.subtask = new SubtaskEntity();
                tmpEntity.subtask.taskId = taskObj.TaskId;

                xmlExtraInfo = XmlManagedMsg.XMLEncoder.encode(tmpEntity);
                // The request's taskSecurity is sent as the master value, and the taskInfo
                // argument's taskSecurity as the other one.
                xmlSecurityMaster = XmlManagedMsg.XMLEncoder.encode(taskReq.taskInfo.task.taskSecurity);
                xmlSecurity = XmlManagedMsg.XMLEncoder.encode(taskInfo.task.taskSecurity);

                // The call's result code and output buffer are stored in the shared _error for the
                // caller to check.
                _error.ErrorCode = ep.setSecurity(xmlExtraInfo, xmlSecurity, xmlSecurityMaster, ref outBuf);
                _error.ErrorString = outBuf;

                if (_error.ErrorCode != ErrorCode.errorCode.success)
                {
                    _debug.LogFunction(1, "TaskMgr.InsertSecurityEntity", 0, "Failed when setting security with error message [{0}], [{1}]", _error.ErrorCode, _error.ErrorString);
                }
                else
                {
                    _debug.LogFunction(5, "TaskMgr.InsertSecurityEntity", 0, "Finished setting security with error message [{0}], [{1}]", _error.ErrorCode, _error.ErrorString);
                
                }
            }

            // This runs whether or not the first call failed, so _error ends up holding the
            // outcome of the last call made.
            if (taskReq.taskInfo.task.securityAssociations != null)
            {
                EntityPropertiespManagedCppSharp ep = new EntityPropertiespManagedCppSharp(UserId, LocaleId);
                string outBuf = "";
                string xmlSecurityAssociations = "";
                
                xmlSecurityAssociations = XmlManagedMsg.XMLEncoder.encode(taskReq.taskInfo.task.securityAssociations);
                // The boolean is true only when the request was initiated from General_Admin.
                _error.ErrorCode = ep.setSecurityNew(xmlSecurityAssociations, taskReq.taskInfo.task.initiatedFrom == TMMsgMsg.InitFromType.General_Admin, 35 /* EV_TASK_FIRST */, taskObj.TaskId, ref outBuf);

                _error.ErrorString = outBuf;
                // The output here also goes into DisplayErrorString, which the taskSecurity call
                // above does not set.
                _error.DisplayErrorString = outBuf;

                if (_error.ErrorCode != ErrorCode.errorCode.success)
                {
                    _debug.LogFunction(1, "TaskMgr.InsertSecurityEntity", 0, "Failed when setting security associations with error message [{0}]", _error.ErrorString);
                }
                else
                {
                    _debug.LogFunction(5, "TaskMgr.InsertSecurityEntity", 0, "Finished setting security associations with error message [{0}]", _error.ErrorString);
                    
                }
            }

            // When neither security value was sent, nothing is called and _error is left
            // unchanged.
            if (taskReq.taskInfo.task.taskSecurity == null && taskReq.taskInfo.task.securityAssociations == null)
            {
                _debug.LogFunction(5, "TaskMgr.InsertSecurityEntity", 0, "Security entity is missing, nothing to add");
            }
        }
    }
}
