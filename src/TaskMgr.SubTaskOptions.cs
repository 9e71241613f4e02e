/*
 * Turns a task's subtasks into option rows. Weekday flags and monthly schedule fields become
 * frequency-interval numbers. Restore subtasks get bit masks built from their own option rows plus
 * values read from the database. Backup and admin subtasks have their bit options filled by a
 * stored procedure. InsertBitOptions drives the option pass: it first adds missing entities for
 * the task, then for each subtask runs AddBitOptions and AddMachineUInfoOptions, which append new
 * TmSubTaskOptions to that subtask's own collection while the restore path also reads from it.
 * Task changes are audited by handing XML renderings of the old and new TaskInfo to an XML-diff
 * helper, and an options XML tree is flattened recursively into option rows keyed by path strings.
 */
using AppMgrCppSharp;
using CV.WebServer.Handlers;
using CV.WebServer.Services;
using EvExternalCppSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using TMMsgMsg;
using XmlManagedMsg;

namespace EvTaskMgrManaged
{
    public partial class TaskMgr : CVWebHandlerBase
    {
        /// <summary>
        /// Packs the seven day flags into one weekday bit mask, with Sunday as bit 0 (value 1) up
        /// to Saturday as bit 6 (value 64). For example, Monday, Wednesday and Friday give 2 + 8 +
        /// 32 = 42. The result is written to freqInterval only when at least one day is set. With
        /// no day selected, the caller's existing value is kept and then logged.
        /// </summary>
        private void FormFreqIntervalFromDaysToRun(DaysToRun daysToRunObj, ref int freqInterval)
        {
            int freqIntervalVal = 0;
            if (daysToRunObj.Sunday)
            {
                _debug.LogFunction(5, "TaskMgr.FormFreqIntervalFromDaysToRun", 0, "Frequency interval Sunday");
                // Math.Pow returns a double, so each power of two is cast back to int; the values
                // 1 through 64 convert exactly.
                freqIntervalVal += (int)Math.Pow(2, 0);
            }
            if (daysToRunObj.Monday)
            {
                _debug.LogFunction(5, "TaskMgr.FormFreqIntervalFromDaysToRun", 0, "Frequency interval Monday");
                freqIntervalVal += (int)Math.Pow(2, 1);
            }
            if (daysToRunObj.Tuesday)
            {
                _debug.LogFunction(5, "TaskMgr.FormFreqIntervalFromDaysToRun", 0, "Frequency interval Tuesday");
                freqIntervalVal += (int)Math.Pow(2, 2);
            }
            if (daysToRunObj.Wednesday)
            {
                _debug.LogFunction(5, "TaskMgr.FormFreqIntervalFromDaysToRun", 0, "Frequency interval Wednesday");
                freqIntervalVal += (int)Math.Pow(2, 3);
            }
            if (daysToRunObj.Thursday)
            {
                _debug.LogFunction(5, "TaskMgr.FormFreqIntervalFromDaysToRun", 0, "Frequency interval Thursday");
                freqIntervalVal += (int)Math.Pow(2, 4);
            }
            if (daysToRunObj.Friday)
            {
                _debug.LogFunction(5, "TaskMgr.FormFreqIntervalFromDaysToRun", 0, "Frequency interval Friday");
                freqIntervalVal += (int)Math.Pow(2, 5);
            }
            if (daysToRunObj.Saturday)
            {
                _debug.LogFunction(5, "TaskMgr.FormFreqIntervalFromDaysToRun", 0, "Frequency interval Saturday");
                freqIntervalVal += (int)Math.Pow(2, 6);
            }
            
            // Zero can only mean that no day flag was set, and in that case the ref argument is
            // left as the caller passed it.
            if (freqIntervalVal != 0)
            {
                freqInterval = freqIntervalVal;
            }

            _debug.LogFunction(5, "TaskMgr.FormFreqIntervalFromDaysToRun", 0, "Frequency interval value [{0}].", freqInterval);
        }

        /// <summary>
        /// Fills the monthly schedule numbers from DaysToRun. For a monthly pattern only
        /// lFreqInterval changes, taking the day number of the month. Any other freqType is treated
        /// as the relative form: the day enum becomes lFreqInterval and the week enum becomes
        /// lFreqRelativeInterval. In the monthly case lFreqRelativeInterval keeps whatever the
        /// caller passed in.
        /// </summary>
        private void FormFreqIntervalsFromDaysToRun(DaysToRun daysToRunObj, int freqType, ref int lFreqInterval, ref int lFreqRelativeInterval)
        {
            if ((int)FreqType.TMTASKMGR_MONTHLY == freqType)
            {
                lFreqInterval = daysToRunObj.onDayNumber;
                _debug.LogFunction(5, "TaskMgr.FormFreqIntervalsFromDaysToRun", 0, "Frequency interval Monthly");
            }
            else
            {
                // Every freqType other than TMTASKMGR_MONTHLY lands here, not only a
                // relative-monthly one. The day and week enums are stored by their numeric values.
                lFreqInterval = (int)daysToRunObj.day;
                lFreqRelativeInterval = (int)daysToRunObj.week;
                _debug.LogFunction(5, "TaskMgr.FormFreqIntervalsFromDaysToRun", 0, "Frequency interval Monthly Relative");
            }

            _debug.LogFunction(5, "TaskMgr.FormFreqIntervalsFromDaysToRun", 0, "Frequency interval [{0}], relative [{1}]", lFreqInterval, lFreqRelativeInterval);
        }

