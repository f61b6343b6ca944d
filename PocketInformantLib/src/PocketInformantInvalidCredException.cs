namespace PocketInformantLib
{
    /// <summary>
    /// Raised when the service refuses the username and password.
    /// </summary>
    public class PocketInformantInvalidCredException : PIInvalidCredentials
    {
        public PocketInformantInvalidCredException() : base("Invalid Pocket Informant username or password.") { }
    }
}
