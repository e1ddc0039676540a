namespace IxvaBex
{
    /// <summary>
    /// Handles an activation link; a second start hands its link to the running instance through
    /// it.
    /// </summary>
    public interface IUriHandler
    {
        bool HandleUri(string uriStr, bool restartedElevated);
    }
}
