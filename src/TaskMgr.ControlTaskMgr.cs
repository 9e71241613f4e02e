/*
 * Dispatches task-manager requests that arrive as XML with a message type, and holds the job
 * resubmission, calendar view and next-run-time calculation paths. ControlTaskMgr is the entry
 * point: it logs the request, applies an external connection string, calls one handler chosen by
 * MessageType, and then turns either the shared _error state or an empty OutputXML into the reply.
 * Resubmission reads a job's task detail, builds a create-task request and runs it through a
 * second TaskMgr's ControlTaskMgr, retrying database failures through the bRetry flag that the
 * retry loop and _resubmitJob share; CreateTask uses the same retry loop. GetNextRunTimesForScs
 * builds a map from subtask keys to subclient schedules, then alternates ProcessSchedules with an
 * operation-window stored procedure until the map is empty or 100 rounds pass, with
 * subclientNextRuntimeMapping carrying per-subclient times between rounds.
 */
using CV.WebServer.Handlers;
using CV.WebServer.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Threading;
using System.Data.Common;

namespace EvTaskMgrManaged
{
    using TMMsgMsg;

    public partial class TaskMgr : CVWebHandlerBase
    {
        public int LocaleId { get; set; }
        public int CommcellId { get; set; }
        public int UserId { get; set; }
        public int MessageType { get; set; }
        public string SequenceNumber { get; set; }
        public string InputXML { get; set; }
        /// <summary>
        /// Written only by the handlers inside this class; callers such as _resubmitJob read it
        /// after ControlTaskMgr returns.
        /// </summary>
        public string OutputXML { get; protected set; }
        public bool FromUpgrade { get; set; }
        public bool EndUser { get; set; }
        /// <summary>
        /// When non-empty, ControlTaskMgr copies it into Util.ConnectionString and does not restore
        /// the previous value afterwards.
        /// </summary>
        public string ConnectionString { get; set; }
        public bool ignoreChecks { get; set; }
        public byte[] InputBuffer { get; set; }
        /// <summary>
        /// Filled by ControlTaskMgr with a logging-safe encoding of InputXML; handler error
        /// messages embed it, so it only holds the current request once ControlTaskMgr has run.
        /// </summary>
        public string logXML { get; set; }
        #region Resubmission
        /// <summary>
        /// With operationEntities present, resubmits each listed job in order and gathers the first
        /// new job id from each into one CreateTaskResp; without them, resubmits the single
        /// taskReq.jobId and leaves that call's output in place.
        /// </summary>
        void ResubmitJob(TaskOperationReq taskReq, CommServDBORMContext db)
        {
            if(taskReq.operationEntities != null)
            {
                CreateTaskResp resp = new CreateTaskResp();
                resp.jobIds = new List<string>();
                foreach(OperationEntity opEntity in taskReq.operationEntities)
                {
                    long jobId = opEntity.jobId;
                    ResubmitJob(jobId, taskReq.initiatedFrom, db);
                    // The single-job overload reports only through the shared _error, so the first
                    // failure stops the loop and later entities are not tried.
                    if (_error.ErrorCode != 0)
                    {
                        _debug.LogFunction(1, "TaskMgr.ResubmitJob", 0, "Resubmit for jobId [{0}] failed.  Finish request.", jobId);
                        break;
                    }
                    CreateTaskResp createResp = new CreateTaskResp();
                    // On success _resubmitJob has copied the inner create-task reply into
                    // OutputXML, so it is decoded here to pull out the new job id.
                    XmlManagedMsg.XMLDecoder.ReadXml(this.OutputXML, createResp);
                    if (createResp != null && createResp.jobIds != null && createResp.jobIds.Count > 0)
                    {
                        _debug.LogFunction(3, "TaskMgr.ResubmitJob", 0, "Adding jobId [{0}]", createResp.jobIds[0]);
                        // Only the first id of each reply is kept; for example, three entities
                        // that each succeed give a combined response with three ids.
                        resp.jobIds.Add(createResp.jobIds[0]);
                    }
                }
                // Logs the last per-job reply just before it is replaced by the combined response
                // built from resp.
                _debug.LogFunction(10, "TaskMgr.ResubmitJob", 0, "XML response = {0}", OutputXML);
                this.OutputXML = XmlManagedMsg.XMLEncoder.encode(resp);
                return;
            }
            ResubmitJob(taskReq.jobId, taskReq.initiatedFrom, db);
        }
        /// <summary>
        /// Resubmits one job: reads its task detail, rebuilds it as a create-task request under the
        /// caller's user, and submits it through a separate TaskMgr with bounded retries.
        /// </summary>
        void ResubmitJob(long inJobId, InitFromType initiatedFrom, CommServDBORMContext db)
        {
            int retryCount = 0;
            XElement jobInfo = null;
            // The create request runs on its own TaskMgr instance, so its InputXML and MessageType
            // do not overwrite this instance's request; only its OutputXML is copied back, and
            // only on success.
            TaskMgr tm = new TaskMgr();
            // Stays "1" when the task detail carries no task, since the sequence number is only
            // taken from the task below.
            var taskSeq = "1";
            long jobId = inJobId;
            // Cleared before the first attempt so a flag left over from earlier work cannot
            // trigger a retry.
            bRetry = false;
            _debug.LogFunction("TaskMgr.ResubmitJob", 0, "Resubmit job", inJobId);
            GetService<CV.WebServer.Services.ICVTMDataContext>().TM_GetTaskDetailByJob(jobId, UserId, LocaleId, ref jobInfo);
            _debug.LogFunction(10, "TaskMgr.ResubmitJob", 0, "Got Task detail [{0}]", XmlManagedMsg.XMLEncoder.encodeForLogging(jobInfo.ToString()));
            CreateTaskReq createTaskReq = new CreateTaskReq();
            GetTaskDetailResp getTaskDetailResp = new GetTaskDetailResp();
            var tagType = XmlManagedMsg.XMLDecoder.getTagType(jobInfo.ToString());
            // The detail call answers either with a task-detail message or with a generic error
            // reply, and the tag type decides which decoder to use.
            if (tagType != null && tagType.Equals(TagType.TAG_TMMSG_GETTASKDETAILRESP))
            {
                XmlManagedMsg.XMLDecoder.ReadXml(jobInfo.ToString(), getTaskDetailResp);
                createTaskReq.taskInfo = getTaskDetailResp.taskInfo;
                _debug.LogFunction(3, "TaskMgr.ResubmitJob", 0, "Creating job request");
                if (createTaskReq.taskInfo != null && createTaskReq.taskInfo.task != null)
                {
                    // A job run by another user is resubmitted under the caller only when
                    // foundPassword reports no password in its detail; otherwise it fails with
                    // CANNOT_RESUBMIT_DIFF_CREDENTIALS.
                    if (UserId != createTaskReq.taskInfo.task.runUserId)
                    {
                        if (foundPassword(jobInfo))
                        {
                            _debug.LogFunction(1, "TaskMgr.ResubmitJob", 0, "Cannot resubmit job that was run by userId [{0}] which has different credentials", createTaskReq.taskInfo.task.runUserId);
                            _error.ErrorCode = (int)Error.Codes.CANNOT_RESUBMIT_DIFF_CREDENTIALS;
                            return;
                        }
                        else
                            createTaskReq.taskInfo.task.runUserId = (uint)UserId;
                    }
                    createTaskReq.taskInfo.task.sequenceNumber = DateTime.Now.Ticks; //used for identifying JobController logs;
                    createTaskReq.taskInfo.task.initiatedFrom = initiatedFrom;
                    // The same ticks value becomes the inner TaskMgr's SequenceNumber, so its
                    // request log lines carry the job's sequence number.
                    taskSeq = createTaskReq.taskInfo.task.sequenceNumber.ToString();
                }
                // Carries the original job id into the new request, narrowed to uint.
                createTaskReq.submitJobId = (uint)inJobId;
                tm.CommcellId = Util.CommcellId;
                tm.LocaleId = LocaleId;
                tm.SequenceNumber = taskSeq;
                tm.UserId = UserId;
                tm.FromUpgrade = false;
                tm.EndUser = false;
                tm.ignoreChecks = false;
                // An empty connection string makes the inner ControlTaskMgr leave
                // Util.ConnectionString unchanged.
                tm.ConnectionString = "";
                // Routes the inner ControlTaskMgr to its CreateTask handler.
                tm.MessageType = (int)TagType.TAG_TMMSG_CREATETASKREQ;
                tm.InputXML = XmlManagedMsg.XMLEncoder.encode(createTaskReq);
                // Runs until an attempt does not set bRetry or the attempt count reaches
                // SchedulerConstants.retryCount; for example, with a limit of 3 and a database
                // exception every time, attempts 1 and 2 are each followed by a pause and attempt
                // 3 ends the loop.
                do
                {
                    _debug.LogFunction(3, "TaskMgr.ResubmitJob", 0, "Starting job request");
                    _resubmitJob(tm);
                    retryCount++;
                    if (!bRetry || retryCount >= SchedulerConstants.retryCount)
                        break;
                    bRetry = false;
                    Random random = new Random();
                    // Random.Next(0, 5) returns 0 to 4, so each pause lasts 5 to 9 seconds.
                    int secNext = 5 + random.Next(0, 5);
                    _debug.LogFunction(1, "TaskMgr.ResubmitJob", 0, "Exception Occurred in attempt [{0}]. Will retry for [{1}] more attempts. Next attempt in [{2}] secs.", retryCount, (SchedulerConstants.retryCount - retryCount), secNext);
                    System.Threading.Thread.Sleep(secNext * 1000);
                }
                while (true);
            }
            else
            {
                // The detail lookup returned an error reply, so its code and message are copied
                // into _error for the caller's response.
                GenericResp resp = new GenericResp();
                XmlManagedMsg.XMLDecoder.ReadXml(jobInfo.ToString(), resp);
                _debug.LogFunction(1, "TaskMgr.ResubmitJob", 0, "TM_GetTaskDetailByJob failed for jobId [{0}], with errorString [{1}]", inJobId, resp.errorMessage);
                _error.ErrorCode = resp.errorCode;
                _error.ErrorString = resp.errorMessage;
                _error.DisplayErrorString = resp.errorMessage;
            }
        }

