/*
 * Thin wrappers that resolve ICVTaskMgrUtilDBContext through the base handler's GetService on each
 * call and return its task, run-time or subtask lookup as given.
 */
using CV.WebServer.Handlers;
using CV.WebServer.Services;

namespace EvTaskMgrManaged
{
    public class QueriesUtility : CVWebHandlerBase
    {
            public TmTask GetTaskForPattern(int patternId, CommServDBORMContext db)
            {
                return GetService<ICVTaskMgrUtilDBContext>().GetTaskForPattern(patternId, db);
            }
            public TmRunTime GetRunTimeForPattern(int patternId, CommServDBORMContext db)
            {
                return GetService<ICVTaskMgrUtilDBContext>().GetRunTimeForPattern(patternId, db);
            }
            /// <summary>
            /// Takes no database context, unlike the two pattern lookups.
            /// </summary>
            public TmSubTask GetSubTaskForRunTimeAssocId(int runTimeAssocId)
            {
                return GetService<ICVTaskMgrUtilDBContext>().GetSubTaskForRunTimeAssocId(runTimeAssocId);
            }
    }//QueriesUtility
}
