// Stand-in for the Bluetooth stack: a device address of 12 hex digits. No radio is involved.
using System.Globalization;
using System.Text.RegularExpressions;

namespace InTheHand.Net
{
    public sealed class BluetoothAddress
    {
        private static readonly Regex Format = new Regex("^([0-9A-Fa-f]{12}|([0-9A-Fa-f]{2}:){5}[0-9A-Fa-f]{2})$");

        private readonly ulong _value;

        private BluetoothAddress(ulong value)
        {
            _value = value;
        }

        /// <summary>
        /// Accepts 12 hex digits, with or without ':' between each pair.
        /// </summary>
        public static bool TryParse(string text, out BluetoothAddress address)
        {
            address = null;
            if (text == null || !Format.IsMatch(text))
            {
                return false;
            }
            address = new BluetoothAddress(ulong.Parse(text.Replace(":", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
            return true;
        }

        public override string ToString() => _value.ToString("X12", CultureInfo.InvariantCulture);
    }
}