        /// <summary>
        /// Only DbException marks the attempt for retry. Any exception fails the attempt with
        /// CV_ERR_TM_OPERATION_FAILED, so a resubmit that never ran is not taken for a success.
        /// </summary>
        void _resubmitJob(TaskMgr tm)
        {
            try
            {
                // The inner ControlTaskMgr returns its own error code, which becomes this
                // instance's error code.
                _error.ErrorCode = tm.ControlTaskMgr();
                if (_error.ErrorCode == 0 )
                {
                    _debug.LogFunction(10, "TaskMgr._resubmitJob", 0, "XML response = {0}", tm.OutputXML);
                    // Only a successful attempt replaces this instance's output; a failed one
                    // leaves OutputXML as it was.
                    OutputXML = tm.OutputXML;
                }
                else
                {
                    _debug.LogFunction(1, "TaskMgr._resubmitJob", 0, "XML response = {0}", tm.OutputXML);
                }
            }
            catch(Exception ex)
            {
                _error.ErrorCode = (int)TMMsgErrors.CV_ERR_TM_OPERATION_FAILED;
                if (ex is DbException)
                {
                    bRetry = true;
                }
            }
        }

        /// <summary>
        /// Does nothing when there are no run options; otherwise picks the options with one fixed
        /// option id and, only when exactly one matches, passes its value and the job ids to
        /// UpdateSubscriptionHelper, so zero or duplicate matches are ignored.
        /// </summary>
        void ProcessRunTaskOptions(List<string> jobIdList, RunTaskOptions runTaskOptions, CommServDBORMContext db)
        {
            if (runTaskOptions == null || runTaskOptions.options == null || runTaskOptions.options.Count() == 0)
                return;
            List<OptionFilter> optionFilters;
            optionFilters = runTaskOptions.options.Where(x => x.optionId == 0x65EB3E32).ToList();

            if (optionFilters != null && optionFilters.Count() == 1)
                UpdateSubscriptionHelper(optionFilters[0].value, jobIdList, db);
        }

