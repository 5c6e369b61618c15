/*
 * Undo record for an inserted task: Unexecute removes and keeps the task at the index, Execute
 * puts it back, and calling Execute before Unexecute throws.
 */
using System;

namespace WorkPlan.Core
{
	public class TaskAddCommand : IPlanCommand
	{
		private TaskList tasks;
		private int index;
		private Task task;

		public TaskAddCommand(TaskList tasks, int index)
		{
			this.tasks = tasks;
			this.index = index;
		}

		#region IPlanCommand Members

		public void Execute()
		{
			if (task == null)
			{
				throw new InvalidOperationException();
			}

			tasks.Insert(index, task);
		}

		public void Unexecute()
		{
			// save the task and remove it
			task = tasks[index];
			tasks.RemoveAt(index);
		}

		#endregion
	}
}
