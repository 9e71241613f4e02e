// Stand-in for the server's native application-manager wrappers (AppMgrCppSharp).
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Threading;

namespace AppMgrCppSharp
{
    public static class CvAppGroupCppSharp
    {
        public static bool isDBAppType(int p1) { throw new NotImplementedException(); }
        public static bool isFileSystemAppType(int p1) { throw new NotImplementedException(); }
    }

    public enum CvAppType
    {
        CLONEDB,
        ORACLE_DATA_GUARD,
        RDBS_RAW_BACKUP,
        RDBS_ARCHIVE_BACKUP,
        INFORMIX_BACKUP,
        NETWORK_SHARE
    }

    public class CVClientCppSharp
    {
        public CVClientCppSharp(uint p1) { throw new NotImplementedException(); }
        public void getName(ref string p1) { throw new NotImplementedException(); }
        public void getReleaseId(ref uint p1) { throw new NotImplementedException(); }
    }

    public class CVPasswordCppSharp
    {
        public void decrypt(string p1, ref string p2) { throw new NotImplementedException(); }
    }

    public class CVPlatformInfoCppSharp
    {
        public void getValue(string p1, string p2, ref uint p3) { throw new NotImplementedException(); }
        public void setValue(string p1, string p2, uint p3) { throw new NotImplementedException(); }
    }

    /// <summary>
    /// The server's event and message library. Inserts pushed before evPrintf fill the message's
    /// text; events raised through info are recorded in the Events log.
    /// </summary>
    public class EVEventCppSharp
    {
        private readonly List<string> _inserts = new List<string>();
        private string _focus;
        private string _module;

        public string evPrintf(uint messageId, ref string text, long maxLength, long locale)
        {
            text = _inserts.Count == 0 ? $"Error {messageId}" : $"Error {messageId}: {string.Join(", ", _inserts)}";
            _inserts.Clear();
            if (text.Length > maxLength) text = text.Substring(0, (int)maxLength);
            return text;
        }

        public int getLoggerFromUniStr(string name) { return 2; }

        public void info(long jobId, uint messageId, int severity)
        {
            string text = null;
            evPrintf(messageId, ref text, 1024, 0);
            CV.WebServer.Services.LogUtil.getLogger("Events").LogFunction(severity, _module + ".info", jobId, text);
        }

        public void initializeEventManaged(int logger, string module, int flags) { _module = module; }

        public void push(string insert) { _inserts.Add(insert); }

        public void setFocusForManaged(string focus) { _focus = focus; }

        public void setFocusForManaged(string focus, int flags, bool managed) { _focus = focus; }
    }

    public class WorkflowControlerManagedCppSharp
    {
        public void SendWorkflowRequest(int p1, ref string p2) { throw new NotImplementedException(); }
    }

}
