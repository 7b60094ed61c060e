using Microsoft.Practices.EnterpriseLibrary.SemanticLogging;
using Microsoft.Practices.EnterpriseLibrary.SemanticLogging.Formatters;
using System;
using System.Diagnostics.Tracing;
using System.IO;
using Microsoft.Win32;

namespace EvteFen
{
    /// <summary>
    /// Sends events from LoupeServiceEventSource to a flat file, with the level and path read from
    /// the registry under the .DEFAULT user.
    /// </summary>
    class ServiceLogWriter
    {
		#region FIELDS
		// files placed in temp are accessable without reader account restrictions
		private const string REGISTRY_LOG_PATH = "ServiceLogPath";
		private const string REGISTRY_LOG_LEVEL = "ServiceLogLevel";
		/// <summary>
		/// Joined to the system drive root, e.g. "C:\" + this gives
		/// C:\temp\ZalbevanLogs\LoupeService.log.
		/// </summary>
		private const string DEFAULT_LOG_FILE_PATH = @"temp\ZalbevanLogs\LoupeService.log";
		private const string REGISTRY_ROOT = @".DEFAULT\Software\Zalbevan";

		private static Lazy<ServiceLogWriter> writer = new Lazy<ServiceLogWriter>(() => { return new ServiceLogWriter(); });
		// listener must be disposed
		private ObservableEventListener listener;
		#endregion

		public static ServiceLogWriter Instance {
			get { return writer.Value; }
		}

		private ServiceLogWriter() { }

		/// <summary>
		/// Does nothing if log file root directory did not exist and could not be creted (user doesn't have permissions)
		/// </summary>
		public void StartListening()
		{
			// A missing or unreadable level gives -1, and then enabling the listener fails and
			// nothing is logged. A level such as 4 enables Informational and every more severe
			// level.
			int level = getLoggingLevel();
			// user disabled logging, no need to do anything
			try
			{
				listener = new ObservableEventListener();
				listener.EnableEvents(LoupeServiceEventSource.Log, (EventLevel)level);
			}
			catch (Exception) { return; }

			// determine paths to log file, registry root folder (temp apparently is always accessable)
			string defaultLogFN = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) + DEFAULT_LOG_FILE_PATH;
			string logDir = Path.GetDirectoryName(defaultLogFN);

			// create directory
			if (!Directory.Exists(logDir))
			{
				try
				{
					Directory.CreateDirectory(logDir);
				}
				catch (Exception) { }
			}

			// try to create the "preferred" log file path
			try
			{
				// A custom path that is not rooted falls back to the default. A missing key or
				// value throws and the catch also uses the default.
				string custom = Registry.Users.OpenSubKey(REGISTRY_ROOT, false).GetValue(REGISTRY_LOG_PATH).ToString();
				custom = Path.IsPathRooted(custom) ? Path.GetFullPath(custom) : defaultLogFN;

				FlatFileLog.LogToFlatFile(listener, custom, null, false);
			}
			catch (Exception)
			{
				// use default log file; if it cannot be written either, nothing is logged
				try { FlatFileLog.LogToFlatFile(listener, defaultLogFN, null, false); }
				catch (Exception) { }
			}
		}

		/// <summary>
		/// Disposes the listener if Stop was never called.
		/// </summary>
		~ServiceLogWriter()
		{
			Stop();
		}

		public void Stop()
		{
			if (listener != null)
				listener.Dispose();
		}

		private int getLoggingLevel()
		{
			try
			{
				return int.Parse(Registry.Users.OpenSubKey(REGISTRY_ROOT, false).GetValue(REGISTRY_LOG_LEVEL).ToString());
			}
			catch (Exception)
			{
				return -1;
			}
		}

		/// <summary>
		/// Called by the installer to check if user enabled logging at all.
		/// Returns true if any logging level except -1 (turn off) is found 
		/// </summary>
		/// <returns></returns>
		public static bool ShouldRun()
		{
			try
			{
				int level = int.Parse(Registry.Users.OpenSubKey(REGISTRY_ROOT, false).GetValue(REGISTRY_LOG_LEVEL).ToString());
				// Valid levels are 0 (LogAlways) through 5 (Verbose).
				return level >= 0 && level <= (int)EventLevel.Verbose;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
};
