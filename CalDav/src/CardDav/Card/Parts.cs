/*
 * Plain data holders for the parts of a contact card (name, organization, e-mail, phone, postal
 * and web entries), a flag set of telephone types, and non-generic collections that build and keep
 * those entries. Each collection's Add creates the entry from its arguments, appends it and
 * returns it. Callers therefore keep insertion order and can edit the returned object in place.
 * The vCard parser and writer fill and read these collections, turning TYPE lists into flag bits
 * and back by the position of each name in fixed name arrays.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CardDav.Card
{
    /// <summary>
    /// TEL types as bits. The composite slots are their parts: WorkVoice = Work|Voice,
    /// HomeFAX = Home|Fax, WorkFAX = Work|Fax, OtherFAX = Other|Fax, OtherNumber = Other|Voice.
    /// </summary>
    [Flags]
    public enum PhoneNumberType_enum
    {
        /// <summary>
        /// Zero means no TYPE name matched; the writer then emits the TEL line without a TYPE
        /// parameter.
        /// </summary>
        NotSpecified = 0,
        /// <summary>
        /// Each single bit sits at the index of its name in the vCard PhoneTypes array (PREF index
        /// 0, VOICE index 1, up to VIDEO index 14), so reordering or inserting members changes how
        /// TEL types are read and written.
        /// </summary>
        Pref = 1,
        Voice = 2,
        Fax = 4,
        Cell = 8,
        Home = 16,
        Work = 32,
        Other = 64,
        Pager = 128,
        Car = 256,
        ISDN = 512,
        Radio = 1024,
        Telex = 2048,
        MainNumber = 4096,
        Msg = 8192,
        Video = 16384,
        /// <summary>
        /// A TEL line with TYPE=WORK,VOICE parses to 32|2 = 34, which is this value; writing it
        /// back gives TYPE=VOICE,WORK, in bit order.
        /// </summary>
        WorkVoice = Work | Voice,
        HomeFAX = Home | Fax,
        WorkFAX = Work | Fax,
        OtherFAX = Other | Fax,
        OtherNumber = Other | Voice
    }

    public class Name
    {
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public string AdditionalNames { get; set; }
        public string HonorificPerfix { get; set; }
        public string HonorificSuffix { get; set; }

        /// <summary>
        /// Puts the whole string into LastName and leaves the other four parts empty; the writer
        /// falls back to Name("") when a card has no Name.
        /// </summary>
        public Name(string name) : this(name, "", "", "", "")
        {
        }

        /// <summary>
        /// Parameters follow the order of the structured N value (last, first, additional, prefix,
        /// suffix), which is the order in which the parser passes its five parts.
        /// </summary>
        public Name(string lastName, string firstName, string additionalNames, string prefix, string suffix)
        {
            LastName = lastName;
            FirstName = firstName;
            AdditionalNames = additionalNames;
            HonorificPerfix = prefix;
            HonorificSuffix = suffix;
        }
    }

    public class Organization
    {
        public string OrganizationName { get; set; }
        public string Department { get; set; }

        /// <summary>
        /// Either part may be null; the writer leaves out the ORG line only when both are null or
        /// empty.
        /// </summary>
        public Organization(string organizationName, string department)
        {
            OrganizationName = organizationName;
            Department = department;
        }
    }

    public class EmailAddress
    {
        public EmailAddressType_enum EmailType { get; set; }
        public string Email { get; set; }
    }

    public class PhoneNumber
    {
        public PhoneNumberType_enum NumberType { get; set; }
        public string Number { get; set; }
    }

    public class DeliveryAddress
    {
        public DeliveryAddressType_enum AddressType { get; set; }
        public string PostOfficeAddress { get; set; }
        public string ExtendedAddress { get; set; }
        public string Street { get; set; }
        public string Locality { get; set; }
        public string Region { get; set; }
        public string PostalCode { get; set; }
        public string Country { get; set; }
    }

    public class WebAddress
    {
        /// <summary>
        /// Its bits follow the position of names in the vCard WebTypes array: HOME is bit 0 and
        /// PREF is bit 4.
        /// </summary>
        public WebAddressType_enum NumberType { get; set; }
        public string Address { get; set; }
    }

    /// <summary>
    /// The card's addresses in the order they were read or added.
    /// </summary>
    public class EmailAddressCollection : CollectionBase
    {
        /// <summary>
        /// Read-only; entries only enter List through Add, so the cast always finds an
        /// EmailAddress.
        /// </summary>
        public EmailAddress this[int index]
        {
            get { return (EmailAddress)List[index]; }
        }

        public EmailAddress Add(EmailAddressType_enum type, string email)
        {
            var address = new EmailAddress { EmailType = type, Email = email };
            List.Add(address);
            return address;
        }
    }

    public class PhoneNumberCollection : CollectionBase
    {
        public PhoneNumber Add(PhoneNumberType_enum type, string number)
        {
            var phone = new PhoneNumber { NumberType = type, Number = number };
            List.Add(phone);
            return phone;
        }
    }

    public class DeliveryAddressCollection : CollectionBase
    {
        public DeliveryAddress Add(DeliveryAddressType_enum type, string postOfficeAddress, string extendedAddress, string street,
                                   string locality, string region, string postalCode, string country)
        {
            var address = new DeliveryAddress
            {
                AddressType = type,
                PostOfficeAddress = postOfficeAddress,
                ExtendedAddress = extendedAddress,
                Street = street,
                Locality = locality,
                Region = region,
                PostalCode = postalCode,
                Country = country
            };
            List.Add(address);
            return address;
        }
    }

    public class WebAddressCollection : CollectionBase
    {
        /// <summary>
        /// A lazy typed view over the stored entries; calling Remove while enumerating it changes
        /// the underlying list and makes the enumeration throw.
        /// </summary>
        public IEnumerable<WebAddress> Source
        {
            get { return List.Cast<WebAddress>(); }
        }

        public WebAddress Add(WebAddressType_enum type, string address)
        {
            var web = new WebAddress { NumberType = type, Address = address };
            List.Add(web);
            return web;
        }

        /// <summary>
        /// Matches by reference, because WebAddress does not override Equals; CollectionBase throws
        /// ArgumentException when the instance is not in the list.
        /// </summary>
        public void Remove(WebAddress address)
        {
            List.Remove(address);
        }
    }
}
