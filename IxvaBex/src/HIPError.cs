namespace IxvaBex
{
    /// <summary>
    /// Members take implicit values from 0, so default(HIPError) is None.
    /// </summary>
    public enum HIPError
    {
        None,
        UnexpectedStatus,
        BadJson,
        NoVirtualDevice
    } // end enum HIPError
} // end namespace IxvaBex
