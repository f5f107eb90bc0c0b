using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    /// <summary>
    /// A step run against a port.
    /// </summary>
    public interface IOperation<TResult>
    {
        Task<TResult> TryExecute(IPort port, int timeout, CancellationToken cancellationToken);
    }
}