        /// <summary>
        /// Missing entities for the task are added through the database first. Then every subtask
        /// gets its bit options and, for backup and restore, its machine identity options appended
        /// to its own TmSubTaskOptions collection.
        /// </summary>
        private void InsertBitOptions(TmTask task, ICVTMDataContext db, CommServDBORMContext dbContext)
        {
            AddMissingEntities(task, db, dbContext);

            foreach (TmSubTask subtask in task.TmSubTask)
            {
                // The application type comes from the first associated entity in enumeration
                // order, or 0 when the task has none. It is the same for every subtask. The
                // restore path compares it with NETWORK_SHARE to decide whether the restore mask
                // goes through NAS conversion.
                CvAppType appType = (CvAppType)((task.TmAssocEntities != null && task.TmAssocEntities.Count > 0) ? task.TmAssocEntities.ElementAt(0).ApptypeId : 0);

                // Both calls receive the subtask's own option collection. AddMachineUInfoOptions
                // reads nothing from it, so it does not depend on the rows AddBitOptions adds.
                AddBitOptions(task, subtask.TmSubTaskOptions, subtask, appType, dbContext);
                AddMachineUInfoOptions(subtask, subtask.TmSubTaskOptions);
            }
        }

        /// <summary>
        /// Appends security options only for backup and restore subtasks; other subtask types get
        /// nothing here. The machine UID and user name are added as a pair, and only when both are
        /// non-null. The overwrite permission is added independently of them unless the
        /// ignoreChecks field is set. All three values come from the _security field, not from the
        /// subtask.
        /// </summary>
        private void AddMachineUInfoOptions(TmSubTask subTask, ICollection<TmSubTaskOptions> subTaskOptions)
        {
            if (subTask.SubTaskType == ((int)SubTaskTypeConst.RESTORE) || subTask.SubTaskType == ((int)SubTaskTypeConst.BACKUP))
            {
                //Only backup and restore job types shall have security options set.
                if (_security.MachineUID != null && _security.MachineUserName != null)
                {
                    // Both identity rows are typed as generic strings and carry the _security
                    // values as they are.
                    TmSubTaskOptions subTaskOptions1 = new TmSubTaskOptions
                    {
                        OptionId = ((int)OptionIDv2.SECURITYOPTION_RST_MACHINEUID),
                        Type = (int)GenericOptionType.GENERIC_OPTION_TYPE_STRING,
                        Value = _security.MachineUID
                    };

                    subTaskOptions.Add(subTaskOptions1);

                    TmSubTaskOptions subTaskOptions2 = new TmSubTaskOptions
                    {
                        OptionId = ((int)OptionIDv2.SECURITYOPTION_RST_MACHINEUSERNAME),
                        Type = (int)GenericOptionType.GENERIC_OPTION_TYPE_STRING,
                        Value = _security.MachineUserName
                    };

                    _debug.LogFunction(5, "TaskMgr.AddMachineUInfoOptions", 0, "Set RST_MACHINE_UID [{0}] RST_MACHINE_UNAME [{1}]", subTaskOptions1.Value, subTaskOptions2.Value);
                    subTaskOptions.Add(subTaskOptions2);
                }

                // With ignoreChecks set, no RST_CAN_OVERWRITE row is written at all, rather than a
                // default value.
                if(!ignoreChecks)
                {
                    _debug.LogFunction(5, "TaskMgr.AddMachineUInfoOptions", 0, "Set RST_CAN_OVERWRITE [{0}]", (int)_security.canOverWrite);
                    // canOverWrite is stored as the decimal string of its integer value, with an
                    // int option type, unlike the two string rows above.
                    TmSubTaskOptions subTaskOptions3 = new TmSubTaskOptions()
                    {
                        OptionId = ((int)OptionIDv2.SECURITYOPTION_RST_CAN_OVERWRITE),
                        Type = (int)GenericOptionType.GENERIC_OPTION_TYPE_INT,
                        Value = ((int)_security.canOverWrite).ToString()
                    };
                    subTaskOptions.Add(subTaskOptions3);
                }
                else
                {
                    _debug.LogFunction(5, "TaskMgr.AddMachineUInfoOptions", 0, "Ignore check is set. Not setting RST_CAN_OVERWRITE option");
                }
            }
        }

        /// <summary>
        /// Asks the data layer to add any entities missing for the task through
        /// TM_AddMissingEnities, passing 0 as the second argument. The return code and error text
        /// it fills by reference are not read afterward.
        /// </summary>
        private void AddMissingEntities(TmTask task, ICVTMDataContext db, CommServDBORMContext dbContext)
        {
            _debug.LogFunction(4, "TaskMgr.AddMissingEntities", 0, "Step 1 Adding missing Entities for taskId [{0}] ", task.TaskId);
            System.Nullable<int> ret = 0;
            string errorString = "";
            db.TM_AddMissingEnities(task.TaskId, 0, ref ret, ref errorString, dbContext);
        }

