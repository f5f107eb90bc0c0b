/*
 * Contract for a device link. It is opened by address and then reads or writes raw byte ranges and
 * whole commands. Responses can be read up to a closing byte sequence or by protocol and command
 * ids. Close releases the link, and Connected reports whether it is open.
 */
using Configurator.Shared.Functional;

namespace SerialPortWrapper
{
    public interface ILink
    {
        string Address { get; }
        bool LinkCreated { get; }

        bool Connected { get; }
        Stream Stream { get; }
        LinkType LinkType { get; }

        Task<Result> OpenAsync(string address, CancellationToken cancellationToken);

        void Close();
        Task<int> ReadAsync(byte[] array, int offset, int count, CancellationToken cancellationToken);
        Task<Maybe<Response>> ReadAsync(CancellationToken cancellationToken, byte[] expectedEnd = null);
        Task<Maybe<Response>> ReadAsync(byte[] protocolId, byte[] commandId, CancellationToken cancellationToken);
        Task<bool> WriteAsync(byte[] array, int offset, int count, CancellationToken cancellationToken);
        Task<Result> WriteAsync(ICommand command, CancellationToken cancellationToken);
    }
}
