// Stand-in for the DeskMetrics analytics component, which no package registry serves.
// Each call writes one line through System.Diagnostics.Trace; nothing leaves the machine.
using System.Diagnostics;

namespace DeskMetrics
{
    public class Watcher
    {
        public void Start(string appId, string version)
        {
            Trace.WriteLine(string.Format("DeskMetrics Start: {0} {1}", appId, version));
        }

        public void Stop()
        {
            Trace.WriteLine("DeskMetrics Stop");
        }

        public void TrackCustomData(string name, string value)
        {
            Trace.WriteLine(string.Format("DeskMetrics TrackCustomData: {0} = {1}", name, value));
        }

        public void TrackLog(string message)
        {
            Trace.WriteLine("DeskMetrics TrackLog: " + message);
        }
    }
}
