/*
 * Reads schedule data for the calendar and next-run-time requests, adds a request's subtasks to a
 * task, takes alerts off tasks, and clones a task. GetInfoForPattern opens its own database
 * context. The alert and clone methods work on the context the caller passes in, report failure
 * through _error, and set bRetry only when a DbException was thrown. Cloning loads the full task,
 * clears its ids, and sends the result to a second TaskMgr as an encoded create-task request; that
 * handler's reply or error is then copied back.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using CV.WebServer.Handlers;
using CV.WebServer.Services;
using Microsoft.EntityFrameworkCore;
using TMMsgMsg;

namespace EvTaskMgrManaged
{
    public partial class TaskMgr : CVWebHandlerBase
    {
        /// <summary>
        /// What the calendar and the next-run-time requests need of every scheduled subtask: its
        /// pattern, task, the pattern's time zone and where its run times stand. Keyed by subtask
        /// id; deleted or disabled tasks and patterns, and patterns with no time to compute
        /// (after job completes, automatic, continuous), are left out.
        /// </summary>
        internal Dictionary<int, CalenderTaskInfo> GetInfoForPattern()
        {
            var result = new Dictionary<int, CalenderTaskInfo>();
            using (CommServDBORMContext db = GetService<CommServDBORMContext>())
            {
                // Each row is one subtask–pattern association, so a subtask with several
                // qualifying patterns gives several rows. Only the last of those rows stays in the
                // result, because each row writes to the same key.
                var rows = (from t in db.TmTask
                            join st in db.TmSubTask on t.TaskId equals st.TaskId
                            join pa in db.TmPatternAssoc on st.SubTaskId equals pa.SubTaskId
                            join p in db.TmPattern on pa.PatternId equals p.PatternId
                            where t.Deleted == 0 && t.Disabled == 0 && st.Deleted == 0 && p.Deleted == 0 && p.Disabled == 0
                                  && p.FreqType != (int)PatternFreqType.AFTER_JOB && p.FreqType != (int)PatternFreqType.AUTOMATIC && p.FreqType != (int)PatternFreqType.SMART
                            select new { t.TaskId, t.TaskName, st.SubTaskId, st.SubTaskType, st.OperationType, Pattern = p }).ToList();
                foreach (var row in rows)
                {
                    // The newest run-time row is the one with the highest RunTimeId. It is fetched
                    // with a separate query for every row.
                    TmRunTime runTime = db.TmRunTime.Where(r => r.PatternId == row.Pattern.PatternId)
                                                    .OrderByDescending(r => r.RunTimeId).FirstOrDefault();
                    // When the pattern's TzId has no SchedTimeZone row, the name is null, and the
                    // local zone's id is used further down.
                    string zone = db.SchedTimeZone.Where(z => z.TimeZoneId == row.Pattern.TzId)
                                                  .Select(z => z.TimeZoneStdName).FirstOrDefault();
                    // With no run-time row, Occurence is 0. With no row or a null NextRunTime,
                    // NextRunTime is a local DateTime of zero ticks. Otherwise the stored UTC time
                    // is converted to local time.
                    result[row.SubTaskId] = new CalenderTaskInfo
                    {
                        Pattern = row.Pattern,
                        TaskId = row.TaskId,
                        TaskName = row.TaskName,
                        SubTaskId = row.SubTaskId,
                        SubTaskType = row.SubTaskType,
                        OperationType = row.OperationType,
                        Occurence = runTime?.Occurence ?? 0,
                        NextRunTime = runTime?.NextRunTime == null ? new DateTime(0, DateTimeKind.Local)
                            : Util.TaskConvertTime(runTime.NextRunTime.Value, TimeZoneInfo.Utc, TimeZoneInfo.Local),
                        timeZoneName = zone ?? TimeZoneInfo.Local.Id
                    };
                }
            }
            return result;
        }

        /// <summary>
        /// Adds every subtask of the request to the task, with its options and pattern, in the
        /// order of the request.
        /// </summary>
        private bool InsertSubTask(TaskInfo taskInfo, TmTask taskObj)
        {
            // Each call to the overload gets the count returned by the previous call, so the count
            // grows across the whole request in its order.
            int subTaskCount = 0;
            foreach (SubTaskInfo subTaskInfo in taskInfo.subTasks)
            {
                subTaskCount = InsertSubTask(taskObj, "TaskMgr.InsertSubTask", subTaskCount, subTaskInfo);
            }
            return true;
        }

        /// <summary>
        /// Takes the alert off each task named by the task entities, or by the subtask entities'
        /// tasks.
        /// </summary>
        private void _deleteAlertOfTask(TaskOperationReq taskReq, CommServDBORMContext db)
        {
            try
            {
                // Task entities win whenever the list is not null, even when it is empty. Subtask
                // entities are used only when it is null. A subtask id with no row maps to task id
                // 0 through FirstOrDefault.
                List<int> taskIds = taskReq.taskEntities?.Select(t => t.taskId).ToList()
                    ?? taskReq.subtaskEntity?.Select(s => db.TmSubTask.Where(st => st.SubTaskId == s.subtaskId).Select(st => st.TaskId).FirstOrDefault()).ToList();
                // Both entity lists were null, so there is nothing to act on.
                if (taskIds == null)
                {
                    _error.ErrorCode = ECommCellHandlersBase.ErrorCode.FAILED;
                    _error.LogError("Missing entity information");
                    return;
                }
                // Distinct makes two subtasks of the same task remove that task's alert only once.
                foreach (int taskId in taskIds.Distinct())
                {
                    TmTask task = db.TmTask.Where(t => t.TaskId == taskId && t.Deleted == 0).FirstOrDefault();
                    // Processing stops at the first task that is missing or deleted. Tasks earlier
                    // in the loop have already had their alerts removed and AlertId cleared.
                    if (task == null)
                    {
                        _error.ErrorCode = ECommCellHandlersBase.ErrorCode.FAILED_TO_GET_INFO;
                        _error.ErrorString = string.Format("Task information for task can not be found, TaskId [{0}]", taskId);
                        _error.LogError("TaskMgr._deleteAlertOfTask");
                        return;
                    }
                    if (task.AlertId != 0)
                    {
                        _debug.LogFunction(2, "TaskMgr._deleteAlertOfTask", 0, "Removing alertId [{0}] from task [{1}] taskId [{2}]", task.AlertId, task.TaskName, task.TaskId);
                        // The alert is removed through the TM data service, which is separate from
                        // db.
                        GetService<ICVTMDataContext>().TM_removeAlert(task.TaskId, task.AlertId);
                        // This only changes the tracked entity. The method does not save db
                        // itself.
                        task.AlertId = 0;
                    }
                }
            }
            catch (Exception e)
            {
                _error.ErrorCode = ECommCellHandlersBase.ErrorCode.FAILED;
                _error.ErrorString = "Failed to delete the alert of the given task.";
                Util.LogException("TaskMgr._deleteAlertOfTask", 0, _error.ErrorString, e);
                // A DbException marks the request as retryable. Any other exception sets bRetry to
                // false.
                bRetry = e is DbException;
            }
        }

        /// <summary>
        /// Creates a copy of the first task entity's task, with its subtasks, options, patterns
        /// and associations, through the create-task request. The copy takes the name the entity
        /// gives, or the task's name with " Clone" when none or the same one is given. The reply
        /// is the create-task reply with the new task id.
        /// </summary>
        private void _cloneTask(TaskOperationReq taskReq, CommServDBORMContext db)
        {
            try
            {
                // Only the first task entity is cloned. Any others in the request are ignored.
                CvEntitiesMsg.TaskEntity source = taskReq.taskEntities?.FirstOrDefault();
                if (source == null)
                {
                    _error.ErrorCode = ECommCellHandlersBase.ErrorCode.FAILED;
                    _error.LogError("Missing entity information");
                    return;
                }
                TmTask task = db.TmTask.Where(t => t.TaskId == source.taskId && t.Deleted == 0).FirstOrDefault();
                if (task == null)
                {
                    _error.ErrorCode = ECommCellHandlersBase.ErrorCode.FAILED_TO_GET_INFO;
                    _error.ErrorString = string.Format("Task information for task can not be found, TaskId [{0}]", source.taskId);
                    _error.LogError("TaskMgr._cloneTask");
                    return;
                }

                // The full task definition is loaded, with its subtasks, options and patterns, as
                // the create-task request expects it.
                TaskInfo taskInfo = new Util().GetTaskInfo(task.TaskId, UserId, LocaleId, db);
                // Clearing the id, the nested task and the GUID makes create-task treat the copy
                // as a new task rather than as an existing one.
                taskInfo.task.taskId = 0;
                taskInfo.task.task = null;
                taskInfo.task.GUID = null;
                // For a task named "Backup", an empty name or "Backup" gives "Backup Clone", while
                // "Nightly" gives "Nightly".
                taskInfo.task.taskName = string.IsNullOrEmpty(source.taskName) || source.taskName == task.TaskName ? task.TaskName + " Clone" : source.taskName;
                foreach (SubTaskInfo subTaskInfo in taskInfo.subTasks)
                {
                    // Subtask and pattern ids are zeroed for the same reason, so each one is
                    // inserted fresh. A subtask without a pattern is left as it is.
                    subTaskInfo.subTask.subTaskId = 0;
                    subTaskInfo.subTask.subTask = null;
                    if (subTaskInfo.pattern != null)
                        subTaskInfo.pattern.patternId = 0;
                }

                // The inner handler runs with the caller's commcell, locale, user and sequence
                // number, so create-task checks and records the same identity.
                TaskMgr create = new TaskMgr
                {
                    CommcellId = CommcellId,
                    LocaleId = LocaleId,
                    UserId = UserId,
                    SequenceNumber = SequenceNumber,
                    MessageType = (int)TagType.TAG_TMMSG_CREATETASKREQ,
                    InputXML = XmlManagedMsg.XMLEncoder.encode(new CreateTaskReq { taskInfo = taskInfo })
                };
                // A return of 0 means success, and the create-task reply, with the new task id,
                // becomes this request's reply.
                if (create.ControlTaskMgr() == 0)
                {
                    OutputXML = create.OutputXML;
                }
                else
                {
                    // On failure, all three error fields are copied so the caller sees
                    // create-task's own error.
                    _error.ErrorCode = create._error.ErrorCode;
                    _error.ErrorString = create._error.ErrorString;
                    _error.DisplayErrorString = create._error.DisplayErrorString;
                }
            }
            catch (Exception e)
            {
                _error.ErrorCode = ECommCellHandlersBase.ErrorCode.FAILED;
                _error.ErrorString = "Failed to clone the given task.";
                Util.LogException("TaskMgr._cloneTask", 0, _error.ErrorString, e);
                // As in the alert removal, only a DbException marks the clone as retryable.
                bRetry = e is DbException;
            }
        }
    }
}
