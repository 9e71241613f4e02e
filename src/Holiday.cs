using System;
using System.Collections.Generic;
using CV.WebServer.Services;
using CV.WebServer.Handlers;

namespace EvTaskMgrManaged
{
    #region Holiday
    /// <summary>
    /// Checks whether a time span overlaps a holiday defined for a client or a vault tracker
    /// policy.
    /// </summary>
    class Holiday : CVWebHandlerBase
    {
        /// <summary>
        /// Tick zero is the default DateTime, so it marks an EndDateTime that was never set.
        /// </summary>
        private static readonly DateTime ZeroTime = new DateTime(0);
 
        /// <summary>
        /// Captured once at construction, so year calculations use the creation time, not the check
        /// time.
        /// </summary>
        private DateTime _currentDate = DateTime.Now;
        private readonly bool _ownDb;
        private int _clientId;
        private CommServDBORMContext _db;
        private bool _disposed;
        private int _groupId;
        private int _vtPolicyId;

        public DateTime TimeTocheck { get; set; }

        public string HolidayName { get; set; }

        public int HolidayId { get; set; }


        public DateTime StartDateTime { get; set; }

        public DateTime EndDateTime { get; set; }

        public int GroupId
        {
            get
            {
                return _groupId;
            }

            set
            {
                if (_groupId != value)
                {
                    _groupId = value;
                }
            }
        }

        public int ClientId
        {
            get
            {
                return _clientId;
            }

            set
            {
                if (_clientId != value)
                {
                    _clientId = value;
                }
            }
        }

        public int vtPolicyId
        {
            get
            {
                return _vtPolicyId;
            }

            set
            {
                if (_vtPolicyId != value)
                {
                    _vtPolicyId = value;
                }
            }
        }

        public CommServDBORMContext Db
        {
            get
            {
                return _db;
            }

            set
            {
                if (_db != value)
                {
                    _db = value;
                }
            }
        }  

        /// <summary>
        /// The error code of the last action
        /// </summary>
        private int ErrorCode { get; set; }


        private string ErrorString { get; set; }

            
        /// <summary>
        /// Constructor; if no database context is passed in, one is obtained and owned by this instance.
        /// </summary>
        /// <param name="db"></param>
        public Holiday(CommServDBORMContext db)
        {
            // A context passed in belongs to the caller and is never disposed here. Only a context
            // obtained here is disposed, in CleanUp.
            Db = db == null ? GetService<CommServDBORMContext>() : db;
            _ownDb = db == null;
        }
        

