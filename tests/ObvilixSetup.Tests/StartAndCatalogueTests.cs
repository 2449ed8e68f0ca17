/*
 * Checks that the Burn factory yields BootsyApplication and that Localize's marketing spiel has a
 * title and text. It checks that the catalogue lists this setup's products as zip downloads with
 * the core, LabsId "FCC", last. It also checks what PrerequisitesParser returns for a given OS and
 * flag, and what SearchProductsAction queues for prerequisites.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Burn;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Obvilix.Setup.Actions;
using Xunit;

namespace Obvilix.Setup.Tests
{
    public class StartAndCatalogueTests
    {
        [Fact]
        public void BurnCreatesBootsyApplicationAndTheMarketingSpielIsLocalized()
        {
            var command = new Command();
            // The application is created the way Burn's host would create it, with a Command
            // passed by reference.
            IBootstrapperApplication application = new BootstrapperApplicationFactory().Create(new HostEngine(), ref command);
            Assert.IsType<BootsyApplication>(application);
            Localize.Initialize();

            XmlDocument spiel = Localize.GetMarketingSpielXml();
            // The first title element's first child must hold non-empty text.
            Assert.False(string.IsNullOrEmpty(spiel.GetElementsByTagName("title").Item(0).FirstChild.Value));
            Assert.NotEmpty(spiel.GetElementsByTagName("text"));
        }

        [Fact]
        public void CatalogueGivesThisSetupsProductsWithTheCoreLast()
        {
            var catalogue = new ProductInfoManager();
            catalogue.Load();
            List<ProductInfo> products = catalogue.GetProductsInfo();

            // CurrentProducts gives the short names in the same order as GetProductsInfo.
            Assert.Equal(products.Select(p => p.ShortName), catalogue.CurrentProducts);
            Assert.All(products, p => Assert.EndsWith(".zip", p.DownloadUrl));
            Assert.True(products.Last().IsCore);
            ProductInfo core = catalogue.GetFCCData();
            Assert.Equal("FCC", core.LabsId);
            Assert.True(core.IsCore);
        }

        [Fact]
        public void PrerequisitesParserGivesTheInstallersOrOnlyMmc()
        {
            var os = new OSInformation { OSName = "Windows_XP", OSType = "64Bit" };
            var parser = new PrerequisitesParser();

            // For 64-bit XP with the flag false, two entries named "Prerequisites ..." come back;
            // with true, only the MMC entry comes back, and its URL carries "en-us".
            List<ProductInfo> installers = parser.ParsePrerequistesData(os, false);
            Assert.Equal(2, installers.Count);
            Assert.All(installers, p =>
            {
                Assert.StartsWith("Prerequisites ", p.Name);
                Assert.True(p.IsPrerequisites);
            });
            ProductInfo mmc = Assert.Single(parser.ParsePrerequistesData(os, true));
            Assert.Equal("MMC", mmc.Name);
            Assert.Contains("en-us", mmc.DownloadUrl);
        }

        [Fact]
        public void PrerequisitesSearchQueuesTheDownloadsThenTheInstalls()
        {
            ActionManager manager = TestHost.NewManager();
            // The flag is set before the search runs.
            manager.IsPrerequisitesDownload = true;
            var os = new OSInformation { OSName = "Windows_Vista", OSType = "32Bit" };
            var search = new SearchProductsAction(manager, new PrerequisitesParser().ParsePrerequistesData(os));

            Assert.IsType<CompletedSuccess>(search.Execute());
            // For the two Vista 32-bit prerequisites, both downloads come before both installs,
            // and no MoveFileAction is queued.
            Assert.Equal(new[] { typeof(DownloadAction), typeof(DownloadAction), typeof(InstallAction), typeof(InstallAction) },
                manager.Pending.Select(a => a.GetType()));
        }
    }
}
