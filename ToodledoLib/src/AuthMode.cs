namespace ToodledoLib
{
    /// <summary>
    /// The way to authorize the program to work with Toodledo.
    /// </summary>
    public enum AuthMode
    {
        /// <summary>
        /// Use the builtin mode, where an Internet Explorer browser frame is popped up.
        /// </summary>
        InternetExplorer = 0,
        /// <summary>
        /// Use the native mode, where a page is popped into the default browser, and we listen on localhost for the result.
        /// </summary>
        Native
    }
}
