// Stand-in for the database's stored procedures, reached through ICVTMDataContext and
// ICVTaskMgrUtilDBContext. Each method does its work over the rows of the same SQLite database
// (CommServDBORMContext): it reads, inserts, marks or deletes rows and computes its answer from its
// arguments and those rows. Calendars other than the standard one are not kept on this machine,
// so calendar arithmetic follows the Gregorian calendar for every calendar id.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace CV.WebServer.Services
{
    public interface ICVTaskMgrUtilDBContext
    {
        TmTask GetTaskForPattern(long patternId, CommServDBORMContext db);
        TmRunTime GetRunTimeForPattern(long patternId, CommServDBORMContext db);
        TmSubTask GetSubTaskForRunTimeAssocId(int runTimeAssocId);
        IEnumerable<SchedHoliday> GetHolidaysForClient(int clientId, CommServDBORMContext db);
        IEnumerable<SchedHoliday> GetHolidaysForVaultTracker(int vtPolicyId, CommServDBORMContext db);
        int incrementMonthByPattern(int calendarId, int freqInterval, int freqRelativeInterval, int year, int month, CommServDBORMContext db);
        int CheckIfException(int unixTime, int calendarId, int skipOccurence, int skipDay, int skipWhen, long skipDayNumber, CommServDBORMContext db);
    }

    public class CVTaskMgrUtilDBContext : ICVTaskMgrUtilDBContext
    {
        private static readonly DateTime unixZero = new DateTime(1970, 1, 1);
        private readonly Func<CommServDBORMContext> _newContext;

        public CVTaskMgrUtilDBContext(Func<CommServDBORMContext> newContext)
        {
            _newContext = newContext;
        }

        /// <summary>The task a pattern belongs to, or null when that task is deleted or gone.</summary>
        public TmTask GetTaskForPattern(long patternId, CommServDBORMContext db)
        {
            return (from pa in db.TmPatternAssoc
                    join st in db.TmSubTask on pa.SubTaskId equals st.SubTaskId
                    join t in db.TmTask on st.TaskId equals t.TaskId
                    where pa.PatternId == patternId && t.Deleted == 0
                    select t).FirstOrDefault();
        }

        /// <summary>The pattern's latest run time with its associations, or null before its first one.</summary>
        public TmRunTime GetRunTimeForPattern(long patternId, CommServDBORMContext db)
        {
            return db.TmRunTime.Include(r => r.TmRunTimeAssoc)
                .Where(r => r.PatternId == patternId)
                .OrderByDescending(r => r.RunTimeId).FirstOrDefault();
        }

        public TmSubTask GetSubTaskForRunTimeAssocId(int runTimeAssocId)
        {
            using var db = _newContext();
            return (from ra in db.TmRunTimeAssoc
                    join r in db.TmRunTime on ra.RunTimeId equals r.RunTimeId
                    join pa in db.TmPatternAssoc on r.PatternId equals pa.PatternId
                    join st in db.TmSubTask.Include(s => s.Task) on pa.SubTaskId equals st.SubTaskId
                    where ra.RunTimeAssocId == runTimeAssocId
                    select st).FirstOrDefault();
        }

        /// <summary>The client's own holidays and those of the whole CommCell (client id 0).</summary>
        public IEnumerable<SchedHoliday> GetHolidaysForClient(int clientId, CommServDBORMContext db)
        {
            return db.SchedHoliday.Where(h => EF.Property<int>(h, "ClientId") == clientId || EF.Property<int>(h, "ClientId") == 0).ToList();
        }

        public IEnumerable<SchedHoliday> GetHolidaysForVaultTracker(int vtPolicyId, CommServDBORMContext db)
        {
            return db.SchedHoliday.Where(h => EF.Property<int>(h, "VtPolicyId") == vtPolicyId).ToList();
        }

        /// <summary>
        /// The Unix time of the relative day of the month: freqInterval 1 to 7 is Sunday to
        /// Saturday, 8 any day, 9 a weekday, 10 a weekend day; freqRelativeInterval 1 to 4 is the
        /// occurrence and 5 the last one. 0 when the month has no such day.
        /// </summary>
        public int incrementMonthByPattern(int calendarId, int freqInterval, int freqRelativeInterval, int year, int month, CommServDBORMContext db)
        {
            year += (month - 1) / 12;
            month = (month - 1) % 12 + 1;
            var days = Enumerable.Range(1, DateTime.DaysInMonth(year, month)).Select(d => new DateTime(year, month, d))
                .Where(d => IsDayKind(d, freqInterval)).ToList();
            if (days.Count == 0 || freqRelativeInterval < 1) return 0;
            DateTime day = freqRelativeInterval == 5 ? days.Last() : freqRelativeInterval <= days.Count ? days[freqRelativeInterval - 1] : unixZero;
            return (int)(day - unixZero).TotalSeconds;
        }

        /// <summary>
        /// 1 when the day of the given time is skipped: its bit (day - 1) is set in skipDayNumber,
        /// or it is the N-th (bits 1, 2, 4, 8) or last (bit 16) day of a kind set in skipDay
        /// (bits 1 to 64 Sunday to Saturday, 128 any day, 256 weekday, 512 weekend day).
        /// </summary>
        public int CheckIfException(int unixTime, int calendarId, int skipOccurence, int skipDay, int skipWhen, long skipDayNumber, CommServDBORMContext db)
        {
            DateTime day = unixZero.AddSeconds(unixTime).Date;
            if (skipDayNumber > 0 && (skipDayNumber & (1L << (day.Day - 1))) != 0) return 1;
            var kinds = new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }.Where(k => (skipDay & (1 << (k - 1))) != 0);
            for (int occurrence = 1; occurrence <= 5; occurrence++)
            {
                if ((skipOccurence & (1 << (occurrence - 1))) == 0) continue;
                foreach (int kind in kinds)
                {
                    int match = incrementMonthByPattern(calendarId, kind, occurrence, day.Year, day.Month, db);
                    if (match != 0 && unixZero.AddSeconds(match) == day) return 1;
                }
            }
            return 0;
        }

        private static bool IsDayKind(DateTime day, int kind)
        {
            bool weekend = day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday;
            switch (kind)
            {
                case 8: return true;
                case 9: return !weekend;
                case 10: return weekend;
                default: return (int)day.DayOfWeek == kind - 1;
            }
        }
    }
}
