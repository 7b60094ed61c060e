/*
 * Calls LoupeService's non-public OnSessionChange and OnPowerEvent handlers by reflection, after
 * writing the user's values with the Microsoft.Win32 registry API into a folder of this process.
 * Results are read from private fields and from DialController.Instance. Because both tests share
 * that instance, each test writes a dial size that no other step uses.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace EvteFen.Tests
{
    /// <summary>
    /// mono-service raises no session or power events, so these call the handlers in this process
    /// as the service manager would, with a registry of this process's own.
    /// </summary>
    public class ServiceManagerEventTests
    {
        /// <summary>
        /// A new folder per test run, from a GUID, so registry keys from an earlier run are not
        /// read.
        /// </summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "evtefen-inprocess-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// A static constructor runs before the class's first use, so these variables are set
        /// before any test touches the registry.
        /// </summary>
        static ServiceManagerEventTests()
        {
            // Mono reads MONO_REGISTRY_PATH once, at this process's first registry use.
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            // The same folder is given as STANDIN_DIR to the code run in this process.
            Environment.SetEnvironmentVariable("STANDIN_DIR", Root);
        }

        /// <summary>
        /// Writes the logged-on user, their dial settings and presets through the registry API,
        /// as the config app does.
        /// </summary>
        private static void LogOn(string sid, int ringBufferSizeDials, params string[] presets)
        {
            // LastLoggedOnUserSID is overwritten on each call, so the latest LogOn names the
            // current user.
            using (RegistryKey logon = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI"))
            {
                logon.SetValue("LastLoggedOnUserSID", sid);
                logon.Flush();
            }
            using (RegistryKey dials = Registry.Users.CreateSubKey(sid + @"\Software\Zalbevan"))
            {
                // Written as an int, unlike Rig.SetKey, which writes every value as a string.
                dials.SetValue("RingBufferSizeDials", ringBufferSizeDials);
                dials.Flush();
            }
            foreach (string preset in presets)
                using (RegistryKey key = Registry.Users.CreateSubKey(sid + @"\Software\Zalbevan\Configuration\" + preset))
                {
                    key.SetValue("Name", preset);
                    key.SetValue("Uuid", preset + "-uuid");
                    key.Flush();
                }
        }

        /// <summary>
        /// GetField gives null for an unknown name, which ends in a NullReferenceException here.
        /// </summary>
        private static T Field<T>(LoupeService service, string name)
        {
            return (T)typeof(LoupeService).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
        }

        private static void Raise(LoupeService service, string handler, object argument)
        {
            // Any exception thrown by the handler reaches the test wrapped in a
            // TargetInvocationException.
            typeof(LoupeService).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new[] { argument });
        }

        private static object Session(SessionChangeReason reason)
        {
            // Uses the type's non-public constructor, with the reason and the number 1.
            return Activator.CreateInstance(typeof(SessionChangeDescription), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { reason, 1 }, null);
        }

        [Fact]
        public void LogonAndUnlockReadTheUserAndTheirConfigurationAgainButALockDoesNot()
        {
            LoupeService service = new LoupeService();

            LogOn("S-1-5-21-7-7-7-1001", 6, "ButtonPreset1");
            Raise(service, "OnSessionChange", Session(SessionChangeReason.SessionLogon));
            Assert.Equal("S-1-5-21-7-7-7-1001", Field<string>(service, "iCurrentUser"));
            Assert.Equal(6, DialController.Instance.ringBufferSizeDials);
            Assert.Single(Field<IDictionary>(service, "customPresetDictionary"));

            // The second user is written before the lock, so an unchanged iCurrentUser shows that
            // SessionLock did not read the registry.
            LogOn("S-1-5-21-7-7-7-1002", 7, "ButtonPreset1", "ButtonPreset2");
            Raise(service, "OnSessionChange", Session(SessionChangeReason.SessionLock));
            Assert.Equal("S-1-5-21-7-7-7-1001", Field<string>(service, "iCurrentUser"));

            Raise(service, "OnSessionChange", Session(SessionChangeReason.SessionUnlock));
            Assert.Equal("S-1-5-21-7-7-7-1002", Field<string>(service, "iCurrentUser"));
            Assert.Equal(7, DialController.Instance.ringBufferSizeDials);
            Assert.Equal(2, Field<IDictionary>(service, "customPresetDictionary").Count);
        }

        [Fact]
        public void AResumeFromSuspendReadsTheUserAndTheirDialSettingsAgainTenSecondsLater()
        {
            LoupeService service = new LoupeService();
            LogOn("S-1-5-21-7-7-7-1003", 8);

            // Nothing has changed after 8 s, and the loop then allows up to 10 s more. So the
            // reload must land between 8 and about 18 s after the event.
            Raise(service, "OnPowerEvent", PowerBroadcastStatus.ResumeSuspend);
            Thread.Sleep(8000);
            Assert.NotEqual("S-1-5-21-7-7-7-1003", Field<string>(service, "iCurrentUser"));

            DateTime end = DateTime.Now.AddSeconds(10);
            while (Field<string>(service, "iCurrentUser") != "S-1-5-21-7-7-7-1003" && DateTime.Now < end)
                Thread.Sleep(100);
            Assert.Equal("S-1-5-21-7-7-7-1003", Field<string>(service, "iCurrentUser"));
            Assert.Equal(8, DialController.Instance.ringBufferSizeDials);
        }
    }
}
