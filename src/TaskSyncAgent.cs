/*
 * Drives sync jobs in a loop on its own thread. Each pass runs sync maintenance, checks the status
 * of restore sync jobs, and stops early when too many sync restore jobs are waiting. Otherwise it
 * takes the sync list from the database, drops the entries still running from earlier passes, and
 * marks each new entry as firing. It then queues ProcessSync on the thread pool for each one. The
 * static firing list, guarded by syncStatsLock, is the state shared between the loop and the pool
 * callbacks. ProcessSync removes its entry when startSyncJob returns.
 */
using System;
using CV.WebServer.Services;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using CVWebLibStandard;

namespace EvTaskMgrManaged
{
    class TaskSyncAgent : CV.WebServer.Handlers.CVWebHandlerBase
        {
        #region syncImplementation

        /*collection to store sync jobs currently running. this is to avoid restarting of previous failed syncs which will have entries in sync job table*/
        private static readonly object syncStatsLock = new object();
        /// <summary>
        /// Holds the sync entries that have been queued and have not finished. Both the loop and
        /// every ProcessSync callback touch it, so each access takes syncStatsLock.
        /// </summary>
        public static List<SyncInfo> _firingSyncStatsList = new List<SyncInfo>();

        /// <summary>
        /// Set from the SyncJobThreshold global parameter on every check; being static, it lets the
        /// loop's log line report the last value read.
        /// </summary>
        static int syncJobThreshold = 100;
        static int currentSyncJobCount = 0;

