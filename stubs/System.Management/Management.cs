// Stand-in for WMI (System.Management), which is a Windows service: only what EvteFen calls.
// The instances of a WMI class are the lines of the file named after the class in the stand-ins'
// state folder ($STANDIN_DIR, default /tmp/evtefen-standin); each line holds Name=Value pairs
// separated by tabs, e.g. DeviceID=USB\VID_2EC2&PID_0001\1<TAB>Description=Zalbevan.
// An event watcher reads the file again every WITHIN seconds of its query and raises
// __InstanceCreationEvent for each line added and __InstanceDeletionEvent for each line removed.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public class PropertyData
    {
        internal PropertyData(object value) { Value = value; }

        public object Value { get; private set; }
    }

    public class ManagementPath
    {
        internal ManagementPath(string className) { ClassName = className; }

        public string ClassName { get; private set; }
    }

    public class ManagementBaseObject
    {
        internal ManagementBaseObject(string className, Dictionary<string, PropertyData> properties)
        {
            ClassPath = new ManagementPath(className);
            Properties = properties;
        }

        public ManagementPath ClassPath { get; private set; }

        public Dictionary<string, PropertyData> Properties { get; private set; }

        /// <summary>
        /// Null for a property the instance's line does not name, as WMI gives null for a
        /// property without a value.
        /// </summary>
        public object GetPropertyValue(string propertyName)
        {
            PropertyData data;
            return Properties.TryGetValue(propertyName, out data) ? data.Value : null;
        }

        internal static string StateFolder
        {
            get { return Environment.GetEnvironmentVariable("STANDIN_DIR") ?? "/tmp/evtefen-standin"; }
        }

        internal static List<string> ReadInstanceLines(string className)
        {
            string file = Path.Combine(StateFolder, className);
            if (!File.Exists(file)) return new List<string>();
            return File.ReadAllLines(file).Where(line => line.Trim().Length > 0).ToList();
        }

        internal static ManagementBaseObject FromLine(string className, string line)
        {
            Dictionary<string, PropertyData> properties = new Dictionary<string, PropertyData>();
            foreach (string pair in line.Split('\t'))
            {
                int equals = pair.IndexOf('=');
                if (equals > 0)
                    properties[pair.Substring(0, equals).Trim()] = new PropertyData(pair.Substring(equals + 1).Trim());
            }
            return new ManagementBaseObject(className, properties);
        }
    }

    public class ManagementObjectCollection : List<ManagementBaseObject>, IDisposable
    {
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string iClassName;

        /// <summary>
        /// Takes a "SELECT * FROM class" query; the WHERE part of a query is not applied.
        /// </summary>
        public ManagementObjectSearcher(string queryString)
        {
            iClassName = Regex.Match(queryString, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        public ManagementObjectCollection Get()
        {
            ManagementObjectCollection collection = new ManagementObjectCollection();
            foreach (string line in ManagementBaseObject.ReadInstanceLines(iClassName))
                collection.Add(ManagementBaseObject.FromLine(iClassName, line));
            return collection;
        }

        public void Dispose() { }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent) { NewEvent = newEvent; }

        public ManagementBaseObject NewEvent { get; private set; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher : IDisposable
    {
        private const string OPERATION_EVENT = "__InstanceOperationEvent";

        private readonly string iEventClass;
        private readonly string iTargetClass;
        private readonly TimeSpan iWithin;
        private readonly ManualResetEvent iStopped = new ManualResetEvent(false);
        private Thread iPoller;

        public event EventArrivedEventHandler EventArrived;

        /// <summary>
        /// Takes "SELECT * FROM __Instance…Event WITHIN seconds WHERE TargetInstance ISA 'class'".
        /// </summary>
        public ManagementEventWatcher(string query)
        {
            iEventClass = Regex.Match(query, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            iTargetClass = Regex.Match(query, @"\bISA\s+'(\w+)'", RegexOptions.IgnoreCase).Groups[1].Value;
            Match within = Regex.Match(query, @"\bWITHIN\s+([\d.]+)", RegexOptions.IgnoreCase);
            iWithin = TimeSpan.FromSeconds(within.Success ? double.Parse(within.Groups[1].Value, Globalization.CultureInfo.InvariantCulture) : 1);
        }

        /// <summary>
        /// The lines present at Start are the baseline; only later changes raise events, on the
        /// watcher's own thread, one at a time.
        /// </summary>
        public void Start()
        {
            iStopped.Reset();
            List<string> baseline = ManagementBaseObject.ReadInstanceLines(iTargetClass);
            iPoller = new Thread(() => Poll(baseline)) { IsBackground = true, Name = "ManagementEventWatcher" };
            iPoller.Start();
        }

        public void Stop()
        {
            iStopped.Set();
            if (iPoller != null && iPoller != Thread.CurrentThread)
                iPoller.Join();
            iPoller = null;
        }

        public void Dispose()
        {
            Stop();
        }

        private void Poll(List<string> previous)
        {
            while (!iStopped.WaitOne(iWithin))
            {
                List<string> current = ManagementBaseObject.ReadInstanceLines(iTargetClass);
                foreach (string removed in Difference(previous, current))
                    Raise("__InstanceDeletionEvent", removed);
                foreach (string added in Difference(current, previous))
                    Raise("__InstanceCreationEvent", added);
                previous = current;
            }
        }

        // The lines of 'from' left after taking out, one for one, those in 'without'.
        private static List<string> Difference(List<string> from, List<string> without)
        {
            List<string> rest = new List<string>(from);
            foreach (string line in without)
                rest.Remove(line);
            return rest;
        }

        private void Raise(string eventClass, string line)
        {
            if (iStopped.WaitOne(0) || (iEventClass != eventClass && iEventClass != OPERATION_EVENT))
                return;

            Dictionary<string, PropertyData> properties = new Dictionary<string, PropertyData>
            {
                { "TargetInstance", new PropertyData(ManagementBaseObject.FromLine(iTargetClass, line)) }
            };
            EventArrived?.Invoke(this, new EventArrivedEventArgs(new ManagementBaseObject(eventClass, properties)));
        }
    }
}