        /// <summary>
        /// Builds the bit-option rows for one subtask, choosing by subtask type. Restore options
        /// are computed here from the subtask's own option rows and from database lookups. Backup
        /// and admin options are left to the TM_AddBitOptions stored procedure. Any other subtask
        /// type matches no case and gets nothing. The db context from InsertBitOptions is not a
        /// parameter here, so the backup and admin branches resolve ICVTMDataContext from the
        /// service container.
        /// </summary>
        private void AddBitOptions(TmTask task, ICollection<TmSubTaskOptions> subTaskOptions, TmSubTask subtaskData, CvAppType appType, CommServDBORMContext dbContext)
        {
            long bitOption;
            Util taskUtil = new Util();

            switch ((SubTaskTypeConst)subtaskData.SubTaskType)
            {
                case SubTaskTypeConst.RESTORE:
                    int optionValue = 0;
                    string extendedOptString = "";
                    _debug.LogFunction(4, "TaskMgr.AddBitOptions", 0, "Build common restore bit options");
                    // BuildCommonRstBitOptions also appends RST_NAS_OPTION to subTaskOptions, so
                    // the NAS row is added before RST_OPTION.
                    bitOption = BuildCommonRstBitOptions(subTaskOptions, subtaskData, appType, dbContext);
                    _debug.LogFunction(4, "TaskMgr.AddBitOptions", 0, "RST_OPTION =  {0}", bitOption);
                    TmSubTaskOptions rstOption = new TmSubTaskOptions
                    {
                        OptionId = ((int)OptionIDv2.SAPPLICATIONOPTION_RST_OPTION),
                        Type = (int)GenericOptionType.GENERIC_OPTION_TYPE_STRING,
                        Value = bitOption.ToString()
                    };

                    subTaskOptions.Add(rstOption);

                    //calculate the idaspecfic restore options, if any
                    _debug.LogFunction(4, "TaskMgr.AddBitOptions", 0, "Build IDA specific restore bit options");
                    // Appends RST_SQL_OPTION and RST_ORACLE_OPTION. It returns nothing, so its
                    // masks reach the subtask only through those rows.
                    BuildIDASpecificRstBitOptions(subTaskOptions, subtaskData, appType, dbContext);

                    // The extended option string starts from the value stored for this subtask
                    // under IS_RESTORE_OPT. The blocks below amend it one bit at a time through
                    // Util.SetExtendedOption.
                    extendedOptString = taskUtil.GetExtendedOptionString(0, subtaskData.SubTaskId, IntelliSnap.IS_RESTORE_OPT, dbContext);
                    _debug.LogFunction(4, "TaskMgr.AddBitOptions", 0, "RESTORE_EXTENDED_OPTION =  {0}", extendedOptString);

                    bitOption = -1;
                    // A SYBASERSTOPTION_RESTORE_TYPE value of 0 selects the
                    // restore-this-database-only bit for the extended string.
                    optionValue = Util.GetOptionValue(subTaskOptions, (int)OptionIDv2.SYBASERSTOPTION_RESTORE_TYPE);
                    if (optionValue == 0)
                    {
                        _debug.LogFunction(5, "TaskMgr.AddBitOptions", 0, "SYBASERSTOPTION_RESTORE_TYPE restore option is set");
                        bitOption = (int)RestoreOption2.RESTORE_BITS2_RESTORE_THIS_DB_ONLY;
                        extendedOptString = Util.SetExtendedOption(extendedOptString, bitOption);
                    }

                    // The volume-level restore type is cast onto VolumeLevelRestoreType and mapped
                    // to one of four RESTORE_BITS3 values.
                    optionValue = Util.GetOptionValue(subTaskOptions, (int)OptionIDv2.RESTOPTIONV2_VOLUMELEVELRESTORETYPE);
                    switch ((VolumeLevelRestoreType)optionValue)
                    {
                        case VolumeLevelRestoreType.VOL_L_V_VIRTUAL_MACHINE:
                            _debug.LogFunction(5, "TaskMgr.AddBitOptions", 0, "VIRTUAL_MACHINE restore option is set");
                            bitOption = (int)RestoreOption2.RESTORE_BITS3_VOL_L_VIRTUAL_MACHINE;
                            break;
                        case VolumeLevelRestoreType.VOL_L_PHYSICAL_VOLUME:
                            _debug.LogFunction(5, "TaskMgr.AddBitOptions", 0, "PHYSICAL_VOLUME restore option is set");
                            bitOption = (int)RestoreOption2.RESTORE_BITS3_VOL_L_PHYSICAL_VOLUME;
                            break;
                        case VolumeLevelRestoreType.VOL_L_VMDK_FILES:
                            _debug.LogFunction(5, "TaskMgr.AddBitOptions", 0, "VMDK_FILES restore option is set");
                            bitOption = (int)RestoreOption2.RESTORE_BITS3_VOL_L_VMDK_FILES;
                            break;
                        case VolumeLevelRestoreType.VOL_L_VIRTUAL_HARD_DISKS:
                            _debug.LogFunction(5, "TaskMgr.AddBitOptions", 0, "VIRTUAL_HARD_DISKS restore option is set");
                            bitOption = (int)RestoreOption2.RESTORE_BITS3_VOL_L_VIRTUAL_HARD_DISKS;
                            break;
                    }
                    extendedOptString = Util.SetExtendedOption(extendedOptString, bitOption);

                    bitOption = -1;
                    // The apply-to-all-logs option is checked for two values. A value of 1 adds
                    // the apply-to-all-logs bit and 0 adds the command-line option bit; any other
                    // value adds neither.
                    optionValue = Util.GetOptionValue(subTaskOptions, (int)OptionIDv2.COPYPRECEDENCE_APPLY_TO_ALL_THE_LOGS_IN_CYCLE);
                    if (1 == optionValue)
                    {
                        _debug.LogFunction(5, "TaskMgr.AddBitOptions", 0, "RESTORE_ALL_THE_LOGS_IN_CYCLE restore option is set");
                        bitOption = (int)RestoreOption2.RESTORE_BITS2_APPLY_TO_ALL_THE_LOGS_IN_CYCLE;
                        extendedOptString = Util.SetExtendedOption(extendedOptString, bitOption);
                    }

                    if (optionValue == 0)
                    {
                        _debug.LogFunction(5, "TaskMgr.AddBitOptions", 0, "RESTORE_LOGS_TO_A_SEPERATE_LOCATION restore option is set");
                        bitOption = (int)RestoreOption2.RESTORE_BITS_CMD_LINE_OPTION;
                        extendedOptString = Util.SetExtendedOption(extendedOptString, bitOption);
                    }

                    _debug.LogFunction(4, "TaskMgr.AddBitOptions", 0, "RST_EXTENDED =  {0}", extendedOptString);
                    // The finished extended string is written twice with identical values, under
                    // RST_OPTION_EXTENDED and under ADV_RESTORE_EXTENDED_OPTIONS.
                    TmSubTaskOptions rstOption_ext = new TmSubTaskOptions
                    {
                        OptionId = ((int)OptionIDv2.SAPPLICATIONOPTION_RST_OPTION_EXTENDED),
                        Type = (int)GenericOptionType.GENERIC_OPTION_TYPE_STRING,
                        Value = extendedOptString
                    };

                    subTaskOptions.Add(rstOption_ext);

                    TmSubTaskOptions advRstOption_ext = new TmSubTaskOptions
                    {
                        OptionId = ((int)OptionIDv2.RESTOPTIONV2_ADV_RESTORE_EXTENDED_OPTIONS),
                        Type = (int)GenericOptionType.GENERIC_OPTION_TYPE_STRING,
                        Value = extendedOptString
                    };

                    subTaskOptions.Add(advRstOption_ext);

                    //set retry interval for snaprecovery
                    if ((subtaskData != null) && (subtaskData.SubTaskType == ((int)SubTaskTypeConst.RESTORE)) && (subtaskData.TmPatternAssocs != null) && (subtaskData.TmPatternAssocs.SingleOrDefault() != null) && (subtaskData.TmPatternAssocs.Single().Pattern != null) && (subtaskData.TmPatternAssocs.Single().Pattern.FreqType == ((int)FreqType.TMTASKMGR_UNCONFIGURED_EVENTS) && subtaskData.TmPatternAssocs.Single().Pattern.FreqInterval > 0))
                    {
                        TmSubTaskOptions retryIntervalOpt = new TmSubTaskOptions
                        {
                            OptionId = ((int)OptionIDv2.UAC_RETRYINTERVAL_OPT),
                            Type = (int)GenericOptionType.GENERIC_OPTION_TYPE_INT,
                            Value = subtaskData.TmPatternAssocs.Single().Pattern.FreqInterval.ToString()
                        };

                        subTaskOptions.Add(retryIntervalOpt);
                    }

                    break;

                case SubTaskTypeConst.BACKUP:
                    // Backup options come entirely from the database procedure; nothing is
                    // appended to subTaskOptions in memory for this case.
                    System.Nullable<int> lRetValue = 0;
                    string     errorString = "";

                    _debug.LogFunction(5, "TaskMgr.AddBitOptions", 0, "Adding backup options, calling TM_AddBitOptions for taskId [{0}], subTaskId [{1}], subtaskType [{2}]", task.TaskId, subtaskData.SubTaskId, subtaskData.SubTaskType);

                    var dataContext = base.GetService<ICVTMDataContext>();
                    //call sp in database
                    dataContext.TM_AddBitOptions(task.TaskId, subtaskData.SubTaskId, subtaskData.SubTaskType, ref lRetValue, ref errorString, dbContext);
                    _debug.LogFunction(5, "TaskMgr.AddBitOptions", 0, "{0}", errorString);

                    // Any result other than ERROR_CODE_TM_NOERROR is only logged at level 1. The
                    // method returns normally and InsertBitOptions moves on to the next subtask.
                    if (lRetValue != ErrorCode.ERROR_CODE_TM_NOERROR)
                    {
                        _debug.LogFunction(1, "TaskMgr.AddBitOptions", 0, "Could not set bit options for subTaskId [{0}]. ErrorString [{1}]", subtaskData.SubTaskId, errorString);
                    }
                    break;

                case SubTaskTypeConst.ADMIN:
                    // Admin subtasks take the same stored-procedure path as backup. The locals
                    // have distinct names because all sections of a C# switch share one
                    // declaration scope.
                    System.Nullable<int> lRetValueAdmin = 0;
                    string errorStringAdmin = "";

                    _debug.LogFunction(5, "TaskMgr.AddBitOptions", 0, "Adding admin options, calling TM_AddBitOptions");

                    var dataContextAdmin = base.GetService<ICVTMDataContext>();
                    //call sp in database
                    dataContextAdmin.TM_AddBitOptions(task.TaskId, subtaskData.SubTaskId, subtaskData.SubTaskType, ref lRetValueAdmin, ref errorStringAdmin, dbContext);
                    _debug.LogFunction(5, "TaskMgr.AddBitOptions", 0, "{0}", errorStringAdmin);

                    if (lRetValueAdmin != ErrorCode.ERROR_CODE_TM_NOERROR)
                    {
                        _debug.LogFunction(1, "TaskMgr.AddBitOptions", 0, "Could not set bit options for subTaskId [{0}]. ErrorString [{1}]", subtaskData.SubTaskId, errorStringAdmin);
                    }
                    break;
            }
        }

