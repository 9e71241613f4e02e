/*
 * Hands task-manager requests to TaskMgr and reports the result through the OutputXml property.
 * Both ControlTaskMgr overloads build a TaskMgr from the request context, give it the request as
 * XML (the binary overload first decodes the buffer and re-encodes it as XML), run it and copy its
 * output. If it throws and produced no output, an error XML is written instead, and the return
 * value is always 0. StartTaskMgr starts the scheduler, run, sync and maintenance threads once per
 * process, using a cached process id to detect a repeat call. CreateScript checks the user's
 * rights, builds script flags and asks TaskMgr to save the request as a script, returning the
 * response XML.
 */
using System;
using CVWebLibStandard;
using System.Diagnostics;
using AppMgrCppSharp;
using AppMsg;
using CommonMsg;
using TMMsgMsg;
using XmlManagedMsg;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using CV.WebServer.Services;
using System.Text;
using EvExternalCppSharp;
using GenericResp = TMMsgMsg.GenericResp;

namespace EvTaskMgrManaged
{
    public class ControlTask
    {
        /// <summary>
        /// Response of the last call on this instance; callers read it after ControlTaskMgr or
        /// StartTaskMgr return, since those methods do not return the XML themselves.
        /// </summary>
        public String OutputXml { get; protected set; }

        /// <summary>
        /// errorString is only used as the message when an exception is logged. The outcome is
        /// carried in OutputXml; the return value is 0 on every path.
        /// </summary>
        public int ControlTaskMgr(int commcellId,
            int localeId,
            int userId,
            long sequenceNumber,
            int messageType,
            string xml,
            string errorString,
            bool fromUpgrade,
            bool endUser,
            string connectionString,
            bool ignoreChecks)
        {
            bool isException = false;
            EvDebugStandardWrapper debug = Singleton.Logger;
            TaskMgr taskMgr = null;
            try
            {
                taskMgr = new TaskMgr()
                {
                    CommcellId = commcellId,
                    LocaleId = localeId,
                    UserId = userId,
                    SequenceNumber = Convert.ToString(sequenceNumber),
                    MessageType = messageType,
                    InputXML = xml,
                    FromUpgrade = fromUpgrade,
                    EndUser = endUser,
                    ConnectionString = connectionString,
                    ignoreChecks = ignoreChecks
                };
                taskMgr.ControlTaskMgr();
                OutputXml = taskMgr.OutputXML;
            }
            catch (Exception e)
            {
                debug.LogFunction("ControlTask.ControlTaskMgr", 0, "Exception : {0}", e.ToString());
                Util.LogException("ControlTask.ControlTaskMgr", 0, errorString, e);
                isException = true;
                // Output that TaskMgr produced before failing is kept; taskMgr is null when
                // construction itself threw, which leaves OutputXml null.
                OutputXml = taskMgr?.OutputXML;
            }

            // The generic error XML is written only when there was an exception and no output to
            // return.
            if (isException && String.IsNullOrEmpty(OutputXml))
            {
                PopulateErrorMsg(messageType);
            }

            return 0;
        }

        /// <summary>
        /// Same flow as the XML overload, but TaskMgr receives both the raw buffer and an XML form
        /// of it.
        /// </summary>
        public int ControlTaskMgr(int commcellId,
            int localeId,
            int userId,
            long sequenceNumber,
            int messageType,
            byte[] binaryBuffer,
            string errorString,
            bool fromUpgrade,
            bool endUser,
            string connectionString,
            bool ignoreChecks)
        {
            bool isException = false;
            EvDebugStandardWrapper debug = Singleton.Logger;
            TaskMgr taskMgr = null;
            try
            {
                taskMgr = new TaskMgr()
                {
                    CommcellId = commcellId,
                    LocaleId = localeId,
                    UserId = userId,
                    SequenceNumber = Convert.ToString(sequenceNumber),
                    MessageType = messageType,
                    InputBuffer = binaryBuffer,
                    FromUpgrade = fromUpgrade,
                    EndUser = endUser,
                    ConnectionString = connectionString,
                    ignoreChecks = ignoreChecks,
                };

                // Decoding runs inside the try block, so a buffer that cannot be decoded ends in
                // the same error handling as a failing TaskMgr.
                object decodedObj = new CVBinaryDecoder().UnserializeObject(binaryBuffer);
                taskMgr.InputXML = XMLEncoder.encode(decodedObj);

                taskMgr.ControlTaskMgr();
                OutputXml = taskMgr.OutputXML;
            }
            catch (Exception e)
            {
                debug.LogFunction("ControlTask.ControlTaskMgr", 0, "Exception : {0}", e.ToString());
                Util.LogException("ControlTask.ControlTaskMgr", 0, errorString, e);
                isException = true;
                OutputXml = taskMgr?.OutputXML;
            }

            if (isException && String.IsNullOrEmpty(OutputXml))
            {
                PopulateErrorMsg(messageType);
            }

            return 0;
        }

