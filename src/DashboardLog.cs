using System;
using System.Diagnostics;

namespace CyteRel.Native
{
    /// <summary>Failures that are handled on screen but kept for diagnosis.</summary>
    internal static class DashboardLog
    {
        internal static void Warn(string message, Exception error)
        {
            Trace.TraceWarning("{0} {1}", message, error);
        }
    }
}
