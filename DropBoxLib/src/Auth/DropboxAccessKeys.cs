/*
 * Shared mutable app settings; REDIRECT is both the listener prefix and the redirect_uri, and
 * CLIENT_ID/CLIENT_SECRET authenticate the token exchange.
 */
namespace DropBoxLib.Auth
{
    public class DropboxAccessKeys
    {
        public static string CLIENT_ID = "YOUR_DROPBOX_APP_KEY";
        public static string CLIENT_SECRET = "YOUR_DROPBOX_APP_SECRET";
        public static string SCOPE = "data:read_write,project:delete,data:delete";
        public static string REDIRECT = "http://localhost:8094/auth/";
    }
}
