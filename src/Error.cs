using System.Collections.Generic;
using XmlManagedMsg;
using AppMgrCppSharp;
using CVWebLibStandard;

namespace EvTaskMgrManaged
{
    /// <summary>
    /// Holds the last error code and its message inserts, and builds the display text and the exit
    /// value from them.
    /// </summary>
    public class Error
    {
        private const int MessageSize = 1024;
        private int _errorCode;
        private string _displayErrorString = "";

        //Class variables
        private readonly EvDebugStandardWrapper _debug = Singleton.Logger;
        private readonly EVEventCppSharp _eventManaged = Singleton.EventManaged;

        public int ErrorCode
        {
            get
            {
                return _errorCode;
            }
            set
            {
                // Setting a different code drops the old inserts and cached text so they never
                // pair with the new code. Setting the same code keeps both.
                if(_errorCode != value)
                {
                    _errorCode = value;
                    // Inserts must be added after ErrorCode is set, because a later change of code
                    // clears them.
                    Container.Clear(); //Clear collection as the error code was different
                    _displayErrorString = ""; //Clear the display error string as it would be changed by the ErrorCode
                }
            }
        }

        public string ErrorString { get; set; }

        public int Locale { get; set; }

        public string DisplayErrorString
        {
            get
            {
                // The text is built lazily and cached. An empty string counts as not yet built, so
                // it is rebuilt on every read.
                if (_displayErrorString == null || _displayErrorString.Length == 0 ) 
                {
                    //Build the error string
                    foreach (string s in Container)
                    {
                        // Inserts are pushed in list order before evPrintf, which consumes them
                        // for the message's placeholders.
                        _eventManaged.push(s.ToString());
                    }

                    // The message is limited to MessageSize (1024) characters and uses the Locale
                    // property.
                    _eventManaged.evPrintf((uint)_errorCode, ref _displayErrorString, MessageSize, Locale);
                }
                return _displayErrorString;
            }
            set
            {
                if(_displayErrorString != value)
                {
                    _displayErrorString = value;
                }
            }
        }

        public string DatabaseErrorString { get; set; }

        public List<string> Container = new List<string>();

        /// <summary>
        /// Error codes of the task manager's own requests.
        /// </summary>
        public enum Codes
        {
            TM_GET_TASKDETAIL_FAILED = 587205401,
            TM_GET_VIEWCALENDAR_FAILED = 587205402,
            CANNOT_RESUBMIT_DIFF_CREDENTIALS = 587205403
        }

        /// <summary>
        /// Returns the appropriate exit value for the error code
        /// </summary>
        /// <param name="errorCode"></param>
        /// <returns></returns>
        public int GetExitVal(int errorCode)
        {
            int exitVal = 0;

            switch (errorCode)
            {
                case 0: //EvTmNoError
                    exitVal = 0; /*no error*/
                    break;

                case (587204002 /*TaskMgrCouldNotInitializeJob*/):
                case (587204054 /*TaskMgrCouldNotValidateJob*/):
                case (587205304 /*TmAlreadyCheckedForTimeForThisSchedule*/):
                    exitVal = 3; /* job not submitted */
                    break;

                // The whole range 587204222 to 587204234 maps to 7.
                case 587204222:
                case 587204223:
                case 587204224:
                case 587204225:
                case 587204226:
                case 587204227:
                case 587204228:
                case 587204229:
                case 587204230:
                case 587204231:
                case 587204232:
                case 587204233:
                case 587204234:
                    exitVal = 7; /* problem getting schedule info */
                    break;

                case (587203022 /*TaskMgrCouldNotConnectDb*/):
                case (587204041 /*TaskMgrCouldNotConnectBroker*/):
                case (587204042 /*TaskMgrCouldNotRegisterForJobEvent*/):
                case (587204043 /*TaskMgrCouldNotRegisterForDatabaseEvent*/):
                case (587204044 /*TaskMgrCouldNotRegisterForControlEvent*/):
                case (587204045 /*TaskMgrMainMonitorConnectFailure*/):
                    exitVal = 5; /* user error */
                    break;

                default:
                    exitVal = 1; /*some other failure*/
                    break;
            }

            return exitVal;
        }

        /// <summary>
        /// Returns an xml equivalent of the Error Class
        /// </summary>
        /// <returns></returns>
        public string GetErrorXML()
        {
            TMMsgMsg.GenericResp pResp = new TMMsgMsg.GenericResp();
            pResp.errorCode = ErrorCode;
            pResp.errorMessage = DisplayErrorString;

            CvEntitiesMsg.NameValue nameValue = new CvEntitiesMsg.NameValue();
            nameValue.name = "exitval";
            // The exit value goes out as the "exitval" attribute, so callers can read it without
            // parsing the message.
            nameValue.value = GetExitVal(ErrorCode).ToString();
            pResp.processinginstructioninfo = new CvEntitiesMsg.ProcessingInstructionInfo();
            pResp.processinginstructioninfo.attributes = new List<CvEntitiesMsg.NameValue>();
            pResp.processinginstructioninfo.attributes.Add(nameValue);

            return XMLEncoder.encode(pResp);
        }

        /// <summary>
        /// Logs the error to the debug logs
        /// </summary>
        /// <param name="function"></param>
        /// <param name="jobId"></param>
        /// <param name="message"></param>
        public void LogError(string function, ulong jobId, string message)
        {
            // With no message only ErrorString is logged. With a message, ErrorString is added
            // only when it is non-empty.
            if (string.IsNullOrEmpty(message))
            {
                _debug.LogFunction(LogLevel.CV_SUMMARY, function, jobId, "ERROR: ErrorCode[{0}], ErrorString [{1}]",
                    ErrorCode, ErrorString);
            }
            else
            {
                if (string.IsNullOrEmpty(ErrorString))
                {
                    _debug.LogFunction(LogLevel.CV_SUMMARY, function, jobId, "ERROR: ErrorCode[{0}], ErrorString [{1}]",
                       ErrorCode, message);
                }
                else
                {
                    _debug.LogFunction(LogLevel.CV_SUMMARY, function, jobId, "ERROR: ErrorCode[{0}], ErrorString [{1}], Message[{2}]",
                        ErrorCode, ErrorString, message);
                }
            }
        }

        /// <summary>
        /// Simply calls LogError(string,ulong,string) with an empty message
        /// </summary>
        /// <param name="function"></param>
        /// <param name="jobId"></param>
        public void LogError(string function, ulong jobId)
        {
            LogError(function, jobId, "");
        }

        /// <summary>
        /// Simply calls LogError(string,ulong,string) with a zero job id and an empty message
        /// </summary>
        /// <param name="function"></param>
        public void LogError(string function)
        {
            LogError(function, 0, "");
        }

        /// <summary>
        /// Simply calls LogError(string,ulong,string) with a zero job id
        /// </summary>
        /// <param name="function"></param>
        /// <param name="message"></param>
        public void LogError(string function, string message)
        {
            LogError(function, 0, message);
        }
    }
}
