// Stand-in for the web server's handler base class. The server hands each handler its services;
// here the host (example/ or a test) fills CVWebHandlerBase.Services before any handler runs.
using System;
using CV.WebServer.Services;

namespace CV.WebServer.Handlers
{
    public class CVWebHandlerBase
    {
        /// <summary>The host's service registry; GetService reads from it.</summary>
        public static IServiceProvider Services { get; set; }

        /// <summary>The database context a handler works in, when its caller hands one over.</summary>
        public CommServDBORMContext Db { get; set; }

        public T GetService<T>()
        {
            object service = Services?.GetService(typeof(T));
            if (service == null)
                throw new InvalidOperationException($"No service registered for {typeof(T).FullName}");
            return (T)service;
        }
    }
}
