/*
 * Builds and reconciles the lists of entities a task works on. addEntityToWorkQueue adds entities
 * to a work-queue list, one entry per client/client-group pair, and expands plan-typed entities
 * through Util. InsertEntity and InsertWorkflowEntity merge incoming request entities into a
 * task's stored association lists, which are passed by ref and changed in place. InsertAssocFilter
 * rebuilds a task's application group and type filters from a ModifyTaskReq and records an error
 * on invalid ids.
 */
using System.Collections.Generic;
using System.Linq;
using TMMsgMsg;
using CV.WebServer.Services;
using CV.WebServer.Handlers;
using System.Net.Http;
using System;
using System.Xml.Linq;
using System.Transactions;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Security;
using CvEntitiesMsg;
using CVWebLibStandard;

namespace EvTaskMgrManaged
{
    public partial class TaskMgr : CVWebHandlerBase
    {
        /// <summary>
        /// Adds an entity to the work queue unless an entry with the same clientId and
        /// clientGroupId is already there. Each path that reaches a queue change sets the
        /// addToWorkQueue flag; a duplicate leaves both the list and the flag untouched.
        /// </summary>
        private void addEntityToWorkQueue(GenericEntity entity, ref List<GenericEntity> workQueueEntities, CommServDBORMContext db)
        {
            GenericEntity existing = null;

            // On an empty list no lookup runs, so existing stays null and a non-158 entity is
            // always added.
            if (workQueueEntities.Count > 0 && (int)entity._type_ != 158)
            {
                existing = (from e in workQueueEntities where ((e.clientId == entity.clientId) && (e.clientGroupId == entity.clientGroupId)) select e).FirstOrDefault();
            }
            else if ((int)entity._type_ == 158)
            {
                // Type 158 entities, whose planId is used here, never go through the duplicate
                // check or get queued themselves; Util.AddPlanAssociatedEntities adds to the list
                // using db, the only use of db in this method.
                Util util = new Util();
                util.AddPlanAssociatedEntities(entity.planId, ref workQueueEntities, db);
                addToWorkQueue = true;
                return;
            }

            if (existing == null)
            {
                // The queued entry is a new object holding only the ids below, not the incoming
                // entity.
                GenericEntity newEntity = new GenericEntity();
                addToWorkQueue = true;
                // A client group id is copied only for a group-only entity; for clientId 5 and
                // clientGroupId 7, only clientId 5 is copied.
                if (entity.clientGroupId > 0 && entity.clientId == 0)
                {
                    newEntity.clientGroupId = entity.clientGroupId;
                }

                if (entity.clientId > 0)
                {
                    newEntity.clientId = entity.clientId;
                }
                _debug.LogFunction(3, "TaskMgr.addEntityToWorkQueue", 0,
                    "Add to work queue list clientId [{0}] clientGroupId [{1}].", newEntity.clientId, newEntity.clientGroupId);
                workQueueEntities.Add(newEntity);
            }
        }

