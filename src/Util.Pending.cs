using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using CV.WebServer.Services;
using CvEntitiesMsg;

namespace EvTaskMgrManaged
{
    // PENDING: members still to be written.
    public partial class Util
    {
        public static class Backup_Level { public const int SYNTHFULL_JOB = 0; }
        public static class EvFreq_Types { public const int EV_FREQ_CONTINUOUS = 0; }
        public static int CommcellId;
        public static string ConnectionString;

        public void AddLogSweepEntitiesToWorkQueue(List<GenericEntity> p1, ref List<GenericEntity> p2, CommServDBORMContext p3) { throw new NotImplementedException(); }
        public void AddPlanAssociatedEntities(int p1, ref List<GenericEntity> p2, CommServDBORMContext p3) { throw new NotImplementedException(); }
        public static void AssociateAlertToJobs(int p1, int p2, TMMsgMsg.CreateTaskReq p3, List<string> p4) { throw new NotImplementedException(); }
        public string ConvertEntityIdToName(string p1) { throw new NotImplementedException(); }
        public static IEnumerable<TmAssocEntity> ConvertGenericEntityListToAssocEntityList(List<GenericEntity> p1) { throw new NotImplementedException(); }
        public static string DecodeInvalidXMLChar(string p1) { throw new NotImplementedException(); }
        public static void DecodeXMLString(XAttribute p1, string p2, int p3) { throw new NotImplementedException(); }
        public static bool DoesGenericEntityMatch(GenericEntity p1, GenericEntity p2) { throw new NotImplementedException(); }
        public static bool DoesGenericEntityMatchToAssocEntity(TmAssocEntity p1, GenericEntity p2) { throw new NotImplementedException(); }
        public List<GenericEntity> ExpandCGInAssociations(List<GenericEntity> p1, CommServDBORMContext p2) { throw new NotImplementedException(); }
        public static bool FindOperation(List<TmSubTask> p1, TMMsgMsg.TaskOperationType p2) { throw new NotImplementedException(); }
        public int GetBitWiseOption(int p1, int? p2, TMMsgMsg.IntelliSnap p3, CommServDBORMContext p4) { throw new NotImplementedException(); }
        public static string GetDescriptionForRepeatPattern(TMMsgMsg.RepeatPattern p1, int p2) { throw new NotImplementedException(); }
        public int GetEdgeClientsClientGroup() { throw new NotImplementedException(); }
        public string GetExtendedOptionString(int p1, int? p2, TMMsgMsg.IntelliSnap p3, CommServDBORMContext p4) { throw new NotImplementedException(); }
        public bool GetGlobalParam(string p1, bool p2, string p3, int p4) { throw new NotImplementedException(); }
        public static int getGlobalParamValueInt(string p1) { throw new NotImplementedException(); }
        public static int getGlobalParamValueInt(string p1, CommServDBORMContext p2) { throw new NotImplementedException(); }
        public string getGlobalParamValueString(string p1) { throw new NotImplementedException(); }
        public int GetListType(string p1) { throw new NotImplementedException(); }
        public static bool GetOptionBool(ICollection<TmSubTaskOptions> p1, long p2) { throw new NotImplementedException(); }
        public long GetOptionid(string p1) { throw new NotImplementedException(); }
        public static long GetOptionLong(ICollection<TmSubTaskOptions> p1, long p2) { throw new NotImplementedException(); }
        public static List<TmSubTaskOptions> GetOptionStringList(ICollection<TmSubTaskOptions> p1, long p2) { throw new NotImplementedException(); }
        public static int GetScheduleExpirationTime() { throw new NotImplementedException(); }
        public int GetSyncJobCount() { throw new NotImplementedException(); }
        public int getSyncThreshold() { throw new NotImplementedException(); }
        public TMMsgMsg.TaskInfo GetTaskInfo(int p1, int p2, int p3) { throw new NotImplementedException(); }
        public TMMsgMsg.TaskInfo GetTaskInfo(int p1, int p2, int p3, CommServDBORMContext p4) { throw new NotImplementedException(); }
        public int GetTypeOfOption(long p1) { throw new NotImplementedException(); }
        public int GetTypeOfOption(string p1) { throw new NotImplementedException(); }
        public bool HasSweepSchedule(TmTask p1) { throw new NotImplementedException(); }
        public bool isClientOnline(uint p1) { throw new NotImplementedException(); }
        public static bool isDataAnalyticsSubTask(ICollection<TmSubTaskOptions> p1) { throw new NotImplementedException(); }
        public static bool isEdgeClient(int p1, CommServDBORMContext p2) { throw new NotImplementedException(); }
        public static bool IsOperationAllowed(int p1, int p2, int p3, int p4, int p5, int p6, long p7, int p8, CommServDBORMContext p9, out int p10) { throw new NotImplementedException(); }
        public static bool IsOperationAllowed(int p1, int p2, int p3, int p4, int p5, int p6, int p7, int p8, CommServDBORMContext p9) { throw new NotImplementedException(); }
        public int IsOptionListOption(long p1) { throw new NotImplementedException(); }
        public static bool IsRestoreAuditRegSet() { throw new NotImplementedException(); }
        public static int isValidEntity(GenericEntity p1) { throw new NotImplementedException(); }
        public static XmlElement Merge(XmlElement p1, IEnumerable<XElement> p2) { throw new NotImplementedException(); }
        public void ModifySubtaskXMLOptions(ref List<TMMsgMsg.SubTaskInfo> p1, TMMsgMsg.TaskInfo p2, int p3, int p4) { throw new NotImplementedException(); }
        public static string readRegistry(string p1, string p2, string p3) { throw new NotImplementedException(); }
        public GenericEntity RetrieveParentsForSc(int p1, CommServDBORMContext p2) { throw new NotImplementedException(); }
        public static string SetExtendedOption(string p1, long p2) { throw new NotImplementedException(); }
        public int setSchedulePolicyCreator(int p1, int p2, ref string p3, CommServDBORMContext p4) { throw new NotImplementedException(); }
        public void TM_maintenance(ref XElement p1) { throw new NotImplementedException(); }
        public static XElement ToXElement(XmlElement p1) { throw new NotImplementedException(); }
        public static XmlElement ToXmlElement(XElement p1) { throw new NotImplementedException(); }
        public void UpdateAlertRuleDetailsForMetricsAlerts(int p1, int p2) { throw new NotImplementedException(); }
        public void UpdateNextRunTimeForCustomQueries(int p1, CommServDBORMContext p2) { throw new NotImplementedException(); }
        public void UpdateNextRunTimeForMetricsAlerts(string p1, int p2, int p3, CommServDBORMContext p4) { throw new NotImplementedException(); }
    }
}
