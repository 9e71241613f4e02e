/*
 * Brings the SchedTimeZone table in line with the time zones the host system reports, all inside
 * one transaction. _BuildTimeZonesTableWrapper first flags every row inactive. It then inserts or
 * refreshes a row for each system zone, storing the base offset and, where a daylight rule covers
 * the current year, the daylight delta and transition dates. Rows whose zone is no longer reported
 * keep the inactive flag. BuildTimeZonesTable repeats the build while bRetry reports a database
 * failure, up to SchedulerConstants.retryCount attempts with a randomised pause, and returns the
 * last response as XML.
 */
using System;
using System.Linq;
using System.Transactions;
using Microsoft.EntityFrameworkCore;
using System.Data.Common;
using System.Threading;
using CV.WebServer.Services;
using CVWebLibStandard;
using TimeZoneConverter;
using System.Runtime.InteropServices;

namespace EvTaskMgrManaged
{
    public class TimeZoneWrapper : CV.WebServer.Handlers.CVWebHandlerBase
    {
        /// <summary>
        /// Shared between the two methods on one instance. BuildTimeZonesTable clears it before the
        /// first attempt and again after each retry decision.
        /// </summary>
        private bool bRetry = false;
        private static readonly EvDebugStandardWrapper debug = Singleton.Logger;

