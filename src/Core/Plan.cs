/*
 * Plan owns a TaskList and a PlanCalendar and keeps the task dates consistent with them. List
 * events from the TaskList record TaskAddCommand and TaskDeleteCommand entries for undo and redo,
 * and they trigger RecalculateTasks, which chains the tasks one after another from StartDate.
 * Property setters mark the plan dirty, recalculate when dates depend on the change, and raise
 * PropertyChanged. Saving serializes the plan with XmlSerializer and then refreshes any linked
 * HTML or CSV export through an embedded XSLT. Loading deserializes and, if the XML is rejected,
 * retries through UpgradeReader.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Xsl;
using System.Reflection;
using Esmithy.Net.Common;

namespace WorkPlan.Core
{
	public class Plan : INotifyPropertyChanged
	{
		private string fileName;
		private string linkedHtmlExport;
		private string linkedCsvExport;
		private int revision = 1;
		private DateTime startDate;
		private bool isDirty;
		private string owner;
		/// <summary>
		/// Snapshot set by SetBaseline or assigned through Baseline; IsLate compares end dates
		/// against it.
		/// </summary>
		private Plan baseline;
		private DayOfWeek m_statusDay = DayOfWeek.Wednesday;

		private TaskList tasks = new TaskList();
		private PlanCalendar calendar = new PlanCalendar();

		/// <summary>
		/// Set while RecalculateTasks runs, so the list events raised by its task removal re-enter
		/// RecalculateTasks only to return at once.
		/// </summary>
		private bool suspendCalculations = false;
		/// <summary>
		/// Mutes PropertyChanged during a recalculation; EndDate is announced once afterwards
		/// instead.
		/// </summary>
		private bool suspendChangedEvents = false;
		/// <summary>
		/// Set during Undo and Redo so the list events caused by replaying a command are not
		/// recorded as new commands.
		/// </summary>
		private bool suspendCommandHistory = false;

		/// <summary>
		/// Entries up to commandHistoryCursor have been applied and entries after it can be redone;
		/// a cursor of -1 means nothing can be undone.
		/// </summary>
		private List<IPlanCommand> commandHistory = new List<IPlanCommand>();
		private int commandHistoryCursor = -1;

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		public Plan()
		{
			// Deletions are recorded from ListChanging, which is raised before the item leaves the
			// list, so the command can still read the task.
			tasks.ListChanging += new System.ComponentModel.ListChangedEventHandler(TaskListChanging);
			tasks.ListChanged += new ListChangedEventHandler(TaskListChanged);

			StartDate = DateTime.Now;
			// Setting StartDate above marked the plan dirty, so a new plan is reset to clean.
			SetDirty(false);
		}

		public Plan(int utilization)
			: this()
		{
			Utilization = utilization;
			Tasks.Add(new Task("Enter tasks here"));
			// Adding the seed task marks the plan dirty and records an add command; both are
			// cleared so the seed task cannot be undone.
			SetDirty(false);

			ResetCommandHistory();
		}

		/// <summary>
		/// Order matters: the plan is marked dirty first, then recalculated, and only then
		/// notified, so listeners see the updated task dates.
		/// </summary>
		private void HandlePropertyChanged(String property, bool recalculate)
		{
			SetDirty(true);
			if (recalculate)
			{
				RecalculateTasks();
			}
			NotifyPropertyChanged(property);
		}

		private void NotifyPropertyChanged(string info)
		{
			if (PropertyChanged != null && !this.suspendChangedEvents)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(info));
			}
		}

		private void TaskListChanging(object sender, ListChangedEventArgs e)
		{
			// Pending rows, meaning a grid's uncommitted new row, and out-of-range indexes get no
			// undo entry.
			if (e.ListChangedType == ListChangedType.ItemDeleted && !IsPendingTaskEvent(e))
			{
				// An empty task at the end of the list is removed without an undo entry; any other
				// deletion, or the deletion of a non-empty last task, gets one.
				if (e.NewIndex != (tasks.Count - 1) || !tasks[e.NewIndex].IsEmpty)
				{
					AddCommand(new TaskDeleteCommand(tasks, e.NewIndex, tasks[e.NewIndex]));
				}
			}
		}

		private void TaskListChanged(object sender, System.ComponentModel.ListChangedEventArgs e)
		{
            Log.WriteLine("List changed ({0}) index: {1} pending: {2}", e.ListChangedType, e.NewIndex, e.NewIndex < Tasks.Count ? Tasks[e.NewIndex].IsPending : true);

			// TaskList raises ItemAdded again from EndNew after clearing IsPending. A new row is
			// therefore recorded once, when committed, and not when the grid first creates it.
			if (!IsPendingTaskEvent(e))
			{
				if (e.ListChangedType == ListChangedType.ItemAdded)
				{
					// An added task that shares its Id with another one, such as the clone
					// inserted by SplitTask, gets a fresh GUID so that ids stay distinct.
					string addedId = tasks[e.NewIndex].Id;
					foreach (Task t in tasks)
					{
						if (t != tasks[e.NewIndex] && t.Id == addedId)
						{
							tasks[e.NewIndex].Id = Guid.NewGuid().ToString();
							break;
						}
					}

					AddCommand(new TaskAddCommand(tasks, e.NewIndex));
				}

				// Every non-pending change marks the plan dirty and reschedules all tasks. This
				// includes the ItemChanged event that BindingList raises when a task's property
				// changes.
				HandlePropertyChanged("Tasks", true);
			}
		}

		private bool IsPendingTaskEvent(ListChangedEventArgs e)
		{
			// An index at or past the end, as in the ItemDeleted event after the last item is
			// removed, is treated like a pending event and ignored.
			if (e.NewIndex >= Tasks.Count)
			{
				return true;
			}

			return Tasks[e.NewIndex].IsPending;
		}

		public int Revision
		{
			get { return revision; }
			set { revision = value; }
		}

		public DayOfWeek StatusDay
		{
			get { return m_statusDay; }
			set
			{
				if (m_statusDay != value)
				{
					m_statusDay = value;
					HandlePropertyChanged("StatusDay", false);
				}
			}
		}

		public string Owner
		{
			get { return owner; }
			set
			{
				if (owner != value)
				{
					owner = value;
					HandlePropertyChanged("Owner", false);
				}
			}
		}

		public PlanCalendar Calendar
		{
			get { return calendar; }
			set { calendar = value; }
		}

		[XmlElement(DataType = "date")]
		public DateTime StartDate
		{
			get
			{
				return startDate;
			}

			set
			{
				// Only the calendar date is kept, at midnight with unspecified kind, so
				// re-entering the same day with a different time raises no change.
				DateTime newStartDate = PlanCalendar.CreateDate(value.Year, value.Month, value.Day);

				if (!startDate.Equals(newStartDate))
				{
					startDate = newStartDate;
					HandlePropertyChanged("StartDate", true);
				}
			}
		}

		public DateTime EndDate
		{
			get
			{
				// Uses the finish of the last non-pending task, so a grid's uncommitted row does
				// not count; returns today when no task qualifies.
				for (int i = Tasks.Count - 1; i >= 0; i--)
				{
					if (!Tasks[i].IsPending)
					{
						return Tasks[i].Finish;
					}
				}
				return DateTime.Today;
			}
		}

		public bool IsDirty
		{
			get { return isDirty; }
		}

		private void SetDirty(bool isDirty)
		{
			this.isDirty = isDirty;
		}

		[XmlArrayItem(typeof(Task))]
		public TaskList Tasks
		{
			get { return tasks; }
		}

		[XmlIgnore]
		public string FileName
		{
			get { return fileName; }
			set { fileName = value; }
		}

		public string LinkedHtmlExport
		{
			get { return linkedHtmlExport; }
			set
			{
				if (LinkedHtmlExport != value)
				{
					linkedHtmlExport = value;
					HandlePropertyChanged("LinkedHtmlExport", false);
				}
			}
		}

		public string LinkedCsvExport
		{
			get { return linkedCsvExport; }
			set
			{
				if (linkedCsvExport != value)
				{
					linkedCsvExport = value;
					HandlePropertyChanged("LinkedCsvExport", false);
				}
			}
		}

		public void MoveTaskUp(int index)
		{
			// The first task cannot move up. Swapping through the indexer replaces items in place,
			// and BindingList reports each replacement as an item change, which triggers a
			// recalculation.
			if (index > 0)
			{
				Task t = Tasks[index - 1];
				Tasks[index - 1] = Tasks[index];
				Tasks[index] = t;
			}
		}

		public void MoveTaskDown(int index)
		{
			// The last task cannot move down.
			if (index < Tasks.Count - 1)
			{
				Task t = Tasks[index + 1];
				Tasks[index + 1] = Tasks[index];
				Tasks[index] = t;
			}
		}

		/// <summary>
		/// Splits the effort between the original and a copy inserted right after it: 5 hours
		/// become 3 on the original (ceiling) and 2 on the copy (floor). The copy starts with the
		/// same Id, which TaskListChanged replaces.
		/// </summary>
		public void SplitTask(int taskIndex)
		{
			Task t1 = Tasks[taskIndex];
			Task t2 = (Task)t1.Clone();

			t1.SplitEffortCeiling();
			t2.SplitEffortFloor();

			Tasks.Insert(taskIndex + 1, t2);
		}

		[XmlIgnore]
		public int Utilization
		{
			get { return calendar.Utilization; }
			set
			{
				// Unchanged or out-of-range values are ignored here rather than reaching
				// PlanCalendar's exceptions; accepted values run from MinUtilization up to 100.
				if (calendar.Utilization != value && value <= 100 && value >= calendar.MinUtilization)
				{
					calendar.Utilization = value;
					HandlePropertyChanged("Utilization", true);
				}
			}
		}

		[XmlIgnore]
		public int MinUtilization { get { return calendar.MinUtilization; } }

		[XmlIgnore]
		public NotifyList<NonWorkingTime> NonWorkingTimes
		{
			get { return calendar.NonWorkingTimes; }
			set
			{
				// Replacing the list always reschedules, even when the new list holds the same
				// entries.
				calendar.NonWorkingTimes = value;
				HandlePropertyChanged("NonWorkingTimes", true);
			}
		}

		public Plan Baseline
		{
			get { return baseline; }
			set
			{
				if (baseline != value)
				{
					baseline = value;
				}
			}
		}

		/// <summary>
		/// Round-trips the plan through a temporary file so that the baseline is an independent
		/// deep copy. SaveRaw clears the dirty flag, and the final HandlePropertyChanged sets it
		/// again.
		/// </summary>
		public void SetBaseline()
		{
			baseline = null;

			string fileName = Path.GetTempFileName();
			File.SetAttributes(fileName, FileAttributes.Temporary);

			// make sure the plan stored in Plan.Baseline isn't linked to our export
			// we overwrite it when saving
			this.SaveRaw(fileName);
			Baseline = Plan.Load(fileName);
			Baseline.linkedCsvExport = null;
			Baseline.linkedHtmlExport = null;

			HandlePropertyChanged("Baseline", false);
		}

		[XmlIgnore]
		public bool IsLate
		{
			get
			{
				if (Baseline == null)
				{
					return false;
				}

				// The plan is late only when the last task is not done and the baseline's end date
				// is earlier than the current end date.
				return !Tasks[Tasks.Count - 1].IsDone && Baseline.EndDate < EndDate;
			}
		}

		/// <summary>
		/// Chains the tasks: each one starts from the previous task's CalculationFinish, and the
		/// first starts from StartDate. Tasks are numbered from 1 in list order.
		/// </summary>
		internal void RecalculateTasks()
		{
			if (suspendCalculations)
			{
				return;
			}

			// Captured before the pass so that EndDate is announced only if it moved.
			DateTime originalEndDate = this.EndDate;

			suspendCalculations = true;
			this.suspendChangedEvents = true;

			int i = 1;
			DateTime previousTaskFinish = this.startDate;
			foreach (Task t in this.Tasks)
			{
				// if the last task is blank, remove it
				// it would be a usability annoyance, otherwise
				if (Tasks.Count > 1 && t.IsEmpty && i == (Tasks.Count - 1))
				{
					Tasks.Remove(t);
					break;
				}

				t.Number = i++;
				// CalculationFinish, not Finish, is passed on, so a completed task hands its
				// actual finish to the next one.
				t.CalculateDates(calendar, previousTaskFinish);
				previousTaskFinish = t.CalculationFinish;
			}

			suspendCalculations = false;
			this.suspendChangedEvents = false;
			if (originalEndDate != this.EndDate)
			{
				NotifyPropertyChanged("EndDate");
			}
		}

		public void Save()
		{
			if (FileName == null)
			{
                throw new InvalidOperationException("Plan does not have a file name to which to save.");
			}
			Save(FileName);
		}

		public void Save(string saveFileName)
		{
			// The plan file is written first, then each linked export is regenerated from the
			// current state.
			SaveRaw(saveFileName);

			if (LinkedHtmlExport != null)
			{
				ExportHtml(LinkedHtmlExport);
			}
			if (LinkedCsvExport != null)
			{
				ExportCsv(LinkedCsvExport);
			}
		}

		public void SaveRaw(string saveFileName)
		{
			if (saveFileName == null)
			{
				throw new InvalidOperationException("fileName can't be null");
			}

			// The dirty flag is cleared only after Serialize returns, so an exception leaves it
			// set.
			XmlSerializer serializer = new XmlSerializer(typeof(Plan));
			using (StreamWriter file = new StreamWriter(saveFileName))
			{
				serializer.Serialize(file, this);
				SetDirty(false);
			}
		}

		public static Plan Load(string fileName)
		{
			// XmlSerializer reports XML it cannot read as InvalidOperationException. The file is
			// then reread through UpgradeReader, and a failure on that second attempt propagates.
			using (StreamReader file = new StreamReader(fileName))
			{
				Plan p = null;
				try
				{
					p = Plan.Load(file);
				}
				catch(InvalidOperationException)
				{
					using (UpgradeReader reader = new UpgradeReader(fileName))
					{
						p = Plan.Load(reader);
					}
				}
				// FileName is marked XmlIgnore, so it is restored here from the path that was
				// loaded.
				p.FileName = fileName;
				return p;
			}
		}

		private static Plan Load(TextReader reader)
		{
			Plan newPlan = null;

			XmlSerializer serializer = new XmlSerializer(typeof(Plan));
			newPlan = (Plan)serializer.Deserialize(reader);
			// Deserializing adds tasks through the list, which records add commands and marks the
			// plan dirty. After the dates are recomputed, the dirty flag and the history are both
			// reset so a loaded plan starts clean.
			newPlan.RecalculateTasks();
			newPlan.SetDirty(false);
			newPlan.ResetCommandHistory();

			return newPlan;
		}

		public void ExportHtml(string exportFileName)
		{
			Transform(exportFileName, "WorkPlanHtml.xslt");
		}

		public void ExportCsv(string exportFileName)
		{
			Transform(exportFileName, "WorkPlanCsv.xslt");
		}

		/// <summary>
		/// Runs an embedded XSLT over a temporary copy of the current plan. It passes the file's
		/// base name (or "New Plan") as the title parameter and the current time as the update-time
		/// parameter.
		/// </summary>
		private void Transform(string outputFileName, string styleSheet)
		{
			string fileName = this.FileName;
			string title;

			// temporarily save to a file we can do the transform on, so that unsaved edits are exported

			// can save the file without having the dirty bit set
			bool isDirty = IsDirty;

			string transformFileName = System.IO.Path.GetTempFileName();
			File.SetAttributes(transformFileName, FileAttributes.Temporary);
			SaveRaw(transformFileName);
			// SaveRaw cleared the dirty flag, so the earlier value is put back because the real
			// file was not written.
			SetDirty(isDirty);

			if (fileName == null)
			{
				title = "New Plan";
			}
			else
			{
				title = Path.GetFileNameWithoutExtension(fileName);
			}

			XslCompiledTransform transform = new XslCompiledTransform();
			// XsltSettings(true, true) enables the document() function and embedded script blocks
			// in the style sheet.
			XsltSettings settings = new XsltSettings(true, true);

			XmlTextReader style = new XmlTextReader( GetStyleSheetStream(styleSheet) );
			transform.Load(style, settings, null);

			XmlTextWriter writer = null;
			try
			{
				writer = new XmlTextWriter(outputFileName, null);

				XsltArgumentList args = new XsltArgumentList();
				args.AddParam("title", "", title);
				args.AddParam("update-time", "", DateTime.Now.ToString());

				transform.Transform(transformFileName, args, writer);
			}
			finally
			{
				if (style != null)
				{
					style.Close();
				}

				if (writer != null)
				{
					writer.Close();
				}

				// The temporary copy is deleted whether or not the transform succeeds.
				File.Delete(transformFileName);
			}
		}

		private static Stream GetStyleSheetStream(string styleSheet)
		{
			Assembly assm = Assembly.GetExecutingAssembly();
			// The resource name is built as the assembly name followed by ".Resources." and the
			// sheet name, so renaming either one changes the lookup.
			return assm.GetManifestResourceStream(assm.GetName().Name + ".Resources." + styleSheet);
		}

		/// <summary>
		/// Recording a new command discards any redo entries. For example, with four entries and
		/// the cursor at 1, RemoveRange(2, 2) drops entries 2 and 3, and the new command lands at
		/// index 2.
		/// </summary>
		private void AddCommand(IPlanCommand command)
		{
			if (suspendCommandHistory)
			{
				return;
			}

			commandHistory.RemoveRange(commandHistoryCursor + 1, commandHistory.Count - commandHistoryCursor - 1);
			commandHistory.Add(command);
			commandHistoryCursor++;
		}

		public void Undo()
		{
			if (!CanUndo)
			{
				throw new InvalidOperationException();
			}

			try
			{
				suspendCommandHistory = true;
				// The post-decrement undoes the entry at the cursor and then moves the cursor back
				// one; the finally block clears the flag even if Unexecute throws.
				commandHistory[commandHistoryCursor--].Unexecute();
			}
			finally
			{
				suspendCommandHistory = false;
			}
		}

		public void Redo()
		{
			if (!CanRedo)
			{
				throw new InvalidOperationException();
			}

			try
			{
				suspendCommandHistory = true;
				// The pre-increment moves to the next undone entry before replaying it.
				commandHistory[++commandHistoryCursor].Execute();
			}
			finally
			{
				suspendCommandHistory = false;
			}
		}

		public bool CanUndo
		{
			get { return commandHistoryCursor >= 0; }
		}

		public bool CanRedo
		{
			get { return commandHistory.Count > 0 && commandHistoryCursor < (commandHistory.Count - 1); }
		}

		/// <summary>
		/// Called after construction and after loading, so setup changes cannot be undone.
		/// </summary>
		public void ResetCommandHistory()
		{
			commandHistory.Clear();
			commandHistoryCursor = -1;
		}
	}

	/// <summary>
	/// Serves a file's text with each timestamp that has a time and a numeric offset reduced to its
	/// date part, so elements typed as date can deserialize. Timestamps without such an offset are
	/// left unchanged. Only Peek and Read are overridden, and TextReader's other read members build
	/// on Read.
	/// </summary>
	internal class UpgradeReader : TextReader
	{
		private string data;
		private int cursor;

		public UpgradeReader(string fileName)
		{
			using (StreamReader file = new StreamReader(fileName))
			{
				string contents = file.ReadToEnd();
				System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex(@"([0-9]{4}-[0-9]{2}-[0-9]{2})T[0-9]{2}:[0-9]{2}:[0-9]{2}(.[0-9]+)?[-+][0-9]{2}:[0-9]{2}");
				data = reg.Replace(contents, "$1");
			}
		}

		public override int Peek()
		{
			// Returning -1 signals the end of the text, as TextReader requires.
			if (cursor == data.Length)
			{
				return -1;
			}

			return data[cursor];
		}

		public override int Read()
		{
			if (cursor == data.Length)
			{
				return -1;
			}

			return data[cursor++];
		}
	}
}