        /// <summary>
        /// Computes the common restore bit mask that the caller saves as RST_OPTION, and along the
        /// way the NAS mask saved as RST_NAS_OPTION. Each option group reads one row from
        /// subTaskOptions, maps its value through an enum switch and ORs in the matching
        /// RestoreOption or RestoreOption2 bit. A value that matches no case adds nothing. Bits
        /// stored in the database for the subtask are ORed in last. For network-share apps the
        /// combined mask is then converted together with the NAS mask.
        /// </summary>
        private long BuildCommonRstBitOptions(ICollection<TmSubTaskOptions> subTaskOptions, TmSubTask subtaskData, CvAppType appType, CommServDBORMContext dbContext)
        {
            int        optionValue;
            int        nasOpt = 0;
            Util       taskUtil = new Util();
            long       bitopt = 0;
            NasObjectApiManagedCppSharp  nasApiMgr = new NasObjectApiManagedCppSharp();

            _debug.LogFunction(4, "TaskMgr.BuildCommonRstBitOptions", 0, "Calculating options for restore");

            //generate the bitvalue for the common resore options
            bitopt = 0;
            // NAS bits start from the value stored for the subtask under IS_NAS_OPT, narrowed to
            // int by the cast. The direct-access choice can only add bits to it.
            nasOpt = (int)taskUtil.GetBitWiseOption(0, subtaskData.SubTaskId, IntelliSnap.IS_NAS_OPT, dbContext);

            _debug.LogFunction(4, "TaskMgr.BuildCommonRstBitOptions", 0, "RST_NAS_OPTION option after generating =  {0}", nasOpt);

            //NFS option in the subtask option table
            optionValue = Util.GetOptionValue(subTaskOptions, (int)OptionIDv2.RESTOPTIONV2_NFSACCESSCHOICE);

            // Direct-access choices map to two NAS bits: OFF sets both 512 and 1024, ON sets only
            // 512, and system-recommended sets only 1024. For example, a stored NAS value of 0
            // with OFF gives 512 | 1024 = 1536.
            switch ((DirectAccessChoice)optionValue)
            {
                case DirectAccessChoice.USE_DIRECTACCESS_OFF:
                    _debug.LogFunction(5, "TaskMgr.BuildCommonRstBitOptions", 0, "USE_DIRECTACCESS_OFF restore option is set");
                    nasOpt |= 512;      //"NAS_OPT_DIRECT_ACCESS_OFF";
                    nasOpt |= 1024;     //"NAS_OPT_DIRECT_ACCESS_FOR_RESTORE"; 
                    break;

                case DirectAccessChoice.USE_DIRECTACCESS_ON:
                    _debug.LogFunction(5, "TaskMgr.BuildCommonRstBitOptions", 0, "USE_DIRECTACCESS_ON restore option is set");
                    nasOpt |= 512;      //"NAS_OPT_DIRECT_ACCESS_OFF";
                    break;

                case DirectAccessChoice.USE_DIRECTACCESS_SYSRECOM:
                    _debug.LogFunction(5, "TaskMgr.BuildCommonRstBitOptions", 0, "USE_DIRECTACCESS_SYSRECOM restore option is set");
                    nasOpt |= 1024;     //"NAS_OPT_DIRECT_ACCESS_FOR_RESTORE"; 
                    break;
            }

            _debug.LogFunction(4, "TaskMgr.BuildCommonRstBitOptions", 0, "RST_NAS_OPTION =  {0}", nasOpt);

            TmSubTaskOptions rstOption_nas = new TmSubTaskOptions
            {
                OptionId = ((int)OptionIDv2.SAPPLICATIONOPTION_RST_NAS_OPTION),
                Type = (int)GenericOptionType.GENERIC_OPTION_TYPE_STRING,
                Value = nasOpt.ToString()
            };
            // nasOpt is not changed after this point, so the RST_NAS_OPTION row holds the same
            // value that convertNasOption receives below.
            subTaskOptions.Add(rstOption_nas);

            //sybase restore opions
            optionValue = Util.GetOptionValue(subTaskOptions, (int)OptionIDv2.SYBASERSTOPTIONV2_SYBASE_RECOVERSTATE);
            // The Sybase recovery state sets either the recover or the no-recover state bit; other
            // values leave both clear.
            switch ((SybaseRecoverType)optionValue)
            {
                case SybaseRecoverType.SYBASE_STATE_RECOVER:
                    _debug.LogFunction(5, "TaskMgr.BuildCommonRstBitOptions", 0, "STATE_RECOVER restore option is set");
                    bitopt |= (int)RestoreOption.RESTORE_STATEOPT_RECOVER;
                    break;

                case SybaseRecoverType.SYBASE_STATE_NORECOVER:
                    _debug.LogFunction(5, "TaskMgr.BuildCommonRstBitOptions", 0, "STATE_NORECOVER restore option is set");
                    bitopt |= (int)RestoreOption.RESTORE_STATEOPT_NORECOVER;
                    break;
            }

            //Share point doc restore option
            optionValue = Util.GetOptionValue(subTaskOptions, (int)OptionIDv2.SHAREPTRSTOPTIONS_SHAREPOINT_REST_FILE_ACTION);
            // The SharePoint file action picks exactly one of three document-state bits when it
            // matches a case.
            switch ((SharePointDocRstOptionType)optionValue)
            {
                case SharePointDocRstOptionType.SPFILE_REST_IN_CHECKEDIN_STATE:
                    _debug.LogFunction(5, "TaskMgr.BuildCommonRstBitOptions", 0, "RESTORE_IN_CHECKED_STATE restore option is set");
                    bitopt |= (long)RestoreOption2.RESTORE_BITS_SHAREPOINT_CHECKED_STATE;
                    break;

                case SharePointDocRstOptionType.SPFILE_REST_IN_UNDER_VERSN_CONTROL:
                    _debug.LogFunction(5, "TaskMgr.BuildCommonRstBitOptions", 0, "RESTORE_IN_CREATED_STEATE restore option is set");
                    bitopt |= (long)RestoreOption2.RESTORE_BITS_SHAREPOINT_CREATED_STATE;
                    break;

                case SharePointDocRstOptionType.SPFILE_REST_IN_PUBLISHED_STATE:
                    _debug.LogFunction(5, "TaskMgr.BuildCommonRstBitOptions", 0, "RRESTORE_IN_PUBLISHED_STATE restore option is set");
                    bitopt |= (long)RestoreOption2.RESTORE_BITS_SHAREPOINT_PUBLISHED_STATE;
                    break;
            }

            //ACL options
            optionValue = Util.GetOptionValue(subTaskOptions, (int)OptionIDv2.NTFSRSTOPTIONS_NTFS_RESTORE_ACL_TYPE);
            // USE_ACL_NONE adds no bit, so a data-only restore is the absence of both ACL bits.
            switch ((RestoreACLsType)optionValue)
            {
                case RestoreACLsType.USE_ACL_DATA_FOR_RESTORE:
                    _debug.LogFunction(5, "TaskMgr.BuildCommonRstBitOptions", 0, "ACL_DATA restore option is set");
                    bitopt |= (long)RestoreOption.RESTORE_HONOR_ACL; //we dont have to do anything more. this will restore acl
                    break;
                case RestoreACLsType.USE_ACL_ONLY:
                    _debug.LogFunction(5, "TaskMgr.BuildCommonRstBitOptions", 0, "ACL_ONLY restore option is set");
                    bitopt |= (long)RestoreOption2.RESTORE_BITS_RESTORE_ACL_ONLY; //only ACL is restored
                    break;
                case RestoreACLsType.USE_ACL_NONE: //aka DATA_ONLY
                    _debug.LogFunction(5, "TaskMgr.BuildCommonRstBitOptions", 0, "DATA_ONLY restore option is set");
                    break;
            }

            //Restore strip level
            optionValue = Util.GetOptionValue(subTaskOptions, (int)OptionIDv2.NTFSRSTOPTIONS_NTFS_RESTORE_LEVEL);
            // Only the two strip levels shown set a bit: keep the directory level, or strip one
            // level.
            switch ((StripLevelType)optionValue)
            {
                case StripLevelType.NTFS_RESTORE_STRIP_NONE:
                    _debug.LogFunction(5, "TaskMgr.BuildCommonRstBitOptions", 0, "PRESERVE_LEVEL restore option is set");
                    bitopt |= (long)RestoreOption.RESTORE_HONOR_DIR_NAME; //this option restore with dir level
                    break;

                case StripLevelType.NTFS_RESTORE_STRIP_ONE:
                    _debug.LogFunction(5, "TaskMgr.BuildCommonRstBitOptions", 0, "REMOVE_LEVEL restore option is set");
                    bitopt |= (long)RestoreOption.RESTORE_STRIP_ONE_LVL; //this option restore without dir level
                    break;
            }

            //Netware trustees
            optionValue = Util.GetOptionValue(subTaskOptions, (int)OptionIDv2.NETWARERSTOPTION_TRUSTEE_RST_TYPE);
            // Trustee choices combine two bits. Data-only sets NW_TRUSTEE_RST_WITHOUT,
            // trustees-only sets HONOR_ACL, and data-and-trustee sets both.
            switch ((RestoreNetwareTrustees)optionValue)
            {
                case RestoreNetwareTrustees.USE_TRUSTEE_DATAONLY:
                    _debug.LogFunction(5, "TaskMgr.BuildCommonRstBitOptions", 0, "DATA_ONLY restore option is set");
                    bitopt |= (long)RestoreOption2.RESTORE_BITS_2_NW_TRUSTEE_RST_WITHOUT; //dont restore trustees
                    break;
                case RestoreNetwareTrustees.USE_TRUSTEE_TRUSTEESONLY:
                    _debug.LogFunction(5, "TaskMgr.BuildCommonRstBitOptions", 0, "TRUSTEE_ONLY restore option is set");
                    bitopt |= (long)RestoreOption.RESTORE_HONOR_ACL; //restore trustees
                    break;
                case RestoreNetwareTrustees.USE_TRUSTEE_DATAANDTRUSTEE:
                    _debug.LogFunction(5, "TaskMgr.BuildCommonRstBitOptions", 0, "DATA_TRUSTEE restore option is set");
                    bitopt |= (long)RestoreOption.RESTORE_HONOR_ACL;
                    bitopt |= (long)RestoreOption2.RESTORE_BITS_2_NW_TRUSTEE_RST_WITHOUT;
                    break;
            }

            //sysvol option
            optionValue = Util.GetOptionValue(subTaskOptions, (int)OptionIDv2.SYSTEMSTATEOPTIONS_SYSVOLOPTION);
            // The three sysvol restore kinds each map to one RestoreOption bit: authoritative,
            // non-authoritative or primary replica.
            switch ((SysVolOptionsType)optionValue)
            {
                case SysVolOptionsType.ERAUTH_RESTORE:
                    _debug.LogFunction(5, "TaskMgr.BuildCommonRstBitOptions", 0, "ER_AUTHORITATIVE restore option is set");
                    bitopt |= (long)RestoreOption.RESTORE_AS_AUTHORITATIVE;             //ER auth restore
                    break;

                case SysVolOptionsType.ERNON_AUTH_RESTORE:
                    _debug.LogFunction(5, "TaskMgr.BuildCommonRstBitOptions", 0, "ER_NON_AUTHORITATIVE restore option is set");
                    bitopt |= (long)RestoreOption.RESTORE_AS_NON_AUTHORITATIVE;         //ER non-auth restore
                    break;

                case SysVolOptionsType.ERPRIMARY_RESTORE:
                    _debug.LogFunction(5, "TaskMgr.BuildCommonRstBitOptions", 0, "ER_PRIMARY restore option is set");
                    bitopt |= (long)RestoreOption.RESTORE_AS_PRIMARY_REPLICA;           //ER primary restore
                    break;
            }

            _debug.LogFunction(5, "TaskMgr.BuildCommonRstBitOptions", 0, "bit option before generating =  {0}", bitopt);

            //overwrite the option bits
            bitopt |= taskUtil.GetBitWiseOption(0, subtaskData.SubTaskId, IntelliSnap.IS_OPT_RESTORE, dbContext);

            _debug.LogFunction(5, "TaskMgr.BuildCommonRstBitOptions", 0, "bit option after generating =  {0}", bitopt);

            //Special handling for NAS restores
            if (appType == CvAppType.NETWORK_SHARE)
            {
                _debug.LogFunction(5, "TaskMgr.BuildCommonRstBitOptions", 0, "bit option before convertNasOption =  {0}", bitopt);
                bitopt = nasApiMgr.convertNasOption(2, _optClientId, bitopt, nasOpt);
                _debug.LogFunction(5, "TaskMgr.BuildCommonRstBitOptions", 0, "bit option after convertNasOption =  {0}", bitopt);

            }
            
            return bitopt;
        }

