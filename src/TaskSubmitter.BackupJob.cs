/*
 * Works out which backup entities a task's subtask should back up, then inserts one backup job per
 * entity, or records why no job was submitted. For automatic runs, and for script runs of an
 * immediate task with one association of certain app types, it builds a single entity from that
 * association. Otherwise it asks TM_GetBackupEntity and reads any XML that comes back in the error
 * string. The entity list then goes through a global holiday check, an activity check and a
 * per-client holiday check. Cloud laptop clients and SAPMAXDB entries go to thread pool work
 * items, and the remaining entities are inserted under one job request. The method returns
 * nothing: its results are left in shared fields such as errorCode, errorString,
 * displayErrorString, jobId, jobIdList, bException and dbExceptionOccurred, and it may also change
 * initFrom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CV.WebServer.Handlers;
using CvEntitiesMsg;
using AppMsg;
using System.Threading;
using XmlManagedMsg;
using TMMsgMsg;
using CV.WebServer.Services;
using AppMgrCppSharp;
using GenericResp = TMMsgMsg.GenericResp;
using EntityType = CvEntitiesMsg.EntityType;
using EvExternalCppSharp;

namespace EvTaskMgrManaged
{
    partial class TaskSubmitter : CVWebHandlerBase, IDisposable
    {
        /// <summary>
        /// Submits backup jobs for one subtask. predecessor is passed unchanged to every
        /// TM_InsertJobAndOptions call. associations, when given, take priority over the task's own
        /// associated entities in the single-entity path, and are later replaced by their expanded
        /// form.
        /// </summary>
        private void SubmitBackupJob(TmSubTask subTask, long predecessor, List<GenericEntity> associations)
        {
            // Passed by ref to each data-context call as that call's error output, so it holds the
            // message from the latest call. After TM_GetBackupEntity it is overwritten with
            // errorString.
            string procErrorString = "";
            try
            {
                // Read for every caller. When set, initFrom is switched to schedule after the
                // holiday checks, before the SAPMAXDB split.
                bool bKickOffBackupJobFromSched = Util.GetOptionBool(subTask.TmSubTaskOptions, 1013376701L);
                // Only a schedule run reads this flag. It matters only when no entity comes back:
                // the run is then logged as left to the Job Manager and no error is set.
                bool bAutoCopySchedJobsToBeStarted = false;
                if (initFrom == initFromConst.schedule)
                    bAutoCopySchedJobsToBeStarted = Util.GetOptionBool(subTask.TmSubTaskOptions, 1013376701L);

                // Spawning one job per VM is considered only for script runs, when the option
                // value is greater than zero.
                bool bSpawnMultipleVMJobs = false;
                if (initFrom == initFromConst.script)
                    bSpawnMultipleVMJobs = Util.GetOptionLong(subTask.TmSubTaskOptions, 325169409L) > 0;
                
                // noOfVMDJobs stays 0 unless spawning is on. jobTaskNo starts at 1 and is passed
                // as the association position of each inserted job.
                int noOfVMDJobs = 0;
                int jobTaskNo = 1;
                if (bSpawnMultipleVMJobs)
                    noOfVMDJobs = Util.GetOptionValue(subTask.TmSubTaskOptions, 75194270L);

                // A continuous schedule run that gets zero entities ends without an error, as the
                // final count branch shows.
                bool bIsContScenario = freq_type == Util.EvFreq_Types.EV_FREQ_CONTINUOUS && initFrom == initFromConst.schedule;
                bool bAutomatic = initFrom == initFromConst.automatic;
                // Set only when an entity is built directly. It decides whether TM_GetBackupEntity
                // is skipped.
                bool bGotBackupEntity = false;
                bool bHandleMultiVMContinuousSchedFromScript = false;
                // For GUI runs and immediate tasks, the caller waits for an answer. An empty result
                // must then give a caller-visible error message.
                bool bImmediateRequest = initFrom == initFromConst.GUI || task.TaskType == (int)TaskType.IMMEDIATE;
                // Set when some entities are handed to a thread pool work item. An empty remaining
                // list is then not reported as an error to an immediate caller.
                bool bWaitForQueueUserWorkItem = false;
                // Filled only from a GetBackupEntityResp whose cloudClients list is non-empty;
                // otherwise it stays empty and the cloud hand-off is skipped.
                List<int> cloudLaptopClients = new List<int>();
                // The "for association" variant of the error code is used when the task carries
                // associated entities. Every no-entity path below reports this code.
                int noEntityErrorCode = (int)MSG_CODE.TM_ERROR_NO_BACKUP_ENTITY;
                if (task?.TmAssocEntities != null && task.TmAssocEntities.Count > 0)
                    noEntityErrorCode = (int)MSG_CODE.TM_ERROR_NO_BACKUP_ENTITY_FOR_ASSOC;

                debug.LogFunction(3, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, "Step 2 Job is getting submitted for taskId [{0}] with subTaskId [{1}]", taskid, subTask.SubTaskId);
                
                // A script run of an immediate task with exactly one association of a
                // virtualization-style app type builds its entity directly. It does not call
                // TM_GetBackupEntity.
                if (task.TaskType == (int)TaskType.IMMEDIATE && initFrom == initFromConst.script)
                {
                    // All of the following must hold: exactly one associated entity, and its
                    // ApptypeId is one of the listed App_Type values. Any other shape falls
                    // through to TM_GetBackupEntity.
                    if (task?.TmAssocEntities != null && task.TmAssocEntities.Count == 1 &&
                        (task.TmAssocEntities.ElementAt(0).ApptypeId == (int)App_Type.ESX || task.TmAssocEntities.ElementAt(0).ApptypeId == (int)App_Type.HYPERV ||
                        task.TmAssocEntities.ElementAt(0).ApptypeId == (int)App_Type.AZURE || task.TmAssocEntities.ElementAt(0).ApptypeId == (int)App_Type.AMAZON ||
                        task.TmAssocEntities.ElementAt(0).ApptypeId == (int)App_Type.AACLOUD || task.TmAssocEntities.ElementAt(0).ApptypeId == (int)App_Type.GOOGLE ||
                        task.TmAssocEntities.ElementAt(0).ApptypeId == (int)App_Type.HYPERVMANAGER || task.TmAssocEntities.ElementAt(0).ApptypeId == (int)App_Type.SALESFORCE ||
                        task.TmAssocEntities.ElementAt(0).ApptypeId == (int)App_Type.SHAREPOINTONLINECLIENT || task.TmAssocEntities.ElementAt(0).ApptypeId == (int)App_Type.NUTANIX ||
                        task.TmAssocEntities.ElementAt(0).ApptypeId == (int)App_Type.OPENSTACK))
                    {
                        // Sends the run into the direct-build path. It also lets the subclient
                        // branch below accept this association even when its app type is not
                        // virtualization.
                        bHandleMultiVMContinuousSchedFromScript = true;
                    }
                }

                // Stays null if neither the direct build nor TM_GetBackupEntity gives a list. That
                // case ends in the final branch, which always sets noEntityErrorCode.
                IEnumerable<TM_BackupEntity> backupEnts = null;
                // The direct build is tried only when exactly one association is known, from the
                // parameter or from the task.
                if (bAutomatic || bHandleMultiVMContinuousSchedFromScript)
                {
                    if ((associations != null && associations.Count() == 1) || (task?.TmAssocEntities != null && task.TmAssocEntities.Count == 1)) {
                        List<TM_BackupEntity> dBEntities = new List<TM_BackupEntity>();
                        TM_BackupEntity dBEntity = new TM_BackupEntity();
                        GenericEntity associationEntity = null;
                        // The associations parameter wins over the task's entities. The task's
                        // single entity is copied into a new GenericEntity, so the task data is
                        // not changed.
                        if (associations != null && associations.Count() == 1) {
                            associationEntity = associations[0];
                        } else if (task?.TmAssocEntities != null && task.TmAssocEntities.Count == 1) {
                            associationEntity = new GenericEntity();
                            associationEntity.clientId = task.TmAssocEntities.ElementAt(0).ClientId;
                            associationEntity.applicationId = task.TmAssocEntities.ElementAt(0).ApptypeId;
                            associationEntity.instanceId = task.TmAssocEntities.ElementAt(0).InstanceId;
                            associationEntity.backupsetId = task.TmAssocEntities.ElementAt(0).BackupsetId;
                            associationEntity.subclientId = task.TmAssocEntities.ElementAt(0).SubclientId;
                        }
                        // Parent ids are looked up only when a subclient is known and some parent
                        // id is missing (zero or less). Example: subclientId 42 with clientId 0
                        // makes the lookup run. If the parents are a virtualization type, only the
                        // missing ids are filled, and ids already present are kept.
                        if (associationEntity.subclientId > 0 && (associationEntity.clientId <= 0 || associationEntity.applicationId <= 0 || associationEntity.backupsetId <= 0 || associationEntity.instanceId <= 0)) {
                            GenericEntity scGE = util.RetrieveParentsForSc(associationEntity.subclientId, Db);
                            // The lookup result is used only for the two virtualization app types.
                            // For any other type the association keeps its gaps, and the test
                            // below then decides the path.
                            if (scGE.applicationId == (int)App_Type.VIRTUALIZATION || scGE.applicationId == (int)App_Type.VIRTUALIZATION_V11) {
                                if (associationEntity.clientId <= 0) {
                                    associationEntity.clientId = scGE.clientId;
                                }
                                if (associationEntity.applicationId <= 0) {
                                    associationEntity.applicationId = scGE.applicationId;
                                }
                                if (associationEntity.instanceId <= 0) {
                                    associationEntity.instanceId = scGE.instanceId;
                                }
                                if (associationEntity.backupsetId <= 0) {
                                    associationEntity.backupsetId = scGE.backupsetId;
                                }
                            }
                        }
                        // An entity is built only for a positive subclient whose app type is
                        // virtualization, or for the script case flagged above. Otherwise
                        // bGotBackupEntity stays false and TM_GetBackupEntity is asked instead.
                        if (associationEntity.subclientId > 0 && ((associationEntity.applicationId == (int)App_Type.VIRTUALIZATION || associationEntity.applicationId == (int)App_Type.VIRTUALIZATION_V11) || bHandleMultiVMContinuousSchedFromScript)) {
                            // appId carries the subclient id; the later per-association alert
                            // matching compares SubclientId against appId.
                            dBEntity.appId = associationEntity.subclientId;
                            dBEntity.clientId = associationEntity.clientId;
                            dBEntity.appTypeId = associationEntity.applicationId;
                            dBEntity.instanceId = associationEntity.instanceId;
                            dBEntity.backupsetId = associationEntity.backupsetId;
                            // The backup level comes from the subtask options, not from the
                            // association.
                            dBEntity.bkpLevel = Util.GetOptionValue(subTask.TmSubTaskOptions, 458405394L);
                            bGotBackupEntity = true;
                            dBEntities.Add(dBEntity);
                            backupEnts = dBEntities;
                        }
                    }
                }
                // Entities are resolved by the data context only when the direct build gave
                // nothing.
                if (!bGotBackupEntity)
                {
                    XElement runtaskoptionsXML = null;
                    XElement associationsXML = null;
                    // Run task options are sent as XML only when at least one option exists. If
                    // encoding or parsing fails, the failure is logged and null is sent, so the
                    // lookup still runs.
                    if (RunTaskOptions != null && RunTaskOptions.options != null && RunTaskOptions.options.Count > 0)
                    {
                        try
                        {
                            string encStr = XMLEncoder.encode(RunTaskOptions);
                            if (!String.IsNullOrEmpty(encStr))
                            {
                                runtaskoptionsXML = XElement.Parse(encStr);
                            }
                        }
                        catch (Exception e) {
                            runtaskoptionsXML = null;
                            debug.LogFunction(1, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, "Got error in generating XElement for runtaskoptions.");
                            Util.LogException("SubmitBackupJob", runTimeAssocId, errorString, e);
                        }
                    }
                    // The same rule applies to the association list: empty or failed encoding
                    // sends null.
                    if (associations != null && associations.Count > 0)
                    {
                        try
                        {
                            string encStr = XMLEncoder.encode(new Associations { entity = associations });
                            if (!String.IsNullOrEmpty(encStr))
                            {
                                associationsXML = XElement.Parse(encStr);
                            }
                        }
                        catch (Exception e) {
                            associationsXML = null;
                            debug.LogFunction(1, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, "Got error in generating XElement for associations xml.");
                            Util.LogException("SubmitBackupJob", runTimeAssocId, errorString, e);
                        }
                    }

                    // procErrorString may come back as GetBackupEntityResp XML. That XML carries
                    // either a generic error or a list of cloud laptop clients, and the list is
                    // not an error.
                    backupEnts = GetService<ICVTMDataContext>().TM_GetBackupEntity(taskid, subTask.SubTaskId, runTimeAssocTimezone, 1, (int)initFrom, runtaskoptionsXML, ref procErrorString, jobStartTime, associationsXML, Db, LocaleId);
                    // A non-empty string here is not always an error. It is parsed as
                    // GetBackupEntityResp to tell a generic error apart from a cloud client list.
                    if (!String.IsNullOrEmpty(procErrorString))
                    {
                        GetBackupEntityResp getBackupEntityResp = new GetBackupEntityResp();
                        // Set only when the response carried a genericResp. Only then is the
                        // detailed error line logged outside the catch.
                        bool bErrorResp = false;
                        try
                        {
                            // If the string is not valid GetBackupEntityResp XML, the exception is
                            // caught and logged below. errorString then keeps its earlier value
                            // and that value replaces procErrorString.
                            XMLDecoder.ReadXml(procErrorString, getBackupEntityResp);
                            GenericResp genericResp = getBackupEntityResp.genericResp;
                            if (genericResp != null)
                            {
                                // These shared fields carry the data-context error to the caller.
                                // errorString also replaces procErrorString just below.
                                errorCode = genericResp.errorCode;
                                displayErrorString = genericResp.displayErrorMessage;
                                errorString = genericResp.errorMessage;
                                bErrorResp = true;
                            }
                            else if (getBackupEntityResp.cloudClients != null && getBackupEntityResp.cloudClients.Count > 0)
                            {
                                // Only the client ids are kept. They are matched later against the
                                // entities to be submitted.
                                cloudLaptopClients = getBackupEntityResp.cloudClients.Select(X => X.clientId).ToList();
                            }

                        }
                        catch (Exception e)
                        {
                            // A parse failure does not stop submission; the entity list returned
                            // by the lookup is still used.
                            Util.LogException("TaskSubmitter.SubmitBackupJob", runTimeAssocId, errorString, e);
                            debug.LogFunction(1, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, "Error [{0}] returned by GetBackupEntity for taskId [{1}], subtaskId [{2}], timezone [{3}], jobstartTime [{4}] ", procErrorString, taskid, subTask.SubTaskId, String.IsNullOrEmpty(runTimeAssocTimezone) ? "" : runTimeAssocTimezone, (!jobStartTime.HasValue || !jobStartTime.HasValue) ? "NULL" : jobStartTime.Value.ToString());
                        }
                        // Logged only for a real error response; a cloud client list is not logged
                        // as an error.
                        if (bErrorResp)
                        {
                            debug.LogFunction(1, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, "Error [{0}] returned by GetBackupEntity for taskId [{1}], subtaskId [{2}], timezone [{3}], jobstartTime [{4}] ", procErrorString, taskid, subTask.SubTaskId, String.IsNullOrEmpty(runTimeAssocTimezone) ? "" : runTimeAssocTimezone, (!jobStartTime.HasValue || !jobStartTime.HasValue) ? "NULL" : jobStartTime.Value.ToString());
                        }
                        // procErrorString is replaced with errorString, which may have been set from
                        // genericResp. The immediate-request branches below test it for emptiness.
                        procErrorString = errorString;
                    }
                }
                
                // Non-null covers both a directly built list and a lookup result, even an empty
                // one.
                if (backupEnts != null)
                {
                    // Materialized once, so the list from the data context is enumerated only a
                    // single time.
                    List<TM_BackupEntity> backupEntsList = backupEnts.ToList();
                    List<TM_BackupEntity> backupEntsListToBeSubmitted = new List<TM_BackupEntity>();

                    int count = backupEntsList.Count;
                    debug.LogFunction(2, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, "Entity count for taskId [{0}] with subTaskId [{1}] timezone [{3}], jobStartTime [{4}] is {2}", taskid, subTask.SubTaskId, count, String.IsNullOrEmpty(runTimeAssocTimezone) ? "" : runTimeAssocTimezone, (!jobStartTime.HasValue || !jobStartTime.HasValue) ? "NULL" : jobStartTime.Value.ToString());
                    if (count > 0)
                    {
                        debug.LogFunction(3, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, "Step 3 Job is getting submitted for taskId [{0}] with subTaskId [{1}] with count [{2}]", taskid, subTask.SubTaskId, count);
                        String sHolidayName = "";
                        int foundHolidayId = 0;
                        // Client id 0 checks for a holiday that covers every client. If there is
                        // one, every entity is skipped, one event is raised, and the method
                        // returns before any job request is created.
                        if (checkForHoliday && IsHoliday(0, 0, out sHolidayName, out foundHolidayId))
                        {
                            EVEventCppSharp evEvent = new EVEventCppSharp();
                            evEvent.setFocusForManaged(Util.getFocus(), 1, true);
                            evEvent.initializeEventManaged(2, "TaskManager", 0);
                            evEvent.push(((SubTaskTypeConst)subTask.SubTaskType).ToString());
                            evEvent.push(subTask.SubTaskName);
                            evEvent.push(sHolidayName);
                            evEvent.info((uint)MSG_CODE.TM_JOB_SKIPPED_DUE_HOLIDAY, 0, 0);
                            // For each entity, drop stats are created only when createDroppedStats
                            // is set. An alert goes out for every associated entity of the task,
                            // so two entities and three associations send six alerts.
                            foreach (TM_BackupEntity backupEnt in backupEntsList)
                            {
                                if (createDroppedStats)
                                {
                                    errorString = String.Format("Creating stats for job skipped due to Holiday [{0}].", sHolidayName);
                                    debug.LogFunction(5, "TaskSubmitter.SubmitBackupJob", 0, errorString);

                                    errorString = String.Format("Skipped due to Holiday '{0}'.", sHolidayName);
                                    EvExternalCppSharp.JMDropJobStatsCppSharp evJMDropper = new JMDropJobStatsCppSharp();
                                    evJMDropper.createBkpStats(JMDropJobStatsCppSharp.CV_Initiated_From.CVInitiatedFrom_SCHEDULE, (ulong)subTaskid, backupEnt.bkpLevel, 0, (uint)backupEnt.appId,
                                        Util.GetUnixTime(DateTime.Now), JMDropJobStatsCppSharp.CVJob_Submit_Error.SubmitError_HolidaySkip, errorString);
                                }
                                errorString = String.Format("Skipped due to Holiday '{0}'.", sHolidayName);
                                debug.LogFunction(5, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, "Sending alert for job skipped");
                                foreach (var assocTask in task.TmAssocEntities)
                                {
                                    SendJobSkippedAlert(subTask, assocTask, taskid, 0, Util.GetUnixTime(DateTime.Now), (int)TMMsgTaskMsg.TaskManagerErrorId.TM_ERR_SKIP_HOLIDAY, errorString, SubTaskTypeConst.BACKUP, TaskOperationType.STOP);
                                }
                                errorString = String.Format("Step 4 Job is skipped because of holidayid [{0}], holidayName [{1}] for appId {2} with backup level {3}", holidayId, sHolidayName, backupEnt.appId, backupEnt.bkpLevel);
                                debug.LogFunction(1, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, errorString);
                            }
                            // Returns without touching errorCode; the holiday skip is reported
                            // through events, alerts and stats only.
                            return;
                        }
                        // With activity disabled, drop stats are always created for each entity,
                        // whatever createDroppedStats says, and no job request is created.
                        if (!isActivityEnabled)
                        {
                            foreach (TM_BackupEntity backupEnt in backupEntsList)
                            {
                                errorString = String.Format("Step 4 Job is skipped because of activity disabled for appId {0} with backup level {1}", backupEnt.appId, backupEnt.bkpLevel);
                                EvExternalCppSharp.JMDropJobStatsCppSharp evJMDropper = new JMDropJobStatsCppSharp();
                                evJMDropper.createBkpStats(JMDropJobStatsCppSharp.CV_Initiated_From.CVInitiatedFrom_SCHEDULE, (ulong)subTaskid, backupEnt.bkpLevel, 0, (uint)backupEnt.appId,
                                    Util.GetUnixTime(DateTime.Now), JMDropJobStatsCppSharp.CVJob_Submit_Error.SubmitError_JobDroppedActivtyDisabled, errorString);
                                debug.LogFunction(1, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, errorString);
                            }
                            return;
                        }
                        // Distinct keeps first-appearance order. Entities are then regrouped by
                        // client, so the submission order follows this client order rather than
                        // the lookup order.
                        List<int> clientIdsInBkEnts = backupEntsList.Select(x => x.clientId).Distinct().ToList();
                        if (associations != null && associations.Count() > 0)
                        {
                            // Expanded before any use below, so FillErrorMessageForImmediateReq
                            // receives the expanded list.
                            associations = util.ExpandCGInAssociations(associations, Db);
                        };
                        // Holidays are checked per client here. A client on holiday has all its
                        // entities skipped, while the others go on to submission.
                        foreach (int clientId in clientIdsInBkEnts)
                        {
                            List<TM_BackupEntity> backupEntsListForClient = backupEntsList.Where(x => x.clientId == clientId).ToList();
                            // On a hit, sHolidayName and foundHolidayId are overwritten; the
                            // per-entity messages below use these values.
                            if (checkForHoliday && IsHoliday(clientId, 0, out sHolidayName, out foundHolidayId))
                            {
                                foreach (TM_BackupEntity backupEnt in backupEntsListForClient)
                                {
                                    // Unlike the global case, an event is raised for each skipped
                                    // entity, not once.
                                    EVEventCppSharp evEvent = new EVEventCppSharp();
                                    evEvent.setFocusForManaged(Util.getFocus(), 1, true);
                                    evEvent.initializeEventManaged(2, "TaskManager", 0);
                                    evEvent.push(((SubTaskTypeConst)subTask.SubTaskType).ToString());
                                    evEvent.push(subTask.SubTaskName);
                                    evEvent.push(sHolidayName);
                                    evEvent.info((uint)MSG_CODE.TM_JOB_SKIPPED_DUE_HOLIDAY, 0, 0);
                                    if (createDroppedStats)
                                    {
                                        errorString = String.Format("Creating stats for job skipped due to Holiday [{0}].", sHolidayName);
                                        debug.LogFunction(5, "TaskSubmitter.SubmitBackupJob", 0, errorString);

                                        errorString = String.Format("Skipped due to Holiday '{0}'.", sHolidayName);
                                        EvExternalCppSharp.JMDropJobStatsCppSharp evJMDropper = new JMDropJobStatsCppSharp();
                                        evJMDropper.createBkpStats(JMDropJobStatsCppSharp.CV_Initiated_From.CVInitiatedFrom_SCHEDULE, (ulong)subTaskid, backupEnt.bkpLevel, 0, (uint)backupEnt.appId,
                                            Util.GetUnixTime(DateTime.Now), JMDropJobStatsCppSharp.CVJob_Submit_Error.SubmitError_HolidaySkip, errorString);
                                    }
                                    errorString = String.Format("Skipped due to Holiday '{0}'.", sHolidayName);
                                    debug.LogFunction(5, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, "Sending alert for job skipped");
                                    foreach (var assocTask in task.TmAssocEntities)
                                    {
                                        // Only associations whose SubclientId equals the entity's
                                        // appId get an alert, so alerts are per matching
                                        // subclient.
                                        if(assocTask.SubclientId == backupEnt.appId)
                                        {
                                            SendJobSkippedAlert(subTask, assocTask, taskid, 0, Util.GetUnixTime(DateTime.Now), (int)TMMsgTaskMsg.TaskManagerErrorId.TM_ERR_SKIP_HOLIDAY, errorString, SubTaskTypeConst.BACKUP, TaskOperationType.STOP);
                                        }
                                    }
                                    errorString = String.Format("Step 4 Job is skipped because of holidayid [{0}], holidayName [{1}] for appId [{2}] with backup level {3}", foundHolidayId, sHolidayName, backupEnt.appId, backupEnt.bkpLevel);
                                    debug.LogFunction(1, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, errorString);
                                }
                            }
                            else
                            {
                                // Only clients with no holiday reach the submission list.
                                backupEntsListToBeSubmitted.AddRange(backupEntsListForClient);
                            }
                        }

                        if (bKickOffBackupJobFromSched)
                        {
                            // Changes the shared initFrom field. Because this happens before the
                            // schedule/GUI/CommandLine test below, such runs take the SAPMAXDB
                            // split, and later readers of initFrom see schedule.
                            initFrom = initFromConst.schedule;
                            debug.LogFunction(10, "TaskSubmitter.SubmitBackupJob", 0, "Initiated changed from automatic to schedule for agents that don't support Synthetic Full");
                        }

                        if (cloudLaptopClients.Count > 0)
                        {
                            cloudLaptopClients.Sort();
                            // Holds one client id per matching entity, so ids can repeat; the list
                            // handed to the work item is made distinct.
                            List<int> cloudLaptopClientsBusiness = backupEntsListToBeSubmitted.Where(x => cloudLaptopClients.IndexOf(x.clientId) != -1).Select(x => x.clientId).ToList();
                            if (cloudLaptopClientsBusiness.Count() > 0)
                            {
                                // Marks that work was handed off, so an empty list left after the
                                // removal below is not reported as a failure.
                                bWaitForQueueUserWorkItem = true;
                                // These entities are removed so they are not also inserted here;
                                // BackupCloudClients handles them.
                                backupEntsListToBeSubmitted.RemoveAll(x => cloudLaptopClients.IndexOf(x.clientId) != -1);
                                WaitCallback backupCloudWorkItem = new WaitCallback(BackupCloudClients);
                                CloudLaptopBackupData cloudBackupData = new CloudLaptopBackupData()
                                {
                                    _runTimeAssocId = (ulong)runTimeAssocId, // running assoc id
                                    _LocaleId = LocaleId,
                                    _taskId = taskid,
                                    _subTaskId = subTask.SubTaskId,
                                    _cloudLaptopList = cloudLaptopClientsBusiness.Distinct().ToList()
                                };
                                // Queued without waiting; this method goes on and does not see the
                                // outcome of the cloud backup.
                                ThreadPool.QueueUserWorkItem(backupCloudWorkItem, cloudBackupData);
                            }
                        }

                        // The SAPMAXDB split applies only to these start types. For other start
                        // types such entities stay in the list and are inserted like any other.
                        if (initFrom == initFromConst.schedule || initFrom == initFromConst.GUI || initFrom == initFromConst.CommandLine)
                        {
                            List<TM_BackupEntity> sapMaxDBBackupEntList = new List<TM_BackupEntity>();
                            sapMaxDBBackupEntList = backupEntsListToBeSubmitted.Where(x => x.appTypeId == (int)App_Type.SAPMAXDB).ToList();
                            if (sapMaxDBBackupEntList.Count > 0)
                            {
                                bWaitForQueueUserWorkItem = true;
                                // One backup level from the subtask options is cast to
                                // SAPMaxDBBackupType and applies to the whole batch.
                                int backupLevel = Util.GetOptionValue(subTask.TmSubTaskOptions, 150853164L);
                                WaitCallback sapMaxDBsubclientWorkItem = new WaitCallback(BackupSAPMaxDBSubclients);
                                SAPMaxDBBackupData sapMaxBackupData = new SAPMaxDBBackupData
                                {
                                    _sapMaxBackupLevel = (SAPMaxDBBackupType)backupLevel,
                                    _sapMaxBackupList = sapMaxDBBackupEntList,
                                    _runTimeAssocId = (ulong)runTimeAssocId,
                                    _LocaleId = LocaleId,
                                    _taskId = taskid,
                                    _subTaskId = subTask.SubTaskId,
                                    _sequenceNo = sequenceNumber
                                };
                                // Handed to BackupSAPMaxDBSubclients on the thread pool and not
                                // awaited, like the cloud work item.
                                ThreadPool.QueueUserWorkItem(sapMaxDBsubclientWorkItem, sapMaxBackupData);
                            }
                            // Runs even when no SAPMAXDB entity was found; the removal is then a
                            // no-op.
                            backupEntsListToBeSubmitted.RemoveAll(x => x.appTypeId == (int)App_Type.SAPMAXDB);
                        }

                        // Everything was skipped or handed off. No job request is created in this
                        // case.
                        if (!backupEntsListToBeSubmitted.Any())
                        {
                            // Nothing is reported when work was handed off or when no caller is
                            // waiting.
                            if (!bWaitForQueueUserWorkItem && bImmediateRequest)
                            {
                                // FillErrorMessageForImmediateReq is asked to explain the empty
                                // result only when the data context gave no message of its own.
                                if (string.IsNullOrEmpty(procErrorString))
                                {
                                    FillErrorMessageForImmediateReq(associations);
                                }
                                // If nothing filled errorString yet, the data-context message is
                                // used. If that is empty too, a fixed text is used, e.g. "Step 5
                                // Failed to submit job for runtimeassocid [7]Backup Entity is
                                // Null.", joined with no separator.
                                if (string.IsNullOrEmpty(errorString))
                                {
                                    errorCode = noEntityErrorCode;
                                    if (!string.IsNullOrEmpty(procErrorString))
                                    {
                                        errorString = procErrorString;
                                    }
                                    else
                                    {
                                        errorString = "Backup Entity is Null.";
                                        errorString = String.Format("Step 5 Failed to submit job for runtimeassocid [{0}]", runTimeAssocId) + errorString;
                                    }
                                }
                            }
                            return;
                        }
                        // A single job request is shared by every job inserted below.
                        TmJobRequest jobReq = AddJobRequest(Db, taskid, subTask);

                        // Multi-VM mode needs exactly one remaining entity and a positive job
                        // count; otherwise the per-entity loop runs. Example: noOfVMDJobs 3
                        // inserts three jobs for the same appId, with positions 1, 2 and 3.
                        if (bSpawnMultipleVMJobs && noOfVMDJobs > 0 && backupEntsListToBeSubmitted.Count == 1)
                        {
                            TM_BackupEntity backupEnt = backupEntsListToBeSubmitted.FirstOrDefault();
                            debug.LogFunction(3, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, "Step 4 Backup Job is getting submitted for appId [{0}] with backup level [{1}] for subTaskId [{2}]", backupEnt.appId, backupEnt.bkpLevel, subTask.SubTaskId);
                            debug.LogFunction(2, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, "Will launch a total of [{0}] jobs as 1 per VM.", noOfVMDJobs);
                            for (; jobTaskNo <= noOfVMDJobs; jobTaskNo++)
                            {
                                Int64? JobIdParam = 0;
                                Int32? returnValueParam = 0;
                                // These jobs start in the pending-ready status, unlike the
                                // statuses chosen in the per-entity loop.
                                int backupJobStatus = (int)TM_BackupJobstatus.JOBSTATUS_PENDING_READY;
                                debug.LogFunction(2, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, "Calling TM_InsertJobAndOptions with inputs: JobRequestId [{0}], taskId [{1}], subtaskId [{2}], subTaskType [{3}], predecessor [{4}], sequeceNumber [{5}], appId [{6}], status [{7}], userid [{8}], assocPos [{9}]", jobReq.JobRequestId, taskid, subTask.SubTaskId, subTask.SubTaskType, predecessor, sequenceNumber, backupEnt.appId, backupJobStatus, userId, jobTaskNo);
                                GetService<ICVTMDataContext>().TM_InsertJobAndOptions(jobReq.JobRequestId, (int)TM_BackupJobType.JOBTYPE_BACKUP, taskid, subTask.SubTaskId, subTask.SubTaskType, predecessor,
                                    sequenceNumber, backupEnt.appId, backupJobStatus, userId, backupEnt.bkpLevel, jobTaskNo, null, null, ref JobIdParam, ref returnValueParam, ref procErrorString, Db);

                                debug.LogFunction(5, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, "Step 4 Backup Job submission returned jobId [{1}] for subTaskId [{0}]", subTask.SubTaskId, (int)JobIdParam.Value);
                                // jobId keeps only the last inserted id, while jobIdList gathers
                                // every id in insert order.
                                jobId = (int)JobIdParam.Value;
                                jobIdList.Add(jobId.ToString());
                                // errorCode and errorString are overwritten on each insert, so
                                // after the loop they show the last insert only.
                                errorCode = returnValueParam.Value;
                                errorString = procErrorString;
                                // Only a positive return code counts as a failure; the message is
                                // rewritten with the entity's appId and level.
                                if (errorCode > 0)
                                {
                                    debug.LogFunction(1, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, "Got ErrorString [{0}]", errorString);
                                    // Dumps the SQL captured by SQlwriter to help trace the failed
                                    // insert.
                                    debug.LogFunction(5, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, SQlwriter.GetStringBuilder().ToString());
                                    errorString = String.Format("Step 5 Failed to submit job for runtimeassocid [{0}] for appId [{1}] with backup level {2} [{3}]", runTimeAssocId, backupEnt.appId, backupEnt.bkpLevel, errorString);
                                    debug.LogFunction(3, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, "ErrorString [{0}]", errorString);
                                }
                                else
                                {
                                    debug.LogFunction(1, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, string.Format("Backup Job with jobId [{0}] is submitted for appId [{1}] with backup level [{2}] for taskId [{3}] subTaskId [{4}] timezone [{5}] jobStartTime [{6}]", jobId, backupEnt.appId, backupEnt.bkpLevel, taskid, subTask.SubTaskId, String.IsNullOrEmpty(runTimeAssocTimezone) ? "" : runTimeAssocTimezone, (!jobStartTime.HasValue || !jobStartTime.HasValue) ? "NULL" : jobStartTime.Value.ToString()));
                                }
                                // For a VSA synthetic full started from a parent job,
                                // the parent job id, parent app id and a start reason are saved as
                                // run task options of the new job.
                                if (backupEnt.bkpLevel == Util.Backup_Level.SYNTHFULL_JOB && backupEnt.appTypeId == (int)App_Type.VSA && backupEnt.parentJobId > 0)
                                {

                                    // The new job's run task options carry the parent job id, the
                                    // parent app id and a start reason text, each under its own
                                    // option id.
                                    TaskOperationReq taskOperationReq = new TaskOperationReq();
                                    OptionFilter backupJobFilter = new OptionFilter();
                                    OptionFilter parentAppIdFilter = new OptionFilter();
                                    OptionFilter jobStartReasonFilter = new OptionFilter();
                                    backupJobFilter.optionId = 100007L;
                                    backupJobFilter.value = backupEnt.parentJobId.ToString();

                                    parentAppIdFilter.optionId = 100006L;
                                    parentAppIdFilter.value = backupEnt.parentAppId.ToString();

                                    jobStartReasonFilter.optionId = 305418106L;
                                    jobStartReasonFilter.value = String.Format("Job started by jobid({0}) ", backupEnt.parentJobId);

                                    taskOperationReq.runTaskOptions = new RunTaskOptions();
                                    taskOperationReq.runTaskOptions.options = new List<OptionFilter>();
                                    taskOperationReq.runTaskOptions.options.Add(backupJobFilter);
                                    taskOperationReq.runTaskOptions.options.Add(parentAppIdFilter);
                                    taskOperationReq.runTaskOptions.options.Add(jobStartReasonFilter);
                                    // inputXml is a shared field, not a local, so it keeps this
                                    // request after the method ends.
                                    inputXml = XMLEncoder.encode(taskOperationReq);
                                    XElement inputDoc = XElement.Parse(inputXml);

                                    debug.LogFunction(2, "TaskSubmitter.SubmitBackupJob", 0, "Calling TM_InsertRunTaskOptions for VSA Synthetic Full with inputs: taskId [{0}], subTaskId [{1}], jobId [{2}], request [{3}]", task.TaskId, subTask.SubTaskId, jobId, inputDoc);
                                    // Failure here is only logged. errorCode and errorString still
                                    // take this call's result, replacing the insert's result.
                                    GetService<ICVTMDataContext>().TM_InsertRunTaskOptions(task.TaskId, subTask.SubTaskId, jobId, inputDoc, ref returnValueParam, ref procErrorString, Db);
                                    errorCode = returnValueParam.Value;
                                    errorString = procErrorString;
                                    if (errorCode != 0)
                                    {
                                        debug.LogFunction(3, "TaskSubmitter.SubmitBackupJob", 0, "Failed to insert run task options for subtaskId [{0}] and jobId [{1}] with errorCode [{2}] errorString [{3}].", subTask.SubTaskId, jobId, errorCode, errorString);
                                    }
                                    else
                                    {
                                        debug.LogFunction(5, "TaskSubmitter.SubmitBackupJob", 0, "Inserted run task options for subtaskId [{0}] and jobId [{1}].", subTask.SubTaskId, jobId);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Each remaining entity gets its own job under the shared request,
                            // with jobTaskNo giving positions 1, 2, 3 and so on.
                            foreach (TM_BackupEntity backupEnt in backupEntsListToBeSubmitted)
                            {
                                Int64? JobIdParam = 0;
                                Int32? returnValueParam = 0;

                                BackupJobStatus backupJobStatus;

                                // Script and workflow runs queue the job; other runs leave it
                                // waiting.
                                if (initFrom == initFromConst.script || workflow)
                                {
                                    backupJobStatus = BackupJobStatus.BACKUPJOB_STATUS_QUEUED;
                                }
                                else
                                {
                                    backupJobStatus = BackupJobStatus.BACKUPJOB_STATUS_WAITING;
                                }

                                // A SCHEDULE_JOB task overrides both choices. Example: a script
                                // run of such a task gets PENDING_USER_QUEUED, not QUEUED.
                                if (task.TaskType == (int)TaskType.SCHEDULE_JOB)
                                {
                                    backupJobStatus = BackupJobStatus.BACKUPJOB_STATUS_PENDING_USER_QUEUED;
                                }

                                debug.LogFunction(3, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, "Step 4 Backup Job is getting submitted for appId [{0}] with backup level [{1}] for subTaskId [{2}]", backupEnt.appId, backupEnt.bkpLevel, subTask.SubTaskId);
                                debug.LogFunction(2, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, "Calling TM_InsertJobAndOptions with inputs: JobRequestId [{0}], taskId [{1}], subtaskId [{2}], subTaskType [{3}], predecessor [{4}], sequeceNumber [{5}], appId [{6}], status [{7}], userid [{8}], assocPos [{9}]", jobReq.JobRequestId, taskid, subTask.SubTaskId, subTask.SubTaskType, predecessor, sequenceNumber, backupEnt.appId, (int)backupJobStatus, userId, jobTaskNo);
                                // Same insert call as in the multi-VM path, but with the status
                                // chosen per entity.
                                GetService<ICVTMDataContext>().TM_InsertJobAndOptions(jobReq.JobRequestId, (int)TM_BackupJobType.JOBTYPE_BACKUP, taskid, subTask.SubTaskId, subTask.SubTaskType, predecessor,
                                    sequenceNumber, backupEnt.appId, (int)backupJobStatus, userId, backupEnt.bkpLevel, jobTaskNo, null, null, ref JobIdParam, ref returnValueParam, ref procErrorString, Db);

                                debug.LogFunction(5, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, "Step 4 Backup Job submission returned for subTaskId [{0}]", subTask.SubTaskId);
                                // As in the multi-VM path, only the last jobId, errorCode and
                                // errorString survive, while jobIdList collects every id.
                                jobId = (int)JobIdParam.Value;
                                jobIdList.Add(jobId.ToString());
                                errorCode = returnValueParam.Value;
                                errorString = procErrorString;
                                // Advanced whether or not the insert failed, so positions stay in
                                // step with the entity order.
                                jobTaskNo++;
                                if (errorCode > 0)
                                {
                                    debug.LogFunction(1, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, "Got ErrorString [{0}]", errorString);
                                    debug.LogFunction(5, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, SQlwriter.GetStringBuilder().ToString());
                                    errorString = String.Format("Step 5 Failed to submit job for runtimeassocid [{0}] for appId [{1}] with backup level {2} [{3}]", runTimeAssocId, backupEnt.appId, backupEnt.bkpLevel, errorString);
                                    debug.LogFunction(3, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, "ErrorString [{0}]", errorString);
                                }
                                else
                                {
                                    debug.LogFunction(1, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, string.Format("Backup Job with jobId [{0}] is submitted for appId [{1}] with backup level [{2}] for taskId [{3}] subTaskId [{4}] timezone [{5}] jobStartTime [{6}]", jobId, backupEnt.appId, backupEnt.bkpLevel, taskid, subTask.SubTaskId, String.IsNullOrEmpty(runTimeAssocTimezone) ? "" : runTimeAssocTimezone, (!jobStartTime.HasValue || !jobStartTime.HasValue) ? "NULL" : jobStartTime.Value.ToString()));
                                }
                            }

                        }

                        // check if task pattern type is continuous then reset next start time of schedule
                        // to respect incremental/resynthfull resolution
                        if (subTask.TmPatternAssocs?.Count > 0)
                        {
                            // Only the first pattern association of the subtask is inspected.
                            TmPattern taskPattern = subTask.TmPatternAssocs.ElementAt(0).Pattern;
                            if (taskPattern != null && taskPattern.FreqType != null)
                            {
                                // The reset is done only for continuous patterns; other
                                // frequencies leave the schedule alone.
                                if (subTask.TmPatternAssocs.ElementAt(0).Pattern?.FreqType == Util.EvFreq_Types.EV_FREQ_CONTINUOUS)
                                {
                                    int? returnValueParam = 0;
                                    string resetNextTimeErrStr = "";
                                    AssociationsForNextRunTimeRecompute assocForNextRunTime = new AssociationsForNextRunTimeRecompute();
                                    assocForNextRunTime.recomputeLastBackupTime = true;
                                    assocForNextRunTime.entity = new List<GenericEntity>();
                                    // Entities at the synthetic full level are left out, so only
                                    // non-synthetic-full jobs have their next start time
                                    // recomputed.
                                    foreach (TM_BackupEntity backupEnt in backupEntsListToBeSubmitted)
                                    {
                                        if (backupEnt.bkpLevel != Util.Backup_Level.SYNTHFULL_JOB)
                                        {
                                            GenericEntity ge = new GenericEntity();
                                            ge._type_ = EntityType.subclientEntity;
                                            ge.subclientId = backupEnt.appId;
                                            ge.subtask = new SubtaskEntity();
                                            ge.subtask.subtaskId = subTask.SubTaskId;
                                            assocForNextRunTime.entity.Add(ge);
                                        }
                                    }
                                    // No reset is sent when every entity was synthetic full.
                                    if (assocForNextRunTime.entity != null && assocForNextRunTime.entity.Count > 0)
                                    {
                                        string inputXmlToGetBackupStatus = XMLEncoder.encode(assocForNextRunTime);
                                        // The reset result does not change errorCode or
                                        // errorString; a non-zero return is only logged.
                                        GetService<ICVTMDataContext>().TM_ResetNextStartTimeForContSched(XElement.Parse(inputXmlToGetBackupStatus), ref returnValueParam, ref resetNextTimeErrStr, Db);
                                        if (returnValueParam != null && returnValueParam.HasValue && returnValueParam.Value != 0)
                                        {
                                            debug.LogFunction(1, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, string.Format("Calling Reset next start time called for jobId [{0}], SubTaskId [{1}], XML [{2}]  with errorCode [{3}],errorString [{4}]", jobId, subTask.SubTaskId, inputXmlToGetBackupStatus, returnValueParam, resetNextTimeErrStr));
                                        }
                                        else
                                        {
                                            debug.LogFunction(5, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, string.Format("Calling Reset next start time called for jobId [{0}], SubTaskId [{1}]  with errorCode [{2}],errorString [{3}]", jobId, subTask.SubTaskId, returnValueParam, resetNextTimeErrStr));
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // The lookup returned an empty list. The outcome depends on which of these
                        // cases matches first.
                        if (bAutoCopySchedJobsToBeStarted)
                        {
                            debug.LogFunction(1, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, "Found auto copy schedule for taskId {0} with subTaskId {1}.  Jobs will be started by Job Manager", taskid, subTask.SubTaskId);
                        }
                        else if (bImmediateRequest)
                        {
                            // Same error filling as the empty-after-filtering case. After it, an
                            // error text left with errorCode 0 is given noEntityErrorCode, so the
                            // caller never sees a message paired with success.
                            if (string.IsNullOrEmpty(procErrorString))
                            {
                                FillErrorMessageForImmediateReq(associations);
                            }
                            if (string.IsNullOrEmpty(errorString))
                            {
                                errorCode = noEntityErrorCode;
                                if (!string.IsNullOrEmpty(procErrorString))
                                {
                                    errorString = procErrorString;
                                }
                                else
                                {
                                    errorString = "Backup Entity is Null.";
                                    errorString = String.Format("Step 5 Failed to submit job for runtimeassocid [{0}]", runTimeAssocId) + errorString;
                                }
                            }
                            if (errorCode == 0 && !string.IsNullOrEmpty(errorString))
                            {
                                errorCode = noEntityErrorCode;
                            }
                            return;
                        }
                        else if (!bIsContScenario)
                        {
                            // Reached only for non-immediate runs outside a continuous schedule; a
                            // continuous schedule with zero entities ends with no error.
                            errorCode = noEntityErrorCode;
                            errorString = "Backup Entity count is not valid.";
                            errorString = String.Format("Step 5 Failed to submit job for runtimeassocid [{0}] timezone [{1}] ", runTimeAssocId, String.IsNullOrEmpty(runTimeAssocTimezone) ? "" : runTimeAssocTimezone) + errorString;
                        }
                    }
                }
                else
                {
                    // No list at all always gives noEntityErrorCode. An errorString already set,
                    // for example from genericResp, is kept rather than replaced.
                    errorCode = noEntityErrorCode;
                    if (string.IsNullOrEmpty(errorString))
                    {
                        errorString = "Backup Entity is Null.";
                        errorString = String.Format("Step 5 Failed to submit job for runtimeassocid [{0}]", runTimeAssocId) + errorString;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception sets bException and TM_ERROR_SUBMIT_JOB. Jobs inserted before the
                // exception are still listed in jobIdList.
                bException = true;
                debug.LogFunction(1, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, "Got SQL exception errorString [{0}]", procErrorString);
                debug.LogFunction(1, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, "Got exception errorString [{0}]", errorString);
                errorCode = (int)MSG_CODE.TM_ERROR_SUBMIT_JOB;
                debug.LogFunction(5, "TaskSubmitter.SubmitBackupJob", (ulong)runTimeAssocId, SQlwriter.GetStringBuilder().ToString());
                errorString = String.Format("Step 5 Failed to submit job for runtimeassocid [{0}] [{1}]", runTimeAssocId, errorString);
                Util.LogException("SubmitBackupJob", runTimeAssocId, errorString, e);
                // Marks database failures apart from other exceptions.
                if (e is System.Data.Common.DbException)
                {
                    dbExceptionOccurred = true;
                }
            }
        }
    }
}
