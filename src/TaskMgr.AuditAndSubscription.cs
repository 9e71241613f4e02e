/*
 * Strips attributes whose values equal GUI defaults from a task's encoded XML, records association
 * changes in a GUI audit, and links newly started jobs to a subscription. ResetGUIDefaultValues
 * serializes a TaskInfo and walks each subtask. For each one it removes attributes whose values,
 * read from the object model or from the XML itself, match known default values, and it returns
 * the edited XML. AuditAssociationDiff compares two association lists in both directions and hands
 * each unmatched entity to AddGenericEntityToAudit, which appends a detail message and an entity
 * message to the shared audit object. UpdateSubscriptionIfNeeded reads subscription XML from the
 * first subtask of an immediate request, and UpdateSubscriptionHelper sends the job ids held in
 * _jobIdList to a stored procedure, then signals a named event on success, so _jobIdList must be
 * filled before this path runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Web;
using System.IO;

using XmlManagedMsg;
using CVWebLibStandard;
using CV.WebServer.Services;
using AppMgrCppSharp;
using TMMsgMsg; 
using CvEntitiesMsg;
using EvExternalCppSharp;
using CV.WebServer.Handlers;

namespace EvTaskMgrManaged
{
    public partial class TaskMgr:CVWebHandlerBase
    {
        /// <summary>
        /// Returns the TaskInfo as XML with GUI default attributes removed, or an empty string if
        /// the encoded XML cannot be loaded or the task is null. The XmlDocument is edited in
        /// place, and the decisions mix values read from the TaskInfo object with attribute values
        /// read from the document itself.
        /// </summary>
        string ResetGUIDefaultValues(TMMsgMsg.TaskInfo task)
        {
            var funcName = "ResetGUIDefaultValues";
            var doc = new XmlDocument();

            // Newlines are stripped from the encoder output before it is logged and parsed, so the
            // level-4 log entry holds the whole document on one line.
            var xml = XMLEncoder.encode(task).ToString().Replace(Environment.NewLine, string.Empty);
            _debug.LogFunction(EvDebugLevel.kLevel4, funcName, 0, "TaskInfo xml is {0}", xml);
            try
            {
                doc.LoadXml(xml);
            }
            catch (System.Xml.XmlException loadException)
            {
                _debug.LogFunction(EvDebugLevel.kLevel1, funcName, 0, "Problem with TaskInfo Xml. So not replacing GUI default values due to exception {0}", loadException.ToString());
                // A load failure returns an empty string rather than the unedited XML, so callers
                // get no XML at all in that case.
                return "";
            }
            // This check is reached only after encoding and loading have succeeded; a null task
            // then yields an empty string.
            if (task == null)
            {
                return "";
            }
            try
            {
                // Taken before any edits, this list of subTask elements in document order backs
                // the positional fallback below. The loop only removes attributes, so the list
                // keeps its elements and their order.
                XmlNodeList oldSubTasks = doc.SelectNodes("//TMMsg_TaskInfo/subTasks/subTask");
                // With task.task null, no subtask is visited and the loaded XML is returned as
                // re-serialized by XmlDocument, with nothing removed.
                if (task.task != null)
                {

                    // The null check sits in the loop condition, so a null subTasks list runs zero
                    // iterations. The index i is kept because it pairs each SubTaskInfo with the
                    // i-th subTask element.
                    for (int i = 0; task.subTasks != null && i < task.subTasks.Count; i++)
                    {
                        SubTaskInfo subTask = task.subTasks[i];

                        // Entries without an inner subTask are skipped silently, with no log line.
                        if (subTask != null && subTask.subTask != null)
                        {
                            // The id comes from the nested subTask.subTask.subTask.subtaskId when
                            // that object exists, otherwise from subTask.subTask.subTaskId.
                            int subTaskId = subTask.subTask.subTask != null ? subTask.subTask.subTask.subtaskId : subTask.subTask.subTaskId;
                            // The id is formatted into an XPath predicate on the subTaskId
                            // attribute, and the first matching element anywhere in the document
                            // is used.
                            string xPath = string.Format("//TMMsg_TaskInfo/subTasks/subTask[@subTaskId='{0}']", subTaskId);
                            XmlNode subTaskNode = doc.SelectSingleNode(xPath);
                            // If no element carries that id, fall back to the element at the same
                            // position. Example: the third SubTaskInfo (i = 2) with no id match
                            // takes oldSubTasks[2], provided at least three subTask elements
                            // exist.
                            if (subTaskNode == null && oldSubTasks != null && i < oldSubTasks.Count)
                            {
                                subTaskNode = oldSubTasks[i];
                            }
                            if (subTaskNode == null)
                            {
                                // Without a node, nothing is removed for this subtask, including
                                // its priority, and the loop moves on.
                                _debug.LogFunction(EvDebugLevel.kLevel2, funcName, 0, "SubTaskNode is null.");
                            }
                            else
                            {
                                // node is reused for each lookup below. Every lookup is relative
                                // to the subtask node's parent, the element that holds this
                                // entry's subTask and options children.
                                XmlNode node;

                                //backupArchiveLogCriteria- remove when taskType is deleteArchiveLogs(backupArchiveLogCriteria- 0(enum value of deleteArchiveLogs))
                                //backupArchiveLogCriteria - remove when taskType is "Backup older than specified age (days)"(backupArchiveLogCriteria- 7(enum value of "Backup older than specified age (days)"))
                                //endLSN- remove if it is 1 - deafult
                                //startLSN- remove if it is 1 - deafult
                                //backupArchiveLog- remove if it is 1 - default
                                if (task.task.policyType == PolicyType.ORACLE)
                                {
                                    //If node is not present for subtask, the same is present for taskNode.
                                    if (subTaskNode == null || subTaskNode.ParentNode == null)
                                    {
                                        // continue skips every later block for this subtask, not
                                        // only the Oracle part, so its priority attribute is also
                                        // left in place.
                                        continue;
                                    }
                                    // Each Oracle lookup puts the default value into the XPath
                                    // predicate. The attribute is therefore dropped only when it
                                    // holds that value, and only on the first matching element.
                                    node = subTaskNode.ParentNode.SelectSingleNode("options/backupOpts/oracleOptions/deleteArchLogOptions[@backupArchiveLogCriteria='0']");
                                    if (node != null && node.Attributes != null)
                                    {
                                        node.Attributes.RemoveNamedItem("backupArchiveLogCriteria");
                                        _debug.LogFunction(EvDebugLevel.kLevel4, funcName, 0, "backupArchiveLogCriteria Attribute removed for deleteArchLogOptions");
                                    }

                                    node = subTaskNode.ParentNode.SelectSingleNode("options/backupOpts/oracleOptions/backupArchLogOptions[@backupArchiveLogCriteria='7']");
                                    if (node != null && node.Attributes != null)
                                    {
                                        node.Attributes.RemoveNamedItem("backupArchiveLogCriteria");
                                        _debug.LogFunction(EvDebugLevel.kLevel4, funcName, 0, "backupArchiveLogCriteria Attribute removed for backupArchLogOptions");
                                    }

                                    // endLSN and startLSN are tested independently, so an element
                                    // with only one of them at 1 loses only that attribute. The
                                    // same backupArchLogOptions element can be edited by several
                                    // of these lookups, because each one re-selects it by its
                                    // current attributes.
                                    node = subTaskNode.ParentNode.SelectSingleNode("options/backupOpts/oracleOptions/backupArchLogOptions[@endLSN='1']");
                                    if (node != null && node.Attributes != null)
                                    {
                                        node.Attributes.RemoveNamedItem("endLSN");
                                        _debug.LogFunction(EvDebugLevel.kLevel4, funcName, 0, "endLSN Attribute removed for backupArchLogOptions");
                                    }

                                    node = subTaskNode.ParentNode.SelectSingleNode("options/backupOpts/oracleOptions/backupArchLogOptions[@startLSN='1']");
                                    if (node != null && node.Attributes != null)
                                    {
                                        node.Attributes.RemoveNamedItem("startLSN");
                                        _debug.LogFunction(EvDebugLevel.kLevel4, funcName, 0, "startLSN Attribute removed for backupArchLogOptions");
                                    }

                                    node = subTaskNode.ParentNode.SelectSingleNode("options/backupOpts/oracleOptions/backupArchLogOptions[@backupArchiveLog='1']");
                                    if (node != null && node.Attributes != null)
                                    {
                                        node.Attributes.RemoveNamedItem("backupArchiveLog");
                                        _debug.LogFunction(EvDebugLevel.kLevel4, funcName, 0, "backupArchiveLog Attribute removed for backupArchLogOptions");
                                    }

                                    // The createNewIndex and cdr checks take the backup level from
                                    // the object model, so they run only when options and
                                    // backupOpts exist there.
                                    if (subTask.options != null && subTask.options.backupOpts != null)
                                    {
                                        var full = subTask.options.backupOpts.backupLevel == BackupLevel.FULL;
                                        var incremental = subTask.options.backupOpts.backupLevel == BackupLevel.INCREMENTAL;
                                        var dataVerificationOnly = subTask.options.backupOpts.backupLevel == BackupLevel.DataVerificationOnly;
                                        // fullOrCopy is true for FULL and SYNTHETIC_FULL and is
                                        // used only by the Restore rule below.
                                        var fullOrCopy = full || subTask.options.backupOpts.backupLevel == BackupLevel.SYNTHETIC_FULL;
                                        // remove “Create new index files" from Data Options.
                                        //When backup type is Synthetic Full or Full(value for create_new_index is 'TRUE')
                                        //When backup type is not Synthetic Full or Full(value for create_new_index is 'FLASE')

                                        XmlNode dataOptsNode = subTaskNode.ParentNode.SelectSingleNode("options/backupOpts/dataOpt");
                                        if (dataOptsNode != null && dataOptsNode.Attributes != null)
                                        {
                                            // createNewIndex is read from the XML and compared to
                                            // "0" or "1"; any other text leaves it untouched.
                                            XmlNode attrNode = dataOptsNode.Attributes.GetNamedItem("createNewIndex");
                                            if (attrNode != null && attrNode.Value != null)
                                            {
                                                // For Restore tasks the default follows fullOrCopy.
                                                // If this test fails, the else-if still runs, so a
                                                // Restore task also loses the attribute when the
                                                // value fits the FULL-only rule. Example: a Restore
                                                // with SYNTHETIC_FULL and value "0" fails here
                                                // because fullOrCopy is true, but full is false, so
                                                // the next test removes it.
                                                if (task.task.taskType == TaskType.Restore &&
                                                    ((attrNode.Value == "0" && !fullOrCopy) || (attrNode.Value == "1" && fullOrCopy)))
                                                {
                                                    dataOptsNode.Attributes.RemoveNamedItem("createNewIndex");
                                                    _debug.LogFunction(EvDebugLevel.kLevel4, funcName, 0, "createNewIndex Attribute removed for dataOptions");
                                                }
                                                else if ((attrNode.Value == "0" && !full) || (attrNode.Value == "1" && full))
                                                {
                                                    // For non-Restore tasks only FULL counts. Value "1"
                                                    // with FULL, or "0" with any other level, is
                                                    // removed; SYNTHETIC_FULL with "1" is kept.
                                                    dataOptsNode.Attributes.RemoveNamedItem("createNewIndex");
                                                    _debug.LogFunction(EvDebugLevel.kLevel4, funcName, 0, "createNewIndex Attribute removed for dataOptions");
                                                }
                                            }
                                        }

                                        //full - remove when backupLevel is FULL
                                        //incremental - remove when backupLevel is INCREMENTAL
                                        //dataVerificationOnly- remove when backupLevel is DataVerificationOnly
                                        XmlNode cdrNode = subTaskNode.ParentNode.SelectSingleNode("options/backupOpts/cdrOptions");
                                        if (cdrNode != null && cdrNode.Attributes != null)
                                        {
                                            // Each cdr flag is removed when its stored "0" or "1"
                                            // agrees with whether backupLevel is that level.
                                            // Example: INCREMENTAL with full="0", incremental="1"
                                            // and dataVerificationOnly="0" loses all three
                                            // attributes.
                                            XmlNode attrNode = cdrNode.Attributes.GetNamedItem("full");
                                            if (attrNode != null && attrNode.Value != null)
                                            {
                                                if ((attrNode.Value == "0" && !full) || (attrNode.Value == "1" && full))
                                                {
                                                    cdrNode.Attributes.RemoveNamedItem("full");
                                                    _debug.LogFunction(EvDebugLevel.kLevel4, funcName, 0, "full Attribute removed for cdrOptions");
                                                }
                                            }

                                            attrNode = cdrNode.Attributes.GetNamedItem("incremental");
                                            if (attrNode != null && attrNode.Value != null)
                                            {
                                                if ((attrNode.Value == "0" && !incremental) || (attrNode.Value == "1" && incremental))
                                                {
                                                    cdrNode.Attributes.RemoveNamedItem("incremental");
                                                    _debug.LogFunction(EvDebugLevel.kLevel4, funcName, 0, "incremental Attribute removed for cdrOptions");
                                                }
                                            }

                                            attrNode = cdrNode.Attributes.GetNamedItem("dataVerificationOnly");
                                            if (attrNode != null && attrNode.Value != null)
                                            {
                                                if ((attrNode.Value == "0" && !dataVerificationOnly) || (attrNode.Value == "1" && dataVerificationOnly))
                                                {
                                                    cdrNode.Attributes.RemoveNamedItem("dataVerificationOnly");
                                                    _debug.LogFunction(EvDebugLevel.kLevel4, funcName, 0, "dataVerificationOnly Attribute removed for cdrOptions");
                                                }
                                            }
                                        }
                                    }
                                }

                                //Set maxNumberOfStreams to null when taskType is AUXCOPY (default value is 0)
                                if (task.task.policyType == PolicyType.DATA_PROTECTION &&
                                    subTask.options != null && subTask.options.backupOpts != null &&
                                    subTask.options.backupOpts.mediaOpt != null &&
                                    subTask.options.backupOpts.mediaOpt.auxcopyJobOption != null &&
                                    subTask.options.backupOpts.mediaOpt.auxcopyJobOption.useMaximumStreams &&
                                    subTask.options.backupOpts.mediaOpt.auxcopyJobOption.maxNumberOfStreams == 0)
                                {
                                    // Here the object model alone decides: with useMaximumStreams
                                    // set and maxNumberOfStreams at 0 in the object, the attribute
                                    // is removed from the first auxcopyJobOption element without
                                    // reading its XML value. This applies only to DATA_PROTECTION
                                    // policies.
                                    node = subTaskNode.ParentNode.SelectSingleNode("options/backupOpts/mediaOpt/auxcopyJobOption");
                                    if (node != null && node.Attributes != null)
                                    {
                                        node.Attributes.RemoveNamedItem("maxNumberOfStreams");
                                        _debug.LogFunction(EvDebugLevel.kLevel4, funcName, 0, "maxNumberOfStreams Attribute removed for auxcopyJobOption");
                                    }
                                }
                                
                                // Condition to remove locationUrl for Monitoring SRM report
                                if (task.task.policyType == PolicyType.ADMIN &&
                                    subTask.options != null &&
                                    subTask.options.adminOpts != null &&
                                    subTask.options.adminOpts.reportOption != null &&
                                    subTask.options.adminOpts.reportOption.commonOpt != null &&
                                    subTask.options.adminOpts.reportOption.commonOpt.savedTo != null &&
                                    subTask.options.adminOpts.reportOption.commonOpt.savedTo.locationURL != null)
                                {

                                    // The reference folder is the dGALAXYHOME registry value
                                    // followed by \Reports. locationURL is removed only when the
                                    // saved location equals that path, ignoring case under the
                                    // current culture; a subfolder or a trailing separator does
                                    // not match.
                                    var curHome = Util.readRegistry(Util.getFocus(), "Base", "dGALAXYHOME");
                                    curHome += "\\Reports";
                                    if (string.Compare(subTask.options.adminOpts.reportOption.commonOpt.savedTo.locationURL, curHome, StringComparison.CurrentCultureIgnoreCase) == 0)
                                    {
                                        node = subTaskNode.ParentNode.SelectSingleNode("options/adminOpts/reportOption/commonOpt/savedTo");
                                        if (node != null && node.Attributes != null)
                                        {
                                            node.Attributes.RemoveNamedItem("locationURL");
                                            _debug.LogFunction(EvDebugLevel.kLevel4, funcName, 0, "locationURL Attribute removed for savedTo field for SRM Reports");
                                        }

                                    }
                                }

                                // Conditions to remove unnecessary fields set for SRM Reports
                                if (subTask.options != null &&
                                    subTask.options.adminOpts != null &&
                                    subTask.options.adminOpts.reportOption != null)
                                {
                                    // Unlike the policy-specific blocks above, the report
                                    // clean-ups below apply to any policy type whenever the model
                                    // has a reportOption.
                                    var reportOption = subTask.options.adminOpts.reportOption;
                                    // The next group of removals applies only to monitoring
                                    // summary reports.
                                    if (reportOption.commonOpt != null && reportOption.commonOpt.reportType == EvIdTypes.IDA_REPORTMGR__TYPE_MONITORINGSUMMARY)
                                    {
                                        // outputType is removed when the model's output type is
                                        // PDF.
                                        if (reportOption.commonOpt.outputFormat != null && reportOption.commonOpt.outputFormat.outputType == RptOutputType.RPT_OUTPUT_TYPE_PDF)
                                        {
                                            node = subTaskNode.ParentNode.SelectSingleNode("options/adminOpts/reportOption/commonOpt/outputFormat");
                                            if (node != null && node.Attributes != null)
                                            {
                                                node.Attributes.RemoveNamedItem("outputType");
                                                _debug.LogFunction(EvDebugLevel.kLevel4, funcName, 0, "outputType Attribute removed for outputFormat field for SRM Reports");
                                            }
                                        }

                                        // condition to remove defaut value in case of monitoringSummary, since JobSummary Component of Monitoring Sumamry cannot hanlde 4[TODAY] option.
                                        // GUI currently doesnt show time frame option in case of monitoring summary, so setting default value as 3-Last 24 hours.
                                        if (reportOption.timeRangeOption != null && reportOption.timeRangeOption.type == TimeRangeType.kTimeRange_24Hour)
                                        {
                                            // When the model's time range type is
                                            // kTimeRange_24Hour, the type attribute is dropped for
                                            // monitoring summaries.
                                            node = subTaskNode.ParentNode.SelectSingleNode("options/adminOpts/reportOption/timeRangeOption");
                                            if (node != null && node.Attributes != null)
                                            {
                                                node.Attributes.RemoveNamedItem("type");
                                                _debug.LogFunction(EvDebugLevel.kLevel4, funcName, 0, "type Attribute removed for timeRangeOption field for SRM Reports");
                                            }
                                        }

                                        // As for Non - Indepth reports, we do not display checkbox, to include support to subclient information in the jobOption.

                                        if (reportOption.jobSummaryReport != null && !reportOption.jobSummaryReport.subclientFilter)
                                        {
                                            // subclientFilter is removed when it is false in the
                                            // model.
                                            node = subTaskNode.ParentNode.SelectSingleNode("options/adminOpts/reportOption/jobSummaryReport");
                                            if (node != null && node.Attributes != null)
                                            {
                                                node.Attributes.RemoveNamedItem("subclientFilter");
                                                _debug.LogFunction(EvDebugLevel.kLevel4, funcName, 0, "subclientFilter Attribute removed for jobSummaryReport field for SRM Reports");
                                            }
                                        }

                                        //As for Non - Indepth reports, we do not display Radio button for having File Size,change it to DB for Monitoring Summary. In Future, if we change the behaviour of Non- idepth reports, we need to change this.


                                        if (reportOption.jobSummaryReport != null && reportOption.jobSummaryReport.jobOptions != null)
                                        {
                                            if (reportOption.jobSummaryReport.jobOptions.sizeUnit == RptDataSizeUnit.SIZE_UNIT_BYTES)
                                            {
                                                node = subTaskNode.ParentNode.SelectSingleNode("options/adminOpts/reportOption/jobSummaryReport/jobOptions");
                                                if (node != null && node.Attributes != null)
                                                {
                                                    node.Attributes.RemoveNamedItem("sizeUnit");
                                                    _debug.LogFunction(EvDebugLevel.kLevel4, funcName, 0, "sizeUnit Attribute removed for jobOptions field for SRM Reports");
                                                }
                                            }

                                            // isCommserveTimeZone is removed when it is true. This
                                            // lookup re-selects the same jobOptions element, which
                                            // may already have lost sizeUnit above.
                                            if (reportOption.jobSummaryReport.jobOptions.isCommserveTimeZone)
                                            {
                                                node = subTaskNode.ParentNode.SelectSingleNode("options/adminOpts/reportOption/jobSummaryReport/jobOptions");
                                                if (node != null && node.Attributes != null)
                                                {
                                                    node.Attributes.RemoveNamedItem("isCommserveTimeZone");
                                                    _debug.LogFunction(EvDebugLevel.kLevel4, funcName, 0, "isCommserveTimeZone Attribute removed for jobOptions field for SRM Reports");
                                                }
                                            }
                                        }

                                    }

                                    
                                    //Condition to remove type  for Commcells in DSummary/ComCells.

                                    if (reportOption.timeRangeOption != null && reportOption.timeRangeOption.type == TimeRangeType.kTimeRange_DOMAINS)
                                    {
                                        // This removal is not limited to monitoring summaries: any
                                        // report whose time range type is kTimeRange_DOMAINS loses
                                        // the type attribute.
                                        node = subTaskNode.ParentNode.SelectSingleNode("options/adminOpts/reportOption/timeRangeOption");
                                        if (node != null && node.Attributes != null)
                                        {
                                            node.Attributes.RemoveNamedItem("type");
                                            _debug.LogFunction(EvDebugLevel.kLevel4, funcName, 0, "type Attribute removed for timeRangeOption field for SRM Reports");
                                        }
                                    }

                                    if (reportOption.timeRangeOption != null && reportOption.timeRangeOption.type == TimeRangeType.kTimeRange_DOMAINS)
                                    {
                                        node = subTaskNode.ParentNode.SelectSingleNode("options/adminOpts/reportOption/timeRangeOption");
                                        if (node != null && node.Attributes != null)
                                        {
                                            node.Attributes.RemoveNamedItem("type");
                                            _debug.LogFunction(EvDebugLevel.kLevel4, funcName, 0, "type Attribute removed for timeRangeOption field for SRM Reports");
                                        }
                                    }

                                    //As we dont use this field in any of the reports, hence we are removing this field
                                    if (reportOption.commonOpt != null)
                                    {
                                        // groupBy is removed only when it is the client-group
                                        // grouping and the report is one of these three types;
                                        // other report types keep the attribute.
                                        if ((reportOption.commonOpt.reportType == EvIdTypes.IDA_REPORTMGR__TYPE_MONITORINGSUMMARY ||
                                            reportOption.commonOpt.reportType == EvIdTypes.IDA_REPORTMGR__TYPE_JOBCHARTS__TOPCLIENTFAILUREREASONS ||
                                            reportOption.commonOpt.reportType == EvIdTypes.IDA_REPORTMGR__TYPE_JOBCHARTS__CLIENTFAILURECHART) 
                                                && reportOption.jobSummaryReport != null && reportOption.jobSummaryReport.groupBy == RptGroupByOption.RPT_GROUP_BY_CLIENT_GROUP)
                                        {
                                            node = subTaskNode.ParentNode.SelectSingleNode("options/adminOpts/reportOption/jobSummaryReport");
                                            if (node != null && node.Attributes != null)
                                            {
                                                node.Attributes.RemoveNamedItem("groupBy");
                                                _debug.LogFunction(EvDebugLevel.kLevel4, funcName, 0, "groupBy Attribute removed for jobSummaryReport field for SRM Reports");
                                            }
                                        }
                                        
                                    }


                                    //As we dont use this field in any of the reports, hence we are removing this field
                                    if (reportOption.jobSummaryReport != null && reportOption.jobSummaryReport.rptSelections != null && reportOption.jobSummaryReport.rptSelections.subclientJobOpt == RptSubclientJobInfo.RPT_INCLUDE_JOBS_OF_ALL_SUBCLIENTS)
                                    {
                                        // subclientJobOpt is removed for any report type when it
                                        // equals the include-jobs-of-all-subclients option.
                                        node = subTaskNode.ParentNode.SelectSingleNode("options/adminOpts/reportOption/jobSummaryReport/rptSelections");
                                        if (node != null && node.Attributes != null)
                                        {
                                            node.Attributes.RemoveNamedItem("subclientJobOpt");
                                            _debug.LogFunction(EvDebugLevel.kLevel4, funcName, 0, "subclientJobOpt Attribute removed for rptSelections field for SRM Reports");
                                        }
                                    }

                                    //Since backuptype ASR is not filtered in case of this report, this value is made default.
                                    if (subTask.options.adminOpts.reportOption.commonOpt?.reportType == EvIdTypes.IDA_REPORTMGR__TYPE_JOBCHARTS__TOPCLIENTFAILUREREASONS &&
                                        reportOption.jobSummaryReport != null && reportOption.jobSummaryReport.jobOptions != null && 
                                        reportOption.jobSummaryReport.jobOptions.backupTypes != null && !reportOption.jobSummaryReport.jobOptions.backupTypes.automatedSystemRecovery)
                                    {
                                        // automatedSystemRecovery is removed only for the top
                                        // client failure reasons report, and only when the model
                                        // has it false.
                                        node = subTaskNode.ParentNode.SelectSingleNode("options/adminOpts/reportOption/jobSummaryReport/jobOptions/backupTypes");
                                        if (node != null && node.Attributes != null)
                                        {
                                            node.Attributes.RemoveNamedItem("automatedSystemRecovery");
                                            _debug.LogFunction(EvDebugLevel.kLevel4, funcName, 0, "automatedSystemRecovery Attribute removed for backupTypes field for SRM Reports");
                                        }
                                    }

                                    if (reportOption.computerSelectionList != null && reportOption.computerSelectionList.includeAll)
                                    {
                                        // includeAll is removed only when it is true in the model.
                                        node = subTaskNode.ParentNode.SelectSingleNode("options/adminOpts/reportOption/computerSelectionList");
                                        if (node != null && node.Attributes != null)
                                        {
                                            node.Attributes.RemoveNamedItem("includeAll");
                                            _debug.LogFunction(EvDebugLevel.kLevel4, funcName, 0, "includeAll Attribute removed for computerSelectionList field for SRM Reports");
                                        }
                                    }

                                    if (reportOption.jobSummaryReport != null && reportOption.jobSummaryReport.jobOptions != null)
                                    {
                                        //This value is made default in the json, every-time IncreasingInDataSize and DecreaseInDataSize is selected. 
                                        if (reportOption.jobSummaryReport.jobOptions.increaseInDataSize != null && reportOption.jobSummaryReport.jobOptions.increaseInDataSize.value == 10)
                                        {
                                            // Only a model value of exactly 10 drops the
                                            // attribute. Increase and decrease are tested
                                            // separately, so either one can be removed alone.
                                            node = subTaskNode.ParentNode.SelectSingleNode("options/adminOpts/reportOption/jobSummaryReport/jobOptions/increaseInDataSize");
                                            if (node != null && node.Attributes != null)
                                            {
                                                node.Attributes.RemoveNamedItem("value");
                                                _debug.LogFunction(EvDebugLevel.kLevel4, funcName, 0, "value Attribute removed for increaseInDataSize field for SRM Reports");
                                            }
                                        }

                                        if (reportOption.jobSummaryReport.jobOptions.decreaseInDataSize != null && reportOption.jobSummaryReport.jobOptions.decreaseInDataSize.value == 10)
                                        {
                                            node = subTaskNode.ParentNode.SelectSingleNode("options/adminOpts/reportOption/jobSummaryReport/jobOptions/decreaseInDataSize");
                                            if (node != null && node.Attributes != null)
                                            {
                                                node.Attributes.RemoveNamedItem("value");
                                                _debug.LogFunction(EvDebugLevel.kLevel4, funcName, 0, "value Attribute removed for decreaseInDataSize field for SRM Reports");
                                            }
                                        }
                                    }

                                    //Removing default value timeFormat of JSON, after json get auto-syn based on language on report mgr
                                    if (string.Equals(reportOption.commonOpt?.timeFormat, "hh:mm:ss am/pm", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        // A null commonOpt yields a null string, which
                                        // string.Equals treats as unequal, so nothing is removed
                                        // in that case.
                                        node = subTaskNode.ParentNode.SelectSingleNode("options/adminOpts/reportOption/commonOpt");
                                        if (node != null && node.Attributes != null)
                                        {
                                            node.Attributes.RemoveNamedItem("timeFormat");
                                            _debug.LogFunction(EvDebugLevel.kLevel4, funcName, 0, "timeFormat Attribute removed for reportOption field for SRM Reports");
                                        }
                                    }


                                    //Removing default value dateFormat of JSON, after json get auto-syn based on language on report mgr
                                    if (string.Equals(reportOption.commonOpt?.dateFormat, "mm/dd/yyyy", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        // dateFormat is tested separately from timeFormat, but
                                        // both act on the same commonOpt element.
                                        node = subTaskNode.ParentNode.SelectSingleNode("options/adminOpts/reportOption/commonOpt");
                                        if (node != null && node.Attributes != null)
                                        {
                                            node.Attributes.RemoveNamedItem("dateFormat");
                                            _debug.LogFunction(EvDebugLevel.kLevel4, funcName, 0, "dateFormat Attribute removed for reportOption field for SRM Reports");
                                        }
                                    }
                                }


                                //Removing default priorities
                                node = subTaskNode.ParentNode.SelectSingleNode("options/commonOpts/startUpOpts");
                                // The priority block runs for every subtask that has a node,
                                // whatever the policy type, and it is the last step of the loop
                                // body.
                                if (node != null && node.Attributes != null)
                                {
                                    // The stored priority text is compared with a default looked
                                    // up in the job manager database; only an exact text match
                                    // removes it.
                                    XmlNode attrNode = node.Attributes.GetNamedItem("priority");
                                    if (attrNode != null && attrNode.Value != null)
                                    {
                                        // operation starts at 4 and is replaced by the first
                                        // matching rule below. A subtask with no matching
                                        // operation type and no backup or restore options keeps 4.
                                        var operation = 4; //FILE_ARCHIVE
                                        int priority;
                                        uint clientId = 0;
                                        uint appId = 0;

                                        // A new job manager wrapper is created for each subtask
                                        // that has a priority attribute.
                                        JMManagedDBForJMCppSharp JMManagedDBForJM = new JMManagedDBForJMCppSharp();
                                        // The operation type is checked before the options, so an
                                        // aux copy subtask uses 53 even if it also carries backup
                                        // options.
                                        if (subTask.subTask.operationType == OperationType.DATA_AUX_COPY)
                                        {
                                            operation = 53;//AUXILIARY_COPY
                                        }
                                        else if (subTask.subTask.operationType == OperationType.EM_DATA_RESTORE)
                                        {
                                            operation = 13;//DATA_RECOVERY
                                        }
                                        else if (subTask.subTask.operationType == OperationType.DATA_MANUAL_COPY)
                                        {
                                            operation = 74;//Manual BACKUP
                                        }
                                        else if (subTask.options != null && subTask.options.backupOpts != null)
                                        {
                                            operation = 4;//FILE_ARCHIVE
                                            // Only SYNTHETIC_FULL changes the code here; every
                                            // other backup level keeps 4.
                                            if (subTask.options.backupOpts.backupLevel == BackupLevel.SYNTHETIC_FULL)
                                            {
                                                operation = 14;//SYNTHFULL
                                            }
                                        }
                                        else if (subTask.options != null && subTask.options.restoreOptions != null)
                                        {
                                            // Restore options are consulted only when backupOpts
                                            // is absent, because the backup branch above is tested
                                            // first.
                                            operation = 5; //FILE_RECOVERY
                                        }

                                        // The lookup is client-specific only for a non-Restore
                                        // task with exactly one association. Otherwise clientId
                                        // and appId stay 0; for example, two associations give ids
                                        // 0 and 0.
                                        if (task.task.taskType != TaskType.Restore && task.associations != null && task.associations.Count == 1)
                                        {
                                            clientId = (uint)task.associations[0].clientId;
                                            appId = (uint)task.associations[0].applicationId;
                                        }
                                        // getPriorities is queried with the clients resource type,
                                        // the chosen ids and the operation code, and the returned
                                        // int is then compared as text.
                                        priority = JMManagedDBForJM.getPriorities((uint)JobControllerTypes.JM_RESOURCE_CLIENTS, clientId, appId, operation);
                                        // Example: an attribute of "5" and a lookup result of 5
                                        // compare equal as "5", so priority is removed; " 5" or
                                        // "05" would be kept.
                                        if (attrNode.Value.Equals(priority.ToString()))
                                        {
                                            node.Attributes.RemoveNamedItem("priority");
                                            _debug.LogFunction(EvDebugLevel.kLevel4, funcName, 0, "priority Attribute removed for startUpOpts");
                                        }
                                    }
                                }                                

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _debug.LogFunction(EvDebugLevel.kLevel1, funcName, 0, "Problem with removing default GUI attributes for TaskInfo Xml. " +
                                                                         "ErrorString [{0}]", ex.ToString());
                // On any exception the document is still returned with whatever removals were made
                // before the failure, so the output can be only partly cleaned.
                return doc.InnerXml;
            }
            return doc.InnerXml;
        }

        /// <summary>
        /// Writes an audit entry for each association that appears in only one of the two lists.
        /// Entries missing from modifiedAssociations are audited as removed, and entries missing
        /// from origAssociations as added. Two entries match when client group, client,
        /// application, instance, backupset, subclient, storage policy and copy ids all agree and
        /// their exclude flags agree, with null flags treated as not excluded.
        /// </summary>
        void AuditAssociationDiff(List<GenericEntity> origAssociations, List<GenericEntity> modifiedAssociations,
                                 EvGuiAuditCppSharp audit)
        {
            string funcName = "AuditAssociationDiff";
            bool exists = false;
            try
            {
                // Removals are audited first and additions second, so all removed entries appear
                // in the audit before any added ones.
                if ((origAssociations != null) && (origAssociations.Count > 0))
                {
                    foreach (GenericEntity origEntity in origAssociations)
                    {
                        exists = false;
                        // A null modified list leaves exists false, so every original entry is
                        // audited as removed.
                        if (modifiedAssociations != null)
                        {
                            // Exists stops at the first match and does not count duplicates. For
                            // example, two identical original entries both match a single modified
                            // entry, and neither is audited.
                            exists = modifiedAssociations.Exists(delegate(GenericEntity modifiedEntity)
                                                                     {
                                                                         if ((modifiedEntity.clientId ==
                                                                              origEntity.clientId) &&
                                                                             (modifiedEntity.applicationId ==
                                                                              origEntity.applicationId) &&
                                                                             (modifiedEntity.instanceId ==
                                                                              origEntity.instanceId) &&
                                                                             (modifiedEntity.backupsetId ==
                                                                              origEntity.backupsetId) &&
                                                                             (modifiedEntity.subclientId ==
                                                                              origEntity.subclientId) &&
                                                                             (modifiedEntity.storagePolicyId ==
                                                                              origEntity.storagePolicyId) &&
                                                                             (modifiedEntity.copyId == origEntity.copyId) &&
                                                                             (modifiedEntity.clientGroupId == origEntity.clientGroupId) &&
                                                                             ((modifiedEntity.flags != null && modifiedEntity.flags.exclude) == (origEntity.flags != null && origEntity.flags.exclude)))
                                                                         {
                                                                             return true;
                                                                         }
                                                                         else
                                                                         {
                                                                             return false;
                                                                         }
                                                                     });
                        }
                        if (!exists)
                        {
                            // false marks the entity as removed in the audit parameters.
                            AddGenericEntityToAudit(origEntity, audit, false);
                        }
                    }
                }
                if ((modifiedAssociations != null) && (modifiedAssociations.Count > 0))
                {
                    foreach (GenericEntity modifiedEntity in modifiedAssociations)
                    {
                        exists = false;
                        // A null original list makes every modified entry count as added.
                        if (origAssociations != null)
                        {
                            // Example: an entry whose only change is its exclude flag fails the
                            // match in both passes, so it is audited once as removed and once as
                            // added.
                            exists = origAssociations.Exists(delegate(GenericEntity origEntity)
                                                                 {
                                                                     if ((modifiedEntity.clientId ==
                                                                          origEntity.clientId) &&
                                                                         (modifiedEntity.applicationId ==
                                                                          origEntity.applicationId) &&
                                                                         (modifiedEntity.instanceId ==
                                                                          origEntity.instanceId) &&
                                                                         (modifiedEntity.backupsetId ==
                                                                          origEntity.backupsetId) &&
                                                                         (modifiedEntity.subclientId ==
                                                                          origEntity.subclientId) &&
                                                                         (modifiedEntity.storagePolicyId ==
                                                                          origEntity.storagePolicyId) &&
                                                                         (modifiedEntity.clientGroupId == origEntity.clientGroupId) &&
                                                                         (modifiedEntity.copyId == origEntity.copyId) &&
                                                                         ((modifiedEntity.flags != null && modifiedEntity.flags.exclude) == (origEntity.flags != null && origEntity.flags.exclude))
                                                                         )
                                                                     {
                                                                         return true;
                                                                     }
                                                                     else
                                                                     {
                                                                         return false;
                                                                     }
                                                                 });
                        }
                        if (!exists)
                        {
                            // true marks the entity as added in the audit parameters.
                            AddGenericEntityToAudit(modifiedEntity, audit, true);
                        }
                    }
                }
            }
            catch(Exception ex )
            {
                // An exception stops both passes, but entries audited before it stay in the audit
                // object.
                _debug.LogFunction(EvDebugLevel.kLevel1, funcName, 0, "ErrorString [{0}] in auditing Association differences", ex.ToString());
            }
        }

        /// <summary>
        /// Appends two parameters to the audit: a fixed detail message, then a message describing
        /// the entity. The description follows a precedence of client group, then client, then
        /// storage policy, then the all-associations message, and only the first branch with an id
        /// above 0 is used.
        /// </summary>
        void AddGenericEntityToAudit(GenericEntity entity, EvGuiAuditCppSharp audit, bool added)
        {
            string funcName = "AddGenericEntityToAudit";
            // str mirrors the container contents as plain text for the level-3 debug log.
            string str = "";
            EvMessageContainerCppSharp auditDetail = new EvMessageContainerCppSharp();
            auditDetail.SetMessageID(1426064203, true);

            EvMessageContainerCppSharp messageContainer = new EvMessageContainerCppSharp();
            // When a client group is set, only the group name and an optional client name are
            // described; application, instance, backupset and subclient are ignored.
            if (entity.clientGroupId > 0)
            {
                messageContainer.SetMessageID(587204463, true);
                messageContainer.push(entity.clientGroupName);
                str += string.Format(" Client Group Name [{0}]", entity.clientGroupName);

                if (entity.clientId > 0)
                {
                    messageContainer.SetMessageID(587204481, false);
                    messageContainer.push(entity.clientName);
                    str += string.Format(" Client Name [{0}]", entity.clientName);
                }
            }
            else if (entity.clientId > 0)
            {
                // For a client, each lower level with an id above 0 adds its name and a message
                // ID. The levels are checked independently, so a subclient is reported even when
                // the backupset id is 0.
                messageContainer.SetMessageID(587204431,true);
                messageContainer.push(entity.clientName);
                str += string.Format(" Client [{0}]", entity.clientName);

                if (entity.applicationId > 0)
                {
                    messageContainer.push(entity.appName);
                    messageContainer.SetMessageID(587204432,false);
                    str += string.Format(" AppType [{0}]", entity.appName);
                }
                if (entity.instanceId > 0)
                {
                    messageContainer.push(entity.instanceName);
                    messageContainer.SetMessageID(587204433,false);
                    str += string.Format(" Instance [{0}]", entity.instanceName);
                }
                if (entity.backupsetId > 0)
                {
                    messageContainer.push(entity.backupsetName);
                    messageContainer.SetMessageID(587204434,false);
                    str += string.Format(" Backupset [{0}]", entity.backupsetName);
                }
                if (entity.subclientId > 0)
                {
                    messageContainer.push(entity.subclientName);
                    messageContainer.SetMessageID(587204435,false);
                    str += string.Format(" Subclient [{0}]", entity.subclientName);
                }
            }
            else if (entity.storagePolicyId > 0)
            {
                // A storage policy is described only when neither a group id nor a client id is
                // set; a copy id above 0 adds the copy name.
                messageContainer.SetMessageID(587204436, true);
                messageContainer.push(entity.storagePolicyName);
                str += string.Format(" Storage Policy [{0}]", entity.storagePolicyName);

                if (entity.copyId > 0)
                {
                    messageContainer.SetMessageID(587204437, false);
                    messageContainer.push(entity.copyName);
                    str += string.Format(" Storage Policy Copy [{0}]", entity.copyName);
                }
            }
            else
            {
                // All Associations
                messageContainer.SetMessageID(587204480, true);
            
                //above message doesn't include All so adding it to debug and log message
                str += string.Format(" All associations ");
            }
            // Example log text for an added client with application and subclient ids set: "
            // Client [X] AppType [Y] Subclient [Z] Added".
            str += string.Format(" {0}", (added ? "Added" : "Removed"));
            _debug.LogFunction(EvDebugLevel.kLevel3, funcName, 0, str);

            // The detail message is added before the entity message, so each call contributes a
            // pair in that order.
            audit.addGUIAuditParam(auditDetail);
            bool exclude=false;
            // A null flags object counts as not excluded, matching the comparison used in
            // AuditAssociationDiff.
            exclude = (entity.flags!=null)?entity.flags.exclude:exclude;
            // The two string arguments depend on both added and exclude: removed and included
            // passes "1","", removed and excluded passes "","1", added and included passes "","1",
            // and added and excluded passes "1","0".
            if (!added)
            {
                if (!exclude)
                    audit.addGUIAuditParam(messageContainer, "1", "");
                else
                    audit.addGUIAuditParam(messageContainer, "", "1");
            }
            else
            {
                if (!exclude)
                    audit.addGUIAuditParam(messageContainer, "", "1");
                else
                    audit.addGUIAuditParam(messageContainer, "1","0");
            }
        }

        /// <summary>
        /// Links the jobs started by a create-task request to a subscription. This happens only
        /// when the request is an immediate task initiated from a storage policy, or with no
        /// initiatedFrom set, and has at least one subtask. Exceptions are logged and caught here,
        /// so a failure does not propagate to the caller.
        /// </summary>
        private void UpdateSubscriptionIfNeeded(CreateTaskReq taskReq, TmTask taskObj, CommServDBORMContext dbContext)
        {
            string logStr = "";
            try
            {
                // The ?? operator treats a missing initiatedFrom as STORAGE_POLICY, so requests
                // that leave it unset still qualify.
                if (taskReq?.taskInfo?.task?.taskType == TaskType.IMMEDIATE &&
                    (taskReq?.taskInfo?.task?.initiatedFrom ?? InitFromType.STORAGE_POLICY) == InitFromType.STORAGE_POLICY &&
                    taskReq?.taskInfo?.subTasks != null &&
                    taskReq.taskInfo.subTasks.Count > 0)
                {
                    // Only the first subtask's commonOpts.subscriptionInfo is read; any other
                    // subtasks are ignored.
                    var subscriptionInfo = taskReq.taskInfo.subTasks[0].options?.commonOpts?.subscriptionInfo;
                    if (string.IsNullOrEmpty(subscriptionInfo))
                    {
                        return;
                    }
                    // The job ids come from the _jobIdList field, so it must already hold the ids
                    // started for this request.
                    UpdateSubscriptionHelper(subscriptionInfo, _jobIdList, dbContext);
                }
            }
            catch (Exception e)
            {
                // The log text does not include the exception details; Util.LogException receives
                // the exception separately.
                logStr = "Unable to process subscription creation for CreateTaskReq." ;
                _debug.LogFunction(EvDebugLevel.kLevel1, "TaskMgr.UpdateSubscriptionIfNeeded", 0, logStr);
                Util.LogException("TaskMgr.UpdateSubscriptionIfNeeded", 0, logStr, e);
            }
        }

        /// <summary>
        /// Decodes subscriptionInfo as Subscription XML. For a positive subscriptionId and a
        /// non-empty job list, it sends the job ids to the AppJobDetailUpdateSubscription stored
        /// procedure and fires the refresh event when no error is reported. The job list it reads
        /// is the _jobIdList field.
        /// </summary>
        private void UpdateSubscriptionHelper(string subscriptionInfo, List<string> jobIdList, CommServDBORMContext dbContext)
        {
            if (string.IsNullOrEmpty(subscriptionInfo))
            {
                return;
            }
            var subRequest = new Subscription();
            // Decoding errors are not caught in this method; they reach the catch block in
            // UpdateSubscriptionIfNeeded.
            XMLDecoder.ReadXml(subscriptionInfo, subRequest);
            // A subscriptionId of 0 or less, or a null or empty job list, ends the method without
            // a database call.
            if (subRequest.subscriptionId > 0)
            {
                if (_jobIdList?.Count > 0)
                {
                    // The ids are wrapped in a CreateTaskResp and encoded, so the procedure
                    // receives them in the same XML shape as a create-task response.
                    var taskResp = new CreateTaskResp { jobIds = _jobIdList };
                    var respXml = XMLEncoder.encode(taskResp);
                    // The call goes through the ICVTMDataContext service and is given the caller's
                    // dbContext.
                    var r = GetService<ICVTMDataContext>().AppJobDetailUpdateSubscription(subRequest.subscriptionId, respXml, dbContext);
                    GenericResp resp = new GenericResp();
                    // A null result or null response XML is logged and returns without firing the
                    // event.
                    if (r?.o_responseXML != null)
                        XMLDecoder.ReadXml(r.o_responseXML, resp);
                    else
                    {
                        _debug.LogFunction(EvDebugLevel.kLevel1, "TaskMgr.UpdateSubscriptionHelper", 0, "No response from stored procedure AppJobDetailUpdateSubscription. ");
                        return;
                    }

                    // Only an errorCode above 0 counts as a failure; 0 or a negative code logs the
                    // response at level 5 and fires the refresh event.
                    if (resp?.errorCode > 0)
                    {
                        _debug.LogFunction(EvDebugLevel.kLevel1, "TaskMgr.UpdateSubscriptionHelper", 0, "Response from stored procedure AppJobDetailUpdateSubscription [{0}]", r.o_responseXML ?? "");
                    }
                    else
                    {
                        _debug.LogFunction(EvDebugLevel.kLevel5, "TaskMgr.UpdateSubscriptionHelper", 0, "Response from stored procedure AppJobDetailUpdateSubscription [{0}]", r.o_responseXML ?? "");
                        // The event is raised only after an update that reported no error.
                        SetSubscriptionChangedEvent();
                    }
                }
            }
        }

        /// <summary>
        /// Signals the named event whose name is "SubscriptionRefreshActionEvent" followed by the
        /// text of SubscriptionType.JOB, through FxNamedEventManaged.SetEvent_Service. Failures are
        /// logged and not rethrown, so callers are not affected by a signalling error.
        /// </summary>
        private void SetSubscriptionChangedEvent()
        {
            var logStr = "Error in creating event handle for JOB subscriptionType";
            try
            {
                var evName = new StringBuilder();
                evName.Append("SubscriptionRefreshActionEvent");
                // Append adds the value directly after the prefix, so the event name has no
                // separator before the JOB text.
                evName.Append(SubscriptionType.JOB);
                FxNamedEventManaged.SetEvent_Service(evName.ToString());
            }
            catch (Exception e)
            {
                logStr = "Exception in setting event for JOB subscriptionType. ";
                _debug.LogFunction(EvDebugLevel.kLevel1, "SetSubscriptionChangedEvent", 0, logStr);
                Util.LogException("SetSubscriptionChangedEvent", 0, logStr, e);
            }
        }

    }
}
