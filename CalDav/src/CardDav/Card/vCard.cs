/*
 * Holds one contact or group card and converts it to and from text. Parsing unfolds the text,
 * splits each line into group, name, parameters and value, and keeps the lines between BEGIN and
 * END. Once every line is read, lines of a labelled group go whole into Items, and the other lines
 * map to properties, typed collections or Items. Writing walks the properties in a fixed order and
 * turns type bits back into TYPE lists by their position in the shared name arrays. It then writes
 * Items, giving each labelled entry a new item group.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using CalDav;

namespace CardDav.Card
{
    /// <summary>
    /// A contact or group card. Parse reads vCard 2.1/3.0/4.0 text (LF or CRLF, folded); ToString
    /// writes vCard 3.0. Lines the card does not map, and lines in an Apple item group with an
    /// X-ABLabel, are kept in Items. The server identity (ID, HREF, eTag) travels in the text as
    /// X-DAV-ID, X-DAV-HREF and X-DAV-ETAG, so cards rebuilt from cached text keep it (WebDavClient
    /// leaves these lines out of what it sends).
    /// </summary>
    public class vCard
    {
        public enum vCardGender
        {
            unknown,
            male,
            female
        }

        public string ID { get; set; }
        public string HREF { get; set; }
        public string eTag { get; set; }
        public string UID { get; set; }
        public string Version { get; set; }
        public string FormattedName { get; set; }
        public Name Name { get; set; }
        public string NickName { get; set; }
        public Organization Organization { get; set; }
        public string Title { get; set; }
        public string Role { get; set; }
        public string NoteText { get; set; }
        public DateTime? BirthDate { get; set; }
        public DateTime? Anniversary { get; set; }
        public string Spouse { get; set; }
        public string IMAddress { get; set; }
        public vCardGender Gender { get; set; }
        public string PhoneticFirstName { get; set; }
        public string PhoneticLastName { get; set; }
        /// <summary>
        /// Comma-separated category names.
        /// </summary>
        public string Categories { get; set; }
        /// <summary>
        /// Created once in the constructor and never replaced, so a second Parse on the same card
        /// appends after what the first one added.
        /// </summary>
        public EmailAddressCollection EmailAddresses { get; private set; }
        public PhoneNumberCollection PhoneNumbers { get; private set; }
        public DeliveryAddressCollection Addresses { get; private set; }
        public WebAddressCollection WebAddresses { get; private set; }
        public ItemCollection Items { get; private set; }

        /// <summary>
        /// The Photo setter clears both fields before embedding; when both are set, ToString writes
        /// only the data.
        /// </summary>
        string _photoData;
        string _photoUri;

        /// <summary>
        /// Index i of each array is bit i of the matching type value (see Bits and Types); this
        /// shared order is the only link between the text names and the enum values.
        /// </summary>
        static readonly string[] PhoneTypes = { "PREF", "VOICE", "FAX", "CELL", "HOME", "WORK", "OTHER", "PAGER", "CAR", "ISDN", "RADIO", "TELEX", "MAIN", "MSG", "VIDEO" };
        static readonly string[] AddressTypes = { "PREF", "DOM", "INTL", "POSTAL", "PARCEL", "HOME", "WORK", "OTHER" };
        static readonly string[] WebTypes = { "HOME", "WORK", "OTHER", "EMAIL", "PREF" };
        static readonly string[] EmailTypes = { "PREF", "INTERNET", "X400" };
        /// <summary>
        /// Name of the Items entries that list the members of a group card.
        /// </summary>
        const string MemberName = "X-ADDRESSBOOKSERVER-MEMBER";

        public vCard()
        {
            // Parse overwrites this with the text's VERSION, but ToString always writes 3.0,
            // whatever Version holds.
            Version = "3.0";
            // An empty Organization rather than null, so callers can set its parts directly; the
            // writer skips ORG while both parts are empty.
            Organization = new Organization(null, null);
            EmailAddresses = new EmailAddressCollection();
            PhoneNumbers = new PhoneNumberCollection();
            Addresses = new DeliveryAddressCollection();
            WebAddresses = new WebAddressCollection();
            Items = new ItemCollection();
        }

        /// <summary>
        /// Only the first BEGIN:VCARD to END:VCARD block is read; text before it and after its END
        /// is ignored.
        /// </summary>
        public static vCard FromString(string text)
        {
            var card = new vCard();
            card.Parse(new StringReader(text));
            return card;
        }

        #region photo

        public bool HasPhoto
        {
            get { return !string.IsNullOrEmpty(_photoData) || !string.IsNullOrEmpty(_photoUri); }
        }

        /// <summary>
        /// The photo's URL, or "" when the photo is embedded in the card (or there is none).
        /// </summary>
        public string GetPhotoUri()
        {
            return _photoUri ?? "";
        }

        /// <summary>
        /// The embedded photo; setting one embeds it as JPEG.
        /// </summary>
        public Image Photo
        {
            get
            {
                if (string.IsNullOrEmpty(_photoData))
                {
                    return null;
                }
                // Decodes the base64 text again on every read and returns a new Image; the stream
                // stays open because an Image made by FromStream keeps reading from it.
                return Image.FromStream(new MemoryStream(Convert.FromBase64String(_photoData)));
            }
            set
            {
                // Clearing the URI first means any assignment drops a photo URL; assigning null
                // removes the photo entirely.
                _photoUri = null;
                _photoData = null;
                if (value != null)
                {
                    using (var ms = new MemoryStream())
                    {
                        // Re-encoded as JPEG whatever the source format, which matches the
                        // TYPE=JPEG that ToString writes.
                        value.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                        _photoData = Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
        }

        #endregion

        #region groups

        /// <summary>
        /// The UIDs of the members of a group card (X-ADDRESSBOOKSERVER-MEMBER:urn:uuid:UID).
        /// </summary>
        public List<string> GetGroupMembers()
        {
            // Values without the urn:uuid: prefix are taken as the UID itself; duplicate member
            // entries give duplicate UIDs.
            return Items.Where(x => x.Name == MemberName).Select(x => MemberUid(x.Value)).ToList();
        }

        public bool IsGroupMember(vCard card)
        {
            // The test uses the list's default string equality, which is ordinal and
            // case-sensitive, after the prefix is stripped.
            return card != null && GetGroupMembers().Contains(card.UID);
        }

        /// <summary>
        /// True when the card was not a member yet and has been added.
        /// </summary>
        public bool AddGroupMember(vCard card)
        {
            // Cards without a UID are refused, so no member line with an empty urn is added; the
            // membership test prevents duplicates.
            if (card == null || string.IsNullOrEmpty(card.UID) || IsGroupMember(card))
            {
                return false;
            }
            // Stored with the urn:uuid: prefix, which MemberUid strips again when members are read
            // back.
            Items.Add(MemberName, null, "urn:uuid:" + card.UID);
            return true;
        }

        /// <summary>
        /// True when the card was a member and has been removed.
        /// </summary>
        public bool RemoveGroupMember(vCard card)
        {
            // The query is turned into a list before anything is removed, so Items is not changed
            // while it is still being enumerated; every entry for the UID is removed, and a null
            // card matches nothing.
            var items = Items.Where(x => x.Name == MemberName && card != null && MemberUid(x.Value) == card.UID).ToList();
            items.ForEach(x => Items.Remove(x));
            return items.Any();
        }

        static string MemberUid(string value)
        {
            // The prefix test ignores case, and 9 is the length of "urn:uuid:". For example,
            // "URN:UUID:abc" gives "abc", and "abc" stays "abc".
            return value.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase) ? value.Substring(9) : value;
        }

        #endregion

        #region parse

        public void Parse(TextReader rdr)
        {
            var lines = Common.Unfold(rdr.ReadToEnd());
            // Labels are keyed by group name and ignore case, so item1 and ITEM1 share a label; a
            // later X-ABLABEL for the same group replaces the earlier one.
            var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var parsed = new List<Tuple<string, string, NameValueCollection, string>>();
            bool inCard = false;
            foreach (var line in lines)
            {
                string group, name, value;
                NameValueCollection parameters;
                Common.ParseLine(line, out group, out name, out parameters, out value);
                // The value test ignores case and surrounding spaces, but the property name is
                // compared exactly.
                if (name == "BEGIN" && string.Compare(value.Trim(), "VCARD", true) == 0)
                {
                    inCard = true;
                }
                else if (name == "END" && string.Compare(value.Trim(), "VCARD", true) == 0)
                {
                    // Stops at the first END:VCARD, so a second card in the same text is not read.
                    break;
                }
                else if (inCard && name == "X-ABLABEL" && group != null)
                {
                    labels[group] = Common.Decode(value);
                }
                else if (inCard)
                {
                    parsed.Add(Tuple.Create(group, name, parameters, value));
                }
            }
            // Dispatch waits until every line is read because a group's X-ABLABEL may come after
            // the lines it labels.
            foreach (var p in parsed)
            {
                string label;
                if (p.Item1 != null && labels.TryGetValue(p.Item1, out label))
                {
                    // Labelled lines bypass ReadProperty, so a labelled TEL or EMAIL stays in
                    // Items and never appears in PhoneNumbers or EmailAddresses; its group name is
                    // dropped, and ToString writes it under a new item number with the same label.
                    Items.Add(p.Item2, Common.FormatParameters(p.Item3, false).TrimStart(';'), p.Item4, label);
                }
                else
                {
                    // A grouped line without a label is read like an ungrouped one, and its group
                    // name is lost.
                    ReadProperty(p.Item2, p.Item3, p.Item4);
                }
            }
        }

        void ReadProperty(string name, NameValueCollection parameters, string value)
        {
            // Builds the upper-cased set of TYPE names and adds PREF when a PREF parameter is
            // present. For example, TYPE="work,voice";PREF=1 gives {WORK, VOICE, PREF}.
            // NameValueCollection returns repeated keys comma-joined, so several TYPE entries
            // split the same way.
            var types = new HashSet<string>(((parameters["TYPE"] ?? "") + "," + (parameters["PREF"] != null ? "PREF" : ""))
                .ToUpperInvariant().Split(',').Select(x => x.Trim().Trim('"')).Where(x => x.Length > 0));
            switch (name)
            {
                case "VERSION": Version = value; break;
                case "UID": UID = value; break;
                case "FN": FormattedName = Common.Decode(value); break;
                case "N":
                    // Missing trailing parts are padded with empty strings, so N:Doe;John gives
                    // LastName Doe, FirstName John and three empty parts; parts beyond the fifth
                    // are ignored.
                    var n = Structured(value, 5);
                    Name = new Name(n[0], n[1], n[2], n[3], n[4]);
                    break;
                case "NICKNAME": NickName = Common.Decode(value); break;
                case "ORG":
                    var org = Structured(value, 2);
                    Organization = new Organization(org[0], org[1]);
                    break;
                case "TITLE": Title = Common.Decode(value); break;
                case "ROLE": Role = Common.Decode(value); break;
                case "NOTE": NoteText = Common.Decode(value); break;
                case "BDAY": BirthDate = ReadDate(value); break;
                case "ANNIVERSARY":
                case "X-ANNIVERSARY": Anniversary = ReadDate(value); break;
                case "GENDER":
                case "X-GENDER":
                    // Only the first letter counts: F or Female gives female, M gives male, and
                    // anything else, including an empty value, gives unknown.
                    var g = value.Trim().ToUpperInvariant();
                    Gender = g.StartsWith("F") ? vCardGender.female : g.StartsWith("M") ? vCardGender.male : vCardGender.unknown;
                    break;
                case "X-SPOUSE": Spouse = Common.Decode(value); break;
                case "IMPP": IMAddress = Common.Decode(value); break;
                case "X-PHONETIC-FIRST-NAME": PhoneticFirstName = Common.Decode(value); break;
                case "X-PHONETIC-LAST-NAME": PhoneticLastName = Common.Decode(value); break;
                // The value is split on unescaped commas, each name is decoded, and the names are
                // rejoined with plain commas.
                case "CATEGORIES": Categories = string.Join(",", Common.SplitEscaped(value, ',').Select(Common.Decode)); break;
                case "EMAIL":
                    EmailAddresses.Add((EmailAddressType_enum)Bits(types, EmailTypes), Common.Decode(value));
                    break;
                case "TEL":
                    // The tel: prefix is removed with a case-sensitive test, and the number is
                    // stored without decoding.
                    PhoneNumbers.Add((PhoneNumberType_enum)Bits(types, PhoneTypes), value.StartsWith("tel:") ? value.Substring(4) : value);
                    break;
                case "ADR":
                    var adr = Structured(value, 7);
                    Addresses.Add((DeliveryAddressType_enum)Bits(types, AddressTypes),
                                  adr[0], adr[1], adr[2], adr[3], adr[4], adr[5], adr[6]);
                    break;
                case "URL":
                    WebAddresses.Add((WebAddressType_enum)Bits(types, WebTypes), value);
                    break;
                case "PHOTO":
                    var encoding = (parameters["ENCODING"] ?? "").ToUpperInvariant();
                    // Inline data marked ENCODING=B or BASE64 is stored exactly as it appears.
                    if (encoding == "B" || encoding == "BASE64")
                    {
                        _photoData = value;
                    }
                    else if (value.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                    {
                        // A data: URI keeps only what follows the first comma, so
                        // data:image/png;base64,XYZ keeps XYZ; the media type is dropped, and the
                        // Photo getter reads the rest as base64.
                        _photoData = value.Substring(value.IndexOf(',') + 1);
                    }
                    else
                    {
                        // Any other value, including a VALUE=uri line, becomes the photo URL; a
                        // later PHOTO line of the same kind overwrites an earlier one.
                        _photoUri = value;
                    }
                    break;
                case "X-DAV-ID": ID = value; break;
                case "X-DAV-HREF": HREF = value; break;
                case "X-DAV-ETAG": eTag = value; break;
                // Dropped instead of kept in Items, so rewritten text has no PRODID or REV line.
                case "PRODID":
                case "REV":
                    break;
                default:
                    // Unknown properties keep their raw value and re-serialised parameters; the
                    // leading ';' is trimmed because ToString adds its own separator before the
                    // parameters.
                    Items.Add(name, Common.FormatParameters(parameters, false).TrimStart(';'), value);
                    break;
            }
        }

        /// <summary>
        /// Bit i of the result is set when the i-th name is among the types; the name lists follow
        /// the bit order of the type enums.
        /// </summary>
        static int Bits(HashSet<string> types, string[] names)
        {
            // Example: the set {WORK, VOICE} against PhoneTypes has VOICE at index 1 and WORK at
            // index 5, giving 2|32 = 34. Names that are not in the array are ignored.
            int bits = 0;
            for (int i = 0; i < names.Length; i++)
            {
                if (types.Contains(names[i]))
                {
                    bits |= 1 << i;
                }
            }
            return bits;
        }

        static string[] Structured(string value, int count)
        {
            // Splits on unescaped semicolons and decodes each part; padding to count lets callers
            // index without range checks, and extra parts are kept but unused.
            var parts = Common.SplitEscaped(value, ';').Select(Common.Decode).ToList();
            while (parts.Count < count)
            {
                parts.Add("");
            }
            return parts.ToArray();
        }

        static DateTime? ReadDate(string value)
        {
            // Only the leading date is read, so 1985-04-12T10:00:00Z gives 12 April 1985 with no
            // time and an unspecified kind. Shorter forms, such as --0412 with no year, give null.
            value = value.Trim();
            DateTime date;
            foreach (var format in new[] { "yyyy-MM-dd", "yyyyMMdd" })
            {
                if (value.Length >= format.Length &&
                    DateTime.TryParseExact(value.Substring(0, format.Length), format, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                {
                    return date;
                }
            }
            return null;
        }

        #endregion

        #region write

        /// <summary>
        /// The card as vCard 3.0 text, CRLF line ends, folded.
        /// </summary>
        public override string ToString()
        {
            // FN and N are always written, even when empty, while UID and every optional property
            // appear only when they have a value.
            var w = new StringWriter();
            Write(w, "BEGIN", null, "VCARD");
            // Always 3.0, never the parsed Version.
            Write(w, "VERSION", null, "3.0");
            Write(w, "UID", null, UID);
            Common.WriteLine(w, "FN", null, Common.Encode(FormattedName ?? ""));
            var name = Name ?? new Name("");
            Common.WriteLine(w, "N", null, string.Join(";", new[] { name.LastName, name.FirstName, name.AdditionalNames, name.HonorificPerfix, name.HonorificSuffix }.Select(Common.Encode)));
            WriteText(w, "NICKNAME", NickName);
            if (Organization != null && (!string.IsNullOrEmpty(Organization.OrganizationName) || !string.IsNullOrEmpty(Organization.Department)))
            {
                Write(w, "ORG", null, Common.Encode(Organization.OrganizationName ?? "") + ";" + Common.Encode(Organization.Department ?? ""));
            }
            WriteText(w, "TITLE", Title);
            WriteText(w, "ROLE", Role);
            // Written as yyyy-MM-dd, the first format ReadDate tries, so a written date reads back
            // as the same day.
            if (BirthDate.HasValue) Write(w, "BDAY", null, BirthDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            if (Anniversary.HasValue) Write(w, "X-ANNIVERSARY", null, Anniversary.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            // Written as Female or Male, which the parser maps back through the first letter.
            if (Gender != vCardGender.unknown) Write(w, "X-GENDER", null, Gender == vCardGender.female ? "Female" : "Male");
            WriteText(w, "X-SPOUSE", Spouse);
            WriteText(w, "IMPP", IMAddress);
            WriteText(w, "X-PHONETIC-FIRST-NAME", PhoneticFirstName);
            WriteText(w, "X-PHONETIC-LAST-NAME", PhoneticLastName);
            if (!string.IsNullOrEmpty(Categories))
            {
                // Split on plain commas, then trimmed and encoded, and names that encode to
                // nothing are dropped, so " a , ,b" becomes "a,b".
                Write(w, "CATEGORIES", null, string.Join(",", Categories.Split(',').Select(x => Common.Encode(x.Trim())).Where(x => x.Length > 0)));
            }
            WriteText(w, "NOTE", NoteText);
            foreach (EmailAddress email in EmailAddresses)
            {
                if (!string.IsNullOrEmpty(email.Email))
                    Write(w, "EMAIL", Types((int)email.EmailType, EmailTypes, "INTERNET"), Common.Encode(email.Email));
            }
            foreach (PhoneNumber phone in PhoneNumbers)
            {
                if (!string.IsNullOrEmpty(phone.Number))
                    Write(w, "TEL", Types((int)phone.NumberType, PhoneTypes, null), phone.Number);
            }
            foreach (DeliveryAddress adr in Addresses)
            {
                // Address lines are written even when every part is empty; null parts become empty
                // components.
                Write(w, "ADR", Types((int)adr.AddressType, AddressTypes, null), string.Join(";", new[] { adr.PostOfficeAddress, adr.ExtendedAddress, adr.Street, adr.Locality, adr.Region, adr.PostalCode, adr.Country }.Select(x => Common.Encode(x ?? ""))));
            }
            foreach (WebAddress web in WebAddresses)
            {
                if (!string.IsNullOrEmpty(web.Address))
                    Write(w, "URL", Types((int)web.NumberType, WebTypes, null), web.Address);
            }
            // Embedded data takes precedence over a URL when both are set.
            if (!string.IsNullOrEmpty(_photoData))
            {
                Write(w, "PHOTO", new NameValueCollection { { "ENCODING", "b" }, { "TYPE", "JPEG" } }, _photoData);
            }
            else if (!string.IsNullOrEmpty(_photoUri))
            {
                Write(w, "PHOTO", new NameValueCollection { { "VALUE", "uri" } }, _photoUri);
            }
            // Labelled items get new group numbers item1, item2 and so on, in Items order. Two
            // lines that shared a group when read therefore get separate groups here, each with
            // its own copy of the label.
            int group = 0;
            foreach (var item in Items)
            {
                var line = (item.Parameters ?? "") == "" ? item.Name : item.Name + ";" + item.Parameters;
                if (item.Label != null)
                {
                    group++;
                    // The raw line is passed through Fold because Common.WriteLine takes the name
                    // and the value separately.
                    w.Write(Fold("item" + group + "." + line + ":" + item.Value));
                    w.Write(Fold("item" + group + ".X-ABLabel:" + Common.Encode(item.Label)));
                }
                else
                {
                    w.Write(Fold(line + ":" + item.Value));
                }
            }
            // The server identity lines come last, just before END, and only when set.
            Write(w, "X-DAV-ID", null, ID);
            Write(w, "X-DAV-HREF", null, HREF);
            Write(w, "X-DAV-ETAG", null, eTag);
            Write(w, "END", null, "VCARD");
            return w.ToString();
        }

        static string Fold(string line)
        {
            var w = new StringWriter();
            // Splits at the first colon, so a colon in a parameter value would cut the name part
            // short; colons inside the value, such as in a URL, stay whole.
            int colon = line.IndexOf(':');
            Common.WriteLine(w, line.Substring(0, colon), null, line.Substring(colon + 1));
            return w.ToString();
        }

        static void Write(TextWriter w, string name, NameValueCollection parameters, string value)
        {
            // A null or empty value writes nothing, which is how optional properties are left out.
            if (!string.IsNullOrEmpty(value))
            {
                Common.WriteLine(w, name, parameters, value);
            }
        }

        static void WriteText(TextWriter w, string name, string value)
        {
            Write(w, name, null, Common.Encode(value));
        }

        /// <summary>
        /// TYPE=A,B for the set bits, in the order of names; extra is always written first.
        /// </summary>
        static NameValueCollection Types(int bits, string[] names, string extra)
        {
            var types = new List<string>();
            if (extra != null)
            {
                types.Add(extra);
            }
            // Example: bits 34 with PhoneTypes give TYPE=VOICE,WORK; bits 0 with no extra give an
            // empty collection and no TYPE parameter.
            for (int i = 0; i < names.Length; i++)
            {
                if ((bits & (1 << i)) != 0 && !types.Contains(names[i]))
                {
                    types.Add(names[i]);
                }
            }
            var parameters = new NameValueCollection();
            if (types.Any())
            {
                parameters["TYPE"] = string.Join(",", types);
            }
            return parameters;
        }

        #endregion
    }
}