        /// <summary>
        /// Starts the task manager's worker threads unless this process already did so. The current
        /// process id is stored in the platform cache value nWebServerPid_Scheduler before any
        /// thread starts, so a second call in the same process finds its own id and returns without
        /// starting duplicates. Both paths set OutputXml to a GenericResp with errorCode 0.
        /// </summary>
        public void StartTaskMgr()
        {
            CVWebLibStandard.EvDebugStandardWrapper debug = Singleton.Logger;
            int currentProcessId = Process.GetCurrentProcess().Id;
            var platformInfo = new AppMgrCppSharp.CVPlatformInfoCppSharp();
            uint nWebServerPid_Scheduler = 0;
            platformInfo.getValue("__Cache", "nWebServerPid_Scheduler", ref nWebServerPid_Scheduler);

            GenericResp pResp = new GenericResp { errorCode = 0 };
            if (currentProcessId == (int)nWebServerPid_Scheduler)
            {
                debug.LogFunction(0x00000004, "TaskScheduleAgent.StartTaskRunAgent", 0x00000000, "Not processing request to initialize Taskmanager threads since its already done.");
                OutputXml = XMLEncoder.encode(pResp);
                return;
            }

            platformInfo.setValue("__Cache", "nWebServerPid_Scheduler", (uint)currentProcessId);

            debug.LogFunction("TaskScheduleAgent.StartTaskRunAgent", 0x00000000, "-----------------------------------------------------");
            debug.LogFunction("TaskScheduleAgent.StartTaskRunAgent", 0x00000000, "Task Manager Starting");
            debug.LogFunction("TaskScheduleAgent.StartTaskRunAgent", 0x00000000, "-----------------------------------------------------");

            TaskScheduleAgent taskScheduleAgent = new TaskScheduleAgent();
            TaskRunAgent taskRunAgent = new TaskRunAgent();
            TaskSyncAgent taskSyncAgent = new TaskSyncAgent();

            // These threads keep the default IsBackground of false, so they keep the process
            // alive; only the edge-drive maintenance thread below is marked as background.
            Thread scheduleThread = new Thread(taskScheduleAgent.TaskScheduleWork);
            scheduleThread.Start();

            Thread continuousScheduleThread = new Thread(taskScheduleAgent.ContinuousTaskScheduleWork);
            continuousScheduleThread.Start();

            Thread liveSyncScheduleThread = new Thread(taskScheduleAgent.LiveSyncTaskScheduleWork);
            liveSyncScheduleThread.Start();

            Thread vsaLiveSyncScheduleThread = new Thread(taskScheduleAgent.vsaLiveSyncTaskScheduleWork);
            vsaLiveSyncScheduleThread.Start();

            Thread runThread = new Thread(taskRunAgent.TaskRunAgentWork);
            runThread.Start();

            // The sync agent thread is started only when isSyncFeatureEnabled allows it.
            if (isSyncFeatureEnabled())
            {
                Thread syncThread = new Thread(taskSyncAgent.TaskSyncAgentWork);
                syncThread.Start();
            }

            var taskEdgeDriveMaintenance = new Thread(TaskEdgeDriveMaintenance.WorkerThread) { IsBackground = true };
            taskEdgeDriveMaintenance.Start();

            // Server operations run synchronously on the calling thread, after the agent threads
            // have started and before the maintenance thread is launched.
            AdminServerOperation.PerformServerOperations();
            new Thread(TaskMaintenanceAgent.DoMaintenance).Start();

            pResp = new GenericResp { errorCode = 0 };
            OutputXml = XMLEncoder.encode(pResp);
        }

