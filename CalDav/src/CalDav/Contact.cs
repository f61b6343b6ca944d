/*
 * Converts an ORGANIZER or ATTENDEE line to and from a Contact. Deserialize takes the mailto value
 * and the line's parameters, moves the known parameters into properties and keeps the rest in
 * Parameters. GetParameters rebuilds the full set for Serialize, which the owning event calls with
 * the property name.
 */
using System.Collections.Specialized;
using System.IO;

namespace CalDav
{
    /// <summary>
    /// An ORGANIZER or ATTENDEE. MailTo is the address of the "mailto:" value; Email is the EMAIL
    /// parameter when there is one, else the same address. Parameters holds the others.
    /// </summary>
    public class Contact : IHasParameters
    {
        public string CommonName { get; set; }
        public string Email { get; set; }
        public string MailTo { get; set; }
        public string CuType { get; set; }
        public string Role { get; set; }
        public string ParticipantStatus { get; set; }
        public bool? Rsvp { get; set; }
        public NameValueCollection Parameters { get; set; }

        public Contact()
        {
            Parameters = new NameValueCollection();
        }

        public Contact(System.Net.Mail.MailAddress address) : this()
        {
            // An empty display name is stored as null rather than as an empty string.
            CommonName = string.IsNullOrEmpty(address.DisplayName) ? null : address.DisplayName;
            Email = address.Address;
            MailTo = address.Address;
        }

        public NameValueCollection GetParameters()
        {
            var parameters = new NameValueCollection
            {
                { "CN", CommonName },
                { "CUTYPE", CuType },
                { "ROLE", Role },
                { "PARTSTAT", ParticipantStatus },
                { "RSVP", Rsvp.HasValue ? (Rsvp.Value ? "TRUE" : "FALSE") : null },
            };
            // EMAIL is added only when it differs from the mailto address, ignoring case, so an
            // address that differs only in letter case adds nothing.
            if (!string.IsNullOrEmpty(Email) && string.Compare(Email, MailTo, true) != 0)
            {
                parameters["EMAIL"] = Email;
            }
            if (Parameters != null)
            {
                // NameValueCollection.Add merges rather than replaces, so a key present in both
                // collections ends up with both values joined by a comma.
                parameters.Add(Parameters);
            }
            return parameters;
        }

        public void Deserialize(string value, NameValueCollection parameters)
        {
            // Parameters is reset first, so reading a second line does not mix in the first line's
            // leftovers.
            Parameters = new NameValueCollection();
            // Seven is the length of "mailto:". The prefix is matched without case, and a value
            // without it is kept whole.
            MailTo = value.StartsWith("mailto:", System.StringComparison.OrdinalIgnoreCase) ? value.Substring(7) : value;
            // Email starts equal to the address and changes only if an EMAIL parameter follows.
            Email = MailTo;
            foreach (string key in parameters.Keys)
            {
                var v = parameters[key];
                switch (key)
                {
                    case "CN": CommonName = v; break;
                    case "CUTYPE": CuType = v; break;
                    case "ROLE": Role = v; break;
                    case "PARTSTAT": ParticipantStatus = v; break;
                    // Any value other than TRUE, in any case, reads as false rather than as unset.
                    case "RSVP": Rsvp = string.Compare(v, "TRUE", true) == 0; break;
                    case "EMAIL": Email = v; break;
                    // The switch compares names with case, so a lower-case "cn" is kept in
                    // Parameters rather than read as CommonName.
                    default: Parameters[key] = v; break;
                }
            }
        }

        internal void Serialize(TextWriter wrtr, string name)
        {
            // MailTo is preferred, and Email is used only when MailTo is null.
            Common.WriteLine(wrtr, name, GetParameters(), "mailto:" + (MailTo ?? Email));
        }
    }
}
