using System;

namespace Jalterex.FirmwareUpdater.Events
{
    /// <summary>
    /// Reports the progress of an update: Started and Finished around it, and for each step Start,
    /// then Completed, Failed or Error; Progress counts the data packets sent.
    /// </summary>
    public sealed class FlashOperationEvents
    {
        public event Action Started;
        public event Action<FlashOperationState> Start;
        public event Action<FlashOperationState> Completed;
        public event Action<FlashOperationState> Failed;
        public event Action<FlashOperationState, Exception> Error;
        /// <summary>
        /// The state, the index of the packet just sent (from 0) and the number of data packets.
        /// </summary>
        public event Action<FlashOperationState, int, int> Progress;
        public event Action Finished;

        internal void RaiseStarted() => Started?.Invoke();
        internal void RaiseStart(FlashOperationState state) => Start?.Invoke(state);
        internal void RaiseCompleted(FlashOperationState state) => Completed?.Invoke(state);
        internal void RaiseFailed(FlashOperationState state) => Failed?.Invoke(state);
        internal void RaiseError(FlashOperationState state, Exception error) => Error?.Invoke(state, error);
        internal void RaiseProgress(FlashOperationState state, int index, int count) => Progress?.Invoke(state, index, count);
        internal void RaiseFinished() => Finished?.Invoke();
    }
}
