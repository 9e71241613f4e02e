// Stand-in for the web server's logging library (EvDebugStandardWrapper, LogUtil, AppConf): each
// logger appends its lines to <name>.log in the folder the host sets in LogUtil.LogFolder.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using CVWebLibStandard;

namespace CVWebLibStandard
{
    public class EvDebugStandardWrapper
    {
        private static readonly object fileLock = new object();
        private readonly string _name;

        public EvDebugStandardWrapper(string name)
        {
            _name = name;
        }

        public void LogFunction(long level, string function, object jobId, string format, params object[] args)
        {
            Write(level, function, jobId, format, args);
        }

        public void LogFunction(string function, object jobId, string format, params object[] args)
        {
            Write(1, function, jobId, format, args);
        }

        public void LogFunction(long level, string function, string message)
        {
            Write(level, function, 0, message, null);
        }

        public void LogFunction(long level, long jobId, string message)
        {
            Write(level, "", jobId, message, null);
        }

        public void LogFunction(long level, string message)
        {
            Write(level, "", 0, message, null);
        }

        public void ResetLogParameters()
        {
        }

        private void Write(long level, string function, object jobId, string format, object[] args)
        {
            string text = format ?? "";
            if (args != null && args.Length > 0)
            {
                try { text = string.Format(format, args); }
                catch (FormatException) { text = format + " " + string.Join(" ", args); }
            }
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2} {3} {4} {5}", DateTime.Now,
                Environment.CurrentManagedThreadId, level, jobId, function, text);
            lock (fileLock)
            {
                Directory.CreateDirectory(CV.WebServer.Services.LogUtil.LogFolder);
                File.AppendAllText(Path.Combine(CV.WebServer.Services.LogUtil.LogFolder, _name + ".log"), line + Environment.NewLine);
            }
        }
    }
}

namespace CV.WebServer.Services
{
    public static class LogUtil
    {
        private static readonly ConcurrentDictionary<string, EvDebugStandardWrapper> loggers = new ConcurrentDictionary<string, EvDebugStandardWrapper>();

        /// <summary>The folder the log files go to; the host sets it.</summary>
        public static string LogFolder { get; set; } = Path.GetTempPath();

        public static void Initialize(string name, string focus)
        {
        }

        public static EvDebugStandardWrapper getLogger(string name)
        {
            return loggers.GetOrAdd(name, n => new EvDebugStandardWrapper(n));
        }
    }

    public static class AppConf
    {
        /// <summary>The instance (focus) the server runs as; the host may set it.</summary>
        public static string Focus { get; set; } = "Instance001";

        public static string getFocus()
        {
            return Focus;
        }
    }
}
