namespace EvTaskMgrManaged
{
    /// <summary>
    /// Debug levels the task manager logs at; the higher the level, the more detailed the line.
    /// </summary>
    internal enum LogLevel : int
    {
        MINIMAL = 1,
        CV_SUMMARY = 1,
        DEBUG = 2,
        CV_DEBUG = 3,
        DEBUGDETAIL = 4,
        CV_DEBUG_INTENSE = 5,
        EXCESSIVE = 6,
        MAX = 10
    }
}
