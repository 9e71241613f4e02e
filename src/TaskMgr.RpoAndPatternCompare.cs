/*
 * Turns a schedule subtask's pattern into a recovery-point interval in minutes and stores it in
 * the plan property rows that reference that schedule. It also compares automatic schedule
 * patterns field by field to detect edits. UpdateRPOPlanProp and UpdateBackupCopyRPOPlanProp each
 * find the plan whose property points at the given task id and read the plan subtype. For the
 * listed subtypes they call ValidateRPOSchedule, then derive the minutes and write them as text
 * into the matching RPO property. Both only change tracked entities in the passed
 * CommServDBORMContext and do not save them here, so the caller owns the save. Failures are
 * reported through the shared _error object, which the caller reads after a false return.
 */
using CV.WebServer.Handlers;
using System;
using CVWebLibStandard;
using AppMgrCppSharp;
using System.Linq;
using TimeZoneConverter;
using CV.WebServer.Services;

namespace EvTaskMgrManaged
{
    public partial class TaskMgr: CVWebHandlerBase
    {
        /// <summary>
        /// This function will validate the RPO schedule interval of the subtask pattern.
        /// It will fail operation if user has given incorrect RPO
        /// </summary>
        /// <param name="policyId"> Task ID of Schedule Subtask that needs to be validated</param>
        /// <param name="subtaskinfo"> Subtask object that needs to be validated.</param>
        /// <returns>Returns true if RPO is Valid otherwise false</returns>

        private bool ValidateRPOSchedule(int policyId, TMMsgMsg.SubTaskInfo subtaskinfo)
        {
            // Starts true and becomes false only when a checked frequency has a non-positive
            // interval or an exception is thrown. Frequency types other than continuous and daily
            // pass without any check.
            bool result = true;

            try
            {
                // A continuous pattern needs a positive freq_interval. Zero or a negative value
                // sets its own error code, so the message built below differs from the daily case.
                if (subtaskinfo.pattern.freq_type == TMMsgMsg.FreqType.GIM_FREQ_CONTINUOUS)
                {
                    if (subtaskinfo.pattern.freq_interval <= 0)
                    {
                        _error.ErrorCode = 0x230011E2;
                        result = false;
                    }

                }
                else if (subtaskinfo.pattern.freq_type == TMMsgMsg.FreqType.GIM_FREQ_DAILY)
                {
                    // Daily patterns follow the same positivity rule but set a separate error
                    // code.
                    if (subtaskinfo.pattern.freq_interval <= 0)
                    {
                        _error.ErrorCode = 0x230011E3;
                        result = false;
                    }
                }

                // Both conditions are needed because _error is shared and ErrorCode may already be
                // non-zero from earlier work. The message is built only when this call failed and
                // has just set a code.
                if (_error.ErrorCode != 0 && !result)
                {
                    EVEventCppSharp obj = new EVEventCppSharp();
                    string sError = "";

                    // evPrintf fills sError with the localized text for the code, using LocaleId
                    // and a 1024 buffer size. That text then becomes both the displayed string and
                    // the logged string.
                    obj.evPrintf((uint)_error.ErrorCode, ref sError, 1024, LocaleId);

                    _error.ErrorString = sError;
                    _error.DisplayErrorString = sError;
                    // LogError records the same localized message under this method's name.
                    _error.LogError("ValidateRPOSchedule", sError);
                }

            }
            catch (Exception ex)
            {
                _debug.LogFunction(1, "ValidateRPOSchedule", 0, "Error in Updating RPO for taskId: [{0}]", policyId);
                // Sets a generic failure code and first writes a task-id message, which goes to
                // the exception log. The string is then replaced with one carrying the exception
                // message, so the caller sees that one.
                _error.ErrorCode = 0x230005D0;
                _error.ErrorString = string.Format("Failed to modify task. RPO Updation Failed for taskId: [{0}]", policyId);
                Util.LogException("ValidateRPOSchedule", 0, _error.ErrorString, ex);
                _error.ErrorString = string.Format("Failed to modify task [{0}]", ex.Message);
                result = false;


            }
            return result;
        }

        /// <summary>
        /// This function will update the DataManagement setting for schedule applicable to a component.
        /// User can update data aging period for schedules used in storage policy, index copy schedules
        /// for Storage policy, backup copy schedules for secondary copy and DataBackup schedules for any
        /// subclient / plan configured in the commcell.
        /// </summary>
        /// <param name="policyId"> Task ID of Schedule Subtask that uses RPO</param>
        /// <param name="subtaskinfo"> Subtask object which has RPO Information </param>

