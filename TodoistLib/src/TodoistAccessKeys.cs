namespace TodoistLib
{
    /// <summary>
    /// The application's registration with Todoist. Keys are static and mutable, so every
    /// instance shares one value.
    /// </summary>
    public class TodoistAccessKeys
    {
        public static string CLIENT_ID = "YOUR_CLIENT_ID";
        public static string CLIENT_SECRET = "YOUR_CLIENT_SECRET";
        public static string SCOPE = "data:read_write,project:delete,data:delete";
        /// <summary>
        /// Must equal the listener prefix in NativeServiceCodeReceiver and the registered redirect
        /// URI.
        /// </summary>
        public static string REDIRECT = "http://localhost:8094/auth/";
    }
}
