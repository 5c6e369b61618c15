/*
 * Task is one schedulable item. Its setters raise PropertyChanged and give the task an id on its
 * first change. CalculateDates lays its effort hours over working days, starting from the previous
 * task's finish. The done state is tied to actualFinish, and IEditableObject lets a grid cancel an
 * edit by restoring a cloned snapshot. Equals compares only user-entered content, and IsEmpty
 * relies on that comparison.
 */
using System.ComponentModel;
using Esmithy.Net.Common;
using System;

namespace WorkPlan.Core
{
	public class Task : ICloneable, INotifyPropertyChanged, IEditableObject
	{
		private string id = null;
		private int number;
		private string name = null;
		private bool isDone = false;
		private string notes = null;
		private DateTime start;
		private DateTime finish;
		private DateTime actualFinish;
		private string group = null;
		private bool isPending = false;

		/// <summary>
		/// Fixed when the task is created and independent of the fields Equals compares, so the
		/// hash does not change while the task is edited.
		/// </summary>
		private int hashCode = Guid.NewGuid().GetHashCode();

		private TaskEffort effort = new TaskEffort();
		private Task editCache;
		private bool editing;

		private event PropertyChangedEventHandler propertyChanged;

		public event PropertyChangedEventHandler PropertyChanged
		{
			add { propertyChanged += value; }
			remove { propertyChanged -= value; }
		}

		public Task()
		{
		}

		public Task(string name) : this()
		{
			// assume that a named task is a new task. If it doesn't have an id, give it one
			this.name = name;
			id = Guid.NewGuid().ToString();
		}

		/// <summary>
		/// Maps positional fields: a single element is the name. Otherwise index 2 is the name, 3
		/// the group, 4 the effort and 8 the notes, and indexes 0, 1 and 5 to 7 are unused. Setting
		/// through the properties gives the task an id.
		/// </summary>
		public Task(string[] elements)
		{
			if (elements != null)
			{
				if (elements.Length == 1)
				{
					Name = elements[0];
				}
				if (elements.Length >= 3)
				{
					Name = elements[2];
				}
				if (elements.Length >= 4)
				{
					Group = elements[3];
				}
				if (elements.Length >= 5)
				{
					Effort = elements[4];
				}
				if (elements.Length >= 9)
				{
					Notes = elements[8];
				}
			}
		}

		public string Id
		{
			get { return id; }
			set
			{
				if (id != value)
				{
					id = value;
					HandlePropertyChange("Id");
				}
			}
		}

		[System.Xml.Serialization.XmlIgnore]
		public bool IsEmpty
		{
			// Compares against a fresh Task: no name, notes or group, not done, zero effort and a
			// null actual finish. A name of "" therefore does not count as empty.
			get { return Equals(new Task()); }
		}

		[System.Xml.Serialization.XmlIgnore]
		public bool IsPending
		{
			// Set by TaskList for a grid's uncommitted new row; Plan ignores list events for such
			// rows.
			get { return isPending; }
			set { isPending = value; }
		}

		public int Number
		{
			get { return number; }
			// Raises no event, so RecalculateTasks can renumber tasks silently.
			set
			{
                if (number != value)
                {
    				number = value;
                }
			}
		}

		public bool IsDone
		{
			get { return isDone; }
			set
			{
				if (isDone != value)
				{
					isDone = value;

					// Marking the task done stamps the current time as its actual finish, and
					// clearing it resets the actual finish to a null date. Observers also hear
					// about Finish.
					if (isDone)
					{
						ActualFinishDate = DateTime.Now;
					}
					else
					{
						ActualFinishDate = new DateTime();
					}

					HandlePropertyChange("IsDone");
					HandlePropertyChange("Finish");
				}
			}
		}

		[System.Xml.Serialization.XmlIgnore]
		public bool IsOverdue
		{
			get { return !IsDone && Finish < DateTime.Today; }
		}

		public string Name
		{
			get { return name; }
			set
			{
                if (name != value)
                {
                    name = value;
                    HandlePropertyChange("Name");
                }
			}
		}

		public string Group
		{
			get { return group; }
			set
			{
				if (group != value)
				{
					group = value;
					HandlePropertyChange("Group");
				}
			}
		}