        /*
         * will need copyEntityToAssociation() to copy entity to task association for update
         */
        private void InsertEntity(List<GenericEntity> newEntities, ref List<TmAssocEntity> oldEntities)
        {
            // assuming ordered association
            int oldCount = oldEntities.Count;
            // Pairs entities with existing associations by position: new entity i overwrites old
            // association i, so a different order in the request rewrites different rows. With 3
            // old and 5 new, the first 3 are updated and 2 are appended; with 5 old and 3 new, the
            // first 3 are updated and the last 2 are removed.
            int newCount = newEntities.Count;

            // replace
            if (oldCount == newCount)
            {
                int entityCount = 0;
                foreach (GenericEntity entity in newEntities)
                {
                    TmAssocEntity oldEntity = oldEntities[entityCount];
                    copyEntityToAssociation(entity, ref oldEntity);
                    entityCount++;
                }
            }
            // appending new entity
            else if (oldCount < newCount)
            {
                int entityCount = 0;
                foreach (GenericEntity entity in newEntities)
                {
                    // Positions already present are updated in place; only the surplus entities
                    // fall through to build new associations.
                    if (entityCount < oldCount)
                    {
                        TmAssocEntity oldEntity = oldEntities[entityCount];
                        copyEntityToAssociation(entity, ref oldEntity);
                        entityCount++;
                        continue;
                    }
                    // Flags fall back to 0 when the entity has no flags object, and Exclude is 1
                    // only when flags exist and exclude is true.
                    TmAssocEntity newEntity = new TmAssocEntity()
                    {
                        ApptypeId = entity.applicationId,
                        AssocType = (int)entity._type_,
                        BackupsetId = entity.backupsetId,
                        ClientGroupId = entity.clientGroupId,
                        ClientId = entity.clientId,
                        CopyId = entity.copyId,
                        Created = Util.GetUnixTime(DateTime.Now),
                        Flags = entity.flags == null ? 0 : entity.flags.getEntityFlagsasInt(),
                        InstanceId = entity.instanceId,
                        PolicyId = entity.storagePolicyId,
                        SrmReportSet = entity.srmReportSet,
                        SrmReportType = entity.srmTemplateId,
                        SubclientId = entity.subclientId,
                        TrackingPolicyId = entity.trackingPolicyId,
                        MediaAgentId = entity.mediaAgentId,
                        AgentlessPolicyId = entity.agentlessPolicyId,
                        WorkflowId = (int)entity.workflowId,
                        Exclude = (byte)(entity.flags != null && entity.flags.exclude == true ? 1 : 0),
                        SidbStoreId = entity.sidbStoreId,
                        LibraryId = entity.libraryId,
                        LogMonitoringPolicyId = (int)entity.policyId
                    };

                    // entityId takes seaDataSourceId for type 132, planId for type 158, and 0 for
                    // any other type.
                    switch (newEntity.AssocType)
                    {
                        case 132:
                            newEntity.entityId = entity.seaDataSourceId;
                            break;
                        case 158:
                            newEntity.entityId = entity.planId;
                            break;
                        default:
                            newEntity.entityId = 0;
                            break;
                    }

                    oldEntities.Add(newEntity);
                }
            }
            // removing unused old entities
            else if (oldCount > newCount)
            {
                int entityCount = 0;
                foreach (GenericEntity entity in newEntities)
                {
                    TmAssocEntity oldEntity = oldEntities[entityCount];
                    copyEntityToAssociation(entity, ref oldEntity);
                    entityCount++;
                }
                // After the loop entityCount equals newCount, so this removes everything past the
                // last updated position. An empty new list removes every old association.
                oldEntities.RemoveRange(entityCount, oldCount - newCount);
            }

        }

        /// <summary>
        /// Merges workflow associations by key, WorkflowId plus EntityTitle, compared with
        /// string.Compare (case-sensitive, current culture), not by position. Stored associations
        /// whose key is absent from the request are left as they are.
        /// </summary>
        private void InsertWorkflowEntity(List<workflowAssociation> newEntities, ref List<TmAssocWorkFlowEntity> oldEntities)
        {
            int oldCount = oldEntities.Count;
            int newCount = newEntities.Count;

            foreach (workflowAssociation workflowAssociation in newEntities)
            {
                var workflow = workflowAssociation.workflow;
                TmAssocWorkFlowEntity existingOldEntity = oldEntities.Find(a => a.WorkflowId == (int)workflow.workflowId && string.Compare(a.EntityTitle, workflowAssociation.workflowTitle) == 0);
                // A missing flags object counts as include, so the association is created or
                // updated.
                if (workflow.flags == null || (workflow.flags != null && workflow.flags.include == true))
                {
                    if (existingOldEntity == null)
                    {
                        // No match by key, so a new association is built and appended.
                        existingOldEntity = new TmAssocWorkFlowEntity()
                        {
                            AssocType = (int)workflow._type_,
                            Created = Util.GetUnixTime(DateTime.Now),
                            Modified = 0,
                            Flags = workflow.flags == null ? 0 : workflow.flags.getEntityFlagsasInt(),
                            Exclude = (byte)(workflow.flags != null && workflow.flags.exclude == true ? 1 : 0),
                            WorkflowId = (int)workflow.workflowId,
                            ClientId = (int)workflow.clientId,
                            EntityTitle = workflowAssociation.workflowTitle,
                            WorkflowOption = workflowAssociation.workflowJobOptions
                        };
                        oldEntities.Add(existingOldEntity);
                    }
                    else
                    {
                        copyWorkflowEntityToAssociation(workflowAssociation, ref existingOldEntity);
                    }
                }
                else if (workflow.flags != null && workflow.flags.deleted == true)
                {
                    // Reached only when flags exist with include not true and deleted true. If no
                    // association matched, existingOldEntity is null and nothing is removed.
                    // Entries whose flags have neither include nor deleted set are skipped.
                    oldEntities.Remove(existingOldEntity);
                }
            }

        }

