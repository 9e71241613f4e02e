using System;
using System.IO;
using CV.WebServer.Handlers;
using CV.WebServer.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvTaskMgrManaged.Tests
{
    /// <summary>Starts the task manager's host on a fresh SQLite file in a temp folder for each test.</summary>
    public abstract class TestHost : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "tmtest-" + Guid.NewGuid().ToString("N"));

        protected TestHost()
        {
            CV.WebServer.Host.Start(Path.Combine(Folder, "test.db"), Folder);
        }

        protected static T Service<T>()
        {
            return (T)CVWebHandlerBase.Services.GetService(typeof(T));
        }

        protected static CommServDBORMContext NewDb()
        {
            return Service<CommServDBORMContext>();
        }

        public void Dispose()
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
