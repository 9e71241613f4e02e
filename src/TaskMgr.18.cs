using System;
using System.Collections.Generic;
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
                var rows = (from t in db.TmTask
                            join st in db.TmSubTask on t.TaskId equals st.TaskId
                            join pa in db.TmPatternAssoc on st.SubTaskId equals pa.SubTaskId
                            join p in db.TmPattern on pa.PatternId equals p.PatternId
                            where t.Deleted == 0 && t.Disabled == 0 && st.Deleted == 0 && p.Deleted == 0 && p.Disabled == 0
                                  && p.FreqType != 512 && p.FreqType != 1024 && p.FreqType != 4096
                            select new { t.TaskId, t.TaskName, st.SubTaskId, st.SubTaskType, st.OperationType, Pattern = p }).ToList();
                foreach (var row in rows)
                {
                    TmRunTime runTime = db.TmRunTime.Where(r => r.PatternId == row.Pattern.PatternId)
                                                    .OrderByDescending(r => r.RunTimeId).FirstOrDefault();
                    string zone = db.SchedTimeZone.Where(z => z.TimeZoneId == row.Pattern.TzId)
                                                  .Select(z => z.TimeZoneStdName).FirstOrDefault();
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

        // PENDING
        private bool InsertSubTask(TaskInfo taskInfo, TmTask taskObj) { throw new NotImplementedException(); }
        private void _deleteAlertOfTask(TaskOperationReq taskReq, CommServDBORMContext db) { throw new NotImplementedException(); }
        private void _cloneTask(TaskOperationReq taskReq, CommServDBORMContext db) { throw new NotImplementedException(); }
    }
}