        /// <summary>
        /// Reads the CommServe registry value bEnableSyncFeature; an empty result counts as not set
        /// and leaves the feature enabled, while a set value enables it only if it is exactly "1".
        /// Examples: empty gives true, "1" gives true, "0" or "true" gives false.
        /// </summary>
        public static bool isSyncFeatureEnabled()
        {
            bool isSyncFeatureEnabled = true;
            string eSyncEnabledInCSDB = Util.readRegistry(Util.getFocus(), @"CommServe", "bEnableSyncFeature");
            if (eSyncEnabledInCSDB != string.Empty)
            {
                isSyncFeatureEnabled = eSyncEnabledInCSDB.Equals("1");
            }
            return isSyncFeatureEnabled;
        }

        /// <summary>
        /// Replaces OutputXml with an error XML; create-task and modify-task requests get one error
        /// code and every other message type gets another.
        /// </summary>
        private void PopulateErrorMsg(int messageType)
        {
            var tmpError = new Error();
            tmpError.ErrorCode = 587203991;

            if (messageType == (int)TagType.TAG_TMMSG_CREATETASKREQ
                || messageType == (int)TagType.TAG_TMMSG_MODIFYTASKREQ)
            {
                tmpError.ErrorCode = 587204001;
            }

            OutputXml = tmpError.GetErrorXML();
        }