        /// <summary>
        /// Runs until the thread ends. A pass that throws is logged and followed by an extra
        /// 30-second wait before the usual 10 seconds.
        /// </summary>
        public void TaskSyncAgentWork()
        {
            bool _Abort = false;
            string retMsg = "";
            EvDebugStandardWrapper _logger = Singleton.Logger;
            bool isStatsComputed = false;
            string smtp_server = string.Empty;
            string smtp_port = string.Empty;
            string smtp_user_name = string.Empty;
            string smtp_password = string.Empty;
            string smtp_email_address = string.Empty;
            int smtp_ssl_required = 0;
            string smtp_password_decrypted = string.Empty;

            while (!_Abort)
            {
                try
                {
                    // While this file exists, each pass only waits 30 seconds, so submission can
                    // be paused without stopping the thread.
                    if(System.IO.File.Exists(@"C:\TaskSyncAgent.sleep"))
                    {
                        System.Threading.Thread.Sleep(30000);
                        continue;
                    }
                    var db = GetService<ICVTaskMgrUtilDBContext>();
                   
                    // The mail settings are read once, on the first pass that gets here. A failure
                    // while reading them is only logged and is not retried, because the flag is
                    // already set.
                    if (isStatsComputed == false)
                    {
                        String queryString = @"SELECT smtpServer AS smtpServer
                                    FROM    [dbo].[APP_CommCell] (NOLOCK)
                                    WHERE   id = 2";
                        isStatsComputed = true;
                        _logger.LogFunction("TaskScheduleAgent.TaskSyncAgentWork", 0, "Sync job submission thread started");
                        try
                        {
                            Util util = new Util();

                            Object gblValue = db.executeScalarWrapper(queryString);
                            if (gblValue != null)
                            {
                                smtp_server = gblValue.ToString();
                            }

                            smtp_port = Util.getGlobalParamValueInt("EVSMTPport").ToString();
                            smtp_email_address = util.getGlobalParamValueString("EVSMTPSender");
                            smtp_ssl_required = Util.getGlobalParamValueInt("EVSMTPIsCredentialRequired");
                            smtp_password = util.getGlobalParamValueString("EVSMTPPassword");
                            smtp_user_name = util.getGlobalParamValueString("EVSMTPUsername");
                            string smtp_display_name = util.getGlobalParamValueString("EVSMTPDisplayName");
                            smtp_ssl_required = Util.getGlobalParamValueInt("EVSMTPSSL");

                            // The stored password is decrypted only when one is set; otherwise the
                            // decrypted value stays empty.
                            if (!string.IsNullOrEmpty(smtp_password))
                            {
                                AppMgrCppSharp.CVPasswordCppSharp cvPwdMgtCppSharp = new AppMgrCppSharp.CVPasswordCppSharp();
                                cvPwdMgtCppSharp.decrypt(smtp_password, ref smtp_password_decrypted);
                            }

                            _logger.LogFunction("TaskScheduleAgent.TaskSyncAgentWork", 0, "Using smtpServer [{0}] smtpPort [{1}]", smtp_server, smtp_port);
                        }
                        catch (Exception exc)
                        {
                            string message = string.Format("Failed to get information to send email alerts");
                            Util.LogException("TaskScheduleAgent.TaskSyncAgentWork", 0, message, exc);

                        }
                    }

                    try
                    {
                        int _retVal = 0;
                        AppMsg.ShareFolderEmailResp shareFolderEmails = new AppMsg.ShareFolderEmailResp();
                        System.Xml.Linq.XElement tbResultXml = null;
                        // Sync maintenance runs on every pass. Its result XML, when there is one,
                        // is read as a list of share folder email entries.
                        GetService<ICVTMDataContext>().AppSyncMaintenance(ref _retVal, ref retMsg, ref tbResultXml);
                        if (tbResultXml != null)
                        {
                            XmlManagedMsg.XMLDecoder.ReadXml(tbResultXml.ToString(), shareFolderEmails);

                            if ((shareFolderEmails != null) && (shareFolderEmails.shareUsers != null) && (shareFolderEmails.shareUsers.Count > 0))
                            {

                                foreach (AppMsg.ShareFolderEmailInfo shareEmail in shareFolderEmails.shareUsers)
                                {
                                    var emailSubject = shareEmail.mailSubject;
                                    var emailBody = shareEmail.mailBody;
                                    var emailId = shareEmail.email;
                                }
                            }
                        }


                    }
                    catch (Exception exc)
                    {

                        retMsg = string.Format("Exception in sync maintenance thread");
                        Util.LogException("TaskScheduleAgent.TaskSyncAgentWork", 0, retMsg, exc);
                    }

                    // The zero ids and the final -1 make this a status check of the restore sync
                    // jobs. A status above 0 is only logged, and the pass goes on.
                    var syncJobStatusCall = GetService<ICVTMDataContext>().AppSyncProcessSyncJob(0, 0, "", 0, 0, -1);
                    if (syncJobStatusCall.o_syncStatus > 0)
                        _logger.LogFunction("TaskScheduleAgent.TaskSyncAgentWork", 0, "Error in checking status for restore sync jobs");
                    /*do not process restore jobs if sync job threshold is reached*/
                    if (isSyncThresholdReached(db))
                    {
                        // With a threshold of 100 and 100 waiting sync restores, for example, the
                        // loop sleeps 30 seconds and starts a new pass without queuing anything.
                        _logger.LogFunction(2, "TaskScheduleAgent.TaskSyncAgentWork", 0, "Sync job submission thread will now sleep as the sync job threshold [{0}] is reached. Current Sync Job Count : [{1}]", syncJobThreshold,currentSyncJobCount);
                        System.Threading.Thread.Sleep(30000);
                        continue;
                    }
                    List<SyncInfo> syncStatsList = GetService<ICVTMDataContext>().AppSyncGetSyncList();
                    {
                        // Entries still firing from earlier passes are taken out of the fresh list
                        // first, so a sync that is already running is not queued twice.
                        lock (syncStatsLock)
                        {
                            foreach (SyncInfo sInfo in _firingSyncStatsList)
                            {
                                syncStatsList.Remove(sInfo);
                            }
                        }
                        foreach (SyncInfo syncStats in syncStatsList)
                        {
                            // The entry is marked as firing before its job is queued, so a pass
                            // that starts before the worker finishes will skip it.
                            lock (syncStatsLock)
                            {
                                _firingSyncStatsList.Add(syncStats);
                            }
                            // Records the sync with the entry's source subclient, destination
                            // client and folders and a final 1, before its work item is queued.
                            GetService<ICVTMDataContext>().AppSyncProcessSyncJob(syncStats.sourceSubclientId, syncStats.destClientId, syncStats.syncWebfolders, 0, 0, 1);
                            System.Threading.WaitCallback waitCallback = new System.Threading.WaitCallback(ProcessSync);

                            SyncAgentData syncAgentData = new SyncAgentData();
                            syncAgentData.syncInfo = syncStats;
                            _logger.LogFunction(5, "TaskScheduleAgent.TaskSyncAgentWork", 0, "Starting Sync source sub client [{0}] and dest client [{1}] and syncFolders [{2}].", syncStats.sourceSubclientId, syncStats.destClientId, syncStats.syncWebfolders);
                            // ProcessSync runs on a pool thread and the loop does not wait for it;
                            // the firing list is what stops the same entry from being started
                            // again.
                            System.Threading.ThreadPool.QueueUserWorkItem(waitCallback, syncAgentData);
                        }
                        _logger.ResetLogParameters();
                    }
                }
                catch (Exception exc)
                {
                    retMsg = string.Format("Failed to sync up job");
                    Util.LogException("TaskScheduleAgent.TaskSyncAgentWork", 0, retMsg, exc);
                    System.Threading.Thread.Sleep(30000);
                }
                System.Threading.Thread.Sleep(10000);
            }
        }

        /// <summary>
        /// The threshold is read on every call, and 0 (unset or not a number) falls back to 100.
        /// The result is true when the not-started sync restore jobs number at least the threshold:
        /// with the parameter unset and 100 jobs waiting, it is true.
        /// </summary>
        static bool isSyncThresholdReached(ICVTaskMgrUtilDBContext inDb)
        {
            syncJobThreshold = new Util().getSyncThreshold();

            if (syncJobThreshold == 0)
            {
                syncJobThreshold = 100;
            }

            if(new Util().GetSyncJobCount() >= syncJobThreshold)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Work item for the thread pool: it runs the entry's sync job and then takes the entry off
        /// the firing list. After that, a later pass can queue the entry again.
        /// </summary>
        static void ProcessSync(object state)
        {
            SyncSubmitter syncAgent = new SyncSubmitter();
            SyncAgentData sAgentData = (SyncAgentData)state;
            syncAgent.syncInfo = sAgentData.syncInfo;
            syncAgent.startSyncJob();
            lock (syncStatsLock)
            {
                _firingSyncStatsList.Remove(sAgentData.syncInfo);
            }
        }

        #endregion syncImplementation
    }
}