        private bool UpdateRPOPlanProp(int policyId, TMMsgMsg.SubTaskInfo subtaskinfo, CommServDBORMContext db)
        {
            // Derives the plan's RPO in minutes from the subtask pattern and writes it to the plan
            // property. For a data schedule it also copies the pattern onto the plan's index copy
            // schedule. Returns true when the task is not a plan schedule or the property row is
            // missing, and false only on failed validation or an exception.
            int RPO = 0;
            // Set when the task was found as the log schedule policy rather than the data one. It
            // picks which plan property receives the value and whether the index copy step runs.
            bool isLog = false;
            // Decides both whether validation runs and how the minutes are derived in the switch
            // below.
            int planType = -1;
            try
            {
                int planId = 0;

                _debug.LogFunction(3, "UpdateRPOPlanProp", 0, "Trying to Update RPO for taskId[{0}]", policyId);

                // SingleOrDefault throws if more than one plan property matches, which lands in
                // the catch and returns false. The data schedule match is tried before the log
                // one, so a task referenced as both is treated as data.
                var dataAgingPolicyIdProp = db.AppPlanProp.SingleOrDefault(pp => pp.AttrName == "Schedule policy" && Convert.ToInt32(pp.AttrVal) == policyId);
                if(dataAgingPolicyIdProp == null)
                {
                    dataAgingPolicyIdProp = db.AppPlanProp.SingleOrDefault(pp => pp.AttrName == "Log schedule policy" && Convert.ToInt32(pp.AttrVal) == policyId);
                    if (dataAgingPolicyIdProp == null)
                    {
                        // A task that no plan uses as a data or log schedule is not an error, so
                        // the method reports success without touching anything.
                        _debug.LogFunction(2, "UpdateRPOPlanProp", 0, "Not updating RPO for taskId [{0}] since its not data or log schedule policy for any plan. ", policyId);
                        return true;
                    }
                        
                    isLog = true;
                    //get plan Id
                    planId = dataAgingPolicyIdProp.ComponentNameId;
                    //get plan type
                    planType = db.AppPlan.Where(P => P.Id == planId).Select(P=>P.SubType).FirstOrDefault();
                }
                else
                {
                    //get plan Id
                    planId = dataAgingPolicyIdProp.ComponentNameId;
                    //get plan type
                    planType = db.AppPlan.Where(P => P.Id == planId).Select(P => P.SubType).FirstOrDefault();
                    isLog = false;
                }
                // Automatic schedules skip validation and take their minutes from the automatic
                // pattern. Every other frequency goes through the subtype switch.
                if(subtaskinfo.pattern.freq_type != TMMsgMsg.FreqType.GIM_FREQ_AUTOMATIC)
                {
                    //validate for RPO setting value is allowed by commcell console, users cannot set RPO of 2 mins to FULL level copy only
                    switch (planType)
                    {
                        // Only these plan subtypes are validated and get minutes derived from the
                        // frequency type. Any other subtype, including the default of an absent
                        // plan row, uses the sub-day interval in the default branch.
                        case 33554437:
                        case 50331655:
                        case 67108869:
                        case 83886085:
                        case 83918853:
                        case 150994951:
                        case 50331653:
                        {
                            // On a failed validation, the error code and messages set by
                            // ValidateRPOSchedule stay in _error, and the method returns before
                            // any property is changed.
                            if (!ValidateRPOSchedule(policyId, subtaskinfo))
                            {
                                _debug.LogFunction(2, "UpdateRPOPlanProp", 0, string.Format("Not updating RPO for taskId[{0}] as validation for allowed values failed.", policyId));
                                return false;
                            }
                            if (subtaskinfo.pattern.freq_type == TMMsgMsg.FreqType.GIM_FREQ_CONTINUOUS)
                            {
                                // Continuous takes freq_interval as minutes unchanged, so 30 stays
                                // 30.
                                RPO = (int)subtaskinfo.pattern.freq_interval;
                            }
                            else if (subtaskinfo.pattern.freq_type == TMMsgMsg.FreqType.GIM_FREQ_DAILY)
                            {
                                // For example, a daily interval of 2 gives 2 * 24 * 60 = 2880.
                                RPO = (int)subtaskinfo.pattern.freq_interval * 24 * 60;//Converting days into minutes
                            }
                            else if (subtaskinfo.pattern.freq_type == TMMsgMsg.FreqType.GIM_FREQ_WEEKLY)
                            {
                                // Weekly uses freq_recurrence_factor, not freq_interval. For
                                // example, every 2 weeks gives 2 * 10080 = 20160.
                                RPO = (int)subtaskinfo.pattern.freq_recurrence_factor * 24 * 60 * 7;//Converting weeks into minutes
                            }
                            else if (subtaskinfo.pattern.freq_type == TMMsgMsg.FreqType.GIM_FREQ_MONTHLY || subtaskinfo.pattern.freq_type == TMMsgMsg.FreqType.GIM_FREQ_RELMONTHLY)
                            {
                                // A month counts as 30 days for both absolute and relative monthly
                                // patterns, so a recurrence factor of 1 gives 43200 and 3 gives
                                // 129600.
                                RPO = (int)subtaskinfo.pattern.freq_recurrence_factor * 24 * 60 * 30;//Converting Month into minutes
                            }
                            else if (subtaskinfo.pattern.freq_type == TMMsgMsg.FreqType.GIM_FREQ_YEARLY || subtaskinfo.pattern.freq_type == TMMsgMsg.FreqType.GIM_FREQ_RELYEARLY)
                            {
                                // Yearly and relative yearly patterns always store one year in
                                // minutes, whatever their recurrence factor.
                                RPO = 525600;// 365 days/Year * 24 hours/Day * 60 Minutes = 525600. We wont't allow users to create custom yearly/ Quaterly RPO.
                            }

                            // Any frequency type not matched above leaves RPO at 0, and that 0 is
                            // still written below.
                            break;
                        }
                        default:
                        {
                            // Integer division truncates, so a sub-day interval of 3600 gives 60
                            // and 90 gives 1. Anything under 60 stores 0.
                            RPO = (int)(subtaskinfo.pattern.freq_subday_interval) / 60;
                        }
                        break;
                    }

                }
                else
                {

                    // No validation needed for Automatic schedule
                    if (planType != 33554437)
                    {
                        // Hours and minutes are combined into minutes. For example,
                        // minBackupInterval 1 with minBackupIntervalMinutes 30 gives 90.
                        RPO = (int)subtaskinfo.options.commonOpts.automaticSchedulePattern.minBackupInterval * 60 + (int)subtaskinfo.options.commonOpts.automaticSchedulePattern.minBackupIntervalMinutes;
                    }
                    else
                    {
                        // This one subtype takes the maximum interval pair instead of the minimum,
                        // summed the same way.
                        RPO = (int)subtaskinfo.options.commonOpts.automaticSchedulePattern.maxBackupInterval * 60 + (int)subtaskinfo.options.commonOpts.automaticSchedulePattern.maxBackupIntervalMinutes;
                    }
                }
                // The attribute name is the lookup key for the row to update, so it must match the
                // stored property text exactly.
                string strAttrName = "RPO In Minutes";

                if (isLog)
                    strAttrName = "Log RPO In Minutes";

                //get the row that needs to update
                AppPlanProp appPlanProp = db.AppPlanProp.SingleOrDefault(pp => pp.AttrName == strAttrName && pp.ComponentNameId == planId);
                // The value is stored as a decimal string in AttrVal. The change is only tracked
                // on the entity here.
                if (appPlanProp != null)
                {
                    //update RPO value
                    appPlanProp.AttrVal = RPO.ToString();
                }
                else
                {
                    // A plan without the RPO property counts as nothing to update and succeeds.
                    // The index copy step below is skipped as well.
                    _debug.LogFunction(2, "UpdateRPOPlanProp", 0, "Not updating RPO for taskId[{0}] since its not in PlanProperty ", policyId);
                    return true;
                }

                // The index copy schedule is synced only from the data schedule, never from the
                // log schedule.
                if(!isLog)
                {
                    //validate if storage policy has index
                    var indexCopyPolicyId = db.AppPlanProp.SingleOrDefault(pp => pp.AttrName == "Index copy schedule policy" && pp.ComponentNameId == planId);
                    // Plans without an index copy schedule property skip the pattern copy and
                    // still return true.
                    if(indexCopyPolicyId != null)
                    {
                        // The subtask must carry every bit of SUBTASK_FLAGS_DEFAULT_DAILYINCR.
                        // SingleOrDefault throws if several subtasks of that task match, which
                        // ends in the catch.
                        var subtask = db.TmSubTask.Where(t => t.TaskId == Convert.ToInt32(indexCopyPolicyId.AttrVal) && (t.Flags & SLACONSTANTS.SUBTASK_FLAGS_DEFAULT_DAILYINCR) == SLACONSTANTS.SUBTASK_FLAGS_DEFAULT_DAILYINCR).SingleOrDefault();
                        // A null association collection skips the copy instead of throwing.
                        if(subtask != null && subtask.TmPatternAssocs != null)
                        {

                            // Single requires exactly one pattern association. None or several
                            // throws, and the method then returns false through the catch.
                            var pattern = subtask.TmPatternAssocs.Single()?.Pattern;
                            if (pattern != null)
                            {
                                _debug.LogFunction(2, "UpdateRPOPlanProp", 0, "Index Copy Schedule with Id[{0}], Pattern Id[{1}] is being changed", subtask.SubTaskId, pattern.PatternId);
                                // Each field is copied from the incoming subtask with an int cast,
                                // so the index copy schedule ends up on the same pattern as the
                                // data schedule being modified.
                                pattern.FreqType = (int)subtaskinfo.pattern.freq_type;
                                pattern.FreqInterval = (int)subtaskinfo.pattern.freq_interval;
                                pattern.FreqRelativeInterval = (int)subtaskinfo.pattern.freq_relative_interval;
                                pattern.FreqRecurrenceFactor = (int)subtaskinfo.pattern.freq_recurrence_factor;
                                pattern.FreqSubdayInterval = (int)subtaskinfo.pattern.freq_subday_interval;
                                pattern.Description = subtaskinfo.pattern.description;
                                pattern.FreqRestartInterval = (int)subtaskinfo.pattern.freq_restart_interval;
                            }
                        }
                    }
                }
            
            }
            catch (Exception ex)
            {
                // The first error string reaches the exception log. The second, with the exception
                // text, is what _error holds afterwards.
                _debug.LogFunction(1, "UpdateRPOPlanProp", 0, "Error in Updating RPO for taskId: [{0}]", policyId);
                _error.ErrorCode = 0x230005D0;
                _error.ErrorString = string.Format("Failed to modify task. RPO Updation Failed for taskId: [{0}]", policyId);
                Util.LogException("UpdateRPOPlanProp", 0, _error.ErrorString, ex);
                _error.ErrorString = string.Format("Failed to modify task [{0}]", ex.Message);
                return false;
            }
            // Reached after the RPO property is updated, whether or not an index copy schedule was
            // found.
            return true;
        }


