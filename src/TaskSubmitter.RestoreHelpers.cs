/*
 * Splits the virtual machines of a replication request across a bounded number of jobs, groups
 * live-sync entries by two consistency flags, passes database restore options to the native
 * Oracle/DB2 API, and raises alerts when a job is skipped for a holiday. getVMsForReplication
 * sizes the job array. For replication responses it sorts the entries when needed and hands them
 * to BuildVMListPerBucket or BuildVMListPerSubclient, which fill the pre-created job slots in
 * place. Several methods share the instance fields runTimeAssocId, errorString, errorCode and
 * bException. These fields carry log context and the last failure text back to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CV.WebServer.Handlers;
using CV.WebServer.Services;
using TMMsg = TMMsgMsg;
using XmlManagedMsg;
using CvEntitiesMsg;
using EvExternalCppSharp;
using AppMgrCppSharp;

namespace EvTaskMgrManaged
{
    partial class TaskSubmitter : CVWebHandlerBase, IDisposable
    {
        /// <summary>
        /// Deals the entities of vmForReplication across at most maxJobsPerSyncSchedule jobs, one
        /// at a time in turn, and returns one EntityListResp per job in job order. A job slot that
        /// never receives an entity keeps a null entities list.
        /// </summary>
        private List<TMMsg.EntityListResp> getVMsForReplication(Int32 subTaskId, TMMsg.EntityListResp vmForReplication, Int32 maxJobsPerSyncSchedule)
        {
            string function = "TaskSubmitter.getVMsForReplication";
            Int32 totalVMs = vmForReplication.entities.Count;
            List<TMMsg.EntityListResp> response = new List<TMMsg.EntityListResp>();
            // The job count is the smaller of the VM count and the cap. With 5 VMs and a cap of 2,
            // totalJobs is 2; with 3 VMs and a cap of 8, it is 3. With no VMs it is 0, and an
            // empty list is returned.
            Int32 totalJobs = (totalVMs > maxJobsPerSyncSchedule) ? maxJobsPerSyncSchedule : totalVMs;
            TMMsg.EntityListResp[] jobOption = new TMMsg.EntityListResp[totalJobs];

            debug.LogFunction(function, (ulong)this.runTimeAssocId, "Found [{0}] VMs for subTaskId [{1}].  We will start {2} Jobs.",
                             totalVMs, subTaskId, totalJobs);

            for (int i = 0; i < totalJobs; i++)
            {
                jobOption[i] = new TMMsg.EntityListResp();
            }

            // k is the job slot that gets the next VM and wraps to 0 after the last slot. With 5
            // VMs and 2 jobs, job 0 gets VMs 0, 2 and 4, and job 1 gets VMs 1 and 3.
            Int32 k = 0;
            for (Int32 j = 0; j < totalVMs;)
            {
                if (jobOption[k].entities == null)
                {
                    jobOption[k].entities = new List<TMMsg.IdIdName>();
                }

                jobOption[k].entities.Add(vmForReplication.entities[j++]);
                if ((++k) >= totalJobs)
                {
                    k = 0;
                }
            }

            for (Int32 i = 0; i < totalJobs; i++)
                response.Add(jobOption[i]);

            return response;
        }
        /// <summary>
        /// Builds the job lists for a replication response. It derives the job count from the VM
        /// count, the cap, entries whose flags equal 8, the subclient count and the failback case.
        /// Then it lets BuildVMListPerSubclient or BuildVMListPerBucket fill the job slots. The
        /// returned list holds one EntityListResp per job.
        /// </summary>
        private List<TMMsg.EntityListResp> getVMsForReplication(Int32 subTaskId, AppMsg.GetVSAReplicationResp vsaResp,
            bool hasReverseVMs, Int32 maxJobsPerSyncSchedule, Int32 totalSubclients, Int32 maxNumOfVMPerJob, bool isFailBack)
        {
            string function = "TaskSubmitter.getVMsForReplication";
            Int32 totalReverseReplicatedVM = 0;

            if (hasReverseVMs)
            {
                // Entries with flags equal to 8 are counted only when the caller sets
                // hasReverseVMs; otherwise the count stays 0 and has no effect on any of the
                // checks below.
                totalReverseReplicatedVM = vsaResp.siteInfo.Where(o => o.flags == 8).Count();
            }

            Int32 totalVMs = vsaResp.siteInfo.Count;
            List<TMMsg.EntityListResp> response = new List<TMMsg.EntityListResp>();
            // When the VMs fit under the cap, there is one job per VM. Otherwise the job count is
            // the flags-8 count if that is positive, else the cap. Example: 10 VMs, cap 4, three
            // entries with flags 8 gives 3 jobs; with none flagged it gives 4.
            Int32 totalJobs = (totalVMs > maxJobsPerSyncSchedule) ? ((totalReverseReplicatedVM > 0) ? (totalReverseReplicatedVM) :
                maxJobsPerSyncSchedule) : totalVMs;
            List<AppMsg.VSAReplicationInfo> siteInfo = null;

            // A failback request with a cap of 0 would otherwise reach 0 jobs whenever there are
            // VMs, so it is forced to a single job.
            if (isFailBack && maxJobsPerSyncSchedule == 0)
            {
                debug.LogFunction(function, (ulong)this.runTimeAssocId, "Request is for failback without bucket");
                totalJobs = 1;
            }

            // A lone subclient that computed 0 jobs, because there are no VMs or the cap is 0,
            // still gets one job.
            if (1 == totalSubclients && totalJobs == 0)
            {
                debug.LogFunction(function, (ulong)this.runTimeAssocId, "Starting job for one subclient.");
                totalJobs = 1;
            }

            // Sorting is needed only when some but not all entries have flags 8, or when there are
            // several subclients. Otherwise the response list is used as it is, without copying.
            if ((totalReverseReplicatedVM > 0 && totalReverseReplicatedVM != totalVMs) || totalSubclients > 1)
            {
                debug.LogFunction(function, (ulong)this.runTimeAssocId, "Found [{0}] VM(s) to revert in subTaskId [{1}] having a total of [{2}] subclient(s).",
                    totalReverseReplicatedVM, subTaskId, totalSubclients);
                // OrderByDescending is a stable sort, so entries keep their original order within
                // equal flags. Higher flag values come first, so any flags-8 entries come before
                // entries with lower flags.
                siteInfo = vsaResp.siteInfo.OrderByDescending(x => x.flags).ToList();

                // Because && binds tighter than ||, this reads as A || (B && C) || D. More than
                // one subclient alone is enough to set the job count to the flags-8 count plus the
                // subclient count. Example: 2 flagged entries and 3 subclients give 5 jobs.
                if (totalReverseReplicatedVM > maxJobsPerSyncSchedule || (totalReverseReplicatedVM == maxJobsPerSyncSchedule &&
                    totalReverseReplicatedVM > totalVMs
                    || totalSubclients > 1))
                {
                    totalJobs = totalReverseReplicatedVM + totalSubclients;
                }
            }
            else
            {
                siteInfo = vsaResp.siteInfo;
            }



            TMMsg.EntityListResp[] jobOption = new TMMsg.EntityListResp[totalJobs];

            if (siteInfo != null)
            {
                debug.LogFunction(function, (ulong)this.runTimeAssocId, "Found [{0}] VM(s) with [{1}] subclient for subTaskId [{2}].  We will start {3} Jobs.",
                              totalVMs, totalSubclients, subTaskId, totalJobs);

                for (int i = 0; i < totalJobs; i++)
                {
                    jobOption[i] = new TMMsg.EntityListResp();
                }

                // Several subclients go through the grouping builder; otherwise VMs are dealt
                // round-robin without regard to subclient.
                if (totalSubclients > 1)
                {
                    this.BuildVMListPerSubclient(totalVMs, totalJobs, siteInfo, jobOption);
                }
                else
                {
                    this.BuildVMListPerBucket(totalVMs, totalJobs, siteInfo, jobOption);
                }

                for (Int32 i = 0; i < totalJobs; i++)
                    response.Add(jobOption[i]);

            }

            return response;
        }

        /// <summary>
        /// Fills the pre-created jobOption slots round-robin from siteInfo. Each entry becomes an
        /// IdIdName whose id1 is the replication id and id2 the flags. The optional rollback time
        /// is carried in name. jobOption must hold totalJobs non-null elements.
        /// </summary>
        private void BuildVMListPerBucket(Int32 totalVMs, Int32 totalJobs, List<AppMsg.VSAReplicationInfo> siteInfo, TMMsg.EntityListResp[] jobOption)
        {
            Int32 k = 0;
            for (Int32 j = 0; j < totalVMs;)
            {
                var vmwareIdNamePair = new TMMsg.IdIdName();
                // spare3 is read before j advances on the id2 line, so the rollback time belongs
                // to the same entry as id1 and id2.
                string rollBackTime = siteInfo[j].spare3;

                if (jobOption[k].entities == null)
                {
                    jobOption[k].entities = new List<TMMsg.IdIdName>();
                }

                vmwareIdNamePair.id1 = (System.UInt32)siteInfo[j].replicationId;
                vmwareIdNamePair.id2 = (System.UInt32)siteInfo[j++].flags;
                if (!String.IsNullOrEmpty(rollBackTime))
                {
                    TMMsg.BrowseOption browseOption = new TMMsg.BrowseOption();
                    browseOption.timeRange = new CVTimeRange();
                    // The rollback time must be an integer string: Convert.ToInt32 throws
                    // FormatException on other text, and no handler in this method catches it. The
                    // value becomes the upper bound of a browse time range, and the range is
                    // XML-encoded into name.
                    browseOption.timeRange.toTime = Convert.ToInt32(rollBackTime);
                    vmwareIdNamePair.name = XMLEncoder.encode(browseOption);
                }

                jobOption[k].entities.Add(vmwareIdNamePair);
                if ((++k) >= totalJobs)
                {
                    k = 0;
                }
            }
        }

        /// <summary>
        /// Like BuildVMListPerBucket, but keeps every VM of a subclient in the same job. The first
        /// entry of each subclient takes the current slot, and later entries of that subclient join
        /// that slot. Entries with flags 8 always take the current slot. Any exception is caught
        /// here. The caller then still returns the job lists filled so far.
        /// </summary>
        private void BuildVMListPerSubclient(Int32 totalVMs, Int32 totalJobs, List<AppMsg.VSAReplicationInfo> siteInfo, TMMsg.EntityListResp[] jobOption)
        {
            string function = "TaskSubmitter.BuildVMListPerSubclient";

            try

            {
                var map = new Dictionary<Int32, AppMsg.VSAReplicationInfo>();

                Int32 k = 0;
                for (Int32 j = 0; j < totalVMs; j++)
                {
                    var subclientId = siteInfo[j].entity.subclientId;
                    var vmIdNamePair = new TMMsg.IdIdName();

                    // A positive parent subclient id replaces the entry's own subclient id as the
                    // grouping key, so child entries group under their parent.
                    if (siteInfo[j].parentSubclient != null && siteInfo[j].parentSubclient.subclientId > 0)
                    {
                        subclientId = siteInfo[j].parentSubclient.subclientId;
                    }

                    var newItem = new AppMsg.VSAReplicationInfo();
                    var rollBackTime = siteInfo[j].spare3;
                    vmIdNamePair.id1 = (System.UInt32)siteInfo[j].replicationId;

                    vmIdNamePair.id2 = (System.UInt32)siteInfo[j].flags;
                    if (!String.IsNullOrEmpty(rollBackTime))
                    {
                        TMMsg.BrowseOption browseOption = new TMMsg.BrowseOption();
                        browseOption.timeRange = new CVTimeRange();
                        browseOption.timeRange.toTime = Convert.ToInt32(rollBackTime);
                        vmIdNamePair.name = XMLEncoder.encode(browseOption);
                    }

                    if (jobOption[k].entities == null)
                    {
                        jobOption[k].entities = new List<TMMsg.IdIdName>();
                    }

                    // This is the first entry seen for this subclient, and its flags are not 8. It
                    // claims slot k, and the key is registered so that later entries of the
                    // subclient can find this slot.
                    if (!map.ContainsKey(subclientId) && siteInfo[j].flags != 8)
                    {

                        newItem = siteInfo[j];
                        // The slot index is stored in lastSyncedBkpJob on the entry kept in the
                        // map, and the next branch reads it back from there.
                        newItem.lastSyncedBkpJob = (UInt64)k;
                        map.Add(subclientId, siteInfo[j]);
                        jobOption[k].entities.Add(vmIdNamePair);
                    }
                    else if (siteInfo[j].flags != 8)
                    {
                        map.TryGetValue(subclientId, out newItem);

                        if (newItem != null && newItem.flags != 8)
                        {
                            jobOption[newItem.lastSyncedBkpJob].entities.Add(vmIdNamePair);
                            // The entry joined an earlier job, so k is stepped back to undo the
                            // ++k below and keep the current slot free. Trace with 3 jobs and
                            // entries A and B of subclient 1 and then C of subclient 2: A goes to
                            // job 0, B joins job 0, and C goes to job 1.
                            k--;

                        }
                        else
                        {
                            jobOption[k].entities.Add(vmIdNamePair);
                        }
                    }
                    else
                    {
                        // Entries with flags 8 are never registered in the map, so each one simply
                        // takes the next slot in turn.
                        jobOption[k].entities.Add(vmIdNamePair);
                    }

                    if ((++k) >= totalJobs)
                    {
                        k = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                // The error code and the wrapped errorString are left on the instance for the
                // caller to report. Processing does not stop here: the caller goes on to return
                // the partly filled job lists.
                this.bException = true;
                this.errorCode = 587203993;
                // The text accumulated in SQlwriter is logged at level 5 as context for the
                // failure.
                debug.LogFunction(5, function, 0, SQlwriter.GetStringBuilder().ToString());
                this.errorString = string.Format("Failed to submit job for run time assoc id= {0} [{1}]",
                             this.runTimeAssocId,
                             this.errorString);

                Util.LogException("SubmitRestoreJob", this.runTimeAssocId, this.errorString, ex);
            }
        }

        /// <summary>
        /// Splits the entries into at most two responses. First come entries with both
        /// isisDumpEnabledScSet and isDumpEnabledSc true, then all the others. A group with no
        /// entries is left out, so the result holds 0, 1 or 2 responses.
        /// </summary>
        private List<AppMsg.LiveSyncReplicationResp> getJobsForReplication(AppMsg.LiveSyncReplicationResp siteReplicationResp)
        {
            // A null response or a null siteInfo yields an empty list, not null.
            if (siteReplicationResp?.siteInfo == null)
            {
                return new List<AppMsg.LiveSyncReplicationResp>();
            }

            List<AppMsg.LiveSyncReplicationResp> response = new List<AppMsg.LiveSyncReplicationResp>();
            var isCrashConsistentVMs = siteReplicationResp.siteInfo.Where(x => x.isisDumpEnabledScSet && x.isDumpEnabledSc).ToList();
            if (isCrashConsistentVMs != null && isCrashConsistentVMs.Count > 0)
            {
                response.Add(new AppMsg.LiveSyncReplicationResp());
                response[0].siteInfo = isCrashConsistentVMs;
            }
            // This predicate is the exact negation of the first one, so every entry lands in
            // exactly one group.
            var isAppConsistentVMs = siteReplicationResp.siteInfo.Where(x => !x.isisDumpEnabledScSet || !x.isDumpEnabledSc).ToList();
            if (isAppConsistentVMs != null && isAppConsistentVMs.Count > 0)
            {
                response.Add(new AppMsg.LiveSyncReplicationResp());
                // The index is Count - 1 rather than 0 because this group is second whenever the
                // first group was added.
                response[response.Count - 1].siteInfo = isAppConsistentVMs;
            }

            return response;
        }

        private void LookupJobIdsForIndexFreeRst(TmSubTask subTask, TmAssocEntity assocEntity)
        {
            TMMsg.JobOption jobOptionReq = new TMMsg.JobOption();


        }
        /// <summary>
        /// Reads an encrypted passphrase from the sub-task options. When it is present, passes it
        /// with the sub-task id to sendPassPhraseToArMgrCS. A null or empty option sends nothing.
        /// </summary>
        private void sendPassPhrase(TmSubTask subTask)
        {
            TMMsg.JobOption jobOptionReq = new TMMsg.JobOption();

            String encPassphrase = Util.GetOptionString(subTask.TmSubTaskOptions, 502381390L);
            if (!String.IsNullOrEmpty(encPassphrase))
            {
                RestoreObjectApiManagedCppSharp restoreApi = new RestoreObjectApiManagedCppSharp();
                // The jobId in this log line comes from the instance field, not from the sub-task.
                debug.LogFunction(4, "TaskSubmitter.sendPassPhrase", 0, string.Format("Calling sendPassPhraseToArMgrCS for jobId [{0}] with taskId [{1}]", jobId, subTask.SubTaskId));
                restoreApi.sendPassPhraseToArMgrCS(encPassphrase, subTask.SubTaskId);
            }
        }

        /// <summary>
        /// Passes Oracle, Informix and DB2 restore options from the sub-task to the native API for
        /// instanceId and o_jobId. These are the source paths, the redirect destinations and the
        /// tablespace renames. A failed call is only logged, and the remaining options are still
        /// sent. o_jobId must have a value whenever any of these options is present, or .Value
        /// throws.
        /// </summary>
        private void InsertOracleOption(TmSubTask subTask, Int32 instanceId, Int32 backupSetId, AppMgrCppSharp.CvAppType appType, Int64? o_jobId)
        {
            OracleObjectApiManagedCppSharp oracleApi = new OracleObjectApiManagedCppSharp(instanceId);

            var oracleOptionList = subTask.TmSubTaskOptions;

            // These queries are deferred, so Count() and the foreach below each enumerate the
            // option list again.
            var sourceItems = oracleOptionList.Where(o => o.OptionId == 150001L);
            var diffDestItems = oracleOptionList.Where(o => o.OptionId == 150002L);
            var orclRenameTableSpace = Util.GetOptionString(subTask.TmSubTaskOptions, 725215839L);
            var db2RenameTableSpace = Util.GetOptionString(subTask.TmSubTaskOptions, 310286998L);
            var orclRestoreTime = (Int32)Util.GetOptionLong(subTask.TmSubTaskOptions, 1416085609L);
            var db2RestoreTime = (Int32)Util.GetOptionLong(subTask.TmSubTaskOptions, 237388043L);
            // Negative restore times are clamped to 0 before the later UInt64 casts. Without this,
            // -1 would be cast to 18446744073709551615.
            if (db2RestoreTime < 0)
            {
                db2RestoreTime = 0;
            }

            if (orclRestoreTime < 0)
            {
                orclRestoreTime = 0;
            }

            if (sourceItems.Count() > 0)
            {
                foreach (var item in sourceItems)
                {
                    // For these four application types the raw option value is sent, together with
                    // the Oracle restore time.
                    if ((appType == AppMgrCppSharp.CvAppType.CLONEDB) ||
                        (appType == AppMgrCppSharp.CvAppType.ORACLE_DATA_GUARD) || (appType == AppMgrCppSharp.CvAppType.RDBS_RAW_BACKUP) ||
                        (appType == AppMgrCppSharp.CvAppType.RDBS_ARCHIVE_BACKUP))
                    {
                        debug.LogFunction(4, "TaskSubmitter.InsertOracleOption", (ulong)this.runTimeAssocId, String.Format("Set Oracle source path for InstanceId [{0}] jobId [{1}] Path [{2}]", instanceId, o_jobId, item.Value));
                        if (!oracleApi.setOracleSourcePath(item.Value, instanceId, (Int32)o_jobId.Value, (System.UInt64)orclRestoreTime))
                        {
                            debug.LogFunction(1, "TaskSubmitter.InsertOracleOption", (ulong)this.runTimeAssocId, "Error while setting oracle source paths");
                        }
                    }
                    else
                    {
                        string src = Util.DecodeInvalidXMLChar(item.Value);

                        // The Informix branch logs the decoded path but passes the raw item.Value,
                        // with a restore time of 0.
                        if (appType == AppMgrCppSharp.CvAppType.INFORMIX_BACKUP)
                        {
                            debug.LogFunction(4, "TaskSubmitter.InsertOracleOption", (ulong)this.runTimeAssocId,
                                              String.Format("Set Informix source items path for InstanceId [{0}] jobId [{1}] sourcPath [{2}]", instanceId, o_jobId, src));
                            if (!oracleApi.setOracleSourcePath(item.Value, instanceId, (Int32)o_jobId.Value, 0))
                            {
                                debug.LogFunction(1, "TaskSubmitter.InsertOracleOption", (ulong)this.runTimeAssocId, "Error while setting oracle source paths");
                            }
                        }
                        else
                        {
                            // Any other application type is treated as DB2: the decoded path is
                            // sent with backupSetId and the DB2 restore time.
                            debug.LogFunction(4, "TaskSubmitter.InsertOracleOption", (ulong)this.runTimeAssocId,
                                String.Format("Set DB2 source items path for InstanceId [{0}] backupSetId [{1}] jobId [{2}] redirectItems [{3}] totime [{4}]", instanceId, backupSetId, o_jobId, src, db2RestoreTime));
                            if (!oracleApi.setDB2SourcePath(src, instanceId, backupSetId, (Int32)o_jobId.Value, (System.UInt64)db2RestoreTime))
                            {
                                debug.LogFunction(1, "TaskSubmitter.InsertOracleOption", (ulong)this.runTimeAssocId, "Error while setting DB2 source paths");
                            }
                        }
                    }
                }
            }

            // Each redirect destination is decoded and sent separately, with the Oracle restore
            // time.
            if (diffDestItems.Count() > 0)
            {
                foreach (var item in diffDestItems)
                {
                    string destItems = Util.DecodeInvalidXMLChar(item.Value);

                    debug.LogFunction(4, "TaskSubmitter.InsertOracleOption", (ulong)this.runTimeAssocId, String.Format("Set Oracle redirect Item for InstanceId [{0}] jobId [{1}] redirectItems [{2}]", instanceId, o_jobId, destItems));
                    if (!oracleApi.setOracleDiffDestinationItem(destItems, instanceId, (Int32)o_jobId.Value, (System.UInt64)orclRestoreTime))
                    {
                        debug.LogFunction(1, "TaskSubmitter.InsertOracleOption", (ulong)this.runTimeAssocId, "Error while inserting destination items");
                    }

                }
            }
            // Tablespace renames are sent only when the option string is non-empty. The Oracle
            // rename uses the Oracle time, and the DB2 rename uses backupSetId and the DB2 time.
            if (!String.IsNullOrEmpty(orclRenameTableSpace))
            {

                debug.LogFunction(4, "TaskSubmitter.InsertOracleOption", (ulong)this.runTimeAssocId, String.Format("Set rename Table Space for InstanceId [{0}] jobId [{1}] redirectItems [{2}]", instanceId, o_jobId, orclRenameTableSpace));
                if (!oracleApi.renameTableSpaceItem(orclRenameTableSpace, instanceId, (Int32)o_jobId.Value, (System.UInt64)orclRestoreTime))
                {
                    debug.LogFunction(1, "TaskSubmitter.InsertOracleOption", (ulong)this.runTimeAssocId, "Error while renaming table spances");
                }
            }
            if (!String.IsNullOrEmpty(db2RenameTableSpace))
            {
                debug.LogFunction(4, "TaskSubmitter.InsertOracleOption", (ulong)this.runTimeAssocId, String.Format("Set DB2 source path for InstanceId [{0}] backupSetId [{1}] jobId [{2}] renameTableSpace [{3}], db2RestoreTime [{4}]", instanceId, backupSetId, o_jobId, db2RenameTableSpace, db2RestoreTime));
                if (!oracleApi.renameDB2TableSpaceItem(db2RenameTableSpace, instanceId, backupSetId, (Int32)o_jobId.Value, (System.UInt64)db2RestoreTime))
                {
                    debug.LogFunction(1, "TaskSubmitter.InsertOracleOption", (ulong)this.runTimeAssocId, "Error while renaming DB2 table spaces");
                }
            }
        }
        /// <summary>
        /// Reports a sub-task skipped for a holiday. It raises a TaskManager event, optionally
        /// records dropped-job statistics, and sends one skipped-job alert per entity. On return,
        /// errorString holds the final log message, not the alert text.
        /// </summary>
        private void SendHolidayAlert(TmSubTask subTask, String function, String cholidayname, List<TmAssocEntity> entityList)
        {
            // Raise an Alert to report the job skipped for a holiday
            EVEventCppSharp evEvent = new EVEventCppSharp();
            evEvent.setFocusForManaged(Util.getFocus(), 1, true);
            evEvent.initializeEventManaged(2, "TaskManager", 0);
            // The event carries three pushed strings: the sub-task type name, the sub-task name
            // and the holiday name. They are pushed before info is called.
            evEvent.push(((SubTaskTypeConst)subTask.SubTaskType).ToString());
            evEvent.push(subTask.SubTaskName);
            evEvent.push(cholidayname);
            evEvent.info(587202819, 0u, 0);

            if (this.createDroppedStats)
            {
                JMManagedDBForJMCppSharp jmManagedDBForJMCppSharp = new JMManagedDBForJMCppSharp();

                // Statistics are created only when this call returns a non-zero operation type;
                // for a zero type, none are created.
                Int32 jmType = jmManagedDBForJMCppSharp.GetJmOperationType(subTask.SubTaskType, subTask.OperationType, 0);

                if (jmType != 0)
                {
                    // This first message uses the holidayName field and is only logged. It is then
                    // replaced by the text stored with the statistics, which uses cholidayname.
                    this.errorString = String.Format("Creating stats for job skipped due to Holiday {0}", this.holidayName);
                    debug.LogFunction(5, function, 0, this.errorString);
                    this.errorString = String.Format("Skipped due to Holiday '{0}'.", cholidayname);

                    JMDropJobStatsCppSharp jmDropJobStatsCppSharp = new JMDropJobStatsCppSharp();
                    jmDropJobStatsCppSharp.createAdmStats(JMDropJobStatsCppSharp.CV_Initiated_From.TASKMGR,
                                                          (ulong)this.subTaskid,
                                                          0,
                                                          Util.GetUnixTime(DateTime.Now),
                                                          jmType,
                                                          JMDropJobStatsCppSharp.CVJob_Submit_Error.JOB_NOT_SUBMITTED_DUE_TO_HOLIDAYS,
                                                          this.errorString);
                }
            }

            // errorString is set again here because the statistics branch may have been skipped,
            // and the alerts below need this text.
            this.errorString = String.Format("Skipped due to Holiday '{0}'.", cholidayname);
            debug.LogFunction(5, function, 0,
                              "Sending alert for job skipped");

            // Each entity gets its own alert. Each alert reads the clock separately, so timestamps
            // can differ across entities.
            if (entityList != null && entityList.Count() > 0)
            {
                foreach (var entity in entityList)
                {
                    this.SendJobSkippedAlert(subTask, entity, this.taskid, 0, Util.GetUnixTime(DateTime.Now),
                                              (int)TMMsgTaskMsg.TaskManagerErrorId.TM_ERR_SKIP_HOLIDAY, this.errorString,
                                              SubTaskTypeConst.ADMIN, (TMMsg.TaskOperationType)subTask.OperationType);
                }
            }
            else
            {
                // A null or empty entity list still produces one alert, sent for a newly
                // constructed TmAssocEntity.
                this.SendJobSkippedAlert(subTask, new TmAssocEntity(), this.taskid, 0, Util.GetUnixTime(DateTime.Now),
                                         (int)TMMsgTaskMsg.TaskManagerErrorId.TM_ERR_SKIP_HOLIDAY, this.errorString,
                                         SubTaskTypeConst.ADMIN, (TMMsg.TaskOperationType)subTask.OperationType);
            }

            // errorString is overwritten after the alerts have been sent, so the "Step 3" text is
            // what remains in the field after this method returns.
            this.errorString = string.Format(
                                "Step 3 Job is skipped because of holidayid [{0}], holidayName [{1}]",
                                                 this.holidayId, cholidayname);

            debug.LogFunction(1, function, 0, this.errorString);
        }
    }
}
