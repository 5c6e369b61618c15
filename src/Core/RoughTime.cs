/*
 * Declares an internal class in the core namespace that has no members.
 */
namespace WorkPlan.Core
{
	internal class RoughTime
	{
	}
}
