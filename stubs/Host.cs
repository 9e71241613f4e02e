// Stand-in for the web server's start-up: it opens the database (creating and seeding it on first
// use), points the logs at a folder and fills the service registry that
// CVWebHandlerBase.GetService<T>() reads. The example and the tests start through it.
using System;
using System.IO;
using CV.WebServer.Handlers;
using CV.WebServer.Services;
using Microsoft.Extensions.DependencyInjection;

namespace CV.WebServer
{
    public static class Host
    {
        public static void Start(string databaseFile, string logFolder)
        {
            databaseFile = Path.GetFullPath(databaseFile);
            Directory.CreateDirectory(Path.GetDirectoryName(databaseFile));
            LogUtil.LogFolder = Path.GetFullPath(logFolder);
            Func<CommServDBORMContext> newContext = () => new CommServDBORMContext(databaseFile);
            using (var db = newContext())
            {
                db.EnsureSeeded();
            }
            var services = new ServiceCollection();
            services.AddTransient(_ => newContext());
            services.AddSingleton<ICVTaskMgrUtilDBContext>(new CVTaskMgrUtilDBContext(newContext));
            services.AddSingleton<ICVTMDataContext>(new CVTMDataContext(newContext));
            CVWebHandlerBase.Services = services.BuildServiceProvider();
        }
    }
}
