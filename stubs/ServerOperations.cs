// Stand-in for the web server's own work that StartTaskMgr kicks off: edge drive maintenance and
// the admin server operations. They belong to other parts of the server, which this machine does
// not have, so each records that it ran in the TaskManager log and does nothing more.
using System;
using System.Threading;

namespace CV.WebServer.Services
{
    public static class TaskEdgeDriveMaintenance
    {
        /// <summary>Thread body: notes every hour that edge drive maintenance ran.</summary>
        public static void WorkerThread(object state)
        {
            while (true)
            {
                LogUtil.getLogger("TaskManager").LogFunction(1, "TaskEdgeDriveMaintenance.WorkerThread", 0, "Edge drive maintenance pass");
                Thread.Sleep(TimeSpan.FromHours(1));
            }
        }
    }

    public static class AdminServerOperation
    {
        public static void PerformServerOperations()
        {
            LogUtil.getLogger("TaskManager").LogFunction(1, "AdminServerOperation.PerformServerOperations", 0, "Admin server operations performed");
        }
    }
}
