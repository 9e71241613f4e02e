// Stand-in for tables of the server's database that the task manager's own model does not map,
// but that the stored procedures and the server's services read: global parameters, the CommCell,
// subclients and storage policies.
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
}
