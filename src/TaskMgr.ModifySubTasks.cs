/*
 * Reconciles a task's stored subtasks (schedules) with the subtask list in a modify request,
 * working on tracked entities of the given database context. The request is validated first:
 * subtasks must be present, an agentless policy must have no running jobs, and an acyclic policy
 * may only keep one edge-client-group association. Every stored subtask is then flagged deleted.
 * Each request entry either updates its matching stored subtask through ModifySubTask or is added
 * through InsertSubTask. A final sweep removes, queues and soft-deletes the pattern of every
 * subtask still flagged. Each failed check fills _error and returns false.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System.Security.Cryptography;
using System.Transactions;

using AppMgrCppSharp;
using CV.WebServer.Handlers;
using CV.WebServer.Services;
using TMMsgMsg;
using EvExternalCppSharp;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using System.Collections.Immutable;
using static TMMsgMsg.GetDashBoardCompCountsResp.Types;
using System.Threading.Tasks;
using static CvEntitiesMsg.EVGenericEnum.Types;

namespace EvTaskMgrManaged
{
    public partial class TaskMgr : CVWebHandlerBase
    {
        /// <summary>
        /// Returns true when all request subtasks were applied and leftovers swept, false with
        /// _error filled otherwise; a false return does not undo Deleted flags or removals already
        /// made on the tracked entities, and origTaskInfo supplies the associations that removed or
        /// re-patterned subtasks are queued against.
        /// </summary>
        private bool ModifySubTasks(ModifyTaskReq taskReq, TmTask taskData, CommServDBORMContext db, TaskInfo origTaskInfo)
        {
            TaskInfo taskInfo = taskReq.taskInfo;
            TMMsgMsg.Task task = taskInfo.task;
            // The nested task message, when present, wins over the outer taskId and taskName
            // fields.
            int taskId = task.task != null ? task.task.taskId : (int)task.taskId;
            string taskName = task.task != null ? task.task.taskName : task.taskName;
            
            // Each flag test is true only when every bit of the flag value is set in
            // taskData.Flags; the two results gate the acyclic and emulated-continuous rules
            // further down.
            var IsAcyclicSchedPolicy = ((taskData.Flags & (int)EVTaskAssocOptions.Flags.EvOptFlagAcyclicScheduleType) ==
                                    (int)EVTaskAssocOptions.Flags.EvOptFlagAcyclicScheduleType);
            var IsSimanSchedPolicy = ((taskData.Flags & (int)EVTaskAssocOptions.Flags.EvOptFlagEmulatedContScheduleType) ==
                                    (int)EVTaskAssocOptions.Flags.EvOptFlagEmulatedContScheduleType);

            // Only a null list is rejected; an empty list passes and leaves every stored subtask
            // flagged for removal, which the schedule-policy check near the end catches but other
            // task types do not.
            if (taskInfo.subTasks == null)
            {
                _error.ErrorCode = 587204048;
                _error.ErrorString = string.Format("Input XML doesn't have Subtask [{0}]. This is not unallowed configuration", logXML);
                _error.LogError("TaskMgr.ModifySubTasks");
                return false;
            }

            if (task.taskType == TMMsgMsg.TaskType.EvtskTypeAgentlessPolicy)
            {
                // The second argument is passed as false; the policy id is cast to uint for the
                // native job manager call.
                if ((new JMManagedDBForJMCppSharp().areJobsRunningForAgentLessPolicy((uint)taskId, false)))
                {
                    _error.ErrorCode = 587204235;
                    _error.ErrorString = string.Format("Agentless policy [{0}] cannot be modified. Jobs are still running", taskName);
                    _error.LogError("TaskMgr.ModifySubTasks");
                    return false;
                }
            }

            if (IsAcyclicSchedPolicy)
            {
                Util util = new Util();
                // The edge clients group id is the only association an acyclic policy may carry.
                int clientGroupId = util.GetEdgeClientsClientGroup();

                // When the request has no association list this check is skipped entirely.
                // Example: two associations, one of them the edge group, fail on the count test
                // even though fEdgeCGOnly is true.
                if (taskReq.taskInfo != null && taskReq.taskInfo.associations != null)
                {
                    bool fEdgeCGOnly = taskReq.taskInfo.associations.Any(assoc=> assoc.clientGroupId == clientGroupId);
                    //Modification is allowed only for edge clients (not on-edge).
                    if ((taskReq.taskInfo.associations.Count != 1) || (fEdgeCGOnly != true)) 
                    {
                        _error.ErrorCode = 587206369; //Cannot modify associations in acyclic schedule policy
                        _error.ErrorString = string.Format("Cannot modify associations in [{0}] schedule policy", taskName);
                        _error.DisplayErrorString = _error.ErrorString;
                        _error.LogError("TaskMgr.ModifySubTasks");
                        return false;
                    }
                }
            }

            int subTaskCount = 0;

            // Mark-then-sweep: all stored subtasks start flagged, and anything still at Deleted ==
            // 1 after the request loop is removed by the reverse loop at the end of the method.
            foreach (TmSubTask t in taskData.TmSubTask)
            {
                t.Deleted = 1;
            }

            foreach (SubTaskInfo subTask in taskReq.taskInfo.subTasks)
            {
                // An inner subTask with an id of 0 or less falls back to the outer subTaskId. Id 0
                // is a new schedule and goes to InsertSubTask instead of being matched.
                int subTaskId = subTask.subTask.subTask != null && subTask.subTask.subTask.subtaskId > 0 ? subTask.subTask.subTask.subtaskId : subTask.subTask.subTaskId;
                string subTaskName = subTask.subTask.subTask != null ? subTask.subTask.subTask.subtaskName : subTask.subTask.subTaskName;

                // A None operation type is rejected before any matching or insertion, so one bad
                // entry fails the whole modify.
                if (subTask.subTask.operationType == TaskOperationType.EvtskOpTypeNone)
                {
                    _error.ErrorCode = 587203999;
                    _error.ErrorString = string.Format("Failed to modify task. Invalid operattion type in subtask name [{0}].", subTaskName);
                    _error.LogError("TaskMgr.ModifySubTasks");
                    return false;
                }

                // Only a create with an explicitly set pattern is checked, so an automatic acyclic
                // frequency is refused for new schedules but not for updates of existing ones.
                if ((subTask.subTask.operationType == TaskOperationType.EvtskOpTypeCreate) && subTask.ispatternSet && subTask.pattern.freq_type == TMMsgMsg.FreqType.EvtAcyclicModifiable)
                {
                    _error.ErrorCode = 587204030;
                    _error.ErrorString = string.Format("Failed to modify task. Frequency type Automatic not supported for subtask name [{0}].", subTaskName);
                    _error.DisplayErrorString = string.Format("Failed to modify task. Frequency type Automatic not supported for subtask name [{0}].", subTaskName);
                    _error.LogError("TaskMgr.ModifySubTasks");
                    return false;
                }

                if (subTaskId > 0)
                {
                    // Single throws InvalidOperationException when no stored subtask of this task
                    // has the id, so a foreign or stale id ends in an exception rather than a
                    // false return.
                    TmSubTask matchSubTask = taskData.TmSubTask.Where(t => t.SubTaskId == subTaskId).Single();

                    // Name uniqueness is checked only for non-schedule-policy tasks, non-empty
                    // names and when not running from upgrade.
                    if ((taskReq.taskInfo.task.taskType != TMMsgMsg.TaskType.EvtskTypeSchedulePolicy) &&
                        (!string.IsNullOrEmpty(subTaskName)) && (!FromUpgrade))
                    {
                        TmSubTask existingSubTask = null;
                        if (taskReq.taskInfo.task.taskType == TMMsgMsg.TaskType.EvtskTypeReports)
                        {
                            // Report tasks clash with the current user's saved reports and with
                            // backup-task policy subtasks, excluding this subtask itself.
                            existingSubTask = (from s in db.TmSubTask
                                               join t in db.TmTask on s.TaskId equals t.TaskId
                                               where (((t.TaskType == (int)TMMsgMsg.TaskType.EvtskTypeReports) && (t.SavedReport == 1)) ||
                                                  ((t.TaskType == (int)TMMsgMsg.TaskType.EvtskTypeBackup) && (s.OperationType == (int)TaskOperationType.EvtskOpTypePolicy))) &&
                                                  (t.Deleted == 0) &&
                                                  (t.OwnerId == UserId) &&
                                                  (s.SubTaskId != subTaskId) &&
                                                  (s.SubTaskName == subTaskName)
                                               select s).FirstOrDefault();
                        }
                        else if (taskReq.taskInfo.task.taskType == TMMsgMsg.TaskType.EvtskTypeAgentlessPolicy)
                        {
                            // Agentless policies only clash with the current user's live agentless
                            // SRM policies.
                            existingSubTask = (from s in db.TmSubTask
                                               join t in db.TmTask on s.TaskId equals t.TaskId
                                               where ((t.TaskType== (int)TMMsgMsg.TaskType.EvtskTypeAgentlessPolicy) &&
                                                  (t.Deleted == 0) &&
                                                  (t.IsAgentlessSrm == 1) &&
                                                  (t.OwnerId == UserId) &&
                                                  (s.SubTaskId != subTaskId) &&
                                                  (s.SubTaskName == subTaskName))
                                               select s).FirstOrDefault();

                        }
                        else if (subTask.subTask.operationType == TaskOperationType.EvtskOpTypePolicy)
                        {
                            // Policy-type subtasks clash with any live backup task or saved
                            // report, regardless of owner.
                            existingSubTask = (from s in db.TmSubTask
                                               join t in db.TmTask on s.TaskId equals t.TaskId
                                               where (((t.TaskType == (int)TMMsgMsg.TaskType.EvtskTypeBackup) ||
                                                  ((t.TaskType == (int)TMMsgMsg.TaskType.EvtskTypeReports) && (t.SavedReport == 1))) &&
                                                  (t.Deleted == 0) &&
                                                  (s.SubTaskId != subTaskId) &&
                                                  (s.SubTaskName == subTaskName))
                                               select s).FirstOrDefault();
                        }
                        else if (subTask.subTask.operationType != TaskOperationType.EvtskOpTypeLiveBrowse)
                        {
                            // Other operation types clash only with live backup tasks; live-browse
                            // subtasks run no query, so existingSubTask stays null and no clash is
                            // reported.
                            existingSubTask = (from s in db.TmSubTask
                                               join t in db.TmTask on s.TaskId equals t.TaskId
                                               where ((t.TaskType == (int)TMMsgMsg.TaskType.EvtskTypeBackup) &&
                                                  (t.Deleted == 0) &&
                                                  (s.SubTaskId != subTaskId) &&
                                                  (s.SubTaskName == subTaskName))
                                               select s).FirstOrDefault();
                        }

                        // A clash only fails the request when the name actually changes. Example:
                        // if another schedule already shares this name and the request keeps the
                        // stored name, the request passes.
                        if ((existingSubTask != null) && (matchSubTask.SubTaskName != subTaskName))
                        {
                            // The error code is chosen by the conflicting subtask's task type when
                            // its Task navigation is loaded, otherwise by the requesting task's
                            // type. Example: a backup task renaming to a saved report's name hits
                            // the Reports case and gets 587205304.
                            int errorCode = (int)taskReq.taskInfo.task.taskType;
                            if (existingSubTask.Task != null)
                            {
                                errorCode = existingSubTask.Task.TaskType;
                            }
                            switch ((TMMsgMsg.TaskType)(errorCode))
                            {
                                case TMMsgMsg.TaskType.EvtskTypeReports:
                                    {
                                        if (taskReq.taskInfo.task.taskType == TMMsgMsg.TaskType.EvtskTypeBackup)
                                        {
                                            _error.ErrorCode = 587205304;
                                        }
                                        else
                                        {
                                            _error.ErrorCode = 587204054;
                                        }
                                        break;
                                    }
                                case TMMsgMsg.TaskType.EvtskTypeAgentlessPolicy:
                                    {
                                          _error.ErrorCode = 587204054;
                                          break;
                                    }
                                default:
                                    {
                                        _error.ErrorCode = 587204002;
                                        break;
                                    }
                            }

                            _error.ErrorString = string.Format("Failed to create task. Schedule name [{0}] already exists.", subTaskName);
                            _error.LogError("TaskMgr.ModifySubTasks");
                            return false;
                        }
                    }
                    if ((matchSubTask != null) && (matchSubTask.TmPatternAssocs != null))
                    {
                        // Pattern rules apply only to backup tasks and schedule policies.
                        if ((taskReq.taskInfo.task.taskType == TMMsgMsg.TaskType.EvtskTypeBackup) ||
                             (taskReq.taskInfo.task.taskType == TMMsgMsg.TaskType.EvtskTypeSchedulePolicy))
                        {
                            //since only one schedule allowed in policy we are extracting the pattern
                            TmPatternAssoc patAsso = matchSubTask.TmPatternAssocs.Single();
                            TmPattern pattern = null;
                            if (patAsso != null)
                            {
                                pattern = patAsso.Pattern;
                            }

                            // For an acyclic policy whose stored pattern is EvtAcyclicModifiable,
                            // the request must send a pattern with that same frequency; omitting
                            // the pattern also fails.
                            if (IsAcyclicSchedPolicy)
                            {
                                //Frequency for acyclic policy is locked as EvtAcyclicModifiable
                                if ((pattern != null) && (pattern.FreqType == (int)FreqType.EvtAcyclicModifiable))
                                {
                                    if ((subTask.pattern == null) || (subTask.pattern.freq_type != FreqType.EvtAcyclicModifiable))
                                    {
                                        _error.ErrorCode = 587206370;
                                        _error.ErrorString = string.Format("Cannot modify pattern for policy [{0}] schedule policy", taskName);
                                        _error.DisplayErrorString = _error.ErrorString;
                                        _error.LogError("TaskMgr.ModifySubTasks");
                                        return false;
                                    }
                                }
                            }


                            // An emulated-continuous policy cannot be switched to automatic
                            // frequency.
                            if (IsSimanSchedPolicy && subTask.pattern != null && FreqType.EvFreqTypeAutomatic == subTask.pattern.freq_type)
                            {
                                _error.ErrorCode = 587206502;
                                var errorString = "";
                                var evEvent = new EVEventCppSharp();
                                // The message text comes from the event catalog for the error code
                                // in the caller's locale, with a 1024 buffer size passed in.
                                evEvent.evPrintf((uint)_error.ErrorCode, ref errorString, 1024, LocaleId);
                                _error.ErrorString = errorString;
                                _error.DisplayErrorString = errorString;
                                _error.LogError("TaskMgr.ModifySubTasks");
                                return false;
                            }

                            // Reached only when the acyclic rule above did not return, so this
                            // queues the subtask against the original associations when a
                            // non-acyclic task moves its schedule off EvtAcyclicModifiable or
                            // drops the pattern.
                            if ((pattern != null) && (pattern.FreqType == (int)FreqType.EvtAcyclicModifiable))
                            {
                                if ((subTask.pattern == null) || (subTask.pattern.freq_type != FreqType.EvtAcyclicModifiable))
                                {
                                    AddToWorkQueueListForOsc(matchSubTask, origTaskInfo.associations, db);
                                }
                            }
                        }
                    }

                    // Both the RPO-copy and plan-copy flags call UpdateRPOPlanProp with the same
                    // arguments; with both flags set it runs once per flag, and a false result
                    // aborts the modify.
                    if ((subTask.subTask.flags & (int)TmSubTaskFlags.EvSubTaskOptBkpCopyRpo) == (int)TmSubTaskFlags.EvSubTaskOptBkpCopyRpo)
                    {
                        if (!UpdateRPOPlanProp((int)taskReq.taskInfo.task.taskId, subTask, db))
                        {
                            return false;
                        }
                    }

                    if ((subTask.subTask.flags & (int)TmSubTaskFlags.EvSubTaskOptBkpCopyPlan) == (int)TmSubTaskFlags.EvSubTaskOptBkpCopyPlan)
                    {
                        if (!UpdateRPOPlanProp((int)taskReq.taskInfo.task.taskId, subTask, db))
                        {
                            return false;
                        }
                    }

                    if ((subTask.subTask.flags & (int)TmSubTaskFlags.EvSubTaskOptBkpLiveSyncWithAdditional) == (int)TmSubTaskFlags.EvSubTaskOptBkpLiveSyncWithAdditional)
                    {
                        // A missing options chain or backup level counts as full, so only an
                        // explicit non-full level is refused for live sync with additional copies.
                        var backupLevel = subTask?.options?.backupOpts?.backupLevel;

                        if ((int)(backupLevel ?? TMMsgMsg.BackupLevel.EvLvlFull) != (int)TMMsgMsg.BackupLevel.EvLvlFull)
                        {
                            _error.ErrorCode = 587206536;
                            var errorString = "";
                            var evEvent = new EVEventCppSharp();
                            evEvent.evPrintf((uint)_error.ErrorCode, ref errorString, 1024, LocaleId);
                            _error.ErrorString = errorString;
                            _error.DisplayErrorString = errorString;
                            _error.LogError("TaskMgr.ModifySubTasks");
                            return false;
                        }
                    }

                    if (subTask != null)
                    {
                        // For an always-incremental request the stored pattern is passed to
                        // CheckAndResetNextRunTimeForContSchedules with the request subtask;
                        // Single here throws unless exactly one association exists.
                        if (subTask.pattern?.freq_type == FreqType.EvFreqTypeAlwaysIncr)
                        {
                            TmPatternAssoc patAsso = matchSubTask.TmPatternAssocs.Single();
                            TmPattern pattern = null;
                            if (patAsso != null)
                            {
                                pattern = patAsso.Pattern;
                            }

                            CheckAndResetNextRunTimeForContSchedules(pattern, subTask, taskReq.taskInfo.task.taskType, db);
                        }

                        // subTaskCount is threaded through ModifySubTask and replaced by its
                        // return value for the next entry.
                        subTaskCount = ModifySubTask(matchSubTask, "TaskMgr.ModifySubTasks", subTaskCount, subTask, db);
                    }
                }
                else
                {
                    // Entries with id 0 or less in an acyclic schedule policy fail only when
                    // marked Add or Delete; other modify operations fall through to InsertSubTask.
                    if ((taskReq.taskInfo.task.taskType == TMMsgMsg.TaskType.EvtskTypeSchedulePolicy) &&(!FromUpgrade))
                    {
                        if (IsAcyclicSchedPolicy)
                        {
                            if ((subTask.subTaskOperation == TModifyOperationType.EvTaskModifyDelete) ||
                                (subTask.subTaskOperation == TModifyOperationType.EvTaskModifyAdd))
                            {
                                _error.ErrorCode = 587206368; //Cannot add or delete schedules to acyclic schedule policy
                                _error.ErrorString = string.Format("Cannot add or delete schedules to [{0}] schedule policy", taskName);
                                _error.DisplayErrorString = _error.ErrorString;
                                _error.LogError("TaskMgr.ModifySubTasks");
                                return false;
                            }
                        }
                    }

                    // subTaskCount is passed in but not updated from this call.
                    InsertSubTask(taskData, "TaskMgr.ModifySubTasks", subTaskCount, subTask);
                }
            }

            if ((taskReq.taskInfo.task.taskType == TMMsgMsg.TaskType.EvtskTypeSchedulePolicy))
            {
                // A schedule policy must keep at least one schedule. Example: three stored
                // subtasks and a request naming none of them leave three flagged out of three,
                // which fails with 587207024's neighbour 587207023.
                if ((taskData?.TmSubTask != null) && (taskData.TmSubTask.Count > 0))
                {
                    if (taskData.TmSubTask.Where(st => st.Deleted == 1).Count() == taskData.TmSubTask.Count)
                    {
                        _error.ErrorCode = 587207023;
                        var errorString = "";
                        var evEvent = new EVEventCppSharp();
                        evEvent.evPrintf((uint)_error.ErrorCode, ref errorString, 1024, LocaleId);
                        _error.ErrorString = errorString;
                        _error.DisplayErrorString = errorString;
                        _error.LogError("TaskMgr.ModifySubTasks");
                        return false;
                    }
                }
            }

            // Walks backwards so removing an element does not shift the indices still to be
            // visited.
            for (int i = taskData.TmSubTask.Count - 1; i >= 0; i--)
            {
                TmSubTask taskToDelete = taskData.TmSubTask.ElementAt(i);
                if (taskToDelete.Deleted == 1)
                {

                    // A schedule policy may not drop a subtask carrying the RPO-copy flag;
                    // subtasks already removed earlier in this sweep stay removed when this
                    // returns false.
                    if (( taskReq.taskInfo.task.taskType == TMMsgMsg.TaskType.EvtskTypeSchedulePolicy ) && ((taskToDelete.Flags & (int)TmSubTaskFlags.EvSubTaskOptBkpCopyRpo) > 0))
                    {
                        _error.ErrorCode = 587207024;
                        var errorString = "";
                        var evEvent = new EVEventCppSharp();
                        evEvent.evPrintf((uint)_error.ErrorCode, ref errorString, 1024, LocaleId);
                        _error.ErrorString = errorString;
                        _error.DisplayErrorString = errorString;
                        _error.LogError("TaskMgr.ModifySubTasks");
                        return false;
                    }

                    // The subtask is queued against the original associations before it is removed
                    // from the collection, and removal sets shldMaintenanceBeRun.
                    AddToWorkQueueListForOsc(taskToDelete, origTaskInfo.associations, db);
                    taskData.TmSubTask.Remove(taskToDelete);
                    shldMaintenanceBeRun = true;

                    if (taskToDelete.TmPatternAssocs != null)
                    {
                        // SingleOrDefault leaves pattern null when there is no association and
                        // throws when there are several.
                        TmPatternAssoc patAsso = taskToDelete.TmPatternAssocs.SingleOrDefault();
                        TmPattern pattern = null;
                        if (patAsso != null)
                        {
                            pattern = patAsso.Pattern;
                        }
                        if (pattern != null)
                        {
                            // The pattern is soft-deleted by flag rather than removed from the
                            // context.
                            pattern.Deleted = 1;    
                        }
                    }
                }
            }

            // Reached only after every request entry was applied and every flagged subtask swept.
            return true;
        }
    }
}
