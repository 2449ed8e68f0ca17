/*
 * Represents a failed finished action carrying its error in Text; Execute keeps the Failed state
 * and returns itself.
 */
namespace Obvilix.Setup.Actions
{
	public class CompletedWithError : InstallerAction
	{
		public CompletedWithError(ActionManager manager, string error) : base(manager)
		{
			State = ActionState.Failed;
			Text = error;
		}

		public override InstallerAction Execute()
		{
			State = ActionState.Failed;
			return this;
		}
	}
}
