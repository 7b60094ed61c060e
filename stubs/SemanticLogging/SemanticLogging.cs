// Stand-in for the Enterprise Library Semantic Logging package (not served by any registry
// here): only what ServiceLogWriter calls. An ObservableEventListener hands each event it is sent
// to the sinks attached to it; FlatFileLog attaches one that appends the event's text to a file.
// Mono's EventSource sends no events, so under Mono nothing is written.
using System;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.SemanticLogging.Formatters;

namespace Microsoft.Practices.EnterpriseLibrary.SemanticLogging
{
    public class ObservableEventListener : EventListener
    {
        internal event Action<EventWrittenEventArgs> Sinks;

        protected override void OnEventWritten(EventWrittenEventArgs eventData)
        {
            Sinks?.Invoke(eventData);
        }
    }

    public static class FlatFileLog
    {
        /// <summary>
        /// Appends one line per event to fileName, creating its folder; the text comes from
        /// formatter, or is the time, level and message when it is null. Writes are synchronous
        /// whatever isAsync says.
        /// </summary>
        public static void LogToFlatFile(ObservableEventListener listener, string fileName, IEventTextFormatter formatter = null, bool isAsync = false)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
            object fileLock = new object();
            listener.Sinks += e =>
            {
                string line = formatter != null ? formatter.Format(e)
                    : DateTime.Now.ToString("o") + " " + e.Level + " " + string.Format(e.Message ?? "", e.Payload == null ? new object[0] : e.Payload.ToArray());
                lock (fileLock)
                {
                    File.AppendAllText(fileName, line + Environment.NewLine);
                }
            };
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.SemanticLogging.Formatters
{
    public interface IEventTextFormatter
    {
        string Format(EventWrittenEventArgs eventEntry);
    }
}
