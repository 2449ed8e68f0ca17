/*
 * Runs SearchProductsAction over the loaded catalogue and checks which actions it queues on the
 * manager. One test has no products reported installed, and the other reports the core as
 * installed. The installed list is a text file whose path is set in the MSI_STANDIN_PRODUCTS
 * environment variable. Dispose clears that variable so later tests again see nothing installed.
 */
using System;
using System.IO;
using System.Linq;
using Obvilix.Setup.Actions;
using Xunit;

namespace Obvilix.Setup.Tests
{
    /// <summary>
    /// The search goes through msi.dll, answered here by the Windows Installer stand-in.
    /// </summary>
    public class ProductSearchTests : IDisposable
    {
        private readonly ActionManager _Manager = TestHost.NewManager();
        private readonly ProductInfoManager _Catalogue = new ProductInfoManager();

        public ProductSearchTests()
        {
            // The catalogue is loaded once for each test instance, before any test reads it.
            _Catalogue.Load();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MSI_STANDIN_PRODUCTS", null);
        }

        [Fact]
        public void WithoutTheCoreEveryProductIsDownloadedAndTheLoadinsAreMovedBeforeTheCoreSetup()
        {
            new SearchProductsAction(_Manager, _Catalogue.GetProductsInfo()).Execute();

            Assert.False((bool)_Manager.Data["CoreInstalled"]);
            // With nothing installed, three downloads are queued first, then one MoveFileAction,
            // and the core's InstallAction comes last.
            Assert.Equal(new[] { typeof(DownloadAction), typeof(DownloadAction), typeof(DownloadAction), typeof(MoveFileAction), typeof(InstallAction) },
                _Manager.Pending.Select(a => a.GetType()));
            Assert.True(((InstallAction)_Manager.Pending[4]).Product.IsCore);
        }

        [Fact]
        public void WithTheCoreTheLoadinsAreInstalledAndTheConsoleRunsLast()
        {
            ProductInfo core = _Catalogue.GetFCCData();
            string list = Path.Combine(TestHost.TempDir(), "products.txt");
            // Each line holds an upgrade code, a product code and a version, separated by spaces;
            // only the core's upgrade code is listed here.
            File.WriteAllText(list, core.UpgradeCode + " {00000000-0000-0000-0000-0000000000C0} 3.2.1\n");
            Environment.SetEnvironmentVariable("MSI_STANDIN_PRODUCTS", list);

            var find = new FindExistingProduct(_Manager, core);
            Assert.Equal(new Version(3, 2, 1), find.GetInstalledVersion(core.UpgradeCode));
            // An upgrade code that is not in the list gives an empty Version rather than null.
            Assert.Equal(new Version(), find.GetInstalledVersion("{00000000-0000-0000-0000-00000000FFFF}"));

            new SearchProductsAction(_Manager, _Catalogue.GetProductsInfo()).Execute();

            Assert.True((bool)_Manager.Data["CoreInstalled"]);
            // Finding the core completes exactly one action, and its text gives the core's name
            // and the installed version 3.2.1.
            InstallerAction found = Assert.Single(_Manager.Completed);
            Assert.Equal(Localize.GetString("findexisting_already_installed", core.Name, new Version(3, 2, 1)), found.Text);
            // With the core present, two downloads and two installs are queued and
            // RunCoreConsoleAction runs last; neither a MoveFileAction nor a core install appears.
            Assert.Equal(new[] { typeof(DownloadAction), typeof(DownloadAction), typeof(InstallAction), typeof(InstallAction), typeof(RunCoreConsoleAction) },
                _Manager.Pending.Select(a => a.GetType()));
        }
    }
}
