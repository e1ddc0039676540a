namespace IxvaBex
{
    /// <summary>
    /// The service's state as the tray shows it.
    /// </summary>
    public enum HIPStatus
    {
        None,
        WaitingForService,
        CanCommunicate,
        DisableCommunication,
        Error
    }
}
