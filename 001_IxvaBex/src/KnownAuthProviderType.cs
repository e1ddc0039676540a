namespace IxvaBex
{
    /// <summary>
    /// Sign-in providers; the names are the keys of a request's additionalData, and the order is
    /// the order the chooser lists them in.
    /// </summary>
    public enum KnownAuthProviderType
    {
        unknown,
        userpass,
        openid_connect
    }
}
