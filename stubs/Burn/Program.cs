// Stand-in for the WiX Burn engine's host process: it does Burn's part in starting a managed
// bootstrapper application and no more.
using System;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Burn
{
    class Program
    {
        static void Main(string[] args)
        {
            var engine = new HostEngine();
            var command = new Command();
            // Reads the wix.bootstrapper host section of this program's config, the setup's
            // BootstrapperCore.config, and creates the application that the assembly names.
            IBootstrapperApplication application = new BootstrapperApplicationFactory().Create(engine, ref command);
            application.OnStartup();
            engine.WaitForQuit();
            Environment.Exit(engine.ExitCode);
        }
    }
}
