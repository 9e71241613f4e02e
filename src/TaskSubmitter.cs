/*
 * Decides whether an administrative sub-task should produce a job, narrows the entities it should
 * act on, and records a job request before passing the entities to the six-argument SubmitAdminJob
 * overload. Entities come from TM_GetAdminEntity, from the caller's inputAssociations, or from
 * task.TmAssocEntities. They then pass through operation-window, holiday, exclusion,
 * input-matching and per-operation checks, any of which can end the run early. Archive lifecycle,
 * alert next-run-time and log-monitoring sub-tasks never create a job request here: they queue
 * work to the thread pool or update the database directly, then return. Results are reported
 * through instance fields such as errorCode, errorString, displayErrorString, jobId and jobIdList
 * rather than a return value, and any exception is caught and turned into bException, an error
 * code and, for database exceptions, dbExceptionOccurred.
 */
using CV.WebServer.Handlers;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using CV.WebServer.Services;

namespace EvTaskMgrManaged
{
    using CvEntitiesMsg;
    using System.Xml.Linq;
    using EvExternalCppSharp;

    partial class TaskSubmitter : CVWebHandlerBase, IDisposable
    {
        /// <summary>
        /// Handles one sub-task run. predecessor is passed unchanged to every per-entity
        /// submission, and inputAssociations, when non-empty, both supplies entities and restricts
        /// the entities found elsewhere. Every early return leaves the instance fields as they
        /// stand at that point, so callers must read errorCode and errorString to learn what
        /// happened. A normal return can mean a job was created, a job was already running, or the
        /// run was skipped on purpose (for example a holiday or a continuous schedule with no
        /// rows), sometimes with no error set.
        /// </summary>
        private void SubmitAdminJob(TmSubTask subTask, long predecessor, List<GenericEntity> inputAssociations)
        {
            // All steps run inside this try, including database writes, native calls and XML
            // parsing, so a failure is logged and turned into the error fields instead of reaching
            // the caller. The rethrow inside the job-id lookup further down also ends up in the
            // catch at the bottom of this method.
            try
            {
                // Filled only by the Backup and AUDIT_DDB_LIBRARY branches, which decode the
                // sub-task's XML options into it; every other path leaves it empty.
                TMMsgMsg.JobOption option = new TMMsgMsg.JobOption();
                // Assigned in both arms of the OSC/else split near the end, so it holds a saved
                // request whenever the final dispatch calls are reached.
                TmJobRequest jobRequest;
                // These locals receive the out values of IsHoliday. Only the per-entity holiday
                // check copies them into the instance fields of the same names; the task-level
                // check leaves those fields unchanged.
                String holidayName = "";
                int holidayId = 0;
                // Set to true only when TM_GetAdminEntity returns at least one row. It later
                // decides whether the aux copy and verification branches rebuild the generic list,
                // and whether the final dispatch submits one job per generic entity or one job per
                // TmAssocEntity AssocId.
                bool TMScheduleExists = false;
                // Two parallel lists are kept: filteredAssociations holds TmAssocEntity rows and
                // filteredGenericAssociations holds the matching GenericEntity rows. Later steps
                // filter both together, so a change to one filter usually needs the same change to
                // the other.
                List<TmAssocEntity> filteredAssociations = new List<TmAssocEntity>();
                List<GenericEntity> filteredGenericAssociations = new List<GenericEntity>();

                // A null argument is replaced with an empty list so the many Count checks below
                // need no null tests. Only the local parameter changes; the caller's variable
                // still holds null.
                if (inputAssociations == null)
                {
                    inputAssociations = new List<GenericEntity>();
                }

                debug.LogFunction(DebugLevel3, "TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Getting association for taskId [{0}] with subTaskId [{1}]", taskid, subTask.SubTaskId);
                // assocs is the working set before exclusion and holiday filtering. It may be
                // replaced by task.TmAssocEntities.ToList(), which builds a separate list, so
                // clearing or rebuilding assocs later leaves the task's own collection untouched.
                List<TmAssocEntity> assocs = new List<TmAssocEntity>();
                // Whether the sub-task options mark a data analytics sub-task. Such sub-tasks skip
                // the operation window check below. When the schedule table returns no rows, they
                // also stop if any input or task associations exist.
                bool isMediaAgentType = Util.isDataAnalyticsSubTask(subTask.TmSubTaskOptions);
                // True for GUI-initiated runs and for IMMEDIATE tasks. The SnapBackupCopy branch
                // uses it to pick its log level and to decide whether an empty result should set
                // an error code for the caller.
                bool initFromGuiOrManual = (initFrom == initFromConst.GUI || task.TaskType == (int)(TMMsgMsg.TaskType.IMMEDIATE));

                //Operation Window is not validated for Mediaagent Manage or Upgrade job
                if (isMediaAgentType == false)
                {
                    // A nonzero code means the operation window does not allow the job to start
                    // now. The code stays in errorCode and is turned into localized text below, so
                    // the caller gets both the event and its wording.
                    errorCode = CheckAdminOpWindow(subTask, Db, null);
                    if (errorCode != 0)
                    {
                        AppMgrCppSharp.EVEventCppSharp evEvent = new AppMgrCppSharp.EVEventCppSharp();
                        String eventString = "";
                        // evPrintf writes the text for errorCode in the task's locale into
                        // eventString through the ref parameter; that text is appended to
                        // errorString.
                        evEvent.evPrintf((uint)errorCode, ref eventString, 1024, LocaleId);
                        errorString = string.Format("Do not start job for taskId [{0}] since Operation window has flag to not start job. {1}", taskid, eventString);
                        debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, errorString);
                        return;
                    }
                }

                // The result has three cases, handled separately below: a non-empty list, an empty
                // list, and null. Rows mean the schedule's own entities are used. An empty or null
                // result falls back to the caller's input entities or the task's stored
                // associations.
                List<TM_AdminEntity> adminEntities = GetService<ICVTMDataContext>().TM_GetAdminEntity(taskid, subTask.SubTaskId, (int)initFrom, Db);
                if (adminEntities != null)
                {
                    if (adminEntities.Count > 0)
                    {
                        TMScheduleExists = true;
                        if (filteredGenericAssociations == null)
                        {
                            filteredGenericAssociations = new List<GenericEntity>();
                        }

                        // Each schedule row is copied into both shapes: the TmAssocEntity goes to
                        // assocs and the GenericEntity goes to filteredGenericAssociations, so at
                        // this point the two lists have the same order and length. Some fields are
                        // renamed on the way. The row's appId becomes SubclientId/subclientId and
                        // appTypeId becomes ApptypeId/applicationId. The row's policyId becomes
                        // storagePolicyId on the generic side, and logMonitoringPolicyId lands in
                        // the generic entity's policyId.
                        foreach (var assoc in adminEntities)
                        {
                            TmAssocEntity tmAssoc = new TmAssocEntity();
                            GenericEntity genericAssoc = new GenericEntity();
                            tmAssoc.PolicyId = assoc.policyId;
                            tmAssoc.CopyId = assoc.copyId;
                            tmAssoc.SrmReportSet = assoc.srmReportSet;
                            tmAssoc.SrmReportType = assoc.srmReportType;
                            tmAssoc.TrackingPolicyId = assoc.trackingPolicyId;
                            tmAssoc.MediaAgentId = assoc.mediaAgentId;
                            tmAssoc.AgentlessPolicyId = assoc.agentLessPolicyId;
                            tmAssoc.WorkflowId = assoc.workFlowId;
                            tmAssoc.SidbStoreId = assoc.sidbStoreId;
                            tmAssoc.LibraryId = assoc.libraryId;
                            tmAssoc.LogMonitoringPolicyId = assoc.logMonitoringPolicyId;
                            tmAssoc.ClientGroupId = assoc.clientGroupId;
                            tmAssoc.ClientId = assoc.clientId;
                            tmAssoc.ApptypeId = assoc.appTypeId;
                            tmAssoc.InstanceId = assoc.instanceId;
                            tmAssoc.BackupsetId = assoc.backupsetId;
                            tmAssoc.SubclientId = assoc.appId;

                            genericAssoc.storagePolicyId = assoc.policyId;
                            genericAssoc.copyId = assoc.copyId;
                            genericAssoc.srmReportSet = assoc.srmReportSet;
                            genericAssoc.srmReportType = assoc.srmReportType;
                            genericAssoc.trackingPolicyId = assoc.trackingPolicyId;
                            genericAssoc.mediaAgentId = assoc.mediaAgentId;
                            genericAssoc.agentlessPolicyId = assoc.agentLessPolicyId;
                            // workFlowId and logMonitoringPolicyId are cast to the generic
                            // entity's unsigned field types. entityId, entityType and dataSourceId
                            // are copied only to the generic side.
                            genericAssoc.workflowId = (uint)assoc.workFlowId;
                            genericAssoc.sidbStoreId = assoc.sidbStoreId;
                            genericAssoc.libraryId = assoc.libraryId;
                            genericAssoc.policyId = (ulong)assoc.logMonitoringPolicyId;
                            genericAssoc.clientGroupId = assoc.clientGroupId;
                            genericAssoc.clientId = assoc.clientId;
                            genericAssoc.applicationId = assoc.appTypeId;
                            genericAssoc.instanceId = assoc.instanceId;
                            genericAssoc.backupsetId = assoc.backupsetId;
                            genericAssoc.subclientId = assoc.appId;
                            genericAssoc.entityId = assoc.entityId;
                            genericAssoc.entityType = assoc.entityType;
                            genericAssoc.dataSourceId = assoc.dataSourceId;

                            debug.LogFunction(DebugLevel2, "TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Adding entity for taskId [{0}] with subTaskId [{1}] policyId [{2}] copyId [{3}] srmReportSet [{4}] srmReportType [{5}] trackingPolicyId [{6}] MediaAgentId [{7}] agentlessPolicyId [{8}] workflowId [{9}]\r\n" +
                                              "                                               storeId [{10}] libaryId [{11}] policyId [{12}] clientGroupId [{13}] clientId [{14}] apptypeId [{15}] instanceId [{16}] backupsetId [{17}] subclientId [{18}] entityId[{19}].",
                            taskid, subTask.SubTaskId, tmAssoc.PolicyId, tmAssoc.CopyId, tmAssoc.SrmReportSet, tmAssoc.SrmReportType, tmAssoc.TrackingPolicyId, tmAssoc.MediaAgentId, tmAssoc.AgentlessPolicyId, tmAssoc.WorkflowId, tmAssoc.SidbStoreId, tmAssoc.LibraryId, tmAssoc.LogMonitoringPolicyId,
                            tmAssoc.ClientGroupId, tmAssoc.ClientId, tmAssoc.ApptypeId, tmAssoc.InstanceId, tmAssoc.BackupsetId, tmAssoc.SubclientId, tmAssoc.entityId);
                            assocs.Add(tmAssoc);
                            filteredGenericAssociations.Add(genericAssoc);
                        }
                    }
                    else
                    {
                        // Empty list: the schedule table has no rows for this sub-task. The steps
                        // below decide whether to stop quietly or to fall back to other entity
                        // sources.
                        debug.LogFunction(DebugLevel3, "TaskSubmitter.SubmitAdminJob", runTimeAssocId, "TM_GetAdminEntity return empty list for taskId [{0}] with subTaskId [{1}]", taskid, subTask.SubTaskId);
                        // For ADMIN tasks, and for SCHEDULE tasks running AuxCopy, a continuous
                        // frequency on the first pattern association combined with no rows means
                        // there is nothing to process. The run stops without setting errorCode or
                        // errorString. Only the first pattern association is inspected, and an
                        // empty pattern list or a null pattern skips this check.
                        if (task.TaskType == (int)TMMsgMsg.TaskType.ADMIN ||
                           ((task.TaskType == (int)TMMsgMsg.TaskType.SCHEDULE) && (subTask.OperationType == (int)TMMsgMsg.PrimTaskOpType.AuxCopy)))
                        {
                            if (subTask.TmPatternAssocs.Count > 0 && subTask.TmPatternAssocs.ElementAt(0).Pattern != null &&
                                subTask.TmPatternAssocs.ElementAt(0).Pattern.FreqType == (int)(TMMsgMsg.frequency_type.CONTINUOUS))
                            {
                                debug.LogFunction(DebugLevel3, "TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Not processing continuous schedules since TM_GetAdminEntity returned empty list for taskId [{0}] with subTaskId [{1}]", taskid, subTask.SubTaskId);
                                return;
                            }
                        }
                        // For data analytics sub-tasks, having input or task associations while
                        // the table returned none is treated as a block. The log suggests the
                        // operation window is the cause, and the run stops with no error set. With
                        // no associations at all, the run continues with an empty set.
                        if (isMediaAgentType)
                        {
                            if (inputAssociations.Count > 0 || task.TmAssocEntities.Count > 0)
                            {
                                debug.LogFunction(DebugLevel1, "TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Not processing schedule since TM_GetAdminEntity returned empty list for taskId [{0}] with subTaskId [{1}]. Operation window for Commserve may block the job from running right now.", taskid, subTask.SubTaskId);
                                return;
                            }
                        }

                        // Input entities take precedence over the task's stored associations. They
                        // are converted into TmAssocEntity form and appended, so the stored
                        // associations are ignored whenever the caller passes anything.
                        if (inputAssociations.Count > 0)
                        {
                            assocs.AddRange(Util.ConvertGenericEntityListToAssocEntityList(inputAssociations));
                        }
                        else
                        {
                            // If the task has exactly one stored association and its type is
                            // CVClCloudVolume, it is treated as unusable and assocs stays empty.
                            // With zero stored associations, or with two or more, all of them are
                            // taken, whatever their types.
                            bool bValidAssoc = true;
                            if (1 == task.TmAssocEntities.Count)
                            {
                                bValidAssoc = !(task.TmAssocEntities.ElementAt(0).AssocType == (int)TMMsgMsg.EntityType.CVClCloudVolume);
                            }
                            if (bValidAssoc)
                                assocs = task.TmAssocEntities.ToList();
                        }
                    }
                }
                else
                {
                    // A null result falls back the same way as an empty one, but the
                    // continuous-schedule, data analytics and cloud-volume checks are not applied
                    // on this path.
                    debug.LogFunction(DebugLevel3, "TaskSubmitter.SubmitAdminJob", runTimeAssocId, "TM_GetAdminEntity return null list for taskId [{0}] with subTaskId [{1}]", taskid, subTask.SubTaskId);
                    if (inputAssociations.Count > 0)
                    {
                        assocs.AddRange(Util.ConvertGenericEntityListToAssocEntityList(inputAssociations));
                    }
                    else
                    {
                        assocs = task.TmAssocEntities.ToList();
                    }
                }

                // An ADMIN task with no entities has nothing to act on, except ACTIVITY_CONTROL,
                // which may run without associations. errorString is set here but errorCode is
                // left as it was.
                if ((int)TMMsgMsg.TaskType.ADMIN == task.TaskType && assocs.Count == 0 &&
                    subTask.OperationType != (int)TMMsgMsg.PrimTaskOpType.ACTIVITY_CONTROL)
                {
                    errorString = string.Format("Nothing will be run. No associations are set for taskId [{0}]", taskid);
                    debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Nothing will be run. No associations are set for taskId [{0}]", taskid);
                    return;
                }

                // Task-level holiday check, done only when checkForHoliday is set. IsHoliday is
                // called with both ids zero, unlike the per-entity check below, which passes a
                // tracking policy id. A hit sends an alert naming the holiday with the current
                // assocs and stops the run.
                if (checkForHoliday && IsHoliday(0, 0, out holidayName, out holidayId))
                {
                  SendHolidayAlert(subTask, "TaskSubmitter.SubmitAdminJob", holidayName, assocs.ToList());
                    return;
                }

                foreach (TmAssocEntity filteredAssoc in assocs)
                {
                    // Entities with Exclude equal to 1 are left out of filteredAssociations but
                    // stay in assocs.
                    if (filteredAssoc.Exclude != 1)
                    {
                        // Per-entity holiday check, only for entities with a positive
                        // TrackingPolicyId. A hit copies the holiday id and name into the instance
                        // fields and sends an alert with the task's full stored association list
                        // rather than assocs. It then stops the whole sub-task, not just this
                        // entity, so entities already added to filteredAssociations are dropped
                        // too.
                        if (filteredAssoc.TrackingPolicyId > 0 &&
                            checkForHoliday && IsHoliday(0, filteredAssoc.TrackingPolicyId, out holidayName, out holidayId))
                        {
                            this.holidayId = holidayId;
                            this.holidayName = holidayName;
                           SendHolidayAlert(subTask, "TaskSubmitter.SubmitAdminJob", holidayName, task.TmAssocEntities.ToList());
                            return;
                        }
                        filteredAssociations.Add(filteredAssoc);
                    }
                }

                // Automatic WorkflowExec runs use the caller's entities as the generic list,
                // replacing anything built from schedule rows. The variable now refers to the
                // caller's own list object, not a copy.
                if (subTask.OperationType == (int)TMMsgMsg.PrimTaskOpType.WorkflowExec && initFrom == initFromConst.automatic)
                {
                    filteredGenericAssociations = inputAssociations;
                }


                // When the caller supplied entities, all three lists are narrowed to members that
                // match at least one input entity. For example, if assocs holds A, B and C and
                // only B matches any input, assocs becomes just B, and filteredAssociations keeps
                // B only if B was not excluded. TmAssocEntity rows are compared with
                // DoesGenericEntityMatchToAssocEntity, and generic rows with
                // DoesGenericEntityMatch.
                if (inputAssociations.Count > 0)
                {
                    debug.LogFunction(DebugLevel3, "TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Further filtering entities from input associations for taskId [{0}] with subTaskId [{1}]", taskid, subTask.SubTaskId);
                    // assocs is emptied and refilled, so the same list object is kept.
                    // filteredAssociations and filteredGenericAssociations are reassigned to new
                    // lists instead, which also ends any sharing with the caller's list set above.
                    List<TmAssocEntity> tempFilteredAssocs = assocs.Where(x => inputAssociations.Where(y => Util.DoesGenericEntityMatchToAssocEntity(x, y)).ToList().Count > 0).ToList();
                    assocs.Clear();
                    foreach (TmAssocEntity assoc in tempFilteredAssocs)
                    {
                        assocs.Add(assoc);
                    }

                    filteredAssociations = filteredAssociations.Where(x => inputAssociations.Where(y => Util.DoesGenericEntityMatchToAssocEntity(x, y)).ToList().Count > 0).ToList();
                    filteredGenericAssociations = filteredGenericAssociations.Where(x => inputAssociations.Where(y => Util.DoesGenericEntityMatch(x, y)).ToList().Count > 0).ToList();
                }

                // Archive lifecycle runs create no job request in this method. Each entity is
                // handed to ProcessWorkFlow on a thread-pool thread, and the method returns
                // without waiting for those work items or learning how they end.
                if (subTask.OperationType == (int)TMMsgMsg.SchOperationType.ARCHIVELIFECYCLE)
                {
                    if ((int)TMMsgMsg.TaskType.ADMIN == task.TaskType && adminEntities != null)
                    {
                        // For ADMIN tasks the workflow options come from each schedule entity, not
                        // the sub-task option used below.
                        foreach (var jobToSubmit in adminEntities)
                        {
                            // The rows come straight from adminEntities, so the Exclude flag and
                            // the input-entity narrowing above do not apply to this path. Each
                            // WorkflowData holds the values these fields have at queue time,
                            // including the row's own workflow option string.
                            ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessWorkFlow), new WorkflowData
                            {
                                _clientId = jobToSubmit.clientId,
                                _workflowId = jobToSubmit.workFlowId,
                                _workflowOptions = jobToSubmit.workflowOption,
                                _userId = userId,
                                _initFrom = (int)initFrom,
                                _localeId = LocaleId,
                                _subTaskId = subTaskid,
                                _taskId = taskid,
                                _sequenceNumber = sequenceNumber,
                                _taskType = subTask.Task.TaskType,
                                _jobId = jobId
                            });
                        }

                        return;
                    }


