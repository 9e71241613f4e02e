using System;
using System.Collections.Generic;
using System.Linq;
using CV.WebServer.Handlers;
using CV.WebServer.Services;
using CVWebLibStandard;

namespace EvTaskMgrManaged
{
    /// <summary>
    /// Shared helpers of the task manager: time and day arithmetic on the Gregorian calendar,
    /// subtask option lookups and exception logging. Times are plain DateTimes; the Unix form
    /// counts seconds from 1970-01-01 with no zone conversion, and a date that does not exist is
    /// returned as that zero time.
    /// </summary>
    public partial class Util : CVWebHandlerBase
    {
        public const int Day_Seconds = 86400;
        private static readonly DateTime unixZero = new DateTime(1970, 1, 1);

        public static void LogException(string function, int jobId, string message, Exception e)
        {
            Singleton.Logger.LogFunction(1, function, jobId, "Exception: {0} [{1}]", message, e);
        }

        public static string getFocus()
        {
            return AppConf.getFocus();
        }

        #region time helpers

        public static int GetUnixTime(DateTime time)
        {
            return (int)(time - unixZero).TotalSeconds;
        }

        public static DateTime GetDateTime(int unixTime)
        {
            return unixZero.AddSeconds(unixTime);
        }

        public static DateTime GetDayStart(DateTime time)
        {
            return time.Date;
        }

        /// <summary>The wall-clock time of one zone read in another.</summary>
        public static DateTime TaskConvertTime(DateTime time, TimeZoneInfo from, TimeZoneInfo to)
        {
            return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), from, to);
        }

        /// <summary>The month and the year of the given time.</summary>
        public void GetYearMonthOfDay(DateTime time, int calendarId, ref int month, ref int year)
        {
            month = time.Month;
            year = time.Year;
        }

        /// <summary>Day <paramref name="day"/> of the month, or the zero time when the month has no such day.</summary>
        public DateTime IncrementDay(int day, int year, int month, int calendarId)
        {
            year += (month - 1) / 12;
            month = (month - 1) % 12 + 1;
            if (year < 1 || year > 9999 || day < 1 || day > DateTime.DaysInMonth(year, month))
                return unixZero;
            return new DateTime(year, month, day);
        }

        public DateTime IncrementMonth(int months, DateTime time, int calendarId)
        {
            return time.Date.AddMonths(months);
        }

        public static bool IsMonthWithFewerDays(int day, int month, int year, int calendarId)
        {
            return DateTime.DaysInMonth(year, month) < day;
        }

        /// <summary>The last day of the month before the given one.</summary>
        public static DateTime GetlastDayOrPreviosMonth(int year, int month)
        {
            return new DateTime(year, 1, 1).AddMonths(month - 1).AddDays(-1);
        }

        public static DateTime GetlastDay(int year, int month)
        {
            return new DateTime(year, month, DateTime.DaysInMonth(year, month));
        }

        public static DateTime GetNthDayOfWeek(int year, int month, DayOfWeek day, int n)
        {
            return DaysOfMonth(year, month).Where(d => d.DayOfWeek == day).ElementAt(n - 1);
        }

        public static DateTime GetlastWeekOfday(int year, int month, DayOfWeek day)
        {
            return DaysOfMonth(year, month).Last(d => d.DayOfWeek == day);
        }

        public static DateTime GetNthWeekday(int year, int month, int n)
        {
            return DaysOfMonth(year, month).Where(d => !IsWeekend(d)).ElementAt(n - 1);
        }

        public static DateTime GetlastWeekday(int year, int month)
        {
            return DaysOfMonth(year, month).Last(d => !IsWeekend(d));
        }

        public static DateTime GetNthWeekendday(int year, int month, int n)
        {
            return DaysOfMonth(year, month).Where(IsWeekend).ElementAt(n - 1);
        }

        public static DateTime GetlastWeekend(int year, int month)
        {
            return DaysOfMonth(year, month).Last(IsWeekend);
        }

        private static bool IsWeekend(DateTime day)
        {
            return day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday;
        }

        private static IEnumerable<DateTime> DaysOfMonth(int year, int month)
        {
            return Enumerable.Range(1, DateTime.DaysInMonth(year, month)).Select(d => new DateTime(year, month, d));
        }

        #endregion

        /// <summary>1 when the user holds the permission on the entity, else 0.</summary>
        public long CheckPermissionAssocToEntity(int userId, int permissionId, CvEntitiesMsg.EntityType entityType, int entityId)
        {
            using (var security = new EvExternalCppSharp.EvSecurityNewManagedCppSharp(0))
            {
                return security.hasPermissionForUserOnEntity(permissionId, userId, (int)entityType, entityId) ? 1 : 0;
            }
        }

        #region option lookups

        public static string GetOptionString(ICollection<TmSubTaskOptions> options, long optionId)
        {
            return options?.FirstOrDefault(o => o.OptionId == optionId)?.Value;
        }

        public static int GetOptionValue(ICollection<TmSubTaskOptions> options, long optionId)
        {
            return int.TryParse(GetOptionString(options, optionId), out int value) ? value : 0;
        }

        #endregion
    }
}