        /// <summary>
        /// Builds the application-specific restore rows for SQL and Oracle and appends both to
        /// subTaskOptions. The SQL mask combines the SQL restore type, the SQL recovery state and
        /// the database value stored under IS_SQL_RST_OPT. The Oracle mask is the database value
        /// under IS_ORA_RST_OPT alone.
        /// </summary>
        private void BuildIDASpecificRstBitOptions(ICollection<TmSubTaskOptions> subTaskOptions, TmSubTask subtaskData, CvAppType appType, CommServDBORMContext dbContext)
        {
            long       bitopt = 0;
            Util       taskUtil = new Util();

            _debug.LogFunction("TaskMgr.BuildIDASpecificRstBitOptions", 0, "Calculating IDA specific options for restore");

            //generate the bitvalue for the sql idaspecfic resore options
            bitopt = 0;

            int optionValue = Util.GetOptionValue(subTaskOptions, (int)OptionIDv2.SQLRSTOPTIONS_RESTORE_TYPE);
            // LEVEL_WITH_MOVE sets the with-move bit and SQL_RECOVERONLY sets the recover-only
            // bit; other restore types add nothing.
            switch ((SqlRestoreType)optionValue)
            {
                case SqlRestoreType.LEVEL_WITH_MOVE:
                    _debug.LogFunction(5, "TaskMgr.BuildIDASpecificRstBitOptions", 0, "REMOVE_LEVEL restore option is set");
                    bitopt |= (long)RestoreOption.RESTORE_WITH_MOVE_OPT;
                    break;

                case SqlRestoreType.SQL_RECOVERONLY:
                    _debug.LogFunction(5, "TaskMgr.BuildIDASpecificRstBitOptions", 0, "RECOVER_ONLY restore option is set");
                    bitopt |= (long)RestoreOption2.RESTORE_BITS_SQL_RECOVER_ONLY;
                    break;
            }

            optionValue = Util.GetOptionValue(subTaskOptions, (int)OptionIDv2.SQLRSTOPTIONS_RECOVERY_TYPE);
            // SQL recovery states reuse the RestoreOption state bits that the Sybase group sets in
            // BuildCommonRstBitOptions, but here they go into the separate SQL mask, not into
            // RST_OPTION.
            switch ((SqlRecoverType)optionValue)
            {
                case SqlRecoverType.SQL_RECOVER:
                    _debug.LogFunction(5, "TaskMgr.BuildIDASpecificRstBitOptions", 0, "STATE_RECOVER restore option is set");
                    bitopt |= (long)RestoreOption.RESTORE_STATEOPT_RECOVER;
                    break;
                case SqlRecoverType.SQL_NORECOVER:
                    _debug.LogFunction(5, "TaskMgr.BuildIDASpecificRstBitOptions", 0, "STATE_NORECOVER restore option is set");
                    bitopt |= (long)RestoreOption.RESTORE_STATEOPT_NORECOVER;
                    break;
                case SqlRecoverType.SQL_STANDBY:
                    _debug.LogFunction(5, "TaskMgr.BuildIDASpecificRstBitOptions", 0, "STATE_STANDBY restore option is set");
                    bitopt |= (long)RestoreOption.RESTORE_STATEOPT_STANDBY;
                    break;
            }

            //overwrite the option bits
            bitopt |= taskUtil.GetBitWiseOption(0, subtaskData.SubTaskId, IntelliSnap.IS_SQL_RST_OPT, dbContext);
            _debug.LogFunction(4, "TaskMgr.BuildIDASpecificRstBitOptions", 0, "RST_SQL_OPTION =  {0}", bitopt);
            TmSubTaskOptions rstOption_sql = new TmSubTaskOptions
            {
                OptionId = ((int)OptionIDv2.SAPPLICATIONOPTION_RST_SQL_OPTION),
                Type = (int)GenericOptionType.GENERIC_OPTION_TYPE_STRING,
                Value = bitopt.ToString()
            };
            subTaskOptions.Add(rstOption_sql);

            // This is an assignment, not an OR: the SQL bits already saved are dropped from
            // bitopt, and the Oracle row carries only the database value.
            bitopt = taskUtil.GetBitWiseOption(0, subtaskData.SubTaskId, IntelliSnap.IS_ORA_RST_OPT, dbContext);
            _debug.LogFunction(4, "TaskMgr.BuildIDASpecificRstBitOptions", 0, "RST_ORACLE_OPTION =  {0}", bitopt);
            TmSubTaskOptions rstOption_ora = new TmSubTaskOptions
            {
                OptionId = ((int)OptionIDv2.SAPPLICATIONOPTION_RST_ORACLE_OPTION),
                Type = (int)GenericOptionType.GENERIC_OPTION_TYPE_STRING,
                Value = bitopt.ToString()
            };
            subTaskOptions.Add(rstOption_ora);
        }

