namespace EvTaskMgrManaged
{
    /// <summary>
    /// What a queued workflow start needs: the workflow and client it runs on, its options, and
    /// the task, user and job it runs for. Handed to TaskSubmitter.ProcessWorkFlow on the thread pool.
    /// </summary>
    internal class WorkflowData
    {
        public int _clientId { get; set; }
        public int _workflowId { get; set; }
        public string _workflowOptions { get; set; }
        public int _userId { get; set; }
        public int _initFrom { get; set; }
        public int _localeId { get; set; }
        public int? _subTaskId { get; set; }
        public int _taskId { get; set; }
        public string _sequenceNumber { get; set; }
        public int _taskType { get; set; }
        public long _jobId { get; set; }
        public string _subscriptionInfo { get; set; }
    }
}
