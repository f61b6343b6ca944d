using System.Xml.Serialization;
using System.Windows.Forms;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObjectCache;

namespace WunderlistLib
{
    public enum AuthMode 
    { 
        InternetExplorer, 
        Native,
        // The name the add-in passes for the embedded sign-in window.
        Account = InternetExplorer
    }
    
    internal delegate void CloseWindowHandler();
    
    /// <summary>
    /// An implementation returns the sign-in result as a string.
    /// </summary>
    public interface IWunderlistAuthenticator { string GetAuth(); }
}
