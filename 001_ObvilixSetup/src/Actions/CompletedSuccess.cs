/*
 * Represents a finished action that succeeded: Text holds its message and, for download results,
 * Product names the product involved. Execute only reaffirms the Success state and returns itself.
 */
using Obvilix.Setup.Utilities;

namespace Obvilix.Setup.Actions
{
	public class CompletedSuccess : InstallerAction
	{
		public ProductInfo Product
		{
			get;
			private set;
		}

		public CompletedSuccess(ActionManager manager, string message): base(manager)
		{
			State = ActionState.Success;
			Text = message;
		}

		public CompletedSuccess(ActionManager manager, string message, ProductInfo product) : base(manager)
		{
			State = ActionState.Success;
			Text = message;
			Product = product;
		}

		public override InstallerAction Execute()
		{
			State = ActionState.Success;
			return this;
		}
	}
}
