/*
 * Lazily creates shared per-process objects for logging, licensing and events, each built on first
 * access under its own lock with a second null check so that concurrent first callers share a
 * single instance. The remaining classes are plain property holders that carry backup, preview and
 * sync parameters between callers.
 */
using System;
using CV.WebServer.Services;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using CVWebLibStandard;

namespace EvTaskMgrManaged
{
    public static class Singleton
    {
        private static volatile EvExternalCppSharp.LicCSLManagedExternCppSharp _licCsl;

        private static volatile AppMgrCppSharp.EVEventCppSharp _evEvent;
        /// <summary>
        /// Checks FileLogger before and again inside loggerLock, so logging is initialized by only
        /// the first caller; later reads return the cached logger without taking the lock.
        /// </summary>
        public static EvDebugStandardWrapper Logger
        {
            get
            {
                if (FileLogger != null) return FileLogger;
                lock (loggerLock)
                {
                    if (FileLogger != null) return FileLogger;
                    // The focus read from AppConf is passed to LogUtil.Initialize, so it must be
                    // available before the first logger access.
                    string focus = AppConf.getFocus();
                    // This has to be the same one that'll be passed to getLogger()
                    // Otherwise, the logfile will be suffixed _Manager_{PID}.log instead of just .log
                    LogUtil.Initialize("TaskManager", focus);
                    FileLogger = LogUtil.getLogger("TaskManager");
                }
                return FileLogger;
            }
        }

        private static readonly object syncLic = new object();
        /// <summary>
        /// Same double-checked pattern as Logger, guarded by syncLic; _licCsl is volatile, so reads
        /// outside the lock see the stored reference.
        /// </summary>
        public static EvExternalCppSharp.LicCSLManagedExternCppSharp licCsl
        {
            get
            {
                if (_licCsl == null)
                {
                    lock (syncLic)
                    {
                        if (_licCsl == null)
                        {
                            _licCsl = new EvExternalCppSharp.LicCSLManagedExternCppSharp();
                        }
                    }
                }
                return _licCsl;
            }
        }

        private static readonly object syncLog = new object();
        private static readonly object syncEventMsg = new object();

        private static EvDebugStandardWrapper FileLogger = null;
        private static readonly object loggerLock = new object();

        /// <summary>
        /// On first access the event object is constructed and then configured with the focus from
        /// Util and initialized with the TaskManager name, all while holding syncEventMsg.
        /// </summary>
        public static AppMgrCppSharp.EVEventCppSharp EventManaged
        {
            get
            {
                if (_evEvent == null)
                {
                    lock (syncEventMsg)
                    {
                        if (_evEvent == null)
                        {
                            _evEvent = new AppMgrCppSharp.EVEventCppSharp();
                            _evEvent.setFocusForManaged(Util.getFocus());
                            _evEvent.initializeEventManaged(2, "TaskManager", 0);

                        }
                    }
                }
                return _evEvent;
            }
        }
    }
    /// <summary>
    /// Groups a backup entity list with its backup level, runtime association id, locale, task and
    /// subtask ids, and sequence string.
    /// </summary>
    class SAPMaxDBBackupData
    {
        public List<TM_BackupEntity> _sapMaxBackupList { get; set; }
        public TMMsgMsg.SAPMaxDBBackupType _sapMaxBackupLevel { get; set; }
        public UInt64 _runTimeAssocId { get; set; }
        public int  _LocaleId { get; set; }
        public int _taskId { get; set; }
        public int _subTaskId { get; set; }
        public string _sequenceNo { get; set; }

    }

    /// <summary>
    /// Like SAPMaxDBBackupData, but carries a list of integer ids instead of backup entities and
    /// has no level or sequence.
    /// </summary>
    class CloudLaptopBackupData
    {
        public List<int> _cloudLaptopList { get; set; }
        public UInt64 _runTimeAssocId { get; set; }
        public int  _LocaleId { get; set; }
        public int _taskId { get; set; }
        public int _subTaskId { get; set; }
    }

    /// <summary>
    /// Pairs a subtask with the instance, CommCell, subclient, application type and source client
    /// ids.
    /// </summary>
    public class TaskPreview
    {
        public TmSubTask SubTask { get; set; }
        public int InstanceId { get; set; }
        public int CommCellId { get; set; }
        public int SubClientId { get; set; }
        public int AppTypeId { get; set; }
        public int SourceClientId { get; set; }
    }


    public class SyncAgentData
    {
        public SyncInfo syncInfo { get; set; }
    }
    
}
