/*
 * Undo record for a removed task: it holds the task and its former index, Unexecute reinserts the
 * task there, and Execute removes it again.
 */
namespace WorkPlan.Core
{
	public class TaskDeleteCommand : IPlanCommand
	{
		private TaskList tasks;
		private int index;
		private Task task;

		public TaskDeleteCommand(TaskList tasks, int index, Task task)
		{
			this.tasks = tasks;
			this.index = index;
			this.task = task;
		}

		#region IPlanCommand Members

		public void Execute()
		{
			tasks.RemoveAt(index);
		}

		public void Unexecute()
		{
			tasks.Insert(index, task);
		}

		#endregion
	}
}
