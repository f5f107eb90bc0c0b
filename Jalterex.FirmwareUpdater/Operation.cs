/*
 * Base for port operations: each subclass implements TryExecute, which takes a port, a timeout and
 * a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    public abstract class Operation<TResult>
        : IOperation<TResult>
    {
        /**
         * Methods
         */
        public abstract Task<TResult> TryExecute(IPort port, int timeout, CancellationToken cancellationToken);
    }
}
