/*
 * Holds the client ID and client secret as public, mutable static strings.
 */
namespace WunderlistLib
{
    public class WunderlistAccessKeys
    {
        public WunderlistAccessKeys(){}
        
        public static string CLIENT_ID = "YOUR_CLIENT_ID";
        public static string CLIENT_SECRET = "YOUR_CLIENT_SECRET";
    }
}
