using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Threading;

namespace WorkflowMsg
{
    public class StartWorkflow
    {
        public TMMsgMsg.ClientEntity client;
        public WorkflowMsg.WorkflowSubTask subTask;
        public WorkflowMsg.WorkflowEntity workflow;
    }

    public class StartWorkflowResponse
    {
        public long jobId;
    }

    public static class WORKFLOW_MSG
    {
        public const int START_WORKFLOW_RESP = 1;
    }

    public class WorkflowEntity
    {
        public int workflowId;
    }

    public class WorkFlowMsg
    {
    }

    public class WorkflowSubTask
    {
        public string taskId;
    }

}
