/*
 * Submits restore jobs for one subtask and reports the outcome through handler fields instead of a
 * return value. It first decides from the task's associated entities whether the subtask is a VM
 * replication schedule. For operation type 1007 it then asks the data service whether site
 * replication or live sync must run, and decodes the replication entities that come back. The job
 * is then skipped for a holiday, disabled activity or a closed operation window. Otherwise one job
 * request row is saved and TM_InsertJobAndOptions is called once per job, with run task options,
 * Oracle options and the pass phrase handled after each call. Any exception is caught and turned
 * into an error code.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace EvTaskMgrManaged
{
    internal partial class TaskSubmitter : CV.WebServer.Handlers.CVWebHandlerBase
    { 
        /// <summary>
        /// Callers read errorCode, errorString, jobId, jobIdList, bException and
        /// dbExceptionOccurred, all set here on the handler. The method reads task, taskid,
        /// initFrom, inputXml and Db from the same instance. predecessor is passed unchanged to
        /// every TM_InsertJobAndOptions call. The two early returns after the replication and live
        /// sync checks happen before any job request row is added; the empty-VSA return comes after
        /// the row is saved.
        /// </summary>
        private void SubmitRestoreJob(CV.WebServer.Services.TmSubTask subTask, long predecessor)
        { 
            try
            {
                // Filled by ref by the replication checks and by TM_AddMissingEnities. When a
                // check says not to run, a nonzero value here becomes errorCode in place of the
                // generic empty-response constant.
                Int32? jobSlots = 0;
                // Thread limit for VM replication jobs, read from maxJobsPerSyncSchedule and
                // capped at 20. It stays 0 on every other path and is only consulted when VM jobs
                // are built.
                int maxNumberOfThreads = 0;
                // Takes the value 1 only when the request came from a script. It can later be
                // reset to 0 for release 15 clients, or forced to 2 for file system preview tasks, and it is
                // passed as the status to TM_InsertJobAndOptions.
                int SubmitScriptJobs = (initFrom == initFromConst.script) ? 1 : 0;

                // Message buffer passed by ref to each data service call, so any call may
                // overwrite it. It is copied into errorString after TM_AddMissingEnities and after
                // each job submission.
                string messages = "";
                // Becomes true when the VSA response contains any site in revert mode, and is then
                // passed to getVMsForReplication.
                bool bRevert = false;
                // Becomes true when the run options carry the do-not-frozen-snap option. It forces
                // the thread limit to 1 just before the VM jobs are built.
                bool bRevertBefore11SP10 = false;
                // Number of jobs requested from getVMsForReplication. It becomes the number of
                // subclient groups in the VSA response, but is reset to 1 when the thread limit is
                // above 1.
                int noOfJobs = 1;
                int subclientJobsLeft = 0;
                AppMsg.GetVSAReplicationResp vsaInfo = null;
                AppMsg.LiveSyncReplicationResp liveInfo = null;
                List<List<AppMsg.VSAReplicationInfo>> subclientJobsList = null;
                // Becomes true when the run options carry the reverse-sync option;
                // getVMsForReplication receives it as the failback flag.
                bool bFailBack = false;
                // Decides which arm of the first switch runs for 1007, and later whether jobs are
                // built from vsaInfo or through the general submission loop.
                bool isVMReplicationSchedule = false;


                // Starts empty and gets content only when input XML is decoded into it for
                // operation type 1007. A non-null runTaskOptions on it later causes the options to
                // be stored with each submitted job.
                TMMsgMsg.TaskOperationReq taskReq = new TMMsgMsg.TaskOperationReq();
                int capWindow = 0, apptypeid = 0; 
                // The operation window option of the subtask. Nothing reads it until
                // IsOperationAllowed runs before a job request is created.
                capWindow = Util.GetOptionValue(subTask.TmSubTaskOptions, (int)TMMsgSubtaskMsg.SubtaskOptionType.TM_OP_WINDOW_OPT);

                // Loads the associations from Db when the task arrived without them. The app type
                // checks here and the per-job Oracle options later both read this list.
                if(null == task.TmAssocEntities || task.TmAssocEntities.Count() == 0)
                {
                    task.TmAssocEntities = Db.TmAssocEntity.Where(rta => rta.TaskId == task.TaskId).ToList();
                }
                
                // With this parameter on, every associated entity is scanned, and apptypeid ends
                // as the app type of the last one. With it off, apptypeid stays 0 for the
                // operation-window check.
                if (Util.getGlobalParamValueInt("EnableQcmdAuthenticationForRmanRestores", Db) == 1)
                {
                    foreach (var taskassoc in task.TmAssocEntities)
                    {
                        apptypeid = taskassoc.ApptypeId;
                        switch (taskassoc.ApptypeId)
                        {
                            case 2:
                            case 22:
                            case 23:
                            case 80:
                                // Each matching entity queries the release of its own client. A
                                // single release 15 client among several entities is enough to
                                // clear the script status.
                                if(initFrom == initFromConst.script)
                                {
                                    uint releaseId = 0;
                                    new AppMgrCppSharp.CVClientCppSharp((uint)taskassoc.ClientId).getReleaseId(ref releaseId);
                                    if (releaseId == 15)
                                    {
                                        SubmitScriptJobs = 0;
                                    }
                                }
                                break;
                            // App type 106 marks the schedule as VM replication, wherever it
                            // appears in the list.
                            case 106:
                                isVMReplicationSchedule = true;
                                break;
                        }
                    }
                }
                else
                {
                    // With the parameter off, only the first association is examined, so app type
                    // 106 on a later entity does not mark the schedule. An empty list makes
                    // ElementAt throw, and the outer catch reports that.
                    if (task.TmAssocEntities.ElementAt(0).ApptypeId == 106)
                    {
                        isVMReplicationSchedule = true;
                    }
                }

                switch(subTask.OperationType)
                {
                    // these values get passed back in close, global param fetch, replication flags get used in spLaunchJob
                    case 1007 when isVMReplicationSchedule:
                        // Run flag returned by TM_doesReplicationTaskNeedToRun; 0 means the
                        // replication job must not be submitted.
                        Int32? bRevertVSAReplication = 0;
                        Int32? initiatedFrom = (Int32)initFrom;
                        // Parsed here so it can be passed by ref to the replication check, which
                        // may replace it with the replication entities to use.
                        System.Xml.Linq.XElement TMInputXML = (inputXml == null || string.IsNullOrEmpty(inputXml)) ? null : System.Xml.Linq.XElement.Parse(inputXml);
                        if (inputXml != null && !string.IsNullOrEmpty(inputXml))
                        {
                            XmlManagedMsg.XMLDecoder.ReadXml(TMInputXML.ToString(),taskReq);
                            if (taskReq != null)
                            {
                                if(taskReq.runTaskOptions != null)
                                {
                                    if(taskReq.runTaskOptions.options != null &&  taskReq.runTaskOptions.options.Count > 0)
                                    {
                                        // Matching options are gathered into a separate list
                                        // first, because they are removed from the option list
                                        // below.
                                        var selectedOption = (from p in taskReq.runTaskOptions.options
                                                             where p.optionId == (long)AppMsg.TaskManagerOptionId.OPT_DO_NOT_FROZEN_SNAP_LOCAL_RESTORES
                                                             select p).ToList();
                                        // SingleOrDefault throws when the reverse-sync option
                                        // appears more than once. That exception ends in the outer
                                        // catch with the invalid-schedule-XML code.
                                        if (taskReq.runTaskOptions.options.SingleOrDefault(r => r.optionId == (long)TMMsgMsg.AsyncRestoreTaskOptions.OPT_ASYNC_RESTORE_DO_REVERSE_SYNC) != null)
                                        {
                                            bFailBack = true;
                                            debug.LogFunction("TaskSubmitter.SubmitRestoreJob", (UInt64)runTimeAssocId,
                                                "Got failback request for subTaskId [{0}] request from [{1}]", subTask.SubTaskId, initFrom.ToString());
                                        }
                                        // Only a request that carries the option limits
                                        // replication to a single thread further down.
                                        if(selectedOption.Count > 0)
                                        {
                                            foreach (var item in selectedOption)
                                            {
                                                // Removing the option keeps it out of taskReq.
                                                // taskReq is re-encoded and stored as each job's run
                                                // task options after submission.
                                                taskReq.runTaskOptions.options.Remove(item);
                                            }

                                            bRevertBefore11SP10 = true;
                                        }

                                    }
                                }
                            }
                        }
                        debug.LogFunction("TaskSubmitter.SubmitRestoreJob", (UInt64)runTimeAssocId,
                                "Checking if Site Replication needs to be run for subTaskId [{0}] request from [{1}]",
                                subTask.SubTaskId, initFrom.ToString());

                        // Sends the subtask id, origin and locale. On return it gets the run flag,
                        // a slot count or error value in jobSlots, messages, and possibly a
                        // replaced TMInputXML carrying the VSA replication entities.
                        base.GetService<CV.WebServer.Services.ICVTMDataContext>().TM_doesReplicationTaskNeedToRun(subTask.SubTaskId, initiatedFrom, LocaleId, ref bRevertVSAReplication, ref jobSlots, ref messages, ref TMInputXML, Db);
                        // Commits pending changes in Db before the result is acted on, so they are
                        // kept even when the check says not to run.
                        Db.SaveChanges();
                        if (bRevertVSAReplication == 0)
                        {
                            // Example: jobSlots 0 gives LP_ER_VSA_REPLICATION_RESPONSE_IS_EMPTY,
                            // while jobSlots 5 gives errorCode 5.
                            errorCode = (jobSlots == 0) ? ((int)(uint)CvEvEnumAppMsg.LpError.LP_ER_VSA_REPLICATION_RESPONSE_IS_EMPTY) : jobSlots.Value;
                            // When the check returns no text, a fallback message naming the
                            // subtask is built; its bracket is then empty.
                            errorString = string.IsNullOrEmpty(messages) ? $"Do not run Site Replication for subTaskId [{subTask.SubTaskId}] [{messages}]" : messages;
                            debug.LogFunction("TaskSubmitter.SubmitRestoreJob", (UInt64)runTimeAssocId, "{0}", errorString);
                            return;
                        }
                        else
                        {
                            // A nonzero run flag with no returned XML leaves vsaInfo null. The
                            // submission step later turns that into the empty-response error and
                            // stops.
                            if(TMInputXML != null)
                            {
                                vsaInfo = new AppMsg.GetVSAReplicationResp();
                                debug.LogFunction("TaskSubmitter.SubmitRestoreJob", (UInt64)runTimeAssocId,
                                    "For subTaskId [{0}] request from [{1}] got replication entities [{2}]",
                                    subTask.SubTaskId, initFrom.ToString(), TMInputXML.ToString());

                                XmlManagedMsg.XMLDecoder.ReadXml(TMInputXML.ToString(), vsaInfo);

                                if(vsaInfo != null && vsaInfo.siteInfo != null)
                                {
                                    // Only the first revert entry is logged, but any one of them
                                    // is enough to set bRevert.
                                    AppMsg.VSAReplicationInfo info = vsaInfo.siteInfo.Where(o => o.flags == (int)AppMsg.CVVSA_REPLICATION_MODE.CVVSA_REPLICATION_MODE_REVERT).FirstOrDefault();
                                    if (info != null)
                                    {
                                        debug.LogFunction("TaskSubmitter.SubmitRestoreJob", (UInt64)runTimeAssocId,
                                        "Found replicationId [{0}] with revert status set",
                                         info.replicationId);
                                        bRevert = true;
                                    }
                                    // Splitting by subclient is only tried when there is more than
                                    // one site entry.
                                    if (vsaInfo.siteInfo.Count > 1)
                                    {
                                        try
                                        {
                                            // Revert entries are left out, and the rest are
                                            // grouped by parent subclient id when it is positive,
                                            // or else by the entity's own subclient id. Example:
                                            // two VMs under parent subclient 10 and one with no
                                            // parent in subclient 12 give two groups, so noOfJobs
                                            // becomes 2.
                                            subclientJobsList = vsaInfo.siteInfo.Where(o => o.flags != (int)AppMsg.CVVSA_REPLICATION_MODE.CVVSA_REPLICATION_MODE_REVERT).ToList().
                                                GroupBy(v => (v.parentSubclient != null && v.parentSubclient.subclientId > 0) ? v.parentSubclient.subclientId : v.entity.subclientId).Select(g => g.ToList()).ToList();

                                            if (subclientJobsList != null && subclientJobsList.Count > 1)
                                            {
                                                noOfJobs = subclientJobsList.Count;
                                                debug.LogFunction("TaskSubmitter.SubmitRestoreJob", (UInt64)runTimeAssocId,
                                                    "Schedule has VMs in [{0}] different subclients", noOfJobs);
                                            }
                                        }
                                        catch(Exception)
                                        {
                                            // A null parentSubclient is handled, but a null entity
                                            // throws inside the grouping. The failure is only
                                            // logged, and noOfJobs keeps its value of 1.
                                            debug.LogFunction("TaskSubmitter.SubmitRestoreJob", (UInt64)runTimeAssocId,
                                                "Entity information is missing in VSA response [{0}]", TMInputXML.ToString());
                                        }
                                    }
                                }
                            }
                        }


                        // No lower bound is applied, so 0 or a negative value passes through and
                        // counts as not above 1 when the jobs are built.
                        maxNumberOfThreads = Util.getGlobalParamValueInt("maxJobsPerSyncSchedule", Db);
                        if (maxNumberOfThreads > 20)
                        {
                            maxNumberOfThreads = 20;
                        }

                        break;
                    case 1007:
                        //these are the run task options from command center
                        System.Xml.Linq.XElement runTaskOptionsXml = (inputXml == null || String.IsNullOrEmpty(inputXml)) ? null : System.Xml.Linq.XElement.Parse(inputXml);
                        if (inputXml != null && !String.IsNullOrEmpty(inputXml))
                        {
                            // Only the run options are decoded here. They are stored with each job
                            // after submission, and the live sync check below does the remaining
                            // work for this case.
                            XmlManagedMsg.XMLDecoder.ReadXml(runTaskOptionsXml.ToString(), taskReq);
                        }
                        break;
                    default:
                        break;
                }
                //check for live sync 
                if(subTask.OperationType == 1007)
                {
                    // Run task class enabled vmVerAndroll operation
                    if(!isVMReplicationSchedule)
                    {
                        // Live sync counterpart of the VSA check: 0 means no job should run. It is
                        // handled with the same error constant and the same message as site
                        // replication.
                        Int32? bRunNBMVersionAndRollOver = 0;
                        Int32? initiatedFrom = (Int32)initFrom;
                        System.Xml.Linq.XElement TMInputXML = (inputXml == null || string.IsNullOrEmpty(inputXml)) ? null : System.Xml.Linq.XElement.Parse(inputXml);
                        debug.LogFunction("TaskSubmitter.SubmitRestoreJob", (UInt64)runTimeAssocId,
                                "Checking if Live Sync Replication needs to be run for subTaskId [{0}] request from [{1}]",
                                subTask.SubTaskId, initFrom.ToString());

                        // Same contract as the replication check. TMInputXML may come back holding
                        // the live sync entities, which are decoded into liveInfo.
                        base.GetService<CV.WebServer.Services.ICVTMDataContext>().TM_doesLiveSyncTaskNeedToRun(subTask.SubTaskId, initiatedFrom, LocaleId, ref bRunNBMVersionAndRollOver, ref jobSlots, ref messages, ref TMInputXML, Db);
                        // Commits pending changes before the decision, as after the replication
                        // check.
                        Db.SaveChanges();
                        if (bRunNBMVersionAndRollOver == 0)
                        {
                            errorCode = (jobSlots == 0) ? ((int)(uint)CvEvEnumAppMsg.LpError.LP_ER_VSA_REPLICATION_RESPONSE_IS_EMPTY) : jobSlots.Value;
                            errorString = string.IsNullOrEmpty(messages) ? $"Do not run Site Replication for subTaskId [{subTask.SubTaskId}] [{messages}]" : messages;
                            debug.LogFunction("TaskSubmitter.SubmitRestoreJob", (UInt64)runTimeAssocId, "{0}", errorString);
                            return;
                        }
                        else
                        {
                            // Without returned XML, liveInfo stays null and the general loop
                            // submits a single job with no replication info.
                            if (TMInputXML != null)
                            {
                                liveInfo = new AppMsg.LiveSyncReplicationResp();
                                debug.LogFunction("TaskSubmitter.SubmitRestoreJob", (UInt64)runTimeAssocId,
                                    "For subTaskId [{0}] request from [{1}] got replication entities [{2}]",
                                    subTask.SubTaskId, initFrom.ToString(), TMInputXML.ToString());

                                XmlManagedMsg.XMLDecoder.ReadXml(TMInputXML.ToString(), liveInfo);
                            }
                        }
                    }
                }

                // A file system preview task always submits with status 2, overriding both the
                // script and release checks.
                if (task.TaskType == (int)CV.WebServer.Services.TaskTypeConst.IMMEDIATE_FS_PREVIEW)
                {
                    SubmitScriptJobs = 2;
                }

                debug.LogFunction(3, "TaskSubmitter.SubmitRestoreJob",
                     (UInt64)runTimeAssocId,
                    "Step 1 Adding missing Entities for taskId [{0}] with subTaskId [{1}]", 
                    taskid, subTask.SubTaskId);

                // Runs for every request that reaches this point, before any skip check.
                // errorString takes its messages even when a later step replaces them.
                base.GetService<CV.WebServer.Services.ICVTMDataContext>().TM_AddMissingEnities(taskid, subTask.SubTaskId, ref jobSlots, ref messages, Db);
                errorString = messages;

                debug.LogFunction(3,
                    "TaskSubmitter.SubmitRestoreJob",
                    (UInt64)runTimeAssocId,
                    "Step 2 Job is getting submitted for taskId [{0}] with subTaskId [{1}]", 
                    taskid, subTask.SubTaskId);

                var holidayName = "";
                var holidayId = 0;

                // The skip checks run in order: holiday, disabled activity, then operation window.
                // A job request is created only when all three pass. IsHoliday is consulted only
                // when checkForHoliday is set.
                if (checkForHoliday && IsHoliday(0, 0, out holidayName, out holidayId))
                {
                    // Raises an informational event. Its arguments are pushed in order: the
                    // subtask type name, the subtask name and the holiday name.
                    AppMgrCppSharp.EVEventCppSharp evEvent = new AppMgrCppSharp.EVEventCppSharp();
                    evEvent.setFocusForManaged(Util.getFocus(), 1, true);
                    evEvent.initializeEventManaged(2, "TaskManager", 0);
                    evEvent.push(((SubTaskTypeConst)subTask.SubTaskType).ToString());
                    evEvent.push(subTask.SubTaskName);
                    evEvent.push(holidayName);


                    evEvent.info((int)CvEvEnumAppMsg.CvError.CV_JOB_SKIP_DUE_HOLIDAY_ERROR, 0u, 0);

                    // Dropped-job statistics are recorded only when createDroppedStats is set. The
                    // first errorString text is written to the log, then replaced by the shorter
                    // text stored with the stats.
                    if (createDroppedStats)
                    {
                        errorString = $"Creating stats for job skipped due to Holiday [{holidayName}]";
                        debug.LogFunction(5, "TaskSubmitter.SubmitRestoreJob", 0,
                            errorString);
                        errorString = $"Skipped due to Holiday '{holidayName}'.";
                        new EvExternalCppSharp.JMDropJobStatsCppSharp().createRstStats((EvExternalCppSharp.JMDropJobStatsCppSharp.CV_Initiated_From)3, (UInt64)subTaskid, 0,
                            Util.GetUnixTime(DateTime.Now),
                            (EvExternalCppSharp.JMDropJobStatsCppSharp.CVJob_Submit_Error)12,
                            errorString);
                    }

                    // Resets errorString for the alerts, because the statistics branch may not
                    // have run.
                    errorString = $"Skipped due to Holiday '{holidayName}'.";
                    debug.LogFunction(5, "TaskSubmitter.SubmitRestoreJob", 0,
                        "Sending alert for job skipped");

                    // One skipped-job alert is sent per associated entity, each with the same
                    // timestamp source and holiday text.
                    foreach (var taskAssoc in task.TmAssocEntities)
                    {
                        SendJobSkippedAlert(subTask, taskAssoc, taskid, 0, Util.GetUnixTime(DateTime.Now), (int)TMMsgTaskMsg.TaskManagerErrorId.TM_ERR_SKIP_HOLIDAY, errorString, SubTaskTypeConst.RESTORE, TMMsgMsg.TaskOperationType.TASK_RESTORE);
                    }

                    errorString = $"Step 3 Job is skipped because of holiday id [{this.holidayId}], holidayName [{holidayName}]";
                    debug.LogFunction(1, "TaskSubmitter.SubmitRestoreJob", 0,
                        errorString);
                }
                else if (!isActivityEnabled)
                {
                    // Unlike the holiday skip, this branch records dropped statistics every time,
                    // and it leaves errorCode as it was.
                    errorString = $"Step 3 Job is skipped because of activity disabled for runtimeAssocId [{runTimeAssocId}]";
                    new EvExternalCppSharp.JMDropJobStatsCppSharp().createRstStats((EvExternalCppSharp.JMDropJobStatsCppSharp.CV_Initiated_From)3, (UInt64)subTaskid, 0,
                        Util.GetUnixTime(DateTime.Now),
                        (EvExternalCppSharp.JMDropJobStatsCppSharp.CVJob_Submit_Error)7,
                        errorString);
                    debug.LogFunction(1, "TaskSubmitter.SubmitRestoreJob", 0,
                        errorString);
                }
                else if (!Util.IsOperationAllowed(capWindow, apptypeid, 8, 0, 0, 0, task.TaskId, 1, Db))
                {
                    // Only this skip sets errorCode; the holiday and activity skips report through
                    // errorString alone.
                    errorCode = (int)CvEvEnumAppMsg.CvError.CV_OPERATION_WINDOW_IS_CLOSED;
                    errorString = $"Step 3 Job is skipped because of operation window for runtimeAssocId [{runTimeAssocId}]";
                    debug.LogFunction(1, "TaskSubmitter.SubmitRestoreJob", 0,
                        errorString);
                }
                else
                {
                    // One request row is shared by every job submitted below. It is saved first so
                    // its JobRequestId can be passed to TM_InsertJobAndOptions.
                    var jobRequest = new CV.WebServer.Services.TmJobRequest()
                    {
                        Created = Util.GetUnixTime(DateTime.Now),
                        InitiatedFrom = (int)initFrom,
                        OperationType = subTask.OperationType,
                        SubTaskId = subTask.SubTaskId,
                        SubTaskType = subTask.SubTaskType,
                        TaskId = taskid,
                        UserId = userId,
                        SubOperationType = subTask.SubOperationType
                    };
                    debug.LogFunction(3, "TaskSubmitter.SubmitRestoreJob", (UInt64)runTimeAssocId,
                        "Step 3 Submit changes to DB for taskId [{0}] with subTaskId [{1}]",
                        taskid, subTask.SubTaskId);
                    Db.TmJobRequest.Add(jobRequest);
                    Db.SaveChanges();

                    Int64? submittedJobId = 0;
                    Int32? jobCreationError = 0;

                    if(subTask.OperationType == 1007 && isVMReplicationSchedule)
                    {
                        // Reached when the replication check returned no entity XML or the decoded
                        // response has no site list. The job request row saved above remains.
                        if (vsaInfo == null || vsaInfo.siteInfo == null)
                        {
                            errorCode = (int)(uint)CvEvEnumAppMsg.LpError.LP_ER_VSA_REPLICATION_RESPONSE_IS_EMPTY;
                            errorString = $"Do not run Site Replication for subTaskId [{subTask.SubTaskId}] ";
                            debug.LogFunction(1, "TaskSubmitter.SubmitRestoreJob", 0,
                                string.Format("Not starting replication job since VSA response is empty. "));
                            return;
                        }
                        else
                        {
                            // Example: with maxNumberOfThreads 4 and three subclient groups,
                            // noOfJobs drops to 1 and the groups are not split into separate jobs.
                            // With a limit of 0 or 1, or when the option forced 1, noOfJobs keeps
                            // the group count.
                            if(bRevertBefore11SP10)
                            {
                                maxNumberOfThreads = 1;
                            }
                            if (maxNumberOfThreads > 1)
                            {
                                noOfJobs = 1;
                                if (maxNumberOfThreads > 1)
                                {
                                    debug.LogFunction("TaskSubmitter.SubmitRestoreJob", (UInt64)runTimeAssocId,
                                        "VM buckets is enabled.  Do not separate jobs by subclients.");
                                }
                            }
                            List<TMMsgMsg.EntityListResp> entitylist = null;
                            // Each element of the returned list becomes exactly one job, and its
                            // count is logged below.
                            entitylist = getVMsForReplication(subTask.SubTaskId, vsaInfo, bRevert, maxNumberOfThreads,
                                noOfJobs, subclientJobsLeft, bFailBack);
                            debug.LogFunction("TaskSubmitter.SubmitRestoreJob", (UInt64)runTimeAssocId,
                                "Starting [{0}] job(s) for replication subTaskId [{1}] that was started from [{2}]",
                                entitylist.Count, subTask.SubTaskId, initFrom.ToString());
                            foreach (TMMsgMsg.EntityListResp entity in entitylist)
                            {
                                // The entity list is encoded to XML and parsed, so that it can be
                                // passed as the entity list of this job.
                                string replicationIds = XmlManagedMsg.XMLEncoder.encode(entity);
                                System.Xml.Linq.XElement entityList = System.Xml.Linq.XElement.Parse(replicationIds);
                                // Reset before each call so that the id read afterwards comes from
                                // this call, or stays 0.
                                submittedJobId = 0;

                                debug.LogFunction(3,
                                "TaskSubmitter.SubmitRestoreJob", (UInt64)runTimeAssocId,
                                    "Step 4 Restore Job is getting submitted for subTaskId [{0}]", subTask.SubTaskId);

                                debug.LogFunction(2, "TaskSubmitter.SubmitRestoreJob", (UInt64)runTimeAssocId,
                                    "Calling TM_InsertJobAndOptions with inputs: JobRequestId[{0}], taskId[{1}], subtaskId[{2}], subTaskType[{3}], predecessor[{4}], status[{5}], userid[{6}] replicationIds [{7}]",
                                    jobRequest.JobRequestId, taskid, subTask.SubTaskId, subTask.SubTaskType, predecessor, SubmitScriptJobs, userId, replicationIds);

                                base.GetService<CV.WebServer.Services.ICVTMDataContext>().TM_InsertJobAndOptions(jobRequest.JobRequestId, 0, taskid, subTask.SubTaskId, subTask.SubTaskType, predecessor, sequenceNumber, 0, SubmitScriptJobs, userId, 0, 0, entityList, entityInfo: null, ref submittedJobId, ref jobCreationError, ref messages, Db);

                                debug.LogFunction(5,
                                   "TaskSubmitter.SubmitRestoreJob", (UInt64)runTimeAssocId,
                                    "Step 4 Restore Job submission returned for subTaskId [{0}]", subTask.SubTaskId);

                                // The id is added to jobIdList even when the call reports an
                                // error. errorCode and errorString are overwritten on every pass.
                                jobId = submittedJobId.Value;
                                jobIdList.Add(jobId.ToString());
                                errorCode = jobCreationError.Value;
                                errorString = messages;
                                // Only a positive code counts as failure; 0 and negative values
                                // take the success branch.
                                if (errorCode > 0)
                                {
                                    debug.LogFunction(1, "TaskSubmitter.SubmitRestoreJob", (UInt64)runTimeAssocId,
                                    "{0}", errorString);
                                    // for posting to Lastest events
                                    debug.LogFunction(5, "TaskSubmitter.SubmitRestoreJob", 0,
                                    this.SQlwriter.GetStringBuilder().ToString());
                                    errorString = $"Step 4 Failed to submit job for replication IDs= {replicationIds} [{messages}]";
                                    //for logging locally
                                    debug.LogFunction("TaskSubmitter.SubmitRestoreJob", (UInt64)runTimeAssocId, "{0}",
                                    errorString);

                                }
                                else
                                {
                                    debug.LogFunction(1,
                                    "TaskSubmitter.SubmitRestoreJob", 0,
                                string.Format("Got Restore JobId <{0}> for replication IDs [{1}]", jobId, replicationIds));
                                }

                                // for failback we need to save the input XML
                                if(taskReq != null && taskReq.runTaskOptions != null)
                                {
                                    // inputXml is overwritten with the re-encoded request. Later
                                    // readers of that field therefore see it without the removed
                                    // option.
                                    inputXml = XmlManagedMsg.XMLEncoder.encode(taskReq);
                                    System.Xml.Linq.XElement TMInputXML = System.Xml.Linq.XElement.Parse(inputXml);
                                    debug.LogFunction(2,
                                        "TaskSubmitter.SubmitRestoreJob", 0,
                                        "Calling TM_InsertRunTaskOptions with inputs: taskId [{0}], subTaskId [{1}], jobId [{2}], request [{3}]",
                                        task.TaskId, subTask.SubTaskId, jobId, TMInputXML);
                                    base.GetService<CV.WebServer.Services.ICVTMDataContext>().TM_InsertRunTaskOptions(task.TaskId, subTask.SubTaskId, jobId, TMInputXML, ref jobCreationError, ref messages, Db);
                                    // errorCode now reflects the options insert rather than the
                                    // job submission that preceded it.
                                    errorCode = jobCreationError.Value;
                                    errorString = messages;
                                    if(errorCode != 0)
                                    {
                                        debug.LogFunction(3, "TaskSubmitter.SubmitRestoreJob", 0,
                                        "Failed to insert run task options for subtaskId [{0}] and jobId [{1}] with errorCode [{2}] errorString [{3}].",
                                        subTask.SubTaskId, jobId, errorCode, errorString);
                                    }
                                    else
                                    {
                                        debug.LogFunction(5, "TaskSubmitter.SubmitRestoreJob", 0,
                                            "Inserted run task options for subtaskId [{0}] and jobId [{1}].",
                                            subTask.SubTaskId, jobId);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Number of submissions. It becomes the count of live sync jobs from
                        // getJobsForReplication, and is 1 in every other case.
                        int loop = 1;
                        List<AppMsg.LiveSyncReplicationResp> jobsList = new List<AppMsg.LiveSyncReplicationResp>();
                        if(subTask.OperationType == 1007)
                        {
                            if(liveInfo != null && liveInfo.siteInfo != null)
                            {
                                jobsList = getJobsForReplication(liveInfo);
                                if(jobsList != null && jobsList.Count > 0)
                                {
                                    loop = jobsList.Count;
                                }
                            }
                        }
                        // Keeps at least one submission whatever the live sync grouping returned.
                        if(loop < 1)
                        {
                            loop = 1;
                        }

                        debug.LogFunction(2,
                            "TaskSubmitter.SubmitRestoreJob", (UInt64)runTimeAssocId,
                            "No of jobs submitted :  [{0}], taskId [{1}], subtaskId [{2}], subTaskType [{3}] ",
                            loop, taskid, subTask.SubTaskId, subTask.SubTaskType);

                        for (int i = 0; i < loop; i++)
                        {
                            //for bug 63739 job id is returned with value but ends with the error
                            // Since dbTaskMgr will invoke a op-code: CV_TMSP_LAUNCH_CLOUD and dbTaskMgr.CV_TMSP_LAUNCH_CLOUD method contains an opcode 
                            // > DBSubmitScriptJobs() 
                            // > spGetSubmitTaskInfo
                            // where this will update the return value of GlobalSubmitScriptJobsParam on execution (but return value as 1) 
                            submittedJobId = 0;

                            debug.LogFunction(3, "TaskSubmitter.SubmitRestoreJob", (UInt64)runTimeAssocId,
                                "Step 4 Restore Job is getting submitted for subTaskId [{0}]", subTask.SubTaskId);

                            debug.LogFunction(2, "TaskSubmitter.SubmitRestoreJob", (UInt64)runTimeAssocId,
                                "Calling TM_InsertJobAndOptions with inputs: JobRequestId [{0}], taskId [{1}], subtaskId [{2}], subTaskType [{3}], predecessor [{4}], sequeceNumber [{5}], status [{6}], userid [{7}]",
                                jobRequest.JobRequestId, taskid, subTask.SubTaskId, subTask.SubTaskType, predecessor, sequenceNumber, SubmitScriptJobs, userId);

                            // A job gets its own replication XML only when its index has an entry
                            // with site info. Otherwise it is submitted with no entity list, which
                            // is the only form used for operation types other than 1007.
                            if (subTask.OperationType == 1007 && jobsList != null && jobsList.Count > i && jobsList[i].siteInfo != null)
                            {
                                System.Xml.Linq.XElement replicationInfo = System.Xml.Linq.XElement.Parse(XmlManagedMsg.XMLEncoder.encode(jobsList[i]));
                                base.GetService<CV.WebServer.Services.ICVTMDataContext>().TM_InsertJobAndOptions(jobRequest.JobRequestId, 0, taskid, subTask.SubTaskId, subTask.SubTaskType, predecessor, sequenceNumber, 0, SubmitScriptJobs, userId, 0, 0, replicationInfo, null, ref submittedJobId, ref jobCreationError, ref messages, Db);
                            }
                            else
                            {
                                base.GetService<CV.WebServer.Services.ICVTMDataContext>().TM_InsertJobAndOptions(jobRequest.JobRequestId, 0, taskid, subTask.SubTaskId, subTask.SubTaskType, predecessor, sequenceNumber, 0, SubmitScriptJobs, userId, 0, 0, entityList: null, entityInfo: null, ref submittedJobId, ref jobCreationError, ref messages, Db);
                            }
                            

                            debug.LogFunction(5,
                                "TaskSubmitter.SubmitRestoreJob", (UInt64)runTimeAssocId,
                                "Step 4 Restore Job submission returned for subTaskId [{0}]", subTask.SubTaskId);


                            // As on the VM path, the id is recorded even when the call reports an
                            // error, and the shared error fields then describe this call.
                            jobId = submittedJobId.Value;
                            jobIdList.Add(jobId.ToString());
                            errorCode = jobCreationError.Value;
                            errorString = messages;
                            if (errorCode > 0)
                            {
                                debug.LogFunction(1, "TaskSubmitter.SubmitRestoreJob", (UInt64)runTimeAssocId,
                                "ErrorString [{0}]", errorString);
                                // for posting to Lastest events
                                debug.LogFunction(5, "TaskSubmitter.SubmitRestoreJob", 0,
                                this.SQlwriter.GetStringBuilder().ToString());
                                errorString = $"Step 4 Failed to submit job for runtimeassocid {runTimeAssocId} [{errorString}]";
                                //for logging locally
                                debug.LogFunction("TaskSubmitter.SubmitRestoreJob", (UInt64)runTimeAssocId,
                                "ErrorString [{0}]", errorString);

                            }
                            else
                            {
                                debug.LogFunction(1,
                                "TaskSubmitter.SubmitRestoreJob", 0,
                            string.Format("Got Restore JobId [{0}]", jobId));
                            }
                            // Runs after every submission, failed ones included. The job id passed
                            // may be 0, and an app type in the list triggers one insert per
                            // matching association.
                            foreach (var taskassoc in task.TmAssocEntities)
                            {
                                switch (taskassoc.ApptypeId)
                                {

                                    case 2:
                                    case 3:
                                    case 22:
                                    case 23:
                                    case 37:
                                    case 62:
                                    case 80:
                                    case 103:
                                    case 128:
                                    debug.LogFunction(4, "TaskSubmitter.SubmitRestoreJob", 
                                        (UInt64)runTimeAssocId, "Insert Oracle Options for taskId [{0}] with subTaskId [{1}]", 
                                        taskid, subTask.SubTaskId);

                                    //all of these only have 1 subclient
                                    InsertOracleOption(subTask, taskassoc.InstanceId, taskassoc.BackupsetId, (AppMgrCppSharp.CvAppType)taskassoc.ApptypeId, submittedJobId);
                                        break;
                                }
                            }
                            //for bug 68467 - since failback tasks are post restores, it can have run task options, save it through TM API
                            if (subTask.OperationType == 1007 && taskReq != null && taskReq.runTaskOptions != null)
                            {
                                inputXml = XmlManagedMsg.XMLEncoder.encode(taskReq);
                                System.Xml.Linq.XElement TMInputXML = System.Xml.Linq.XElement.Parse(inputXml);
                                debug.LogFunction(2,
                                    "TaskSubmitter.SubmitRestoreJob", 0,
                                    "Calling TM_InsertRunTaskOptions with inputs: taskId [{0}], subTaskId [{1}], jobId [{2}], request [{3}]",
                                    task.TaskId, subTask.SubTaskId, jobId, TMInputXML);
                                // errorCode and errorString are replaced by the result of this
                                // insert, as on the VM path.
                                base.GetService<CV.WebServer.Services.ICVTMDataContext>().TM_InsertRunTaskOptions(task.TaskId, subTask.SubTaskId, jobId, TMInputXML, ref jobCreationError, ref messages, Db);
                                errorCode = jobCreationError.Value;
                                errorString = messages;
                                if (errorCode != 0)
                                {
                                    debug.LogFunction(3, "TaskSubmitter.SubmitRestoreJob", 0,
                                    "Failed to insert run task options for subtaskId [{0}] and jobId [{1}] with errorCode [{2}] errorString [{3}].",
                                    subTask.SubTaskId, jobId, errorCode, errorString);
                                }
                                else
                                {
                                    debug.LogFunction(5, "TaskSubmitter.SubmitRestoreJob", 0,
                                    "Inserted run task options for subtaskId [{0}] and jobId [{1}].",
                                    subTask.SubTaskId, jobId);
                                }


                            }
                            // Called once per submitted job, after its Oracle and run task options
                            // are handled.
                            sendPassPhrase(subTask);
                        }
                    }
                }
            }
            catch (Exception e)
            {

                // Every exception, whatever its cause, sets the invalid-schedule-XML error code.
                // bException tells the caller the method did not finish.
                bException = true;
                errorCode = (int)CvEvEnumAppMsg.LpError.LP_ER_INVALID_INPUT_SCHEDULE_XML;
                debug.LogFunction(5, 
                    "TaskSubmitter.SubmitRestoreJob", 0, this.SQlwriter.GetStringBuilder().ToString());
                // Wraps whatever errorString held when the exception occurred, so the message from
                // the last completed step is kept.
                errorString = $"Failed to submit job for runtimeassocid [{runTimeAssocId}] [{errorString}]";
                Util.LogException("SubmitRestoreJob", runTimeAssocId, errorString, e);
                // dbExceptionOccurred is set only for DbException and its subclasses; other
                // exceptions leave it unchanged.
                if (e is DbException)
                {
                    dbExceptionOccurred = true;
                }
            }
        }
    }
}