        /// <summary>
        /// bRetry is set only when the failure is a DbException, or a save failure wrapping one.
        /// BuildTimeZonesTable reads it to decide whether to try again.
        /// </summary>
        internal TMMsgMsg.GenericResp _BuildTimeZonesTableWrapper()
        {
            TMMsgMsg.GenericResp outputMsg = new TMMsgMsg.GenericResp();

            outputMsg.errorCode = 0;
            debug.LogFunction(1, "_BuildTimeZonesTableWrapper", 0,
                              "Processing started {0}", DateTime.Now);

            // The context is disposed when this block ends, and that includes the early return
            // from the catch.
            using (var db = GetService<CommServDBORMContext>())
            {
                //Create transaction
                using var transaction = new TransactionScope(TransactionScopeOption.Required,
                                    new TransactionOptions
                                    {
                                        IsolationLevel = IsolationLevel.ReadCommitted,
                                        Timeout = TimeSpan.FromSeconds(300)
                                    });

                // Bit 0 of Flags marks a row inactive. Every row gets the bit here, and only zones
                // found on this system clear it again below.
                try
                {
                    //Set inactive flag on all timezones
                    db.ExecuteCommand("UPDATE Schedtimezone SET Flags = Flags | 1");
                    db.SaveChanges();

                    var timeZoneId = db.SchedTimeZone.Select(x => x.TimeZoneId);

                    // New rows are numbered on from the largest existing id. For example, with a
                    // maximum of 40, two new zones get 41 and 42. An empty table starts at 1.
                    int currtimezoneid = 0;

                    if (timeZoneId != null && timeZoneId.Count() > 0)
                        currtimezoneid = timeZoneId.Max();

                    foreach (TimeZoneInfo timeZone in TimeZoneInfo.GetSystemTimeZones())
                    {
                        // Names are matched without regard to case.
                        var result = db.SchedTimeZone
                                        .Where(x => x.TimeZoneStdName.ToLower() == timeZone.Id.ToLower());
                        SchedTimeZone cur = null;

                        TimeZoneInfo.AdjustmentRule rule = null;

                        // A zone without daylight saving, or without adjustment rules, keeps rule
                        // null. That makes fUseDST false and stores zeros for every transition
                        // field.
                        if (timeZone.SupportsDaylightSavingTime && timeZone.GetAdjustmentRules().Length > 0)
                        {
                            // search for the current year
                            foreach (TimeZoneInfo.AdjustmentRule r in timeZone.GetAdjustmentRules())
                            {
                                // The first rule whose years take in the current year is used,
                                // whether it covers this year alone or several.
                                if (r.DateStart.Year <= DateTime.Now.Year &&
                                    r.DateEnd.Year >= DateTime.Now.Year)
                                {
                                    rule = r;
                                    break;
                                }
                            }
                        }

                        var windowsTimezoneId = "";
                        var nativeTimezoneName = timeZone.DisplayName;
                        // The delta is rounded before the positivity test. A delta of 0.6 seconds
                        // rounds to 1 and passes, but it truncates to 0 below and so is stored as
                        // 3600.
                        bool fUseDST = (rule != null && Math.Round(rule.DaylightDelta.TotalSeconds) > 0);

                        int dst_bias = 0;
                        if (fUseDST)
                        {
                            dst_bias = (int)rule.DaylightDelta.TotalSeconds;
                            if (dst_bias <= 0)
                            {
                                dst_bias = 3600;
                            }
                        }

                        // Off Windows, Id is an IANA name, so it also serves as the display name,
                        // and TimeZoneConverter supplies the Windows id. If the conversion fails,
                        // the Windows id stays empty and the zone is still stored.
                        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                            nativeTimezoneName = timeZone.Id;
                            try
                            {
                                windowsTimezoneId = TZConvert.IanaToWindows(timeZone.Id);
                            }
                            catch (Exception e)
                            {
                                string err = $"Not able to get windows timezone for Linux Timezone [{timeZone.Id}]. ";
                                debug.LogFunction(1, "_BuildTimeZonesTableWrapper", 0, err);
                                Util.LogException("_BuildTimeZonesTableWrapper", 0, err, e);
                            }
                        }
                        else
                        {
                            windowsTimezoneId = timeZone.Id;
                        }

                        // The placeholder transition is used only when fUseDST is false, and in
                        // that case the fields built from it are all replaced by 0.
                        TimeZoneInfo.TransitionTime default_tt = TimeZoneInfo.TransitionTime.CreateFixedDateRule(DateTime.MinValue, 1, 1);
                        TimeZoneInfo.TransitionTime st_tt = fUseDST ? rule.DaylightTransitionStart : default_tt;
                        TimeZoneInfo.TransitionTime end_tt = fUseDST ? rule.DaylightTransitionEnd : default_tt;

                        // No case-insensitive name match means a new row with the next free id and
                        // a cleared inactive bit.
                        if (result == null||result.Count() == 0)
                        {
                            cur = new SchedTimeZone
                            {
                                TimeZoneId = ++currtimezoneid,
                                TimeZoneName = nativeTimezoneName,
                                TimeZoneStdName = timeZone.Id,
                                WindowsTimeZoneStdName = windowsTimezoneId,
                                Bias = (int)timeZone.BaseUtcOffset.TotalSeconds,
                                Flags = 0x0,
                                Dstflag = fUseDST ? 1 : 0,
                                Stdbias = 0,
                                Stdmonth = fUseDST ? end_tt.Month : 0,
                                StddayOfWeek = fUseDST ? (int)end_tt.DayOfWeek : 0,
                                Stdday = fUseDST ? end_tt.Week : 0,
                                Stdseconds = fUseDST ? (int)Math.Round(end_tt.TimeOfDay.TimeOfDay.TotalSeconds) : 0,
                                Dstbias = dst_bias,
                                Dstmonth = fUseDST ? st_tt.Month : 0,
                                DstdayOfWeek = fUseDST ? (int)st_tt.DayOfWeek : 0,
                                Dstday = fUseDST ? st_tt.Week : 0,
                                Dstseconds = fUseDST ? (int)Math.Round(st_tt.TimeOfDay.TimeOfDay.TotalSeconds) : 0
                            };
                            db.SchedTimeZone.Add(cur);
                            db.SaveChanges();
                        }
                        else
                        {
                            // Updates the first matching row. This clears its inactive bit and
                            // rewrites its offsets and transitions from the current rule.
                            var tz = result.FirstOrDefault();
                            if (tz == null)
                            {
                                debug.LogFunction(1, "_BuildTimeZonesTableWrapper", 0,
                                                  "Timezone [{0}] not found in SchedTimezone. Processing error.",
                                                  timeZone.Id);
                            }
                            else
                            {
                                // Clearing bit 0 marks this zone active again.
                                tz.Flags &= ~1;
                                tz.TimeZoneName = nativeTimezoneName;
                                tz.WindowsTimeZoneStdName = windowsTimezoneId;
                                tz.Dstflag = fUseDST ? 1 : 0;
                                tz.Bias = (int)timeZone.BaseUtcOffset.TotalSeconds;
                                tz.Stdmonth = fUseDST ? end_tt.Month : 0;
                                tz.StddayOfWeek = fUseDST ? (int)end_tt.DayOfWeek : 0;
                                tz.Stdday = fUseDST ? end_tt.Week : 0;
                                tz.Stdseconds = fUseDST ? (int)Math.Round(end_tt.TimeOfDay.TimeOfDay.TotalSeconds) : 0;
                                tz.Dstbias = dst_bias;
                                tz.Dstmonth = fUseDST ? st_tt.Month : 0;
                                tz.DstdayOfWeek = fUseDST ? (int)st_tt.DayOfWeek : 0;
                                tz.Dstday = fUseDST ? st_tt.Week : 0;
                                tz.Dstseconds = fUseDST ? (int)Math.Round(st_tt.TimeOfDay.TimeOfDay.TotalSeconds) : 0;

                                db.SaveChanges();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure ends the attempt. Transient database errors set bRetry so the
                    // caller can try again.
                    outputMsg.errorCode = 587207256;
                    outputMsg.errorMessage = String.Format("Failed to update timezone information.");
                    // log to the event viewer
                    Util.LogException("_BuildTimeZonesTableWrapper", 0, outputMsg.errorMessage, e);
                    // check if this is a transient error by type, raw or wrapped by a save
                    if (e is DbException || e.InnerException is DbException)
                    {
                        bRetry = true;
                    }
                    // transaction.Complete is reached only after every zone has been handled, so
                    // an early return here disposes the scope uncommitted.
                    return outputMsg; // we wan't it to rollback
                }

                //Commit transaction
                transaction.Complete();
            }

            debug.LogFunction(1, "_BuildTimeZonesTableWrapper", 0,
                              "Processing completed {0}", DateTime.Now);

            return outputMsg;
        }

        /// <summary>
        /// Each attempt runs a fresh transaction, so a retry starts over from the inactive-flag
        /// update.
        /// </summary>
        public string BuildTimeZonesTable()
        {
            int nCurAttempt = 0;
            bRetry = false;
            TMMsgMsg.GenericResp outputMsg = new TMMsgMsg.GenericResp();

            while (true)
            {
                outputMsg.errorCode = 0;
                outputMsg.errorMessage = "";
                outputMsg = _BuildTimeZonesTableWrapper();

                //Increment retry count
                nCurAttempt++;

                // The loop stops on success, on a failure that is not a database error, or once
                // the attempt count reaches retryCount. For example, with a count of 3, at most
                // three builds run.
                if (!bRetry || nCurAttempt >= SchedulerConstants.retryCount)
                {
                    break;
                }

                bRetry = false;

                // jitter the wait
                Random random = new Random();
                // Waits between 5 and 9 whole seconds, because Next's upper bound is exclusive.
                int retryDelay = 5 + random.Next(0, 5);

                debug.LogFunction(1, "BuildTimeZonesTable", 0,
                    "Exception Occurred in attempt [{0}]. Will retry for [{1}] more attempts. Next attempt in [{2}] secs.",
                    nCurAttempt, (SchedulerConstants.retryCount - nCurAttempt), retryDelay);

                Thread.Sleep(retryDelay * 1000);
            }

            // The response from the final attempt is returned, whether that attempt succeeded or
            // failed.
            return (XmlManagedMsg.XMLEncoder.encode(outputMsg));
        }
    }
}