        /// <summary>
        /// This will update RPO Plan properties for backup copy policy, which is different from UpdateRPOPlanProp because
        /// Backup Copy policy supports only older pattern format for backward compatibility.
        /// </summary>
        /// <param name="taskId"> Task ID of Schedule Subtask that uses RPO</param>
        /// <param name="subtaskinfo"> Subtask object which has RPO Information </param>
        private bool UpdateBackupCopyRPOPlanProp(int taskId, TMMsgMsg.SubTaskInfo subtaskinfo, CommServDBORMContext db)
        {
            // Follows the same flow as UpdateRPOPlanProp but is keyed on the backup copy schedule
            // property and writes the backup copy RPO property. It has no log variant and no index
            // copy step. Returns true when the task is not a plan's backup copy schedule or the
            // property row is missing.
            int RPO = 0;
            int planType = -1;

            try
            {

                int planId = 0;

                _debug.LogFunction(3, "UpdateBackupCopyRPOPlanProp", 0, "Trying to Update Backup copy RPO for taskId[{0}]", taskId);

                // SingleOrDefault throws when more than one plan property names this task, which
                // is caught and returns false.
                var dataAgingPolicyIdProp = db.AppPlanProp.SingleOrDefault(pp => pp.AttrName == "Backup copy schedule policy" && Convert.ToInt32(pp.AttrVal) == taskId);
                if (dataAgingPolicyIdProp != null)
                {
                    //get plan Id
                    planId = dataAgingPolicyIdProp.ComponentNameId;

                    //get plan type
                    planType = db.AppPlan.Where(P => P.Id == planId).Select(P => P.SubType).FirstOrDefault();
                }
                else
                {
                    // Not finding the property means the task is not a backup copy schedule, so
                    // nothing changes and success is returned.
                    _debug.LogFunction(2, "UpdateBackupCopyRPOPlanProp", 0, "Could not find property with taskId[{0}] on plan", taskId);
                    return true;
                }

                // Automatic patterns skip validation and the switch, as in the data schedule path.
                if (subtaskinfo.pattern.freq_type != TMMsgMsg.FreqType.GIM_FREQ_AUTOMATIC)
                {

                    //validate for RPO setting value is allowed by commcell console, users cannot set RPO of 2 mins to FULL level copy only
                    switch (planType)
                    {
                        // The same subtype list as the data schedule path decides whether
                        // validation runs.
                        case 33554437:
                        case 50331655:
                        case 67108869:
                        case 83886085:
                        case 83918853:
                        case 150994951:
                        case 50331653:
                            {
                                // On failure, the error from ValidateRPOSchedule stays in _error
                                // and no property changes.
                                if (!ValidateRPOSchedule(taskId, subtaskinfo))
                                {
                                    _debug.LogFunction(2, "UpdateBackupCopyRPOPlanProp", 0, string.Format("Not updating RPO for taskId[{0}] as validation for allowed values failed.", taskId));
                                    return false;
                                }
                                // Only continuous and daily are handled by interval here. Every
                                // other frequency, monthly or yearly included, takes the weekly
                                // formula using freq_recurrence_factor.
                                if (subtaskinfo.pattern.freq_type == TMMsgMsg.FreqType.GIM_FREQ_CONTINUOUS)
                                {
                                    RPO = (int)subtaskinfo.pattern.freq_interval;
                                }
                                else if (subtaskinfo.pattern.freq_type == TMMsgMsg.FreqType.GIM_FREQ_DAILY)
                                {
                                    // For example, 1 day gives 1440.
                                    RPO = (int)subtaskinfo.pattern.freq_interval * 24 * 60;//Converting days into minutes
                                }
                                else
                                {
                                    // A recurrence factor of 1 gives 10080, and a monthly pattern
                                    // with factor 1 also gives 10080 in this method.
                                    RPO = (int)subtaskinfo.pattern.freq_recurrence_factor * 24 * 60 * 7;//Converting weeks into minutes
                                }

                                break;
                            }
                        default:
                            {
                                // Division truncates as in UpdateRPOPlanProp, so 7200 gives 120.
                                RPO = (int)(subtaskinfo.pattern.freq_subday_interval) / 60;
                            }
                            break;
                    }

                }
                else
                {
                    // No validation needed for Automatic schedule

                    if (planType != 33554437)
                    {
                        // Minimum hours times 60 plus minimum minutes, so 4 and 0 give 240.
                        RPO = (int)subtaskinfo.options.commonOpts.automaticSchedulePattern.minBackupInterval * 60 + (int)subtaskinfo.options.commonOpts.automaticSchedulePattern.minBackupIntervalMinutes;
                    }
                    else
                    {
                        // This subtype uses the maximum pair, as in UpdateRPOPlanProp.
                        RPO = (int)subtaskinfo.options.commonOpts.automaticSchedulePattern.maxBackupInterval * 60 + (int)subtaskinfo.options.commonOpts.automaticSchedulePattern.maxBackupIntervalMinutes;
                    }
                }

                // Only this one property name is used, and AttrVal is replaced with the minutes as
                // a decimal string.
                string strAttrName = "Backup copy RPO In Minutes";
                //get the row that needs to update
                AppPlanProp appPlanProp = db.AppPlanProp.SingleOrDefault(pp => pp.AttrName == strAttrName && pp.ComponentNameId == planId);
                if (appPlanProp != null)
                {
                    //update RPO value
                    appPlanProp.AttrVal = RPO.ToString();
                }
                else
                {
                    // A plan without this property row is left untouched, and the call still
                    // succeeds.
                    _debug.LogFunction(2, "UpdateBackupCopyRPOPlanProp", 0, "Not updating RPO for taskId[{0}] since its not in PlanProperty ", taskId);
                    return true;
                }

            }
            catch (Exception ex)
            {
                _debug.LogFunction(1, "UpdateBackupCopyRPOPlanProp", 0, "Error in Updating Backup copy RPO for taskId: [{0}]", taskId);
                _error.ErrorCode = 0x230005D0;
                // The first message reaches the exception log. The next line overwrites it with
                // the exception text for the caller.
                _error.ErrorString = string.Format("Failed to modify task. Backup copy RPO update Failed for taskId: [{0}]", taskId);
                Util.LogException("UpdateBackupCopyRPOPlanProp", 0, _error.ErrorString, ex);
                _error.ErrorString = string.Format("Failed to modify task [{0}]", ex.Message);
                return false;
            }
            return true;
        }


