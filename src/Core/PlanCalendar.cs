/*
 * Turns a calendar day into the working hours available for scheduling. Weekends and days covered
 * by any NonWorkingTime give zero. Other days give HoursPerDay scaled by Utilization and rounded
 * down, minus the hours already past midnight. Task.CalculateDates and CalculateStart walk from
 * day to day with GetHoursForDay.
 */
using System;
using System.Xml.Serialization;
using Esmithy.Net.Common;

namespace WorkPlan.Core
{
	public class PlanCalendar
	{
		private int hoursPerDay = 8;
		private int utilization = 100;
		private NotifyList<NonWorkingTime> nonWorkingTimes = new NotifyList<NonWorkingTime>();

		public PlanCalendar()
		{
		}

		public static DateTime CreateDate(int year, int month, int day)
		{
			// Midnight with unspecified kind, so the date compares by its day alone.
			return new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Unspecified);
		}

		public int HoursPerDay
		{
			get { return hoursPerDay; }
			set { hoursPerDay = value; }
		}

		public int Utilization
		{
			get { return utilization; }
			set
			{
				// The value is rejected when the scaled day would round down to zero hours. At 8
				// hours, a value of 12 gives floor(0.96) = 0 and throws.
				if (PlanCalendar.ScaleHours(HoursPerDay, value) <= 0)
				{
					throw new ArgumentException("Utilization rate would effectively result in an infinite schedule. You can cancel the project now or try a higher value.");
				}
				if (value > 100)
				{
					throw new ArgumentException("Utilization can't be more than 100%.");
				}
				utilization = value;
			}
		}

		public int MinUtilization
		{
			// At 8 hours per day this gives ceil(12.5) = 13, the lowest value that still yields
			// one hour.
			get { return (int)Math.Ceiling(100.0 / HoursPerDay); }
		}


		[XmlArrayItem(typeof(NonWorkingTime))]
		public NotifyList<NonWorkingTime> NonWorkingTimes
		{
			get { return nonWorkingTimes; }
			set { nonWorkingTimes = value; }
		}

		public int GetHoursForDay(DateTime day)
		{
			if (IsNonWorkingDay(day))
			{
				return 0;
			}

			// The hour of day counts as hours already used. At 75% of 8 hours a day has 6 hours,
			// so a day that is already at 02:00 has 4 left.
			return ScaleHours(HoursPerDay) - day.Hour;
		}

		private bool IsNonWorkingDay(DateTime day)
		{
			if (day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday)
			{
				return true;
			}

			foreach (NonWorkingTime time in NonWorkingTimes)
			{
				if (time.Includes(day))
				{
					return true;
				}
			}

			return false;
		}

		private int ScaleHours(int hours)
		{
			return (int)Math.Floor(hours * (Utilization / 100.0));
		}

		private static int ScaleHours(int hours, int utilization)
		{
			return (int)Math.Floor(hours * (utilization / 100.0));
		}
	}
}
