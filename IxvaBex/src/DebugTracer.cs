/*
 * Sends System.Diagnostics trace output to TORVOTIADebug.Logger at debug level, and Write and
 * WriteLine behave the same.
 */
using System.Diagnostics;

namespace IxvaBex
{
    public class DebugTracer : TraceListener
    {
        public override void Write(string message)
        {
            TORVOTIADebug.Logger.Debug(message);
        }

        public override void WriteLine(string message)
        {
            TORVOTIADebug.Logger.Debug(message);
        }
    }

}
