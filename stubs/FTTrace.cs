// Stand-in for the trace library that FTTrace belongs to, which can't be had here:
// each trace line goes to System.Diagnostics.Trace.
namespace TorvaZa.FactoryTalk.TraceDiagnostics
{
    public class FTTrace
    {
        public static readonly FTTrace TraceStack = new FTTrace();

        public void Trace(string message, int verbosity, string subsystem)
        {
            System.Diagnostics.Trace.WriteLine(subsystem + " [" + verbosity + "] " + message);
        }
    }
}
