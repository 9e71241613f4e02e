// --- Including files
using System;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Linq;

// --- Packages included
using CV.WebServer.Handlers;
using Microsoft.EntityFrameworkCore;
using CV.WebServer.Services;

namespace EvTaskMgrManaged
{
    // --- Class Security 
    public class Security : CV.WebServer.Handlers.CVWebHandlerBase
    {

        #region Properties
        /// <summary>
        /// Static, so one logger obtained from Singleton.Logger is shared by every Security
        /// instance; each check below passes its own function name so log lines can be told apart.
        /// </summary>
        private static readonly CVWebLibStandard.EvDebugStandardWrapper _debug = Singleton.Logger;
        /// <summary>
        /// Text of the most recent denial, read by the caller after a false result. It is not reset
        /// when a check starts, so a message left by an earlier call on the same instance survives
        /// until overwritten, and the branches that fill it only when empty keep such a message.
        /// </summary>
        public string ErrorString { get; private set; } = null;
        /// <summary>
        /// Error code for the caller, 0 meaning none. CanCreateTask substitutes NO_RIGHTS_BROWSE
        /// only while this is still 0, so a code set by any earlier step, or by an earlier call on
        /// the same instance, takes precedence over the generic one.
        /// </summary>
        public int ErrorCode { get; private set; } = 0;
        /// <summary>
        /// When non-null it is forwarded as the uniqueId argument of every canRestore and
        /// canScheduleRestore call; when null an empty string is sent instead.
        /// </summary>
        public string MachineUID { get; set; }  = null;
        public string MachineUserName { get; set; } = null;
        /// <summary>
        /// Output of the restore checks. CanCreateTask sets it to CanOverwriteData | CanBrowse |
        /// CanFilterForOverwriteCheck before judging anything, and CanOverwriteCheck replaces it
        /// with the flags returned by canOverwriteData, or with CanOverwriteData alone for UNC
        /// restores. The caller reads it after CanCreateTask returns; with several restore
        /// associations it holds the result of the last overwrite check run.
        /// </summary>
        public EvExternalCppSharp.EvSecurityCheckManaged.RstOverwriteFlags canOverWrite { get; set; }

        #endregion