        /// <summary>
        /// Decodes the job id from InputXML and returns the data context's XML unchanged as
        /// OutputXML; any failure, including bad input XML, becomes TM_GET_TASKDETAIL_FAILED with
        /// the logged input in the message.
        /// </summary>
        void GetTaskDetailByJob()
        {
            try
            {
                GetTaskDetailByJobReq req = new GetTaskDetailByJobReq();
                XmlManagedMsg.XMLDecoder.ReadXml(InputXML,req);
                XElement jobInfo = null;
                GetService<CV.WebServer.Services.ICVTMDataContext>().TM_GetTaskDetailByJob(req.jobId,UserId, LocaleId,ref jobInfo);
                OutputXML = jobInfo.ToString();
            }
            catch (Exception ex)
            {
                _error.ErrorCode = (int)Error.Codes.TM_GET_TASKDETAIL_FAILED;
                _error.ErrorString = string.Format("Failed to get the task details for given job. Input XML is [{0}]", logXML);
                Util.LogException("TaskMgr.GetTaskDetailByJob", 0, _error.ErrorString, ex);
            }
        }
        
        #endregion
        #region ControlTaskMgr members
        /// <summary>
        /// Entry point for one request: the return value is the final _error code, and OutputXML
        /// holds either the handler's reply, the error XML, or a generic success reply.
        /// </summary>
        public int ControlTaskMgr()
        {
            // Cleared first so the empty check after dispatch can tell whether the handler
            // produced a reply.
            OutputXML = "";
            TagType tagType = (TagType)MessageType;
            _error.Locale = LocaleId;
            _debug.LogFunction("ControlTaskMgr", 0, "Request received for [{0}], userId [{1}], commcellId [{2}], sequenceNumber [{3}], fromUpgrade [{4}], endUser [{5}]", tagType.ToString(), UserId, CommcellId, SequenceNumber, FromUpgrade, EndUser);
            logXML = XmlManagedMsg.XMLEncoder.encodeForLogging(InputXML);
            _debug.LogFunction("ControlTaskMgr", 0, "Input xml {0}", logXML);
            if (!string.IsNullOrEmpty(ConnectionString))
            {
                Util.ConnectionString = ConnectionString;
                _debug.LogFunction("ControlTaskMgr", 0, "Using external connection string.");
            }
            else
                ConnectionString = "";
            // Message types not listed here call no handler and fall through to the generic reply
            // below.
            switch (tagType)
            {
                case TagType.TAG_TMMSG_MODIFYTASKREQ:
                    ModifyTask();
                    break;
                case TagType.TAG_TMMSG_VIEWCALENDARREQ:
                    ViewCalendar();
                    break;
                case TagType.TAG_TMMSG_CREATETASKREQ:
                // Both create tags are handled by the same CreateTask path.
                case TagType.TAG_TMMSG_CREATETASKSLOGONLYREQ:
                    CreateTask();
                    break;
                case TagType.TAG_TMMSG_TASKOPERATIONREQ:
                    PerformTaskOperation();
                    break;
                case TagType.TAG_TMMSG_GETTASKDETAILBYJOBREQ:
                    GetTaskDetailByJob();
                    break;
                case TagType.TAG_TMMSG_GETNEXTRUNTIMEFORSCSREQ:
                    GetNextRunTimesForScs();
                    break;
            }
            // An error always wins: any reply the handler already wrote is replaced by the error
            // XML.
            if (_error.ErrorCode != 0)
            {
                this.OutputXML = _error.GetErrorXML();
                _error.LogError("ControlTaskMgr", 0, string.Format("Received request type {0}", tagType.ToString()));
            }
            else if (string.IsNullOrEmpty(this.OutputXML))
            {
                GenericResp resp = new GenericResp();
                resp.errorCode = 0;
                resp.errorMessage = _error.ErrorString;
                if (!_bPreview)
                    this.OutputXML = XmlManagedMsg.XMLEncoder.encode(resp);
            }

            _debug.LogFunction(5, "ControlTaskMgr", 0, "Response replied message [{0}], response [{1}] ", tagType.ToString(), this.OutputXML);
            return _error.ErrorCode;
        }
        #endregion
        #region Create Task
        /// <summary>
        /// Repeats _createTask while an attempt ends with bRetry set, up to
        /// SchedulerConstants.retryCount attempts, pausing 5 to 9 seconds between them.
        /// </summary>
        public void CreateTask()
        {
            int retryCount = 0;
            bRetry = false;
            do
            {
                // Reset before each attempt so a failed attempt's code does not carry into a retry
                // that succeeds.
                _error.ErrorCode = 0;
                _createTask();
                retryCount++;
                if (!bRetry || retryCount >= SchedulerConstants.retryCount)
                    break;
                bRetry = false;
                Random random = new Random();
                int secNext = 5 + random.Next(0, 5);
                _debug.LogFunction(1, "TaskMgr.CreateTask", 0, "Exception Occurred in attempt [{0}]. Will retry for [{1}] more attempts. Next attempt in [{2}] secs.", retryCount, (SchedulerConstants.retryCount - retryCount), secNext);
                System.Threading.Thread.Sleep(secNext * 1000);
            }
            while (true);
        }

