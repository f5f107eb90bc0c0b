/*
 * Runs a complete firmware flash over a port as a fixed sequence of steps and stops at the first
 * step that fails. It opens the port, waits for a device and builds packets from the file for that
 * device type. It then enters boot mode and sends the header packet, the data packets, an
 * end-of-transmission and finally the last packet. BlueNRG firmware ends with a version check over
 * the same port, while other firmware closes the port and waits for the device to reappear. Most
 * steps go through the events' Execute wrapper, which reports start, completion, failure or error
 * for each FlashOperationState.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Jalterex.FirmwareUpdater.Events;
using Jalterex.Firmware;

namespace Jalterex.FirmwareUpdater
{
    internal sealed class FlashOperation
        : Operation<bool>
    {
        /**
         * Fields
         */
        private readonly string _filename;
        private readonly FrameContainer _container;
        private readonly FlashOperationEvents _events;
        private readonly FlashType _flashType;

        /// <summary>
        /// Set by CreatePackets and read by every transmit step, so those steps must run after it.
        /// Index 0 is the header, the last index is the final packet, and every packet in between
        /// is data.
        /// </summary>
        private IList<PacketBuffer> _packets;


        /**
         * Constructors
         */
        public FlashOperation(
            string filename,
            FrameContainer container,
            FlashOperationEvents events,
            FlashType flashType)
        {
            // A null filename, container or events throws ArgumentNullException before any port
            // work is done.
            _filename = filename ?? throw new ArgumentNullException(nameof(filename));
            _container = container ?? throw new ArgumentNullException(nameof(container));
            _events = events ?? throw new ArgumentNullException(nameof(events));
            _flashType = flashType;
        }

        private Task<bool> TryOpen(IPort port)
        {
            // Opening uses a default token, so the caller's cancellation cannot interrupt this
            // step.
            return _events.Execute(FlashOperationState.OpenPort, x => x.OpenAsync(default(CancellationToken)), port);
        }

        private Task<bool> TryCreatePackets(IPort port)
        {
            // Cleared first so that if building throws, no packet list from an earlier run is left
            // behind.
            _packets = null;

            // The instance and the port travel into the wrapper as a tuple, and the synchronous
            // result is wrapped in a completed task.
            return _events.Execute(FlashOperationState.CreatePackets, x => Task.FromResult(x.Item1.CreatePackets(x.Item2)), (this, port));
        }

        private bool CreatePackets(IPort port)
        {
            // Packets depend on port.DeviceType, so SetDeviceType must have run before this.
            var packets = PacketBuffer.FromFile(port.DeviceType, _filename, _container.Image);
            _packets = packets;
            // A null or empty list fails the step, so later steps always have at least one packet
            // to index.
            return packets != null && packets.Count > 0;
        }

        private Task<bool> TryEnterBootMode(
            IPort port,
            int timeout,
            CancellationToken cancellationToken)
        {
            return _events.Execute(
                FlashOperationState.EnterBootMode,
                async x =>
                {
                    // Up to four boot-mode attempts. Only Result.Ok counts as success; Timeout and
                    // Error both fail the step.
                    var operation = new EnterBootModeOperation(4);
                    var result = await x.ExecuteAsync(operation, timeout, cancellationToken).ConfigureAwait(false);
                    return result == EnterBootModeOperation.Result.Ok;
                },
                port);
        }

        private Task<bool> TryEnterBlueNrgBootMode(
            IPort port,
            int timeout,
            CancellationToken cancellationToken)
        {
            return _events.Execute(
                FlashOperationState.EnterBootMode,
                async x =>
                {
                    // BlueNRG variant with the same four attempts, its result judged against
                    // EnterBootModeOperation.Result.Ok.
                    var operation = new BlueNrgEnterBootModeOperation(4);
                    var result = await x.ExecuteAsync(operation, timeout, cancellationToken).ConfigureAwait(false);
                    return result == EnterBootModeOperation.Result.Ok;
                },
                port);
        }

        private Task<bool> TryTransmitHeader(IPort port, int timeout, CancellationToken cancellationToken)
        {
            // The header is packet 0 and needs an ACK followed by C in reply.
            var operation = new TransmitPacketOperation(_packets[0], PacketOperationResult.AckWithC);

            return _events.Execute(
                FlashOperationState.Header,
                x => x.Item1.ExecuteAsync(x.Item2, timeout, cancellationToken),
                (port, operation));
        }

        private async Task<bool> TryTransmitData(IPort port, int timeout, CancellationToken cancellationToken)
        {
            // Events are raised by hand here rather than through Execute, which allows a progress
            // event after each packet.
            _events.RaiseStart(FlashOperationState.Transmit);
            try
            {
                var packets = _packets;
                var packetEndIndex = packets.Count - 1;
                var packetCount = packetEndIndex - 1;
                // Example with 5 packets: packetEndIndex is 4 and packetCount is 3, so indexes 1
                // to 3 are sent and progress reads 0, 1 and 2 of 3. With 1 or 2 packets the loop
                // sends nothing.
                for (var packetIndex = 1; packetIndex < packetEndIndex; packetIndex++)
                {
                    var result = await port.ExecuteAsync(
                            new TransmitPacketOperation(packets[packetIndex], PacketOperationResult.Ack),
                            timeout,
                            cancellationToken)
                        .ConfigureAwait(false);
                    // Each data packet needs only an ACK; the first packet that is not
                    // acknowledged fails the step.
                    if (result is false)
                    {
                        _events.RaiseFailed(FlashOperationState.Transmit);
                        return false;
                    }
                    _events.RaiseProgress(FlashOperationState.Transmit, packetIndex - 1, packetCount);
                }
                _events.RaiseCompleted(FlashOperationState.Transmit);
                return true;
            }
            catch (Exception error)
            {
                _events.RaiseError(FlashOperationState.Transmit, error);
                return false;
            }
        }

        private Task<bool> TryTransmitEndOfTransmission(IPort port, int timeout, CancellationToken cancellationToken)
        {
            return _events.Execute(
                FlashOperationState.EndOfTransmission,
                x => x.ExecuteAsync(new TransmitEndOfTransmissionOperation(), timeout, cancellationToken),
                port);
        }

        private Task<bool> TryTransmitLastPacket(IPort port, int timeout, CancellationToken cancellationToken)
        {
            var packets = _packets;
            // The last packet goes out after the end-of-transmission exchange; with a single
            // packet it is the header packet sent again.
            var operation = new TransmitPacketOperation(packets[packets.Count - 1], PacketOperationResult.Ack);

            return _events.Execute(
                FlashOperationState.LastPacket,
                x => x.Item1.ExecuteAsync(x.Item2, timeout, cancellationToken),
                (port, operation));
        }

        private Task<bool> TryClose(IPort port)
        {
            return _events.Execute(
                FlashOperationState.ClosePort,
                async x =>
                {
                    // Closing uses CancellationToken.None, so it runs even if the caller has
                    // cancelled.
                    await x.CloseAsync(CancellationToken.None).ConfigureAwait(false);
                    return true;
                },
                port);
        }

        private Task<bool> TryWaitForPortArrival(
            IPort port,
            Device device,
            CancellationToken cancellationToken)
        {
            return _events.Execute(
                FlashOperationState.WaitForRestart,
                async x =>
                {
                    // Exceptions, cancellation included, are caught here, so this step reports
                    // Failed rather than Error.
                    try
                    {
                        // After a fixed 5 s pause, WaitForDeviceAsync is given the device found at
                        // the start, where the first call passed null.
                        await Task.Delay(5000, x.Item3).ConfigureAwait(false);
                        return await WaitForDeviceOperator.WaitForDeviceAsync(
                                x.Item1,
                                x.Item2,
                                x.Item3)
                            .ConfigureAwait(false) != null;
                    }
                    catch
                    {
                        return false;
                    }
                },
                (port, device, cancellationToken));
        }

        private Task<bool> TryFinishBlueNrgFlashing(
            IPort port,
            int timeout,
            CancellationToken cancellationToken)
        {
            return _events.Execute(
                FlashOperationState.WaitForRestart,
                async x =>
                {
                    // Reported under the WaitForRestart state, the same state as the port-arrival
                    // step it replaces for BlueNRG.
                    var operation = new FinishBlueNrgFlashingOperation(_container);
                    var result = await x.ExecuteAsync(operation, timeout, cancellationToken).ConfigureAwait(false);
                    return result == FinishBlueNrgFlashingOperation.Result.Ok;
                },
                port);
        }

        /**
         * Methods
         */
        public override async Task<bool> TryExecute(IPort port, int timeout, CancellationToken cancellationToken)
        {
            try
            {
                _events.RaiseStarted();
                if (await TryOpen(port).ConfigureAwait(false) == false)
                {
                    return false;
                }
                // Exceptions from this wait are not wrapped by Execute; they leave TryExecute
                // after the finally block has run.
                var device = await WaitForDeviceOperator.WaitForDeviceAsync(port, null, cancellationToken).ConfigureAwait(false);
                if (device == null)
                {
                    return false;
                }
                // Recording the detected type on the port steers packet building and the boot
                // commands that are chosen by type.
                port.SetDeviceType(device.Type);
                if (await TryCreatePackets(port).ConfigureAwait(false) == false)
                {
                    return false;
                }
                if (_flashType == FlashType.BlueNrgFirmware)
                {
                    if (await TryEnterBlueNrgBootMode(port, -1, cancellationToken).ConfigureAwait(false) == false)
                    {
                        return false;
                    }
                }
                else
                {
                    if (await TryEnterBootMode(port, -1, cancellationToken).ConfigureAwait(false) == false)
                    {
                        return false;
                    }
                }
                if (await TryTransmitHeader(port, -1, cancellationToken).ConfigureAwait(false) == false)
                {
                    return false;
                }
                if (await TryTransmitData(port, -1, cancellationToken).ConfigureAwait(false) == false)
                {
                    return false;
                }
                if (await TryTransmitEndOfTransmission(port, -1, cancellationToken).ConfigureAwait(false) == false)
                {
                    return false;
                }
                if (await TryTransmitLastPacket(port, -1, cancellationToken).ConfigureAwait(false) == false)
                {
                    return false;
                }
                if(_flashType == FlashType.BlueNrgFirmware)
                {
                    if (await TryFinishBlueNrgFlashing(port, 1, cancellationToken).ConfigureAwait(false) == false)
                    {
                        return false;
                    }
                }
                else
                {
                    if (await TryClose(port).ConfigureAwait(false) == false)
                    {
                        return false;
                    }
                    if (await TryWaitForPortArrival(port, device, cancellationToken).ConfigureAwait(false) == false)
                    {
                        return false;
                    }
                }
                return true;
            }
            finally
            {
                // Runs on every exit, including early false returns and exceptions, so the port is
                // closed and Finished is raised once per call.
                await port.CloseAsync(CancellationToken.None).ConfigureAwait(false);
                _events.RaiseFinished();
            }
        }
    }
}
