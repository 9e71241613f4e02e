/*
 * Submits jobs for a task's subtasks, either from a schedule pattern association (SubmitTask) or
 * for an immediate request (SubmitImmediateTask). Both paths fill shared fields such as task,
 * userId, LocaleId and sequenceNumber, then call SubmitSubtask, which routes each subtask by its
 * type to a backup, admin, restore, workflow or compliance-policy submitter. Results come back
 * through the errorCode, errorString and jobId fields rather than return values: the loops read
 * errorCode after each call, and a later subtask in a chain takes the jobId field as its
 * predecessor. When any subtask has the external data processor operation type, at most one such
 * subtask is submitted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using CV.WebServer.Handlers;
using CV.WebServer.Services;
using Microsoft.EntityFrameworkCore;

namespace EvTaskMgrManaged
{
	internal partial class TaskSubmitter : CVWebHandlerBase
	{
		/// <summary>
		/// Subtask operation type that triggers the single-subtask rule; it is compared directly
		/// with OperationType and cast to TaskOperationType for Util.FindOperation.
		/// </summary>
		private const int SetupExternalDataProcessorOperation = 4031;

		/// <summary>
		/// Association app type ids for which CreatePreviewInfo adds a preview entry; any other
		/// ApptypeId is ignored there.
		/// </summary>
		private static readonly int[] previewAppTypes = { 2, 3, 22, 23, 37, 62, 80, 128 };

		/// <summary>
		/// Submits a job for the given task
		/// </summary>
		/// <param name="patternAssoc">Schedule pattern association of the task</param>
		/// <returns>0 on success, otherwise an error code</returns>
		public int SubmitTask(TmPatternAssoc patternAssoc)
		{
			// Stays 0 on the non-serial path, so a pattern-driven single subtask is always
			// submitted with no predecessor job.
			long predecessor = 0L;
			// errorCode is a field shared across calls, so it is cleared first; otherwise a
			// failure left by an earlier submission would make the errorCode checks below fail
			// this one.
			errorCode = 0;

			try
			{
				// Find the task and workflow pointed by this assoc;
				task = Db.TmTask.Include(t => t.TmAssocEntities).Include(t => t.TmAssocFilter).Include(t => t.TmAssocWorkFlowEntity).Where(t => t.TaskId == taskid).Single();

				// Invalid/Deleted/Uninstalled tasks don't need to be submitted
				if (task.Deleted != 0 || task.Uninstalled != 0 || task.Invalid != 0)
				{
					// Deleted, uninstalled or invalid tasks return the delete-task error without
					// setting errorString, unlike the disabled case below.
					debug.LogFunction(1, "TaskSubmitter.SubmitTask", (ulong)runTimeAssocId,
						"TaskId [{0}] will not be submitted because it's marked deleted/Unsinatal status [{1}]",
						task.TaskId, task.Status);
					return (int)EnumWebErrors.FAILURE_TASK_SUBMITTING_DELETE_TASK;
				}

				if (task.Disabled != 0)
				{
					errorString = string.Format("TaskId [{0}] will not be submitted because it's marked disable status [{1}]", task.TaskId, task.Status);
					debug.LogFunction(1, "TaskSubmitter.SubmitTask", (ulong)runTimeAssocId,
						"TaskId [{0}] will not be submitted because it's marked disable status [{1}]",
						task.TaskId, task.Status);
					return (int)EnumWebErrors.FAILURE_TASK_SUBMITTING_DISABLE_TASK;
				}
				License license = new License();


				// Records the license failure in errorCode and both error strings without
				// returning at this point, so the later errorCode checks and the final return see
				// it unless a later call changes errorCode.
				if (!license.IsValidLicense(task, LocaleId))
				{
					errorCode = (int)EnumWebErrors.FAILURE_TASK_SUBMITTING_LICENSE_CHECK;
					errorString = license.GetErrorString();
					displayErrorString = license.GetErrorString();
					debug.LogFunction(1, "TaskSubmitter.SubmitTask", (ulong)runTimeAssocId,
						"TaskId [{0}] will not be submitted because License check returned errorString [{1}]",
						task.TaskId, errorString);
				}

				// A null or "0" sequence number counts as unset and is replaced by the task's own
				// value.
				if (sequenceNumber == null || sequenceNumber.CompareTo("0") == 0)
				{
					sequenceNumber = task.SequenceNumber;
				}

				//if userId == 0, it's submitted from schedular
				if (userId == 0)
				{
					// Fallback chain for the submitting user: 0 becomes RunUserId, and if that is
					// also 0, OwnerId. For example, userId 0, RunUserId 0, OwnerId 5 ends with
					// userId 5.
					userId = task.RunUserId;
				}

				if (userId == 0)
				{
					userId = task.OwnerId;
				}

				if (LocaleId == 0)
				{
					LocaleId = task.LocaleId;
				}

				if (patternAssoc.Pattern == null)
				{
					// SingleOrDefault yields null when no pattern row matches, handled below; more
					// than one match throws and lands in the outer catch.
					patternAssoc.Pattern = Db.TmPattern.Where(pa => pa.PatternId == patternAssoc.PatternId).SingleOrDefault();

					if (patternAssoc.Pattern == null)
					{
						debug.LogFunction(1, "TaskSubmitter.SubmitTask", (ulong)runTimeAssocId,
							"Failed to submit job for taskId [{0}], errorCode [{1}], errorString [{2}] since pattern [{3}] could not be loaded",
							task.TaskId, errorCode, errorString, patternAssoc.PatternId);
						return (int)EnumWebErrors.FAILURE_TASK_SUBMITTING_TASK;
					}
				}

				// Only patterns in the client's time zone that are not continuous keep the
				// run-time time zone and start time; every other pattern clears them before the
				// jobs are built.
				if (patternAssoc.Pattern.TzId != (int)PatternTimeZone.CLIENT || patternAssoc.Pattern.FreqType == Util.EvFreq_Types.EV_FREQ_CONTINUOUS)
				{
					runTimeAssocTimezone = "";
					jobStartTime = null;
				}

				freq_type = patternAssoc.Pattern.FreqType;

				// Serial and immediate tasks submit their subtasks as a chain; any other task
				// submits only the subtask named by patternAssoc.SubTaskId.
				if (task.Serial != 0 || task.TaskType == (int)TaskTypeConst.IMMEDIATE)
				{
					debug.LogFunction(2, "TaskSubmitter.SubmitTask", (ulong)runTimeAssocId,
						"Starting the Submission of serial or immediate task for runTimeAssocId [{0}], subtaskId [{1}]",
						runTimeAssocId, patternAssoc.SubTaskId);

					IEnumerable<TmSubTask> subtasks;
					// A subtask collection already on the task is used in its existing order;
					// otherwise subtasks are read from the database sorted by SubTaskOrder.
					if (task.TmSubTask != null && task.TmSubTask.Count > 0)
					{
						subtasks = task.TmSubTask;
					}
					else
					{
						subtasks = Db.TmSubTask.Include(st => st.TmSubTaskOptions)
																	.Where(st => st.TaskId == task.TaskId)
																	.OrderBy(st => st.SubTaskOrder);
					}

					//If there are any Externa Data Processor operations in this list of subtasks the server will submit exactly one of them. 
					bool bExtDataProcExists = Util.FindOperation(subtasks.ToList(), (TMMsgMsg.TaskOperationType)SetupExternalDataProcessorOperation);

					// Required joins an ambient transaction or starts one, at ReadCommitted with a
					// 300-second timeout; database work that enlists in it for every subtask in
					// the loop commits together only when Complete is reached.
					using (TransactionScope scope = new System.Transactions.TransactionScope(TransactionScopeOption.Required,
						new TransactionOptions
						{
							IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted,
							Timeout = TimeSpan.FromSeconds(300)
						}))
					{
						try
						{
							foreach (TmSubTask subtask in subtasks)
							{
								// Order 0 starts a new chain; any later subtask uses the jobId
								// field as left by the previous SubmitSubtask call. For orders 0,
								// 1, 2 the predecessors are 0, the first job's id, then the second
								// job's id.
								if (subtask.SubTaskOrder == 0)
								{
									//if first subtask, then this job should have no predecessor.
									predecessor = 0;
								}
								else
								{
									predecessor = this.jobId;
								}

								// Skipped subtasks are never submitted, so they leave jobId
								// unchanged for the next subtask's predecessor.
								if (bExtDataProcExists && subtask.OperationType != SetupExternalDataProcessorOperation)
								{
									debug.LogFunction(2, "TaskSubmitter.SubmitTask", (ulong)runTimeAssocId,
										"Found external data processor operation in task, skiping operation type [{0}] for taskId [{1}] subtaskId [{2}]",
										subtask.OperationType, task.TaskId, subtask.SubTaskId);
									continue;
								}

								SubmitSubtask(subtask, predecessor);
								if (errorCode > 0)
								{
									debug.LogFunction(1, "TaskSubmitter.SubmitTask", (ulong)runTimeAssocId,
										"Failed to submit job for taskId [{0}], subtaskId [{1}], errorCode [{2}], errorString [{3}]",
										task.TaskId, subtask.SubTaskId, errorCode, errorString);
									// Disposing without Complete rolls back the transaction before
									// returning the generic submit failure.
									scope.Dispose();
									return (int)EnumWebErrors.FAILURE_TASK_SUBMITTING_TASK;
								}

								// Reached only after a successful submission, so with an external
								// data processor step the first such subtask is the only one
								// submitted.
								if (bExtDataProcExists)
								{
									//We only want to submit one subtask in this case
									debug.LogFunction(2, "TaskSubmitter.SubmitTask", (ulong)runTimeAssocId,
										"Found external data processor operation in taskId [{0}], only one sub task is being submitted to Job Manager",
										task.TaskId);
									break;
								}
							}
							// Complete marks the work for commit; the commit itself happens when
							// the using block disposes the scope.
							scope.Complete();
							debug.LogFunction(3, "TaskSubmitter.SubmitTask", (ulong)runTimeAssocId,
								"Transaction closed submit job for taskId [{0}]", task.TaskId);
						}
						catch (Exception e)
						{
							// Logs the errorString as it stood, then wraps it with the run-time
							// association id, and falls through to return errorCode below instead
							// of rethrowing.
							bException = true;
							scope.Dispose();
							errorCode = (int)EnumWebErrors.FAILURE_TASK_SUBMITTING_TASK;
							debug.LogFunction("TaskSubmitter.SubmitTask", (ulong)runTimeAssocId,
								"ErrorString [{0}]", errorString);
							errorString = string.Format("Failed to submit job for runtimeassocid [{0}] [{1}]", runTimeAssocId, errorString);
							Util.LogException("TaskSubmitter.SubmitTask", runTimeAssocId, errorString, e);
						}
					}
				}
				else
				{
					debug.LogFunction(2, "TaskSubmitter.SubmitTask", (ulong)runTimeAssocId,
						"Starting the Submission of task for runTimeAssocId [{0}], subtaskId [{1}]", runTimeAssocId, patternAssoc.SubTaskId);

					// Single throws when no subtask matches the association's SubTaskId; that
					// exception is handled by the outer catch.
					TmSubTask subtask = Db.TmSubTask.Include(st => st.TmSubTaskOptions).Where(st => st.SubTaskId == patternAssoc.SubTaskId).Single();

					using (TransactionScope scope = new System.Transactions.TransactionScope(TransactionScopeOption.Required,
						new TransactionOptions
						{
							IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted,
							Timeout = TimeSpan.FromSeconds(300)
						}))
					{
						try
						{
							debug.LogFunction(3, "TaskSubmitter.SubmitTask", (ulong)runTimeAssocId,
								"Transaction started submit job for taskId [{0}], subtaskId [{1}]", task.TaskId, subtask.SubTaskId);
							SubmitSubtask(subtask, predecessor);
							if (errorCode > 0)
							{
								debug.LogFunction(1, "TaskSubmitter.SubmitTask", (ulong)runTimeAssocId,
									"Failed to submit job for taskId [{0}], subtaskId [{1}], errorCode [{2}], errorString [{3}]",
									task.TaskId, subtask.SubTaskId, errorCode, errorString);
								scope.Dispose();
								return (int)EnumWebErrors.FAILURE_TASK_SUBMITTING_TASK;
							}
							scope.Complete();
							debug.LogFunction(3, "TaskSubmitter.SubmitTask", (ulong)runTimeAssocId,
								"Transaction closed submit job for taskId [{0}], subtaskId [{1}]", task.TaskId, subtask.SubTaskId);
						}
						catch (Exception e)
						{
							bException = true;
							scope.Dispose();
							errorCode = (int)EnumWebErrors.FAILURE_TASK_SUBMITTING_TASK;
							debug.LogFunction("TaskSubmitter.SubmitTask", (ulong)runTimeAssocId,
								"ErrorString [{0}]", errorString);
							errorString = string.Format("Failed to submit job for runtimeassocid [{0}] [{1}]", runTimeAssocId, errorString);
							Util.LogException("TaskSubmitter.SubmitTask", runTimeAssocId, errorString, e);
						}
					}
				}
				// 0 on success, or whatever error code a check, SubmitSubtask or the inner catch
				// left in the field.
				return errorCode;
			}
			catch (Exception e)
			{
				// Catches failures outside the transaction blocks, such as Single finding no task
				// or more than one for taskid, and reports them all as the generic submit failure.
				bException = true;

				//Turn error string into il8N error code for notification..
				errorCode = (int)EnumWebErrors.FAILURE_TASK_SUBMITTING_TASK;
				debug.LogFunction("TaskSubmitter.SubmitTask", (ulong)runTimeAssocId,
					"ErrorString [{0}]", errorString);
				errorString = string.Format("Failed to submit job for runtimeassocid [{0}] [{1}]", runTimeAssocId, errorString);
				Util.LogException("TaskSubmitter.SubmitTask", runTimeAssocId, errorString, e);
				return errorCode;
			}
		}

		/// <summary>
		/// Submits an immediate task
		/// </summary>
		/// <param name="iTask">Task to submit</param>
		/// <param name="workflow">Indicates if it is a workflow</param>
		/// <param name="subTaskId">Subtask to submit, 0 for all subtasks</param>
		/// <param name="associations"></param>
		/// <returns>0 on success, otherwise an error code</returns>
		public int SubmitImmediateTask(TmTask iTask, bool workflow, int subTaskId, List<CvEntitiesMsg.GenericEntity> associations)
		{
			// Unlike SubmitTask, the caller supplies the task object, so its deleted, disabled and
			// license checks are not run here.
			this.workflow = workflow;

			if (sequenceNumber == null || sequenceNumber.CompareTo("0") == 0)
			{
				sequenceNumber = iTask.SequenceNumber;
			}

			taskid = iTask.TaskId;
			task = iTask;

			// Casts the stored InitiatedFrom number to initFromConst for use by the shared fields.
			initFrom = (initFromConst)iTask.InitiatedFrom;

			//if userId == 0, it's submitted from schedular
			if (userId == 0)
			{
				userId = iTask.RunUserId;
			}

			if (userId == 0)
			{
				userId = task.OwnerId;
			}

			IEnumerable<TmSubTask> subtasks;
			if (iTask.TmSubTask != null && iTask.TmSubTask.Count > 0)
			{
				if (subTaskId == 0)
				{
					// ToList copies the selection, so the loop below walks a fixed list.
					subtasks = iTask.TmSubTask.ToList();
				}
				else
				{
					// With a nonzero subTaskId only that subtask is submitted; if its SubTaskOrder
					// is not 0 its predecessor is whatever jobId already holds.
					subtasks = iTask.TmSubTask.Where(s => s.SubTaskId == subTaskId).ToList();
				}

			}
			else
			{
				if (subTaskId == 0)
				{
					// The database path orders by SubTaskOrder; the task's own collection above is
					// used in its existing order.
					subtasks = Db.TmSubTask.Include(st => st.TmSubTaskOptions)
															.Where(st => st.TaskId == iTask.TaskId)
															.OrderBy(st => st.SubTaskOrder).ToList();
				}
				else
				{
					subtasks = Db.TmSubTask.Include(st => st.TmSubTaskOptions)
															.Where(st => st.SubTaskId == subTaskId)
															.OrderBy(st => st.SubTaskOrder).ToList();
				}

			}



			//If there are any Externa Data Processor operations in this list of subtasks the server will submit exactly one of them. 
			bool bExtDataProcExists = Util.FindOperation(subtasks.ToList(), (TMMsgMsg.TaskOperationType)SetupExternalDataProcessorOperation);

			foreach (TmSubTask subtask in subtasks)
			{
				long predecessor;
				if (subtask.SubTaskOrder == 0)
				{
					//if first subtask, then this job should have no predecessor.
					predecessor = 0;
				}
				else
				{
					predecessor = jobId;
				}

				if (bExtDataProcExists && subtask.OperationType != SetupExternalDataProcessorOperation)
				{
					debug.LogFunction(2, "TaskSubmitter.SubmitImmediateTask", (ulong)runTimeAssocId,
						"Found external data processor operation in iTask, skiping operation type [{0}] for taskId [{1}], subtaskId [{2}]",
						subtask.OperationType, iTask.TaskId, subtask.SubTaskId);
					continue;
				}

				// Associations are passed through here, but SubmitSubtask forwards them only to
				// backup and admin jobs.
				SubmitSubtask(subtask, predecessor, associations);

				// Preview entries are built after every submitted subtask of a file-system preview
				// task, before errorCode is checked.
				if (iTask.TaskType == (int)TaskTypeConst.IMMEDIATE_FS_PREVIEW)
				{
					CreatePreviewInfo(iTask, subtask);
				}

				// A failed external data processor step goes on to the errorCode check below.
				if (bExtDataProcExists && errorCode <= 0)
				{
					//We only want to submit one subtask in this case
					debug.LogFunction(2, "TaskSubmitter.SubmitImmediateTask", (ulong)runTimeAssocId,
						"Found external data processor operation in iTask [{0}], only one sub iTask is being submitted to Job Manager",
						iTask.TaskId);
					break;
				}

				// The return value is the generic submit failure, not the specific errorCode,
				// which stays in the field for the caller.
				if (errorCode > 0)
				{
					debug.LogFunction(1, "TaskSubmitter.SubmitImmediateTask", (ulong)runTimeAssocId,
						"Failed to submit job for taskId [{0}], subtaskId [{1}], errorCode [{2}], errorString [{3}]",
						iTask.TaskId, subtask.SubTaskId, errorCode, errorString);
					return (int)EnumWebErrors.FAILURE_TASK_SUBMITTING_TASK;
				}
			}

			// Also reached after the external data processor break, which only happens when
			// errorCode is 0 or less.
			return 0;
		}

		/// <summary>
		/// Adds one TaskPreview to previewer for each association of the task whose app type is
		/// listed in previewAppTypes, tied to the given subtask and the default CommCell id.
		/// </summary>
		private void CreatePreviewInfo(TmTask iTask, TmSubTask subTask)
		{
				foreach (TmAssocEntity assoc in iTask.TmAssocEntities)
				{
					if (previewAppTypes.Contains(assoc.ApptypeId))
					{
						TaskPreview tPreview = new TaskPreview()
						{
							SubTask = subTask,
							InstanceId = assoc.InstanceId,
							SubClientId = assoc.SubclientId,
							CommCellId = SchedulerConstants.DefaultCommcellId,
							SourceClientId = assoc.ClientId,
							AppTypeId = assoc.ApptypeId
						};

						debug.LogFunction(4, "TaskSubmitter.CreatePreviewInfo", (ulong)runTimeAssocId,
							"Adding subtaskId [{0}] to previewer for appType [{1}]",
							subTask.SubTaskId, ((AppMgrCppSharp.CvAppType)assoc.ApptypeId).ToString());
						previewer.Add(tPreview);
					}
				}

			// The success message depends only on errorCode, so it is logged even when no
			// association matched and nothing was added.
			if (errorCode == 0)
			{
				debug.LogFunction(2, "TaskSubmitter.CreatePreviewInfo", (ulong)runTimeAssocId,
					"Successfully submit task preview for subtaskId [{0}]",
					subTask.SubTaskId);
			}
		}

		/// <summary>
		/// Submits the given subtask according to its type
		/// </summary>
		/// <param name="subTask">subtask to submit</param>
		/// <param name="predecessor">job id predecessor</param>
		private int SubmitSubtask(TmSubTask subTask, long predecessor, List<CvEntitiesMsg.GenericEntity> associations = null)
		{
			// Dispatches on SubTaskType; an unlisted type falls to default and submits nothing,
			// leaving errorCode and jobId as they were. Callers in this file read the errorCode
			// field rather than the return value.
			debug.LogFunction(2, "TaskSubmitter.SubmitSubtask", (ulong)runTimeAssocId,
				"Submitting job for subtasktype [{0}]", ((SubTaskTypeConst)subTask.SubTaskType).ToString());

			switch ((SubTaskTypeConst)subTask.SubTaskType)
			{
				case SubTaskTypeConst.BACKUP:
					SubmitBackupJob(subTask, predecessor, associations);
					break;

				case SubTaskTypeConst.ADMIN:
					SubmitAdminJob(subTask, predecessor, associations);
					break;

				case SubTaskTypeConst.RESTORE:
					SubmitRestoreJob(subTask, predecessor);
					break;

				case SubTaskTypeConst.WORKFLOW:
					SubmitWorkFlowJob(subTask, predecessor);
					break;
				case SubTaskTypeConst.COMPLIANCE_POLICY:
					SubmitCompliancePolicyJob(subTask, predecessor);
					break;

				default:
					break;
			}
			// Success is logged only when a positive jobId is present, so a zero jobId after a
			// clean call logs nothing.
			if (errorCode == 0 && this.jobId > 0)
			{
				debug.LogFunction(2, "TaskSubmitter.SubmitSubtask", (ulong)runTimeAssocId,
					"Successfully submit job [{0}] for subtaskId [{1}]", jobId, subTask.SubTaskId);
			}
			return errorCode;
		}

		/// <summary>
		/// Submits the given workflow subtask as an admin job
		/// </summary>
		/// <param name="subTask">workflow subtask to submit</param>
		/// <param name="predecessor">job id predecessor</param>
		private void SubmitWorkFlowJob(TmSubTask subTask, long predecessor)
		{
			// Workflow subtasks go through the admin path with no associations.
			SubmitAdminJob(subTask, predecessor, null);
		}
	}
}
