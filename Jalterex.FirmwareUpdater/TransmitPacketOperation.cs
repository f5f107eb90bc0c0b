/*
 * Writes one packet's bytes to the port, then waits for the acknowledgement pattern chosen at
 * construction. The writes use the caller's token and no write timeout; only the reply read is
 * bounded by the 20 s token.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    public sealed class TransmitPacketOperation
        : Operation<bool>
    {
        /**
         * Static fields
         */
        private static readonly Regex AckWithCRegex = new Regex("\u0006C", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Unanchored, so any ACK byte in the text read counts, whereas the header pattern needs
        /// ACK directly followed by C.
        /// </summary>
        private static readonly Regex AckRegex = new Regex("\x06", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /**
         * Fields
         */
        private readonly PacketBuffer _packet;
        private readonly Regex _regex;

        /**
         * Constructor
         */
        public TransmitPacketOperation(
            PacketBuffer packet,
            PacketOperationResult type)
        {
            _packet = packet;
            // Chosen once here, so an unsupported type throws NotSupportedException from the
            // constructor rather than later.
            _regex = SelectResponseExpression(type);
        }


        /**
         * Methods
         */
        public override async Task<bool> TryExecute(
            IPort port,
            int timeout,
            CancellationToken cancellationToken)
        {
            // The 20 s budget starts before the writes, so slow writing shortens the time left for
            // the reply.
            using (var cancellation = TimeCancellation.FromMilliseconds(20000))
            {
                var buffer = _packet.Buffer;
                var start = 0;
                while (start < buffer.Length)
                {
                    var success = await port.WriteAsync(
                            buffer,
                            start,
                            buffer.Length,
                            -1,
                            cancellationToken)
                        .ConfigureAwait(false);
                    // A successful write advances by the full buffer length, so one successful
                    // call ends the loop. A failed write returns false without reading a reply.
                    if(success == true)
                    {
                        start += buffer.Length;
                    }
                    if (success == false)
                    {
                        return false;
                    }
                }
                var match = await port.ReadRegexAsync(_regex, cancellation.Token).ConfigureAwait(false);
                // Any non-null match counts as acknowledged; null gives false.
                return match != null;
            }
        }

        /**
         * Static methods
         */
        private static Regex SelectResponseExpression(PacketOperationResult type)
        {
            switch (type)
            {
                case PacketOperationResult.Ack:
                {
                    return AckRegex;
                }
                case PacketOperationResult.AckWithC:
                {
                    return AckWithCRegex;
                }
                default:
                {
                    throw new NotSupportedException();
                }
            }
        }
    }
}