        #region Members
        /// <summary>
        /// Checks rights for changing an existing task by routing through the eight-argument
        /// CanCreateTask with modifyRequest true. That overload supplies OP_UNKNOWN as the
        /// operation type and no database context, so the overwrite check never runs on this path.
        /// modifyRequest changes the outcome only for schedule and DDB-maintenance policies, which
        /// then use canModifyPolicy instead of canUserSchedule, and for report tasks passed to
        /// CanUserScheduleWrapper. Any impersonated user found for a share restore is discarded.
        /// </summary>
        public bool CanModifyTask(TMMsgMsg.TaskInfo taskInfo, int userId, int localeId, bool endUser, XElement reqXml)
        {
            string function = "Security.CanModifyTask";
            int impersonatedUser = 0;
            return CanCreateTask(taskInfo, userId, localeId, endUser, reqXml, function, ref impersonatedUser, true);
        }
        /// <summary>
        /// Returns true only when appTypeId equals one of the apptypeIdValues members compared
        /// below, App_Last and App_FSArchiveDeleteSet included, and false for any other value.
        /// CanCreateTask uses it to decide whether a granted restore must also be screened for pre-
        /// and post-recovery commands.
        /// </summary>
        public bool isUnixFSIda(int appTypeId)
        {
            if (appTypeId ==  (int)EvExternalCppSharp.EvSecurityCheckManaged.ValidationArguments.apptypeIdValues.App_FSBackupSet ||
                appTypeId == (int)EvExternalCppSharp.EvSecurityCheckManaged.ValidationArguments.apptypeIdValues.App_MacFileSystem ||
                appTypeId == (int)EvExternalCppSharp.EvSecurityCheckManaged.ValidationArguments.apptypeIdValues.App_FSBackupSet ||
                appTypeId == (int)EvExternalCppSharp.EvSecurityCheckManaged.ValidationArguments.apptypeIdValues.App_AixFSBackupSet ||
                appTypeId == (int)EvExternalCppSharp.EvSecurityCheckManaged.ValidationArguments.apptypeIdValues.App_HpuxFSBackupSet ||
                appTypeId == (int)EvExternalCppSharp.EvSecurityCheckManaged.ValidationArguments.apptypeIdValues.App_AixFSBackupSet ||
                appTypeId == (int)EvExternalCppSharp.EvSecurityCheckManaged.ValidationArguments.apptypeIdValues.App_SunLinuxFSBackupSet ||
                appTypeId == (int)EvExternalCppSharp.EvSecurityCheckManaged.ValidationArguments.apptypeIdValues.App_FSQSnap ||
                appTypeId == (int)EvExternalCppSharp.EvSecurityCheckManaged.ValidationArguments.apptypeIdValues.App_LinuxFileSystem ||
                appTypeId == (int)EvExternalCppSharp.EvSecurityCheckManaged.ValidationArguments.apptypeIdValues.App_TruUnixFileSystem ||
                appTypeId == (int)EvExternalCppSharp.EvSecurityCheckManaged.ValidationArguments.apptypeIdValues.App_AttachmateUnixFileSystem ||
                appTypeId == (int)EvExternalCppSharp.EvSecurityCheckManaged.ValidationArguments.apptypeIdValues.App_Last ||
                appTypeId == (int)EvExternalCppSharp.EvSecurityCheckManaged.ValidationArguments.apptypeIdValues.App_FSArchiveDeleteSet)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Overload for callers that pass an operation type and optionally their own database
        /// context; it supplies a throw-away impersonatedUser and modifyRequest false.
        /// CheckCredentials enters here. Passing null for db makes the main overload fetch its own
        /// context and dispose it before returning.
        /// </summary>
        public bool CanCreateTask(TMMsgMsg.TaskInfo taskInfo, int userId, int localeId, bool endUser, XElement reqXml, string function, TMMsgMsg.TaskOpType opType, CommServDBORMContext db)
        {
            int impersonatedUser = 0;

            return CanCreateTask(taskInfo, userId, localeId, endUser, reqXml, function, opType, ref impersonatedUser, false, db);

        }

        /// <summary>
        /// Main rights check for creating or running a task, dispatched on taskInfo.task.taskType.
        /// Backup, backup-restore and replication tasks are judged subtask by subtask. Policy tasks
        /// are judged by policyType, report and health tasks through CanUserScheduleWrapper for
        /// each subtask, and log tasks by canManageReports. isRights starts false and only a
        /// granting branch makes it true, so any path that assigns nothing denies. On denial the
        /// reason is left in ErrorString and ErrorCode, and impersonatedUser receives the share
        /// owner's id when a restore comes from a share.
        /// </summary>
        public bool CanCreateTask(TMMsgMsg.TaskInfo taskInfo, int userId, int localeId, bool endUser, XElement reqXml, string function, TMMsgMsg.TaskOpType opType, ref int impersonatedUser, bool modifyRequest, CommServDBORMContext dbParam)
        {
            // Preferably take on db param for task mgr functions.
            using (EvExternalCppSharp.EvSecurityCheckManagedCppSharp securityCheck = new EvExternalCppSharp.EvSecurityCheckManagedCppSharp(localeId))
            {
                // Both native security wrappers are created per call for the given locale and
                // disposed when this method returns, so every getResponseString read that explains
                // a denial is taken from the same wrapper that made the failing call, inside this
                // block.
                using (EvExternalCppSharp.EvSecurityNewManagedCppSharp newSecurityCheck = new EvExternalCppSharp.EvSecurityNewManagedCppSharp(localeId))
                {
                    bool isRights = false;
                    CommServDBORMContext db = null;
                    bool dataContextCreatedInternally = false;
                    // A caller-supplied context is used as is and left open. Only a context
                    // obtained here through GetService is disposed in the finally block, and
                    // dataContextCreatedInternally records which case applies.
                    if (dbParam != null)
                    {
                        db = dbParam;
                    }
                    else
                    {
                        db = GetService<CommServDBORMContext>();
                        dataContextCreatedInternally = true;
                    }

                    // The task-manager data context is fetched on every call and is the one used
                    // for TM_SecurityCheckForTask and daGetStoragePolicyForUser; it is not
                    // disposed in this method.
                    ICVTMDataContext tmDB = GetService<ICVTMDataContext>();

                    try
                    {
                        bool bIsOutOfPlace = false;
                        int? opTypeInt = null;

                        // The operation type is converted once to a nullable int for
                        // TM_SecurityCheckForTask; OP_UNKNOWN from the modify path is passed
                        // through the same way as any other value.
                        opTypeInt = (int) opType;
                        XElement tmOut = reqXml;

                        // One response object is reused for every TM_SecurityCheckForTask decode
                        // made during this call.
                        TMMsgMsg.GenericResp resp = new TMMsgMsg.GenericResp();
                        // Declared outside the subtask and association loops and only ever set to
                        // true, so once any association has a UNC destination, every later
                        // CanOverwriteCheck in the same call receives true for it.
                        bool bUNCRestore = false;
                        // Default flags reported when no overwrite check runs, for example for a
                        // task with only backup subtasks or an operation type other than OP_BACKUP
                        // and OP_TASK_AUTH_ENCRYPT.
                        canOverWrite = EvExternalCppSharp.EvSecurityCheckManaged.RstOverwriteFlags.CanOverwriteData | EvExternalCppSharp.EvSecurityCheckManaged.RstOverwriteFlags.CanBrowse | EvExternalCppSharp.EvSecurityCheckManaged.RstOverwriteFlags.CanFilterForOverwriteCheck;

                        // Backup, backup-restore and replication tasks are judged subtask by
                        // subtask. If taskInfo.subTasks is empty the loop body never runs,
                        // isRights stays false and the call ends with NO_RIGHTS_BROWSE, provided
                        // ErrorCode is still 0.
                        if (taskInfo.task.taskType == TMMsgMsg.TaskType.TASK_BACKUP || taskInfo.task.taskType == TMMsgMsg.TaskType.TASK_BACKUP_RESTORE || taskInfo.task.taskType == TMMsgMsg.TaskType.TASK_REPLICATION)
                        {
                            foreach (TMMsgMsg.SubTaskInfo subTaskInfo in taskInfo.subTasks)
                            {
                                // Each subtask is judged on its own; the first one denied denies the task.
                                isRights = false;
                                // Each case must leave isRights true for the loop to go on; a
                                // break out of this switch with isRights still false ends the loop
                                // at the check after the switch.
                                switch (subTaskInfo.subTask.subTaskType)
                                {
                                    case TMMsgMsg.SubTaskType.SUBTASK_BACKUP:
                                        {
                                            // Virtual-server backup subtasks initiated from
                                            // QS_COMMSERV_INITFROM are granted without any lookup;
                                            // this break leaves the switch, not the subtask loop.
                                            if (taskInfo.task != null && taskInfo.task.initiatedFrom == TMMsgMsg.InitFromType.QS_COMMSERV_INITFROM && (int)subTaskInfo.subTask.operationType == (int)TMMsgMsg.TaskOperationType.TASK_OPERATION_VIRTUAL_SERVER_BACKUP)
                                            {
                                                isRights = true;
                                                break;
                                            }
                                            // Other backups use the database check: the whole
                                            // request XML, not just this subtask, is serialized,
                                            // TM_SecurityCheckForTask replaces the string with its
                                            // response XML, and ReadXml decodes that into resp. A
                                            // non-zero errorCode copies code and message to
                                            // ErrorCode and ErrorString and denies; zero grants.
                                            // The same pattern recurs below, in canModifyPolicy
                                            // and in canUserSchedule.
                                            tmOut = reqXml;
                                            string tmInOut = tmOut.ToString();
                                            tmDB.TM_SecurityCheckForTask(userId, localeId, opTypeInt, ref tmInOut, db);
                                            XmlManagedMsg.XMLDecoder.ReadXml(tmInOut, resp);
                                            _debug.LogFunction(2, function, 0, "TM_SecurityCheckForTask output [{0}]", tmInOut);

                                            if (resp.errorCode != 0)
                                            {
                                                ErrorCode = resp.errorCode;
                                                ErrorString = resp.errorMessage;
                                            }
                                            else
                                            {
                                                isRights = true;
                                            }
                                        }
                                        break;

                                    case TMMsgMsg.SubTaskType.SUBTASK_RESTORE:
                                        {
                                            // The restore branch first decides whose rights to
                                            // test. userIdToUse starts as the requesting user and
                                            // changes only when the first association names a
                                            // share; hasImpersonationProvided records that a share
                                            // id was present.
                                            int shareId = 0;
                                            int userIdToUse = userId;
                                            bool hasImpersonationProvided = false;

                                            if (taskInfo.associations != null && taskInfo.associations.Count > 0)
                                            {
                                                // Only associations[0] is looked at for a share id;
                                                // a missing or empty association list keeps shareId
                                                // 0, so no share handling takes place.
                                                shareId = taskInfo.associations[0].shareId;
                                                _debug.LogFunction(2, function, 0, "Request is for shareId [{0}]", shareId);
                                            }

                                            if (shareId > 0)
                                            {
                                                hasImpersonationProvided = true;
                                                // GetShareInfo returns the share owner's id and
                                                // rewrites associations[0] with the share's client,
                                                // subclient and app type. Example: shareId 7 owned
                                                // by user 42 gives userIdToUse 42 and
                                                // impersonatedUser 42; an owner id of 0 falls back
                                                // to the requesting userId and impersonatedUser is
                                                // left untouched. hasImpersonationProvided stays
                                                // true in both cases.
                                                userIdToUse = GetShareInfo(taskInfo, subTaskInfo, shareId);
                                                if (userIdToUse == 0)
                                                {
                                                    _debug.LogFunction(2, function, 0, "Invalid user id for share [{0}].  Using user id from request", shareId);
                                                    userIdToUse = userId;
                                                }
                                                else
                                                {
                                                    impersonatedUser = userIdToUse;
                                                }
                                            }

                                            // Check here if its power search restore
                                            if ((subTaskInfo.options != null && subTaskInfo.options.restoreOptions != null && subTaskInfo.options.restoreOptions.searchOption != null && subTaskInfo.options.restoreOptions.searchOption.powerSearchId > 0)
                                                || (int)subTaskInfo.subTask.operationType == (int)TMMsgMsg.TaskOperationType.TASK_OPERATION_PST_TO_PDB)
                                            {
                                                // For power search restore, get config capability
                                                if (!ValidateClientDataSecurity(taskInfo, userIdToUse, securityCheck))
                                                {
                                                    // Power-search restores and PST_TO_PDB operations
                                                    // are judged only by data-lock validation of every
                                                    // association for the effective user. On failure the
                                                    // switch is left with isRights false and ErrorString
                                                    // replaced by the wrapper's response text.
                                                    ErrorString = securityCheck.getResponseString();
                                                    break;
                                                }

                                                // CanRunPowerRestore is a constant true, so passing
                                                // the data-lock validation is the whole check for
                                                // these restores; no canRestore, overwrite or
                                                // pre/post-command check runs for them.
                                                isRights = CanRunPowerRestore();
                                                break;
                                            }
                                            else if (subTaskInfo.options != null && subTaskInfo.options.restoreOptions != null && subTaskInfo.options.restoreOptions.virtualServerRstOption != null
                                                     && subTaskInfo.options.restoreOptions.virtualServerRstOption.diskLevelVMRestoreOption != null
                                                     && subTaskInfo.options.restoreOptions.virtualServerRstOption.diskLevelVMRestoreOption.endUserVMRestore)
                                            {
                                                // End-user disk-level VM restores are also judged by
                                                // data-lock validation alone. A failure leaves
                                                // isRights false and keeps the ErrorString set
                                                // inside ValidateClientDataSecurity.
                                                if (ValidateClientDataSecurity(taskInfo, userIdToUse, securityCheck))
                                                {
                                                    isRights = true;
                                                    _debug.LogFunction(2, function, 0, "Skipping security check for VM level restore from Web console");
                                                }
                                                break;
                                            }

                                            // Every association is checked in turn and any failure
                                            // breaks out of the foreach. The break after the loop
                                            // then leaves the switch, so the canManageCommServe
                                            // check below is reached only when associations is
                                            // null. A non-null but empty list leaves isRights
                                            // false and denies the subtask.
                                            if (taskInfo.associations != null)
                                            {
                                                foreach (CvEntitiesMsg.GenericEntity genericEntity in taskInfo.associations)
                                                {
                                                    // Per-association values, recomputed for every
                                                    // entity. isMediaRestore marks a restore to another
                                                    // client or to another DB instance, destClientId is
                                                    // that target client's id (0 when there is none),
                                                    // instanceLevelRestore marks the DB-instance case,
                                                    // and useMapFile comes from fileOption.mapFiles.
                                                    bool isMediaRestore = false;
                                                    int destClientId = 0;
                                                    int destInstanceId = 0;
                                                    bool instanceLevelRestore = false; // Restore to a different instance
                                                    bool isDestinationEmpty = false;
                                                    bool useMapFile = false;

                                                    if (subTaskInfo.options != null && subTaskInfo.options.restoreOptions != null)
                                                    {
                                                        if (subTaskInfo.options.restoreOptions.destination != null)
                                                        {
                                                            // Example: an association on client 10 with
                                                            // destClient 12 gives destClientId 12 and
                                                            // isMediaRestore true; destClient 10, or no
                                                            // destClient at all, leaves destClientId 0 and
                                                            // isMediaRestore false.
                                                            if (subTaskInfo.options.restoreOptions.destination.destClient != null
                                                                && subTaskInfo.options.restoreOptions.destination.destClient.clientId != genericEntity.clientId)
                                                            {
                                                                destClientId = subTaskInfo.options.restoreOptions.destination.destClient.clientId;
                                                                isMediaRestore = true;
                                                            }
                                                            // For DB application types, a destination instance
                                                            // different from the association's own makes this an
                                                            // instance-level restore. The destination client and
                                                            // instance are then recorded and get their own
                                                            // canRestore check further down.
                                                            if ((
                                                                    AppMgrCppSharp.CvAppGroupCppSharp.isDBAppType(genericEntity.applicationId)
                                                                && (subTaskInfo.options.restoreOptions.destination.destinationInstance != null
                                                                && subTaskInfo.options.restoreOptions.destination.destinationInstance.instanceId != genericEntity.instanceId)))
                                                            {
                                                                destClientId = subTaskInfo.options.restoreOptions.destination.destClient.clientId;
                                                                instanceLevelRestore = true;
                                                                isMediaRestore = true;
                                                                destInstanceId = subTaskInfo.options.restoreOptions.destination.destinationInstance.instanceId;
                                                            }

                                                            // bIsOutOfPlace receives the destination's inPlace
                                                            // flag unchanged and reaches CanOverwriteCheck as
                                                            // its restoreToSameFolder argument.
                                                            // isDestinationEmpty is true when destPath is null
                                                            // or has no entries.
                                                            bIsOutOfPlace = subTaskInfo.options.restoreOptions.destination.inPlace;
                                                            isDestinationEmpty = (subTaskInfo.options.restoreOptions.destination.destPath == null || (subTaskInfo.options.restoreOptions.destination.destPath != null
                                                                                                                                                     && subTaskInfo.options.restoreOptions.destination.destPath.Count == 0));

                                                            // The UNC test applies only to a cross-client
                                                            // restore with exactly one destination path. It also
                                                            // requires that the request came from a share, or
                                                            // that the association's client is an edge client,
                                                            // or that the app type is a file system.
                                                            if (isMediaRestore && !isDestinationEmpty && subTaskInfo.options.restoreOptions.destination.destPath.Count == 1 && (
                                                                    hasImpersonationProvided || Util.isEdgeClient(genericEntity.clientId, db) ||
                                                                    AppMgrCppSharp.CvAppGroupCppSharp.isFileSystemAppType(genericEntity.applicationId)))
                                                            {
                                                                // For all Unix/Windows FS restores
                                                                // CS dest path will be formed here = MA staging path + dest path
                                                                // clientId passed down AC.Validate should be 0 explicitly, 
                                                                // so that a CS NPath will be generated regardless of whether impersonation is provided or not. If clientId is set
                                                                // and restore is an impersonated restore then a UNC path will be generated, thus causing security check failure
                                                                // If impersonation is not provided, path is created in MA staging folder and must always be a CS path.
                                                                //If UNC path, the Destination should be out of place always.
                                                                if (subTaskInfo.options.restoreOptions.destination.destPath[0].IndexOf("\\\\") != -1)
                                                                {
                                                                    // This is to handle the case to support UNC path restore from job results
                                                                    destClientId = 0;
                                                                    // Any occurrence of two consecutive backslash
                                                                    // characters in the single destination path counts
                                                                    // as UNC, for example \\server\share\dir.
                                                                    // destClientId, just zeroed, makes the canRestore
                                                                    // calls below see no separate destination client,
                                                                    // and bUNCRestore later makes CanOverwriteCheck
                                                                    // grant without querying overwrite rights.
                                                                    _debug.LogFunction(2, function, 0, "Marking out of place flag for UNC restores to true since its UNC restore for FS ida.");
                                                                    bUNCRestore = true;
                                                                }
                                                            }
                                                        }

                                                        if (subTaskInfo.options.restoreOptions.fileOption != null && subTaskInfo.options.restoreOptions.fileOption.mapFiles != null)
                                                        {
                                                            // useMapFile is read only when both fileOption and
                                                            // mapFiles exist; otherwise it stays false for this
                                                            // association.
                                                            useMapFile = subTaskInfo.options.restoreOptions.fileOption.mapFiles.useMapFile;
                                                        }
                                                    }

                                                    if ((subTaskInfo.options != null && subTaskInfo.options.restoreOptions != null &&
                                                         subTaskInfo.options.restoreOptions.volumeRstOption != null))
                                                    {
                                                        // We are still handling the BMR restore with data lock validation, in future we need to address this in same fashion as VM restores.
                                                        if (subTaskInfo.options.restoreOptions.volumeRstOption.volumeLevelRestoreType == TMMsgMsg.VolumeLevelRestoreType.bareMetalRecovery ||
                                                            subTaskInfo.options.restoreOptions.volumeRstOption.volumeLevelRestoreType == TMMsgMsg.VolumeLevelRestoreType.bareMetalRecoveryVM)
                                                        {
                                                            // Bare-metal recovery, of a machine or a VM, is
                                                            // judged by data-lock validation alone. The
                                                            // validation covers every association of the task
                                                            // and does not depend on the current one, so the
                                                            // first iteration decides: success sets isRights and
                                                            // continue moves on, failure breaks with isRights
                                                            // still false.
                                                            if (!ValidateClientDataSecurity(taskInfo, userIdToUse, securityCheck))
                                                                break;
                                                            isRights = true;
                                                            continue;
                                                        }
                                                    }
                                                    /*
                                                    * VMware has strict data security check, but any data security check for complete vm restores is already performed when CS-Clients-II feature is introduced. 
                                                    * All the users who had permission to view the vm/esx, will also have permission to perform operations on them.
                                                    * We are skipping premature security check for vmware here since, we will perform the client data security check 
                                                    * in RmReplicationPairAgent::Validate as part of fail over restore, or in CTreeInfoTable::validate, if the file
                                                    * level selections are passed.
                                                    */

                                                    // VM level restore vmGuid is Empty vmguid node not even present in UI flow for vm level restore. created check for it so in future we will not have
                                                    // any issues with respect to null pointer at the time of diff requests from UI and other clients
                                                    if (genericEntity.applicationId == (int)EvExternalCppSharp.EvSecurityCheckManaged.ValidationArguments.apptypeIdValues.App_VirtualServer
                                                        && (subTaskInfo.options != null && subTaskInfo.options.restoreOptions != null && subTaskInfo.options.restoreOptions.virtualServerRstOption != null && subTaskInfo.options.restoreOptions.virtualServerRstOption.fileLevelVMRestoreOption != null
                                                        && !string.IsNullOrEmpty(subTaskInfo.options.restoreOptions.virtualServerRstOption.fileLevelVMRestoreOption.vmGuid)))
                                                    {
                                                        // File-level restores from a virtual-server backup
                                                        // that carry a vmGuid are judged by task-wide
                                                        // data-lock validation alone. On failure the loop
                                                        // ends with isRights as it was, which is false
                                                        // unless an earlier association granted.
                                                        if (!ValidateClientDataSecurity(taskInfo, userIdToUse, securityCheck))
                                                            break;
                                                        isRights = true;
                                                    }
                                                    else
                                                    {
                                                        // useImpersonation and uniqueId are the same for
                                                        // every association of this subtask and are
                                                        // forwarded to each canRestore call; uniqueId is
                                                        // MachineUID or an empty string.
                                                        bool useImpersonation = false;
                                                        if (subTaskInfo.options.restoreOptions.impersonation != null)
                                                            useImpersonation = subTaskInfo.options.restoreOptions.impersonation.useImpersonation;

                                                        string uniqueId = "";
                                                        if (MachineUID != null)
                                                        {
                                                            uniqueId = MachineUID;
                                                        }

                                                        if ((shareId > 0) && isMediaRestore)
                                                        {
                                                            // Share restore to another client: the share owner,
                                                            // userIdToUse, must be able to restore the source
                                                            // association with no destination client. Only then
                                                            // does the destination check below run.
                                                            isRights = securityCheck.canRestore(userIdToUse, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL, genericEntity.clientId,
                                                                                                genericEntity.applicationId, genericEntity.instanceId, genericEntity.backupsetId, 0,
                                                                                                genericEntity.subclientId, true, false, // Cluster client OOP for browse check when instance level restore
                                                                                                useImpersonation, uniqueId);
                                                            if (!isRights)
                                                            {
                                                                ErrorString = securityCheck.getResponseString();
                                                                break;
                                                            }

                                                            //Now Perform the Oop security check on Source client on behalf of Impersonated User
                                                            if (destClientId > 0)
                                                            {
                                                                // The second check runs for the requesting userId,
                                                                // not the share owner, against the destination
                                                                // client, which is passed as both the client and the
                                                                // destination. Its result replaces isRights.
                                                                // Example: owner 42, caller 5, destination client 12
                                                                // gives canRestore(42, source client) and then
                                                                // canRestore(5, client 12).
                                                                isRights = securityCheck.canRestore(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL, destClientId,
                                                                                                    genericEntity.applicationId, genericEntity.instanceId, genericEntity.backupsetId, destClientId,
                                                                                                    genericEntity.subclientId, false, false, // Cluster client OOP for browse check when instance level restore
                                                                                                    useImpersonation, uniqueId);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Ordinary restore: a single canRestore for
                                                            // userIdToUse on the association. destClientId and
                                                            // isMediaRestore describe a cross-client target and
                                                            // endUser is forwarded unchanged.
                                                            isRights = securityCheck.canRestore(userIdToUse, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL, genericEntity.clientId,
                                                                                                genericEntity.applicationId, genericEntity.instanceId, genericEntity.backupsetId, destClientId,
                                                                                                genericEntity.subclientId, isMediaRestore, endUser, // Cluster client OOP for browse check when instance level restore
                                                                                                useImpersonation, uniqueId);

                                                            if (instanceLevelRestore && isMediaRestore)
                                                            {
                                                                // A DB restore to another instance must also pass a
                                                                // check on the destination client and instance, and
                                                                // &= requires both to pass. isMediaRestore is always
                                                                // true inside this branch, so the !isMediaRestore
                                                                // argument is false.
                                                                isRights &= securityCheck.canRestore(userIdToUse, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL, destClientId,
                                                                                                    genericEntity.applicationId, destInstanceId, 0,
                                                                                                    destClientId, 0,
                                                                                                    !isMediaRestore, endUser, // Cluster client OOP for browse check when instance level restore
                                                                                                    useImpersonation, uniqueId);
                                                            }
                                                        }

                                                        // A denial from any canRestore path records the
                                                        // wrapper's response text and ends the association
                                                        // loop.
                                                        if (!isRights)
                                                        {
                                                            ErrorString = securityCheck.getResponseString();
                                                            break;
                                                        }

                                                        // Check overwrite rights
                                                        if (opType == TMMsgMsg.TaskOpType.OP_BACKUP || opType == TMMsgMsg.TaskOpType.OP_TASK_AUTH_ENCRYPT)
                                                        {
                                                            // Overwrite rights are consulted only for OP_BACKUP
                                                            // and OP_TASK_AUTH_ENCRYPT; other operation types,
                                                            // OP_UNKNOWN from the modify path included, skip
                                                            // this. bIsOutOfPlace is passed as
                                                            // restoreToSameFolder and isMediaRestore as
                                                            // outOfPlace. The shared bUNCRestore flag lets
                                                            // CanOverwriteCheck grant without any native query.
                                                            isRights = CanOverwriteCheck(userId, opType, securityCheck, bIsOutOfPlace, isDestinationEmpty, useMapFile, genericEntity, isMediaRestore, destClientId, bUNCRestore);
                                                            if (!isRights)
                                                                break;
                                                        }

                                                        //SQLVSS smart scan is not supported for UNIX File system ida's. To avoid issues due to mismatched associations, we need to block the pre/post job and smart scan restores.
                                                        if (isRights && isUnixFSIda(genericEntity.applicationId) && securityCheck.getLastCapabilityId() == 24 &&
                                                            subTaskInfo.options != null && subTaskInfo.options.commonOpts != null && subTaskInfo.options.commonOpts.prePostOpts != null)
                                                        {

                                                            // Reached only for a granted restore of a listed
                                                            // Unix file-system app type, whose last capability
                                                            // id reported by securityCheck is 24, with pre/post
                                                            // options present. A non-empty pre- or post-recovery
                                                            // command then denies the subtask.
                                                            if (!string.IsNullOrEmpty(subTaskInfo.options.commonOpts.prePostOpts.postRecoveryCommand) || !string.IsNullOrEmpty(subTaskInfo.options.commonOpts.prePostOpts.preRecoveryCommand))
                                                            {
                                                                isRights = false;
                                                                AppMgrCppSharp.EVEventCppSharp evEvent = new AppMgrCppSharp.EVEventCppSharp();
                                                                string errorMessage = "";
                                                                // The denial text is a localized message fetched by
                                                                // numeric id for localeId, with 1024 passed as the
                                                                // size argument of evPrintf; it replaces any earlier
                                                                // ErrorString.
                                                                evEvent.evPrintf(587204898u, ref errorMessage, 1024u, localeId);
                                                                ErrorString = errorMessage;
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                                // This break leaves the SUBTASK_RESTORE case once
                                                // all associations are done or one has failed.
                                                break;
                                            }// end of foreach loop
                                        }
                                        //CommServe restore will have empty association list
                                        isRights = securityCheck.canManageCommServe(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL);
                                        break;

                                    case TMMsgMsg.SubTaskType.SUBTASK_AUXCOPY:
                                    case TMMsgMsg.SubTaskType.SUBTASK_ADMIN:
                                        {
                                            // Auxiliary-copy and admin subtasks are dispatched on
                                            // their operation type. After the inner switch, a
                                            // denied scheduled-archiving request gets one more
                                            // chance, and any denial still without a message takes
                                            // the wrapper's response text.
                                            TMMsgMsg.TaskOperationType opTypeVal = subTaskInfo.subTask.operationType;
                                            switch (opTypeVal)
                                            {
                                                case TMMsgMsg.TaskOperationType.TASK_ADMIN_REPORT:
                                                case TMMsgMsg.TaskOperationType.EV_SCHED_REPORT:
                                                case TMMsgMsg.TaskOperationType.TASK_OPERATION_EMSQL_RUN_SCHEDULED_REPORT:
                                                    // TASK_ADMIN_REPORT and scheduled-report runs whose
                                                    // webReportOption.reportType equals "CustomReports",
                                                    // compared case-insensitively, are tried first with
                                                    // canExecuteCustomReport. If that grants, the break
                                                    // leaves the inner switch; if it denies, the general
                                                    // report checks below decide.
                                                    if ((int)TMMsgMsg.TaskOperationType.TASK_ADMIN_REPORT == (int)subTaskInfo.subTask.operationType
                                                        || (int)TMMsgMsg.TaskOperationType.TASK_OPERATION_EMSQL_RUN_SCHEDULED_REPORT == (int)subTaskInfo.subTask.operationType)
                                                    {
                                                        if (subTaskInfo.options != null && subTaskInfo.options.adminOpts != null && subTaskInfo.options.adminOpts.reportOption != null
                                                            && subTaskInfo.options.adminOpts.reportOption.webReportOption != null
                                                            && string.Compare(subTaskInfo.options.adminOpts.reportOption.webReportOption.reportType, "CustomReports", true) == 0)
                                                        {
                                                            // Execute Custom Report...
                                                            TMMsgMsg.WebReportOption webReport = subTaskInfo.options.adminOpts.reportOption.webReportOption;
                                                            // Values outside the Int16 range, -32768 to 32767,
                                                            // make Convert.ToInt16 throw. Nothing in this method
                                                            // catches the exception; the finally block still
                                                            // runs before it propagates.
                                                            Int16 reportId = Convert.ToInt16(webReport.reportId);
                                                            _debug.LogFunction(2, function, 0, "Calling canExecuteCustomReport for userId [{0}] reportType [{1}] reportId [{2}]", userId, webReport.reportType, webReport.reportId);
                                                            isRights = newSecurityCheck.canExecuteCustomReport(userId, reportId);
                                                            if (isRights) //If it succeeds just break out..
                                                                break;
                                                        }
                                                    }
                                                    // General report path: canManageReports first, and
                                                    // for EV_SCHED_REPORT only, a denial is retried with
                                                    // canAdministerAdminSchedule. ErrorString is taken
                                                    // from the wrapper after the retry whether or not
                                                    // the retry granted.
                                                    isRights = securityCheck.canManageReports(userId, 0);
                                                    if (!isRights)
                                                    {
                                                        if ((int)subTaskInfo.subTask.operationType == (int)TMMsgMsg.TaskOperationType.EV_SCHED_REPORT)
                                                        {
                                                            isRights = securityCheck.canAdministerAdminSchedule(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL);
                                                        }
                                                        ErrorString = securityCheck.getResponseString();
                                                    }
                                                    break;

                                                // External notification e-mail: every association's
                                                // workflowId must pass canExecuteWorkflow, and
                                                // workflows are consulted only when associations is
                                                // null. If both are null nothing assigns isRights
                                                // and the subtask is denied. The breaks inside leave
                                                // only the foreach.
                                                case TMMsgMsg.TaskOperationType.TASK_OPERATION_EXTERNAL_NOTIFICATION_EMAIL:
                                                    if (taskInfo.associations != null)
                                                    {
                                                        foreach (CvEntitiesMsg.GenericEntity genericEntity in taskInfo.associations)
                                                        {
                                                            isRights = securityCheck.canExecuteWorkflow(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL, (int)genericEntity.workflowId);
                                                            if (!isRights)
                                                            {
                                                                ErrorString = securityCheck.getResponseString();
                                                                break;
                                                            }
                                                        }
                                                    }
                                                    else if (taskInfo.workflows != null)
                                                    {
                                                        foreach (TMMsgMsg.workflowAssociation workflowAssoc in taskInfo.workflows)
                                                        {
                                                            isRights = securityCheck.canExecuteWorkflow(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL, (int)workflowAssoc?.workflow?.workflowId);
                                                            if (!isRights)
                                                            {
                                                                ErrorString = securityCheck.getResponseString();
                                                                break;
                                                            }
                                                        }
                                                    }
                                                    break;

                                                // Archive, aging, reconciliation, summary,
                                                // move-data-set, content-index and deletion
                                                // operations share this case; the condition below
                                                // decides which of them get the per-association
                                                // storage-policy check.
                                                case TMMsgMsg.TaskOperationType.TASK_OPERATION_SCHEDULED_ARCHIVING:
                                                case TMMsgMsg.TaskOperationType.TASK_OPERATION_RECONCILIATION:
                                                case TMMsgMsg.TaskOperationType.TASK_OPERATION_AGING:
                                                case TMMsgMsg.TaskOperationType.TASK_OPERATION_ADV_AGING:
                                                case TMMsgMsg.TaskOperationType.TASK_OPERATION_SUMMARY_GEN:
                                                case TMMsgMsg.TaskOperationType.TASK_OPERATION_MOVE_DATA_SET:
                                                case TMMsgMsg.TaskOperationType.TASK_OPERATION_CI:
                                                case TMMsgMsg.TaskOperationType.TASK_OPERATION_EMSQL_DELETE_RETENTION:
                                                case TMMsgMsg.TaskOperationType.TASK_OPERATION_AGE_OR_DELETE_DATA:
                                                    {
                                                        //For sub client based content indexing done on Onedrive clients instead of doing any data lock check allow the call, internal calls will take care of all these checks.
                                                        //Also adding this exemption as the web request for this TM_OPERATION_X doesn't contain any associations thus this working.  
                                                        if ((int)subTaskInfo.subTask.operationType != (int)TMMsgMsg.TaskOperationType.TASK_OPERATION_AGE_OR_DELETE_DATA
                                                            && (int)subTaskInfo.subTask.operationType != (int)TMMsgMsg.TaskOperationType.TASK_OPERATION_EMSQL_DELETE_RETENTION
                                                            && !((int)subTaskInfo.subTask.operationType == (int)TMMsgMsg.TaskOperationType.TASK_OPERATION_CI
                                                                && subTaskInfo?.options?.adminOpts?.contentIndexingOption?.subClientBasedAnalytics == true))
                                                        {
                                                            // With associations present, each non-excluded one
                                                            // needs LOCATION_DAP permission on its storage
                                                            // policy. Example: policy 3 marked exclude and
                                                            // policy 8 not, so policy 3 is skipped and policy 8
                                                            // decides. If every association is excluded or the
                                                            // list is empty, nothing assigns isRights and the
                                                            // subtask is denied. The break after the loop leaves
                                                            // the inner switch.
                                                            if (taskInfo.associations != null)
                                                            {
                                                                foreach (CvEntitiesMsg.GenericEntity genericEntity in taskInfo.associations)
                                                                {
                                                                    if (genericEntity.flags != null && genericEntity.flags.exclude)
                                                                    {
                                                                        _debug.LogFunction(5, function, 0, "Skipping security check on excluded association [{0}]", genericEntity.storagePolicyId);
                                                                        continue;
                                                                    }
                                                                    // The permission comes from the second wrapper, so
                                                                    // on denial its own response text is used, not the
                                                                    // one from securityCheck.
                                                                    isRights = newSecurityCheck.hasPermissionForUserOnEntity((int)EvExternalCppSharp.EvPermManagedUtility.PermRelAppIDs.LOCATION_DAP, userId, (int)EvExternalCppSharp.EvPermManagedUtility.EntityTypeAppIDs.STORAGE_POLICY, genericEntity.storagePolicyId);
                                                                    if (!isRights)
                                                                    {
                                                                        ErrorString = newSecurityCheck.getResponseString();
                                                                        break;
                                                                    }
                                                                }
                                                                break;
                                                            }
                                                            else
                                                            {
                                                                // Without associations, the operation needs
                                                                // canAdministerAdminSchedule instead.
                                                                isRights = securityCheck.canAdministerAdminSchedule(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL);
                                                                break;
                                                            }
                                                        }

                                                        // Only the exempted operations reach here. A
                                                        // content-index run whose crawlType is eManualCrawl
                                                        // is judged by the CTYPE_ADMIN_EDIT_CITASK
                                                        // capability alone; deletion and retention
                                                        // operations, and other subclient-based
                                                        // content-index runs, go to the database check with
                                                        // the whole request XML.
                                                        if ((int)subTaskInfo.subTask.operationType == (int)TMMsgMsg.TaskOperationType.TASK_OPERATION_CI && subTaskInfo != null
                                                            && subTaskInfo?.options?.adminOpts?.contentIndexingOption?.crawlType == TMMsgMsg.CrawlType.eManualCrawl)
                                                        {
                                                            isRights = securityCheck.userHasCapability((uint)userId, (uint)EvExternalCppSharp.EvSecurityCheckManaged.CapabilityType.CTYPE_ADMIN_EDIT_CITASK);
                                                            break;
                                                        }

                                                        // TASK_OPERATION_EMSQL_DELETE_RETENTION, TASK_OPERATION_AGE_OR_DELETE_DATA need TM_OPERATION_X support, hence not moved out for simplified security check
                                                        tmOut = reqXml;
                                                        string tmInOut = tmOut.ToString();
                                                        tmDB.TM_SecurityCheckForTask(userId, localeId, opTypeInt, ref tmInOut, db);
                                                        XmlManagedMsg.XMLDecoder.ReadXml(tmInOut, resp);
                                                        _debug.LogFunction(2, function, 0, "TM_SecurityCheckForTask output [{0}]", tmInOut);

                                                        if (resp.errorCode != 0)
                                                        {
                                                            ErrorCode = resp.errorCode;
                                                            ErrorString = resp.errorMessage;
                                                        }
                                                        else
                                                        {
                                                            isRights = true;
                                                        }
                                                    }
                                                    break;

                                                case TMMsgMsg.TaskOperationType.TASK_OPERATION_EXCHANGE_PUBLIC_FOLDER_SYNC:

                                                    // For public-folder sync, tasks from any other
                                                    // origin need canManageCommServe.
                                                    if (taskInfo.task != null && taskInfo.task.initiatedFrom == TMMsgMsg.InitFromType.QS_COMMSERV_INITFROM)
                                                    {
                                                        // some of the default system schedules are created with initiated from as QS_COMMSERV_INITFROM. So we can not rely on the security check, so added the condition of initiated from type
                                                        isRights = true;
                                                    }
                                                    else
                                                    {
                                                        isRights = securityCheck.canManageCommServe(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL);
                                                    }
                                                    break;

                                                case TMMsgMsg.TaskOperationType.TASK_OPERATION_EMSQL_AUTOMATED_DATA_LOADING:
                                                    // This is initiated on TMTASKS_PLUGIN_AGENT
                                                    // any user can perform the system generated Automated Data Load schedules

                                                    // VM provisioning DAL Config

                                                    if (subTaskInfo.options != null && subTaskInfo.options.adminOpts != null && subTaskInfo.options.adminOpts.vmProvisioningOption != null
                                                        && subTaskInfo.options.adminOpts.vmProvisioningOption.virtualMachineOption != null
                                                        && subTaskInfo.options.adminOpts.vmProvisioningOption.virtualMachineOption.First() != null
                                                        && subTaskInfo.options.adminOpts.vmProvisioningOption.virtualMachineOption.First().oneTouchResponse != null
                                                        && subTaskInfo.options.adminOpts.vmProvisioningOption.virtualMachineOption.First().oneTouchResponse.csinfo != null
                                                        && subTaskInfo.options.adminOpts.vmProvisioningOption.virtualMachineOption.First().oneTouchResponse.csinfo.creds != null
                                                        && subTaskInfo.options.adminOpts.vmProvisioningOption.virtualMachineOption.First().oneTouchResponse.csinfo.creds.userName != null)
                                                    {
                                                        // Automated data loading is checked only when the
                                                        // first virtualMachineOption carries credentials
                                                        // with a user name. Each association's client, app
                                                        // type and backupset are then checked with canRunVMe
                                                        // for that user name rather than userId, stopping at
                                                        // the first denial. Without such a user name nothing
                                                        // is checked and the subtask is denied.
                                                        string userName = subTaskInfo.options.adminOpts.vmProvisioningOption.virtualMachineOption.First().oneTouchResponse.csinfo.creds.userName;

                                                        foreach (CvEntitiesMsg.GenericEntity entityInfo in taskInfo.associations)
                                                        {
                                                            int dcClientId = entityInfo.clientId;
                                                            int dcAgentId = entityInfo.applicationId;
                                                            // Negative backupset ids are sent as 0; for example
                                                            // -1 becomes 0 and 15 stays 15.
                                                            int backupsetId = entityInfo.backupsetId > 0 ? entityInfo.backupsetId : 0;
                                                            isRights = securityCheck.canRunVMe(userName, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL, dcClientId, dcAgentId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EmSqlTaskTypes.EMSQL_AUTOMATED_DATA_LOADING, backupsetId);
                                                            if (isRights == false)
                                                                break;
                                                        }
                                                    }
                                                    break;

                                                // Global filter list requests always go to the
                                                // database check with the whole request XML.
                                                case TMMsgMsg.TaskOperationType.TASK_OPERATION_GET_GLOBAL_FILTER_LIST:
                                                    tmOut = reqXml;
                                                    string tmInOut1 = tmOut.ToString();
                                                    tmDB.TM_SecurityCheckForTask(userId, localeId, opTypeInt, ref tmInOut1, db);
                                                    XmlManagedMsg.XMLDecoder.ReadXml(tmInOut1, resp);
                                                    _debug.LogFunction(2, function, 0, "TM_SecurityCheckForTask output [{0}]", tmInOut1);

                                                    if (resp.errorCode != 0)
                                                    {
                                                        ErrorCode = resp.errorCode;
                                                        ErrorString = resp.errorMessage;
                                                    }
                                                    else
                                                    {
                                                        isRights = true;
                                                    }
                                                    break;

                                                case TMMsgMsg.TaskOperationType.TASK_OPERATION_GENERIC_FULL_BROWSE_REQUEST:
                                                case TMMsgMsg.TaskOperationType.TASK_OPERATION_INDEX_NODE_ATS:
                                                case TMMsgMsg.TaskOperationType.TASK_OPERATION_EMSQL_METRICS_COLLECTION:
                                                case TMMsgMsg.TaskOperationType.TASK_OPERATION_LMS_INFO_COLLECTION:
                                                case TMMsgMsg.TaskOperationType.TASK_ADMIN_SRM_SUGGESTED_RELEASES:
                                                    // These operation types are granted with no check at
                                                    // all.
                                                    isRights = true;
                                                    break;

                                                case TMMsgMsg.TaskOperationType.TASK_OPERATION_EMSQL_DO_BACKUP:
                                                    // The data-backup scheduling capability is tried
                                                    // first. If the user lacks it, the metadata-backup
                                                    // capability is accepted, but only when
                                                    // infoMgmtOption.runSearchPhase is exactly 1.
                                                    isRights = securityCheck.userHasCapability((uint)userId, (uint)EvExternalCppSharp.EvSecurityCheckManaged.CapabilityType.CTYPE_ADMIN_SCHEDULE_DATA_BACKUP);
                                                    if (!isRights)
                                                    {
                                                        if (subTaskInfo.options.adminOpts.infoMgmtOption != null && subTaskInfo.options.adminOpts.infoMgmtOption.runSearchPhase == 1)
                                                        {
                                                            isRights = securityCheck.userHasCapability((uint)userId, (uint)EvExternalCppSharp.EvSecurityCheckManaged.CapabilityType.CTYPE_ADMIN_SCHEDULE_METADATA_BACKUP);
                                                        }
                                                    }
                                                    break;

                                                case TMMsgMsg.TaskOperationType.TASK_OPERATION_VAULT_TRACKER:
                                                    // The vault tracker operation is checked against
                                                    // policy id 0. Running a policy passes its
                                                    // trackingPolicyId when vTPolicy is present and 0
                                                    // otherwise.
                                                    isRights = securityCheck.canManageVaultTrackerPolicy(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL, 0);
                                                    break;

                                                case TMMsgMsg.TaskOperationType.TASK_OPERATION_RUN_VAULT_TRACKER_POLICY:
                                                    if (subTaskInfo.options != null && subTaskInfo.options.adminOpts != null && subTaskInfo.options.adminOpts.runvtPolicyOption != null
                                                        && subTaskInfo.options.adminOpts.runvtPolicyOption.vTPolicy != null)
                                                    {
                                                        isRights = securityCheck.canManageVaultTrackerPolicy(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL, subTaskInfo.options.adminOpts.runvtPolicyOption.vTPolicy.trackingPolicyId);
                                                    }
                                                    else
                                                    {
                                                        isRights = securityCheck.canManageVaultTrackerPolicy(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL, 0);
                                                    }
                                                    break;

                                                case TMMsgMsg.TaskOperationType.TASK_OPERATION_INVENTORY:
                                                case TMMsgMsg.TaskOperationType.TASK_OPERATION_DRIVE_CLEANING:
                                                case TMMsgMsg.TaskOperationType.TASK_OPERATION_EXPORT_MEDIA:
                                                case TMMsgMsg.TaskOperationType.TASK_OPERATION_ERASE_MEDIA:
                                                case TMMsgMsg.TaskOperationType.TASK_OPERATION_VERIFY_MEDIA:
                                                case TMMsgMsg.TaskOperationType.TASK_OPERATION_DISCOVER_MEDIA:
                                                case TMMsgMsg.TaskOperationType.TASK_OPERATION_MEDIA_REFRESH:
                                                    // Media operations naming a library use
                                                    // canAdminLibraryMA on that library and the named
                                                    // media agent, or media agent 0 when none is named.
                                                    // Without a library the check becomes
                                                    // canManageCommServe.
                                                    if (subTaskInfo.options != null && subTaskInfo.options.adminOpts != null && subTaskInfo.options.adminOpts.libraryOption != null
                                                        && subTaskInfo.options.adminOpts.libraryOption.library != null)
                                                    {
                                                        if (subTaskInfo.options.adminOpts.libraryOption.mediaAgent != null)
                                                        {
                                                            isRights = securityCheck.canAdminLibraryMA(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL, subTaskInfo.options.adminOpts.libraryOption.library.libraryId, subTaskInfo.options.adminOpts.libraryOption.mediaAgent.mediaAgentId, localeId);
                                                        }
                                                        else
                                                        {
                                                            isRights = securityCheck.canAdminLibraryMA(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL, subTaskInfo.options.adminOpts.libraryOption.library.libraryId, 0, localeId);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        isRights = securityCheck.canManageCommServe(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL);
                                                    }
                                                    break;

                                                case TMMsgMsg.TaskOperationType.TASK_OPERATION_EMSQL_AUTOMATED_LOG_MONITORING:
                                                    // Log monitoring uses canPerformLMOperation on the
                                                    // monitoring policy from the request, with 3 as its
                                                    // last argument; the scheduling path in
                                                    // canUserSchedule uses canEditLMSchedule instead.
                                                    isRights = securityCheck.canPerformLMOperation(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL, (int)subTaskInfo.options.adminOpts.logMonitoringOption.monitoringPolicyEntity.policyId, 3);
                                                    break;

                                                default:
                                                    // Any admin operation type not listed needs
                                                    // canManageCommServe.
                                                    isRights = securityCheck.canManageCommServe(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL);
                                                    break;
                                            }

                                            if (!isRights && (int)subTaskInfo.subTask.operationType == (int)TMMsgMsg.TaskOperationType.TASK_OPERATION_SCHEDULED_ARCHIVING)
                                            {
                                                //If the Tape pools assocatiation cannot be found then it is a valid case and is an upgrade scenario
                                                List<GetStoragePolicyForUserResult> storagePoliciesForUser = tmDB.daGetStoragePolicyForUser(userId, db);
                                                // The fallback grants when
                                                // daGetStoragePolicyForUser, using the same ORM
                                                // context, returns at least one row for the user; a
                                                // null or empty list keeps the denial.
                                                if (storagePoliciesForUser != null && storagePoliciesForUser.Count > 0)
                                                {
                                                    isRights = true;
                                                }
                                            }
                                            if (!isRights)
                                            {
                                                // The wrapper text is used only when no message was
                                                // stored yet, so a specific message, such as an
                                                // errorMessage from TM_SecurityCheckForTask, is
                                                // kept.
                                                if (ErrorString == null || ErrorString.Length == 0)
                                                    ErrorString = securityCheck.getResponseString();
                                            }
                                            break;
                                        }

                                    default:
                                        // Unknown subtask types set SUBTASK_TYPE_NOT_RECOGNIZED
                                        // and leave isRights false, which ends the loop. The
                                        // generic NO_RIGHTS_BROWSE is then not applied because
                                        // ErrorCode is already non-zero.
                                        ErrorCode = (int)TMMsgMsg.TMResponseErrorCodes.SUBTASK_TYPE_NOT_RECOGNIZED;
                                        break;
                                }

                                if (!isRights)
                                    break;
                            }
                        }
                        else if (taskInfo.task.taskType == TMMsgMsg.TaskType.TASK_POLICY)
                        {
                            // Policy tasks are judged once for the whole policy, not per subtask.
                            switch (taskInfo.task.policyType)
                            {
                                case TMMsgMsg.PolicyType.POLICY_SCHEDULE:
                                case TMMsgMsg.PolicyType.POLICY_DDB_MAINTENANCE:
                                    {
                                        if (!modifyRequest)
                                        {
                                            // Creating a schedule or DDB-maintenance policy
                                            // examines only subTasks[0], so that subtask must
                                            // exist. canUserSchedule receives isRights false here.
                                            isRights = canUserSchedule(taskInfo, userId, securityCheck, newSecurityCheck, isRights, tmDB, taskInfo.subTasks[0], localeId, reqXml, opType, db);
                                        }
                                        else
                                        {
                                            // Modifying such a policy relies solely on the
                                            // database check over the request XML, with no
                                            // subtask-level checks.
                                            isRights = canModifyPolicy(taskInfo, userId, isRights, tmDB, localeId, reqXml, opType, db);
                                        }

                                        if (!isRights)
                                        {
                                            if (ErrorString == null || ErrorString.Length == 0)
                                                ErrorString = securityCheck.getResponseString();
                                        }
                                    }
                                    break;

                                case TMMsgMsg.PolicyType.POLICY_SRM_HOLD_RELEASE:        // Legal hold
                                    // Legal hold release policies need canAdministerAdminSchedule.
                                    isRights = securityCheck.canAdministerAdminSchedule(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL);
                                    if (!isRights)
                                    {
                                        ErrorString = securityCheck.getResponseString();
                                    }
                                    break;
                                case TMMsgMsg.PolicyType.POLICY_NOTIFICATION:            // Notification policy
                                    // Notification policies: each attached workflow must pass
                                    // canExecuteWorkflow, and entries with a null workflow are
                                    // skipped. If workflows is null, or no entry has a workflow,
                                    // nothing grants and the policy is denied.
                                    if (taskInfo.workflows != null)
                                    {
                                        foreach (TMMsgMsg.workflowAssociation workflowAssoc in taskInfo.workflows)
                                        {
                                            if (workflowAssoc.workflow != null)
                                            {
                                                isRights = securityCheck.canExecuteWorkflow(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL, (int)workflowAssoc.workflow.workflowId);
                                                if (!isRights)
                                                {
                                                    ErrorString = securityCheck.getResponseString();
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    break;

                                case TMMsgMsg.PolicyType.POLICY_RETENTION:
                                case TMMsgMsg.PolicyType.POLICY_JOBRESULTS_PRUNE:
                                case TMMsgMsg.PolicyType.QS_RECOVERY_POLICY:
                                case TMMsgMsg.PolicyType.POLICY_ALERT:              // Alert policy
                                case TMMsgMsg.PolicyType.POLICY_PERIOD_REPORT:      // Summary Report policy.
                                case TMMsgMsg.PolicyType.POLICY_PREFETCH_COLLECTION:// Sealed cloud collection schedule policy
                                case TMMsgMsg.PolicyType.POLICY_LOG_MONITOR:        // Log monitoring schedule policy
                                case TMMsgMsg.PolicyType.POLICY_VM_CVFX:            // CVFX schedule policy
                                    // These policy types go through the database check when they
                                    // carry an association list, even an empty one; with
                                    // associations null they need canAdministerAdminSchedule.
                                    if (taskInfo.associations != null)
                                    {
                                        isRights = canModifyPolicy(taskInfo, userId, isRights, tmDB, localeId, reqXml, opType, db);
                                    }
                                    else
                                    {
                                        isRights = securityCheck.canAdministerAdminSchedule(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL);
                                    }
                                    break;

                                default:
                                    // Other policy types are rejected with NO_TYPE_SPECIFIED.
                                    ErrorCode = (int)TMMsgMsg.TMResponseErrorCodes.NO_TYPE_SPECIFIED;
                                    break;
                            }
                        }
                        else if (taskInfo.task.taskType == TMMsgMsg.TaskType.TASK_REPORT   // Task type report
                                    || taskInfo.task.taskType == TMMsgMsg.TaskType.TASK_SRM)  // Task type Health
                        {
                            foreach (TMMsgMsg.SubTaskInfo subTaskInfo in taskInfo.subTasks)
                            {
                                // Report and health tasks: each subtask goes through
                                // CanUserScheduleWrapper and the loop stops at the first denial.
                                // isRights is passed in, so from the second subtask on the wrapper
                                // starts from true, and paths in canUserSchedule that assign
                                // nothing return that true.
                                isRights = CanUserScheduleWrapper(taskInfo, userId, securityCheck, newSecurityCheck, isRights, tmDB, subTaskInfo, localeId, reqXml, opType, modifyRequest, db);

                                if (!isRights)
                                    break;
                            }
                        }
                        else if (taskInfo.task.taskType == TMMsgMsg.TaskType.TASK_LOG)
                        {
                            // Log tasks need canManageReports with 0 as the second argument.
                            isRights = securityCheck.canManageReports(userId, 0);
                            if (!isRights)
                            {
                                ErrorString = securityCheck.getResponseString();
                            }
                        }
                        else
                        {
                            // Any other task type is rejected with TASK_TYPE_NOT_RECOGNIZED and
                            // isRights stays false.
                            ErrorCode = (int)TMMsgMsg.TMResponseErrorCodes.TASK_TYPE_NOT_RECOGNIZED;
                        }

                        // A denial that no branch gave a code is reported as NO_RIGHTS_BROWSE.
                        // Because ErrorCode persists on the instance, this tests whatever value it
                        // holds at this point.
                        if (!isRights && ErrorCode == 0)
                            ErrorCode = (int)TMMsgMsg.TMResponseErrorCodes.NO_RIGHTS_BROWSE;
                    }
                    finally
                    {
                        // Only a context obtained inside this call is disposed; a caller's context
                        // stays open for the caller. The two native wrappers are disposed by the
                        // enclosing using blocks once the method returns.
                        if (dataContextCreatedInternally)
                            db.Dispose();
                        _debug.LogFunction(5, function, 0, "Calling dispose method on managed security objects in security check for user [{0}] and operation type [{1}]", userId, opType);
                    }

                    return (isRights);
                }
            }
        }

        /// <summary>
        /// Resolves a share and rewrites the request in place. It returns the share owner's user id
        /// and copies the share's client, subclient and app type into associations[0]. When the
        /// share's client lacks the security-enabling status bit, it prefixes every restore source
        /// item with the share path. Any exception is logged and swallowed; the return is 0 unless
        /// the owner id was read before the failure, and CanCreateTask treats 0 as "use the
        /// requesting user".
        /// </summary>
        private int GetShareInfo(TMMsgMsg.TaskInfo taskInfo, TMMsgMsg.SubTaskInfo subTaskInfo, int shareId)
        {
            int userIdToUse = 0;
            bool securityEnabled = false;
            string function = "GetShareInfo";
            ShareInfo shareInfo = new ShareInfo();

            // A separate ORM context is obtained and disposed here, independent of the one
            // CanCreateTask is using.
            using (CommServDBORMContext commserveDB = GetService<CommServDBORMContext>())
            {
                ShareHelper shareHelper = new ShareHelper();
                try
                {
                    _debug.LogFunction(4, function, 0, "Getting sharefolder infomation for shareId [{0}]", shareId);
                    // shareInfo is filled by reference. Only its userId, clientId, subclientId,
                    // apptypeId and sharePath are read below.
                    shareHelper.GetShareInfoForShareId(shareId, ref shareInfo);
                    _debug.LogFunction(4, function, 0, "Getting sharefolder infomation for shareId [{0}]", shareId);
                    shareHelper.GetShareInfoForShareId(shareId, ref shareInfo);
                    userIdToUse = shareInfo.userId;
                    // These writes change the caller's TaskInfo. Later checks in CanCreateTask,
                    // including canRestore and ValidateClientDataSecurity, therefore see the
                    // share's client, subclient and app type rather than the values the request
                    // carried.
                    taskInfo.associations[0].clientId = shareInfo.clientId;
                    taskInfo.associations[0].subclientId = shareInfo.subclientId;
                    taskInfo.associations[0].applicationId = shareInfo.apptypeId;

                    // The client is looked up by id. No match leaves securityEnabled false, so the
                    // source paths are still prefixed.
                    AppClient client = commserveDB.AppClient.Where(client => client.Id == shareInfo.clientId).FirstOrDefault();
                    if(client != null)
                    {
                        // Bit test: true only when every bit of StatusSecurityEnabling is set in
                        // Status; any other bits in Status do not affect the result.
                        securityEnabled = (client.Status & (int)CvfsConstants.ClientStatusFlags.StatusSecurityEnabling) == (int)CvfsConstants.ClientStatusFlags.StatusSecurityEnabling;
                    }

                    if( !securityEnabled && subTaskInfo.options != null && subTaskInfo.options.restoreOptions != null && subTaskInfo.options.restoreOptions.fileOption != null
                        && subTaskInfo.options.restoreOptions.fileOption.sourceItem != null
                        && subTaskInfo.options.restoreOptions.fileOption.sourceItem.Count > 0)
                    {
                     for( int i=0; i < subTaskInfo.options.restoreOptions.fileOption.sourceItem.Count; i++)
                        {
                            // Plain concatenation with no separator added. Example: sharePath
                            // "/exports/data" and source item "/docs/a.txt" give
                            // "/exports/data/docs/a.txt"; an item without a leading separator
                            // would be joined directly onto the share path.
                            subTaskInfo.options.restoreOptions.fileOption.sourceItem[i] = shareInfo.sharePath + subTaskInfo.options.restoreOptions.fileOption.sourceItem[i];
                            _debug.LogFunction(3, function, 0, "Appended share path to source [{0}]", subTaskInfo.options.restoreOptions.fileOption.sourceItem[i]);
                        }
                    }

                    _debug.LogFunction(3, function, 0, "Got userId [{0}] client Id [{1}] subclient Id [{2}] for share Id [{3}]", userIdToUse, shareInfo.clientId, shareInfo.subclientId, shareId);
                }
                catch (Exception ex)
                {
                    // Logged and swallowed. userIdToUse keeps whatever was assigned before the
                    // exception, and any association fields already rewritten stay rewritten.
                    _debug.LogFunction(1, function, 0, "Unable to set all information for request from share [{0}]", shareId);
                    Util.LogException(function, 0, ErrorString, ex);
                }
            }

            return userIdToUse;
        }

        /// <summary>
        /// Decides whether a restore may write to its destination, and records the user's overwrite
        /// flags in canOverWrite. It returns true unless the native call reports no overwrite flags
        /// at all and the restore is marked in-place but not out of place, uses a map file, or has
        /// no destination path. The flag arguments arrive exactly as the callers pass them.
        /// </summary>
        private bool CanOverwriteCheck(int userId, TMMsgMsg.TaskOpType opType, EvExternalCppSharp.EvSecurityCheckManagedCppSharp securityCheck, bool restoreToSameFolder, bool isDestinationEmpty, bool isMapFile, CvEntitiesMsg.GenericEntity assocEntity, bool outOfPlace, int destClientId, bool isUNCRestore)
        {
            string function = "Security.CanOverwriteCheck";
            bool isRights = false;

            _debug.LogFunction(5, function, 0, "Calling CanOverwriteData for userId [{0}] outOfPlace [{1}] clientId [{2}], applicationId [{3}], isDestinationEmpty [{4}], isMapFile [{5}], restoreToSameFolder [{6}], isUNCRestore [{7}]",
                                     userId, outOfPlace, outOfPlace? destClientId: assocEntity.clientId, assocEntity.applicationId, isDestinationEmpty, isMapFile, restoreToSameFolder, isUNCRestore);

            // Handling this for UNC restore to eliminate browse check
            if (isUNCRestore)
            {
                // UNC restores skip the native query entirely. canOverWrite becomes
                // CanOverwriteData alone, which drops CanBrowse and CanFilterForOverwriteCheck
                // from the default set, and the check passes.
                canOverWrite = EvExternalCppSharp.EvSecurityCheckManaged.RstOverwriteFlags.CanOverwriteData;
                _debug.LogFunction(1, function, 0, "Set canOverwriteData flag to true for UNC Restore");
                isRights = true;
                return isRights;
            }

            // The native result is an integer cast straight to RstOverwriteFlags. An out-of-place
            // restore is checked on the destination client, any other on the association's own
            // client. Example: outOfPlace true, destClientId 12 and source client 10 check client
            // 12.
            canOverWrite = (EvExternalCppSharp.EvSecurityCheckManaged.RstOverwriteFlags)securityCheck.canOverwriteData(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL, outOfPlace ? destClientId : assocEntity.clientId, assocEntity.applicationId);
            _debug.LogFunction(2, function, 0, "CanOverwriteData returned [{0}] for userId [{1}]", (int)canOverWrite, userId);
            // Only a None result can deny. Example: None, restoreToSameFolder false, isMapFile
            // false and a destination path given lead to the final grant even though the user has
            // no overwrite rights.
            if (canOverWrite == EvExternalCppSharp.EvSecurityCheckManaged.RstOverwriteFlags.None)
            {
                // Out of place restore
                if ((restoreToSameFolder && !outOfPlace) || isMapFile || isDestinationEmpty)
                {
                    // Several flags can be set together, and the error left behind follows these
                    // steps in order. restoreToSameFolder without a map file copies the wrapper
                    // text. An empty destination without a map file sets
                    // RESTORE_DIFFERENT_DIRECTORY_PATH_NOT_PROVIDED. A map file clears ErrorString
                    // and sets USER_LACK_RST_OVERWRITE_CAPABILITY. Example: restoreToSameFolder
                    // true with an empty destination leaves both the wrapper text and the path
                    // code.
                    if (restoreToSameFolder && !isMapFile)
                    {
                        ErrorString = securityCheck.getResponseString();
                    }
                    if (isDestinationEmpty && !isMapFile)
                    {
                        isRights = false;
                        _debug.LogFunction(1, function, 0, "Restore to different directory selected but destination path not provided");
                        ErrorCode = (int)TMMsgMsg.TMResponseErrorCodes.RESTORE_DIFFERENT_DIRECTORY_PATH_NOT_PROVIDED;
                    }
                    if (isMapFile)
                    {
                        _debug.LogFunction(1, function, 0, "User with no overwrite cap cannot start map file restores");
                        ErrorString = null;
                        ErrorCode = (int)TMMsgMsg.TMResponseErrorCodes.USER_LACK_RST_OVERWRITE_CAPABILITY;
                    }

                    isRights = false;
                    return isRights;
                }
            }

            // Any combination not denied above passes, whatever flags canOverWrite now holds.
            isRights = true;
            _debug.LogFunction(1, function, 0, "Got canOverwriteData [{0}] and in place [{1}] for userId [{2}]", (int)canOverWrite, restoreToSameFolder, userId);

            return isRights;
        }

        /// <summary>
        /// Runs native data-lock validation for every association of the task on behalf of userId;
        /// the result is task-wide, not per association. Entities with all four ids zero are
        /// skipped, so an empty list, or one made only of such entities, returns true. The first
        /// failure stores the wrapper's response text and stops.
        /// </summary>
        private bool ValidateClientDataSecurity(TMMsgMsg.TaskInfo taskInfo, int userId, EvExternalCppSharp.EvSecurityCheckManagedCppSharp securityCheck)
        {
            string function = "Security.ValidateClientDataSecurity";
            bool isRights = true;

            foreach (CvEntitiesMsg.GenericEntity genericEntity in taskInfo.associations)
            {
                if (genericEntity.clientId == 0 && genericEntity.instanceId == 0 && genericEntity.backupsetId == 0 && genericEntity.subclientId == 0)
                {
                    _debug.LogFunction(2, function, 0, "Entity Info is not present. Skipping Data lock check for client.");
                    continue;
                }

                // We don't need to send application Id because it is only used to search for App groups. 
                // If we are looking for a client, we are interested in client's appGroups, not the genericEntity.applicationId.
                int dataLockId = 0;
                int dataLockType = 0;
                // Only one id is validated per entity, chosen in this order: client, instance,
                // backupset, subclient. Example: clientId 0, instanceId 12 and backupsetId 5 send
                // instance 12 with BROWSE_FROM_INSTANCE, and backupset 5 is not checked.
                if (genericEntity.clientId != 0)
                {
                    dataLockId = genericEntity.clientId;
                    dataLockType = (int)EvExternalCppSharp.EvSecurityCheckManaged.BrowseSource.BROWSE_FROM_CLIENT;
                }
                else if (genericEntity.instanceId != 0)
                {
                    dataLockId = genericEntity.instanceId;
                    dataLockType = (int)EvExternalCppSharp.EvSecurityCheckManaged.BrowseSource.BROWSE_FROM_INSTANCE;
                }
                else if (genericEntity.backupsetId != 0)
                {
                    dataLockId = genericEntity.backupsetId;
                    dataLockType = (int)EvExternalCppSharp.EvSecurityCheckManaged.BrowseSource.BROWSE_FROM_BACKUPSET;
                }
                else if (genericEntity.subclientId != 0)
                {
                    dataLockId = genericEntity.subclientId;
                    dataLockType = (int)EvExternalCppSharp.EvSecurityCheckManaged.BrowseSource.BROWSE_FROM_SUBCLIENT;
                }

                _debug.LogFunction(2, function, 0, "ClientId [{0}] UserId [{1}]", genericEntity.clientId, userId);
                // userId and the chosen id are cast to uint for the native call; the logged
                // ClientId may be 0 when a lower-level id was used.
                isRights = securityCheck.validateClientDataSecurity((uint)userId, (uint)dataLockId, dataLockType);

                if (!isRights)
                {
                    ErrorString = securityCheck.getResponseString();
                    break;
                }
            }

            return isRights;
        }

        /// <summary>
        /// Overload used by CanModifyTask. It supplies OP_UNKNOWN and no database context, so the
        /// main overload fetches and disposes its own context and never reaches the overwrite
        /// check, which needs OP_BACKUP or OP_TASK_AUTH_ENCRYPT.
        /// </summary>
        public bool CanCreateTask(TMMsgMsg.TaskInfo taskInfo, int userId, int localeId, bool endUser, XElement reqXml, string function, ref int impersonatedUser, bool modifyRequest)
        {
            return CanCreateTask(taskInfo, userId, localeId, endUser, reqXml, function, TMMsgMsg.TaskOpType.OP_UNKNOWN, ref impersonatedUser, modifyRequest, null);


        }

        /// <summary>
        /// Function to get the "Scheduling" is not permitted over particular corrupt entity]:
        /// Non-existent Server or User.
        /// We are checking this to distinguish the exception thrown by StorPol or other policies.
        /// We are giving more specifcity to the error messages here.
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="assocEntity"></param>
        /// <param name="db"></param>
        /// <param name="appCode">Error code of the scheduling message.</param>
        /// <returns></returns>
        private string getCanScheduleErrorMessage(int userId, CvEntitiesMsg.GenericEntity assocEntity, CommServDBORMContext db, int appCode)
        {
            // i18n
            Error errorObj = new Error();
            // An empty string is returned when the association has no positive clientId, or when
            // no Umusers row matches userId.
            string resultString = "";

            if (assocEntity.clientId > 0)
            {
                string entityString = assocEntity.clientName;
                string schedStr = "";
                string tempStr = "";

                // Resolve the client name when the request did not carry it.
                if (entityString == null || entityString.Length == 0)
                {
                    // A missing client name is looked up from the client id; getName writes the
                    // result into entityString by reference.
                    new AppMgrCppSharp.CVClientCppSharp((uint)assocEntity.clientId).getName(ref entityString);
                }

                // Now resolve the user name to construct a valid exception.
                Umusers foundUser = db.Umusers.Where(u=>u.Id.Equals(userId)).FirstOrDefault();

                if (foundUser != null)
                {
                    // Scheduling is not permitted over corrupt entity
                    errorObj.ErrorCode = appCode;

                    // One Error object is reused, and each ErrorCode assignment changes which
                    // localized text DisplayErrorString returns, so these reads must stay in this
                    // order.
                    schedStr = errorObj.DisplayErrorString;

                    errorObj.ErrorCode = (int)TMMsgMsg.TMResponseErrorCodes.CORRUPT_ENTITY;

                    tempStr += errorObj.DisplayErrorString;

                    // Example: client name "hostA" makes the third piece the CORRUPT_ENTITY text
                    // followed by " [hostA]".
                    tempStr += " [" + entityString + "]";

                    errorObj.ErrorCode = (int)TMMsgMsg.TMResponseErrorCodes.AC_GENERIC_RESP_STR;

                    // The final message is the AC_GENERIC_RESP_STR text, with the user's login,
                    // the appCode text and the corrupt-entity piece added to Container in that
                    // order.
                    errorObj.Container.Add(foundUser.Login);
                    errorObj.Container.Add(schedStr);
                    errorObj.Container.Add(tempStr);

                    resultString = errorObj.DisplayErrorString;
                }
            }
            
            return resultString;
        }

        /// <summary>
        /// Database-side rights check used for modifying policies and for policies with
        /// associations. The request XML is serialized, TM_SecurityCheckForTask replaces the string
        /// with its response, and the decoded errorCode decides. On error the code and message are
        /// stored and the incoming isRights is returned unchanged, which is false from both call
        /// sites in CanCreateTask; on success the result is true.
        /// </summary>
        private bool canModifyPolicy(TMMsgMsg.TaskInfo taskInfo, int userId, bool isRights, ICVTMDataContext db, int localeId, XElement reqXml, TMMsgMsg.TaskOpType opType, CommServDBORMContext dBORMContext)
        {
            XElement tmOut = reqXml;
            int? opTypeInt = (int) opType;
            TMMsgMsg.GenericResp resp = new TMMsgMsg.GenericResp();
            string tmInOut = tmOut.ToString();
            // db is the task-manager context, and dBORMContext is the ORM context handed through
            // to it.
            db.TM_SecurityCheckForTask(userId, localeId, opTypeInt, ref tmInOut, dBORMContext);

            XmlManagedMsg.XMLDecoder.ReadXml(tmInOut, resp);
            _debug.LogFunction(2, "canModifyPolicy", 0, "TM_SecurityCheckForTask output [{0}]", tmInOut);

            if (resp.errorCode != 0)
            {
                ErrorCode = resp.errorCode;
                ErrorString = resp.errorMessage;
            }
            else
            {
                isRights = true;
            }
            return isRights;
        }

        /// <summary>
        /// Report tasks being modified, moved or altered can pass on MANAGE_SCHEDULER permission
        /// for the subtask alone. Any other case, or a denied permission, falls through to
        /// canUserSchedule. A denied permission first overwrites isRights with false, and that
        /// false is what canUserSchedule receives.
        /// </summary>
        private bool CanUserScheduleWrapper(TMMsgMsg.TaskInfo taskInfo, int userId, EvExternalCppSharp.EvSecurityCheckManagedCppSharp securityCheck, EvExternalCppSharp.EvSecurityNewManagedCppSharp newSecurityCheck, bool isRights, ICVTMDataContext db, TMMsgMsg.SubTaskInfo subTaskInfo, int localeId, XElement reqXml, TMMsgMsg.TaskOpType opType, bool isModifyReq, CommServDBORMContext dBORMContext)
        {
            if (taskInfo != null)
            {
                if (taskInfo.task?.taskType == TMMsgMsg.TaskType.TASK_REPORT)
                {
                    // Only TASK_REPORT tasks get this shortcut; TASK_SRM tasks, and report tasks
                    // that are not being modified, go straight to canUserSchedule.
                    if (isModifyReq || TMMsgMsg.TaskOpType.OP_TASK_MODIFY == opType || TMMsgMsg.TaskOpType.OP_TASK_MOVE == opType || TMMsgMsg.TaskOpType.OP_TASK_ALTER == opType)
                    {
                        int? subTaskId;
                        // The nested subTask.subTask.subtaskId is preferred when positive,
                        // otherwise the outer subTaskId is used. Example: nested 0 and outer 57
                        // check subtask 57; if neither is positive the permission check is
                        // skipped.
                        if (subTaskInfo?.subTask?.subTask != null && subTaskInfo.subTask?.subTask?.subtaskId > 0)
                        {
                            subTaskId = subTaskInfo?.subTask?.subTask?.subtaskId;
                        }
                        else
                        {
                            subTaskId= subTaskInfo?.subTask?.subTaskId;
                        }

                        if (subTaskId != null && subTaskId > 0)
                        {
                            isRights = newSecurityCheck.hasPermissionForUserOnEntity((int)EvExternalCppSharp.EvPermManagedUtility.PermRelAppIDs.MANAGE_SCHEDULER, userId, (int)EvExternalCppSharp.EvPermManagedUtility.EntityTypeAppIDs.SUB_TASK, (int)subTaskId);
                            if (isRights)
                            {
                                return isRights;
                            }
                        }
                    }

                }
            }
            return canUserSchedule(taskInfo, userId, securityCheck, newSecurityCheck, isRights, db, subTaskInfo, localeId, reqXml, opType, dBORMContext);
        }
        /// <summary>
        /// Scheduling counterpart of the per-subtask checks in CanCreateTask, used for report and
        /// health tasks and for creating schedule policies. Restores use canScheduleRestore with no
        /// share, UNC or DB-instance handling, and archive-type operations use canManageArchive.
        /// Granted admin operations must also pass canAdministerAdminSchedule unless exempt.
        /// Subtask types other than backup, restore, aux-copy and admin match no case and return
        /// isRights as passed in.
        /// </summary>
        private bool canUserSchedule(TMMsgMsg.TaskInfo taskInfo, int userId, EvExternalCppSharp.EvSecurityCheckManagedCppSharp securityCheck, EvExternalCppSharp.EvSecurityNewManagedCppSharp newSecurityCheck, bool isRights, ICVTMDataContext db, TMMsgMsg.SubTaskInfo subTaskInfo, int localeId, XElement reqXml, TMMsgMsg.TaskOpType opType, CommServDBORMContext dBORMContext)
        {
            bool bIsOutOfPlace = false;
            bool bMapFile = false;

            int? opTypeInt = (int) opType;
            XElement tmOut = reqXml;

            TMMsgMsg.GenericResp resp = new TMMsgMsg.GenericResp();

            switch (subTaskInfo.subTask.subTaskType)
            {
                case TMMsgMsg.SubTaskType.SUBTASK_BACKUP:
                    {
                        // Backup subtasks are decided by the database check over the whole request
                        // XML, as in CanCreateTask.
                        string tmInOut = tmOut.ToString();
                        db.TM_SecurityCheckForTask(userId, localeId, opTypeInt, ref tmInOut, dBORMContext);
                        XmlManagedMsg.XMLDecoder.ReadXml(tmInOut, resp);
                        _debug.LogFunction(2, "canUserSchedule", 0, "TM_SecurityCheckForTask output [{0}]", tmInOut);
                        if (resp.errorCode != 0)
                        {
                            ErrorCode = resp.errorCode;
                            ErrorString = resp.errorMessage;
                        }
                        else
                        {
                            isRights = true;
                        }
                    }
                    break;

                case TMMsgMsg.SubTaskType.SUBTASK_RESTORE:

                    // Check here if its power search restore
                    if ((subTaskInfo.options != null && subTaskInfo.options.restoreOptions != null && subTaskInfo.options.restoreOptions.searchOption != null && subTaskInfo.options.restoreOptions.searchOption.powerSearchId > 0))
                    {
                        // For power search restore, get config capability
                        if (ValidateClientDataSecurity(taskInfo, userId, securityCheck))
                        {
                            // Power-search restores pass when data-lock validation of every
                            // association succeeds; on failure isRights keeps its incoming value.
                            // PST_TO_PDB operations are not singled out here and follow the
                            // association checks.
                            isRights = CanRunPowerRestore();
                        }

                        break;
                    }

                    // With no associations at all, the restore needs canManageCommServe. Otherwise
                    // every association is checked, and a failure breaks the loop.
                    if (taskInfo.associations != null && taskInfo.associations.Count > 0)
                    {
                        foreach (CvEntitiesMsg.GenericEntity genericEntity in taskInfo.associations)
                        {
                            int destClientId = 0;
                            bool isMediaRestore = false;
                            bool isDestinationEmpty = false;

                            if (subTaskInfo.options != null && subTaskInfo.options.restoreOptions != null)
                            {
                                if (subTaskInfo.options.restoreOptions.destination != null)
                                {
                                    // Same cross-client rule as in CanCreateTask: a destination
                                    // client different from the association's sets destClientId
                                    // and marks the restore as a media restore.
                                    if (subTaskInfo.options.restoreOptions.destination.destClient != null && subTaskInfo.options.restoreOptions.destination.destClient.clientId != genericEntity.clientId)
                                    {
                                        destClientId = subTaskInfo.options.restoreOptions.destination.destClient.clientId;
                                        isMediaRestore = true;
                                    }

                                    // As in CanCreateTask, bIsOutOfPlace holds destination.inPlace
                                    // and reaches CanOverwriteCheck as restoreToSameFolder.
                                    // isDestinationEmpty is true when destPath is null or empty.
                                    bIsOutOfPlace = subTaskInfo.options.restoreOptions.destination.inPlace;
                                    isDestinationEmpty = (subTaskInfo.options.restoreOptions.destination.destPath == null || (subTaskInfo.options.restoreOptions.destination.destPath != null
                                                                                                                              && subTaskInfo.options.restoreOptions.destination.destPath.Count == 0));
                                }

                                if (subTaskInfo.options.restoreOptions.fileOption != null && subTaskInfo.options.restoreOptions.fileOption.mapFiles != null)
                                {
                                    bMapFile = subTaskInfo.options.restoreOptions.fileOption.mapFiles.useMapFile;
                                }
                            }

                            if ((subTaskInfo.options != null && subTaskInfo.options.restoreOptions != null &&
                                 subTaskInfo.options.restoreOptions.volumeRstOption != null))
                            {
                                // We are still handling the BMR restore with data lock validation, in future we need to address this in same fashion as VM restores.
                                if (subTaskInfo.options.restoreOptions.volumeRstOption.volumeLevelRestoreType == TMMsgMsg.VolumeLevelRestoreType.bareMetalRecovery ||
                                    subTaskInfo.options.restoreOptions.volumeRstOption.volumeLevelRestoreType == TMMsgMsg.VolumeLevelRestoreType.bareMetalRecoveryVM)
                                {
                                    // Bare-metal recovery is judged by task-wide data-lock
                                    // validation alone, so every association gets the same answer.
                                    if (!ValidateClientDataSecurity(taskInfo, userId, securityCheck))
                                        break;
                                    isRights = true;
                                    continue;
                                }
                            }
                            /*
                            * VMware has strict data security check, but any data security check for complete vm restores is already performed when CS-Clients-II feature is introduced. 
                            * All the users who had permission to view the vm/esx, will also have permission to perform operations on them.
                            * We are skipping premature security check for vmware here since, we will perform the client data security check 
                            * in RmReplicationPairAgent::Validate as part of fail over restore, or in CTreeInfoTable::validate, if the file
                            * level selections are passed.
                            */

                            // VM level restore vmGuid is Empty vmguid node not even present in UI flow for vm level restore. created check for it so in future we will not have
                            // any issues with respect to null pointer at the time of diff requests from UI and other clients
                            if (genericEntity.applicationId == (int)EvExternalCppSharp.EvSecurityCheckManaged.ValidationArguments.apptypeIdValues.App_VirtualServer
                                && (subTaskInfo.options != null && subTaskInfo.options.restoreOptions != null && subTaskInfo.options.restoreOptions.virtualServerRstOption != null && subTaskInfo.options.restoreOptions.virtualServerRstOption.fileLevelVMRestoreOption != null
                                && !string.IsNullOrEmpty(subTaskInfo.options.restoreOptions.virtualServerRstOption.fileLevelVMRestoreOption.vmGuid)))
                            {
                                // A virtual-server file-level restore with a vmGuid is judged by
                                // data-lock validation alone.
                                if (!ValidateClientDataSecurity(taskInfo, userId, securityCheck))
                                    break;
                                isRights = true;
                            }
                            else
                            {
                                bool useImpersonation = false;
                                // Each level is tested in turn, so a missing options tree leaves
                                // useImpersonation false.
                                if (subTaskInfo != null)
                                {
                                    if (subTaskInfo.options != null)
                                    {
                                        if (subTaskInfo.options.restoreOptions != null)
                                        {
                                            if (subTaskInfo.options.restoreOptions.impersonation != null)
                                            {
                                                useImpersonation = subTaskInfo.options.restoreOptions.impersonation.useImpersonation;
                                            }
                                        }
                                    }
                                }

                                string uniqueId = "";
                                if (MachineUID != null)
                                {
                                    uniqueId = MachineUID;
                                }

                                _debug.LogFunction(2, "canUserSchedule", 0, "Calling canScheduleRestore for outOfPlace[{0}], impersonationProvided[{1}], restoreType[{2}]", isMediaRestore, useImpersonation);
                                // canScheduleRestore takes the same entity ids as canRestore
                                // except the subclient id. It receives false where CanCreateTask
                                // forwards endUser.
                                isRights = securityCheck.canScheduleRestore(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL, genericEntity.clientId, genericEntity.applicationId,
                                                                            genericEntity.instanceId, genericEntity.backupsetId, destClientId, isMediaRestore,
                                                                            false, // Cluster client OOP for browse check when instance level restore
                                                                            useImpersonation, uniqueId);

                                // A denial records the wrapper text and ends the association loop;
                                // the case's final break then returns that false.
                                if (!isRights)
                                {
                                    ErrorString = securityCheck.getResponseString();
                                    break;
                                }

                                if (opType == TMMsgMsg.TaskOpType.OP_BACKUP || opType == TMMsgMsg.TaskOpType.OP_TASK_AUTH_ENCRYPT)
                                {
                                    // The overwrite check runs only for OP_BACKUP and
                                    // OP_TASK_AUTH_ENCRYPT. isUNCRestore is always false here, so
                                    // the native overwrite query always runs.
                                    isRights = CanOverwriteCheck(userId, opType, securityCheck, bIsOutOfPlace, isDestinationEmpty, bMapFile, genericEntity, isMediaRestore, destClientId, false);
                                    if (!isRights)
                                        break;
                                }
                            }
                        }
                        // End of foreach loop
                    }
                    else
                    {
                        isRights = securityCheck.canManageCommServe(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL);
                        break;
                    }
                    break;

                case TMMsgMsg.SubTaskType.SUBTASK_AUXCOPY:
                case TMMsgMsg.SubTaskType.SUBTASK_ADMIN:
                    {
                        // Admin and aux-copy operations follow the same dispatch as in
                        // CanCreateTask, apart from the differences noted at the individual cases.
                        TMMsgMsg.TaskOperationType opTypeVal = subTaskInfo.subTask.operationType;
                        switch (opTypeVal)
                        {
                            case TMMsgMsg.TaskOperationType.TASK_ADMIN_REPORT:
                            case TMMsgMsg.TaskOperationType.EV_SCHED_REPORT:
                            case TMMsgMsg.TaskOperationType.TASK_OPERATION_EMSQL_RUN_SCHEDULED_REPORT:
                                if ((int)TMMsgMsg.TaskOperationType.TASK_ADMIN_REPORT == (int)subTaskInfo.subTask.operationType
                                    || (int)TMMsgMsg.TaskOperationType.TASK_OPERATION_EMSQL_RUN_SCHEDULED_REPORT == (int)subTaskInfo.subTask.operationType)
                                {
                                    if (subTaskInfo.options != null && subTaskInfo.options.adminOpts != null && subTaskInfo.options.adminOpts.reportOption != null
                                        && subTaskInfo.options.adminOpts.reportOption.webReportOption != null
                                        && string.Compare(subTaskInfo.options.adminOpts.reportOption.webReportOption.reportType, "CustomReports", true) == 0)
                                    {
                                        // Execute Custom Report...
                                        TMMsgMsg.WebReportOption webReport = subTaskInfo.options.adminOpts.reportOption.webReportOption;
                                        Int16 reportId = Convert.ToInt16(webReport.reportId);
                                        _debug.LogFunction(2, "canUserSchedule", 0, "Calling canExecuteCustomReport for userId [{0}] reportType [{1}] reportId [{2}]", userId, webReport.reportType, webReport.reportId);
                                        isRights = newSecurityCheck.canExecuteCustomReport(userId, reportId);
                                        if (isRights) //If it succeeds just break out..
                                            break;
                                    }
                                }
                                // Same report fallback as in CanCreateTask: for EV_SCHED_REPORT, a
                                // canManageReports denial is retried with
                                // canAdministerAdminSchedule, and ErrorString takes the wrapper
                                // text either way.
                                isRights = securityCheck.canManageReports(userId, 0);
                                if (!isRights)
                                {
                                    if ((int)subTaskInfo.subTask.operationType == (int)TMMsgMsg.TaskOperationType.EV_SCHED_REPORT)
                                    {
                                        isRights = securityCheck.canAdministerAdminSchedule(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL);
                                    }
                                    ErrorString = securityCheck.getResponseString();
                                }
                                break;

                            case TMMsgMsg.TaskOperationType.TASK_OPERATION_EXTERNAL_NOTIFICATION_EMAIL:
                                // Unlike CanCreateTask, only associations are consulted here. With
                                // associations null nothing is assigned and the incoming isRights
                                // is kept.
                                if (taskInfo.associations != null)
                                {
                                    foreach (CvEntitiesMsg.GenericEntity genericEntity in taskInfo.associations)
                                    {
                                        isRights = securityCheck.canExecuteWorkflow(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL, (int)genericEntity.workflowId);
                                        if (!isRights)
                                        {
                                            ErrorString = securityCheck.getResponseString();
                                            break;
                                        }
                                    }
                                }
                                break;
                            case TMMsgMsg.TaskOperationType.TASK_OPERATION_SCHEDULED_ARCHIVING:
                            case TMMsgMsg.TaskOperationType.TASK_OPERATION_RECONCILIATION:
                            case TMMsgMsg.TaskOperationType.TASK_OPERATION_AGING:
                            case TMMsgMsg.TaskOperationType.TASK_OPERATION_ADV_AGING:
                            case TMMsgMsg.TaskOperationType.TASK_OPERATION_SUMMARY_GEN:
                            case TMMsgMsg.TaskOperationType.TASK_OPERATION_MOVE_DATA_SET:
                            case TMMsgMsg.TaskOperationType.TASK_OPERATION_CI:
                            case TMMsgMsg.TaskOperationType.TASK_OPERATION_EMSQL_DELETE_RETENTION:
                            case TMMsgMsg.TaskOperationType.TASK_OPERATION_AGE_OR_DELETE_DATA:
                                {
                                    //For sub client based content indexing done on Onedrive clients instead of doing any data lock check allow the call, internal calls will take care of all these checks.
                                    //Also adding this exemption as the web request for this TM_OPERATION_X doesn't contain any associations thus this working.  
                                    if ((int)subTaskInfo.subTask.operationType != (int)TMMsgMsg.TaskOperationType.TASK_OPERATION_AGE_OR_DELETE_DATA
                                        && (int)subTaskInfo.subTask.operationType != (int)TMMsgMsg.TaskOperationType.TASK_OPERATION_EMSQL_DELETE_RETENTION
                                        && !((int)subTaskInfo.subTask.operationType == (int)TMMsgMsg.TaskOperationType.TASK_OPERATION_CI
                                            && subTaskInfo?.options?.adminOpts?.contentIndexingOption?.subClientBasedAnalytics == true))
                                    {
                                        if (taskInfo.associations != null)
                                        {
                                            foreach (CvEntitiesMsg.GenericEntity genericEntity in taskInfo.associations)
                                            {
                                                // Here each association needs canManageArchive on
                                                // its storage policy, and excluded associations are
                                                // not skipped. An empty list assigns nothing and
                                                // keeps the incoming isRights; with no list at all,
                                                // canAdministerAdminSchedule decides.
                                                isRights = securityCheck.canManageArchive(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL, genericEntity.storagePolicyId);
                                                if (!isRights)
                                                {
                                                    ErrorString = securityCheck.getResponseString();
                                                    break;
                                                }
                                            }
                                            break;
                                        }
                                        else
                                        {
                                            isRights = securityCheck.canAdministerAdminSchedule(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL);
                                            break;
                                        }
                                    }
                                    // TASK_OPERATION_EMSQL_DELETE_RETENTION, TASK_OPERATION_AGE_OR_DELETE_DATA need TM_OPERATION_X support, hence not moved out for simplified security check
                                    tmOut = reqXml;
                                    // Operations exempted from the storage-policy check, including
                                    // every content-index run that reaches here, go to the
                                    // database check over the whole request XML.
                                    string tmInOut = tmOut.ToString();
                                    db.TM_SecurityCheckForTask(userId, localeId, opTypeInt, ref tmInOut, dBORMContext);
                                    XmlManagedMsg.XMLDecoder.ReadXml(tmInOut, resp);
                                    _debug.LogFunction(2, "canUserSchedule", 0, "TM_SecurityCheckForTask output [{0}]", tmInOut);

                                    if (resp.errorCode != 0)
                                    {
                                        ErrorCode = resp.errorCode;
                                        ErrorString = resp.errorMessage;
                                    }
                                    else
                                    {
                                        isRights = true;
                                    }
                                }
                                break;

                            case TMMsgMsg.TaskOperationType.TASK_OPERATION_VAULT_TRACKER:
                                isRights = securityCheck.canManageVaultTrackerPolicy(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL, 0);
                                break;

                            case TMMsgMsg.TaskOperationType.TASK_OPERATION_RUN_VAULT_TRACKER_POLICY:
                                if (subTaskInfo.options != null && subTaskInfo.options.adminOpts != null && subTaskInfo.options.adminOpts.runvtPolicyOption != null
                                    && subTaskInfo.options.adminOpts.runvtPolicyOption.vTPolicy != null)
                                {
                                    isRights = securityCheck.canManageVaultTrackerPolicy(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL, subTaskInfo.options.adminOpts.runvtPolicyOption.vTPolicy.trackingPolicyId);
                                }
                                else
                                {
                                    isRights = securityCheck.canManageVaultTrackerPolicy(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL, 0);
                                }
                                break;

                            case TMMsgMsg.TaskOperationType.TASK_OPERATION_INVENTORY:
                            case TMMsgMsg.TaskOperationType.TASK_OPERATION_DRIVE_CLEANING:
                            case TMMsgMsg.TaskOperationType.TASK_OPERATION_EXPORT_MEDIA:
                            case TMMsgMsg.TaskOperationType.TASK_OPERATION_ERASE_MEDIA:
                            case TMMsgMsg.TaskOperationType.TASK_OPERATION_VERIFY_MEDIA:
                            case TMMsgMsg.TaskOperationType.TASK_OPERATION_DISCOVER_MEDIA:
                            case TMMsgMsg.TaskOperationType.TASK_OPERATION_MEDIA_REFRESH:
                                if (subTaskInfo.options != null && subTaskInfo.options.adminOpts != null && subTaskInfo.options.adminOpts.libraryOption != null
                                    && subTaskInfo.options.adminOpts.libraryOption.library != null)
                                {
                                    if (subTaskInfo.options.adminOpts.libraryOption.mediaAgent != null)
                                    {
                                        isRights = securityCheck.canAdminLibraryMA(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL, subTaskInfo.options.adminOpts.libraryOption.library.libraryId, subTaskInfo.options.adminOpts.libraryOption.mediaAgent.mediaAgentId, localeId);
                                    }
                                    else
                                    {
                                        isRights = securityCheck.canAdminLibraryMA(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL, subTaskInfo.options.adminOpts.libraryOption.library.libraryId, 0, localeId);
                                    }
                                }
                                else
                                {
                                    isRights = securityCheck.canManageCommServe(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL);
                                }
                                break;

                            case TMMsgMsg.TaskOperationType.TASK_OPERATION_DRIVE_VALIDATION:
                                // Drive validation is handled only on this path and needs
                                // canAdminLibrary with library 0.
                                isRights = securityCheck.canAdminLibrary(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL, 0);
                                break;

                            case TMMsgMsg.TaskOperationType.TASK_OPERATION_EMSQL_AUTOMATED_DATA_LOADING:
                                // This is initiated on TMTASKS_PLUGIN_AGENT
                                // any user can perform the system generated Automated Data Load schedules

                                // VM provisioning DAL Config

                                if (subTaskInfo.options != null && subTaskInfo.options.adminOpts != null && subTaskInfo.options.adminOpts.vmProvisioningOption != null
                                    && subTaskInfo.options.adminOpts.vmProvisioningOption.virtualMachineOption != null
                                    && subTaskInfo.options.adminOpts.vmProvisioningOption.virtualMachineOption.First() != null
                                    && subTaskInfo.options.adminOpts.vmProvisioningOption.virtualMachineOption.First().oneTouchResponse != null
                                    && subTaskInfo.options.adminOpts.vmProvisioningOption.virtualMachineOption.First().oneTouchResponse.csinfo != null
                                    && subTaskInfo.options.adminOpts.vmProvisioningOption.virtualMachineOption.First().oneTouchResponse.csinfo.creds != null
                                    && subTaskInfo.options.adminOpts.vmProvisioningOption.virtualMachineOption.First().oneTouchResponse.csinfo.creds.userName != null)
                                {
                                    // Same canRunVMe loop as in CanCreateTask. Without a
                                    // credential user name the incoming isRights is kept.
                                    string userName = subTaskInfo.options.adminOpts.vmProvisioningOption.virtualMachineOption.First().oneTouchResponse.csinfo.creds.userName;

                                    foreach (CvEntitiesMsg.GenericEntity entityInfo in taskInfo.associations)
                                    {
                                        int dcClientId = entityInfo.clientId;
                                        int dcAgentId = entityInfo.applicationId;
                                        int backupsetId = entityInfo.backupsetId > 0 ? entityInfo.backupsetId : 0;
                                        isRights = securityCheck.canRunVMe(userName, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL, dcClientId, dcAgentId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EmSqlTaskTypes.EMSQL_AUTOMATED_DATA_LOADING, backupsetId);
                                        if (isRights == false)
                                            break;
                                    }
                                }
                                break;

                            case TMMsgMsg.TaskOperationType.TASK_OPERATION_GET_GLOBAL_FILTER_LIST:
                                {
                                    tmOut = reqXml;
                                    string tmInOut = tmOut.ToString();
                                    db.TM_SecurityCheckForTask(userId, localeId, opTypeInt, ref tmInOut, dBORMContext);
                                    XmlManagedMsg.XMLDecoder.ReadXml(tmInOut, resp);
                                    _debug.LogFunction(2, "canUserSchedule", 0, "TM_SecurityCheckForTask output [{0}]", tmInOut);

                                    if (resp.errorCode != 0)
                                    {
                                        ErrorCode = resp.errorCode;
                                        ErrorString = resp.errorMessage;
                                    }
                                    else
                                    {
                                        isRights = true;
                                    }
                                }
                                break;

                            case TMMsgMsg.TaskOperationType.TASK_OPERATION_GENERIC_FULL_BROWSE_REQUEST:
                            case TMMsgMsg.TaskOperationType.TASK_OPERATION_INDEX_NODE_ATS:
                            case TMMsgMsg.TaskOperationType.TASK_OPERATION_EMSQL_METRICS_COLLECTION:
                            case TMMsgMsg.TaskOperationType.TASK_OPERATION_LMS_INFO_COLLECTION:
                            case TMMsgMsg.TaskOperationType.TASK_ADMIN_SRM_SUGGESTED_RELEASES:
                                isRights = true;
                                break;

                            case TMMsgMsg.TaskOperationType.TASK_OPERATION_EMSQL_DO_BACKUP:
                                isRights = securityCheck.userHasCapability((uint)userId, (uint)EvExternalCppSharp.EvSecurityCheckManaged.CapabilityType.CTYPE_ADMIN_SCHEDULE_DATA_BACKUP);
                                if (!isRights)
                                {
                                    // runSearchPhase must be exactly 1 for the metadata-backup
                                    // capability to be accepted in place of the data-backup one.
                                    if (subTaskInfo.options.adminOpts.infoMgmtOption != null && subTaskInfo.options.adminOpts.infoMgmtOption.runSearchPhase == 1)
                                    {
                                        isRights = securityCheck.userHasCapability((uint)userId, (uint)EvExternalCppSharp.EvSecurityCheckManaged.CapabilityType.CTYPE_ADMIN_SCHEDULE_METADATA_BACKUP);
                                    }
                                }
                                break;

                            case TMMsgMsg.TaskOperationType.TASK_OPERATION_EMSQL_AUTOMATED_LOG_MONITORING:
                                // Log monitoring schedules are checked with canEditLMSchedule for
                                // the request's monitoring policy and task id 0, with every
                                // argument cast to uint.
                                isRights = securityCheck.canEditLMSchedule((uint)userId, (uint)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL, (uint)subTaskInfo.options.adminOpts.logMonitoringOption.monitoringPolicyEntity.policyId, 0);
                                break;

                            default:
                                isRights = securityCheck.canManageCommServe(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL);
                                break;
                        }

                        if (!isRights && (int)subTaskInfo.subTask.operationType == (int)TMMsgMsg.TaskOperationType.TASK_OPERATION_SCHEDULED_ARCHIVING)
                        {
                            //If the Tape pools assocatiation cannot be found then it is a valid case and is an upgrade scenario
                            List<GetStoragePolicyForUserResult> storagePoliciesForUser = db.daGetStoragePolicyForUser(userId, dBORMContext);
                            // Same scheduled-archiving fallback as in CanCreateTask: at least one
                            // storage policy returned for the user grants.
                            if (storagePoliciesForUser != null && storagePoliciesForUser.Count > 0)
                            {
                                isRights = true;
                            }
                        }
                        if (!isRights)
                        {
                            if (ErrorString == null || ErrorString.Length == 0)
                                ErrorString = securityCheck.getResponseString();
                        }
                        else if (taskInfo.task.taskType != TMMsgMsg.TaskType.TASK_LOG
                            && (int)subTaskInfo.subTask.operationType != (int)TMMsgMsg.TaskOperationType.TASK_OPERATION_RECONCILIATION
                            && (int)subTaskInfo.subTask.operationType != (int)TMMsgMsg.TaskOperationType.TASK_ADMIN_REPORT
                            && (int)subTaskInfo.subTask.operationType != (int)TMMsgMsg.TaskOperationType.TASK_OPERATION_GET_GLOBAL_FILTER_LIST
                            && (int)subTaskInfo.subTask.operationType != (int)TMMsgMsg.TaskOperationType.TASK_OPERATION_INDEX_NODE_ATS
                            && (int)subTaskInfo.subTask.operationType != (int)TMMsgMsg.TaskOperationType.TASK_OPERATION_GENERIC_FULL_BROWSE_REQUEST
                            && (int)subTaskInfo.subTask.operationType != (int)TMMsgMsg.TaskOperationType.TASK_OPERATION_EMSQL_METRICS_COLLECTION
                            && (int)subTaskInfo.subTask.operationType != (int)TMMsgMsg.TaskOperationType.TASK_OPERATION_MOVE_DATA_SET
                            && (int)subTaskInfo.subTask.operationType != (int)TMMsgMsg.TaskOperationType.TASK_OPERATION_EMSQL_AUTOMATED_LOG_MONITORING
                            && (int)subTaskInfo.subTask.operationType != (int)TMMsgMsg.TaskOperationType.TASK_OPERATION_RUN_VAULT_TRACKER_POLICY
                            && (int)subTaskInfo.subTask.operationType != (int)TMMsgMsg.TaskOperationType.TASK_OPERATION_EXTERNAL_NOTIFICATION_EMAIL
                            && (int)subTaskInfo.subTask.operationType != (int)TMMsgMsg.TaskOperationType.TASK_OPERATION_EMSQL_RUN_SCHEDULED_REPORT
                            && (int)subTaskInfo.subTask.operationType != (int)TMMsgMsg.TaskOperationType.EV_SCHED_REPORT
                            && (int)subTaskInfo.subTask.operationType != (int)TMMsgMsg.TaskOperationType.TASK_OPERATION_DISCOVER_MEDIA
                            && (int)subTaskInfo.subTask.operationType != (int)TMMsgMsg.TaskOperationType.TASK_OPERATION_EMSQL_DELETE_RETENTION
                            && (int)subTaskInfo.subTask.operationType != (int)TMMsgMsg.TaskOperationType.TASK_OPERATION_AGE_OR_DELETE_DATA)
                        {
                            // A granted admin or aux-copy subtask must also pass
                            // canAdministerAdminSchedule, unless the task is TASK_LOG or its
                            // operation is one of those excluded in the condition. Example:
                            // TASK_OPERATION_AGING granted by canManageArchive still needs this;
                            // TASK_OPERATION_RECONCILIATION does not.
                            isRights = securityCheck.canAdministerAdminSchedule(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL);
                            if (!isRights)
                            {
                                ErrorString = securityCheck.getResponseString();
                            }
                        }
                        break;
                    }
            }
            return isRights;
        }

        /// <summary>
        /// Added dummy capability check to make sure only specific users can manage tasks
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="localeId"></param>
        /// <returns></returns>
        public bool CanManageTasks(int userId, int localeId)
        {
			// Task management as a whole requires canManageCommServe. ErrorString takes the
			// wrapper's response text even when the check passes.
			using (EvExternalCppSharp.EvSecurityCheckManagedCppSharp securityCheck = new EvExternalCppSharp.EvSecurityCheckManagedCppSharp(localeId))
            {
                bool isRights = securityCheck.canManageCommServe(userId, (int)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL);

                ErrorString = securityCheck.getResponseString();
                return isRights;
            }
        }

        /// <summary>
        /// Re-checks a user's rights on a stored task. It rebuilds the task's TaskInfo from its id
        /// and wraps it in a CreateTaskReq, which is encoded as the request XML the database checks
        /// expect. CanCreateTask then runs with endUser false and the given operation type. A
        /// failure to load the task sets DIFF_UI_GENERAL_ERR with a message naming the task id.
        /// </summary>
        public bool CheckCredentials(TmTask task, int userId, int localeId, TMMsgMsg.TaskOpType type, CommServDBORMContext dBORMContext=null)
        {
            TMMsgMsg.CreateTaskReq createTaskReq = null;
            TMMsgMsg.TaskInfo taskInfo = null;
            Util util = new Util();
            try
            {
                createTaskReq = new TMMsgMsg.CreateTaskReq();
                taskInfo = util.GetTaskInfo(task.TaskId, userId, localeId, dBORMContext);
                if (type == TMMsgMsg.TaskOpType.OP_TASK_AUTH_ENCRYPT)
                {
                    // OP_TASK_AUTH_ENCRYPT is judged as a backup task, so it goes through the
                    // per-subtask branch, where this operation type also enables the overwrite
                    // check for restores.
                    taskInfo.task.taskType = TMMsgMsg.TaskType.TASK_BACKUP;
                }
                createTaskReq.taskInfo = taskInfo;
            }
            catch (Exception e)
            {
                ErrorCode = (int)TMMsgMsg.TMResponseErrorCodes.DIFF_UI_GENERAL_ERR;
                ErrorString = string.Format("Could not get original XML info from taskId [{0}]", task.TaskId);
                Util.LogException("Security.CheckCredentials", 0, ErrorString, e);
                return false;
            }

            bool result = false;
            XElement xml = null;
            // The request is encoded to XML text and parsed back into an XElement because the
            // checks take reqXml as an XElement and serialize it again for
            // TM_SecurityCheckForTask.
            xml = XElement.Parse(XmlManagedMsg.XMLEncoder.encode(createTaskReq));
            if (taskInfo != null)
            {
                // A null TaskInfo skips the check and returns false without setting ErrorCode or
                // ErrorString.
                result = CanCreateTask(taskInfo, userId, localeId, false, xml, "Security.CheckCredentials", type, dBORMContext);
            }

            return result;
        }

        /// <summary>
        /// Constant true: for power-search restores, the data-lock validation done before this call
        /// is the only gate.
        /// </summary>
        static bool CanRunPowerRestore()
        {
            return true;
        }


        // Log Monitoring Project security methods.
        public bool canDeleteLMSchedule(uint taskId, uint monitoringPolicyId, uint userId, int localeId )
        {
            // Parameter order here is taskId, monitoringPolicyId, userId, while canEditLMSchedule
            // below takes userId, monitoringPolicyId, taskId. Both forward to the native method as
            // userId, entity type, policy id, task id. ErrorString takes the response text whether
            // or not the check passed.
            using (EvExternalCppSharp.EvSecurityCheckManagedCppSharp securityCheck = new EvExternalCppSharp.EvSecurityCheckManagedCppSharp(localeId))

            {
                bool isRights = securityCheck.canDeleteLMSchedule(userId, (uint)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL, monitoringPolicyId, taskId);
                ErrorString = securityCheck.getResponseString();
                return isRights;
            }
        }
        public bool canEditLMSchedule(uint userId, uint monitoringPolicyId, uint taskId, int localeId)
        {
            // Same pattern as the delete check: a fresh wrapper for the locale, one native call,
            // the response text copied to ErrorString, and the wrapper disposed on return.
            using (EvExternalCppSharp.EvSecurityCheckManagedCppSharp securityCheck = new EvExternalCppSharp.EvSecurityCheckManagedCppSharp(localeId))
            {
                bool isRights = securityCheck.canEditLMSchedule(userId, (uint)EvExternalCppSharp.EvSecurityCheckManaged.EntityTypes.TM_ENTY_NODAL, monitoringPolicyId, taskId);
                ErrorString = securityCheck.getResponseString();
                return isRights;
            }
        }
        #endregion
    }
}
