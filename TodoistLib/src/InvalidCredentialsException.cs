namespace TodoistLib
{
    /// <summary>
    /// Raised when the service refuses the stored access token, so the account has to sign in
    /// again.
    /// </summary>
    public class InvalidCredentialsException : TodoistException
    {
        public InvalidCredentialsException(string message) : base(message) { }
    }
}