		public string Effort
		{
			get
			{
				return effort.ToString();
			}

			set
			{
				// For example, "2d" parses to 16 hours and reads back as "16 hrs". A
				// FormatException from text without leading digits propagates to the caller.
				TaskEffort newEffort = TaskEffort.Parse(value);
				if (!newEffort.Equals(this.effort))
				{
					this.effort = newEffort;
					HandlePropertyChange("Effort");
				}
			}
		}

		public string Notes
		{
			get { return notes; }
			set
			{
				if (notes != value)
				{
					notes = value;
					HandlePropertyChange("Notes");
				}
			}
		}

		[System.Xml.Serialization.XmlElement(DataType = "date")]
		public DateTime Start
		{
			get { return start; }
			set
			{
				if (start != value)
				{
					start = value;
					HandlePropertyChange("Start");
				}
			}
		}

		[System.Xml.Serialization.XmlElement(DataType = "date")]
		public DateTime Finish
		{
			get { return finish; }
			set
			{
				if (finish != value)
				{
					finish = value;
					HandlePropertyChange("Finish");
				}
			}
		}

		// CalculationFinish is the actual the date/time a task finishes when calculating a plan.
		// if a task has been completed, the calculation use the actual finish time.
		// Otherwise calculations will use the Finish.
		[System.Xml.Serialization.XmlElement(DataType = "date")]
		public DateTime CalculationFinish
		{
			// Reading this property can rewrite actualFinish, either to midnight or to 23:59:59,
			// so the stored time of day is lost after the first read.
			get
			{
				if (IsNullDate(actualFinish))
				{
					return finish;
				}

				// if the actual finish and finish dates are the same day, use the finish date
				if (actualFinish.Year == finish.Year &&
					actualFinish.Month == finish.Month &&
					actualFinish.Day == finish.Day)
				{
					return finish;
				}

				// if the actual finish is later that the predicted finish, use the date only
				if (actualFinish.CompareTo(finish) > 0)
				{
					actualFinish = PlanCalendar.CreateDate(actualFinish.Year, actualFinish.Month, actualFinish.Day);
					return actualFinish;
				}

				actualFinish = new DateTime(actualFinish.Year, actualFinish.Month, actualFinish.Day, 23, 59, 59);
				return actualFinish;
			}
		}

		[System.Xml.Serialization.XmlIgnore]
		public DateTime ActualFinishDate
		{
			get
			{
				if (IsNullDate(actualFinish))
				{
					actualFinish = new DateTime();
				}
				return actualFinish;
			}
			set
			{
				if (actualFinish != value)
				{
					actualFinish = value;
					if (!IsNullDate(actualFinish))
					{
						// A null date leaves isDone as it is; the IsDone setter is what clears it.
						isDone = true;
					}
					HandlePropertyChange("ActualFinish");
					HandlePropertyChange("ActualFinishDate");
				}
			}
		}

		public string ActualFinish
		{
			get
			{
				if (IsNullDate(actualFinish))
				{
					return "";
				}
				return actualFinish.ToShortDateString();
			}
			set
			{
				// Empty text clears the actual finish, and isDone follows whether a date was
				// given.
				DateTime newFinish = String.IsNullOrEmpty(value) ? new DateTime() : DateTime.Parse(value);
				if (newFinish != actualFinish)
				{
					actualFinish = newFinish;
					this.isDone = !IsNullDate(newFinish);
					HandlePropertyChange("ActualFinish");
				}
			}
		}

		public static bool IsNullDate(DateTime dt)
		{
			// Matches the default DateTime at any time of day.
			if (dt.Year == 1 && dt.Month == 1 && dt.Day == 1)
			{
				return true;
			}
			return false;
		}


		/// <summary>
		/// Example at 8 hours per day: a 10-hour task starting Monday 00:00 uses all 8 hours
		/// Monday, then moves to Tuesday 00:00 and finishes at 02:00. The next task then starts
		/// with 6 hours left on Tuesday. Zero effort finishes at the start.
		/// </summary>
		public void CalculateDates(PlanCalendar calendar, DateTime previousTaskFinish)
		{
			if (calendar == null)
			{
				throw new ArgumentNullException("calendar");
			}

			this.Start = CalculateStart(calendar, previousTaskFinish);

			int remainingEffort = this.effort.Hours;
			DateTime finish = this.Start;

			while (remainingEffort > 0)
			{
				int hoursToday = calendar.GetHoursForDay(finish);

				if (remainingEffort <= hoursToday)
				{
					finish = finish.AddHours(remainingEffort);

					remainingEffort = 0;
				}
				else
				{
					remainingEffort -= hoursToday;
					// Moves to midnight of the next day so that that day's full hours are
					// available.
					finish = PlanCalendar.CreateDate(finish.Year, finish.Month, finish.Day).AddDays(1);
				}
			}

			// start only considers date, but end considers date and hour
			this.Finish = finish;
		}

