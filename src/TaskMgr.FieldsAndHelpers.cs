/*
 * Holds the shared fields of TaskMgr and helpers that filter backup schedule lists and serialize
 * option messages. GetBackupInfoListForOpWindowCheck keeps only the subclient schedules that a
 * prior subtask map still lists. GetScheduleWithNextRuntime picks the earliest upcoming schedule
 * of one subclient. The GetOptionXML overloads turn subtask or workflow options into an XElement
 * through the message encoder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using CV.WebServer.Services;
using CV.WebServer.Handlers;
using CVWebLibStandard;
using XmlManagedMsg;
using EvExternalCppSharp;
using AppMgrCppSharp;
using System.Net.NetworkInformation;
using System.Data;
using System.Dynamic;
using System.Transactions;

namespace EvTaskMgrManaged
{
    public partial class TaskMgr : CVWebHandlerBase
    {
        private static readonly object ObjLock = new object();
        private static String _EventName = "ImmediateJobSubmissionEvent";
        private EvAlertManagedCppSharp alert = new EvAlertManagedCppSharp();
        private List<string> _jobIdList = new List<string>();

        //Class variables
        private readonly EvDebugStandardWrapper _debug = Singleton.Logger;
        private readonly Security _security = new Security();
        private readonly License _license = new License();
        /// <summary>
        /// One Error per TaskMgr instance. Changing its ErrorCode clears its Container and its
        /// cached display string, so callers set the code before adding arguments.
        /// </summary>
        private readonly Error _error = new Error();
        private string _passPhrase = "";

        private List<CvEntitiesMsg.GenericEntity> workQueueEntities = new List<CvEntitiesMsg.GenericEntity>();
        private int evGuiOperationId = -1;

        /// <summary>
        /// Keyed through SubclientClient.EqualityComparer, so lookups use that comparer's equality
        /// rather than the identity of the key objects.
        /// </summary>
        private Dictionary<SubclientClient, int> subclientNextRuntimeMapping = new Dictionary<SubclientClient, int>(new SubclientClient.EqualityComparer());/* subclient, next run time */
        #region TaskMgr

        /// <summary>
        /// After an operation window check, only those subclients whose schedule is still in the
        /// original backup info list will be retained. And any such schedule will be returned.
        /// </summary>
        /// <param name="origBackupInfoList"></param>
        /// <param name="subtaskSubclientMap"></param>
        /// <returns></returns>
        private TMMsgMsg.BackupEntityInfoList GetBackupInfoListForOpWindowCheck(TMMsgMsg.BackupEntityInfoList origBackupInfoList, Dictionary<SubtaskMapKey, RunTimeInfo> subtaskSubclientMap)
        {
            // Builds a new list and leaves the original lists unchanged, though the kept
            // ScheduleInfo and subclient objects are shared with it.
            TMMsgMsg.BackupEntityInfoList backupEntityInfoList = new TMMsgMsg.BackupEntityInfoList();
            backupEntityInfoList.subclientInfo = new List<TMMsgMsg.BackupEntityInfo>();
            foreach (TMMsgMsg.BackupEntityInfo info in origBackupInfoList.subclientInfo)
            {
                // Entries with no subclient, or whose subclient or client id is zero or negative,
                // are dropped.
                if (info.subclient == null || info.subclient.subclientId <=0 || info.subclient.clientId <= 0)
                    continue;
                SubclientClient sbClient;
                TMMsgMsg.BackupEntityInfo backupEntityInfo;
                // Entries without a schedule list produce nothing.
                if (info.schedules != null)
                {
                    sbClient = new SubclientClient();                    
                    sbClient.subclientId = info.subclient.subclientId;
                    sbClient.clientId = info.subclient.clientId;
                    backupEntityInfo = new TMMsgMsg.BackupEntityInfo();
                    backupEntityInfo.schedules = new List<TMMsgMsg.ScheduleInfo>();
                    foreach (TMMsgMsg.ScheduleInfo schedInfo in info.schedules)
                    {
                        if (schedInfo?.scheduleEntity?.subtaskId > 0)
                        {
                            SubtaskMapKey key = new SubtaskMapKey();
                            // An unset job start time is keyed as -1, so it matches only map keys
                            // built the same way.
                            key.jobStartTime = schedInfo.isjobStartTimeSet ? schedInfo.jobStartTime : -1;
                            key.timezoneName = schedInfo?.timezoneName?.TimeZoneName;
                            key.subtaskId = schedInfo.scheduleEntity.subtaskId;
                            // A schedule is kept only when its key is in the map and that entry's
                            // scScheduleInfo contains this subclient and client pair.
                            if (!subtaskSubclientMap.ContainsKey(key) || !subtaskSubclientMap[key].scScheduleInfo.ContainsKey(sbClient))
                                continue; //this is not an expected case. ignore exception here
                            backupEntityInfo.schedules.Add(schedInfo);
                        }
                    }
                    // Subclients left with no schedule are dropped rather than added empty.
                    if (backupEntityInfo.schedules.Count > 0)
                    {
                        backupEntityInfo.subclient = info.subclient;
                        backupEntityInfoList.subclientInfo.Add(backupEntityInfo);
                    }
                }
            }

            return backupEntityInfoList;
        }

        private TMMsgMsg.ScheduleInfo GetScheduleWithNextRuntime(TMMsgMsg.BackupEntityInfo info)
        {
            // Null info, null schedules and an empty list all give null.
            if ((info?.schedules?.Count ?? 0) == 0)
            {
                return null;
            }

            TMMsgMsg.ScheduleInfo scheduleWithMin = info.schedules[0];
            int minScheduleTime = 0;
            // Zero or negative next times are ignored. For times 0, 500 and 300 the minimum is
            // 300, so the third schedule is returned, and on ties the first schedule holding that
            // time wins.
            var nextTimeList = info.schedules.Where(x => x.nextScheduleTime > 0).Select(x => x.nextScheduleTime);
            // When no schedule has a positive next time, the first schedule is returned.
            if (nextTimeList == null || nextTimeList.Count() == 0){
              return scheduleWithMin;
            }

            minScheduleTime = nextTimeList.Min();
            scheduleWithMin = info.schedules.Where(x => x.nextScheduleTime == minScheduleTime).FirstOrDefault();

            return scheduleWithMin; 
        }


        private static XElement GetOptionXML(TMMsgMsg.SubTaskInfo subtaskInfo, bool skipPassword)
        {
            XElement option = null;

            if (subtaskInfo.options != null)
            {
                // Round-trips the options through the encoder's string output into an XElement;
                // null options give null.
                option = XElement.Parse(XMLEncoder.encode(subtaskInfo.options, false, false));
            }
            return option;
        }

        private static XElement GetOptionXML(TMMsgMsg.workflowAssociation associations, bool skipPassword)
        {
            XElement option = null;

            if (associations.workflowJobOptions != null)
            {
                // Round-trips the workflow job options the same way; without them the result is
                // null.
                option = XElement.Parse(XMLEncoder.encode(associations.workflowJobOptions, false, false));
            }
            return option;
        }

        #endregion
    }
}
