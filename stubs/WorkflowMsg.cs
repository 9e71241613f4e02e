// Stand-in for the server's WorkflowMsg message classes and enums: public fields named as the task
// manager reads them, is<Name>Set flags for optional scalars, enum values where the code gives them.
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

    public class WorkflowSubTask
    {
        public string taskId;
    }

}
