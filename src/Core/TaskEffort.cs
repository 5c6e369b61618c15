/*
 * Effort in whole hours. It is parsed from leading digits with an optional day or week suffix and
 * shown back as hours, with zero shown as empty text.
 */
using System;
using System.Text;

namespace WorkPlan.Core
{
	public class TaskEffort
	{
		private int hours;

		public TaskEffort()
		{
		}

		public TaskEffort(int hours)
		{
			this.hours = hours;
		}

		/// <summary>
		/// For example, "3 d" gives 24 hours, "2w" gives 80, "5x" gives 5 (other suffixes are
		/// ignored), empty text gives 0, and "abc" throws FormatException. Days are fixed at 8
		/// hours here, regardless of PlanCalendar.HoursPerDay.
		/// </summary>
		public static TaskEffort Parse(string effort)
		{
			if (string.IsNullOrEmpty(effort))
			{
				return new TaskEffort(0);
			}

			StringBuilder amount = new StringBuilder();
			
			char[] e = effort.ToCharArray();
			int i;
			for (i = 0; i < e.Length; i++)
			{
				if (!char.IsDigit(e[i]))
				{
					break;
				}
				amount.Append(e[i]);
			}

			if (amount.Length == 0)
			{
				throw new FormatException();
			}

			// A digit run too long for an int makes int.Parse throw OverflowException.
			int hours = int.Parse(amount.ToString());

			for (; i < e.Length; i++)
			{
				if (!char.IsWhiteSpace(e[i]))
				{
					break;
				}
			}

			if (i < e.Length)
			{
				switch (e[i])
				{
					case 'D':
					case 'd':
						hours *= 8;
						break;

					case 'W':
					case 'w':
						hours *= 8 * 5;
						break;
				}
			}
			
			return new TaskEffort(hours);
		}

		public int Hours
		{
			get { return hours; }
			set { hours = value; }
		}

		public override string ToString()
		{
			// Zero shows as empty, so an empty cell parses back to zero.
			if (hours == 0)
			{
				return "";
			}
			return hours + " hrs";
		}

		public override bool Equals(object obj)
		{
			if (obj == null || GetType() != obj.GetType())
			{
				return false;
			}

			TaskEffort te = (TaskEffort)obj;
			return this.hours == te.hours;
		}

		public override int GetHashCode()
		{
			// The hash is the hour count, which agrees with Equals.
			return hours;
		}
	}
}
