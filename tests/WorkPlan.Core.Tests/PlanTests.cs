/*
 * These xUnit tests cover Plan, Task and NonWorkingTime. xUnit builds a new instance for each
 * test, so each test gets its own temporary folder and runs under en-US. Dispose then restores the
 * culture and deletes the folder. NewPlan builds plans that start on a fixed Monday, which keeps
 * the expected dates exact. The tests cover effort parsing, working-day scheduling, utilization,
 * moving and splitting tasks, undo and redo, baselines, save and load, and the HTML and CSV
 * exports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Esmithy.Net.Common;
using WorkPlan.Core;
using Xunit;

namespace WorkPlan.Core.Tests
{
	public class PlanTests : IDisposable
	{
		// a Monday, so that the dates below are fixed
		private static readonly DateTime Monday = new DateTime(2026, 12, 21);

		private readonly string folder = Directory.CreateTempSubdirectory("workplan").FullName;
		/// <summary>
		/// The field initializer runs before the constructor body, so this holds the caller's
		/// culture and not en-US.
		/// </summary>
		private readonly CultureInfo culture = CultureInfo.CurrentCulture;

		public PlanTests()
		{
			// Under en-US, strings such as "12/23/2026" are read and shown as month/day/year.
			CultureInfo.CurrentCulture = new CultureInfo("en-US");
		}

		public void Dispose()
		{
			CultureInfo.CurrentCulture = culture;
			Directory.Delete(folder, true);
		}

		/// <summary>
		/// efforts[0] goes to the placeholder task, and the rest become "Task 2", "Task 3" and so
		/// on. At least one effort is needed.
		/// </summary>
		private static Plan NewPlan(params string[] efforts)
		{
			Plan plan = new Plan(100);
			plan.StartDate = Monday;
			plan.Tasks[0].Effort = efforts[0];
			for (int i = 1; i < efforts.Length; i++)
			{
				plan.Tasks.Add(new Task("Task " + (i + 1)) { Effort = efforts[i] });
			}
			return plan;
		}

		[Fact]
		public void NewPlanHoldsOneCleanTaskAndItsSettingsMakeItDirty()
		{
			Plan plan = new Plan(100);
			Assert.Equal("Enter tasks here", Assert.Single(plan.Tasks).Name);
			Assert.False(plan.IsDirty);
			Assert.False(plan.CanUndo);

			List<string> changed = new List<string>();
			plan.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
			plan.Owner = "Ann";
			Assert.True(plan.IsDirty);
			plan.StatusDay = DayOfWeek.Friday;
			plan.StartDate = Monday;
			plan.LinkedHtmlExport = "plan.html";
			plan.LinkedCsvExport = "plan.csv";
			// Subset only requires these names to be among those raised, so other notifications
			// may come too.
			Assert.Subset(new HashSet<string>(changed), new HashSet<string> { "Owner", "StatusDay", "StartDate", "LinkedHtmlExport", "LinkedCsvExport" });
		}

		[Fact]
		public void TaskEffortIsTypedInHoursDaysOrWeeks()
		{
			Task task = new Task("Design");
			Assert.Equal("", task.Effort);
			task.Effort = "12";
			Assert.Equal("12 hrs", task.Effort);
			task.Effort = "2d";
			// A day counts as 8 hours and a week as 40, so "2d" gives 16 and "1 W" gives 40,
			// whatever the case or spacing.
			Assert.Equal("16 hrs", task.Effort);
			task.Effort = "1 W";
			Assert.Equal("40 hrs", task.Effort);
			task.Effort = "";
			Assert.Equal("", task.Effort);
			Assert.Throws<FormatException>(() => task.Effort = "d");
		}

		[Fact]
		public void TaskDoneAndActualFinishGoTogether()
		{
			Task task = new Task("Design");
			task.IsDone = true;
			// Marking a task done fills its actual finish with today.
			Assert.Equal(DateTime.Today, task.ActualFinishDate.Date);

			task.ActualFinish = "12/23/2026";
			Assert.Equal(new DateTime(2026, 12, 23), task.ActualFinishDate);
			// Clearing the actual finish also clears IsDone.
			task.ActualFinish = "";
			Assert.False(task.IsDone);
			Assert.Equal("", task.ActualFinish);
		}

		[Fact]
		public void CancelEditPutsBackWhatChangedSinceBeginEdit()
		{
			// The array follows the CSV columns: number, done, name, group, effort, start, finish,
			// actual finish, notes. A one-item array sets only the name.
			Task task = new Task(new[] { "1", "false", "Design", "UI", "2d", "", "", "", "notes" });
			Assert.Equal(new[] { "Design", "UI", "16 hrs", "notes" }, new[] { task.Name, task.Group, task.Effort, task.Notes });
			Assert.Equal("Build", new Task(new[] { "Build" }).Name);

			task.ActualFinish = "12/22/2026";
			task.BeginEdit();
			task.Name = "Build";
			task.Effort = "1";
			task.Notes = null;
			task.IsDone = false;
			// CancelEdit also brings back the actual finish that IsDone = false had cleared.
			task.CancelEdit();
			Assert.Equal(new[] { "Design", "UI", "16 hrs", "notes", "12/22/2026" }, new[] { task.Name, task.Group, task.Effort, task.Notes, task.ActualFinish });
		}

		[Fact]
		public void TasksAreNumberedAndLaidOutOnWorkingDays()
		{
			Plan plan = NewPlan("2d", "12", "1w");
			Assert.Equal(new[] { 1, 2, 3 }, new[] { plan.Tasks[0].Number, plan.Tasks[1].Number, plan.Tasks[2].Number });
			// Times count working hours past midnight. "2d" is 8 hours Monday plus 8 Tuesday, so
			// it ends Tuesday 08:00. The 12 hours then take 8 on Wednesday and 4 on Thursday.
			Assert.Equal(new DateTime(2026, 12, 22, 8, 0, 0), plan.Tasks[0].Finish);
			Assert.Equal(new DateTime(2026, 12, 23), plan.Tasks[1].Start);
			Assert.Equal(new DateTime(2026, 12, 24, 4, 0, 0), plan.Tasks[1].Finish);
			// 4 hours left on Thursday, Friday, the weekend skipped, then Monday to Thursday
			Assert.Equal(new DateTime(2026, 12, 31, 4, 0, 0), plan.EndDate);

			plan.NonWorkingTimes = new NotifyList<NonWorkingTime> { new NonWorkingTime("12/24/2026 - 12/25/2026", "Holidays") };
			// With the 24th and 25th off, task 2 takes 8 hours Wednesday and 4 on Monday the 28th.
			// Task 3 takes the 4 left that Monday, then 32 hours Tuesday to Friday, then 4 on
			// January 4.
			Assert.Equal(new DateTime(2026, 12, 28, 4, 0, 0), plan.Tasks[1].Finish);
			Assert.Equal(new DateTime(2027, 1, 4, 4, 0, 0), plan.EndDate);
		}

		[Fact]
		public void DoneTaskHandsItsActualFinishOnAndOpenPastTaskIsOverdue()
		{
			Plan plan = NewPlan("2d", "4");
			plan.Tasks[0].ActualFinish = "12/28/2026";
			// The actual finish on the 28th moves the next task's start there, from its planned
			// 23rd.
			Assert.Equal(new DateTime(2026, 12, 28), plan.Tasks[1].Start);

			// Starting 30 days back puts task 2's finish in the past while it is open.
			plan.StartDate = DateTime.Today.AddDays(-30);
			plan.Tasks[0].ActualFinish = "";
			Assert.True(plan.Tasks[1].IsOverdue);
			plan.Tasks[1].IsDone = true;
			Assert.False(plan.Tasks[1].IsOverdue);
		}

		[Fact]
		public void UtilizationScalesTheWorkingDayWithinItsBounds()
		{
			Plan plan = NewPlan("8");
			plan.Utilization = 50;
			// At 50% a day holds 4 hours, so 8 hours from Monday ends Tuesday 04:00.
			Assert.Equal(new DateTime(2026, 12, 22, 4, 0, 0), plan.EndDate);

			// Both 101 and a value below MinUtilization are refused, so 50 stays.
			plan.Utilization = 101;
			plan.Utilization = plan.MinUtilization - 1;
			Assert.Equal(50, plan.Utilization);
			Assert.Equal(4, plan.Calendar.GetHoursForDay(new DateTime(2026, 12, 22)));
			// With 3 of the day's 4 hours gone, 1 is left. Saturday the 26th has none.
			Assert.Equal(1, plan.Calendar.GetHoursForDay(new DateTime(2026, 12, 22, 3, 0, 0)));
			Assert.Equal(0, plan.Calendar.GetHoursForDay(new DateTime(2026, 12, 26)));
		}

		[Fact]
		public void NonWorkingTimeIsOneDayOrARange()
		{
			NonWorkingTime day = new NonWorkingTime("12/24/2026", null);
			Assert.True(day.Includes(new DateTime(2026, 12, 24)));
			Assert.False(day.Includes(new DateTime(2026, 12, 25)));
			Assert.Equal("12/24/2026", day.Dates);

			NonWorkingTime range = new NonWorkingTime("12/24/2026 - 12/26/2026", null);
			// A range includes its whole last day, up to 09:00 and beyond.
			Assert.True(range.Includes(new DateTime(2026, 12, 26, 9, 0, 0)));
			Assert.False(range.Includes(new DateTime(2026, 12, 27)));
			Assert.Equal("12/24/2026 - 12/26/2026", range.Dates);

			// Dates are read and shown in the current culture's short date, so under sv-SE they
			// are year-month-day.
			CultureInfo.CurrentCulture = new CultureInfo("sv-SE");
			Assert.Equal("2026-12-24", new NonWorkingTime("2026-12-24", null).Dates);
			Assert.Equal("2026-12-24 - 2026-12-26", new NonWorkingTime("2026-12-24 - 2026-12-26", null).Dates);
		}

		[Fact]
		public void TasksMoveAndSplit()
		{
			Plan plan = NewPlan("3", "4");
			string first = plan.Tasks[0].Name;

			plan.MoveTaskDown(0);
			Assert.Equal(first, plan.Tasks[1].Name);
			Assert.Equal(1, plan.Tasks[0].Number);
			// Moving the last task down, and later the first task up, leaves the order as it is.
			plan.MoveTaskDown(1);
			plan.MoveTaskUp(1);
			plan.MoveTaskUp(0);
			Assert.Equal(first, plan.Tasks[0].Name);

			// The 3 hours split into 2 and 1, and the second part keeps the name. The 2 + 1 + 4
			// hours all fit into Monday, ending at 07:00.
			plan.SplitTask(0);
			Assert.Equal(new[] { "2 hrs", "1 hrs", "4 hrs" }, new[] { plan.Tasks[0].Effort, plan.Tasks[1].Effort, plan.Tasks[2].Effort });
			Assert.Equal(first, plan.Tasks[1].Name);
			Assert.NotEqual(plan.Tasks[0].Id, plan.Tasks[1].Id);
			Assert.Equal(new DateTime(2026, 12, 21, 7, 0, 0), plan.EndDate);
		}

		[Fact]
		public void GridNewRowIsPendingUntilEndNew()
		{
			Plan plan = NewPlan("8");
			Task task = plan.Tasks.AddNew();
			task.Name = "Build";
			task.Effort = "4";
			// A row from AddNew is not numbered or undoable until EndNew commits it. After that it
			// is numbered 2 and ends Tuesday 04:00.
			Assert.True(task.IsPending);
			Assert.Equal(0, task.Number);
			Assert.False(plan.CanUndo);

			plan.Tasks.EndNew(1);
			Assert.Equal(2, task.Number);
			Assert.Equal(new DateTime(2026, 12, 22, 4, 0, 0), plan.EndDate);

			plan.Tasks.AddNew().Name = "Dropped";
			// CancelNew drops the row, so Undo has only the committed task to remove.
			plan.Tasks.CancelNew(2);
			Assert.Equal(2, plan.Tasks.Count);

			plan.Undo();
			Assert.Single(plan.Tasks);
			Assert.False(plan.CanUndo);
		}

		[Fact]
		public void AddingAndDeletingTasksUndoAndRedo()
		{
			Plan plan = new Plan(100);
			// Undo and Redo throw when there is nothing to undo or redo.
			Assert.Throws<InvalidOperationException>(() => plan.Undo());
			Assert.Throws<InvalidOperationException>(() => plan.Redo());

			plan.Tasks.Add(new Task("Design"));
			plan.Tasks.Add(new Task("Build"));
			// The list is now Design, Build. The first Undo brings the placeholder back, and the
			// second removes Build.
			plan.Tasks.RemoveAt(0);
			plan.Undo();
			Assert.Equal("Enter tasks here", plan.Tasks[0].Name);
			plan.Undo();
			Assert.Equal(2, plan.Tasks.Count);
			Assert.True(plan.CanRedo);
			plan.Redo();
			Assert.Equal("Build", plan.Tasks[2].Name);

			// a new change drops what was left to redo
			plan.Tasks.Add(new Task("Test"));
			Assert.False(plan.CanRedo);
			// These undo Test and the re-added Build, leaving the placeholder and Design.
			plan.Undo();
			plan.Undo();
			Assert.Equal(new[] { "Enter tasks here", "Design" }, new[] { plan.Tasks[0].Name, plan.Tasks[1].Name });
		}

		[Fact]
		public void BaselineKeepsThePlanWithoutLinksAndTellsWhenItIsLate()
		{
			Plan plan = NewPlan("8");
			plan.LinkedHtmlExport = Path.Combine(folder, "plan.html");
			// The baseline copies the plan without its export links.
			plan.SetBaseline();
			Assert.Null(plan.Baseline.LinkedHtmlExport);
			Assert.False(plan.IsLate);

			plan.Tasks[0].Effort = "2d";
			// The end moves from Monday 08:00 to Tuesday 08:00, past the baseline end.
			Assert.True(plan.IsLate);
			plan.Tasks[0].IsDone = true;
			Assert.False(plan.IsLate);

			string file = Path.Combine(folder, "plan.xml");
			// The baseline's end is stored in the file and read back by Load.
			plan.SaveRaw(file);
			Assert.Equal(new DateTime(2026, 12, 21, 8, 0, 0), Plan.Load(file).Baseline.EndDate);
		}

		[Fact]
		public void SaveAndLoadKeepThePlan()
		{
			Plan plan = NewPlan("2d", "12");
			// A Save without a file name throws.
			Assert.Throws<InvalidOperationException>(() => plan.Save());
			plan.Owner = "Ann";
			plan.Utilization = 50;
			plan.NonWorkingTimes = new NotifyList<NonWorkingTime> { new NonWorkingTime("12/24/2026", "Eve") };
			plan.Tasks[1].Group = "Dev";
			plan.Tasks[1].Notes = "first";
			plan.Tasks[0].ActualFinish = "12/22/2026";
			plan.LinkedCsvExport = Path.Combine(folder, "plan.csv");
			plan.LinkedHtmlExport = Path.Combine(folder, "plan.html");
			string file = Path.Combine(folder, "plan.xml");
			// Saving also writes the linked CSV and HTML files and clears IsDirty.
			plan.Save(file);
			Assert.False(plan.IsDirty);
			Assert.Contains("\"Dev\"", File.ReadAllText(plan.LinkedCsvExport));
			Assert.Contains("<td>Dev</td>", File.ReadAllText(plan.LinkedHtmlExport));

			Plan loaded = Plan.Load(file);
			Assert.Equal(file, loaded.FileName);
			Assert.False(loaded.IsDirty);
			Assert.False(loaded.CanUndo);
			Assert.Equal("Ann", loaded.Owner);
			Assert.Equal(50, loaded.Utilization);
			Assert.Equal("12/24/2026", Assert.Single(loaded.NonWorkingTimes).Dates);
			Assert.Equal(plan.LinkedCsvExport, loaded.LinkedCsvExport);
			Assert.Equal(new[] { "Dev", "first", "12/22/2026" }, new[] { loaded.Tasks[1].Group, loaded.Tasks[1].Notes, loaded.Tasks[0].ActualFinish });
			Assert.Equal(plan.EndDate, loaded.EndDate);
			loaded.Tasks[1].Notes = "second";
			// Saving to another name still rewrites the loaded plan's linked CSV. Save() then
			// writes back to the file it was loaded from.
			loaded.Save(Path.Combine(folder, "copy.xml"));
			Assert.Contains("\"second\"", File.ReadAllText(plan.LinkedCsvExport));
			loaded.Save();
		}

		[Fact]
		public void ExportHtmlWritesAPageWithARowATask()
		{
			Plan plan = NewPlan("2d", "12");
			plan.Tasks[1].Name = "R&D <beta>, x";
			string html = Path.Combine(folder, "plan.html");
			plan.ExportHtml(html);

			string page = File.ReadAllText(html);
			Assert.Contains("<title>New Plan</title>", page);
			// Text is HTML-escaped, an empty group becomes <td />, and dates are written as
			// year-month-day.
			Assert.Contains("<td>R&amp;D &lt;beta&gt;, x</td><td /><td>12 hrs</td><td>2026-12-23</td>", page);
			// The two tasks give three <tr> rows.
			Assert.Equal(3, page.Split("<tr>").Length - 1);
		}

		[Fact]
		public void ExportCsvWritesTheColumnsThatATaskReadsBack()
		{
			Plan plan = NewPlan("2d", "12");
			plan.Tasks[1].Name = "R&D <beta>, x";
			plan.Tasks[1].Group = "Dev";
			plan.FileName = Path.Combine(folder, "plan.xml");
			plan.Save(plan.FileName);
			string csv = Path.Combine(folder, "plan.csv");
			plan.ExportCsv(csv);

			string[] lines = File.ReadAllLines(csv);
			// Names, groups and notes are quoted, so a comma inside a name stays in one field.
			// Effort and dates are not quoted.
			Assert.Equal(new[]
			{
				"#,Done,Task,Group,Effort,Start,Finish,Actual finish,Notes",
				"1,false,\"Enter tasks here\",\"\",16 hrs,2026-12-21,2026-12-22,,\"\"",
				"2,false,\"R&D <beta>, x\",\"Dev\",12 hrs,2026-12-23,2026-12-24,,\"\""
			}, lines);
			// Stripping quotes and splitting on commas is enough here only because row 1 has no
			// comma inside a field.
			Task task = new Task(lines[1].Replace("\"", "").Split(','));
			Assert.Equal(new[] { "Enter tasks here", "16 hrs" }, new[] { task.Name, task.Effort });
		}

		[Fact]
		public void OlderFileWithTimesAndOffsetsLoads()
		{
			string file = Path.Combine(folder, "old.xml");
			// The two dates carry different UTC offsets, yet both load as May 1, 2006, a Monday.
			// The 12 hours run 8 on Monday and 4 on Tuesday, ending Tuesday 04:00.
			File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?><Plan><StartDate>2006-05-01T00:00:00.0000000+02:00</StartDate>"
				+ "<Tasks><Task><Name>Design</Name><Effort>12 hrs</Effort><Start>2006-05-01T00:00:00.0000000-07:00</Start></Task></Tasks></Plan>");

			Plan plan = Plan.Load(file);
			Assert.Equal(new DateTime(2006, 5, 1), plan.StartDate);
			Assert.Equal(new DateTime(2006, 5, 2, 4, 0, 0), plan.EndDate);
		}
	}
}
