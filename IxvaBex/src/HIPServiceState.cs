namespace IxvaBex
{
    /// <summary>
    /// The service's numeric tunnel state.
    /// </summary>
    public enum HIPServiceState
    {
        closed = 0,
        open = 1
    }
}
