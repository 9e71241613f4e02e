/*
 * Creates tasks and their attached settings. It also saves command-line scripts. InsertTask
 * validates a create request and builds a TmTask entity without saving it. InsertAlert,
 * InsertSecurityEntity and RemoveSecurityEntity link or unlink alert and user-group security by
 * the task's TaskId. SubmitImmediateJob runs iDA and eDiscovery tasks at once; it stores the job
 * ids and previewers that DoJobPreview and DoPreview later read through _jobId and _previewer.
 * Other task types only get their job options stored. Results are reported through the shared
 * _error object, whose ErrorCode each step overwrites, and bRetry is raised when a database
 * exception occurs.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

using CV.WebServer.Handlers;
using CV.WebServer.Services;

using EvExternalCppSharp;

using AppMgrCppSharp;

namespace EvTaskMgrManaged
{
    public partial class TaskMgr : CVWebHandlerBase
    {
		/// <summary>
		/// Saves the request blob as a command-line script at path on the destination client. It
		/// returns _error.ErrorCode and reports text through errString. On success it leaves
		/// ErrorCode unchanged and puts a confirmation message in errString instead of an error.
		/// </summary>
		public int CreateScript(string path, int flags, int overwriteFile, int clientId, string clientName, int userId, string userName, string password, string saveBlob, ref String errString,int userAuthenticationMode)
        {
            // The native script object is disposed on each of the four return paths below, so any
            // new early return must dispose it too.
            EvQCliScriptCppSharp qcliScript = new EvQCliScriptCppSharp(path, flags, overwriteFile);
            _debug.LogFunction("TaskMgr.CreateScript", 0, "Request for Save As Script");
            qcliScript.SetUserAuthenticationMode(userAuthenticationMode);
            // When the caller gives no client name, it is looked up from clientId. Only a null
            // result is rejected below, so an empty name still continues to SetDestClientInfo.
            if (String.IsNullOrEmpty(clientName))
            {
                CVClientCppSharp client = new CVClientCppSharp((uint)clientId);
                client.getName(ref clientName);
            }
            if (clientName == null)
            {
                errString = "Error:Client Name not specified";
                _error.ErrorCode = (int)EvWeb_Error_t.EvWebError_InvalidParameter;
                // The caller receives the display text for the invalid-parameter code, which
                // replaces the literal assigned two lines above.
                errString = _error.DisplayErrorString;
                _debug.LogFunction("TaskMgr.CreateScript", 0, "ErrorString [Failed to create command line script because destination client to save script is empty]");
				qcliScript.Dispose();
				return _error.ErrorCode;
            }
            if (!qcliScript.SetDestClientInfo(clientId, clientName))
            {
                errString = "Failed to fetch destination client information, script not saved.";
                _error.ErrorCode = (int)EvWeb_Error_t.EvWebError_InvalidParameter;
                errString = _error.DisplayErrorString;
                _debug.LogFunction("TaskMgr.CreateScript", 0, "ErrorString [Failed to fetch destination client information, script not saved.]");
                qcliScript.Dispose();
				return _error.ErrorCode;
            }
            // When generation fails, the cause is checked in a fixed order: an existing file, then
            // a folder path, then a native error message, then a generic failure. Only the first
            // match sets the code.
            if (!qcliScript.GenerateScript(saveBlob, userId, userName, password))
            {
                if (qcliScript.FileExists())
                {
                    errString = "Script File Already exists";
                    _debug.LogFunction(Enums.EnLogLevel.Enum_ERROR, "TaskMgr.CreateScript", 0, errString);
                    _error.ErrorCode = (int)EvWeb_Error_t.EvWebError_ScriptExists;
                }
                else if (qcliScript.IsDirectory())
                {
                    errString = "The given path is a Folder. Enter a file name";
                    _debug.LogFunction(Enums.EnLogLevel.Enum_ERROR, "TaskMgr.CreateScript", 0, errString);
                    _error.ErrorCode = (int)EvWeb_Error_t.EvWebError_get_name_invalids;
                    
                }
                else if (qcliScript.GetLastError().Length != 0)
                {
                    EVEventCppSharp ev = new EVEventCppSharp();

                    // Formats the localized message for the invalid-parameter code into errString,
                    // with a 1024-character limit. If formatting returns nothing, the native
                    // last-error text is used instead.
                    if (String.IsNullOrEmpty(ev.evPrintf((uint)EvWeb_Error_t.EvWebError_InvalidParameter, ref errString, (uint) 1024,LocaleId)))
                    {
                        errString = qcliScript.GetLastError();
                    }

                     _error.ErrorCode = (int)EvWeb_Error_t.EvWebError_InvalidParameter;
                    // Unlike the other failure branches, this one sets DisplayErrorString directly
                    // and does not log.
                    _error.DisplayErrorString = errString;
                }
                else
                {
                    errString = "Failed to create command line script";
                    _debug.LogFunction(Enums.EnLogLevel.Enum_ERROR, "TaskMgr.CreateScript", 0, errString);
                    _error.ErrorCode = (int)EvWeb_Error_t.EvWebError_InvalidParameter;
                }
                qcliScript.Dispose();
                return _error.ErrorCode;
            }
            // For example, client "c1" and path "/tmp/a.sh" give "Saved the script file to
            // c1:/tmp/a.sh." followed by the name of the input file.
            errString = String.Format("Saved the script file to {0}:{1}.\nInput for the script was saved as {2}", clientName, path, qcliScript.GetInputFileName());
            _debug.LogFunction("TaskMgr.CreateScript", 0, errString);
            qcliScript.Dispose();
            return _error.ErrorCode;
        }

        /// <summary>
        /// Links the request's alert to taskObj.TaskId through the TM data context. A missing alert
        /// or an alertId of 0 counts as no alert and only logs.
        /// </summary>
        private void InsertAlert(TMMsgMsg.CreateTaskReq taskReq, TmTask taskObj, ICVTMDataContext db, CommServDBORMContext dbContext)
        {
            if((taskReq.taskInfo.task.alert != null) && (taskReq.taskInfo.task.alert.alertId != 0))
            {
                _debug.LogFunction(Enums.EnLogLevel.Enum_DEBUG, "TaskMgr.InsertAlert", 0, string.Format("Adding alertId [{0}]", taskReq.taskInfo.task.alert.alertId));
                db.TM_setAlert(taskObj.TaskId, (int)taskReq.taskInfo.task.alert.alertId, dbContext);
            }
            else
            {
                _debug.LogFunction(Enums.EnLogLevel.Enum_INFO, "TaskMgr.InsertAlert", 0, "Alert id is 0, nothing to insert");
            }
        }

		/// <summary>
		/// Applies security from the request to the task's subtask entity along two independent
		/// paths. taskSecurity goes through setSecurity, and securityAssociations goes through
		/// setSecurityNew. When both are present, the second path overwrites the _error values set
		/// by the first.
		/// </summary>
		void InsertSecurityEntity(TMMsgMsg.CreateTaskReq taskReq, TmTask taskObj, TMMsgMsg.TaskInfo taskInfo)
        {
            if(taskReq.taskInfo.task.taskSecurity != null)
            {
                String ownerStr = "";
                String existingStr = "";
                String newStr = "";
                String errorString = "";

                CvEntitiesMsg.GenericEntity entity = new CvEntitiesMsg.GenericEntity();
                EvExternalCppSharp.EntityPropertiespManagedCppSharp entityController = new EvExternalCppSharp.EntityPropertiespManagedCppSharp(UserId, LocaleId, false);
                
                entity.subtask = new CvEntitiesMsg.SubtaskEntity();
                entity.subtask.taskId = taskObj.TaskId;

                // The owner is a generic entity wrapping only the subtask id, encoded as XML like
                // the security documents passed with it.
                ownerStr = XmlManagedMsg.XMLEncoder.encode(entity);
                newStr = XmlManagedMsg.XMLEncoder.encode(taskReq.taskInfo.task.taskSecurity); 
                // The existing-security argument comes from the separate taskInfo parameter, while
                // the new security comes from the request.
                existingStr = XmlManagedMsg.XMLEncoder.encode(taskInfo.task.taskSecurity);
                                
                _error.ErrorCode = (int)entityController.setSecurity(ownerStr, existingStr, newStr, ref errorString);
                _error.ErrorString = errorString;
            }   
            if(taskReq.taskInfo.task.securityAssociations != null)
            {
                EvExternalCppSharp.EntityPropertiespManagedCppSharp entityController = new EvExternalCppSharp.EntityPropertiespManagedCppSharp(UserId, LocaleId, false);
                string errorString = "";
                string securityStr = "";

                securityStr = XmlManagedMsg.XMLEncoder.encode(taskReq.taskInfo.task.securityAssociations);

                // The flag passed is true only for tasks initiated from smWeb. The owner is
                // identified by the subtask entity type and the task id.
                _error.ErrorCode = (int)entityController.setSecurityNew(securityStr, (taskReq.taskInfo.task.initiatedFrom == TMMsgMsg.InitFromType.smWeb), 
                                    (long)TmEntityTypes.entityType_Subtask, (long)taskObj.TaskId, ref errorString);
                _error.ErrorString = errorString;
                _error.DisplayErrorString = errorString;
                
                    if (_error.ErrorCode != (int)EvWeb_Error_t.EvWebError_OK)
                {
                    _debug.LogFunction(Enums.EnLogLevel.Enum_ERROR, "TaskMgr.InsertSecurityEntity", 0, "Failed when setting security with error message [{0}]", _error.ErrorString);
                }
                else
                {
                    _debug.LogFunction(Enums.EnLogLevel.Enum_INFO, "TaskMgr.InsertSecurityEntity", 0, "Finished setting security with error message [{0}]", _error.ErrorString);
                }
            }
            if ((taskReq.taskInfo.task.taskSecurity == null) && (taskReq.taskInfo.task.securityAssociations == null))
            {
                _debug.LogFunction(Enums.EnLogLevel.Enum_INFO, "TaskMgr.InsertSecurityEntity", 0, "Security entity is missing, nothing to add");
            }
        }

        /// <summary>
        /// Detaches all user groups from the task's subtask entity. First it sends a Remove
        /// operation through the entity controller; then it deletes the association rows directly.
        /// Sync-schedule tasks also have the data-set associations for the same id deleted.
        /// </summary>
        private void RemoveSecurityEntity(TmTask taskObj)
        {
            using (var database = GetService<CommServDBORMContext>())
            {
                // This query runs lazily and is enumerated in the foreach below, while the context
                // is still open.
                var securityAssociations = database.UmgroupAssociation.Where(a => a.Type1 == (int)TmEntityTypes.entityType_Subtask && a.Id1 == taskObj.TaskId);

                if(securityAssociations != null)
                {
                    AppMsg.EntitySecurity entitySecurity = new AppMsg.EntitySecurity();
                    if(entitySecurity != null)
                    {
                        string newUserGroupAssoc = "";
                        string errString = "";
                        String ownerStr = "";
                        CvEntitiesMsg.GenericEntity entity = new CvEntitiesMsg.GenericEntity();
                        EvExternalCppSharp.EntityPropertiespManagedCppSharp entityController = new EvExternalCppSharp.EntityPropertiespManagedCppSharp(UserId, LocaleId, false);

                        entitySecurity.associatedUserGroupsOperationType = AppMsg.ListOperationType.Remove;

                        entity.subtask = new CvEntitiesMsg.SubtaskEntity();
                        entity.subtask.taskId = taskObj.TaskId;

                        entitySecurity.associatedUserGroups = new List<CvEntitiesMsg.UserGroupEntity>();

                        // Each group currently associated with the subtask becomes one entry in
                        // the removal list. With no associations the list is empty.
                        foreach (UmgroupAssociation association in securityAssociations)
                        {
                            CvEntitiesMsg.UserGroupEntity ugEntity = new CvEntitiesMsg.UserGroupEntity();
                            ugEntity.userGroupId = association.GroupId;
                            entitySecurity.associatedUserGroups.Add(ugEntity);
                        }

                        ownerStr = XmlManagedMsg.XMLEncoder.encode(entity);
                        newUserGroupAssoc = XmlManagedMsg.XMLEncoder.encode(entitySecurity);
                                                
                        // The same removal XML is passed as both the existing and the new
                        // security.
                        _error.ErrorCode =(int) entityController.setSecurity(ownerStr, newUserGroupAssoc, newUserGroupAssoc, ref errString);
                        if (_error.ErrorCode != 0)
                        {
                            if (!string.IsNullOrEmpty(errString))
                            {
                                // The controller's error text may itself be XML. When its tag type
                                // matches a generic entity response, the message is taken from
                                // that response's errorString field.
                                Enum tagType = XmlManagedMsg.XMLDecoder.getTagType(errString);
                                if (tagType != null && tagType.GetHashCode() == (long)AppMsg.enOPERATION.genericEntityResponsetag)
                                {
                                    AppMsg.GenericEntityResponse entityResponse = new AppMsg.GenericEntityResponse();

                                    XmlManagedMsg.XMLDecoder.ReadXml(errString, entityResponse);
                                    errString = entityResponse.errorString;
                                }
                            }
                            _error.ErrorString = errString;
                        }
                    }
                }
                // The result of this delete replaces the setSecurity error code. Only ErrorString
                // keeps the earlier failure text.
                _error.ErrorCode = GetService<ICVTMDataContext>().sec_deleteSecurityAssociationsForEntity((int)TmEntityTypes.entityType_Subtask, taskObj.TaskId, 0, 0, 0, 0, 0, 0, 0, 0);

                if (taskObj.TaskType == (int)TmEntityTypes.entityType_SyncSchedule)
                {
                    _error.ErrorCode = GetService<ICVTMDataContext>().sec_deleteSecurityAssociationsForEntity((int)TmEntityTypes.dataSetDescription_tag, taskObj.TaskId, 0, 0, 0, 0, 0, 0, 0, 0);
                }
            }
        }

        /// <summary>
        /// iDA and eDiscovery tasks are submitted as jobs right away through TaskSubmitter. Every
        /// other type is saved, and then its job options are stored for later handling.
        /// </summary>
        private void SubmitImmediateJob(TMMsgMsg.CreateTaskReq taskReq, TmTask taskObj, CommServDBORMContext dbTbl)
        {
            if ((taskReq.taskInfo.task.taskType == TMMsgMsg.TaskType.iDA)|| (taskReq.taskInfo.task.taskType == TMMsgMsg.TaskType.eDiscovery))
            {
                TaskSubmitter subm = new TaskSubmitter(dbTbl)
                {
                    isActivityEnabled = true,
                    isGlobalHoliday = false,
                    sequenceNumber = SequenceNumber,
                    userId = UserId,
                   
                    dbExceptionOccurred = false
                };
                subm.userId = UserId;
                subm.LocaleId = LocaleId;
                // Submitting the schedule.  -----------------------Starts here.        
                bool mIsWorkFlow = ((taskReq.taskInfo.task.taskFlags != null) && (taskReq.taskInfo.task.taskFlags.workFlow)) ? true : false;
                subm.SubmitImmediateTask(taskObj, mIsWorkFlow, 0, taskReq.taskInfo.associations);
                // Submitting the schedule.  -----------------------Ends here.
                _previewer = subm.previewer;
                _jobIdList = subm.jobIdList;
                if (_jobIdList.Count > 0)
                {
                    if (taskReq.taskInfo.task.taskType == TMMsgMsg.TaskType.iDA)
                    {
                        // The named service event is signaled only for iDA tasks that produced at
                        // least one job.
                        FxNamedEventManaged.SetEvent_Service(_EventName);
                    }
                    // Only the first job id is kept in _jobId. It is the id that later previews
                    // and pass-phrase logs use.
                    _jobId = Convert.ToInt64(_jobIdList[0]);
                    _debug.LogFunction(Enums.EnLogLevel.Enum_INFO, "TaskMgr.SubmitImmediateJob", 0, String.Format("Got JobId [{0}]", _jobId));
                    // A non-empty pass phrase is sent once per subtask, keyed by subtask id.
                    if (_passPhrase.Length > 0)
                    {
                        EvExternalCppSharp.RestoreObjectApiManagedCppSharp restoreObj = new EvExternalCppSharp.RestoreObjectApiManagedCppSharp();
                        foreach (TmSubTask stask in taskObj.TmSubTask)
                        {
                            _debug.LogFunction(Enums.EnLogLevel.Enum_DEBUG, "TaskMgr.SubmitImmediateJob", 0, String.Format("Calling sendPassPhraseToArMgrCS for jobId [{0}] with taskId [{1}]", _jobId, stask.SubTaskId));
                            restoreObj.sendPassPhraseToArMgrCS(_passPhrase, stask.SubTaskId);
                        }

                    }
                }
                else
                {
                    // With no job id, the submitter's error code and texts are copied to _error.
                    _error.ErrorCode = subm.errorCode;
                    _error.ErrorString = subm.errorString;
                    _error.DisplayErrorString = subm.displayErrorString;
                    _debug.LogFunction(Enums.EnLogLevel.Enum_ERROR, "TaskMgr.SubmitImmediateJob", 0, "ErrorString [No jobId]");

                    // Retry is requested only when the submitter recorded a database exception.
                    this.bRetry = subm.dbExceptionOccurred;
                }
            }
            else
            {
                /* For immediate SRM job. No need to do the preview now. Store the options and values as receiced from job. 
                    * Later when GetJobState is called, per policy this can be checked and preview can be done.
                    */
                dbTbl.SaveChanges();
                // The changes are saved before and after inserting options, so the task and
                // subtask rows are written before options are inserted against their ids.
                InsertJobOptions(taskObj,dbTbl);
                dbTbl.SaveChanges();
            }
        }
        /// <summary>
        /// Stores job options for each subtask of the task with job id 0. ErrorCode is overwritten
        /// on every pass, so after the loop it holds the status of the last subtask. A positive
        /// status is logged, but the loop continues.
        /// </summary>
        private void InsertJobOptions(TmTask taskObj,CommServDBORMContext dbTbl)
        {
            TaskSubmitter subm = new TaskSubmitter(dbTbl)
            {
                isActivityEnabled = true,
                isGlobalHoliday = false,
                sequenceNumber = SequenceNumber,
                userId = UserId
            };
            // Both values start at 0. iStatus is filled in by reference on each call and cast to
            // int, so a null status would throw.
            Nullable<long> jobCreated = 0;
            Nullable<int> iStatus = 0;
            int taskId = taskObj.TaskId;
            string errorString = "";
			subm.taskid = taskId;
			subm.sequenceNumber = SequenceNumber;
			foreach (TmSubTask stask in taskObj.TmSubTask)
            {
                _debug.LogFunction(Enums.EnLogLevel.Enum_DEBUG, "TaskMgr.InsertJobOptions", 0, "Inserting job opitions for subtaskId [{0}]", stask.SubTaskId);
                GetService<ICVTMDataContext>().TM_InsertJobOptions(0, taskId, stask.SubTaskId, this.UserId, null, jobCreated, ref iStatus, ref errorString, dbTbl);
                _error.ErrorCode = (int)iStatus;
                if (_error.ErrorCode > 0)
                {
                    errorString = string.Format("Failed to insert job options for subtaskId [{0}] ErrorString [{1}]", stask.SubTaskId, errorString);
                    _debug.LogFunction(Enums.EnLogLevel.Enum_ERROR, "TaskMgr.InsertJobOptions", 0, errorString);
                }
            }
        }

        /// <summary>
        /// Runs a preview for each previewer collected by SubmitImmediateJob, but only for
        /// eDiscovery tasks. It stops at the first preview that fails, leaving that failure in
        /// _error.
        /// </summary>
        private void DoJobPreview(TMMsgMsg.CreateTaskReq taskReq, TmTask task)
        {
            if (taskReq.taskInfo.task.taskType == TMMsgMsg.TaskType.eDiscovery)
            {
                foreach (TaskPreview preview in _previewer)
                {
                    _debug.LogFunction(Enums.EnLogLevel.Enum_WARNING, "TaskMgr.DoJobPreview", 0, String.Format("Do preview for taskid [{0}] appType [{1}] jobId [{2}]", task.TaskId, preview.AppTypeId, _jobId));

                    if (!DoPreview(preview.SubTask, preview.InstanceId, preview.CommCellId, preview.SubClientId, _jobId, task.SequenceNumber, preview.AppTypeId, preview.SourceClientId))
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Previews one subtask through the native API bound to instanceId. Virtual-server app
        /// types use the client-preview call with source and destination clients; all others use
        /// the plain preview. On failure it sets the schedule-preview-failed code and the native
        /// error text, then returns false.
        /// </summary>
        private bool DoPreview(TmSubTask subTask, int instanceId, int commCellId, int subClientId, long jobId, string sequenceNumber,int appTypeId, int sourceClientId)
        {
            string errString = "";
          
            OracleObjectApiManagedCppSharp oracleApi = new OracleObjectApiManagedCppSharp(instanceId);
            _debug.LogFunction("TaskMgr.DoPreview", 0, "Doing job preview");
            if (appTypeId == (int)TMMsgMsg.AppType.kVirtualServer || appTypeId == (int)TMMsgMsg.AppType.kVirtualServerAgent)
            {
                var findDestClient = subTask.TmSubTaskOptions.Where(o => (long)TmOptions.nDestClientId == o.OptionId)
                                     .FirstOrDefault();
                // The destination is the subtask's nDestClientId option when it has a value,
                // otherwise the source client. For example, option value "42" gives 42, and a
                // missing option gives sourceClientId. A non-numeric value makes Convert.ToInt32
                // throw.
                int destClientId = (findDestClient != null && !String.IsNullOrEmpty(findDestClient.Value)) ? Convert.ToInt32(findDestClient.Value) : sourceClientId;

                _debug.LogFunction(Enums.EnLogLevel.Enum_INFO, "TaskMgr.DoPreview", 0, string.Format("Call DoClientPreview with appTypeid [{0}] instanceid [{1}] subclientId [{2}] sequence number [{3}] commcell Id [{4}] sourceClient Id [{5}] destinationClient Id [{6}]", appTypeId, instanceId, subClientId, sequenceNumber, commCellId, sourceClientId, destClientId));
                
                // The restore flag is true only when the subtask type is RESTORE. _backupLevel is
                // passed through unchanged.
                if (!oracleApi.doClientPreview(jobId, sequenceNumber, subTask.SubTaskType == (int)SubTaskTypeConst.RESTORE, _backupLevel, commCellId, appTypeId, sourceClientId, destClientId, subClientId, ref errString))
                {
                    _debug.LogFunction(Enums.EnLogLevel.Enum_ERROR, "TaskMgr.DoPreview", 0, "Preview failed with error code [{0}] ErrorString [{1}]", _error.ErrorCode, errString);
                    _error.ErrorCode = (int)EvWeb_Error_t.EvWebError_DoSchedulePreviewFailed;
                    _error.ErrorString = errString;
                    return false;
                }
            }
            else
            {
                _debug.LogFunction(Enums.EnLogLevel.Enum_INFO, "TaskMgr.DoPreview", 0, string.Format("Call DoPreview with appType id [{0}] instance id [{1}] subclient Id [{2}] sequence number [{3}] commcell Id [{4}]", appTypeId, instanceId, subClientId, sequenceNumber, commCellId));
                // The plain path casts the job id to ulong and passes neither client id.
                if (!oracleApi.doPreview((ulong)jobId, sequenceNumber, subTask.SubTaskType == (int)SubTaskTypeConst.RESTORE, _backupLevel, commCellId, subClientId, ref errString))
                {
                    _debug.LogFunction(Enums.EnLogLevel.Enum_ERROR, "TaskMgr.DoPreview", 0, "Preview failed with errorcode [{0}] ErrorString [{1}]", _error.ErrorCode, errString);
                    _error.ErrorCode = (int)EvWeb_Error_t.EvWebError_DoSchedulePreviewFailed;
                    _error.ErrorString = errString;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Validates a create-task request and builds the TmTask entity for it, which is not added
        /// to any context here. It returns null after setting _error when taskInfo is missing, the
        /// name is taken, a live-sync conflict exists, or an exception occurs.
        /// </summary>
        private TmTask InsertTask(TMMsgMsg.CreateTaskReq taskReq)
        {
            if((taskReq.taskInfo == null) || (taskReq.taskInfo.task == null))
            {    
                _error.ErrorCode = (int)EvWeb_Error_t.EvWebError_InvalidParameter;
                _error.ErrorString = String.Format("Failed to create task. Input XML doesn't have taskInfo [{0}]", logXML);
                _error.LogError("TaskMgr.InsertTask", 0);

                return null;
            }
            
            try
            {
				bool workFlow = ((taskReq.taskInfo.task.taskFlags != null) && (taskReq.taskInfo.task.taskFlags.workFlow)) ? true : false;

				//taskReq.taskInfo.task should contain the right task name to use. We shouldn't use task.task.taskName because task.taskName should 
				//be used if they are different as in Web Console.
				string taskName = ((taskReq.taskInfo.task.task != null) && !String.IsNullOrEmpty(taskReq.taskInfo.task.task.taskName)) ? taskReq.taskInfo.task.task.taskName : taskReq.taskInfo.task.taskName;
				taskName = (taskName == null) ? "" : taskName;
				// The name from task.taskName wins when it is non-empty and differs. For example,
				// inner "A" and outer "B" give "B", inner "A" and empty outer give "A", and both
				// null give "".
				if (taskName.CompareTo(taskReq.taskInfo.task.taskName) != 0 && !string.IsNullOrEmpty(taskReq.taskInfo.task.taskName))
				{
					taskName = taskReq.taskInfo.task.taskName;
				}
				// Uniqueness among non-deleted tasks is checked only for non-empty names, outside
				// upgrade, and for tasks that are neither eDiscovery nor workflow.
				if (!String.IsNullOrEmpty(taskName) && !FromUpgrade
					&& taskReq.taskInfo.task.taskType != TMMsgMsg.TaskType.eDiscovery && !workFlow)
				{
					using (var database = GetService<CommServDBORMContext>())
					{
						var existingTask = database.TmTask.Where(t => t.TaskName == taskName).Where(t => t.Deleted == 0).FirstOrDefault();
						if (existingTask != null)
						{
							_error.ErrorCode = (int)EvWeb_Error_t.EvWebError_DataExists;
							_error.ErrorString = String.Format("Failed to create task. Schedule policy name [{0}] already exists.", taskName);
							_error.LogError("TaskMgr.InsertTask", 0, _error.ErrorString);
							return null;
						}
						database.Dispose();
					}
				}

				// Live-sync checks for data-export schedules look at the first subtask only.
				if (taskReq.taskInfo.task.taskType == TMMsgMsg.TaskType.DataExportSch)
				{
					if ((taskReq.taskInfo.subTasks != null) && taskReq.taskInfo.subTasks.Count() > 0)
					{
						var subtask = taskReq.taskInfo.subTasks[0];
						if ((subtask.subTask.subTaskType == TMMsgMsg.SubTaskType.RESTORE) &&
							(subtask.subTask.operationType == (int)AppMsg.enWINFSOPERATION.eWINFS_LIVE_SYNC))
						{
							// The existing-schedule check runs only for continuous-frequency
							// restores that have at least one association and options. The first
							// association is the one checked.
							if ((subtask.pattern != null && subtask.pattern.freq_type == TMMsgMsg.FreqType.FREQ_TYPE_CONTINUOUS) && (taskReq.taskInfo.associations != null) && (taskReq.taskInfo.associations.Count() > 0) && (subtask.options != null))
							{
								TMMsgMsg.JobOption option = subtask.options;
								CvEntitiesMsg.GenericEntity association = taskReq.taskInfo.associations[0];

								string composeJobName = "";
								if (CheckForLiveSyncSchedule(option, association, ref composeJobName))
								{
									// A composed job name returned by the check becomes the error
									// text, and ErrorCode is left as it was. Without one, the
									// cannot-save-live-sync code is set.
									if (!string.IsNullOrEmpty(composeJobName))
									{
										_error.ErrorString = (composeJobName);
									}
									else
									{
										_error.ErrorCode = (int)(EvWeb_Error_t.EvWebError_cant_save_to_live_sync_file);
										_error.ErrorString = String.Format("Failed to create task. Live Sync schedule already exists.");
									}
									_error.LogError("TaskMgr.InsertTask", 0, _error.ErrorString);
									return null;
								}
							}
						}
						if ((subtask.subTask.subTaskType == TMMsgMsg.SubTaskType.RESTORE) &&
							(subtask.subTask.operationType == (int)AppMsg.enWINFSOPERATION.eWINFS_LIVE_SYNC))
						{
							if (taskReq.taskInfo.associations != null && taskReq.taskInfo.associations.Count() > 0)
							{
								// The null-conditional chain guards only the virtual-server part;
								// options and restoreOptions are dereferenced directly. A missing
								// one throws and lands in the catch below.
								if (subtask.options.restoreOptions.virtualServerRstOption?.diskLevelVMRestoreOption?.advancedRestoreOptions != null)
								{
									// Keeps non-empty guids that occur more than once. For
									// example, entries (g1,"esxA"), (g1,"esxB") and (g2,"esxC")
									// give [g1].
									var duplicateGuids = subtask.options.restoreOptions.virtualServerRstOption.diskLevelVMRestoreOption.advancedRestoreOptions.GroupBy(x => x.guid).Where(x => x.Count() > 1 && !String.IsNullOrEmpty(x.Key)).Select(x => x.Key);
									if ((duplicateGuids != null) && duplicateGuids.Count() > 0)
									{
										// Names are collected only for the first duplicate guid.
										// In the example above they join into "esxA,esxB".
										var esxServerName = subtask.options.restoreOptions.virtualServerRstOption.diskLevelVMRestoreOption.advancedRestoreOptions.Where(x => string.Compare(x.guid, duplicateGuids.ToList()[0]) == 0).Select(x => x.name).ToList();
										string duplicateNames = string.Join(",", esxServerName);

										EVEventCppSharp ev = new EVEventCppSharp();
										_error.ErrorCode = (int)(EvWeb_Error_t.EvWebError_DataMgmt_LS_AlreadyExists);
										string errorString1 = "";
										// The names are pushed as the message argument before
										// evPrintf formats the localized already-exists text.
										ev.push(duplicateNames);
										ev.evPrintf((uint)_error.ErrorCode, ref errorString1, (uint)1024, (uint)LocaleId);
										_error.ErrorString = errorString1;
										_error.DisplayErrorString = errorString1;
										_error.LogError("TaskMgr.InsertTask");
										return null;
									}
								}
							}
						}
					}
				}
				int ownerId = 0;
                byte savedReport = 0;
                byte isAgentlessSrm = 0;
                int alertId = (taskReq.taskInfo.task.alert != null) ? (int)taskReq.taskInfo.task.alert.alertId : 0;

                if (taskReq.taskInfo.task.taskType == TMMsgMsg.TaskType.srmReport)
                {
                    savedReport = 1;
                }
				if (taskReq.taskInfo.task.taskType == TMMsgMsg.TaskType.HybridCloudOps)
				{
                    isAgentlessSrm = 1;
                }
                // The default commcell id is replaced by the request's originalCC. Convert.ToByte
                // throws for values outside 0–255, which the catch turns into a create-task
                // failure.
                byte origCCID = SchedulerConstants.DefaultCommcellId;
				// A fresh GUID is used unless the request supplies a non-empty one.
				string guid = Guid.NewGuid().ToString();
                if (taskReq.taskInfo.task.originalCC != null) {
                origCCID = Convert.ToByte(taskReq.taskInfo.task.originalCC.commCellId);
                }
                if (!String.IsNullOrEmpty(taskReq.taskInfo.task.GUID)) {
                    guid = taskReq.taskInfo.task.GUID;
                    }
                // During upgrade, the request's owner is kept; otherwise the current user owns the
                // task.
                if (FromUpgrade) {
                    ownerId = (int)taskReq.taskInfo.task.ownerId;    

                }
                else
				{
					ownerId = UserId;
				}
                // The run user comes from runUserId only when createAs is set; otherwise it falls
                // back to the owner. The creation time is the current Unix time, and the task
                // starts active and not deleted.
                TmTask mTask = new TmTask()
                {
                    AlertId = alertId,
                    Description = taskReq.taskInfo.task.description,
                    RunUserId = (taskReq.taskInfo.task.createAs != null) ? (int)taskReq.taskInfo.task.runUserId : ownerId,
                    InitiatedFrom = (int)taskReq.taskInfo.task.initiatedFrom,
                    SequenceNumber = SequenceNumber,
                    TaskName = taskName,
                    TaskType = (int)taskReq.taskInfo.task.taskType,
                    Created = Util.GetUnixTime(DateTime.Now),
                    LocaleId = LocaleId,
                    OwnerId = ownerId,
                    Status = (int)TMMsgMsg.JobState.TASK_STATUS_ACTIVE,
                    Modified = 0,
                    Invalid = (byte)0,
                    Uninstalled = (taskReq.taskInfo.task.taskFlags == null) ? 0 : Convert.ToByte(taskReq.taskInfo.task.taskFlags.uninstalled),
                    Serial = (taskReq.taskInfo.task.taskFlags == null) ? 0 : Convert.ToByte(taskReq.taskInfo.task.taskFlags.serial),
                    Disabled = (taskReq.taskInfo.task.taskFlags == null) ? 0 : Convert.ToByte(taskReq.taskInfo.task.taskFlags.disabled),
                    Deleted = ((byte)0),
                    Hidden = (taskReq.taskInfo.task.taskFlags == null) ? 0 : Convert.ToByte(taskReq.taskInfo.task.taskFlags.hidden),
                    SavedReport = savedReport,
                    IsAgentlessSrm = isAgentlessSrm,                    
                    PolicyType = Convert.ToByte(taskReq.taskInfo.task.policyType),
                    OrigCcid = origCCID,
                    Guid = guid,
                    IsEzoperation = (taskReq.taskInfo.task.taskFlags == null) ? 0 : Convert.ToByte(taskReq.taskInfo.task.taskFlags.isEZOperation) //We shouldn't rely on task.workFlow because it's not set by the Edge Drive operation window
                };
                
                // The EdgeDrive mask takes precedence over the eDiscovery mask, and otherwise
                // Flags holds isEZOperation as 0 or 1. Without taskFlags, Flags keeps its default.
                if (taskReq.taskInfo.task.taskFlags != null)
				{
                    if (taskReq.taskInfo.task.taskFlags.isEdgeDrive)
                    {//EdgeDrive/OneDrive/SharePoint policy
                        mTask.Flags = (int)TMMsgMsg.TaskFlags.TM_TASK_FLAG_IS_EDGEDRIVE_MASK;
                    }
                    else if (taskReq.taskInfo.task.taskFlags.isEdiscovery)
					{
						//IsEZOperation will be set to 1 for eDiscovery as it's still a workflow
						//like the Process GALLANIX Data to Index option in the eDiscovery restore option
						mTask.Flags = (int)TMMsgMsg.TaskFlags.TM_TASK_FLAG_IS_EDISCOVERY_MASK;
                    }
                    else
                    {
                        mTask.Flags = Convert.ToByte(taskReq.taskInfo.task.taskFlags.isEZOperation);
                    }
                    
                }
 
                return mTask;
            }
            catch (Exception e)
            {
                // Any exception ends in the create-task-failed code and a message that includes
                // the logged request XML.
                _error.ErrorCode = (int)EvWeb_Error_t.EvWebError_DBCreateTaskFailed;
                _error.ErrorString = String.Format("Failed to create task. Input XML is [{0}]]", logXML);
                Util.LogException("TaskMgr.InsertTask", 0, this._error.ErrorString, e);
                // Retry is requested only for database exceptions; other failures are final.
                if (e is DbException)
                {
                    this.bRetry = true;
                }
            }
            return null;
        }
    }
}
