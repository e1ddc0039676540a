namespace IxvaBex
{
    /// <summary>
    /// Commands sent to the service over the pipe; None is the zero value.
    /// </summary>
    public enum PipeCommand
    {
        None,
        Connect,
        Close,
        Open,
        Shutdown,
        Status
    }
}
