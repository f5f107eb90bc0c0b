/*
 * Wraps one flashing step so that its outcome is reported through the events object. Start is
 * raised first, then Completed for true, Failed for false, or Error when the step throws. Both
 * overloads behave the same way; the generic one passes a value supplied by the caller into the
 * step.
 */
using System;
using System.Threading.Tasks;
using Jalterex.FirmwareUpdater.Events;

namespace Jalterex.FirmwareUpdater
{
    internal static class FlashOperationEventsExecute
    {
        public static async Task<bool> Execute(
            this FlashOperationEvents events,
            FlashOperationState state,
            Func<Task<bool>> execute)
        {
            events.RaiseStart(state);
            try
            {
                var success = await execute().ConfigureAwait(false);
                if (success == true)
                {
                    events.RaiseCompleted(state);
                }
                else
                {
                    events.RaiseFailed(state);
                }
                return success;
            }
            catch (Exception error)
            {
                // Any exception from the step, cancellation included, is reported as an error and
                // returned as false instead of being rethrown.
                events.RaiseError(state, error);
                return false;
            }
        }

        public static async Task<bool> Execute<T>(
            this FlashOperationEvents events,
            FlashOperationState state,
            Func<T, Task<bool>> execute,
            T parameters)
        {
            events.RaiseStart(state);
            try
            {
                var success = await execute(parameters).ConfigureAwait(false);
                if (success == true)
                {
                    events.RaiseCompleted(state);
                }
                else
                {
                    events.RaiseFailed(state);
                }
                return success;
            }
            catch (Exception error)
            {
                events.RaiseError(state, error);
                return false;
            }
        }
    }
}
