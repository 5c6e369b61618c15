// Stands in for the maker's own common library, Esmithy.Net.Common: only the members WorkPlan.Core calls.
using System.Diagnostics;

namespace Esmithy.Net.Common
{
	public static class Log
	{
		public static void WriteLine(string format, params object[] args)
		{
			Trace.WriteLine(string.Format(format, args));
		}
	}
}