        #endregion
        #region View Calendar  Member
        /// <summary>
        /// Returns the tasks scheduled in the requested time range; a range that ends before now
        /// gets an empty task list rather than an error, and any exception becomes
        /// TM_GET_VIEWCALENDAR_FAILED.
        /// </summary>
        private void ViewCalendar()
        {
            _debug.LogFunction(3, "TaskMgr.ViewCalendar", 0, string.Format("Processing started {0}", DateTime.Now));
            _debug.LogFunction(5, "TaskMgr.ViewCalendar", 0, string.Format("Input xml {0}", logXML));
            try
            {
                GetTasksForCalendarReq req = new GetTasksForCalendarReq();
                XmlManagedMsg.XMLDecoder.ReadXml(InputXML,req);
                // Both sides are Unix times, so a toTime one second before the current time
                // already counts as past.
                if (req.timeRange.toTime < Util.GetUnixTime(DateTime.Now))
                {
                    _debug.LogFunction(1, "TaskMgr.ViewCalendar", 0, string.Format("Input time was in past {0}", req.timeRange.toTime));
                    GetTasksForCalendarResp resp = new GetTasksForCalendarResp();
                    this.OutputXML = XmlManagedMsg.XMLEncoder.encode(resp);
                    return;
                }
                var calender = new CalendarView()
                {
                    CommcellId = CommcellId,
                    LocaleId = this.LocaleId,
                    UserId = this.UserId,
                    SequenceNumber = this.SequenceNumber,
                    StartTime = Util.GetDateTime(req.timeRange.fromTime),
                    EndTime = Util.GetDateTime(req.timeRange.toTime)
                };

                _debug.LogFunction("TaskMgr.ViewCalendar", 0, string.Format("Start time {0} UTC End Time {1} UTC", calender.StartTime, calender.EndTime));

                var jobs = calender.GetJobForGivenRange();
                GetTasksForCalendarResp taskResp = new GetTasksForCalendarResp() { tasks = jobs };
                this.OutputXML = XmlManagedMsg.XMLEncoder.encode(taskResp,false);
                _debug.LogFunction(3, "TaskMgr.ViewCalendar", 0, string.Format("Processing end {0}", DateTime.Now));
            }
            catch (Exception ex)
            {
                _error.ErrorCode = (int)Error.Codes.TM_GET_VIEWCALENDAR_FAILED;
                _error.ErrorString = string.Format("Failed to get the calender view task list. Input XML is [{0}]", logXML);
                Util.LogException("TaskMgr.ViewCalendar", 0, _error.ErrorString, ex);
            }
        }
        #endregion
        private void GetNextRunTimesForScs()
        {
            // this API is used by the schedule calculator, to calculate next scheduletime wrt storage policy operations.
            // the input is an XML with storagepolicy entity, and this API returns the output XML with subclient entity and the next computed scheduletime.
            _debug.LogFunction(3, "TaskMgr.GetNextRunTimesForScs", 0, string.Format("Processing started {0}", DateTime.Now));
            _debug.LogFunction(5, "TaskMgr.GetNextRunTimesForScs", 0, string.Format("Input xml {0}", logXML));

            try
            {
                // get the API to give us the storagepolicy --> subtask and subclient map
                GetBackupEntityInfoReq backupInfoReq = new GetBackupEntityInfoReq();
                XmlManagedMsg.XMLDecoder.ReadXml(InputXML, backupInfoReq);
                // Replaces InputXML with the re-encoded request, so the stored procedure receives
                // the form the encoder produces rather than the raw input.
                InputXML = XmlManagedMsg.XMLEncoder.encode(backupInfoReq);
                string procedureInput = InputXML;
                BackupEntityInfoList response = new TMMsgMsg.BackupEntityInfoList();
                // The procedure takes its input and returns its output through the same ref
                // string.
                GetService<CV.WebServer.Services.ICVTaskMgrUtilDBContext>().TM_GetNextBackupInfo(ref procedureInput);
                _debug.LogFunction(3, "TaskMgr.GetNextRunTimesForScs", 0, string.Format("Unserializing response from TM_GetNextBackupInfo output. {0}", procedureInput));
                XmlManagedMsg.XMLDecoder.ReadXml(procedureInput, response);
                // UpdateInternalMap builds a new key object for every schedule and then looks it
                // up, so entries are matched through SubtaskMapKey.EqualityComparer rather than by
                // reference.
                Dictionary<SubtaskMapKey, RunTimeInfo> subtaskSubclientMap = new Dictionary<SubtaskMapKey, RunTimeInfo>(new SubtaskMapKey.EqualityComparer());
                UpdateInternalMap(ref subtaskSubclientMap, response, true);

                // now we have the subtask to subclient map. lets see if we have to call the storedProc again to get a refined set
                // of subclients after looking at the tasks and operation windows
                int loopcount = 0;
                // Each round moves every remaining key to its next occurrence; subclients the
                // procedure returns are recorded and dropped, and the rest are tried again with
                // the following occurrence until the map empties or 100 rounds have passed.
                while (subtaskSubclientMap?.Keys?.Count > 0 && loopcount < 100)
                {
                    loopcount++;
                    ProcessSchedules(subtaskSubclientMap);
                    // generate the new input xml
                    BackupEntityInfoList inputXml2 = this.GetBackupInfoListForOpWindowCheck(response, subtaskSubclientMap);
                    string procedureInput2 = XmlManagedMsg.XMLEncoder.encode(inputXml2);
                    _debug.LogFunction(3, "TaskMgr.GetNextRunTimesForScs", 0, string.Format("Input request for TMFilterSubclientsByOperationWindowWrapper {0}", procedureInput2));
                    // call the stored proc with this new input xml and get the refined set of subclients
                    GetService<CV.WebServer.Services.ICVTaskMgrUtilDBContext>().TMFilterSubclientsByOperationWindowWrapper(ref procedureInput2, 1);
                    _debug.LogFunction(3, "TaskMgr.GetNextRunTimesForScs", 0, string.Format("Unserializing response from TMFilterSubclientsByOperationWindowWrapper output. {0}", procedureInput2));
                    inputXml2 = new BackupEntityInfoList();
                    XmlManagedMsg.XMLDecoder.ReadXml(procedureInput2, inputXml2);
                    // compare the old set and new set and update the subtask -> subclient map
                    UpdateInternalMap(ref subtaskSubclientMap, inputXml2, false);
                }
                // The map holds the same ScheduleInfo objects that sit inside response, so the
                // nextScheduleTime values set during the rounds are visible here; each subclient
                // ends up with at most one schedule.
                foreach (BackupEntityInfo info in response.subclientInfo)
                {
                    ScheduleInfo schInfo = this.GetScheduleWithNextRuntime(info);
                    info.schedules = new List<ScheduleInfo>();
                    if (schInfo != null)
                        info.schedules.Add(schInfo);
                }
                OutputXML = XmlManagedMsg.XMLEncoder.encode(response);
                _debug.LogFunction(3, "TaskMgr.GetNextRunTimesForScs", 0, string.Format("Processing end {0}", DateTime.Now));
            }
            catch (Exception ex)
            {
                // This path reports failure with the calendar-view error code.
                _error.ErrorCode = (int)Error.Codes.TM_GET_VIEWCALENDAR_FAILED;
                _error.ErrorString = string.Format("Failed to get the next schedule time. Input XML is [{0}]", logXML);
                Util.LogException("TaskMgr.GetNextRunTimesForScs", 0, _error.ErrorString, ex);
            }
        }
        /// <summary>
        /// With addToMap true, builds the subtask-to-subclient map from the first procedure reply;
        /// with false, removes the subclients that the filter procedure returned and records their
        /// next times in subclientNextRuntimeMapping.
        /// </summary>
        void UpdateInternalMap(ref Dictionary<SubtaskMapKey, RunTimeInfo> subtaskSubclientMap, BackupEntityInfoList backupInfoList, bool addToMap)
        {
            if (backupInfoList?.subclientInfo == null)
            {
                _debug.LogFunction(3, "UpdateInternalMap", 0, string.Format("Not processing since we dont have any schedules to process"));
                return;
            }
            // if we are adding to the internal map, we need to calculate the recurring pattern comptuations.
            Dictionary<int, CalenderTaskInfo> retInfo = new Dictionary<int, CalenderTaskInfo>();
            // Pattern details are only needed when keys are created, since each new key takes a
            // copy of them.
            if (addToMap)
                retInfo = this.GetInfoForPattern();

            foreach (BackupEntityInfo entityInfo in backupInfoList.subclientInfo)
            {
                // Skips entries where neither the subclient id nor the client id is positive,
                // which also covers a missing subclient.
                if ((entityInfo?.subclient?.subclientId ?? 0) <= 0 && (entityInfo?.subclient?.clientId ?? 0) <= 0)
                    continue;
                SubclientClient subclientKey;
                if (entityInfo.schedules != null)
                {
                    subclientKey = new SubclientClient();
                    subclientKey.subclientId = entityInfo.subclient.subclientId;
                    subclientKey.clientId = entityInfo.subclient.clientId;
                    foreach (ScheduleInfo schInfo in entityInfo.schedules)
                    {
                        // Skips schedules without a positive subtask id, without a frequency type,
                        // or with an automatic or continuous frequency.
                        if ((schInfo?.scheduleEntity?.subtaskId ?? 0) <= 0 || !schInfo.isfreqTypeSet ||
                            schInfo.freqType == (int)FreqType.EvFreqTypeAutomatic || schInfo.freqType == (int)FreqType.FREQ_TYPE_CONTINUOUS)
                            continue;
                        SubtaskMapKey mapKey = new SubtaskMapKey();
                        if (addToMap)
                        {
                            if (!retInfo.ContainsKey(schInfo.scheduleEntity.subtaskId))
                            {
                                _debug.LogFunction(1, "UpdateInternalMap", 0, string.Format("Not processing subtaskID [{0}] since we dont have sufficient information for it. ", schInfo.scheduleEntity.subtaskId));
                                continue;
                            }
                            // Each key gets its own copy of the subtask's calendar info, so one
                            // key's time zone and occurrence count do not reach the others.
                            CalenderTaskInfo shared = retInfo[schInfo.scheduleEntity.subtaskId];
                            mapKey.calenderInfo = new CalenderTaskInfo { Pattern = shared.Pattern, TaskId = shared.TaskId, TaskName = shared.TaskName,
                                SubTaskType = shared.SubTaskType, OperationType = shared.OperationType, NextRunTime = shared.NextRunTime,
                                SubTaskId = shared.SubTaskId, Occurence = shared.Occurence, timeZoneName = shared.timeZoneName };
                        }
                        // An unset job start time is stored as -1, so schedules with and without a
                        // start time get different keys.
                        mapKey.jobStartTime = schInfo.isjobStartTimeSet ? schInfo.jobStartTime : -1;
                        mapKey.timezoneName = schInfo?.timezoneName?.TimeZoneName;
                        mapKey.subtaskId = schInfo.scheduleEntity.subtaskId;
                        // The schedule's own time zone overrides the one on this key's calendar
                        // info.
                        if (!string.IsNullOrEmpty(mapKey.timezoneName) && mapKey.calenderInfo != null)
                            mapKey.calenderInfo.timeZoneName = mapKey.timezoneName;

                        if (addToMap)
                        {
                            // A subclient seen twice under the same key keeps the last schedule
                            // read.
                            if (!subtaskSubclientMap.ContainsKey(mapKey))
                                subtaskSubclientMap.Add(mapKey, new RunTimeInfo());
                            if (!subtaskSubclientMap[mapKey].scScheduleInfo.ContainsKey(subclientKey))
                                subtaskSubclientMap[mapKey].scScheduleInfo.Add(subclientKey, schInfo);
                            else
                                subtaskSubclientMap[mapKey].scScheduleInfo[subclientKey] = schInfo;
                        }
                        else
                        {
                            if (subtaskSubclientMap.ContainsKey(mapKey) && subtaskSubclientMap[mapKey].scScheduleInfo.ContainsKey(subclientKey))
                            {
                                // the schedule was removed by the TMFilterSubclientsByOperationWindowWrapper because it hit the operation window, so lets keep track of
                                // the subclient id and the next run id correponding to it. This will come in handy when the subtask to subclient map is updated.
                                int scheduleNextTimeForSubclient = subtaskSubclientMap[mapKey].scScheduleInfo[subclientKey].nextScheduleTime;
                                // Keeps the earliest positive time per subclient; for example,
                                // 1700 already recorded and 1500 seen here leaves 1500.
                                if (!subclientNextRuntimeMapping.ContainsKey(subclientKey) && scheduleNextTimeForSubclient > 0)
                                    subclientNextRuntimeMapping.Add(subclientKey, scheduleNextTimeForSubclient);
                                else if (subclientNextRuntimeMapping[subclientKey] > scheduleNextTimeForSubclient)
                                    subclientNextRuntimeMapping[subclientKey] = scheduleNextTimeForSubclient;
                                subtaskSubclientMap[mapKey].scScheduleInfo.Remove(subclientKey);
                                // Removing a key once its last subclient is gone is what lets the
                                // round loop in GetNextRunTimesForScs end.
                                if (subtaskSubclientMap[mapKey].scScheduleInfo?.Keys?.Count == 0)
                                    subtaskSubclientMap.Remove(mapKey);
                            }
                        }
                    }
                    // now see if we have any ephemeral schedules on the subclient. if we have them, get the max one and add it to the map
                    if (addToMap)
                    {
                        ScheduleInfo schInfo = this.GetScheduleWithNextRuntime(entityInfo);
                        // An ephemeral schedule's time is only recorded when the subclient has no
                        // recorded time yet.
                        if (schInfo != null && schInfo.nextScheduleTime > 0 && !subclientNextRuntimeMapping.ContainsKey(subclientKey))
                            subclientNextRuntimeMapping.Add(subclientKey, schInfo.nextScheduleTime);
                    }
                }
            }
        }

