using System;
using System.Diagnostics;
using System.Linq;

namespace Peldenor.Cake
{
    public static class TraceSourceExtensions
    {
        /// <summary>
        /// The exception is passed as the first format argument, so the format string refers to it
        /// as {0} and args start at {1}.
        /// </summary>
        public static void TraceException(this TraceSource source, TraceEventType eventType, int eventId, string format, Exception ex, params object[] args)
        {
            // don't send exception.ToString by default.  That method can require a lot of permissions to run
            // because it recursively reads every field and property of the exception and all sub-exceptions
            if (source.Switch.Level.HasFlag(SourceLevels.Verbose))
                source.TraceEvent(eventType, eventId, format, new object[]{ex}.Concat(args).ToArray());
            else
                source.TraceEvent(eventType, eventId, format, new object[]{ex.Message}.Concat(args).ToArray());
        }
    }
}
