/*
 * Checks that building the time zone table stores one row per system time zone on its first run,
 * and that a second run keeps the row count and an edited value.
 */
using System;
using System.Linq;
using Xunit;

namespace EvTaskMgrManaged.Tests
{
    public class TimeZoneTests : TestHost
    {
        [Fact]
        public void BuildTimeZonesTable_FillsTheTableOnceAndUpdatesItAfterwards()
        {
            string first = new TimeZoneWrapper().BuildTimeZonesTable();
            Assert.Equal("<GenericResp errorCode=\"0\" />", first);
            // The expected count comes from the machine's own time zones.
            int zones = TimeZoneInfo.GetSystemTimeZones().Count;
            using (var db = NewDb())
            {
                Assert.Equal(zones, db.SchedTimeZone.Count());
                var utc = db.SchedTimeZone.Single(z => z.TimeZoneStdName == "UTC");
                Assert.Equal(0, utc.Bias);
                Assert.Equal(0, utc.Flags);
                // Flags is changed to 4 here so the second build shows it updates rows without
                // resetting this value.
                utc.Flags = 4;
                db.SaveChanges();
            }

            new TimeZoneWrapper().BuildTimeZonesTable();
            using (var db = NewDb())
            {
                Assert.Equal(zones, db.SchedTimeZone.Count());
                Assert.Equal(4, db.SchedTimeZone.Single(z => z.TimeZoneStdName == "UTC").Flags);
            }
        }
    }
}
