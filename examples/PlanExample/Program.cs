/*
 * Takes a plan file and name=effort pairs from the command line. A missing file starts a new plan.
 * The pairs become tasks, and the plan is saved with exports beside it. Each task's schedule and
 * the plan's end date are then printed.
 */
using System;
using System.IO;
using WorkPlan.Core;

namespace PlanExample
{
	// Loads or starts a plan, adds tasks given as name=effort, saves it with its HTML and CSV exports and prints its schedule.
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length == 0)
			{
				Console.WriteLine("usage: PlanExample plan.xml [name=effort ...]");
				return 1;
			}

			string file = Path.GetFullPath(args[0]);
			// isNew is used again in the loop, so that a new plan's placeholder task is reused
			// rather than left in the list.
			bool isNew = !File.Exists(file);
			Plan plan = isNew ? new Plan(100) : Plan.Load(file);

			for (int i = 1; i < args.Length; i++)
			{
				string[] nameAndEffort = args[i].Split('=', 2);
				// In a new plan, the first argument renames the starting task instead of adding a
				// second one.
				Task task = (isNew && i == 1) ? plan.Tasks[0] : new Task();
				try
				{
					// Effort is set before Name, so a bad effort exits before the task is changed.
					// A bare "Design" with no '=' gets an empty effort.
					task.Effort = nameAndEffort.Length > 1 ? nameAndEffort[1] : "";
				}
				catch (FormatException)
				{
					Console.Error.WriteLine("The effort in \"{0}\" has no number.", args[i]);
					return 1;
				}
				task.Name = nameAndEffort[0];
				// This is a reference comparison: only the reused starting task is already in the
				// list.
				if (task != plan.Tasks[0])
				{
					plan.Tasks.Add(task);
				}
			}

			// For plan.xml this gives plan.html and plan.csv in the same folder.
			plan.LinkedHtmlExport = Path.ChangeExtension(file, ".html");
			plan.LinkedCsvExport = Path.ChangeExtension(file, ".csv");
			plan.FileName = file;
			plan.Save();

			foreach (Task task in plan.Tasks)
			{
				Console.WriteLine("{0}. {1}, {2}: {3} - {4}", task.Number, task.Name, task.Effort, task.Start, task.Finish);
			}
			Console.WriteLine("End: {0}", plan.EndDate);
			return 0;
		}
	}
}
