namespace ToodledoLib
{
    /// <summary>
    /// allows an external method for authenticating.
    /// </summary>
    public interface IToodledoAuthenticator
    {
        /// <summary>
        /// gets a code from an external location.
        /// </summary>
        /// <returns></returns>
        string GetAuth();
    }
}
