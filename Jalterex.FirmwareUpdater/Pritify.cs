using System;

namespace Jalterex.FirmwareUpdater
{
    internal static class PritifyExtensions
    {
        /// <summary>
        /// The bytes as hex text for the log, e.g. "01-00-FF".
        /// </summary>
        public static string Pritify(this byte[] array, int offset, int count) => BitConverter.ToString(array, offset, count);
    }
}
