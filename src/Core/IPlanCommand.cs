/*
 * Undoable plan edit: Execute applies it and Unexecute reverses it.
 */
namespace WorkPlan.Core
{
	public interface IPlanCommand
	{
		void Execute();
		void Unexecute();
	}
}
