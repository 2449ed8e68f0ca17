/*
 * Stages of an installer action; InstallerAction's constructor starts each one at Waiting.
 */
namespace Obvilix.Setup.Actions
{
	public enum ActionState
	{
		Waiting,
		Running,
		Success,
		Failed
	}
}
