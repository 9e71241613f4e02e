/*
 * Runs task manager maintenance on a fixed cycle that never ends. After a 15-minute start delay it
 * calls Util.TM_maintenance, logs any returned XML, and then waits 190 minutes (11,400,000 ms)
 * before the next run. While a sleep-marker file exists on the C: drive, the cycle pauses and
 * rechecks the file every 5 minutes.
 */
using CVWebLibStandard;
using System;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using EvTaskMgrManaged;

namespace EvTaskMgrManaged
{
    class TaskMaintenanceAgent
    {
        /// <summary>
        /// Never returns, so callers must run it on its own thread. Exceptions from a run are
        /// logged and the loop carries on.
        /// </summary>
        public static void DoMaintenance()
        {
            var logger = Singleton.Logger;
            //wait 15 minutes
            Thread.Sleep(900000);
            while(true)
            {
                if (File.Exists(@"C:\TMMaintenanceAgent.sleep"))
                {
                    // 300000 ms is 5 minutes; no maintenance runs while the file exists.
                    Thread.Sleep(300000);
                }
                else
                {
                    try
                    {
                        //perform task manager maintenance
                        try
                        {
                            XElement result = null;
                            var util = new Util();
                            util.TM_maintenance(ref result);
                            // Only a non-null, non-empty result is written, at debug level.
                            if (result != null && !string.IsNullOrEmpty(result.ToString()))
                            {
                                logger.LogFunction(LogLevel.CV_DEBUG, "TaskMaintenanceAgent.DoMaintenance", 0,
                                    "Ouput from maintenance procedure [{0}]", result.ToString());
                            }

                        }
                        catch (Exception ex)
                        {
                            string errorString = string.Format("Exception in main reschedule thread");
                            Util.LogException("StartMaintenanceThread", 0, errorString, ex);
                        }
                    }
                    catch (Exception ex)
                    {
                        string errorString = string.Format("Error executing task manager maintenance.");
                        Util.LogException("StartMaintenanceThread", 0, errorString, ex);
                    }

                    logger.LogFunction(LogLevel.CV_DEBUG_INTENSE, "TaskMaintenanceAgent.DoMaintenance", 0, "Maintenance thread run on the task manager");
                    //wait 3 hours 10 minutes
                    Thread.Sleep(11400000);
                }
            }
        }
    }
}
