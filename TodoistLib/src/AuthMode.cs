namespace TodoistLib
{
    /// <summary>
    /// Chooses how sign-in is done: through an Internet Explorer window or through the native flow.
    /// </summary>
    public enum AuthMode
    {
        InternetExplorer,
        Native,
        // The name the add-in passes for the embedded window.
        Web = InternetExplorer
    }
}