        /// <summary>
        /// Replaces all filters on taskData with those in the request: application groups first,
        /// then application types. Returns true when every id is positive, including when either
        /// list is missing.
        /// </summary>
        private Boolean InsertAssocFilter(ModifyTaskReq taskReq, TmTask taskData)
        {
            // Clearing first makes the request the full filter set. It also means an early return
            // leaves only the filters added before the failure.
            taskData.TmAssocFilter.Clear();
            if (taskReq.taskInfo.appGroup == null || taskReq.taskInfo.appGroup.appGroups == null)
            {
                _debug.LogFunction(4, "TaskMgr.InsertAssocFilter", 0, "Task does not have any appgroup filter.", Array.Empty<object>());
            }
            else
            {
                foreach (IDAGroupEntity groupEntity in taskReq.taskInfo.appGroup.appGroups)
                {                   
                    // The first id of 0 or less stops the whole method. For appGroups ids [3, 0],
                    // a filter for 3 is added, 0 sets error code 587204223, and appTypes are never
                    // processed.
                    if (groupEntity.appGroupId <= 0)
                    {
                        _error.ErrorCode = 587204223;
                        _error.ErrorString = string.Format("Invalid application group [{0}] [{1}].", groupEntity.appGroupId, groupEntity.appGroupName);
                        _error.LogError("TaskMgr.InsertAssocFilter", _error.ErrorString);
                        return false;
                    }
                    TmAssocFilter filter = new TmAssocFilter()
                    {
                        FilterType = (int)AssocFilterTypeConst.appGroup,
                        FilterValue = groupEntity.appGroupId
                    };
                    taskData.TmAssocFilter.Add(filter);
                }
            }

            if (taskReq.taskInfo.appGroup == null || taskReq.taskInfo.appGroup.appTypes == null)
            {
                _debug.LogFunction(4, "TaskMgr.InsertAssocFilter", 0, "Task does not have any appId filter.", Array.Empty<object>());
            }
            else
            {
                foreach (AgentTypeEntity agentTypeEntity in taskReq.taskInfo.appGroup.appTypes)
                {
                    // Same rule as for groups; any group filters added earlier remain on taskData
                    // when this returns false.
                    if (agentTypeEntity.appTypeId <= 0)
                    {
                        _error.ErrorCode = 587204223;
                        _error.ErrorString = string.Format("Invalid application type [{0}] [{1}].", agentTypeEntity.appTypeId, agentTypeEntity.appTypeName);
                        _error.LogError("TaskMgr.InsertAssocFilter", _error.ErrorString);
                        return false;
                    }
                    TmAssocFilter filter = new TmAssocFilter()
                    {
                        FilterType = (int)AssocFilterTypeConst.appType,
                        FilterValue = agentTypeEntity.appTypeId
                    };
                    taskData.TmAssocFilter.Add(filter);
                }
            }
            return true;
        }

    }
}
