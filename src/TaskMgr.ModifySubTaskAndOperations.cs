/*
 * Applies a modify request to one stored subtask and runs task-level operations with retries.
 * ModifySubTask copies the request's name, ids, options and schedule pattern onto the tracked
 * subtask entity. It relies on IsPatternChanged to flag schedule edits, on InsertRepeatPattern to
 * reconcile repeat rows by position, and on ModifySubTaskOptions to merge option rows. For
 * automatic schedules it also fills the shared workQueueEntities list and addToWorkQueue flag.
 * PerformTaskOperation decodes a TaskOperationReq from InputXML and hands it to a retry wrapper
 * that loops on the shared bRetry flag. It saves the shared context only when _error.ErrorCode is
 * still 0, then submits any work queue entries the operation gathered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using CV.WebServer.Handlers;
using CV.WebServer.Services;
using CVWebLibStandard;
using CvEntitiesMsg;
using EvExternalCppSharp;
using Microsoft.EntityFrameworkCore;

namespace EvTaskMgrManaged
{
    public partial class TaskMgr : CVWebHandlerBase

    {
        /// <summary>
        /// Rewrites oldSubtaskData in place from subtaskInfo and never calls SaveChanges, so the
        /// caller must save the context. db is used only for the time zone lookup and the work
        /// queue helpers. iCount counts calls in a batch: GetOptions runs only when it is 0, and
        /// the incremented value is returned so the caller can pass it back on the next subtask.
        /// </summary>
        private int ModifySubTask(TmSubTask oldSubtaskData, string function, int iCount, TMMsgMsg.SubTaskInfo subtaskInfo,
                CommServDBORMContext db)
        {
            // Prefers the nested subTask's name when that object is present and falls back to the
            // outer subTaskName otherwise. The same nested-first rule is used for SubTaskId below.
            string newName = subtaskInfo.subTask.subTask != null
                ? subtaskInfo.subTask.subTask.subtaskName
                : subtaskInfo.subTask.subTaskName;
            // Only the automatic-frequency branch can set this, and it is read only inside that
            // branch.
            bool isOscDumpSweepSchedule = false;
            //copy only when actual subtask name has changed
            if (newName.CompareTo(subtaskInfo.subTask.subTaskName) != 0 &&
                subtaskInfo.subTask.subTaskName.CompareTo(oldSubtaskData.SubTaskName) != 0)
                newName = subtaskInfo.subTask.subTaskName;
            // Worked case: nested name "B", outer name "C", stored name "A" gives "C", because the
            // outer name differs from both. If the outer name equals the stored "A", the nested
            // "B" is kept. CompareTo is called on both names, so neither may be null.
            oldSubtaskData.SubTaskName = newName;
            oldSubtaskData.OperationType = (int) subtaskInfo.subTask.operationType;
            oldSubtaskData.Flags = subtaskInfo.subTask.flags;
            oldSubtaskData.SubTaskOrder = subtaskInfo.subTask.subTaskOrder;
            oldSubtaskData.SubTaskType = (int) subtaskInfo.subTask.subTaskType;
            // The request's id overwrites the stored SubTaskId, with the nested value winning when
            // it exists.
            oldSubtaskData.SubTaskId = subtaskInfo.subTask.subTask != null
                ? subtaskInfo.subTask.subTask.subtaskId
                : subtaskInfo.subTask.subTaskId;
            // Resets Deleted, so a row that was marked deleted becomes live again when it is
            // modified.
            oldSubtaskData.Deleted = 0;
            // The options XML is decoded into a JobOption so that ReadNode can work from both the
            // XML form and the typed form.
            var optionsXml = GetOptionXML(subtaskInfo, false);
            var options = new TMMsgMsg.JobOption();
            XmlManagedMsg.XMLDecoder.ReadXml(optionsXml.ToString(), options);

            // Runs only on the first subtask of a batch. Later calls skip it because iCount has
            // already been incremented.
            if (iCount == 0)
                GetOptions(options);
            iCount++;

            // newXmlOptions holds the rows built from the request. dbOptions is a separate list
            // copied from the entity, so ModifySubTaskOptions can add and remove freely before it
            // is assigned back to the entity.
            var newXmlOptions = new List<TmSubTaskOptions>();
            var dbOptions = new List<TmSubTaskOptions>();
            ReadNode(optionsXml, newXmlOptions, options);

            dbOptions.AddRange(oldSubtaskData.TmSubTaskOptions);

            // The stored XML row is updated in place. Its previous content is parsed first and
            // kept for the automatic-schedule comparison further down.
            TmSubTaskXmloptions optionsXML = oldSubtaskData.TmSubTaskXmloptions;
            XElement newOptionsXML = GetOptionXML(subtaskInfo, true);
            // This parse must run before XmlValue is overwritten on the next line, or the old
            // automatic pattern would be lost. XElement.Parse throws if the stored value is null
            // or is not well-formed XML.
            XElement oldOptionsXML = XElement.Parse(optionsXML.XmlValue);
            optionsXML.XmlValue = newOptionsXML.ToString();

            // Merges the new option rows into dbOptions; see ModifySubTaskOptions for the matching
            // rules.
            ModifySubTaskOptions(newXmlOptions, dbOptions);
            oldSubtaskData.TmSubTaskOptions = dbOptions;
            // With no pattern in the request, only the name, ids, flags and options are updated.
            // The stored pattern and its repeat rows are left unchanged.
            if (subtaskInfo.pattern == null)
            {
                _debug.LogFunction(2, function, 0, $"SubTask does not have any pattern at task level. It's must be immediate job");
                return iCount;
            }

            // The time zone starts as COMMSERVE and keeps that value when the request carries no
            // timeZone object.
            uint timezoneId = (uint)PatternTimeZone.COMMSERVE;
            if (subtaskInfo.pattern.timeZone != null)
            {
                timezoneId = subtaskInfo.pattern.timeZone.TimeZoneID;
                // A zero id, or any id other than CLIENT and COMMSERVE that has no SchedTimeZone
                // row or whose row has Flags greater than 0, falls back to COMMSERVE. CLIENT and
                // COMMSERVE themselves are accepted without a lookup.
                if (timezoneId == 0)
                {
                    _debug.LogFunction(1, function, 0, "Pattern does not have TimeZone ID. Used Commcell Time Zone");
                    timezoneId = (uint)PatternTimeZone.COMMSERVE;
                }
                else if (timezoneId != (uint)PatternTimeZone.CLIENT && timezoneId != (uint)PatternTimeZone.COMMSERVE)
                {
                    var curTz = db.SchedTimeZone.Where(tz => tz.TimeZoneId == timezoneId).FirstOrDefault();
                    if (curTz == null || curTz.Flags > 0)
                    {
                        _debug.LogFunction(1, function, 0,
                            "Pattern has invalid TimeZone ID. Using Commcell Time Zone");
                        timezoneId = (uint)PatternTimeZone.COMMSERVE;
                    }
                }
            }

            // Calendar id 1 is used when the pattern carries no calendar.
            int calendarId = 1;
            if (subtaskInfo.pattern.calendar != null)

                calendarId = subtaskInfo.pattern.calendar.calendarId;

            else
                _debug.LogFunction(4, function, 0, "Pattern does not have Calendar Info. Used default calendar.");

            // Single() throws unless the subtask has exactly one pattern association. The pattern
            // behind that association is edited in place below.
            var oldPatternAssoc = oldSubtaskData.TmPatternAssocs.Single();
            var oldPattern = oldPatternAssoc.Pattern;

            if (IsPatternChanged(oldPattern, subtaskInfo.pattern, calendarId, (int)timezoneId))
            {
                oldSubtaskData.Flags = oldSubtaskData.Flags | 0x00000400;
            }
            oldPattern.ActiveEndDate = Util.GetDateTime(subtaskInfo.pattern.active_end_date);
            oldPattern.ActiveEndOccurence = (int)subtaskInfo.pattern.active_end_occurence;
            oldPattern.ActiveEndTime = subtaskInfo.pattern.active_end_time;
            // A start date of 0 or less becomes the start of today, both here and in
            // LocalStartDate below. IsPatternChanged applies the same fallback, so an omitted
            // start date compares equal when nothing else changed on the same day.
            oldPattern.ActiveStartDate = subtaskInfo.pattern.active_start_date > 0
                ? Util.GetDateTime(subtaskInfo.pattern.active_start_date)
                : Util.GetDayStart(DateTime.Now);
            oldPattern.ActiveStartTime = subtaskInfo.pattern.active_start_time;
            oldPattern.CalendarId = calendarId;
            oldPattern.Created = (int)subtaskInfo.pattern.created;

            // A null description is stored as an empty string.
            oldPattern.Description = subtaskInfo.pattern.description == null
                ? ""
                : subtaskInfo.pattern.description;
            oldPattern.Flags = (int)subtaskInfo.pattern.flags;
            oldPattern.FreqInterval = (int)subtaskInfo.pattern.freq_interval;
            oldPattern.FreqRecurrenceFactor = (int)subtaskInfo.pattern.freq_recurrence_factor;
            oldPattern.FreqRelativeInterval = (int)subtaskInfo.pattern.freq_relative_interval;
            oldPattern.FreqSubdayInterval = (int)subtaskInfo.pattern.freq_subday_interval;
            oldPattern.FreqType = (int)subtaskInfo.pattern.freq_type;
            oldPattern.LocalEndDate = (int)subtaskInfo.pattern.active_end_date;
            oldPattern.LocalStartDate = subtaskInfo.pattern.active_start_date > 0
                ? (int)subtaskInfo.pattern.active_start_date
                : Util.GetUnixTime(Util.GetDayStart(DateTime.Now));
            oldPattern.Name = subtaskInfo.pattern.name;
            // Ownership moves to the current user on every modify.
            oldPattern.OwnerId = UserId;
            oldPattern.SkipDayNumber = (int)subtaskInfo.pattern.skipDayNumber;
            oldPattern.SkipOccurence = (int)subtaskInfo.pattern.skipOccurence;
            oldPattern.TzId = (int)timezoneId;
            // TzId is written before InsertRepeatPattern runs next, because that method copies
            // patternData.TzId onto every repeat row.
            oldPattern.FreqRestartInterval = (int)subtaskInfo.pattern.freq_restart_interval;

            //For repeat patterns

            InsertRepeatPattern(subtaskInfo.pattern, oldPattern);

            if (subtaskInfo.pattern.freq_type == TMMsgMsg.FreqType.WEEKLY ||
                subtaskInfo.pattern.freq_type == TMMsgMsg.FreqType.FREQ_TYPE_WEEKLY_NON_TMR)
            {
                int freqInterval = 1;

                if (subtaskInfo.pattern.freq_interval > 0)
                {
                    freqInterval = (int)subtaskInfo.pattern.freq_interval;
                }
                else if (subtaskInfo.pattern.daysToRun != null)
                {
                    FormFreqIntervalFromDaysToRun(subtaskInfo.pattern.daysToRun, ref freqInterval);
                }

                oldPatternAssoc.Pattern.FreqInterval = freqInterval;
            }
            else if (subtaskInfo.pattern.freq_type == TMMsgMsg.FreqType.MONTHLY ||
                     subtaskInfo.pattern.freq_type == TMMsgMsg.FreqType.MONTHLY_RELATIVE)
            {
                // For monthly types, both intervals come from the request when freq_interval is
                // positive. Otherwise both are derived from daysToRun, and if neither is present
                // they default to 1 and 0.
                int freqInterval = 1;
                int freqRelativeInterval = 0;

                if (subtaskInfo.pattern.freq_interval > 0)
                {
                    freqInterval = (int)subtaskInfo.pattern.freq_interval;
                    freqRelativeInterval = (int)subtaskInfo.pattern.freq_relative_interval;
                }
                else if (subtaskInfo.pattern.daysToRun != null)
                {
                    FormFreqIntervalsFromDaysToRun(subtaskInfo.pattern.daysToRun, (int)subtaskInfo.pattern.freq_type,
                        ref freqInterval, ref freqRelativeInterval);
                }

                oldPatternAssoc.Pattern.FreqInterval = freqInterval;
                oldPatternAssoc.Pattern.FreqRelativeInterval = freqRelativeInterval;
            }
            else if (subtaskInfo.pattern.freq_type == TMMsgMsg.FreqType.EvFreqTypeAutomatic)
            {
                // For automatic schedules, the previous options are decoded from the XML captured
                // before the overwrite. The old and new automaticSchedulePattern are then
                // compared. If either commonOpts is null, nothing is flagged. subtaskInfo.options
                // is dereferenced here and must not be null.
                bool isFreqChanged = false;
                TMMsgMsg.JobOption oldOption = new TMMsgMsg.JobOption();
                XmlManagedMsg.XMLDecoder.ReadXml(oldOptionsXML.ToString(), oldOption);


                if (oldOption.commonOpts != null && subtaskInfo.options.commonOpts != null)
                {
                    // The pattern being added, being removed, or differing according to
                    // isAutomaticPatternChanged each mark a frequency change. Each also sets the
                    // shared addToWorkQueue field, which lives outside this method.
                    if (oldOption.commonOpts.automaticSchedulePattern != null &&
                        subtaskInfo.options.commonOpts.automaticSchedulePattern == null)
                    {
                        isFreqChanged = true;
                        addToWorkQueue = true;
                    }
                    else if (subtaskInfo.options.commonOpts.automaticSchedulePattern != null &&
                             oldOption.commonOpts.automaticSchedulePattern == null)
                    {
                        isFreqChanged = true;
                        addToWorkQueue = true;
                    }
                    else if (subtaskInfo.options.commonOpts.automaticSchedulePattern != null &&
                             oldOption.commonOpts.automaticSchedulePattern != null &&
                             isAutomaticPatternChanged(
                                 subtaskInfo.options.commonOpts.automaticSchedulePattern,
                                 oldOption.commonOpts.automaticSchedulePattern))
                    {
                        // The scope check below runs only when both old and new patterns exist and
                        // differ.
                        isFreqChanged = true;
                        addToWorkQueue = true;
                        //Checking MA scope is changed
                        if (subtaskInfo.options.commonOpts.automaticSchedulePattern.useStorageSpaceFromMA !=
                            oldOption.commonOpts.automaticSchedulePattern.useStorageSpaceFromMA ||
                            (subtaskInfo.options.commonOpts.automaticSchedulePattern.useStorageSpaceFromMA &&
                             (subtaskInfo.options.commonOpts.automaticSchedulePattern.sweepStartTime !=
                              oldOption.commonOpts.automaticSchedulePattern.sweepStartTime ||
                              subtaskInfo.options.commonOpts.automaticSchedulePattern.useStorageSpaceFromMA)))
                            isOscDumpSweepSchedule = true;
                    }
                }

                // Every entity associated with the parent task is converted to a GenericEntity and
                // passed as one batch to the log-sweep work queue helper.
                if (isOscDumpSweepSchedule)
                {
                    _debug.LogFunction(4, function, 0, $"Fetching media agents as this is OSC dump sweep schedule.");

                    List<GenericEntity> entityMAs = new List<GenericEntity>();
                    foreach (var assoc in oldSubtaskData.Task.TmAssocEntities)
                    {
                        GenericEntity tempEntity = new GenericEntity();
                        copyAssociationToEntity(assoc, ref tempEntity);
                        entityMAs.Add(tempEntity);
                    }

                    new Util().AddLogSweepEntitiesToWorkQueue(entityMAs, ref workQueueEntities, db);
                }

                // Subtasks with this operation type always go through updateEntityToWorkQueue,
                // which gets both the new and old options, whether or not a change was flagged.
                // Other types add each associated entity only when the automatic pattern changed.
                if ((int)subtaskInfo.subTask.operationType == 4020)
                {
                    updateEntityToWorkQueue(options, oldOption, ref workQueueEntities, db);
                }
                else if (isFreqChanged == true)
                {
                    foreach (var assoc in oldSubtaskData.Task.TmAssocEntities)
                    {
                        GenericEntity entity = new GenericEntity();
                        copyAssociationToEntity(assoc, ref entity);
                        addEntityToWorkQueue(entity, ref workQueueEntities, db);
                    }
                }
            }
            else if (subtaskInfo.pattern.freq_type == TMMsgMsg.FreqType.FREQ_TYPE_CONTINUOUS)
            {

                // For continuous schedules, the stored TzId is forced to COMMSERVE when the
                // request's tzId is missing or differs from COMMSERVE. When tzId is COMMSERVE, the
                // zone resolved above is kept.
                if (subtaskInfo?.pattern?.tzId == null || subtaskInfo.pattern?.tzId != (int)PatternTimeZone.COMMSERVE)
                {
                    oldPatternAssoc.Pattern.TzId = (int)PatternTimeZone.COMMSERVE;
                }
            }

            return iCount;
        }

        /// <summary>
        /// Returns false only when every listed scheduling field matches. Name, Description, Flags,
        /// Created, OwnerId and the Local dates are not compared, so an edit that changes only the
        /// description returns false. Callers pass the already-resolved calendar and time zone ids
        /// rather than the raw request values.
        /// </summary>
        public bool IsPatternChanged(TmPattern oldPattern, TMMsgMsg.Pattern newPattern, int calendarId, int timeZoneId)
        {
            if (oldPattern.ActiveEndDate == Util.GetDateTime(newPattern.active_end_date) &&
                oldPattern.ActiveEndOccurence == (int)newPattern.active_end_occurence &&

                oldPattern.ActiveEndTime == (int)newPattern.active_end_time &&
                oldPattern.ActiveStartDate == (newPattern.active_start_date > 0
                    ? Util.GetDateTime(newPattern.active_start_date)
                    : Util.GetDayStart(DateTime.Now)) &&
                oldPattern.ActiveStartTime == newPattern.active_start_time && oldPattern.CalendarId == calendarId &&
                oldPattern.FreqInterval == (int)newPattern.freq_interval &&
                oldPattern.FreqRecurrenceFactor == (int)newPattern.freq_recurrence_factor &&
                oldPattern.FreqRelativeInterval == (int)newPattern.freq_relative_interval &&
                oldPattern.FreqSubdayInterval == (int)newPattern.freq_subday_interval &&
                oldPattern.FreqType == (int)newPattern.freq_type &&
                oldPattern.SkipDayNumber == (int)newPattern.skipDayNumber &&
                oldPattern.SkipOccurence == (int)newPattern.skipOccurence && oldPattern.TzId == timeZoneId &&
                oldPattern.FreqRestartInterval == (int)newPattern.freq_restart_interval
            )
                return false;
            return true;
        }

        /// <summary>
        /// Reconciles the stored repeat rows with the request by position rather than by key. The
        /// first min(stored, new) rows are overwritten in place, extra stored rows are dropped, and
        /// extra new entries become fresh rows. A null repeatPattern removes all repeat rows.
        /// </summary>
        private void InsertRepeatPattern(TMMsgMsg.Pattern newPattern, TmPattern patternData)
        {
            if (newPattern.repeatPattern == null)
            {
                patternData.TmRepeatPattern.Clear();
                _debug.LogFunction(2, "TaskMgr.InsertRepeatPattern", 0, "Task does not have any repeat patterns.");
                return;
            }

            List<TmRepeatPattern> dbList = patternData.TmRepeatPattern.ToList();
            List<TmRepeatPattern> resultList = new List<TmRepeatPattern>();
            var newRepeatPatterns = newPattern.repeatPattern;
            // Both null checks always pass here, because the null case has already returned.
            int newPatternCount = newRepeatPatterns != null ? newRepeatPatterns.Count : 0;
            int dbCount = dbList != null ? dbList.Count : 0;
            int vectorIndex = 0;
            // Example: 3 stored rows and 1 new entry. Row 0 is updated, then rows 1 and 2 are
            // removed by the RemoveRange below.
            if (dbCount > newPatternCount)
            {
                foreach (var newRepeatPattern in newRepeatPatterns)
                {
                    var patternRepeatData = dbList[vectorIndex];
                    patternRepeatData.Exception = (byte)(newRepeatPattern.exception ? 1 : 0);
                    patternRepeatData.Modified = Util.GetUnixTime(DateTime.Now);
                    patternRepeatData.OnDayNumber = newRepeatPattern.onDayNumber;
                    patternRepeatData.PatternId = (int)newPattern.patternId;
                    patternRepeatData.OnDay = (int)newRepeatPattern.onDay;
                    patternRepeatData.OnOccurence = (int)newRepeatPattern.occurrence;
                    patternRepeatData.RepeatOn = (int)newRepeatPattern.repeatOn;
                    // Every repeat row gets the validated time zone ModifySubTask stored on the
                    // pattern, as a new task's repeat rows do.
                    patternRepeatData.TzId = patternData.TzId;
                    patternRepeatData.Description = Util.GetDescriptionForRepeatPattern(newRepeatPattern, LocaleId);
                    vectorIndex++;
                }

                // After the loop vectorIndex equals newPatternCount, so this cuts exactly the
                // trailing dbCount - newPatternCount rows.
                dbList.RemoveRange(vectorIndex, dbCount - newPatternCount);
            }
            else if (newPatternCount > dbCount)
            {
                foreach (var newRepeatPattern in newRepeatPatterns)
                {
                    if (vectorIndex < dbCount)
                    {
                        var curRepeatData = dbList[vectorIndex];
                        curRepeatData.Exception = (byte)(newRepeatPattern.exception ? 1 : 0);
                        curRepeatData.Modified = Util.GetUnixTime(DateTime.Now);
                        curRepeatData.OnDayNumber = newRepeatPattern.onDayNumber;
                        curRepeatData.PatternId = (int)newPattern.patternId;
                        curRepeatData.OnDay = (int)newRepeatPattern.onDay;
                        curRepeatData.OnOccurence = (int)newRepeatPattern.occurrence;
                        curRepeatData.RepeatOn = (int)newRepeatPattern.repeatOn;
                        curRepeatData.TzId = patternData.TzId;
                        curRepeatData.Description =
                            Util.GetDescriptionForRepeatPattern(newRepeatPattern, LocaleId);
                        vectorIndex++;
                    }
                    else
                    {
                        // Appended rows take Created from the pattern and Modified 0, unlike
                        // updated rows, which get the current Unix time.
                        TmRepeatPattern repeatPatternData = new TmRepeatPattern
                        {
                            Created = (int)newPattern.created,
                            Modified = 0,
                            OnDayNumber = newRepeatPattern.onDayNumber,
                            PatternId = (int)newPattern.patternId,
                            OnDay = (int)newRepeatPattern.onDay,
                            OnOccurence = (int)newRepeatPattern.occurrence,
                            RepeatOn = (int)newRepeatPattern.repeatOn,
                            Exception = (byte)(newRepeatPattern.exception ? 1 : 0),
                            TzId = patternData.TzId,
                            Description = Util.GetDescriptionForRepeatPattern(newRepeatPattern, LocaleId)
                        };
                        vectorIndex++;
                        dbList.Add(repeatPatternData);
                    }
                }
            }
            else if (newRepeatPatterns != null)
            {
                foreach (var newRepeatPattern in newRepeatPatterns)
                {
                    var patternRepeatData = dbList[vectorIndex];
                    patternRepeatData.Exception = (byte)(newRepeatPattern.exception ? 1 : 0);
                    patternRepeatData.Modified = Util.GetUnixTime(DateTime.Now);
                    patternRepeatData.OnDayNumber = newRepeatPattern.onDayNumber;
                    patternRepeatData.PatternId = (int)newPattern.patternId;
                    patternRepeatData.OnDay = (int)newRepeatPattern.onDay;
                    patternRepeatData.OnOccurence = (int)newRepeatPattern.occurrence;
                    patternRepeatData.RepeatOn = (int)newRepeatPattern.repeatOn;
                    patternRepeatData.TzId = patternData.TzId;
                    patternRepeatData.Description = Util.GetDescriptionForRepeatPattern(newRepeatPattern, LocaleId);
                    vectorIndex++;
                }
            }

            // The trimmed or extended list is copied and assigned as the pattern's new collection
            // after the existing one is cleared.
            resultList.AddRange(dbList);
            patternData.TmRepeatPattern.Clear();
            patternData.TmRepeatPattern = resultList;
        }

        /// <summary>
        /// Merges option rows by OptionId, walking subTaskOptions with a manual index that advances
        /// only when the current row is kept. Every new option that matches a stored row is removed
        /// from newOptions, and whatever remains is appended at the end. Both lists are changed by
        /// this call.
        /// </summary>
        private void ModifySubTaskOptions(List<TmSubTaskOptions> newOptions, List<TmSubTaskOptions> subTaskOptions)
        {
            Util oUtil = new Util();

            for (int oldIndex = 0; oldIndex < subTaskOptions.Count;)
            {
                var oldoption = subTaskOptions[oldIndex];
                var entries = newOptions.Where(t => t.OptionId == oldoption.OptionId).ToList();

                if (entries == null || entries.Count == 0)
                {
                    // A stored option with no counterpart in the request is removed, except for
                    // byte-type options, which are kept unchanged.
                    if (oUtil.GetTypeOfOption(oldoption.OptionId) != (int)OptionTypeConst.TM_OPTION_TYPE_BYTE)
                        subTaskOptions.RemoveAt(oldIndex);
                    else
                        oldIndex++;
                }
                else if (entries.Count == 1 && oUtil.IsOptionListOption(oldoption.OptionId) == -1)
                {
                    oldoption.Value = entries[0].Value;
                    oldoption.Type = entries[0].Type;
                    oldIndex++;
                    newOptions.Remove(entries[0]);
                }
                else
                {
                    // List options, or ids with several new entries, are matched on value.
                    // Example: stored list values x and y against new x and z keeps x, removes y,
                    // and later appends z.
                    var option = newOptions.Where(t => t.OptionId == oldoption.OptionId && t.Value == oldoption.Value)
                        .FirstOrDefault();
                    if (option == null)
                        subTaskOptions.RemoveAt(oldIndex);
                    else
                    {
                        newOptions.Remove(option);
                        oldIndex++;
                    }
                }
            }

            foreach (var newOption in newOptions)
                subTaskOptions.Add(newOption);
        }


        /// <summary>
        /// Asks the data layer to reset the next start time of a continuous schedule whose
        /// frequency is changing. It reads the stored oldPattern values, so it only detects a
        /// change when called before ModifySubTask overwrites that pattern.
        /// </summary>
        private void CheckAndResetNextRunTimeForContSchedules(TmPattern oldPattern, TMMsgMsg.SubTaskInfo subTaskInfo, TMMsgMsg.TaskType taskType, CommServDBORMContext dbContext) {
            if (taskType != TMMsgMsg.TaskType.TASKTYPE_AUTOMATIC) {
                return;
            }
            // A missing options object or commonOpts counts as false, and the method returns.
            if (!(subTaskInfo.options?.commonOpts?.useJobStartTimeForContinuousSchedule).GetValueOrDefault()) {
                return;
            }
            if (subTaskInfo?.pattern == null) {
                return;
            }
            // The subtask id is taken from the nested subTask when present, otherwise from the
            // outer field. A null or non-positive id ends the call.
            var subTaskId = subTaskInfo?.subTask?.subTask != null ? (int?)subTaskInfo.subTask.subTask.subtaskId : subTaskInfo?.subTask?.subTaskId;
            if (subTaskId == null || subTaskId.HasValue == false || subTaskId.Value <= 0) {
                return;
            }
            var isFreqChanged = false;
            // Fires when a continuous schedule becomes another frequency type, or stays continuous
            // with a different freq_interval. Changes into continuous from another type do not
            // fire.
            if (oldPattern.FreqType != (int)subTaskInfo.pattern.freq_type && oldPattern.FreqType == ((int)TMMsgMsg.FreqType.FREQ_TYPE_CONTINUOUS)) {
                isFreqChanged = true;
            }
            else if (oldPattern.FreqType == (int)subTaskInfo.pattern.freq_type && oldPattern.FreqType == ((int)TMMsgMsg.FreqType.FREQ_TYPE_CONTINUOUS) && oldPattern.FreqInterval != subTaskInfo.pattern.freq_interval) {
                isFreqChanged = true;
            }
            if (isFreqChanged == false) {
                return;
            }
            int? errorCode = 0;
            string errorString = "";

            // The request XML carries one SUBTASK entity for this subtask, with
            // recomputeLastBackupTime set. It runs through the same dbContext as the modify.
            AppMsg.AssociationsForNextRunTimeRecompute tempAsso = new AppMsg.AssociationsForNextRunTimeRecompute();
            tempAsso.recomputeLastBackupTime = true;
            tempAsso.scheduleEntity = new List<SubtaskEntity>();
            SubtaskEntity iEntity = new SubtaskEntity();
            iEntity._type_ = EntityType.SUBTASK;
            iEntity.subtaskId = subTaskId.Value;
            tempAsso.scheduleEntity.Add(iEntity);
            var xmlStr = XmlManagedMsg.XMLEncoder.encode(tempAsso);
            var xElem = XElement.Parse(xmlStr);
            GetService<ICVTMDataContext>().TM_ResetNextStartTimeForContSched(xElem, ref errorCode, ref errorString, dbContext);
            // A non-zero error code is only logged at level 1 with the request XML. It is not
            // copied into _error, so the modify continues.
            if (errorCode != null && errorCode.HasValue && errorCode.Value != 0) {
                _debug.LogFunction(1, "CheckAndResetNextRunTimeForContSchedules", 0, $"Calling Reset next start time called for SubTaskId [{subTaskId.Value}], XML [{xmlStr}]  with errorCode [{errorCode.Value}],errorString [{errorString}]");
            }
            else {
                _debug.LogFunction(5, "CheckAndResetNextRunTimeForContSchedules", 0, $"Calling Reset next start time called for SubTaskId [{subTaskId.Value}]  with errorCode [{errorCode.Value}],errorString [{errorString}]");
            }

        }

        /// <summary>
        /// All workers share one context inside the using block, so a single SaveChanges commits
        /// whatever the chosen operation changed. An opType with no case does no work but still
        /// reaches the save.
        /// </summary>
        private void PerformTaskOperation()
        {
            var errorBuilder = new StringWriter();
            try
            {
                TMMsgMsg.TaskOperationReq taskReq = new TMMsgMsg.TaskOperationReq();
                XmlManagedMsg.XMLDecoder.ReadXml(InputXML, taskReq);

                using (CommServDBORMContext db = GetService<CommServDBORMContext>())
                {
                    switch (taskReq.opType)
                    {
                        case TMMsgMsg.TaskOpType.TASK_OP_ENABLE:
                            EnableDisableTask(taskReq, db, true);
                            break;
                        case TMMsgMsg.TaskOpType.TASK_OP_DISABLE:
                            EnableDisableTask(taskReq, db, false);
                            break;
                        case TMMsgMsg.TaskOpType.TASK_OP_DELETE:
                            DeleteTask(taskReq, db);
                            break;
                        case TMMsgMsg.TaskOpType.TASK_OP_EXECUTE:
                            RunTask(taskReq, db);
                            break;
                        case TMMsgMsg.TaskOpType.TASK_OP_DELETE_ALERTS:
                            DeleteAlertOfTask(taskReq, db);
                            break;
                        case TMMsgMsg.TaskOpType.TASK_OP_CLONE:
                            CloneTask(taskReq, db);
                            break;
                        case TMMsgMsg.TaskOpType.TASK_OP_DECOUPLE:
                            DecoupleTask(taskReq, db);
                            break;
                        case TMMsgMsg.TaskOpType.TASK_OP_CHANGE_OWNER:
                            _changeTasksOwner(taskReq, db);
                            break;
                        case TMMsgMsg.TaskOpType.TASK_OP_RESUBMIT_JOB:
                            ResubmitJob(taskReq, db);
                            break;
                    }

                    // The save depends on _error.ErrorCode after the last retry attempt. A
                    // non-zero code returns without saving and without the success log.
                    if (_error.ErrorCode == 0)
                    {
                        db.SaveChanges();
                        // For a delete, maintenance runs after the first save, and a second save
                        // commits anything the maintenance routine changed.
                        if (taskReq.opType == TMMsgMsg.TaskOpType.TASK_OP_DELETE)
                        {
                            XElement sMaintenanceOutput = null;
                            new Util().TM_maintenance(ref sMaintenanceOutput);
                            db.SaveChanges();
                            if (sMaintenanceOutput != null && !string.IsNullOrEmpty(sMaintenanceOutput.ToString()))
                            {
                                _debug.LogFunction(1, "TaskMgr.PerformTaskOperation", 0,
                                    "Ouput from maintenance procedure [{0}]", sMaintenanceOutput.ToString());
                            }
                        }

                        // Only delete, enable and disable submit the workQueueEntities that their
                        // workers gathered.
                        if (taskReq.opType == TMMsgMsg.TaskOpType.TASK_OP_DELETE ||
                            taskReq.opType == TMMsgMsg.TaskOpType.TASK_OP_ENABLE ||
                            taskReq.opType == TMMsgMsg.TaskOpType.TASK_OP_DISABLE)
                        {
                            _debug.LogFunction(1, "TaskMgr.PerformTaskOperation", 0,
                                $"Submitting work queue request");
                            insertIntoWorkQueue(workQueueEntities);
                        }
                    }
                    else
                    {
                        return;
                    }
                }

                _debug.LogFunction(2, "TaskMgr.PerformTaskOperation", 0,
                    "Successfully performed operation [{0}]", taskReq.opType.ToString());
            }
            catch (Exception except)
            {
                _error.DatabaseErrorString = errorBuilder.GetStringBuilder().ToString();
                _error.ErrorCode = 0x23000597;
                _debug.LogFunction(5, "TaskMgr.PerformTaskOperation", 0, _error.DatabaseErrorString);

                _error.ErrorString = $"Failed to perform operation on given task. Input XML is [{logXML}], [{_error.ErrorString}]";

                Util.LogException("TaskMgr.PerformTaskOperation", 0, _error.ErrorString, except);
            }
        }

        /// <summary>
        /// Calls _enableDisableTask until the worker stops setting bRetry or
        /// SchedulerConstants.retryCount attempts have run. bRetry and _error.ErrorCode are reset
        /// before each attempt, so only the last attempt's outcome remains.
        /// </summary>
        public void EnableDisableTask(TMMsgMsg.TaskOperationReq taskReq, CommServDBORMContext db,
            bool isEnable)
        {
            int count = 0;
            do
            {
                bRetry = false;
                _error.ErrorCode = 0;
                _enableDisableTask(taskReq, db, isEnable);
                count++;
                // The sleep happens only when another attempt will follow. With retryCount 3, for
                // example, there are at most three attempts and two sleeps.
                if (bRetry && count < SchedulerConstants.retryCount)
                {
                    var random = new Random();
                    // Random.Next(0, 5) returns 0 to 4, so the blocking pause between attempts
                    // lasts 5 to 9 seconds.
                    int retrySeconds = 5 + random.Next(0, 5);
                    _debug.LogFunction(1, "TaskMgr.EnableDisableTask", 0,
                        "Exception Occurred in attempt [{0}]. Will retry for [{1}] more attempts. Next attempt in [{2}] secs.",
                        count, SchedulerConstants.retryCount - count, retrySeconds);
                    System.Threading.Thread.Sleep(retrySeconds * 1000);
                }
            } while (bRetry && count < SchedulerConstants.retryCount);
        }

        /// <summary>
        /// Same retry loop as EnableDisableTask, wrapped around _deleteTask.
        /// </summary>
        public void DeleteTask(TMMsgMsg.TaskOperationReq taskReq, CommServDBORMContext db)
        {
            int count = 0;
            do
            {
                bRetry = false;
                _error.ErrorCode = 0;
                _deleteTask(taskReq, db);
                count++;
                if (bRetry && count < SchedulerConstants.retryCount)
                {
                    var random = new Random();
                    int retrySeconds = 5 + random.Next(0, 5);
                    _debug.LogFunction(1, "TaskMgr.DeleteTask", 0,
                        "Exception Occurred in attempt [{0}]. Will retry for [{1}] more attempts. Next attempt in [{2}] secs.",
                        count, SchedulerConstants.retryCount - count, retrySeconds);
                    System.Threading.Thread.Sleep(retrySeconds * 1000);
                }
            } while (bRetry && count < SchedulerConstants.retryCount);
        }

        /// <summary>
        /// Same retry loop, wrapped around _runTask. Each attempt clears _error.ErrorCode before it
        /// runs.
        /// </summary>
        public void RunTask(TMMsgMsg.TaskOperationReq taskReq, CommServDBORMContext db)
        {
            int count = 0;
            do
            {
                bRetry = false;
                _error.ErrorCode = 0;
                _runTask(taskReq, db);
                count++;
                if (bRetry && count < SchedulerConstants.retryCount)
                {
                    var random = new Random();
                    int retrySeconds = 5 + random.Next(0, 5);
                    _debug.LogFunction(1, "TaskMgr.RunTask", 0,
                        "Exception Occurred in attempt [{0}]. Will retry for [{1}] more attempts. Next attempt in [{2}] secs.",
                        count, SchedulerConstants.retryCount - count, retrySeconds);
                    System.Threading.Thread.Sleep(retrySeconds * 1000);
                }
            } while (bRetry && count < SchedulerConstants.retryCount);
        }

        /// <summary>
        /// Same retry loop, wrapped around _deleteAlertOfTask.
        /// </summary>
        public void DeleteAlertOfTask(TMMsgMsg.TaskOperationReq taskReq, CommServDBORMContext db)
        {
            int count = 0;
            do
            {
                bRetry = false;
                _error.ErrorCode = 0;
                _deleteAlertOfTask(taskReq, db);
                count++;
                if (bRetry && count < SchedulerConstants.retryCount)
                {
                    var random = new Random();
                    int retrySeconds = 5 + random.Next(0, 5);
                    _debug.LogFunction(1, "TaskMgr.DeleteAlertOfTask", 0,
                        "Exception Occurred in attempt [{0}]. Will retry for [{1}] more attempts. Next attempt in [{2}] secs.",
                        count, SchedulerConstants.retryCount - count, retrySeconds);
                    System.Threading.Thread.Sleep(retrySeconds * 1000);
                }
            } while (bRetry && count < SchedulerConstants.retryCount);
        }


         /// <summary>
         /// Same retry loop, wrapped around _cloneTask.
         /// </summary>
         public void CloneTask(TMMsgMsg.TaskOperationReq taskReq, CommServDBORMContext db)
        {
            int count = 0;
            do
            {
                bRetry = false;
                _error.ErrorCode = 0;
                _cloneTask(taskReq, db);
                count++;
                if (bRetry && count < SchedulerConstants.retryCount)
                {
                    var random = new Random();
                    int retrySeconds = 5 + random.Next(0, 5);
                    _debug.LogFunction(1, "TaskMgr.CloneTask", 0,
                        "Exception Occurred in attempt [{0}]. Will retry for [{1}] more attempts. Next attempt in [{2}] secs.",
                        count, SchedulerConstants.retryCount - count, retrySeconds);
                    System.Threading.Thread.Sleep(retrySeconds * 1000);
                }
            } while (bRetry && count < SchedulerConstants.retryCount);
        }

        /// <summary>
        /// Same retry loop, wrapped around _decoupleTask. All attempts share the caller's context.
        /// </summary>
        private void DecoupleTask(TMMsgMsg.TaskOperationReq taskReq, CommServDBORMContext db)
        {
            int count = 0;
            do
            {
                bRetry = false;
                _error.ErrorCode = 0;
                _decoupleTask(taskReq, db);
                count++;
                if (bRetry && count < SchedulerConstants.retryCount)
                {
                    var random = new Random();
                    int retrySeconds = 5 + random.Next(0, 5);
                    _debug.LogFunction(1, "TaskMgr.DecoupleTask", 0,
                        "Exception Occurred in attempt [{0}]. Will retry for [{1}] more attempts. Next attempt in [{2}] secs.",
                        count, SchedulerConstants.retryCount - count, retrySeconds);
                    System.Threading.Thread.Sleep(retrySeconds * 1000);
                }
            } while (bRetry && count < SchedulerConstants.retryCount);
        }
    }
}
