namespace IxvaBex
{
    /// <summary>
    /// The status words the service sends (matched without regard to case).
    /// </summary>
    public enum HIPServiceStatus
    {
        starting,
        running
    }
}
