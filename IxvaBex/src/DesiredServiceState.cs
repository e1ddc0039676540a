namespace IxvaBex
{
    public enum DesiredServiceState
    {
        Any,
        Run,
        Stop
    }
}