        /// <summary>
        /// IDisposable method
        /// </summary>
        public void Dispose()
        {
            CleanUp(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Checks if the input time falls within a holiday range of the client or the vault tracker policy
        /// </summary>
        public bool CheckForHoliday()
        {
            
            try
            {
                // An unset end treats the check as a single instant at StartDateTime.
                if (EndDateTime == ZeroTime)
                {
                    EndDateTime = StartDateTime;
                }
                
                IEnumerable<SchedHoliday> holidayList = null;
                // A positive vault tracker policy id takes precedence, and ClientId is then
                // ignored.
                if (vtPolicyId > 0)
                {
                    holidayList = GetService<ICVTaskMgrUtilDBContext>().GetHolidaysForVaultTracker(vtPolicyId, Db);
                }
                else
                {
                    holidayList = GetService<ICVTaskMgrUtilDBContext>().GetHolidaysForClient(ClientId, Db);
                }

                if (holidayList != null)
                {
                    foreach (SchedHoliday holiday in holidayList)
                    {
                        // Stops at the first match, so HolidayName and HolidayId describe that
                        // holiday only.
                        if (CheckHoliday(holiday) == true)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                ErrorCode = 587204053; //TaskMgrCouldNotQueryDb
                ErrorString = "Failed to check the holidays";
                Util.LogException("CheckForHoliday", 0, ErrorString, ex);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Does the holiday checking once, should not be called directly, call through <see cref="CheckForHoliday"/>
        /// </summary>
        /// <param name="holiday"></param>
        /// <returns></returns>
        private bool CheckHoliday(SchedHoliday holiday)
        {
            int startYear = 0;
            int endYear = 0;

            // If either stored year is zero, both years are derived, so the holiday recurs
            // relative to the current year.
            if (holiday.StartYear == 0 || holiday.EndYear == 0)
            {
                CalculateStartAndEndYears(holiday, ref startYear, ref endYear);
            }
            else
            {
                startYear = holiday.StartYear;
                endYear = holiday.EndYear;
            }

            //The holiday month is zero based, so +1
            var rangeStart = new DateTime(startYear, holiday.StartMonth+1, Math.Min(holiday.StartDay, DateTime.DaysInMonth(startYear, holiday.StartMonth+1)), holiday.StartHour, holiday.StartMinute, holiday.StartSecond);
            // A day past the end of the month, such as the 29th of February in a non-leap year,
            // falls back to the last day of that month.
            var rangeEnd = new DateTime(endYear, holiday.EndMonth+1, Math.Min(holiday.EndDay, DateTime.DaysInMonth(endYear, holiday.EndMonth+1)), holiday.EndHour, holiday.EndMinute, holiday.EndSecond);

            //Current is between start and end of holiday
            if ((StartDateTime >= rangeStart && EndDateTime <= rangeEnd) ||
            //Current Start falls in the middle of a holiday
            (StartDateTime >= rangeStart && StartDateTime <= rangeEnd) ||
            //Current End falls in the middle of a holiday
            (EndDateTime >= rangeStart && EndDateTime <= rangeEnd) ||
            //Current span covers the whole holiday
            (StartDateTime <= rangeStart && EndDateTime >= rangeEnd))
            {
                HolidayName = holiday.Description;
                HolidayId = holiday.Id;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Calculates the start and end years for a holiday if the SchedHoliday table doesn't already have those
        /// calculated
        /// </summary>
        /// <param name="holiday"></param>
        /// <param name="startYear"></param>
        /// <param name="endYear"></param>
        private void CalculateStartAndEndYears(SchedHoliday holiday, ref int startYear, ref int endYear)
        {
            int currYear = _currentDate.Year;

            //Start Date is LT the end date, so the start and end are both the curr year
            if (!IsStartDateGTEndDate(holiday))
            {
                startYear = endYear = currYear;
                return;
            }

            if (
                //Current month is LT End month
                _currentDate.Month < (holiday.EndMonth + 1) || 
                //OR current month == end month and curr day is LT end day
                (_currentDate.Month == (holiday.EndMonth + 1) && _currentDate.Day < holiday.EndDay) ||
                //OR curr month == end month and curr day == end day and hour is LT end hour
                (_currentDate.Month == (holiday.EndMonth + 1) && _currentDate.Day == holiday.EndDay && _currentDate.Hour < holiday.EndHour) ||
                //OR curr month == end month and curr day == end day and curr hour == end hour and min is LT
                (_currentDate.Month == (holiday.EndMonth + 1) && _currentDate.Day == holiday.EndDay && _currentDate.Hour == holiday.EndHour && _currentDate.Minute < holiday.EndMinute) ||
                //OR curr month == end month and curr day == end day and curr hour == end hour and curr min == end min and seconds are LT
                (_currentDate.Month == (holiday.EndMonth + 1) && _currentDate.Day == holiday.EndDay && _currentDate.Hour == holiday.EndHour &&
                 _currentDate.Minute == holiday.EndMinute && _currentDate.Second < holiday.EndSecond)
            )
            {
                startYear = currYear - 1;
                endYear = currYear;
                return;    
            }

            //Else start and curr is in out of end date / time
            startYear = currYear;
            endYear = currYear + 1;
        }

        /// <summary>
        /// Returns true if the Start date and time GT the End date and time
        /// </summary>
        /// <param name="holiday"></param>
        /// <returns></returns>
        private static bool IsStartDateGTEndDate(SchedHoliday holiday)
        {
            // Only recurring holidays, with no stored years, are treated as wrapping. With stored
            // years this returns false.
            if (holiday.EndYear != 0 || holiday.StartYear != 0) return false;

            if (holiday.StartMonth > holiday.EndMonth)
            {
                return true;
            }
            if (holiday.StartDay > holiday.EndDay && holiday.StartMonth == holiday.EndMonth)
            {
                return true;
            }
            if (holiday.StartHour > holiday.EndHour && holiday.StartDay == holiday.EndDay && holiday.StartMonth ==
                holiday.EndMonth)
            {
                return true;
            }
            if (holiday.StartMinute > holiday.EndMinute && holiday.StartHour == holiday.EndHour &&
                holiday.StartDay == holiday.EndDay && holiday.StartMonth == holiday.EndMonth)
            {
                return true;
            }
            if (holiday.StartSecond > holiday.EndSecond && holiday.StartMinute == holiday.EndMinute &&
                holiday.StartHour == holiday.EndHour && holiday.StartDay == holiday.EndDay && holiday.StartMonth ==
                holiday.EndMonth)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Safe to call more than once, because the disposed flag stops a second dispose. The
        /// finalizer passes false, so from the finalizer it never touches the managed context.
        /// </summary>
        private void CleanUp(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (_ownDb && Db != null)
                    {
                        Db.Dispose();    
                    }
                }
            }
            _disposed = true;
        }

        ~Holiday()
        {
            CleanUp(false);
        }
    }
    #endregion
}
