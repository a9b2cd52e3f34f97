// Stand-in for the host SDK: the host's log. Entries go to System.Diagnostics.Trace (under Mono,
// MONO_TRACE_LISTENER=Console.Error shows them).
using System.Diagnostics;

namespace GarvovexView.Qvx.QvxLibrary
{
    public static class QvxLog
    {
        public static void Log(QvxLogFacility facility, QvxLogSeverity severity, string message)
        {
            Trace.WriteLine(message, facility + " " + severity);
        }
    }
}