		/// <summary>
		/// If the previous finish still has hours left that day, the task starts there. Otherwise
		/// it steps through following midnights until a day has hours: finishing Friday 08:00 at 8
		/// hours per day skips the weekend to Monday 00:00.
		/// </summary>
		private static DateTime CalculateStart(PlanCalendar calendar, DateTime lastTaskFinish)
		{
			if (calendar == null)
			{
				throw new ArgumentNullException("calendar");
			}

			if (calendar.GetHoursForDay(lastTaskFinish) > 0)
			{
				return lastTaskFinish;
			}

			DateTime start = lastTaskFinish;

			do
			{
				start = PlanCalendar.CreateDate(start.Year, start.Month, start.Day).AddDays(1);
			}
			while (calendar.GetHoursForDay(start) == 0);

			return start;
		}

		private void HandlePropertyChange(string info)
		{
			// The id is assigned lazily, on the first change of any tracked property.
			if (string.IsNullOrEmpty(id))
			{
				id = Guid.NewGuid().ToString();
			}
			RaiseChangedEvent(info);
		}

		private void RaiseChangedEvent(string info)
		{
			if (this.propertyChanged != null)
			{
				propertyChanged(this, new PropertyChangedEventArgs(info));
			}
		}

		/// <summary>
		/// Id, number, start, finish and the pending flag are excluded, so two tasks are equal if
		/// the user-entered fields match.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null || GetType() != obj.GetType())
			{
				return false;
			}

			Task t = (Task)obj;

			return this.name == t.name &&
			this.isDone == t.isDone &&
			this.notes == t.notes &&
			this.effort.Equals(t.effort) &&
			this.actualFinish == t.actualFinish &&
			this.group == t.group;
		}

		public override int GetHashCode()
		{
			return hashCode;
		}

		/// <summary>
		/// Copies the id, which Plan replaces when the copy is added. Effort gets its own
		/// TaskEffort so that splitting one task leaves the other unchanged. Neither the pending
		/// flag nor event handlers are copied.
		/// </summary>
		public object Clone()
		{
			Task t = new Task(this.name);
			t.id = this.id;
			t.actualFinish = this.actualFinish;
			t.effort = new TaskEffort(this.effort.Hours);
			t.finish = this.finish;
			t.group = this.group;
			t.isDone = this.isDone;
			t.notes = this.notes;
			t.number = this.number;
			t.start = this.start;

			return t;
		}

		public void SplitEffortCeiling()
		{
			// An odd effort keeps the extra hour here: 7 hours become 4.
			effort.Hours = (int)System.Math.Ceiling(effort.Hours / 2.0);
		}

		public void SplitEffortFloor()
		{
			// Integer division drops the remainder: 7 hours become 3.
			effort.Hours /= 2;
		}

		#region IEditableObject

		public void BeginEdit()
		{
			// Nested BeginEdit calls keep the first snapshot.
			if (!editing)
			{
				editCache = (Task)Clone();
				editing = true;
			}
		}

		public void CancelEdit()
		{
			if (editing)
			{
				// Values are restored through the setters so change events fire. IsDone comes
				// before ActualFinishDate because the IsDone setter overwrites the actual finish
				// with the current time. Start and Finish are left for recalculation.
				Id = editCache.Id;
				Number = editCache.Number;
				IsDone = editCache.IsDone;
				ActualFinishDate = editCache.ActualFinishDate;
				Name = editCache.Name;
				Group = editCache.Group;
				Effort = editCache.Effort;
				Notes = editCache.Notes;
				editing = false;
			}
		}

		public void EndEdit()
		{
			// Keeps the edited values; the snapshot is simply no longer used.
			editing = false;
		}
		#endregion // IEditableObject
	}
}
