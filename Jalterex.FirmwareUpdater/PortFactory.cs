/*
 * Creates IPort instances and lists serial port names. A name starting with COM yields a ComPort
 * and any other name a BtPort. The names from SerialPort.GetPortNames come back in a sorted set
 * ordered by the nested comparer. A single shared factory is created on first access to Default.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using SerialPortWrapper;

namespace Jalterex.FirmwareUpdater
{
    public sealed class PortFactory
    {
        private static PortNameComparer _comparer;
        private static PortFactory _default;
        public static PortFactory Default => _default ?? (_default = new PortFactory());

        private static PortNameComparer Comparer => _comparer ?? (_comparer = new PortNameComparer());

        public ISet<string> PortNames() => new SortedSet<string>(SerialPort.GetPortNames(), Comparer);

        public IPort Create(string name, DeviceType deviceType = DeviceType.Unknown)
        {
            switch (name)
            {
                case null:
                    throw new ArgumentNullException(nameof(name));
                // StartsWith here is case-sensitive, so a name such as com3 is treated as a
                // Bluetooth port.
                case string _ when name.StartsWith("COM"):
                    return Create(ConnectionType.Com, name, deviceType);
                default:
                    return Create(ConnectionType.BlueTooth, name, deviceType);
            }
        }

        public IPort Create(ConnectionType type, string name, DeviceType deviceType = DeviceType.Unknown)
        {
            switch (type)
            {
                case ConnectionType.Com:
                    return new ComPort(name, deviceType);
                case ConnectionType.BlueTooth:
                    return new BtPort(name, deviceType);
                default:
                    throw new NotSupportedException($"{type} is not supported port type.");
            }
        }

        private sealed class PortNameComparer : IComparer<string>
        {
            public int Compare(string x, string y)
            {
                // Nulls sort after every name. The COM prefix is stripped before an ordinal,
                // case-insensitive compare, which is not numeric: COM10 sorts before COM9 because
                // '1' < '9'. COM1 and com1 compare equal, so the sorted set keeps only one of
                // them.
                if (x == y) return 0;
                if (x == null) return 1;
                if (y == null) return -1;
                x = Normalize(x);
                y = Normalize(y);
                return StringComparer.OrdinalIgnoreCase.Compare(x, y);
            }

            private static string Normalize(string name)
            {
                if (name.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                    name = name.Length > 3 ? name[3..] : string.Empty;
                return name;
            }
        }
    }
}
