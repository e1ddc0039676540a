namespace IxvaBex
{
    /// <summary>
    /// The result the service confirms a reply with.
    /// </summary>
    public enum GUIErrorCode
    {
        OperationSuccess,
        PendingAccept,
        ProvisioningErrorNoConfig,
        ProvisioningErrorMisc
    }
}
