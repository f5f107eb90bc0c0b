namespace Jalterex.FirmwareUpdater.Events
{
    /// <summary>
    /// The steps of an update, in the order they run.
    /// </summary>
    public enum FlashOperationState
    {
        OpenPort,
        CreatePackets,
        EnterBootMode,
        Header,
        Transmit,
        EndOfTransmission,
        LastPacket,
        ClosePort,
        WaitForRestart
    }
}
