/*
 * Contract for any object that produces an authentication string through GetAuth.
 */
namespace TodoistLib
{
    public interface ITodoistAuthenticator
    {
        string GetAuth();
    }
}
