namespace EvTaskMgrManaged
{
    /// <summary>
    /// Debug levels the task manager logs at; the higher the level, the more detailed the line.
    /// </summary>
    internal static class LogLevel
    {
        public const int MINIMAL = 1;
        public const int CV_SUMMARY = 1;
        public const int DEBUG = 2;
        public const int CV_DEBUG = 3;
        public const int DEBUGDETAIL = 4;
        public const int CV_DEBUG_INTENSE = 5;
        public const int EXCESSIVE = 6;
        public const int MAX = 10;
    }

    /// <summary>
    /// Return codes of the task manager's stored procedures and security calls.
    /// </summary>
    internal static class ErrorCode
    {
        public const int ERROR_CODE_TM_NOERROR = 0;
        public const int PSEUDO_CLIENT_SCHEDULE_NOT_ALLOWED = 587205404;

        public static class errorCode
        {
            public const int success = 0;
        }
    }

    /// <summary>
    /// Operation types of subtasks, as TaskOperationTypeConst numbers them.
    /// </summary>
    internal static class OperationType
    {
        public const int ADVANCED_BACKUP_OPTIONS = 1006;
        public const TMMsgMsg.TaskOperationType EM_DATA_RESTORE = (TMMsgMsg.TaskOperationType)1001;
        public const TMMsgMsg.TaskOperationType DATA_AUX_COPY = (TMMsgMsg.TaskOperationType)4003;
        public const TMMsgMsg.TaskOperationType DATA_MANUAL_COPY = (TMMsgMsg.TaskOperationType)4022;
    }
}
