/*
 * Sends CreateTaskReq requests as a user without rights and checks both the error returned and
 * that no task row is stored.
 */
using System.Linq;
using TMMsgMsg;
using Xunit;

namespace EvTaskMgrManaged.Tests
{
    /// <summary>The rights checks a request passes before its task is created.</summary>
    public class SecurityTests : TestHost
    {
        private static string AdminSubTask(int operationType) =>
            $"<subTasks><subTask subTaskType=\"admin\" operationType=\"{operationType}\" /><options><adminOpts /></options></subTasks>";

        /// <summary>
        /// Each request carries the seeded subclient association followed by the given subtask
        /// blocks, in order.
        /// </summary>
        private static string Create(params string[] subTasks) =>
            $"<CreateTaskReq><taskInfo><task taskType=\"backup\" initiatedFrom=\"UserGUI\" />{SeededSubclient}{string.Concat(subTasks)}</taskInfo></CreateTaskReq>";

        [Fact]
        public void OneDeniedSubtask_DeniesTheTaskWhereverItStands()
        {
            const int userWithoutRights = 5;
            string vaultTracker = AdminSubTask((int)TaskOperationType.TASK_OPERATION_VAULT_TRACKER);
            string browse = AdminSubTask((int)TaskOperationType.TASK_OPERATION_GENERIC_FULL_BROWSE_REQUEST);
            string pstToPdb = $"<subTasks><subTask subTaskType=\"restore\" operationType=\"{(int)TaskOperationType.TASK_OPERATION_PST_TO_PDB}\" /><options><restoreOptions /></options></subTasks>";

            // The browse subtask is second in the first request and first in the second. Both
            // requests get NO_RIGHTS_BROWSE whatever stands beside it.
            Assert.Equal((int)TMResponseErrorCodes.NO_RIGHTS_BROWSE, Read<GenericResp>(Request(TagType.TAG_TMMSG_CREATETASKREQ, Create(vaultTracker, browse), userWithoutRights)).errorCode);
            Assert.Equal((int)TMResponseErrorCodes.NO_RIGHTS_BROWSE, Read<GenericResp>(Request(TagType.TAG_TMMSG_CREATETASKREQ, Create(browse, pstToPdb), userWithoutRights)).errorCode);

            using var db = NewDb();
            // Neither refused request leaves a task row behind.
            Assert.Empty(db.TmTask);
        }
    }
}
