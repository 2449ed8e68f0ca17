/*
 * Pins down ActionManager's queue rules: which actions count as running, which action comes next,
 * the insert flag, success tracking and clearing. It also fixes the exact text
 * DownloadProgressStringGenerator builds from received bytes, total bytes and speed.
 */
using Obvilix.Setup.Actions;
using Obvilix.Setup.Utilities;
using Xunit;

namespace Obvilix.Setup.Tests
{
    public class RulesTests
    {
        private const long KB = 1024, MB = KB * KB, GB = MB * KB;

        [Fact]
        public void ActionManagerRules()
        {
            ActionManager manager = TestHost.NewManager();
            var first = new CompletedSuccess(manager, "first") { State = ActionState.Running };
            var second = new CompletedSuccess(manager, "second") { State = ActionState.Running };
            var waiting = new CompletedSuccess(manager, "waiting") { State = ActionState.Waiting };
            var behind = new CompletedSuccess(manager, "behind") { State = ActionState.Running };
            foreach (InstallerAction action in new[] { first, second, waiting, behind })
                manager.Append(action);

            // "behind" is Running too, but it follows a Waiting action, so only the leading run of
            // Running actions is returned.
            Assert.Equal(new[] { first, second }, manager.GetAllRunningActions());
            // The next action is the first one that is not Running.
            Assert.Same(waiting, manager.GetNextAction());

            Assert.False(manager.IsNewActionsInserted);
            // Append left the flag false; only Insert sets it.
            manager.Insert(0, new CompletedSuccess(manager, "inserted"));
            Assert.True(manager.IsNewActionsInserted);

            manager.CompleteAction(first, new CompletedSuccess(manager, "done"));
            Assert.True(manager.IsSuccess);
            // A single CompletedWithError turns IsSuccess false, even after an earlier success.
            manager.CompleteAction(second, new CompletedWithError(manager, "failed"));
            Assert.False(manager.IsSuccess);

            // CompletePrerequisitesAction leaves Completed empty here, even after two completions.
            manager.CompletePrerequisitesAction();
            Assert.Empty(manager.Completed);

            ActionManager allRunning = TestHost.NewManager();
            allRunning.Append(new CompletedSuccess(allRunning, "running") { State = ActionState.Running });
            // When every action is Running there is no next action, and null is returned.
            Assert.Null(allRunning.GetNextAction());
        }

        /// <summary>
        /// Worked cases: 90 KB left at 1 KB/s is 90 s, shown as 2 minutes. 2 GB left at 1 MB/s is
        /// 2048 s, shown as 34 minutes. 10 MB at 1 KB/s is 10240 s, shown as 2.8 hours. Speeds of
        /// exactly 1 KB/s and 1 MB/s stay in the smaller unit as 1024.0.
        /// </summary>
        [Theory]
        [InlineData(512 * KB, 2 * MB, 2 * MB, "P: 0.5 of 2.0 MB at 2.0 MB/s, 0 seconds left")]
        [InlineData(10 * KB, 100 * KB, KB, "P: 10.0 of 100.0 KB at 1024.0 bytes/s, 2 minutes left")]
        [InlineData(GB, 3 * GB, MB, "P: 1.0 of 3.0 GB at 1024.0 KB/s, 34 minutes left")]
        [InlineData(0, 10 * MB, KB, "P: 0.0 of 10.0 MB at 1024.0 bytes/s, 2.8 hours left")]
        [InlineData(2 * MB, 2 * MB, KB, "P: download complete")]
        [InlineData(0, 0, 0, "P: Starting download...")]
        public void ProgressTextScalesTheSizesAndTellsTheTimeLeft(long received, long total, long speed, string expected)
        {
            // Touching TestHost runs its static constructor, which builds the application, sets
            // the invariant culture and initializes Localize before the generator is used.
            TestHost.NewManager();
            Assert.Equal(expected, new DownloadProgressStringGenerator("P").GenerateNext(received, total, speed));
        }
    }
}