        /// <summary>
        /// Records a task change in the audit trail by passing two XML renderings of TaskInfo to an
        /// XML-diff helper. When both sides are present, each is XML-encoded with its newlines
        /// removed. When only one side is present, that side is rendered through
        /// ResetGUIDefaultValues and the other side is an empty string. When both are null, nothing
        /// is audited.
        /// </summary>
        private void DoAuditTaskInfoDifference(TaskInfo origTaskInfo, TaskInfo newTaskInfo, EvGuiAuditCppSharp audit, int userId)
        {
            int auditFormat = 1;
            string xmlNewTaskInfo = "";
            string xmlOrigTaskInfo = "";
            string funcName = "DoAuditTaskInfoDifference";

            if (origTaskInfo == null && newTaskInfo == null)
            {
                _debug.LogFunction(2, funcName, 0, "origTaskInfo and newTaskInfo are null. So not auditing anything. ");
                return;
            }

            if (origTaskInfo != null)
            {
                if (newTaskInfo == null)
                {
                    // With no new TaskInfo, the original is rendered through ResetGUIDefaultValues
                    // instead of the plain encoder, the same treatment the new side gets when the
                    // original is missing.
                    xmlOrigTaskInfo = ResetGUIDefaultValues(origTaskInfo);
                }
                else
                {
                    // Newlines are stripped so both strings handed to the diff helper are
                    // single-line.
                    xmlOrigTaskInfo = XmlManagedMsg.XMLEncoder.encode(origTaskInfo).ToString().Replace(Environment.NewLine, string.Empty);
                }
            }

            // The missing side is set to an empty string explicitly, so the helper receives only
            // the other side's XML as content.
            if (origTaskInfo == null)
            {
                _debug.LogFunction(2, funcName, 0, "origTaskInfo is null. So auditing all attributes of newTaskInfo. ");
                xmlOrigTaskInfo = "";
            }

            if (newTaskInfo != null)
            {
                if (origTaskInfo == null)
                {
                    xmlNewTaskInfo = ResetGUIDefaultValues(newTaskInfo);
                }
                else
                {
                    xmlNewTaskInfo = XmlManagedMsg.XMLEncoder.encode(newTaskInfo).ToString().Replace(Environment.NewLine, string.Empty);
                }
            }

            if (newTaskInfo == null)
            {
                _debug.LogFunction(2, funcName, 0, "newTaskInfo is null. So auditing all attributes of origTaskInfo. ");
                xmlNewTaskInfo = "";
            }

            XmlDiffManagedAuditHelperCppSharp xmlDiffAudit = new XmlDiffManagedAuditHelperCppSharp();

            string alertListAsString = "";
            // The alert field, when set, is serialized and passed along with the diff; otherwise
            // an empty string is passed.
            if (alert != null)
            {
                alertListAsString = alert.serializeForAuditTrail();
            }

            // The message ID comes from the audit object itself, and auditFormat is fixed at 1.
            xmlDiffAudit.AuditData(audit.GetAuditOpMessageId(), userId, xmlOrigTaskInfo, xmlNewTaskInfo, audit,
                                    auditFormat, alertListAsString);
        }

