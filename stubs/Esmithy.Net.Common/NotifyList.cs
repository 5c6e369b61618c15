// Stands in for the maker's own common library, Esmithy.Net.Common: only the members WorkPlan.Core calls.
using System.ComponentModel;

namespace Esmithy.Net.Common
{
	/// <summary>
	/// A list that raises change notifications and that XmlSerializer reads and writes.
	/// </summary>
	public class NotifyList<T> : BindingList<T>
	{
	}
}