                    // Non-ADMIN lifecycle runs share one workflow option string and one alert
                    // subscription string, both read from the sub-task options, across all
                    // entities.
                    string workFlowOptions = Util.GetOptionString(subTask.TmSubTaskOptions, (long)TMMsgMsg.TMOption.PARAM_L_WORKFLOW_OP);
                    string subscriptionInfo = Util.GetOptionString(subTask.TmSubTaskOptions, (long)TMMsgMsg.TMOption.PARAM_S_ALERT_SUBSCRIPTION);

                    // Only entities that survived exclusion and input matching are queued here. An
                    // empty filteredAssociations queues nothing, and the method still returns.
                    foreach (var assocToSubmit in filteredAssociations)
                    {
                        // For IMMEDIATE tasks each entity gets a new job id from TM_GetNextJobId.
                        // The id is stored in the jobId field and added to jobIdList so the caller
                        // can report every id. Other task types pass whatever jobId the field
                        // already holds.
                        long? wfJobId = 0;

                        if ((int)TMMsgMsg.TaskType.IMMEDIATE == subTask.Task.TaskType)
                        {
                            try
                            {
                                wfJobId = GetService<ICVTMDataContext>().TM_GetNextJobId(Db);
                                jobId = wfJobId.Value;
                                debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Passing jobId to workflow [{0}]", jobId);
                                debug.LogFunction(1, "TaskSubmitter.SubmitAdminJob", 0, string.Format("Got Workflow JobId [{0}]", jobId));
                                jobIdList.Add(jobId.ToString());
                            }
                            catch (System.Exception e)
                            {
                                debug.LogFunction(5, "TaskSubmitter.SubmitAdminJob", 0, SQlwriter.GetStringBuilder().ToString());
                                Util.LogException("TaskSubmitter.SubmitAdminJob", runTimeAssocId, errorString, e);
                                // The rethrow is caught by the outer handler of this method, which
                                // sets bException and the error fields. Work items queued for
                                // earlier entities stay queued.
                                throw;
                            }
                        }

                        ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessWorkFlow), new WorkflowData
                        {
                            _clientId = assocToSubmit.ClientId,
                            _workflowId = assocToSubmit.WorkflowId,
                            _workflowOptions = workFlowOptions,
                            _userId = userId,
                            _initFrom = (int)initFrom,
                            _localeId = LocaleId,
                            _subTaskId = subTaskid,
                            _taskId = taskid,
                            _sequenceNumber = sequenceNumber,
                            _taskType = subTask.Task.TaskType,
                            _jobId = jobId,
                            _subscriptionInfo = subscriptionInfo,
                        });
                    }

                    return;
                }

                if (subTask.OperationType == (int)TMMsgMsg.TmOperationType.UPDATE_ALERT_NEXT_RUN_TIME)
                {
                    // With external alert ids present, only those alerts, of the given alert type,
                    // get a new next run time. An empty id string makes the sub-task update the
                    // task's custom queries instead. Either way the run ends without creating a
                    // job.
                    string alertIds = Util.GetOptionString(subTask.TmSubTaskOptions, (Int32)TMMsgMsg.TMOption.PARAM_S_EXTERNAL_ALERT_IDS);
                    int alertType = Util.GetOptionValue(subTask.TmSubTaskOptions, (Int32)TMMsgMsg.TMOption.PARAM_L_EXTERNAL_ALERT_TYPE);
                    if (alertIds.Length > 0)
                    {
                        debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Updating next Run Time for external entity alerts with Id [{0}] of type [{1}] for TaskId [{2}]", alertIds, alertType, taskid);
                        util.UpdateNextRunTimeForMetricsAlerts(alertIds, alertType, taskid, Db);
                    }
                    else
                    {
                        debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Updating next Run Time for custom queries for TaskId [{0}]", taskid);
                        util.UpdateNextRunTimeForCustomQueries(taskid, Db);
                    }
                    return;
                }

                if (subTask.OperationType == (int)TMMsgMsg.TmOperationType.GET_LOG_MONITORING_SEARCH_RESULTS)
                {
                    // Builds a LogMonitoringSearchOption from the sub-task options, checks that
                    // the creator may run it, encodes it to XML and queues
                    // ProcessLogMonitoringOperation with that XML. No job request row is written
                    // for this operation.
                    string queryXml = String.Empty;
                    TMMsgMsg.LogMonitoringSearchOption queryOp = new TMMsgMsg.LogMonitoringSearchOption();
                    TMMsgMsg.SearchInfoOption searchOption = new TMMsgMsg.SearchInfoOption();
                    searchOption.searchId = (ulong)(Util.GetOptionValue(subTask.TmSubTaskOptions, (Int32)TMMsgMsg.TMOption.PARAM_L_SEARCH_ID));
                    searchOption.appType = (TMMsgMsg.MonitoringApplicationType)(Util.GetOptionValue(subTask.TmSubTaskOptions, (Int32)TMMsgMsg.TMOption.PARAM_L_SEARCH_APP_TYPE));
                    searchOption.searchName = Util.GetOptionString(subTask.TmSubTaskOptions, (Int32)TMMsgMsg.TMOption.PARAM_S_SEARCH_NAME);

                    UserEntity creator = new UserEntity();
                    creator.userId = Util.GetOptionValue(subTask.TmSubTaskOptions, (Int32)TMMsgMsg.TMOption.PARAM_L_SEARCH_CREATOR);
                    searchOption.creator = creator;

                    searchOption.urlInfo = Util.GetOptionString(subTask.TmSubTaskOptions, (Int32)TMMsgMsg.TMOption.PARAM_S_SEARCH_URL_INFO);
                    searchOption.appType = (TMMsgMsg.MonitoringApplicationType)(Util.GetOptionLong(subTask.TmSubTaskOptions, (Int32)TMMsgMsg.TMOption.PARAM_L_SEARCH_APP_TYPE));
                    queryOp.search = searchOption;

                    queryOp.nonGalaxyMailIds = Util.GetOptionString(subTask.TmSubTaskOptions, (Int32)TMMsgMsg.TMOption.PARAM_S_SEARCH_NON_GALAXY_EMAIL_LIST);
                    queryOp.galaxyUsers = new List<UserEntity>();
                    // Each entry in this option list holds one user encoded as XML. The entries
                    // are decoded into galaxyUsers only after the permission check below passes.
                    List<TmSubTaskOptions> stos = Util.GetOptionStringList(subTask.TmSubTaskOptions, (Int32)TMMsgMsg.TMOption.PARAM_LS_SEARCH_GALAXY_USER_LIST);

                    queryOp.subTaskId = (ulong)(subTask.SubTaskId);

                    // The check uses the creator id and app type read above. A failing check
                    // returns without setting errorCode or errorString, so to the caller it looks
                    // like a quiet skip.
                    if (CanSendLMWebReport(searchOption.creator.userId, (int)(searchOption.appType), Db) == false)
                    {
                        debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "User [{0}] does not have at least 1 policy enabled or with Execute permission, not running the schedule", searchOption.creator.userId);
                        return;
                    }

                    debug.LogFunction(DebugLevel3, "TaskSubmitter.SubmitAdminJob", runTimeAssocId, "User [{0}] has at least 1 policy enabled or with Execute permission", searchOption.creator.userId);

                    // A null option list is allowed and leaves galaxyUsers as the empty list
                    // created above.
                    if (stos != null)
                    {
                        foreach (TmSubTaskOptions s in stos)
                        {
                            UserEntity user = new UserEntity();
                            XmlManagedMsg.XMLDecoder.ReadXml(s.Value, user);
                            queryOp.galaxyUsers.Add(user);
                        }
                    }

                    queryXml = XmlManagedMsg.XMLEncoder.encode(queryOp);
                    ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessLogMonitoringOperation), queryXml);

                    debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Got Log Monitoring search request");
                    return;
                }

                // A positive store id in the options later turns on the auto copy check for
                // AuxCopy and BackupCopy, even when the registry switch below is off. It also
                // gates the ContentIndexing and SnapBackupCopy checks.
                int sidbStoreOption = Util.GetOptionValue(subTask.TmSubTaskOptions, (Int32)TMMsgMsg.TMOption.PARAM_L_SIDB_STORE_Id);

                bool bCheckAuxCopyNeedsToRun = false;
                if (subTask.OperationType == (int)TMMsgMsg.PrimTaskOpType.AuxCopy)
                {
                    // The switch is on only when the registry value reads exactly "1". A missing
                    // value (empty string) or any other text leaves the check off. It is read only
                    // for AuxCopy sub-tasks.
                    string regValue = Util.readRegistry(Util.getFocus(), "CommServe", "checkAuxCopyNeedsToRun");
                    if (regValue != string.Empty)
                    {
                        bCheckAuxCopyNeedsToRun = (regValue.Equals("1"));
                    }
                }

                // For SCHEDULE and ADMIN tasks with a positive PARAM_RUN_WHAT, the native layer
                // decides which policy, copy and store combinations need verification.
                // filteredAssociations is then replaced by those combinations that are also part
                // of this schedule.
                if (subTask.OperationType == (int)TMMsgMsg.PrimTaskOpType.VERIFY_AUX_COPY)
                {
                    if (((int)TMMsgMsg.TaskType.SCHEDULE == task.TaskType) ||
                        ((int)TMMsgMsg.TaskType.ADMIN == task.TaskType))
                    {
                        AdminObjectApiManagedCppSharp ADMIN = new AdminObjectApiManagedCppSharp();
                        int value = Util.GetOptionValue(subTask.TmSubTaskOptions, (Int32)TMMsgMsg.TMOption.PARAM_RUN_WHAT);
                        if (value > 0)
                        {
                            GenericCopyEntityList genericEntityList = new GenericCopyEntityList();
                            AppMgrCppSharp.EVEventCppSharp evEvent = new AppMgrCppSharp.EVEventCppSharp();
                            String eventString = "";
                            // The native call returns XML listing the candidates. A null or empty
                            // result means the check itself failed: the native event id and its
                            // localized text go into the error fields, and the run stops.
                            String OutputString = ADMIN.doesAutoDDBVerifyTaskNeedToBeRunWithListOutput(taskid);
                            debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Checking if DDB Data Verification job needs to be run for taskId [{0}]", taskid);
                            if (string.IsNullOrEmpty(OutputString))
                            {
                                errorCode = ADMIN.getEventId();
                                evEvent.evPrintf((uint)errorCode, ref eventString, 1024, LocaleId);
                                errorString = string.Format("Failed to check if DDB Data Verification can be run for taskId [{0}]. {1}", taskid, eventString);
                                return;
                            }

                            XmlManagedMsg.XMLDecoder.ReadXml(OutputString, genericEntityList);
                            List<GenericCopyEntity> genericEntities = genericEntityList.auxCopyEntityList;
                            var auxCopyAssocsToRun = new List<TmAssocEntity>();

                            // A candidate with eventId 0 should run, but it is kept only if
                            // filteredAssociations holds a row with the same policy, copy and
                            // store ids. A nonzero eventId records that event as errorCode along
                            // with its reason, so after the loop errorCode holds the last
                            // rejection seen.
                            foreach (var entity in genericEntities)
                            {
                                if (entity.eventId == 0)
                                {
                                    // do not queue workflow if assoc with policyId and copyId is not part of the schedule

                                    var matchingAuxCopyAssoc = filteredAssociations.Find(x => x.PolicyId == entity.policyId && x.CopyId == entity.copyId && x.SidbStoreId == entity.sidbStoreId);
                                    if (matchingAuxCopyAssoc == null)
                                    {
                                        errorString = string.Format("Failed to find DDB Data Verification entity from associations for taskId [{0}] policyId[{1}] copyId [{2}] storeId [{3}].",
                                            taskid, entity.policyId, entity.copyId, entity.sidbStoreId);
                                        debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "{0}", errorString);
                                    }
                                    else
                                    {
                                        // The new rows carry only the store, policy and copy ids.
                                        // Other fields of the matched schedule row, such as
                                        // ClientId or AssocId, are not copied into them.
                                        auxCopyAssocsToRun.Add(new TmAssocEntity
                                        {
                                            SidbStoreId = entity.sidbStoreId,
                                            PolicyId = entity.policyId,
                                            CopyId = entity.copyId
                                        });
                                    }
                                }
                                else
                                {
                                    errorCode = entity.eventId;
                                    evEvent.evPrintf((uint)errorCode, ref eventString, 1024, LocaleId);
                                    errorString = string.Format("Do not run DDB Data Verification for taskId [{0}] policyId[{1}] copyId [{2}] storeId [{3}]. Reason: [{4}].", taskid, entity.policyId, entity.copyId, entity.sidbStoreId, eventString);
                                    debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "{0}", errorString);
                                }
                            }

                            // If no candidate is left and no rejection set an error, the native
                            // event id is fetched so the caller still gets a code, paired with a
                            // fixed message. Then the run stops.
                            if (auxCopyAssocsToRun.Count == 0)
                            {
                                if (errorCode == 0)
                                {
                                    errorCode = ADMIN.getEventId();
                                    evEvent.evPrintf((uint)errorCode, ref eventString, 1024, LocaleId);
                                    errorString = string.Format("DDB Data Verification job need not be run for taskId [{0}].", taskid);
                                }
                                debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "{0}", errorString);
                                return;
                            }

                            filteredAssociations.Clear();
                            filteredAssociations.AddRange(auxCopyAssocsToRun);

                            // When schedule rows exist, the generic list is narrowed to entries
                            // whose storagePolicyId, copyId and sidbStoreId match a kept
                            // candidate, so the per-entity dispatch sees the same set. Find
                            // returns the first match, so each candidate contributes at most one
                            // generic entity.
                            if (TMScheduleExists)
                            {
                                var genericAssocsToRun = new List<GenericEntity>();
                                foreach (var assoc in filteredAssociations)
                                {
                                    var matchingGenericAssoc = filteredGenericAssociations.Find(x => x.storagePolicyId == assoc.PolicyId && x.copyId == assoc.CopyId && x.sidbStoreId == assoc.SidbStoreId);
                                    if (matchingGenericAssoc == null)
                                    {
                                        errorString = string.Format("Failed to find DDB Data Verification entity from associations for taskId [{0}] policyId[{1}] copyId [{2}] storeId [{3}].",
                                            taskid, assoc.PolicyId, assoc.CopyId, assoc.SidbStoreId);
                                        debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "{0}", errorString);
                                    }
                                    else
                                    {
                                        genericAssocsToRun.Add(matchingGenericAssoc);
                                    }
                                }
                                filteredGenericAssociations.Clear();
                                filteredGenericAssociations.AddRange(genericAssocsToRun);
                            }
                        }
                        else
                        {
                            debug.LogFunction(DebugLevel3, "TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Not a DDB Data Verification schedule no need to check if schedule needs to run for taskId [{0}]", taskid);
                        }
                    }
                }

                // These checks run only when the store id option is positive or the registry
                // switch is on. Because the switch is read only for AuxCopy, the BackupCopy,
                // ContentIndexing and SnapBackupCopy branches are reached only when
                // sidbStoreOption is positive.
                if ((sidbStoreOption > 0) || bCheckAuxCopyNeedsToRun)
                {
                    AdminObjectApiManagedCppSharp ADMIN = new AdminObjectApiManagedCppSharp();
                    if ((subTask.OperationType == (int)TMMsgMsg.PrimTaskOpType.AuxCopy) ||
                        (subTask.OperationType == (int)TMMsgMsg.PrimTaskOpType.BackupCopy))
                    {
                        {
                            // Only the log text differs among these three cases. All of them use
                            // the same doesAutoCopyTaskNeedToBeRunWithOutputList call and the same
                            // filtering that follows.
                            if (sidbStoreOption > 0)
                            {
                                debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Checking if AuxCopy Auto Copy job needs to be run for taskId [{0}]", taskid);
                            }
                            else if (subTask.OperationType == (int)TMMsgMsg.PrimTaskOpType.BackupCopy)
                            {
                                debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Checking if Dash Copy job needs to be run for taskId [{0}]", taskid);
                            }
                            else
                            {
                                debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Checking if AuxCopy job needs to be run for taskId [{0}]", taskid);
                            }

                            GenericCopyEntityList genericEntityList = new GenericCopyEntityList();
                            AppMgrCppSharp.EVEventCppSharp evEvent = new AppMgrCppSharp.EVEventCppSharp();
                            String eventString = "";
                            String OutputString = ADMIN.doesAutoCopyTaskNeedToBeRunWithOutputList(taskid);
                            if (string.IsNullOrEmpty(OutputString))
                            {
                                errorCode = ADMIN.getEventId();
                                evEvent.evPrintf((uint)errorCode, ref eventString, 1024, LocaleId);
                                errorString = string.Format("Failed to check if aux copy can be run for taskId [{0}]. {1}", taskid, eventString);
                                return;
                            }

                            XmlManagedMsg.XMLDecoder.ReadXml(OutputString, genericEntityList);
                            List<GenericCopyEntity> genericEntities = genericEntityList.auxCopyEntityList;
                            var auxCopyAssocsToRun = new List<TmAssocEntity>();

                            foreach (var entity in genericEntities)
                            {
                                if (entity.eventId == 0)
                                {
                                    // do not queue workflow if assoc with policyId and copyId is not part of the schedule
                                    var matchingAuxCopyAssoc = filteredAssociations.Find(x => x.PolicyId == entity.policyId && x.CopyId == entity.copyId);
                                    if (matchingAuxCopyAssoc == null)
                                    {
                                        errorString = string.Format("Failed to find auxcopy entity from associations for taskId [{0}] policyId[{1}] copyId [{2}].",
                                            taskid, entity.policyId, entity.copyId);
                                        debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "{0}", errorString);
                                    }
                                    else
                                    {
                                        auxCopyAssocsToRun.Add(new TmAssocEntity
                                        {
                                            PolicyId = entity.policyId,
                                            CopyId = entity.copyId
                                        });
                                    }
                                }
                                else
                                {
                                    errorCode = entity.eventId;
                                    evEvent.evPrintf((uint)errorCode, ref eventString, 1024, LocaleId);
                                    errorString = string.Format("Do not run AuxCopy Auto Copy for taskId [{0}] policyId[{1}] copyId [{2}]. Reason: [{3}].", taskid, entity.policyId, entity.copyId, eventString);
                                    debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "{0}", errorString);
                                }
                            }

                            // Same ending as verification: an empty candidate set with no recorded
                            // rejection fetches the native event id for errorCode, and the run
                            // stops either way.
                            if (auxCopyAssocsToRun.Count == 0)
                            {
                                if (errorCode == 0)
                                {
                                    errorCode = ADMIN.getEventId();
                                    evEvent.evPrintf((uint)errorCode, ref eventString, 1024, LocaleId);
                                    errorString = string.Format("Auxcopy job need not be run for taskId [{0}].", taskid);
                                }
                                debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "{0}", errorString);
                                return;
                            }

                            filteredAssociations.Clear();
                            filteredAssociations.AddRange(auxCopyAssocsToRun);

                            if (TMScheduleExists)
                            {
                                var genericAssocsToRun = new List<GenericEntity>();
                                foreach (var assoc in filteredAssociations)
                                {
                                    // The generic list is narrowed by storagePolicyId and copyId
                                    // only, mirroring the matching rule used for candidates above.
                                    var matchingGenericAssoc = filteredGenericAssociations.Find(x => x.storagePolicyId == assoc.PolicyId && x.copyId == assoc.CopyId);
                                    if (matchingGenericAssoc == null)
                                    {
                                        errorString = string.Format("Failed to find auxcopy entity from associations for taskId [{0}] policyId[{1}] copyId [{2}].",
                                            taskid, assoc.PolicyId, assoc.CopyId);
                                        debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "{0}", errorString);
                                    }
                                    else
                                    {
                                        genericAssocsToRun.Add(matchingGenericAssoc);
                                    }
                                }
                                filteredGenericAssociations.Clear();
                                filteredGenericAssociations.AddRange(genericAssocsToRun);
                            }
                        }
                    }
                    else if (subTask.OperationType == (int)TMMsgMsg.PrimTaskOpType.ContentIndexing)
                    {
                        // The auto flag is read from PARAM_L_CI_ISINDEXINGFROMAUTO first, and from
                        // PARAM_L_CI_ISINDEXINGFROMAUTO_OPTIONS only if the first reads 0. The
                        // native need-to-run check runs only when both read 0; a nonzero value
                        // skips it and lets the run continue.
                        int isIndexingFromAuto = Util.GetOptionValue(subTask.TmSubTaskOptions, (int)TMMsgMsg.TMOption.PARAM_L_CI_ISINDEXINGFROMAUTO);
                        if(isIndexingFromAuto == 0)
                        {
                            isIndexingFromAuto = Util.GetOptionValue(subTask.TmSubTaskOptions, (int)TMMsgMsg.TMOption.PARAM_L_CI_ISINDEXINGFROMAUTO_OPTIONS);
                            debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Checking type of OfflineContentIndexing task. SubTaskOptionId [{0}] value [{1}]", (int)TMMsgMsg.TMOption.PARAM_L_CI_ISINDEXINGFROMAUTO_OPTIONS, isIndexingFromAuto);
                        }
                        else
                        {
                            debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Checking type of OfflineContentIndexing task. SubTaskOptionId [{0}]  value [{1}]", (int)TMMsgMsg.TMOption.PARAM_L_CI_ISINDEXINGFROMAUTO, isIndexingFromAuto);
                        }
                        
                        if (isIndexingFromAuto == 0)
                        {
                            debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Checking if OfflineContentIndexing Auto CI job needs to be run for taskId [{0}]", taskid);
                            // A false result stops the run with the native event id in errorCode
                            // and its localized text in errorString.
                            if (ADMIN.doesContentIndexingTaskNeedToRun(taskid) == false)
                            {
                                AppMgrCppSharp.EVEventCppSharp evEvent = new AppMgrCppSharp.EVEventCppSharp();
                                String eventString = "";
                                errorCode = ADMIN.getEventId();

                                evEvent.evPrintf((uint)errorCode, ref eventString, 1024, LocaleId);
                                errorString = string.Format("Do not run OfflineContentIndexing Auto CI for taskId [{0}]. {1}", taskid, eventString);
                                debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Do not run OfflineContentIndexing Auto CI for taskId [{0}]", taskid);
                                return;
                            }
                            else
                            {
                                debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Run OfflineContentIndexing Auto CI for taskId [{0}]", taskid);
                            }
                        }
                    }

                    else if (subTask.OperationType == (int)TMMsgMsg.PrimTaskOpType.SnapBackupCopy)
                    {
                        // GUI or immediate runs log the per-policy decisions at level 1 instead of
                        // 5.
                        int logLevel = 5;
                        if (initFromGuiOrManual)
                        {
                            logLevel = 1;
                        }
                        List<TmAssocEntity> arIds = new List<TmAssocEntity>();
                        // The loop runs over a copy because RemoveAll changes
                        // filteredAssociations in place.
                        arIds.AddRange(filteredAssociations);
                        foreach (var assoc in arIds)
                        {
                            // Each storage policy is checked separately. A policy that need not
                            // run is removed from both lists, by PolicyId and by storagePolicyId,
                            // so every row of that policy goes at once. A policy that appears in
                            // several rows is asked again for each row, even after its rows have
                            // been removed.
                            int archGrpId = assoc.PolicyId;
                            debug.LogFunction(logLevel, "TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Checking if Snap Backup Copy Auto Copy job needs to be run for taskId [{0}] storage policy [{1}]", taskid, archGrpId);
                            if (ADMIN.doesAutoSnapBackupCopyTaskNeedToBeRun(archGrpId) == false)
                            {
                                filteredAssociations.RemoveAll(x => x.PolicyId == archGrpId);
                                filteredGenericAssociations.RemoveAll(x => x.storagePolicyId == archGrpId);
                                debug.LogFunction(logLevel, "TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Do not run Snap Backup Copy Auto Copy for taskId [{0}] storage policy [{1}]", taskid, archGrpId);
                            }
                        }

                        // If every policy was removed, only GUI or immediate runs get an error
                        // code and message. Scheduled runs just log and stop.
                        if ((filteredAssociations.Count()) == 0)
                        {
                            if (initFromGuiOrManual)
                            {
                                errorCode = (int)TMMsgMsg.EventId.EvJmJOB_DONT_RUN_NO_ELIGIBLE_STORE_POLICY;
                                errorString = string.Format("No jobs will be triggered. No eligible storage policies found for backup copy for taskId [{0}]", taskid);
                            }
                            debug.LogFunction(logLevel, "TaskSubmitter.SubmitAdminJob", runTimeAssocId, "No jobs will be triggered. No eligible storage policies found for backup copy for taskId [{0}]", taskid);
                            return;
                        }
                    }
                }

                // This also covers VERIFY_AUX_COPY sub-tasks that skipped the native check,
                // because of task type or a non-positive PARAM_RUN_WHAT, and were left with no
                // entities after exclusion or input matching.
                if (subTask.OperationType == (int)TMMsgMsg.PrimTaskOpType.VERIFY_AUX_COPY &&
                    (filteredAssociations.Count()) == 0)
                {
                    errorString = string.Format("Nothing will be run. No associations are set for taskId [{0}]", taskid);
                    debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Nothing will be run. No associations are set for taskId [{0}]", taskid);
                    return;
                }

                // Backup sub-tasks decode their XML options and take the store id from the dedup
                // DB sync option when it is present, or 0 otherwise. Each remaining entity's copy
                // is checked against that store, and the first unsupported combination stops the
                // whole run with a specific event code.
                if (subTask.OperationType == (int)TMMsgMsg.PrimTaskOpType.Backup)
                {
                    AdminObjectApiManagedCppSharp ADMIN = new AdminObjectApiManagedCppSharp();
                    // Parsing and re-serializing through XElement means malformed option XML
                    // throws here, and the outer catch handles it.
                    XmlManagedMsg.XMLDecoder.ReadXml(XElement.Parse(subTask.TmSubTaskXmloptions.XmlValue).ToString(), option);
                    int sidbStoreId = 0;
                    if (option.adminOpts != null &&
                        option.adminOpts.dedupDBSyncOption != null)
                    {
                        sidbStoreId = option.adminOpts.dedupDBSyncOption.SIDBStoreId;
                    }

                    foreach (TmAssocEntity assoc in filteredAssociations)
                    {
                        int copyId = assoc.CopyId;
                        debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Checking for valid SIDB Version for taskid [{0}] copyId [{1}] SIDBStoreId [{2}]", taskid, copyId, sidbStoreId);
                        if (ADMIN.isValidSIDBVersion(copyId, sidbStoreId) == false)
                        {
                            errorCode = (int)TMMsgMsg.EventId.EV_JM_JOB_DONT_RUN_WORKFLOW_REP_ADDCANDIDATE_INVALID_SIDB_VERSION;
                            errorString = String.Format("Do not create deDup job for copyId [{0}] SIDBStoreId[{1}]. Version not supported", copyId, sidbStoreId);
                            debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Do not create deDup job for copyId [{0}] SIDBStoreId[{1}]. Version not supported", copyId, sidbStoreId);
                            return;
                        }
                    }
                }

                // Writes a GUI audit record for a library DDB operation, then lets the run
                // continue to job creation. The record holds the library id (0 when the option has
                // no library), the user, REMOVE or START (any operation value other than REMOVE is
                // recorded as START) and the library name or an empty string.
                if (subTask.OperationType == (int)TMMsgMsg.PrimTaskOpType.AUDIT_DDB_LIBRARY)
                {
                    EvGuiAuditCppSharp evGui = new EvGuiAuditCppSharp();
                    EvMessageContainerCppSharp evMessageSdt = new EvMessageContainerCppSharp();
                    XmlManagedMsg.XMLDecoder.ReadXml(XElement.Parse(subTask.TmSubTaskXmloptions.XmlValue).ToString(), option);
                    int libraryId = 0;
                    // adminOpts and libraryOption are not checked.
                    if (option.adminOpts.libraryOption.library != null)
                    {
                        libraryId = option.adminOpts.libraryOption.library.libraryId;
                    }

                    evGui.SetEntityParam((int)TMMsgMsg.LevelTag.LIBRARY_LEVEL, libraryId);
                    evGui.setGUIAuditOperation((int)TMMsgMsg.EventId.EvTmGuiAudit_LIBRARY_PROPERTIES_4555010, userId);
                    evMessageSdt.SetMessageID((int)TMMsgMsg.EventId.EvTmGuiAudit_LIBRARY_DDB_OPERATION_4555011, true);
                    evMessageSdt.push((option.adminOpts.libraryOption.operation == (TMMsgMsg.LibraryOperationType.REMOVE) ? TMMsgMsg.LibraryOperationType.REMOVE.ToString() : TMMsgMsg.LibraryOperationType.START.ToString()));
                    evMessageSdt.push(option.adminOpts.libraryOption.library?.libraryName ?? "");
                    evGui.addGUIAuditParam(evMessageSdt);
                    evGui.guiAudit();
                    evGui.Dispose();
                }

                // For recovery, removal and auto-discover-proxy operations, the VM options are
                // decoded into a VMProvisioningOption, encoded back to XML and checked by
                // VMP_ValidateVMJob against the user's quota. A nonzero result stops the run and
                // also sets displayErrorString. A null result, or any other operation value,
                // continues without a check.
                if (subTask.OperationType == (int)TMMsgMsg.PrimTaskOpType.VM_MANAGEMENT)
                {
                    int VMOperation = Util.GetOptionValue(subTask.TmSubTaskOptions, (Int32)TMMsgMsg.TMOption.PARAM_L_VM_OPERATION);
                    switch (VMOperation)
                    {
                        case (int)TMMsgMsg.VMOperationType.VIRTUAL_MACHINE_RECOVERY:
                        case (int)TMMsgMsg.VMOperationType.INSTANT_RECOVERY:
                        case (int)TMMsgMsg.VMOperationType.VMDK_RECOVERY:
                            {
                                TMMsgMsg.VMProvisioningOption vmProvisioningOption = new TMMsgMsg.VMProvisioningOption();
                                string jobOptionsXml = String.Empty;

                                // Each entry of this option list holds one VMOpReq encoded as XML.
                                // The decoded requests are sent together in one validation call.
                                List<TmSubTaskOptions> vmOptions = Util.GetOptionStringList(subTask.TmSubTaskOptions, (Int32)TMMsgMsg.TMOption.PARAM_LS_VM_MANAGEMENT_OPTIONS);
                                vmProvisioningOption.operationType = (TMMsgMsg.VMOperationType)VMOperation;
                                vmProvisioningOption.virtualMachineOption = new List<VMOpReq>();
                                foreach (TmSubTaskOptions vm in vmOptions)
                                {
                                    VMOpReq vmOpt = new VMOpReq();
                                    XmlManagedMsg.XMLDecoder.ReadXml(vm.Value, vmOpt);
                                    vmProvisioningOption.virtualMachineOption.Add(vmOpt);
                                }
                                // Only VMDK recovery attaches a virtual app entity, and only when
                                // PARAM_L_VIRTUALAPPID is nonzero.
                                if ((int)(TMMsgMsg.VMOperationType.VMDK_RECOVERY) == VMOperation)
                                {
                                    int vAppId = 0;
                                    vAppId = Util.GetOptionValue(subTask.TmSubTaskOptions, (Int32)TMMsgMsg.TMOption.PARAM_L_VIRTUALAPPID);
                                    debug.LogFunction("TaskSubmitter.SubmitAdminJob", 0, "Virtual AppId is = [{0}]", vAppId);
                                    if (0 != vAppId)
                                    {
                                        VirtualAppEntity vApp = new VirtualAppEntity();
                                        vApp.vAppId = vAppId;
                                        vmProvisioningOption.vAppEntity = vApp;
                                    }
                                }
                                jobOptionsXml = XmlManagedMsg.XMLEncoder.encode(vmProvisioningOption);
                                XElement JobOptions = XElement.Parse(jobOptionsXml);

                                debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Checking if user [{0}] has exceeded VM quota for taskId [{1}]", userId, taskid);
                                debug.LogFunction("TaskSubmitter.SubmitAdminJob", 0, "Using VMProvisioningOption = [{0}]", jobOptionsXml);

                                VMP_ValidateVmJobResult result = GetService<ICVTMDataContext>().VMP_ValidateVMJob(userId, task.LocaleId, JobOptions, Db);
                                if (result != null)
                                {
                                    errorCode = result.errorCode;
                                    errorString = result.errorString;
                                    if (errorCode != 0)
                                    {
                                        displayErrorString = errorString;
                                        debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Cannot start VM Provisioning job for userId [{0}]. Check quota failed with error [{1}].", userId, errorString);
                                        return;
                                    }
                                }

                                break;
                            }

                        case (int)TMMsgMsg.VMOperationType.VIRTUAL_MACHINE_REMOVAL:
                        {
                            TMMsgMsg.VMProvisioningOption vmProvisioningOption = new TMMsgMsg.VMProvisioningOption();
                            string jobOptionsXml = String.Empty;

                            // Removal reads PARAM_LS_VM_SNAP_OPTIONS instead and fills
                            // vmSnapOption with VMSnapOpReq entries rather than
                            // virtualMachineOption.
                            List<TmSubTaskOptions> vmOptions = Util.GetOptionStringList(subTask.TmSubTaskOptions, (Int32)TMMsgMsg.TMOption.PARAM_LS_VM_SNAP_OPTIONS);
                            vmProvisioningOption.operationType = (TMMsgMsg.VMOperationType)VMOperation;
                            vmProvisioningOption.vmSnapOption = new List<VMSnapOpReq>();
                            foreach (TmSubTaskOptions vm in vmOptions)
                            {
                                VMSnapOpReq vmOpt = new VMSnapOpReq();
                                XmlManagedMsg.XMLDecoder.ReadXml(vm.Value, vmOpt);
                                vmProvisioningOption.vmSnapOption.Add(vmOpt);
                            }
                            jobOptionsXml = XmlManagedMsg.XMLEncoder.encode(vmProvisioningOption);
                            XElement JobOptions = XElement.Parse(jobOptionsXml);

                            debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Checking if user [{0}] has exceeded VM quota for taskId [{1}]", userId, taskid);
                            debug.LogFunction("TaskSubmitter.SubmitAdminJob", 0, "Using VMProvisioningOption = [{0}]", jobOptionsXml);

                            VMP_ValidateVmJobResult result = GetService<ICVTMDataContext>().VMP_ValidateVMJob(userId, task.LocaleId, JobOptions, Db);
                            if (result != null)
                            {
                                errorCode = result.errorCode;
                                errorString = result.errorString;
                                if (errorCode != 0)
                                {
                                    displayErrorString = errorString;
                                    debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Cannot start VM Provisioning job for userId [{0}]. Check quota failed with error [{1}].", userId, errorString);
                                    return;
                                }
                            }

                            break;
                        }

                        case (int)TMMsgMsg.VMOperationType.AUTO_DISCOVER_PROXY:
                        {
                            // The lock is held from building the options until the result has been
                            // read, so submissions that lock the same object run this auto proxy
                            // quota check one at a time.
                            lock (autoProxyRequestLock)
                            {
                                TMMsgMsg.VMProvisioningOption vmProvisioningOption = new TMMsgMsg.VMProvisioningOption();
                                string jobOptionsXml = String.Empty;

                                List<TmSubTaskOptions> vmOptions = Util.GetOptionStringList(subTask.TmSubTaskOptions, (Int32)TMMsgMsg.TMOption.PARAM_LS_VM_MANAGEMENT_OPTIONS);
                                vmProvisioningOption.operationType = (TMMsgMsg.VMOperationType)VMOperation;
                                vmProvisioningOption.virtualMachineOption = new List<VMOpReq>();
                                foreach (TmSubTaskOptions vm in vmOptions)
                                {
                                    VMOpReq vmOpt = new VMOpReq();
                                    XmlManagedMsg.XMLDecoder.ReadXml(vm.Value, vmOpt);
                                    vmProvisioningOption.virtualMachineOption.Add(vmOpt);
                                }
                                jobOptionsXml = XmlManagedMsg.XMLEncoder.encode(vmProvisioningOption);
                                XElement JobOptions = XElement.Parse(jobOptionsXml);

                                debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Checking if user [{0}] has exceeded Auto Proxy VM quota for taskId [{1}]", userId, taskid);
                                debug.LogFunction("TaskSubmitter.SubmitAdminJob", 0, "Using VMProvisioningOption = [{0}]", jobOptionsXml);

                                VMP_ValidateVmJobResult result = GetService<ICVTMDataContext>().VMP_ValidateVMJob(userId, task.LocaleId, JobOptions, Db);
                                if (result != null)
                                {
                                    errorCode = result.errorCode;
                                    errorString = result.errorString;
                                    if (errorCode != 0)
                                    {
                                        displayErrorString = errorString;
                                        debug.LogFunction("TaskSubmitter.SubmitAdminJob", runTimeAssocId, "Cannot start AutoProxy Management job. Check quota failed with error [{0}][{1}].", errorCode, errorString);
                                        return;
                                    }
                                }
                            }

                            break;
                        }
                        default:
                            break;
                    }
                }

                // Automatic OSC and WorkflowExec runs go through TM_ProcessOSCRequest with the
                // caller's entities encoded as XML. That call may report a job that is already
                // running instead of a new one. All other runs simply insert one TmJobRequest row.
                if ((subTask.OperationType == (int)TMMsgMsg.PrimTaskOpType.OSC ||
                        subTask.OperationType == (int)TMMsgMsg.PrimTaskOpType.WorkflowExec) &&
                    initFrom == initFromConst.automatic)
                {
                    int? o_jobIsRunning = 0;
                    long? o_jobid = 0;
                    int? o_errorCode = 0;
                    string o_errorString = "";

                    //get entities
                    TMMsgMsg.OperationEntity operationEntity = new TMMsgMsg.OperationEntity();
                    operationEntity.associations = inputAssociations;
                    // For this path the generic list used for dispatch becomes the caller's
                    // entities, replacing any narrowing done above.
                    filteredGenericAssociations = inputAssociations;

                    String tmPubEntityProcessorString = XmlManagedMsg.XMLEncoder.encode(operationEntity);
                    XElement tmPubEntityProcessor = XElement.Parse(tmPubEntityProcessorString);

                    debug.LogFunction(1, "TaskSubmitter.SubmitAdminJob", 0, "Process OSC Request for subTaskId [{0}]", subTask.SubTaskId);

                    // The lock covers the stored procedure call, the job-id handling and both
                    // inserts, so submissions that lock the same object cannot interleave between
                    // the request and its TmJobs row.
                    lock (oscRequestLock)
                    {
                        debug.LogFunction(5, "TaskSubmitter.SubmitAdminJob", 0, "Process OSC Request input Entity XML: [{0}]", tmPubEntityProcessorString);
                        GetService<ICVTMDataContext>().TM_ProcessOSCRequest(taskid, subTask.SubTaskId, userId, tmPubEntityProcessor, ref o_jobIsRunning, ref o_jobid, ref  o_errorCode, ref o_errorString, Db);

                        debug.LogFunction(1, "TaskSubmitter.SubmitAdminJob", 0, "Process OSC Request output: o_jobIsRunning [{0}], jobId [{1}], errorCode [{2}], errorString [{3}]", o_jobIsRunning, o_jobid, o_errorCode, o_errorString);

                        errorCode = o_errorCode.Value;
                        errorString = o_errorString;
                        // A nonzero code stops the run, and errorString is rewritten to name
                        // runTimeAssocId around the procedure's own text.
                        if (errorCode != 0)
                        {
                            debug.LogFunction(1, "TaskSubmitter.SubmitAdminJob", runTimeAssocId, "ErrorString [{0}]", errorString);
                            debug.LogFunction(5, "TaskSubmitter.SubmitAdminJob", 0, SQlwriter.GetStringBuilder().ToString());
                            errorString = string.Format("Failed to submit OSC job for run time assoc id= {0} [{1}]", runTimeAssocId, errorString);
                            debug.LogFunction(1, "TaskSubmitter.SubmitAdminJob", runTimeAssocId, "ErrorString [{0}]", errorString);
                            return;
                        }

                        {
                            // With no error, the returned job id goes into jobId. If the procedure
                            // says that job is already running, its id is added to jobIdList and
                            // the run stops without writing any request rows.
                            if (o_errorCode == 0)
                            {
                                jobId = (int)o_jobid.Value;
                                if (o_jobIsRunning == 1)
                                {
                                    debug.LogFunction(1, "TaskSubmitter.SubmitAdminJob", 0, string.Format("Got OSC JobId [{0}]", jobId));
                                    jobIdList.Add(jobId.ToString());
                                    return;
                                }
                            }
                        }

                        debug.LogFunction(5, "TaskSubmitter.SubmitAdminJob", 0, "Process OSC Request jobId [{0}]", jobId);

                        // Otherwise a TmJobRequest row is saved first, which gives it its
                        // JobRequestId. A TmJobs row then records the OSC job id with that request
                        // id, NOT_STARTED status and no predecessor.
                        jobRequest = new TmJobRequest
                        {
                            Created = Util.GetUnixTime(DateTime.Now),
                            InitiatedFrom = (int)initFrom,
                            OperationType = subTask.OperationType,
                            SubTaskId = subTask.SubTaskId,
                            SubTaskType = subTask.SubTaskType,
                            TaskId = (int)taskid,
                            UserId = userId,
                            SubOperationType = subTask.SubOperationType,
                        };

                        Db.TmJobRequest.Add(jobRequest);

                        Db.SaveChanges();

                        debug.LogFunction(5, "TaskSubmitter.SubmitAdminJob", 0, "Process OSC Request jobId [{0}], jobRequestId [{1}]", jobId, jobRequest.JobRequestId);
                        TmJobs jobs = new TmJobs
                        {
                            JobId = jobId,
                            JobRequestId = jobRequest.JobRequestId,
                            Predecessor = 0,
                            Status = (int)TMMsgMsg.JobStatus.NOT_STARTED,
                            JobRequest = jobRequest
                        };

                        Db.TmJobs.Add(jobs);
                        Db.SaveChanges();

                        debug.LogFunction(1, "TaskSubmitter.SubmitAdminJob", 0, "Process OSC Request done");
                    }
                }
                else
                {
                    // On every other path, one TmJobRequest row is saved per sub-task run before
                    // dispatch, so all per-entity submissions below share this request.
                    jobRequest = new TmJobRequest
                    {
                        Created = Util.GetUnixTime(DateTime.Now),
                        InitiatedFrom = (int)initFrom,
                        OperationType = subTask.OperationType,
                        SubTaskId = subTask.SubTaskId,
                        SubTaskType = subTask.SubTaskType,
                        TaskId = (int)taskid,
                        UserId = userId,
                        SubOperationType = subTask.SubOperationType,
                    };

                    Db.TmJobRequest.Add(jobRequest);

                    Db.SaveChanges();
                }


                // With entities left and an operation other than OperationsReport, schedule-backed
                // runs submit once per generic entity and other runs once per TmAssocEntity.
                // Otherwise a single submission is made with the whole generic list, which may be
                // empty.
                if ((filteredAssociations.Count > 0) && (subTask.OperationType != (int)TMMsgMsg.PrimTaskOpType.OperationsReport))
                {
                    if(TMScheduleExists)
                    {
                        // Schedule-backed runs loop over the generic list, not
                        // filteredAssociations. filteredAssociations only decides whether this
                        // loop is entered at all.
                        foreach (GenericEntity genericAssoc in filteredGenericAssociations)
                        {
                            String fetchJobOpts = "";
                            // Only CrawlData fetches per-entity job options. Other operations pass
                            // an empty string here, while the non-schedule path below passes null.
                            if (subTask.OperationType == (int)TMMsgMsg.PrimTaskOpType.CrawlData)
                            {
                                fetchJobOpts = FetchEntityCrawlJobOptions(subTask, genericAssoc, Db);
                            }
                            /*
                             * special handling for auto aux copy (do sp workflow)
                             * oracle does not have copy id and hence genericAssoc.copyId=0, get it from input association
                             */
                            if (inputAssociations != null && inputAssociations.Count > 0 && genericAssoc.storagePolicyId > 0 && genericAssoc.copyId == 0)
                            {
                                // The first input entity with the same storage policy and a
                                // positive copy id supplies the value. If none is found, the copy
                                // id stays 0. The change is written onto the entity object itself.
                                var matchingGenericEntity = inputAssociations.Find(x => x.storagePolicyId == genericAssoc.storagePolicyId && x.copyId > 0);
                                if (matchingGenericEntity != null)
                                {
                                    genericAssoc.copyId = matchingGenericEntity.copyId;
                                }
                            }

                            // Each call gets a one-element list with AssocId 0, so every generic
                            // entity becomes its own submission under the shared jobRequest.
                            List<GenericEntity> genericAssocList = new List<GenericEntity>();
                            genericAssocList.Add(genericAssoc);
                            debug.LogFunction(DebugLevel4, "TaskSubmitter.SubmitAdminJob", 0, "Added storagepolicyId [{0}] copyId [{1}] clientGroupId [{2}] clientId [{3}] appId [{4}]",
                                genericAssoc.storagePolicyId, genericAssoc.copyId, genericAssoc.clientGroupId, genericAssoc.clientId, genericAssoc.subclientId);
                            SubmitAdminJob(subTask, predecessor, jobRequest, 0, genericAssocList, fetchJobOpts);
                        }
                    }
                    else
                    {
                        foreach (TmAssocEntity assocData in filteredAssociations)
                        {
                            // Non-schedule runs submit once per TmAssocEntity by its AssocId,
                            // passing the same full generic list with every call.
                            SubmitAdminJob(subTask, predecessor, jobRequest, assocData.AssocId, filteredGenericAssociations, null);
                        }
                    }
                }
                else
                {
                    // Reached when no entities remain or for OperationsReport: one submission with
                    // AssocId 0 and the whole generic list.
                    SubmitAdminJob(subTask, predecessor, jobRequest, 0, filteredGenericAssociations, null);
                }
            }
            catch (Exception ex)
            {
                // Every exception raised in the try ends here. bException is set, errorCode is set
                // to EvJmJOB_CANNOT_RUN_NO_VALID_VOL_FOR_MEDIAAGENT, the text captured in
                // SQlwriter is logged at level 5, and errorString is prefixed with runTimeAssocId
                // before the exception itself is logged.
                bException = true;
                debug.LogFunction(DebugLevel1, "TaskSubmitter.SubmitAdminJob", runTimeAssocId, "ErrorString [{0}]", errorString);
                errorCode = (int)TMMsgMsg.EventId.EvJmJOB_CANNOT_RUN_NO_VALID_VOL_FOR_MEDIAAGENT;
                debug.LogFunction(5, "TaskSubmitter.SubmitAdminJob", 0, SQlwriter.GetStringBuilder().ToString());
                errorString = string.Format("Failed to submit job for run time assoc id= {0} {1}", runTimeAssocId, errorString);

                Util.LogException("TaskSubmitter.SubmitAdminJob", runTimeAssocId, errorString, ex);

                // Database exceptions also set dbExceptionOccurred, which lets callers tell them
                // apart from other failures that set the same error code.
                if (ex is System.Data.Common.DbException)
                {
                    dbExceptionOccurred = true;
                }
            }
        }
    }
}
