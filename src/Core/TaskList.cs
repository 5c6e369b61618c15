/*
 * A BindingList of tasks that marks a grid's new row as pending until it is committed and then
 * raises ItemAdded for it. It also raises ListChanging before any removal so that Plan can capture
 * the task being deleted.
 */
using System.ComponentModel;
using Esmithy.Net.Common;

namespace WorkPlan.Core
{
	public class TaskList : BindingList<Task>
	{
		/// <summary>
		/// A negative sentinel, so no real index matches it.
		/// </summary>
		private const int None = -10;

		public event ListChangedEventHandler ListChanging;

		private int pendingIndex = TaskList.None;

		public TaskList()
		{
			AllowEdit = true;
			AllowNew = true;
			AllowRemove = true;
			RaiseListChangedEvents = true;

			AddingNew += new AddingNewEventHandler(TaskList_AddingNew);
		}

		private void TaskList_AddingNew(object sender, AddingNewEventArgs e)
		{
			e.NewObject = new Task();
			((Task)e.NewObject).IsPending = true;

			// The new item is appended, so its index will be the current count.
			pendingIndex = Items.Count;
		}

		/// <summary>
		/// Adds pending task to the list.
		/// </summary>
		public override void EndNew(int itemIndex)
		{
            Log.WriteLine("TaskList.EndNew itemIndex: {0} pendingIndex: {1}", itemIndex, pendingIndex);

			if (itemIndex == pendingIndex)
			{
				this.Items[itemIndex].IsPending = false;

                // The base class raised ItemAdded while the row was still pending, and Plan
                // skipped that event; this second event lets Plan record the committed task.
                OnListChanged(new ListChangedEventArgs(ListChangedType.ItemAdded, itemIndex));

				pendingIndex = None;
			}

			base.EndNew(itemIndex);
		}

		public override void CancelNew(int itemIndex)
		{
            Log.WriteLine("TaskList.CancelNew itemIndex: {0} pendingIndex: {1}", itemIndex, pendingIndex);

            if (itemIndex == pendingIndex)
            {
                pendingIndex = None;
            }

            base.CancelNew(itemIndex);
		}

		protected override void RemoveItem(int index)
		{
			if (ListChanging != null)
			{
				// Raised while the item is still at the index, before the base removal.
				ListChanging(this, new ListChangedEventArgs(ListChangedType.ItemDeleted, index));
			}

			base.RemoveItem(index);
		}
	}
}
