// Stand-in for tables of the server's database that the task manager's own model does not map,
// but that the stored procedures and the server's services read or keep: global parameters, the
// CommCell, subclients, storage policies, the options stored with jobs, pending sync requests, the
// jobs a subscription follows and operation windows.
namespace CV.WebServer.Services
{
    public class GxGlobalParam
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class AppCommCell
    {
        public int Id { get; set; }
        public string SmtpServer { get; set; }
    }

    /// <summary>A subclient: the backup content of one agent instance and backup set on a client.</summary>
    public class AppApplication
    {
        public int Id { get; set; }
        public int ClientId { get; set; }
        public int AppTypeId { get; set; }
        public int InstanceId { get; set; }
        public int BackupSetId { get; set; }
        public string SubclientName { get; set; }
        public int StoragePolicyId { get; set; }
    }

    /// <summary>A storage policy.</summary>
    public class ArchGroup
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Options stored with a job: Kind "JobOptions" (the JobOption XML it runs with), "RunTaskOptions"
    /// (the RunTaskOptions XML of the run) or "Entities" (the OperationEntity XML of what it runs on).
    /// JobId 0 holds options waiting for the next job of the subtask.
    /// </summary>
    public class TmJobOptions
    {
        public int Id { get; set; }
        public long JobId { get; set; }
        public int TaskId { get; set; }
        public int SubTaskId { get; set; }
        public string Kind { get; set; }
        public string XmlValue { get; set; }
    }

    /// <summary>
    /// A request to sync a source subclient's data to a destination client. Status 0 waits, 1 is being
    /// started, 2 has its restore job (JobId) recorded.
    /// </summary>
    public class AppSyncCloudStats
    {
        public int Id { get; set; }
        public int SourceSubclientId { get; set; }
        public int DestClientId { get; set; }
        public int DestPhysicalClientId { get; set; }
        public string SyncWebfolders { get; set; }
        public string DestPath { get; set; }
        public string SrcItems { get; set; }
        public int OwnerId { get; set; }
        public int FromTime { get; set; }
        public int ToTime { get; set; }
        public int Status { get; set; }
        public long JobId { get; set; }
    }

    /// <summary>A job whose details a subscription follows.</summary>
    public class AppJobSubscription
    {
        public int SubscriptionId { get; set; }
        public long JobId { get; set; }
    }

    /// <summary>
    /// A closed operation window: the operations in Operations (bit mask, 1 = backup; 0 = all) do not
    /// run on ClientId (0 = every client) from StartTime to EndTime (seconds after the CommServe's
    /// local midnight; an end before the start runs past midnight) on the days in DayMask (bit 0 =
    /// Sunday; 0 = every day).
    /// </summary>
    public class OperationWindow
    {
        public int Id { get; set; }
        public int ClientId { get; set; }
        public int Operations { get; set; }
        public int DayMask { get; set; }
        public int StartTime { get; set; }
        public int EndTime { get; set; }
    }
}