        /// <summary>
        /// Saves a task request as a script and returns the response XML. The request XML is first
        /// rewritten by an entity-type traversal and entity ids are converted to names; then the
        /// user's rights are checked, script flags are built, and TaskMgr.CreateScript writes the
        /// script. A non-zero result from any step returns a GenericResp with that code and
        /// errorString; success returns a CreateTaskResp with taskId 0.
        /// </summary>
        public string CreateScript(SaveAsScriptReq req)
        {
            const string functionName = "ControlTask.CreateScript";
            TaskMgr control = new TaskMgr();
            // Default batch mode, replaced by scriptObj.overWrite when that field is set.
            int efBatchMode = 3;
            int flags = 0;
            var entityTypeHandler = new EntityTypeHandler();

            // The traversal result is encoded back to XML before entity ids are replaced by names,
            // so the tag-type check and TaskMgr below see the rewritten request.
            var node = XMLTraverse.Traverse(req.xmlReq, entityTypeHandler, null, true, false);
            req.xmlReq = XMLEncoder.encode(node);
            Util util = new Util();
            req.xmlReq = util.ConvertEntityIdToName(req.xmlReq);
            int result = 0;
            string errorString = "";
            EvDebugStandardWrapper debug = Singleton.Logger;
            var tmReq = new CreateTaskReq();
            var evUtil = new AppMgrCppSharp.EVEventCppSharp();
            String xml_;
            var loc = req.localeId;
            var user = req.user;
            bool userError = false;

            using (EvSecurityCheckManagedCppSharp security = new EvSecurityCheckManagedCppSharp(loc))
            {
                // The user must be allowed to save scripts for and browse the target client;
                // otherwise the security layer's response text becomes the error message.
                if (!security.usercanSaveAsScriptAndBrowse((ulong)user.userId, (ulong)req.scriptObj.clientId))
                {
                    result = 587204594;//[ClWebSecurity_InsufficientPrivieges]
                    debug.LogFunction(1, functionName, 0, "User [%lu] has only view cap on client [%d] can't browse", user.userId, req.scriptObj.clientId);
                    
                    errorString = security.getResponseString();
                    userError = true;
                }
                else if(util.GetGlobalParam("bAllowSaveAsScriptForAdminOnly", false, "CreateScript", 257))
                {
                    if (!security.canManageCommServe((int)user.userId, 2))
                     {
                         debug.LogFunction(1, functionName, 0, "The User does not have previledge to do Save as Script");
                         result = 587204607; //[ClWebSecurity_Denied]
                         evUtil.evPrintf((uint)result, ref errorString, 1024,loc);
                         userError = true;
                    }
                 }
            }

            // After a rights failure nothing is written and the error result falls through to the
            // response below.
            if (!userError)
            {
                // Bit 0 of flags selects execute mode (1) over submit mode (0); an unset mode
                // leaves flags at 0, which is submit. Bit 1 (value 2) marks a Unix client.
                // Example: execute on Unix gives 1 | 2 = 3.
                if (req.scriptObj.ismodeSet)
                {
                    if (req.scriptObj.mode == RunMode.EV_RUNMODE_SUBMIT)
                    {
                        flags = 0;
                    }
                    else if (req.scriptObj.mode == RunMode.EV_RUNMODE_EXECUTE)
                    {
                        flags = 1;
                    }
                }
                else
                {
                    debug.LogFunction(1, functionName, 0, "Error. Failed to get script flags");
                }
                if (req.scriptObj.isbUnixSet)
                {
                    if (req.scriptObj.bUnix)
                    {
                        flags = flags | 2;
                    }
                }
                else
                {
                    debug.LogFunction(1, functionName, 0, "bUnix is false. It is non UNIX.");
                }
                // Single sign-on login is rejected for Unix clients before any script is written,
                // with a generic error code.
                if (req.scriptObj.isbUnixSet && req.scriptObj.bUnix && req.scriptObj.isuserCreationSet && req.scriptObj.userCreation == UserPasswordCreation.EV_SAVEASSCRIPT_SECURECLOGIN)
                {
                    // UNIX client that got "Single Sign option".
                    debug.LogFunction(1, functionName, 0, $"Could not generate save as script. Login using \"Single Sign on\" option is not valid for unix clients. Please save script on windows client to enable login using \"Single Sign on\" ");
                    errorString = $"Could not generate save as script. Login using \"Single Sign on\" option is not valid for unix clients. Please save script on windows client to enable login using \"Single Sign on\" ";
                    result = 587204032; // Generic Error
                }
                else
                {
                    // Windows client with "Single Sign on" option and "UNIX client with/without don't store password option"
                    if (req.scriptObj.isoverWriteSet)
                    {
                        efBatchMode = req.scriptObj.overWrite;
                    }
                    // A create-task request is decoded, marked as initiated from JAVASCRIPT and
                    // re-encoded, so the saved script carries that origin; other request types are
                    // passed through unchanged.
                    var xmlType = XMLDecoder.getTagType(req.xmlReq);
                    if (xmlType is TagType && ((TagType)xmlType) == TagType.TAG_TMMSG_CREATETASKREQ)
                    {
                        XMLDecoder.ReadXml(req.xmlReq, tmReq);

                        if (tmReq?.taskInfo?.task != null)
                        {
                            tmReq.taskInfo.task.initiatedFrom = InitFromType.JAVASCRIPT;
                            req.xmlReq = XMLEncoder.encode(tmReq);
                        }
                    }

                    // A missing or empty user name and a missing password are passed as empty
                    // strings; the password bytes are decoded as UTF-8.
                    result = control.CreateScript(req.scriptObj.path, flags, efBatchMode, (int)req.scriptObj.clientId,
                        "", (int)user.userId,
                        string.IsNullOrEmpty(req.scriptObj?.scriptCredentials?.userName) ? "" : req.scriptObj?.scriptCredentials?.userName ,
                        req.scriptObj?.scriptCredentials?.password == null
                            ? "" 
                            : System.Text.Encoding.UTF8.GetString(req.scriptObj?.scriptCredentials?.password),
                        req.xmlReq, ref errorString, (int)req.scriptObj.userCreation);
                }
            }

            // result is non-zero when the rights check, the Unix single sign-on check or
            // TaskMgr.CreateScript failed.
            if (result != 0)
            {
                debug.LogFunction(1, functionName, 0, "Error in save as script");
                xml_ = XMLEncoder.encode(new GenericResp { errorCode = result, errorMessage = errorString });
            }
            else
            {
                debug.LogFunction(1, functionName, 0, "Save as script executed successfully");

                xml_ = XMLEncoder.encode(new CreateTaskResp { taskId = 0 });
            }

            return xml_;
        }
    }
}
