using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using Xunit;

// The service, its stand-ins, the pipe and the TCP ports are one per machine.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvteFen.Tests
{
    /// <summary>
    /// A program started beside the service, whose output lines the test reads.
    /// </summary>
    sealed class Peer : IDisposable
    {
        private readonly Process iProcess;
        private readonly List<string> iLines = new List<string>();

        public Peer(string file, string arguments, IDictionary<string, string> environment = null)
        {
            ProcessStartInfo start = new ProcessStartInfo(file, arguments)
            {
                WorkingDirectory = Rig.Bin,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var variable in environment ?? new Dictionary<string, string>())
                start.EnvironmentVariables[variable.Key] = variable.Value;

            iProcess = new Process { StartInfo = start };
            iProcess.OutputDataReceived += (s, e) => Add(e.Data);
            iProcess.ErrorDataReceived += (s, e) => Add(e.Data);
            iProcess.Start();
            iProcess.BeginOutputReadLine();
            iProcess.BeginErrorReadLine();
        }

        /// <summary>
        /// How many lines there are so far; WaitFor and Since look only after such a mark.
        /// </summary>
        public int Mark
        {
            get { lock (iLines) return iLines.Count; }
        }

        public List<string> Since(int mark)
        {
            lock (iLines) return iLines.Skip(mark).ToList();
        }

        /// <summary>
        /// Waits for a line after the mark that contains the text and gives the mark after it.
        /// </summary>
        public int WaitFor(string text, int mark = 0, int seconds = 20)
        {
            lock (iLines)
            {
                DateTime end = DateTime.Now.AddSeconds(seconds);
                while (true)
                {
                    for (int i = mark; i < iLines.Count; i++)
                        if (iLines[i].Contains(text)) return i + 1;
                    TimeSpan left = end - DateTime.Now;
                    if (left <= TimeSpan.Zero)
                        throw new TimeoutException("no line with " + text + " after line " + mark + " of:\n" + string.Join("\n", iLines));
                    Monitor.Wait(iLines, left);
                }
            }
        }

        public void Send(string line)
        {
            iProcess.StandardInput.Write(line + "\n");
            iProcess.StandardInput.Flush();
        }

        public bool WaitForExit(int seconds) => iProcess.WaitForExit(seconds * 1000);

        /// <summary>
        /// The processor time the process has used so far, in clock ticks (/proc/PID/stat).
        /// </summary>
        public long CpuTicks
        {
            get
            {
                string[] stat = File.ReadAllText("/proc/" + iProcess.Id + "/stat").Split(')')[1].Split(' ');
                return long.Parse(stat[12]) + long.Parse(stat[13]);
            }
        }

        public void Signal(string signal)
        {
            Process.Start("kill", "-" + signal + " " + iProcess.Id).WaitForExit();
        }

        public void Dispose()
        {
            if (!iProcess.HasExited)
            {
                iProcess.Kill();
                iProcess.WaitForExit(5000);
            }
        }

        private void Add(string line)
        {
            if (line == null) return;
            lock (iLines)
            {
                iLines.Add(line);
                Monitor.PulseAll(iLines);
            }
        }
    }

    /// <summary>
    /// The stand-ins' state in a fresh folder, with the user's registry configuration written in
    /// place with the Windows spelling of its key names, and the programs started from bin/ as
    /// the README starts them: the service under mono-service with the registry stand-in, the
    /// plug-in stand-in and the config-app stand-in.
    /// </summary>
    sealed class Rig : IDisposable
    {
        public const string Sid = "S-1-5-21-1000-2000-3000-1001";
        public const string ConsoleDevice = "DeviceID=USB\\VID_2EC2&PID_0001\\5&2B7E1D2&0&1\tPNPDeviceID=USB\\VID_2EC2&PID_0001\\5&2B7E1D2&0&1\tDescription=Zalbevan";
        public static readonly string Bin = Path.GetDirectoryName(typeof(Rig).Assembly.Location);

        public readonly string State = Path.Combine(Path.GetTempPath(), "evtefen-test-" + Guid.NewGuid().ToString("N"));
        private readonly List<Peer> iPeers = new List<Peer>();

        /// <summary>
        /// The values of the user's dial settings key, with the timeouts at 100 ms.
        /// </summary>
        public static string[] DialSettings(int ringBufferSizeDials = 10, bool accelerateDials = true, int ringBufferSizeScrolls = 10, bool accelerateScrolls = true)
        {
            return new[]
            {
                "RingBufferSizeDials=" + ringBufferSizeDials, "EventTimeoutDials=100", "UseHardwareAccelerationDials=" + (accelerateDials ? 1 : 0),
                "RingBufferSizeScrolls=" + ringBufferSizeScrolls, "EventTimeoutScrolls=100", "UseHardwareAccelerationScrolls=" + (accelerateScrolls ? 1 : 0)
            };
        }

        public Rig(bool pluggedIn = true, string[] dialSettings = null)
        {
            Directory.CreateDirectory(State);
            File.WriteAllText(Path.Combine(State, "midi-ports"), "Zalbevan\n");
            SetKey(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI", "LastLoggedOnUserSID=" + Sid);
            SetKey(@"HKEY_USERS\" + Sid + @"\Software\Zalbevan", dialSettings ?? DialSettings());
            if (pluggedIn) PlugIn();
        }

        public string Registry => Path.Combine(State, "registry");

        public Peer Service { get; private set; }

        /// <summary>
        /// Writes a key as stubs/registry/regkey.sh does: its folder with the Windows spelling
        /// and its values, as strings, from Name=Value pairs.
        /// </summary>
        public void SetKey(string key, params string[] values)
        {
            string[] parts = key.Split('\\');
            string hive = parts[0] == "HKEY_USERS" ? "Users" : "LocalMachine";
            string folder = Path.Combine(new[] { Registry, hive }.Concat(parts.Skip(1)).ToArray());
            Directory.CreateDirectory(folder);
            StringBuilder xml = new StringBuilder("<values>\n");
            foreach (string pair in values)
            {
                int equals = pair.IndexOf('=');
                xml.AppendFormat("<value name=\"{0}\" type=\"string\">{1}</value>\n",
                    SecurityElement.Escape(pair.Substring(0, equals)), SecurityElement.Escape(pair.Substring(equals + 1)));
            }
            File.WriteAllText(Path.Combine(folder, "values.xml"), xml.Append("</values>\n").ToString());
        }

        public void SetConfiguration(string button, params string[] values)
        {
            SetKey(@"HKEY_USERS\" + Sid + @"\Software\Zalbevan\Configuration\" + button, values);
        }

        public void PlugIn() => File.WriteAllText(Path.Combine(State, "Win32_SoundDevice"), ConsoleDevice + "\n");

        public void Unplug() => File.WriteAllText(Path.Combine(State, "Win32_SoundDevice"), "");

        /// <summary>
        /// Starts the plug-in and config-app stand-ins, then the service, and waits until the
        /// link to the plug-in is up and the config app is registered for the service's messages.
        /// </summary>
        public void StartLinked(out Peer plugin, out Peer app)
        {
            plugin = StartPlugin();
            app = StartConfigApp();
            StartService();
            plugin.WaitFor("\"method\":\"Reset\"");
            app.Send("{\"command\":\"Ping\",\"data\":\"\"}");
            app.WaitFor("\"command\":\"Ping\"");
        }

        /// <summary>
        /// Waits until the console's output holds the lines, in order, after its first 'from'.
        /// </summary>
        public void WaitForConsoleOutput(int from, params string[] lines)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            while (!ConsoleOutput.Skip(from).SequenceEqual(lines))
            {
                if (DateTime.Now > end)
                    Assert.Equal(lines, ConsoleOutput.Skip(from));
                Thread.Sleep(50);
            }
        }

        public Peer StartService()
        {
            // A lock file of its own, since a killed service leaves its lock behind.
            Service = Start("mono-service", "--no-daemon -l:" + Path.Combine(State, "EvteFen.lock") + " EvteFen.exe", new Dictionary<string, string>
            {
                { "STANDIN_DIR", State },
                { "MONO_REGISTRY_PATH", Registry },
                { "LD_PRELOAD", Path.Combine(Bin, "libregistry.so") }
            });
            return Service;
        }

        /// <summary>
        /// The plug-in stand-in on a client/server port pair; it says when the service has
        /// connected both.
        /// </summary>
        public Peer StartPlugin(int clientPort = 23515)
        {
            Peer plugin = Start(Path.Combine(Bin, "Lightroom"), clientPort.ToString());
            plugin.WaitFor("listening");
            return plugin;
        }

        /// <summary>
        /// The config-app stand-in; it connects once the service is up.
        /// </summary>
        public Peer StartConfigApp() => Start(Path.Combine(Bin, "Zalbevan"), "");

        /// <summary>
        /// Writes console messages to the console's input at once, so they arrive with one time
        /// stamp; false when no open input reads them, as when the console is unplugged.
        /// </summary>
        public bool Press(params string[] messages)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(string.Concat(messages.Select(m => m + "\n")));
            int fifo = open(Path.Combine(State, "Zalbevan.in"), O_WRONLY | O_NONBLOCK);
            if (fifo < 0) return false;
            bool written = write(fifo, bytes, (IntPtr)bytes.Length).ToInt64() == bytes.Length;
            close(fifo);
            return written;
        }

        private const int O_WRONLY = 1, O_NONBLOCK = 0x800;
        [DllImport("libc")] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] private static extern int close(int fd);

        /// <summary>
        /// What the service sent to the console's output, a hex line a message.
        /// </summary>
        public string[] ConsoleOutput
        {
            get
            {
                string file = Path.Combine(State, "Zalbevan.out");
                return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
            }
        }

        public void Dispose()
        {
            foreach (Peer peer in iPeers)
                peer.Dispose();
            try { Directory.Delete(State, true); } catch (IOException) { }
        }

        private Peer Start(string file, string arguments, IDictionary<string, string> environment = null)
        {
            Peer peer = new Peer(file, arguments, environment);
            iPeers.Add(peer);
            return peer;
        }
    }
}
