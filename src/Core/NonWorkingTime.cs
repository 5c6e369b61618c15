/*
 * Holds one span of days off, made of a start date, an end date and notes. Dates reads and writes
 * the span as text, and PlanCalendar asks each entry through Includes whether a day falls inside
 * it.
 */
using System;
using System.Xml.Serialization;

namespace WorkPlan.Core
{
	public class NonWorkingTime
	{
		private DateTime start;
		private DateTime end;
		private RoughTime time;
		private string notes;

		public NonWorkingTime()
		{
		}

		public NonWorkingTime(DateTime start, DateTime end, string notes)
		{
			this.start = start;
			this.end = end;
			this.notes = notes;
		}

		public NonWorkingTime(string dates, string notes)
		{
			Dates = dates;
			this.notes = notes;
		}

		[XmlIgnore]
		public DateTime StartDate
		{
			get { return start; }
		}

		public bool Includes(DateTime day)
		{
			// The start check uses the full timestamp, but the end check uses only the day's date.
			// So any time of day on the end date still counts, while a time before the start
			// instant does not.
			return day.Ticks >= start.Ticks && day.Date.Ticks <= end.Ticks;
		}

		public string Dates
		{
			get
			{
				if (start == end)
				{
					return start.ToShortDateString();
				}

				return start.ToShortDateString() + " - " + end.ToShortDateString();
			}

			set
			{
				// where a date itself holds "-", only the " - " that the getter writes parts a range
				string rangeSeparator = new DateTime().ToShortDateString().Contains("-") ? " - " : "-";
				// With no separator the whole value is one date, and start and end become the same
				// day.
				int separator = value.IndexOf(rangeSeparator);

				if (separator != -1)
				{
					start = DateTime.Parse(value.Substring(0, separator));
					end = DateTime.Parse(value.Substring(separator + rangeSeparator.Length));
				}
				else
				{
					start = DateTime.Parse(value);
					end = start;
				}
			}
		}

		private RoughTime Time
		{
			get { return time; }
			set { time = value; }
		}

		public string Notes
		{
			get { return notes; }
			set { notes = value; }
		}
	}
}
