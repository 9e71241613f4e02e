/*
 * Checks that Holiday.CheckForHoliday matches a client's stored holidays against a request's times
 * and, on a match, fills HolidayName and HolidayId. Each test stores holidays for client 2, then
 * builds Holiday objects and calls the check.
 */
using System;
using CV.WebServer.Services;
using Xunit;

namespace EvTaskMgrManaged.Tests
{
    public class HolidayTests : TestHost
    {
        [Fact]
        public void CheckForHoliday_FindsTheClientsHolidayOnlyInsideItsSpan()
        {
            // Months are stored zero based: 4 is May.
            AddClientHoliday(new SchedHoliday { Id = 7, Description = "Founders day", StartYear = 2030, StartMonth = 4, StartDay = 1, EndYear = 2030, EndMonth = 4, EndDay = 3, EndHour = 23, EndMinute = 59 }, 2);

            // 2 May 10:00 to 11:00 lies inside 1 to 3 May, so the check succeeds and copies the
            // holiday's description and id onto the object.
            var covered = new Holiday(null) { ClientId = 2, StartDateTime = new DateTime(2030, 5, 2, 10, 0, 0), EndDateTime = new DateTime(2030, 5, 2, 11, 0, 0) };
            Assert.True(covered.CheckForHoliday());
            Assert.Equal("Founders day", covered.HolidayName);
            Assert.Equal(7, covered.HolidayId);
            // A request from 30 April to 4 May surrounds the holiday rather than starting inside
            // it, and it also counts.
            Assert.True(new Holiday(null) { ClientId = 2, StartDateTime = new DateTime(2030, 4, 30, 10, 0, 0), EndDateTime = new DateTime(2030, 5, 4, 10, 0, 0) }.CheckForHoliday());

            // 4 May starts after the span ends on 3 May at 23:59, and client 3 has no holidays, so
            // both checks fail.
            Assert.False(new Holiday(null) { ClientId = 2, StartDateTime = new DateTime(2030, 5, 4, 10, 0, 0) }.CheckForHoliday());
            Assert.False(new Holiday(null) { ClientId = 3, StartDateTime = new DateTime(2030, 5, 2, 10, 0, 0) }.CheckForHoliday());
        }

        [Fact]
        public void CheckForHoliday_FindsAYearlyHolidayThatRunsAcrossTheYearEnd()
        {
            // No years: a yearly holiday from five days after today round to two days after today,
            // so it covers now.
            DateTime start = DateTime.Today.AddDays(5), end = DateTime.Today.AddDays(2);
            // Month - 1 gives the zero based month. The start lies after the end, so the yearly
            // span wraps past 31 December and back, covering today.
            AddClientHoliday(new SchedHoliday { Id = 8, Description = "Year round", StartMonth = start.Month - 1, StartDay = start.Day, EndMonth = end.Month - 1, EndDay = end.Day, EndHour = 23, EndMinute = 59 }, 2);

            Assert.True(new Holiday(null) { ClientId = 2, StartDateTime = DateTime.Now }.CheckForHoliday());
        }

        [Fact]
        public void CheckForHoliday_ChecksTheNextHolidayAfterAYearlyLeapDay()
        {
            // A yearly 28th to 29th of February; in a year with no 29th it ends on the 28th.
            AddClientHoliday(new SchedHoliday { Id = 9, Description = "Leap day", StartMonth = 1, StartDay = 28, EndMonth = 1, EndDay = 29, EndHour = 23, EndMinute = 59 }, 2);
            AddClientHoliday(new SchedHoliday { Id = 10, Description = "Founders day", StartYear = 2030, StartMonth = 4, StartDay = 1, EndYear = 2030, EndMonth = 4, EndDay = 3, EndHour = 23, EndMinute = 59 }, 2);

            // The February entry does not cover 2 May, so the check has to go past it and report
            // holiday 10.
            var covered = new Holiday(null) { ClientId = 2, StartDateTime = new DateTime(2030, 5, 2, 10, 0, 0) };
            Assert.True(covered.CheckForHoliday());
            Assert.Equal(10, covered.HolidayId);
        }
    }
}