        /// <summary>
        /// Computes the next occurrence for each key, writes it as Unix seconds into every
        /// subclient schedule under the key, and drops keys that cannot be computed, lie too far
        /// out, or are left with no subclients.
        /// </summary>
        void ProcessSchedules(Dictionary<SubtaskMapKey, RunTimeInfo> subtaskSubclientMap)
        {
            // Iterates over a copy of the keys because entries are removed inside the loop; the
            // ContainsKey check then skips keys that are already gone.
            foreach (SubtaskMapKey key in new List<SubtaskMapKey>(subtaskSubclientMap.Keys))
            {
                if (subtaskSubclientMap.ContainsKey(key))
                {
                    string strTaskDetails = string.Format("[SubtaskID: {0} SPTimezone: {1}]", key.subtaskId, string.IsNullOrEmpty(key.timezoneName) ? "" : key.timezoneName);
                    if (key?.calenderInfo == null)
                    {
                        _debug.LogFunction(1, "ProcessSchedules", 0, "Not processing schedule [{0}] since we dont have sufficient info. ", strTaskDetails);
                        subtaskSubclientMap.Remove(key);
                        continue;
                    }

                    // Get the timezone and see if we can find the time in what the user expects
                    CalenderTaskInfo calInfo = key.calenderInfo;
                    TimeZoneInfo timeZone = null;
                    try
                    {
                        // FindSystemTimeZoneById throws TimeZoneNotFoundException for an unknown
                        // id, which falls back to the server's local zone.
                        timeZone = TimeZoneInfo.FindSystemTimeZoneById(calInfo.timeZoneName);
                    }
                    catch (TimeZoneNotFoundException tnfe)
                    {
                        _debug.LogFunction(10, "ProcessSchedules", 0, "Exception [{0}]. ErrorString [\n\t{1}]", tnfe.GetType(), tnfe.Message);
                        _debug.LogFunction(1, "ProcessSchedules", 0, "Could not find timezone [{0}] using local timezone [{1}]", calInfo.timeZoneName, TimeZoneInfo.Local);
                        // if the timezone cannot be found, use the server timezone itsef
                        timeZone = TimeZoneInfo.Local;
                    }
                    DateTime nextRunTime = DateTime.MinValue;
                    int occurence = calInfo.Occurence;
                    // A pattern with no valid next time sets every subclient's next time under
                    // this key to 0 and drops the key.
                    if (!this.GetRunTimes(calInfo.Pattern, key.lastRunTime, ref occurence, timeZone, ref nextRunTime))
                    {
                        _debug.LogFunction(1, "ProcessSchedules", 0, "Not processing schedule [{0}] since we dont have valid next runtime. ", strTaskDetails);
                        foreach (SubclientClient subclientKey in subtaskSubclientMap[key].scScheduleInfo.Keys.ToList())
                            subtaskSubclientMap[key].scScheduleInfo[subclientKey].nextScheduleTime = 0;
                        subtaskSubclientMap.Remove(key);
                        continue;
                    }
                    // update the occurence since this is a recurring pattern
                    calInfo.Occurence = occurence;
                    // update the last run time
                    key.lastRunTime = nextRunTime;
                    TimeSpan ts = nextRunTime - DateTime.UtcNow;
                    // TimeSpan.Days counts whole days only, so 90 days and 23 hours ahead still
                    // gives 90 and is kept; 91 days is dropped.
                    if (ts.Days > 90)
                    {
                        _debug.LogFunction(1, "ProcessSchedules", 0, "Not processing schedule [{0}] since next runtime exceeds {1} days. ", strTaskDetails, 90);
                        foreach (SubclientClient subclientKey in subtaskSubclientMap[key].scScheduleInfo.Keys.ToList())
                            subtaskSubclientMap[key].scScheduleInfo[subclientKey].nextScheduleTime = 0;
                        subtaskSubclientMap.Remove(key);
                        continue;
                    }
                    _debug.LogFunction(1, "ProcessSchedules", 0, "Next runtime for schedule [{0}] is [{1}] (UTC)", strTaskDetails, nextRunTime);
                    DateTime start = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    // Seconds since the Unix epoch, narrowed to int; for example, 1970-01-02 00:00
                    // UTC gives 86400.
                    int nextScheduleTime = (int)(nextRunTime - start).TotalSeconds;
                    foreach (SubclientClient subclientKey in new List<SubclientClient>(subtaskSubclientMap[key].scScheduleInfo.Keys))
                    {
                        if (subtaskSubclientMap[key].scScheduleInfo.ContainsKey(subclientKey))
                        {
                            // if the next schedule time computed here is later than what we computed for this subclient, than we need to remove this subclient
                            // else we update the time with the one that we computed here since this is the larger one on the subtask
                            if (subclientNextRuntimeMapping.ContainsKey(subclientKey) && subclientNextRuntimeMapping[subclientKey] < nextScheduleTime)
                            {
                                _debug.LogFunction(1, "ProcessSchedules", 0, "Removing subclient [{0}] for schedule [{1}] since next runtime for schedule [{2}] is more than subclients computed next scheduletime [{3}]. ", subclientKey, strTaskDetails, nextScheduleTime, subclientNextRuntimeMapping[subclientKey]);
                                subtaskSubclientMap[key].scScheduleInfo.Remove(subclientKey);
                                if (subtaskSubclientMap[key].scScheduleInfo?.Keys?.Count == 0)
                                {
                                    _debug.LogFunction(1, "ProcessSchedules", 0, "Not processing schedule [{0}] since there are no associated subclients. ", strTaskDetails);
                                    subtaskSubclientMap.Remove(key);
                                }
                                continue;
                            }
                            subtaskSubclientMap[key].scScheduleInfo[subclientKey].nextScheduleTime = nextScheduleTime;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true and the next run time in UTC when the pattern yields a valid local time in
        /// the given zone; on a false return UTCNextTime holds the current UTC time and Occurence
        /// is unchanged.
        /// </summary>
        bool GetRunTimes(TmPattern pattern, DateTime lastRunTime, ref int Occurence, TimeZoneInfo timezone, ref DateTime UTCNextTime)
        {
            DateTime currentDateTime = Util.TaskConvertTime(DateTime.Now, TimeZoneInfo.Local, timezone);
            // max date time that I have to compare an invalid time with
            UTCNextTime = Util.TaskConvertTime(DateTime.Now, TimeZoneInfo.Local, TimeZoneInfo.Utc);
            using (ScheduleCalculator sch = new ScheduleCalculator(null))
            {
                DateTime localLastRunTime;
                localLastRunTime = default(DateTime);
                // A UTC or Unspecified last run time is treated as UTC and moved into the
                // schedule's zone; a Local one is used as it is.
                if (lastRunTime.Kind == DateTimeKind.Utc || lastRunTime.Kind == DateTimeKind.Unspecified)
                    localLastRunTime = Util.TaskConvertTime(lastRunTime, TimeZoneInfo.Utc, timezone);
                else
                    localLastRunTime = lastRunTime;
                sch.Occurence = Occurence;
                sch.CurrentDateTime = currentDateTime;
                sch.Pattern = pattern;
                sch.LastRunDateTime = localLastRunTime;
                // Starts at tick 0, so this value only matters if GetNextRunTime does not set it.
                DateTime nextTime = new DateTime(0, DateTimeKind.Local);
                if (!sch.GetNextRunTime(ref nextTime))
                    return false;
                localLastRunTime = nextTime;
                // check to make sure that the time that we got is a valid time. for instance, if we hit a schedule that occurs at 1:30 in the PST timezone,
                // not checking for invalid times would cause the NT to be set to a time that does not exist in the timezone, and would cause the jobcontroller 
                // comparison of nextruntime < currentruntime to always be false, forcing a job to be run before the next schedule.
                if (!timezone.IsInvalidTime(nextTime))
                    UTCNextTime = Util.TaskConvertTime(nextTime, timezone, TimeZoneInfo.Utc);
                else
                {
                    _debug.LogFunction(1, "GetRunTimes", 0, "Got invalid time [{0}] in TimeZone [{1}]", nextTime, timezone.StandardName);
                    return false;
                }
                // Advanced through ref only on success, so the caller stores the count for the
                // next round.
                Occurence++;
            }
            return true;
        }
    }
}
