// Stand-in for the server's message enumerations used through their message namespaces
// (CvEvEnumAppMsg, TMMsgTaskMsg, TMMsgSubtaskMsg).
namespace CvEvEnumAppMsg
{
    public enum CvError
    {
        CV_JOB_SKIP_DUE_HOLIDAY_ERROR = 587202820,
        CV_OPERATION_WINDOW_IS_CLOSED = 587202821
    }

    public enum LpError : uint
    {
        LP_ER_INVALID_INPUT_SCHEDULE_XML = 587206001,
        LP_ER_VSA_REPLICATION_RESPONSE_IS_EMPTY = 587206002
    }
}

namespace TMMsgTaskMsg
{
    public enum TaskManagerErrorId
    {
        TM_ERR_SKIP_HOLIDAY = 1010
    }
}

namespace TMMsgSubtaskMsg
{
    public enum SubtaskOptionType
    {
        TM_OP_WINDOW_OPT = 100011
    }
}
