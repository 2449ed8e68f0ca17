// Stand-in for the WiX Burn engine, the Windows-only host that loads the setup; Burn itself is not
// rebuilt. It implements only what the setup calls: Log, CloseSplashScreen and Quit.
using System;
using System.Text;
using System.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Burn
{
    public class HostEngine : IBootstrapperEngine
    {
        private readonly ManualResetEvent _Quit = new ManualResetEvent(false);

        public int ExitCode { get; private set; }

        /// <summary>
        /// Prints each message to the console, whereas Burn writes it to the bundle's log file.
        /// </summary>
        public void Log(LogLevel level, string message)
        {
            Console.WriteLine("[{0}] {1}", level, message);
        }

        /// <summary>
        /// Does nothing here, whereas Burn closes the splash screen that it showed.
        /// </summary>
        public void CloseSplashScreen()
        {
            // There is no splash screen.
        }

        public void Quit(int exitCode)
        {
            ExitCode = exitCode;
            _Quit.Set();
        }

        public void WaitForQuit()
        {
            _Quit.WaitOne();
        }

        /// <summary>
        /// From here on, each member throws NotImplementedException, whereas Burn's engine carries
        /// these calls out.
        /// </summary>
        public void GetPackageCount(out int packageCount) { throw new NotImplementedException(); }
        public int GetVariableNumeric(string variable, out long value) { throw new NotImplementedException(); }
        public int GetVariableString(string variable, IntPtr value, ref int length) { throw new NotImplementedException(); }
        public int GetVariableVersion(string variable, out long value) { throw new NotImplementedException(); }
        public int FormatString(string input, StringBuilder output, ref int length) { throw new NotImplementedException(); }
        public int EscapeString(string input, StringBuilder output, ref int length) { throw new NotImplementedException(); }
        public void EvaluateCondition(string condition, out bool result) { throw new NotImplementedException(); }
        public void SendEmbeddedError(int errorCode, string message, int uiHint, out int result) { throw new NotImplementedException(); }
        public void SendEmbeddedProgress(int progressPercentage, int overallProgressPercentage, out int result) { throw new NotImplementedException(); }
        public void SetUpdate(string localSource, string downloadSource, long size, UpdateHashType hashType, byte[] hash, int hashLength) { throw new NotImplementedException(); }
        public void SetLocalSource(string packageOrContainerId, string payloadId, string path) { throw new NotImplementedException(); }
        public void SetDownloadSource(string packageOrContainerId, string payloadId, string url, string user, string password) { throw new NotImplementedException(); }
        public void SetVariableNumeric(string variable, long value) { throw new NotImplementedException(); }
        public void SetVariableString(string variable, IntPtr value) { throw new NotImplementedException(); }
        public void SetVariableVersion(string variable, long value) { throw new NotImplementedException(); }
        public void Detect(IntPtr hwndParent) { throw new NotImplementedException(); }
        public void Plan(LaunchAction action) { throw new NotImplementedException(); }
        public int Elevate(IntPtr hwndParent) { throw new NotImplementedException(); }
        public void Apply(IntPtr hwndParent) { throw new NotImplementedException(); }
        public void LaunchApprovedExe(IntPtr hwndParent, string approvedExeForElevationId, string arguments, int waitForInputIdleTimeout) { throw new NotImplementedException(); }
    }
}
