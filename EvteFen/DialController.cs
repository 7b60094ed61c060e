/*
 * Loads six integer tuning settings for dials and scrolls from a per-user registry key and exposes
 * them as read-only properties. Each setting has a last-known-good (LKG) field that supplies the
 * default for the next read and is overwritten by every read, so a value that later cannot be read
 * falls back to the last value seen rather than to a constant. A value missing from the key is
 * written back with that default, so the key fills itself on first use. If the key cannot be
 * opened nothing changes, and the properties stay 0 until a read succeeds.
 */
using Microsoft.Win32;
using System;
using System.ServiceProcess;
using System.Management;

namespace EvteFen {
    class DialController {

        #region SINGLETON
        private static object syncLock = new Object();
        private DialController() { }
        static DialController _instance;
        public static DialController Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (syncLock)
                    {
                        if (_instance == null)
                            _instance = new DialController();
                    }
                }
                return _instance;
            }
        }
        #endregion // SINGLETON

        /// <summary>
        /// Starting last-known-good values: the ring buffer sizes start at 10 and the timeouts at
        /// 100, while both hardware acceleration fields start at 0.
        /// </summary>
        private int LKG_ringBufferSizeDials = 10;
        private int LKG_timeoutBetweenEventsDials = 100;
        private int LKG_useHardwareAccelerationDials;

        private int LKG_ringBufferSizeScrolls = 10;
        private int LKG_timeoutBetweenEventsScrolls = 100;
        private int LKG_useHardwareAccelerationScrolls;


        public int ringBufferSizeDials { get; private set; }
        public int timeoutBetweenEventsDials { get; private set; }
        public int useHardwareAccelerationDials { get; private set; }

        public int ringBufferSizeScrolls { get; private set; }
        public int timeoutBetweenEventsScrolls { get; private set; }
        public int useHardwareAccelerationScrolls { get; private set; }

        public void readLoupeDialControlRegistry(string currentUser)
        {
            // currentUser is a user's SID or key name under HKEY_USERS, e.g.
            // "S-1-5-21-...\Software\Zalbevan".
            string serviceUser = currentUser + "\\Software\\Zalbevan";
            // Opened writable because readIntValueFromRegistry stores defaults for missing values;
            // a missing key gives null and skips every read, while a SecurityException from a
            // denied write access reaches the caller.
            RegistryKey rk_sub = Registry.Users.OpenSubKey(serviceUser, true);
            if (rk_sub != null)
            {
                // Each read is saved into its LKG field; for example, a stored 20 gives
                // ringBufferSizeDials 20 and LKG 20, and if that value later cannot be converted
                // the read returns 20.
                ringBufferSizeDials = readIntValueFromRegistry (rk_sub, "RingBufferSizeDials", LKG_ringBufferSizeDials);
                LKG_ringBufferSizeDials = ringBufferSizeDials;
                timeoutBetweenEventsDials = readIntValueFromRegistry (rk_sub, "EventTimeoutDials", LKG_timeoutBetweenEventsDials);
                LKG_timeoutBetweenEventsDials = timeoutBetweenEventsDials;
                useHardwareAccelerationDials = readIntValueFromRegistry (rk_sub, "UseHardwareAccelerationDials", LKG_useHardwareAccelerationDials);
                LKG_useHardwareAccelerationDials = useHardwareAccelerationDials;

                ringBufferSizeScrolls = readIntValueFromRegistry (rk_sub, "RingBufferSizeScrolls", LKG_ringBufferSizeScrolls);
                LKG_ringBufferSizeScrolls = ringBufferSizeScrolls;
                timeoutBetweenEventsScrolls = readIntValueFromRegistry (rk_sub, "EventTimeoutScrolls", LKG_timeoutBetweenEventsScrolls);
                LKG_timeoutBetweenEventsScrolls = timeoutBetweenEventsScrolls;
                useHardwareAccelerationScrolls = readIntValueFromRegistry (rk_sub, "UseHardwareAccelerationScrolls", LKG_useHardwareAccelerationScrolls);
                LKG_useHardwareAccelerationScrolls = useHardwareAccelerationScrolls;
                
                rk_sub.Close();
            }
        }

        private bool saveIntValueToRegistry(RegistryKey regKey, String valueName, int value)
        {
            try
            {
                regKey.SetValue(valueName, value);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private int readIntValueFromRegistry(RegistryKey regKey, String valueName, int defaultVal)
        {
            int value = 0;
            try
            {
                object value_OBJ = regKey.GetValue(valueName);
                // For an absent value the default is returned and also written, as a DWORD since
                // it is an int; a failed write is ignored and the default is still returned.
                if (value_OBJ == null)
                {
                    value = defaultVal;
                    saveIntValueToRegistry(regKey, valueName, value);
                }
                else
                {
                    // Convert.ToInt32 accepts a DWORD or a numeric string such as "25"; anything
                    // else throws, and the catch returns the default without writing it.
                    value = Convert.ToInt32(value_OBJ);
                }
                return value;
            }
            catch
            {
                return defaultVal;
            }
        }
    }
}
