/*
 * Checks InstallAction and MoveFileAction against shell scripts and files made in a fresh temp
 * folder. Paths reach the actions through the manager's Data dictionary, under keys built from a
 * prefix and the product name: "Download:" for ordinary products and "FileToRun:" for the core or
 * extracted ones. Each test judges the outcome by the type of action that Execute returns and by
 * what happened on disk.
 */
using System;
using System.IO;
using Obvilix.Setup.Actions;
using Xunit;

namespace Obvilix.Setup.Tests
{
    public class InstallTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own manager and its
        /// own temp folder.
        /// </summary>
        private readonly ActionManager _Manager = TestHost.NewManager();
        private readonly string _Dir = TestHost.TempDir();

        /// <summary>
        /// Each case writes a script that exits with the given code: exit 0 must yield
        /// CompletedSuccess and exit 3 must yield CompletedWithError.
        /// </summary>
        [Theory]
        [InlineData("exit 0", typeof(CompletedSuccess))]
        [InlineData("exit 3", typeof(CompletedWithError))]
        public void LoadinInstallFollowsTheSetupsExitCode(string script, Type expected)
        {
            var product = new ProductInfo { Name = "Loadin" };
            _Manager.Data["Download:Loadin"] = TestHost.Script(_Dir, "setup.sh", script);

            Assert.IsType(expected, new InstallAction(_Manager, product).Execute());
        }

        [Fact]
        public void CoreSetupIsLaunchedAndItsProcessKept()
        {
            var product = new ProductInfo { Name = "Core", IsCore = true };
            string mark = Path.Combine(_Dir, "ended");
            // The script sleeps a second before it touches the mark, so the mark exists after
            // Execute only if Execute waited for the process to end.
            _Manager.Data["FileToRun:Core"] = TestHost.Script(_Dir, "core.sh", "sleep 1; touch \"" + mark + "\"");

            Assert.IsType<CompletedSuccess>(new InstallAction(_Manager, product).Execute());
            Assert.True((bool)_Manager.Data["InstallingCore"]);
            // The launched process id is kept in Data under CoreSetupPid as an int, next to the
            // "InstallingCore" flag.
            Assert.IsType<int>(_Manager.Data[InstallAction.CoreSetupPid]);
            Assert.True(File.Exists(mark), "The services are restarted only after the core setup has ended.");
        }

        [Fact]
        public void MoveHandsTheLoadinsToTheCoreSetup()
        {
            var extracted = new ProductInfo { Name = "Extracted" };
            var downloaded = new ProductInfo { Name = "Downloaded" };
            // GUID names keep the files apart in the shared Loadins folder, which lies outside the
            // per-test temp folder.
            string first = Path.Combine(_Dir, Guid.NewGuid() + ".exe");
            string second = Path.Combine(_Dir, Guid.NewGuid() + ".msi");
            File.WriteAllText(first, "first");
            File.WriteAllText(second, "second");
            _Manager.Data["FileToRun:Extracted"] = first;
            _Manager.Data["Download:Downloaded"] = second;

            var mover = new MoveFileAction(_Manager, extracted);
            // The second product's "Download:" path is added to the first product's "FileToRun:"
            // path, so a single Execute moves both files.
            mover.AppendFilesToBeMoved(downloaded);

            Assert.IsType<CompletedSuccess>(mover.Execute());
            string loadins = DownloadAction.DownloadDirectory + "Loadins";
            Assert.Equal("first", File.ReadAllText(Path.Combine(loadins, Path.GetFileName(first))));
            Assert.Equal("second", File.ReadAllText(Path.Combine(loadins, Path.GetFileName(second))));
            // The source file is gone, which shows it was moved and not copied.
            Assert.False(File.Exists(first));
        }

        [Fact]
        public void MoveOfAMissingFileFails()
        {
            var product = new ProductInfo { Name = "Missing" };
            // Nothing is ever written at this path.
            _Manager.Data["Download:Missing"] = Path.Combine(_Dir, "missing.msi");

            Assert.IsType<CompletedWithError>(new MoveFileAction(_Manager, product).Execute());
        }
    }
}
