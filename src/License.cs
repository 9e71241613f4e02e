/*
 * Decides whether a submitted task passes its license checks and, after a check, formats the
 * matching message. Both IsValidLicense overloads take a task, either the message form TaskInfo or
 * the database form TmTask, and act only on backup, scalable resource backup, snap source, snap
 * mount and continuous data replicator task types. They walk the subtasks and ask the license
 * object taken from Singleton to validate a fixed feature number for some of them. The locale
 * passed to either overload is stored so that a later GetErrorString call prints the license
 * object's message in that locale.
 */
using System;
using AppMgrCppSharp;
using EvExternalCppSharp;
using CVWebLibStandard;

namespace EvTaskMgrManaged
{
    public class License : IDisposable
    {
        /// <summary>
        /// License validator taken from Singleton.licCsl; GetErrorString reads its m_msgId after a
        /// validation has run.
        /// </summary>
        private readonly LicCSLManagedExternCppSharp _licCsl = Singleton.licCsl;
        private bool _disposed;
        /// <summary>
        /// Locale from the latest IsValidLicense call; it is zero until one runs, and
        /// GetErrorString uses it.
        /// </summary>
        private int _locale;

        /// <summary>
        /// Calls the CleanUp method
        /// </summary>
        public void Dispose()
        {
            // CleanUp only marks the instance disposed; SuppressFinalize keeps the finalizer from
            // running it again.
            CleanUp(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Determines a valid license for the given task
        /// </summary>
        /// <param name="taskInfo"></param>
        /// <param name="localeId"></param>
        /// <returns></returns>
        public bool IsValidLicense(TMMsgMsg.TaskInfo taskInfo, int localeId)
        {
            // Stored first, so GetErrorString uses this call's locale whatever the result.
            _locale = localeId;
            // Starts true, so task types outside the list below, and subtasks that no case
            // validates, pass without any license call.
            bool valid = true;
            // Application type passed to every ValidateLicense call; it stays 0 in this method.
            sbyte appType = 0;

            TMMsgMsg.TaskType taskType = taskInfo.task.taskType;
            if (taskType == TMMsgMsg.TaskType.backup ||
                taskType == TMMsgMsg.TaskType.scalable_resource_backup ||
                taskType == TMMsgMsg.TaskType.snap_source ||
                taskType == TMMsgMsg.TaskType.snap_mount ||
                taskType == TMMsgMsg.TaskType.continuous_data_replicator)
            {
                // Check if SRM
                foreach (TMMsgMsg.SubTaskInfo subTaskInfo in taskInfo.subTasks)
                {
                    // The subtask's type picks which check applies; the check after the switch
                    // ends the walk at the first subtask that leaves valid false.
                    switch (subTaskInfo.subTask.subTaskType)
                    {
                        case (TMMsgMsg.SubTaskType.admin):
                            switch (subTaskInfo.subTask.operationType)
                            {
                                case (TMMsgMsg.TaskOperationType.EV_JOB_CTRL_OP_CUSTOM_REPORT):

                                    // Each level of the options chain is null-checked first. Only
                                    // a custom report whose common report type is 7791 is
                                    // validated, and other custom reports keep the current value
                                    // of valid.
                                    if ((subTaskInfo.options != null) && (subTaskInfo.options.adminOpts != null)
                                        && (subTaskInfo.options.adminOpts.reportOption != null)
                                        && (subTaskInfo.options.adminOpts.reportOption.commonOpt != null)
                                        && ((int)subTaskInfo.options.adminOpts.reportOption.commonOpt.reportType == 7791))
                                    {
                                        valid = _licCsl.ValidateLicense(appType, 1038);
                                    }
                                    break;

                                case (TMMsgMsg.TaskOperationType.EV_JOB_CTRL_OP_BULK_CLIENT_OPERATIONS):
                                    // Every bulk client operations subtask is validated, with no
                                    // option checks.
                                    valid = _licCsl.ValidateLicense(appType, 1041);
                                    break;
                            }
                            break;

                        case (TMMsgMsg.SubTaskType.backup):

                            // Workflow association with backup also needs to be checked.
                            if(taskInfo.associations == null)
                            {
                                valid = true; //job is being submitted for non workflow scenario
                            }
                            else
                            {
                                // With workflow associations present, the backup subtask must pass
                                // feature 1021. Whatever the vault tracker export option holds,
                                // control then leaves the switch with that result.
                                valid = _licCsl.ValidateLicense(appType, 1021);
                                if (valid)
                                {
                                    if ((subTaskInfo.options != null) &&
                                        (subTaskInfo.options.backupOpts != null) &&
                                        (subTaskInfo.options.backupOpts.vaultTrackerOpt != null) &&
                                        (subTaskInfo.options.backupOpts.vaultTrackerOpt.exportMediaAfterJobFinishes))
                                    {
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                            }
                            break;

                        case (TMMsgMsg.SubTaskType.restore):

                            // No associations means no workflow, so restore subtasks pass without
                            // a license call.
                            if(taskInfo.associations == null)
                            {
                                valid = true;//job is being submitted for non workflow scenario
                            }
                            else
                            {
                                // Each association is checked on its own. An index-free restore,
                                // or one with an onDemandInFile value, against an association
                                // whose applicationId is not 1000 is validated with 1039, and the
                                // first failure stops this loop.
                                foreach (CvEntitiesMsg.GenericEntity ev_association in taskInfo.associations)
                                {
                                    // Stays false when the restore common options are absent,
                                    // which leaves onDemandInFile as the only trigger.
                                    Boolean indexFreeRestore = false;
                                    if ((subTaskInfo.options != null) && (subTaskInfo.options.restoreOptions != null)
                                        && (subTaskInfo.options.restoreOptions.commonOptions != null))
                                    {
                                        indexFreeRestore = subTaskInfo.options.restoreOptions.commonOptions.indexFreeRestore;
                                    }
                                    if ((subTaskInfo.options.restoreOptions != null) && (indexFreeRestore || !string.IsNullOrEmpty(subTaskInfo.options.restoreOptions.onDemandInFile)) && ev_association.applicationId != 1000 /* FILE SYSTEM */)
                                    {
                                        valid = _licCsl.ValidateLicense(appType, 1039);
                                        if (!valid)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                            break;

                        default:
                            valid = true;
                            break;
                    }
                    // Stops at the first failing subtask, so later subtasks cannot turn the result
                    // back to true.
                    if (!valid)
                        break;
                }
            }

            return valid;
        }


        /// <summary>
        /// Runs the same check over the database form of a task. The task type is cast from its
        /// stored integer, and only restore subtasks are examined.
        /// </summary>
        public bool IsValidLicense(CV.WebServer.Services.TmTask task, int localeId)
        {
            _locale = localeId;
            bool valid = true;
            sbyte appType = 0;

            var taskType = (TMMsgMsg.TaskType)task.TaskType;
            if (taskType == TMMsgMsg.TaskType.backup ||
                taskType == TMMsgMsg.TaskType.scalable_resource_backup ||
                taskType == TMMsgMsg.TaskType.snap_source ||
                taskType == TMMsgMsg.TaskType.snap_mount ||
                taskType == TMMsgMsg.TaskType.continuous_data_replicator)
            {
                // Check if SRM
                foreach (CV.WebServer.Services.TmSubTask subTask in task.TmSubTask)
                {
                    switch (subTask.SubTaskType)
                    {
                        case (int)TMMsgMsg.SubTaskType.restore:

                            if (task.TmAssocEntities == null)
                            {
                                valid = true; //job is being submitted for non workflow scenario
                            }
                            else
                            {
                                // Both values are read from the subtask's stored options under the
                                // same option id. A positive value or a non-empty string marks a
                                // restore that needs feature 1039.
                                int commonOptionIndex = Util.GetOptionValue(subTask.TmSubTaskOptions, 2042496205L);
                                string onDemandInFile = Util.GetOptionString(subTask.TmSubTaskOptions, 2042496205L);
                                // Each association whose ApptypeId is not 1000 triggers a
                                // validation, and each result replaces valid, so the last one
                                // checked decides.
                                foreach (CV.WebServer.Services.TmAssocEntity ev_association in task.TmAssocEntities)
                                {
                                    if (commonOptionIndex > 0 || !string.IsNullOrEmpty(onDemandInFile))
                                    {
                                        if (ev_association.ApptypeId != 1000 /* FILE SYSTEM */)
                                        {
                                            valid = _licCsl.ValidateLicense(appType, 1039);
                                        }
                                    }
                                }
                            }
                            break;

                        default:
                            valid = true;
                            break;
                    }
                    if (!valid)
                        break;
                }
            }
            return valid;
        }

        /// <summary>
        /// Returns a string contained the error for the most recent valid license check
        /// </summary>
        /// <returns></returns>
        public String GetErrorString()
        {
            // Builds a fresh event object on each call. The focus and the TaskManager logger are
            // set before evPrintf formats the message for the license object's m_msgId in the
            // stored locale, with 1024 as the size.
            String returnStr = null;
            EVEventCppSharp CEvent = new EVEventCppSharp();
            CEvent.setFocusForManaged(Util.getFocus(), 1, true);
            CEvent.initializeEventManaged((int)CEvent.getLoggerFromUniStr("TaskManager"), "TaskManager", 0);
            CEvent.evPrintf((uint)_licCsl.m_msgId, ref returnStr, 1024, _locale);
            return returnStr;
        }

        /// <summary>
        /// Has nothing to release; it only sets the disposed flag, whether reached through Dispose
        /// or through the finalizer.
        /// </summary>
        private void CleanUp(bool disposing)
        {
            if (!_disposed)
            {
            }
            _disposed = true;
        }

        ~License()
        {
            CleanUp(false);
        }
    }
}