        #region pattern compare functions

        // return true if there is new sync.
        bool isAutomaticPatternIPAddressChanged(CommonMsg.IPAddress newIPAddress, CommonMsg.IPAddress oldIPAddress)
        {
            // no change for pattern.
            if (newIPAddress == null && oldIPAddress == null)
                return false;

            // both exist
            if ((newIPAddress == null && oldIPAddress != null) || (newIPAddress != null && oldIPAddress == null))
                return true;

            // same ip?
            if ((newIPAddress.family != oldIPAddress.family)
                || (newIPAddress.subnet != oldIPAddress.subnet)
                || (string.Compare(newIPAddress.address, oldIPAddress.address, true) != 0))
                return true;

            // Reached only when both addresses are non-null and family, subnet and address all
            // match. Both null counts as unchanged and exactly one null as changed. The address
            // check ignores case, so "FE80::1" and "fe80::1" count as the same.
            return false;
        }

        // return true if there is new sync.
        bool isAutomaticPatternChanged(TMMsgMsg.AutomaticSchedulePattern newPattern, TMMsgMsg.AutomaticSchedulePattern oldPattern)
        {
            // Returns true at the first difference and false only when every checked field
            // matches. Scalar interval and option fields are compared first, then each optional
            // condition object. For those objects, exactly one side being null counts as a change,
            // and two non-null sides are compared. Only the fields checked here count, so a field
            // without a check of its own is never seen as changed.
            if (newPattern.maxBackupInterval != oldPattern.maxBackupInterval
                || newPattern.minBackupInterval != oldPattern.minBackupInterval
                || newPattern.maxBackupIntervalMinutes != oldPattern.maxBackupIntervalMinutes
                || newPattern.minBackupIntervalMinutes != oldPattern.minBackupIntervalMinutes
                || newPattern.minSyncInterval != oldPattern.minSyncInterval
                || newPattern.minSyncIntervalMinutes != oldPattern.minSyncIntervalMinutes
                || newPattern.delayBackupsOnStartIntervalMinutes != oldPattern.delayBackupsOnStartIntervalMinutes
                || newPattern.ignoreOpWindowPastMaxInterval != oldPattern.ignoreOpWindowPastMaxInterval
                || newPattern.useStorageSpaceFromMA != oldPattern.useStorageSpaceFromMA
                || newPattern.sweepStartTime != oldPattern.sweepStartTime
                )
                return true;

            // Both null counts as unchanged and falls through to the next check.
            if ((newPattern.acPower == null && oldPattern.acPower != null) || (newPattern.acPower != null && oldPattern.acPower == null))
                return true;
            else if (newPattern.acPower != null && oldPattern.acPower != null)
            {
                // For these condition objects, only enabled and threshold are compared.
                if (newPattern.acPower.enabled != oldPattern.acPower.enabled
                    || newPattern.acPower.threshold != oldPattern.acPower.threshold)
                    return true;
            }

            if ((newPattern.cpuUtilization == null && oldPattern.cpuUtilization != null) || (newPattern.cpuUtilization != null && oldPattern.cpuUtilization == null))
                return true;
            else if (newPattern.cpuUtilization != null && oldPattern.cpuUtilization != null)
            {
                if (newPattern.cpuUtilization.enabled != oldPattern.cpuUtilization.enabled
                    || newPattern.cpuUtilization.threshold != oldPattern.cpuUtilization.threshold)
                    return true;
            }

            if ((newPattern.cpuUtilizationAbove == null && oldPattern.cpuUtilizationAbove != null) || (newPattern.cpuUtilizationAbove != null && oldPattern.cpuUtilizationAbove == null))
                return true;
            else if (newPattern.cpuUtilizationAbove != null && oldPattern.cpuUtilizationAbove != null)
            {
                if (newPattern.cpuUtilizationAbove.enabled != oldPattern.cpuUtilizationAbove.enabled
                    || newPattern.cpuUtilizationAbove.threshold != oldPattern.cpuUtilizationAbove.threshold)
                    return true;
            }

            if ((newPattern.diskSpace == null && oldPattern.diskSpace != null) || (newPattern.diskSpace != null && oldPattern.diskSpace == null))
                return true;
            else if (newPattern.diskSpace != null && oldPattern.diskSpace != null)
            {
                if (newPattern.diskSpace.enabled != oldPattern.diskSpace.enabled
                    || newPattern.diskSpace.threshold != oldPattern.diskSpace.threshold)
                    return true;
            }

            if ((newPattern.maxNetworkBandwidth == null && oldPattern.maxNetworkBandwidth != null) || (newPattern.maxNetworkBandwidth != null && oldPattern.maxNetworkBandwidth == null))
                return true;
            else if (newPattern.maxNetworkBandwidth != null && oldPattern.maxNetworkBandwidth != null)
            {
                if (newPattern.maxNetworkBandwidth.enabled != oldPattern.maxNetworkBandwidth.enabled
                    || newPattern.maxNetworkBandwidth.threshold != oldPattern.maxNetworkBandwidth.threshold)
                    return true;
            }

            if ((newPattern.minNetworkBandwidth == null && oldPattern.minNetworkBandwidth != null) || (newPattern.minNetworkBandwidth != null && oldPattern.minNetworkBandwidth == null))
                return true;
            else if (newPattern.minNetworkBandwidth != null && oldPattern.minNetworkBandwidth != null)
            {
                if (newPattern.minNetworkBandwidth.enabled != oldPattern.minNetworkBandwidth.enabled
                    || newPattern.minNetworkBandwidth.threshold != oldPattern.minNetworkBandwidth.threshold)
                    return true;
            }

            if ((newPattern.newOrModifiedFile == null && oldPattern.newOrModifiedFile != null) || (newPattern.newOrModifiedFile != null && oldPattern.newOrModifiedFile == null))
                return true;
            else if (newPattern.newOrModifiedFile != null && oldPattern.newOrModifiedFile != null)
            {
                if (newPattern.newOrModifiedFile.enabled != oldPattern.newOrModifiedFile.enabled
                    || newPattern.newOrModifiedFile.threshold != oldPattern.newOrModifiedFile.threshold)
                    return true;
            }

            // The network condition compares enabled plus its IP address through
            // isAutomaticPatternIPAddressChanged, instead of a threshold.
            if ((newPattern.specfificNetwork == null && oldPattern.specfificNetwork != null) || (newPattern.specfificNetwork != null && oldPattern.specfificNetwork == null))
                return true;
            else if (newPattern.specfificNetwork != null && oldPattern.specfificNetwork != null)
            {
                if ((newPattern.specfificNetwork.enabled != oldPattern.specfificNetwork.enabled)
                    || isAutomaticPatternIPAddressChanged(newPattern.specfificNetwork.ipAddress, oldPattern.specfificNetwork.ipAddress))
                    return true;
            }

            if ((newPattern.stopIfOnBattery == null && oldPattern.stopIfOnBattery != null) || (newPattern.stopIfOnBattery != null && oldPattern.stopIfOnBattery == null))
                return true;
            else if (newPattern.stopIfOnBattery != null && oldPattern.stopIfOnBattery != null)
            {
                if (newPattern.stopIfOnBattery.enabled != oldPattern.stopIfOnBattery.enabled
                    || newPattern.stopIfOnBattery.threshold != oldPattern.stopIfOnBattery.threshold)
                    return true;
            }

            if ((newPattern.stopSleepIfBackUp == null && oldPattern.stopSleepIfBackUp != null) || (newPattern.stopSleepIfBackUp != null && oldPattern.stopSleepIfBackUp == null))
                return true;
            else if (newPattern.stopSleepIfBackUp != null && oldPattern.stopSleepIfBackUp != null)
            {
                if (newPattern.stopSleepIfBackUp.enabled != oldPattern.stopSleepIfBackUp.enabled
                    || newPattern.stopSleepIfBackUp.threshold != oldPattern.stopSleepIfBackUp.threshold)
                    return true;
            }

            if ((newPattern.throttle == null && oldPattern.throttle != null) || (newPattern.throttle != null && oldPattern.throttle == null))
                return true;
            else if (newPattern.throttle != null && oldPattern.throttle != null)
            {
                if (newPattern.throttle.enabled != oldPattern.throttle.enabled
                    || newPattern.throttle.threshold != oldPattern.throttle.threshold)
                    return true;
            }

            if ((newPattern.wiredNetworkConnection == null && oldPattern.wiredNetworkConnection != null) || (newPattern.wiredNetworkConnection != null && oldPattern.wiredNetworkConnection == null))
                return true;
            else if (newPattern.wiredNetworkConnection != null && oldPattern.wiredNetworkConnection != null)
            {
                if (newPattern.wiredNetworkConnection.enabled != oldPattern.wiredNetworkConnection.enabled
                    || newPattern.wiredNetworkConnection.threshold != oldPattern.wiredNetworkConnection.threshold)
                    return true;
            }

            if ((newPattern.dontUseMeteredNetwork == null && oldPattern.dontUseMeteredNetwork != null) || (newPattern.dontUseMeteredNetwork != null && oldPattern.dontUseMeteredNetwork == null))
                return true;
            else if (newPattern.dontUseMeteredNetwork != null && oldPattern.dontUseMeteredNetwork != null)
            {
                if (newPattern.dontUseMeteredNetwork.enabled != oldPattern.dontUseMeteredNetwork.enabled
                    || newPattern.dontUseMeteredNetwork.threshold != oldPattern.dontUseMeteredNetwork.threshold)
                    return true;
            }

            if ((newPattern.useSelectedSSID == null && oldPattern.useSelectedSSID != null) || (newPattern.useSelectedSSID != null && oldPattern.useSelectedSSID == null))
                return true;
            else if (newPattern.useSelectedSSID != null && oldPattern.useSelectedSSID != null)
            {
                if (newPattern.useSelectedSSID.enabled != oldPattern.useSelectedSSID.enabled
                    || newPattern.useSelectedSSID.threshold != oldPattern.useSelectedSSID.threshold)
                    return true;
            }

            //FR29 Emergency Backup with Command
            if ((newPattern.emergencyBackup == null && oldPattern.emergencyBackup != null) || (newPattern.emergencyBackup != null && oldPattern.emergencyBackup == null))
                return true;
            else if (newPattern.emergencyBackup != null && oldPattern.emergencyBackup != null)
            {
                // The command name uses string inequality, which is ordinal and case-sensitive,
                // unlike the IP address check.
                if (newPattern.emergencyBackup.emergencyBackupCommandName != oldPattern.emergencyBackup.emergencyBackupCommandName)
                    return true;

                // The nested emergency threshold follows the same null rule one level down.
                if ((newPattern.emergencyBackup.emergencyBackup == null && oldPattern.emergencyBackup.emergencyBackup != null) || (newPattern.emergencyBackup.emergencyBackup != null && oldPattern.emergencyBackup.emergencyBackup == null))
                    return true;
                else if (newPattern.emergencyBackup.emergencyBackup != null && oldPattern.emergencyBackup.emergencyBackup != null)
                {
                    if (newPattern.emergencyBackup.emergencyBackup.enabled != oldPattern.emergencyBackup.emergencyBackup.enabled
                        || newPattern.emergencyBackup.emergencyBackup.threshold != oldPattern.emergencyBackup.emergencyBackup.threshold)
                        return true;
                }
            }

            //Fr190 Schedule time should be disabled for pattern which are Auto Log or Full Run mixed Log and Data
            if (CompareThresholds(newPattern.logPercent, oldPattern.logPercent))
                return true;

            //Fr190 Schedule time should be disabled for pattern which are Auto Log or Full Run mixed Log and Data
            if (CompareThresholds(newPattern.logFileNum, oldPattern.logFileNum))
                return true;

            //Fr190 Schedule time should be disabled for pattern which are Auto Log or Full Run
            if (CompareThresholds(newPattern.diskUsedPercent, oldPattern.diskUsedPercent))
                return true;

            // Reached only when all scalar fields, all condition objects and the three thresholds
            // match.
            return false;
        }

        /// <summary>
        /// Returns true when the two thresholds differ: exactly one is null, or both are present
        /// with a different enabled flag or threshold value. Two nulls return false.
        /// </summary>
        bool CompareThresholds(TMMsgMsg.Thresholds newThreshold, TMMsgMsg.Thresholds oldThreshold)
        {
            if ((newThreshold == null && oldThreshold != null) || (newThreshold != null && oldThreshold == null))
                return true;
            else if (newThreshold != null && oldThreshold != null)
            {
                if (newThreshold.enabled != oldThreshold.enabled
                    || newThreshold.threshold != oldThreshold.threshold)
                    return true;
            }

            return false;
        }
        #endregion

    }
}