        /// <summary>
        /// Starts the recursive flattening of an options XML tree into option rows. The empty path
        /// makes ReadNodeChilds name the root "options", whatever the root element is called.
        /// </summary>
        private static void ReadNode(XElement rootElement, ICollection<TmSubTaskOptions> subTaskOptions, JobOption options)
        {
            string path = "";
            TaskMgr.ReadNodeChilds(rootElement, path, subTaskOptions, options);
        }

        /// <summary>
        /// Flattens one element into option rows, keyed by a path string built during recursion.
        /// Util.GetListType classifies the path. A positive result stores the element as one row of
        /// that list type. A negative result treats it as a container whose attributes become rows
        /// and whose child elements are visited recursively. Zero stores the element's full XML as
        /// a null-type row.
        /// </summary>
        private static void ReadNodeChilds(XElement rootElement, string path, ICollection<TmSubTaskOptions> subTaskOptions, JobOption options)
        {
            Util taskUtil = new Util();
            // Path example: the root becomes "options". If the root is a container, the path grows
            // to "options[1]/", its attribute foo is looked up as "options[1]/@foo", and a child
            // element bar as "options[1]/bar". If bar is itself a container, its path becomes
            // "options[1]/bar[1]/".
            if (string.IsNullOrEmpty(path))
            {
                path = "options";
            }
            else
            {
                path += rootElement.Name;
            }

            int type = taskUtil.GetListType(path);

            if (type > 0)
            {
                // Both the PRIMITIVE case and the named list cases read the val attribute. The
                // first copies it and the others read its Value, so an element of those types
                // without val throws.
                int oType = taskUtil.GetTypeOfOption(path);
                XAttribute attVal = rootElement.Attribute("val");

                TmSubTaskOptions subTaskOptions1 = new TmSubTaskOptions();

                // OptionId and Type both start as the list type number. Only PRIMITIVE replaces
                // OptionId with the ID mapped from the path; Type stays the list type in every
                // case.
                subTaskOptions1.OptionId = type;
                subTaskOptions1.Type = type;

                switch ((subTaskFileType)type)
                {
                    case subTaskFileType.PRIMITIVE:
                        {
                            subTaskOptions1.OptionId = taskUtil.GetOptionid(path);
                            // For PRIMITIVE the stored value is the attribute text as
                            // DecodeXMLString decodes it on a copy (xattr).
                            var xattr = new XAttribute(attVal);

                            Util.DecodeXMLString(xattr, path, oType);
                            subTaskOptions1.Value = xattr.Value;
                            break;
                        }
                    case subTaskFileType.SOURCE:
                    case subTaskFileType.DESTINATION:
                    case subTaskFileType.FILTER:
                    case subTaskFileType.PASSWORD:
                    case subTaskFileType.FCS:
                    case subTaskFileType.ORACLE_RAC_INST:
                    case subTaskFileType.SEARCH_PATH:
                    case subTaskFileType.ORACLE_INSTANCE_SCRIPT:
                    case subTaskFileType.JOBID:
                    case subTaskFileType.DATA_STREAMS:
                    case subTaskFileType.TABLE_SPACES:
                    case subTaskFileType.TIME_STAMPS:
                        {
                            // Named list types keep the attribute text after DecodeInvalidXMLChar
                            // only, without the path-based decoding that PRIMITIVE values get.
                            subTaskOptions1.Value = Util.DecodeInvalidXMLChar(attVal.Value);
                            break;
                        }
                    default:
                        {
                            // Any other positive list type stores the element's full XML, children
                            // included, as a single value.
                            subTaskOptions1.Value = rootElement.ToString();
                            break;
                        }
                }
                subTaskOptions.Add(subTaskOptions1);
            }
            else if (type < 0)
            {
                // Every container gets index [1] in the path, so repeated sibling elements with
                // the same name resolve to the same paths and option IDs.
                path = path + "[1]" + "/";

                IEnumerable<XAttribute> attributelist = from at in rootElement.Attributes()
                                                        select at;
                foreach (XAttribute attribute in attributelist)
                {
                    string attPath = path + "@" + attribute.Name.ToString();

                    long optid = taskUtil.GetOptionid(attPath);
                    int o_type = taskUtil.GetTypeOfOption(attPath);

                    // Attributes whose path maps to a negative option ID are skipped. Each
                    // accepted attribute becomes a row typed by GetTypeOfOption for its path.
                    if (optid >= 0)
                    {
                        var xattr = new XAttribute(attribute);
                        // As in the PRIMITIVE case, the value stored here is read from the copy
                        // after DecodeXMLString has run on it.
                        Util.DecodeXMLString(xattr, attPath, o_type);

                        TmSubTaskOptions subTaskOptions1 = new TmSubTaskOptions();
                        subTaskOptions1.Value = xattr.Value;
                        subTaskOptions1.Type = o_type;
                        subTaskOptions1.OptionId = optid;
                        subTaskOptions.Add(subTaskOptions1);
                    }
                }

                IEnumerable<XElement> elelist = from node in rootElement.Elements()
                                                select node;

                // Each child extends this container's path. Strings are immutable, so a child's
                // additions to path never reach its siblings or this loop.
                foreach (XElement node in elelist)
                {
                    TaskMgr.ReadNodeChilds(node, path, subTaskOptions, options);
                }
            }
            else
            {
                // A zero list type stores the element's XML unchanged, with OPT_TYPE_NULL and the
                // option ID mapped from its path. Its children are not visited separately.
                TmSubTaskOptions subTaskOptions1 = new TmSubTaskOptions();
                subTaskOptions1.Value = rootElement.ToString();
                subTaskOptions1.Type = (int)OptionType.OPT_TYPE_NULL;
                subTaskOptions1.OptionId = taskUtil.GetOptionid(path);
                subTaskOptions.Add(subTaskOptions1);
            }
        }
    }
}
