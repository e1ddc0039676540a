namespace IxvaBex
{
    public enum LogLevelEnum
    {
        debug,
        info,
        error
    }
}
