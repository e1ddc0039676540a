namespace IxvaBex
{
    /// <summary>
    /// Sign-in providers; the names are the keys of a request's additionalData. The chooser lists
    /// them in the order the service sends them.
    /// </summary>
    public enum KnownAuthProviderType
    {
        unknown,
        userpass,
        openid_connect
    }
}
