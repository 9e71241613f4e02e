using System;
using CV.WebServer.Handlers;

namespace EvTaskMgrManaged
{
    partial class TaskSubmitter : CVWebHandlerBase, IDisposable
    {
    }
}
