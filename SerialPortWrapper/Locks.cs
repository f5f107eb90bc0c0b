using System;
using System.Diagnostics;
using System.IO.Ports;
using NLog;

namespace SerialPortWrapper {
    /// <summary>
    /// Single instance, created lazily on first access to Default.
    /// </summary>
    public sealed class Locks {
        private Locks() {
        }

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private static Locks _default;

        public static Locks Default {
            get { return _default ?? (_default = new Locks()); }
        }

        /// <param name="port">
        /// The port to acquire, corresponds to the leading 'portname' argument to other methods in this class.
        /// Cannot be null or blank.
        /// </param>
        /// <param name="waitTimeout">
        /// The maximun time in milliseconds to wait to acquire the lock or -1 for indefinitely.
        /// </param>
        /// <returns>True if the lock was acquired, otherwise False.</returns>
        public bool Acquire(string port, int waitTimeout = -1) {
            Log.Debug($"Acquire(port: \"{port}\", waitTimeout: {waitTimeout} ms)");

            // Whitespace-only names count as blank, and the trimmed name is used only for this
            // check.
            var portNameIsValid = SanitizePortName(port) != null;
            if (!portNameIsValid) {
                Log.Warn($"Invalid port name (must not be blank): \"" + port + "\"");
                return false;
            }

            // Locking is disabled: any non-blank port returns true at once, and waitTimeout is
            // ignored.
            Log.Warn("Acquire - disabled");
            return true;
        }

        public void Release(string port) {
            Log.Info($"Release(port \"{port}\")");

            var portNameIsValid = SanitizePortName(port) != null;
            if (!portNameIsValid) {
                Log.Warn($"Invalid port name (must not be blank): \"" + port + "\"");
                return;
            }
            // Release only validates the name; nothing is freed.
            Log.Warn("Release - disabled");
        }

        static string SanitizePortName(string port) {
            // port could be null
            if (port == null)
                return null;

            port = port.Trim();

            if (port.Length == 0)
                return null;

            return port;
        }
    }
}
