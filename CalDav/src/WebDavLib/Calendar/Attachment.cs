/*
 * Holds one attachment's parameters as Deserialize reads them and ToString writes them.
 * Deserialize copies every incoming parameter into Parameters, decodes the value into URI, and
 * lifts SIZE, FILENAME, MANAGED-ID and FMTTYPE into fields. ToString formats those four through
 * Common.FormatParameters and strips any leading ';'.
 */
using System.Collections.Specialized;
using CalDav;

namespace WebDavLib.Calendar
{
    public class Attachment : IHasParameters
    {
        public string Filename;
        public string FormatType = "multipart/form-data";
        public string ManagedId;
        public NameValueCollection Parameters;
        public long Size;
        public string URI;

        public NameValueCollection GetParameters()
        {
            return null;
        }

        public void Deserialize(string value, NameValueCollection parameters)
        {
            Parameters = new NameValueCollection();
            foreach (var key in parameters.Keys)
            {
                Parameters.Add((string)key, parameters[(string) key]);
            }
            URI = Common.Decode(value);
            // Convert.ToInt32 turns a missing SIZE (null) into 0; a non-numeric SIZE throws
            // FormatException.
            Size = System.Convert.ToInt32(parameters["SIZE"]);
            Filename = parameters["FILENAME"];
            ManagedId = parameters["MANAGED-ID"];
            // A missing FMTTYPE sets this to null, replacing the field's default.
            FormatType = parameters["FMTTYPE"];
        }

        public override string ToString()
        {
            return Common.FormatParameters(new NameValueCollection {
                    { "SIZE", Size.ToString() },
                    { "FILENAME", Filename },
                    { "MANAGED-ID", ManagedId },
                    { "FMTTYPE", FormatType },
                }, true).TrimStart(';');
        }
    }
}
