// Stand-in for Google.Apis.PeopleService.v1 (generated client, not served): Person, ContactGroup and the request and
// response shapes with Google's JSON names, and the People, OtherContacts and ContactGroups calls the project makes,
// run on the stand-in account (Store.cs). Photos are kept as files beside the account and named by file: URLs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Google.Apis.PeopleService.v1.Data;
using Google.Apis.Services;
using Google.Apis.StandIn;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.PeopleService.v1.Data
{
    public class Person
    {
        [JsonProperty("resourceName")] public virtual string ResourceName { get; set; }
        [JsonProperty("etag")] public virtual string ETag { get; set; }
        [JsonProperty("metadata")] public virtual PersonMetadata Metadata { get; set; }
        [JsonProperty("addresses")] public virtual IList<Address> Addresses { get; set; }
        [JsonProperty("ageRanges")] public virtual IList<AgeRangeType> AgeRanges { get; set; }
        [JsonProperty("biographies")] public virtual IList<Biography> Biographies { get; set; }
        [JsonProperty("birthdays")] public virtual IList<Birthday> Birthdays { get; set; }
        [JsonProperty("braggingRights")] public virtual IList<BraggingRights> BraggingRights { get; set; }
        [JsonProperty("calendarUrls")] public virtual IList<CalendarUrl> CalendarUrls { get; set; }
        [JsonProperty("coverPhotos")] public virtual IList<CoverPhoto> CoverPhotos { get; set; }
        [JsonProperty("emailAddresses")] public virtual IList<EmailAddress> EmailAddresses { get; set; }
        [JsonProperty("events")] public virtual IList<Event> Events { get; set; }
        [JsonProperty("externalIds")] public virtual IList<ExternalId> ExternalIds { get; set; }
        [JsonProperty("fileAses")] public virtual IList<FileAs> FileAses { get; set; }
        [JsonProperty("genders")] public virtual IList<Gender> Genders { get; set; }
        [JsonProperty("imClients")] public virtual IList<ImClient> ImClients { get; set; }
        [JsonProperty("interests")] public virtual IList<Interest> Interests { get; set; }
        [JsonProperty("locales")] public virtual IList<Locale> Locales { get; set; }
        [JsonProperty("memberships")] public virtual IList<Membership> Memberships { get; set; }
        [JsonProperty("miscKeywords")] public virtual IList<MiscKeyword> MiscKeywords { get; set; }
        [JsonProperty("names")] public virtual IList<Name> Names { get; set; }
        [JsonProperty("nicknames")] public virtual IList<Nickname> Nicknames { get; set; }
        [JsonProperty("occupations")] public virtual IList<Occupation> Occupations { get; set; }
        [JsonProperty("organizations")] public virtual IList<Organization> Organizations { get; set; }
        [JsonProperty("phoneNumbers")] public virtual IList<PhoneNumber> PhoneNumbers { get; set; }
        [JsonProperty("photos")] public virtual IList<Photo> Photos { get; set; }
        [JsonProperty("relations")] public virtual IList<Relation> Relations { get; set; }
        [JsonProperty("relationshipInterests")] public virtual IList<RelationshipInterest> RelationshipInterests { get; set; }
        [JsonProperty("relationshipStatuses")] public virtual IList<RelationshipStatus> RelationshipStatuses { get; set; }
        [JsonProperty("residences")] public virtual IList<Residence> Residences { get; set; }
        [JsonProperty("sipAddresses")] public virtual IList<SipAddress> SipAddresses { get; set; }
        [JsonProperty("skills")] public virtual IList<Skill> Skills { get; set; }
        [JsonProperty("taglines")] public virtual IList<Tagline> Taglines { get; set; }
        [JsonProperty("urls")] public virtual IList<Url> Urls { get; set; }
        [JsonProperty("userDefined")] public virtual IList<UserDefined> UserDefined { get; set; }
    }

    public class PersonMetadata
    {
        [JsonProperty("sources")] public virtual IList<Source> Sources { get; set; }
        [JsonProperty("deleted")] public virtual bool? Deleted { get; set; }
    }

    public class Source
    {
        [JsonProperty("type")] public virtual string Type { get; set; }
        [JsonProperty("id")] public virtual string Id { get; set; }
        [JsonProperty("etag")] public virtual string ETag { get; set; }
        [JsonProperty("updateTime")] public virtual string UpdateTimeRaw { get; set; }
        [JsonIgnore] public virtual DateTimeOffset? UpdateTimeDateTimeOffset { get => Utilities.GetDateTimeOffsetFromString(UpdateTimeRaw); set => UpdateTimeRaw = Utilities.GetStringFromDateTimeOffset(value); }
    }

    public class FieldMetadata
    {
        [JsonProperty("primary")] public virtual bool? Primary { get; set; }
        [JsonProperty("source")] public virtual Source Source { get; set; }
    }

    public class Date
    {
        [JsonProperty("year")] public virtual int? Year { get; set; }
        [JsonProperty("month")] public virtual int? Month { get; set; }
        [JsonProperty("day")] public virtual int? Day { get; set; }
    }

    /// <summary>Fields that are one value with a type (the shape most person fields share).</summary>
    public class Name
    {
        [JsonProperty("metadata")] public virtual FieldMetadata Metadata { get; set; }
        [JsonProperty("displayName")] public virtual string DisplayName { get; set; }
        [JsonProperty("givenName")] public virtual string GivenName { get; set; }
        [JsonProperty("familyName")] public virtual string FamilyName { get; set; }
        [JsonProperty("middleName")] public virtual string MiddleName { get; set; }
        [JsonProperty("honorificPrefix")] public virtual string HonorificPrefix { get; set; }
        [JsonProperty("honorificSuffix")] public virtual string HonorificSuffix { get; set; }
        [JsonProperty("phoneticGivenName")] public virtual string PhoneticGivenName { get; set; }
        [JsonProperty("phoneticFamilyName")] public virtual string PhoneticFamilyName { get; set; }
    }

    public class EmailAddress
    {
        [JsonProperty("metadata")] public virtual FieldMetadata Metadata { get; set; }
        [JsonProperty("value")] public virtual string Value { get; set; }
        [JsonProperty("type")] public virtual string Type { get; set; }
        [JsonProperty("formattedType")] public virtual string FormattedType { get; set; }
        [JsonProperty("displayName")] public virtual string DisplayName { get; set; }
    }

    public class PhoneNumber
    {
        [JsonProperty("metadata")] public virtual FieldMetadata Metadata { get; set; }
        [JsonProperty("value")] public virtual string Value { get; set; }
        [JsonProperty("type")] public virtual string Type { get; set; }
        [JsonProperty("formattedType")] public virtual string FormattedType { get; set; }
    }

    public class Address
    {
        [JsonProperty("metadata")] public virtual FieldMetadata Metadata { get; set; }
        [JsonProperty("formattedValue")] public virtual string FormattedValue { get; set; }
        [JsonProperty("type")] public virtual string Type { get; set; }
        [JsonProperty("formattedType")] public virtual string FormattedType { get; set; }
        [JsonProperty("poBox")] public virtual string PoBox { get; set; }
        [JsonProperty("streetAddress")] public virtual string StreetAddress { get; set; }
        [JsonProperty("city")] public virtual string City { get; set; }
        [JsonProperty("region")] public virtual string Region { get; set; }
        [JsonProperty("postalCode")] public virtual string PostalCode { get; set; }
        [JsonProperty("country")] public virtual string Country { get; set; }
    }

    public class Organization
    {
        [JsonProperty("metadata")] public virtual FieldMetadata Metadata { get; set; }
        [JsonProperty("type")] public virtual string Type { get; set; }
        [JsonProperty("formattedType")] public virtual string FormattedType { get; set; }
        [JsonProperty("name")] public virtual string Name { get; set; }
        [JsonProperty("phoneticName")] public virtual string PhoneticName { get; set; }
        [JsonProperty("department")] public virtual string Department { get; set; }
        [JsonProperty("title")] public virtual string Title { get; set; }
        [JsonProperty("location")] public virtual string Location { get; set; }
        [JsonProperty("current")] public virtual bool? Current { get; set; }
    }

    public class Birthday
    {
        [JsonProperty("metadata")] public virtual FieldMetadata Metadata { get; set; }
        [JsonProperty("date")] public virtual Date Date { get; set; }
        [JsonProperty("text")] public virtual string Text { get; set; }
    }

    public class Event
    {
        [JsonProperty("metadata")] public virtual FieldMetadata Metadata { get; set; }
        [JsonProperty("date")] public virtual Date Date { get; set; }
        [JsonProperty("type")] public virtual string Type { get; set; }
        [JsonProperty("formattedType")] public virtual string FormattedType { get; set; }
    }

    public class Membership
    {
        [JsonProperty("metadata")] public virtual FieldMetadata Metadata { get; set; }
        [JsonProperty("contactGroupMembership")] public virtual ContactGroupMembership ContactGroupMembership { get; set; }
        [JsonProperty("domainMembership")] public virtual DomainMembership DomainMembership { get; set; }
    }

    public class ContactGroupMembership
    {
        [JsonProperty("contactGroupResourceName")] public virtual string ContactGroupResourceName { get; set; }
        public virtual string ETag { get; set; }
    }

    public class DomainMembership
    {
        [JsonProperty("inViewerDomain")] public virtual bool? InViewerDomain { get; set; }
    }

    public class ImClient
    {
        [JsonProperty("metadata")] public virtual FieldMetadata Metadata { get; set; }
        [JsonProperty("username")] public virtual string Username { get; set; }
        [JsonProperty("type")] public virtual string Type { get; set; }
        [JsonProperty("formattedType")] public virtual string FormattedType { get; set; }
        [JsonProperty("protocol")] public virtual string Protocol { get; set; }
    }

    public class Relation
    {
        [JsonProperty("metadata")] public virtual FieldMetadata Metadata { get; set; }
        [JsonProperty("person")] public virtual string Person { get; set; }
        [JsonProperty("type")] public virtual string Type { get; set; }
        [JsonProperty("formattedType")] public virtual string FormattedType { get; set; }
    }

    public class UserDefined
    {
        [JsonProperty("metadata")] public virtual FieldMetadata Metadata { get; set; }
        [JsonProperty("key")] public virtual string Key { get; set; }
        [JsonProperty("value")] public virtual string Value { get; set; }
    }

    public class Photo
    {
        [JsonProperty("metadata")] public virtual FieldMetadata Metadata { get; set; }
        [JsonProperty("url")] public virtual string Url { get; set; }
    }

    public class CoverPhoto
    {
        [JsonProperty("metadata")] public virtual FieldMetadata Metadata { get; set; }
        [JsonProperty("url")] public virtual string Url { get; set; }
    }

    public class AgeRangeType
    {
        [JsonProperty("metadata")] public virtual FieldMetadata Metadata { get; set; }
    }

    /// <summary>The person fields that hold one value (and maybe a type).</summary>
    public class ValueField
    {
        [JsonProperty("metadata")] public virtual FieldMetadata Metadata { get; set; }
        [JsonProperty("value")] public virtual string Value { get; set; }
    }
    public class TypedValueField : ValueField
    {
        [JsonProperty("type")] public virtual string Type { get; set; }
        [JsonProperty("formattedType")] public virtual string FormattedType { get; set; }
    }
    public class Biography : ValueField { [JsonProperty("contentType")] public virtual string ContentType { get; set; } }
    public class BraggingRights : ValueField { }
    public class FileAs : ValueField { }
    public class Gender : ValueField { [JsonProperty("formattedValue")] public virtual string FormattedValue { get; set; } [JsonProperty("addressMeAs")] public virtual string AddressMeAs { get; set; } }
    public class Interest : ValueField { }
    public class Locale : ValueField { }
    public class Nickname : ValueField { [JsonProperty("type")] public virtual string Type { get; set; } }
    public class Occupation : ValueField { }
    public class RelationshipInterest : ValueField { [JsonProperty("formattedValue")] public virtual string FormattedValue { get; set; } }
    public class RelationshipStatus : ValueField { [JsonProperty("formattedValue")] public virtual string FormattedValue { get; set; } }
    public class Residence : ValueField { [JsonProperty("current")] public virtual bool? Current { get; set; } }
    public class Skill : ValueField { }
    public class Tagline : ValueField { }
    public class CalendarUrl : TypedValueField { [JsonProperty("url")] public virtual string Url { get; set; } }
    public class ExternalId : TypedValueField { }
    public class MiscKeyword : TypedValueField { }
    public class SipAddress : TypedValueField { }
    public class Url : TypedValueField { }

    public class ContactGroup
    {
        [JsonProperty("resourceName")] public virtual string ResourceName { get; set; }
        [JsonProperty("etag")] public virtual string ETag { get; set; }
        [JsonProperty("metadata")] public virtual ContactGroupMetadata Metadata { get; set; }
        [JsonProperty("groupType")] public virtual string GroupType { get; set; }
        [JsonProperty("name")] public virtual string Name { get; set; }
        [JsonProperty("formattedName")] public virtual string FormattedName { get; set; }
    }

    public class ContactGroupMetadata
    {
        [JsonProperty("deleted")] public virtual bool? Deleted { get; set; }
        [JsonProperty("updateTime")] public virtual string UpdateTimeRaw { get; set; }
        [JsonIgnore] public virtual DateTimeOffset? UpdateTimeDateTimeOffset { get => Utilities.GetDateTimeOffsetFromString(UpdateTimeRaw); set => UpdateTimeRaw = Utilities.GetStringFromDateTimeOffset(value); }
        public virtual string ETag { get; set; }
    }

    public class Status
    {
        [JsonProperty("code")] public virtual int? Code { get; set; }
        [JsonProperty("message")] public virtual string Message { get; set; }
    }

    public class Empty { }

    public class PersonResponse
    {
        [JsonProperty("httpStatusCode")] public virtual int? HttpStatusCode { get; set; }
        [JsonProperty("person")] public virtual Person Person { get; set; }
        [JsonProperty("status")] public virtual Status Status { get; set; }
    }

    public class ListConnectionsResponse
    {
        [JsonProperty("connections")] public virtual IList<Person> Connections { get; set; }
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
        [JsonProperty("nextSyncToken")] public virtual string NextSyncToken { get; set; }
    }

    public class ListOtherContactsResponse
    {
        [JsonProperty("otherContacts")] public virtual IList<Person> OtherContacts { get; set; }
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
        [JsonProperty("nextSyncToken")] public virtual string NextSyncToken { get; set; }
    }

    public class ListDirectoryPeopleResponse
    {
        [JsonProperty("people")] public virtual IList<Person> People { get; set; }
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
        [JsonProperty("nextSyncToken")] public virtual string NextSyncToken { get; set; }
    }

    public class ListContactGroupsResponse
    {
        [JsonProperty("contactGroups")] public virtual IList<ContactGroup> ContactGroups { get; set; }
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
        [JsonProperty("nextSyncToken")] public virtual string NextSyncToken { get; set; }
    }

    public class CreateContactGroupRequest
    {
        [JsonProperty("contactGroup")] public virtual ContactGroup ContactGroup { get; set; }
    }

    public class UpdateContactGroupRequest
    {
        [JsonProperty("contactGroup")] public virtual ContactGroup ContactGroup { get; set; }
    }

    public class ModifyContactGroupMembersRequest
    {
        [JsonProperty("resourceNamesToAdd")] public virtual IList<string> ResourceNamesToAdd { get; set; }
        [JsonProperty("resourceNamesToRemove")] public virtual IList<string> ResourceNamesToRemove { get; set; }
    }

    public class ModifyContactGroupMembersResponse { }

    public class ContactToCreate
    {
        [JsonProperty("contactPerson")] public virtual Person ContactPerson { get; set; }
        public virtual string ETag { get; set; }
    }

    public class BatchCreateContactsRequest
    {
        [JsonProperty("contacts")] public virtual IList<ContactToCreate> Contacts { get; set; }
        [JsonProperty("readMask")] public virtual object ReadMask { get; set; }
        [JsonProperty("sources")] public virtual IList<string> Sources { get; set; }
    }

    public class BatchCreateContactsResponse
    {
        [JsonProperty("createdPeople")] public virtual IList<PersonResponse> CreatedPeople { get; set; }
    }

    public class BatchUpdateContactsRequest
    {
        [JsonProperty("contacts")] public virtual IDictionary<string, Person> Contacts { get; set; }
        [JsonProperty("updateMask")] public virtual object UpdateMask { get; set; }
        [JsonProperty("readMask")] public virtual object ReadMask { get; set; }
    }

    public class BatchUpdateContactsResponse
    {
        [JsonProperty("updateResult")] public virtual IDictionary<string, PersonResponse> UpdateResult { get; set; }
    }

    public class BatchDeleteContactsRequest
    {
        [JsonProperty("resourceNames")] public virtual IList<string> ResourceNames { get; set; }
    }

    public class UpdateContactPhotoRequest
    {
        [JsonProperty("photoBytes")] public virtual string PhotoBytes { get; set; }
        [JsonProperty("personFields")] public virtual object PersonFields { get; set; }
        [JsonProperty("sources")] public virtual IList<string> Sources { get; set; }
        public virtual string ETag { get; set; }
    }

    public class UpdateContactPhotoResponse
    {
        [JsonProperty("person")] public virtual Person Person { get; set; }
    }

    public class DeleteContactPhotoResponse
    {
        [JsonProperty("person")] public virtual Person Person { get; set; }
    }
}

namespace Google.Apis.PeopleService.v1
{
    public class PeopleServiceService : StandInService
    {
        public PeopleServiceService(BaseClientService.Initializer initializer) : base(initializer, "people", "")
        {
            People = new PeopleResource(this);
            OtherContacts = new OtherContactsResource(this);
            ContactGroups = new ContactGroupsResource(this);
        }

        public class Scope
        {
            public static string Contacts = "https://www.googleapis.com/auth/contacts";
            public static string ContactsOtherReadonly = "https://www.googleapis.com/auth/contacts.other.readonly";
            public static string DirectoryReadonly = "https://www.googleapis.com/auth/directory.readonly";
        }

        public virtual PeopleResource People { get; }
        public virtual OtherContactsResource OtherContacts { get; }
        public virtual ContactGroupsResource ContactGroups { get; }

        /// <summary>
        /// Accounts here get only these three system groups. The real service also keeps groups
        /// such as friends, family, coworkers, chatBuddies and blocked, so a list of contact groups
        /// here is shorter than a real one.
        /// </summary>
        static readonly string[] SystemGroups = { "myContacts", "starred", "all" };

        /// <summary>Every account has the system groups.</summary>
        internal static void EnsureGroups(Account account)
        {
            if (account.Groups.Count > 0) return;
            foreach (var name in SystemGroups)
            {
                var seq = account.Next();
                account.Groups["contactGroups/" + name] = new Rec<ContactGroup>
                {
                    Seq = seq,
                    Item = new ContactGroup
                    {
                        ResourceName = "contactGroups/" + name, Name = name, GroupType = "SYSTEM_CONTACT_GROUP", ETag = account.ETag(seq),
                        FormattedName = name == "myContacts" ? "My Contacts" : name == "starred" ? "Starred" : "All Contacts",
                        Metadata = new ContactGroupMetadata { UpdateTimeDateTimeOffset = DateTimeOffset.UtcNow }
                    }
                };
            }
        }

        internal static GoogleApiException Expired(IClientService service) =>
            Store.Error(service, HttpStatusCode.BadRequest, "Sync token is expired. Clear local cache and retry call without the sync token.");

        /// <summary>A list read with or without a sync token: a full one gives the live items, an incremental one every
        /// change since the token (deleted people only as a deleted mark).</summary>
        internal static List<Person> Changes(Account account, Dictionary<string, Rec<Person>> people, string syncToken, IClientService service)
        {
            if (syncToken == null)
                return people.Values.Where(x => x.Item.Metadata?.Deleted != true).OrderBy(x => x.Seq).Select(x => x.Item).ToList();
            var since = Store.ParseToken(account, syncToken, () => Expired(service));
            return people.Values.Where(x => x.Seq > since).OrderBy(x => x.Seq).Select(x => x.Item.Metadata?.Deleted == true
                ? new Person { ResourceName = x.Item.ResourceName, ETag = x.Item.ETag, Metadata = x.Item.Metadata } : x.Item).ToList();
        }

        internal static Person Find(Account account, string resourceName, IClientService service)
        {
            if (resourceName == null || !account.People.TryGetValue(resourceName, out var rec) || rec.Item.Metadata?.Deleted == true)
                throw Store.Error(service, HttpStatusCode.NotFound, "Requested entity was not found.");
            return rec.Item;
        }

        /// <summary>Stores a new or changed contact with its etag, source and update time as the API reports them.</summary>
        internal static Person Save(Account account, Person person, string resourceName)
        {
            EnsureGroups(account);
            var seq = account.Next();
            var id = resourceName?.Substring(resourceName.IndexOf('/') + 1) ?? "c" + Store.NewId(18);
            account.People.TryGetValue("people/" + id, out var old);
            person.ResourceName = "people/" + id;
            person.ETag = account.ETag(seq);
            person.Photos = old?.Item.Photos;
            person.Metadata = new PersonMetadata
            {
                Sources = new List<Source> { new Source { Type = "CONTACT", Id = id, ETag = account.ETag(seq), UpdateTimeDateTimeOffset = DateTimeOffset.UtcNow } }
            };
            if (person.Names != null)
                foreach (var name in person.Names)
                {
                    var parts = new[] { name.HonorificPrefix, name.GivenName, name.MiddleName, name.FamilyName, name.HonorificSuffix }.Where(x => !string.IsNullOrEmpty(x));
                    name.DisplayName = parts.Any() ? string.Join(" ", parts) : null;
                }
            // Every field value carries its metadata as the API reports it: its source, the first one primary.
            var json = Newtonsoft.Json.Linq.JObject.FromObject(person);
            foreach (var list in json.Properties().Select(x => x.Value).OfType<Newtonsoft.Json.Linq.JArray>())
                for (int i = 0; i < list.Count; i++)
                {
                    var field = list[i] as Newtonsoft.Json.Linq.JObject;
                    if (field == null) continue;
                    var metadata = field["metadata"] as Newtonsoft.Json.Linq.JObject ?? new Newtonsoft.Json.Linq.JObject();
                    if (metadata["primary"] == null || metadata["primary"].Type == Newtonsoft.Json.Linq.JTokenType.Null) metadata["primary"] = i == 0;
                    metadata["source"] = new Newtonsoft.Json.Linq.JObject { ["type"] = "CONTACT", ["id"] = id };
                    field["metadata"] = metadata;
                }
            person = json.ToObject<Person>();
            var memberships = (person.Memberships ?? new List<Membership>()).Where(x => x.ContactGroupMembership?.ContactGroupResourceName != null).ToList();
            memberships.RemoveAll(x => !account.Groups.ContainsKey(x.ContactGroupMembership.ContactGroupResourceName) || account.Groups[x.ContactGroupMembership.ContactGroupResourceName].Item.Metadata?.Deleted == true);
            if (!memberships.Any(x => x.ContactGroupMembership.ContactGroupResourceName == "contactGroups/myContacts"))
                memberships.Add(new Membership { ContactGroupMembership = new ContactGroupMembership { ContactGroupResourceName = "contactGroups/myContacts" } });
            person.Memberships = memberships;
            account.People[person.ResourceName] = new Rec<Person> { Seq = seq, Item = person };
            return person;
        }

        internal static void Delete(Account account, string resourceName, IClientService service)
        {
            var person = Find(account, resourceName, service);
            var seq = account.Next();
            person.ETag = account.ETag(seq);
            person.Metadata.Deleted = true;
            account.People[resourceName].Seq = seq;
        }

        internal static string PhotoFile(Account account, string resourceName) =>
            Path.Combine(Store.Folder, "photos", Path.GetFileNameWithoutExtension(Store.PathOf(account.User)), resourceName.Replace('/', '_'), "photo.jpg");
    }

    public class PeopleResource
    {
        readonly IClientService service;
        public PeopleResource(IClientService service)
        {
            this.service = service;
            Connections = new ConnectionsResource(service);
        }

        public virtual ConnectionsResource Connections { get; }

        public virtual ListDirectoryPeopleRequest ListDirectoryPeople() => new ListDirectoryPeopleRequest(service);
        public virtual CreateContactRequest CreateContact(Person body) => new CreateContactRequest(service, body);
        public virtual UpdateContactRequest UpdateContact(Person body, string resourceName) => new UpdateContactRequest(service, body, resourceName);
        public virtual DeleteContactRequest DeleteContact(string resourceName) => new DeleteContactRequest(service, resourceName);
        public virtual BatchCreateContactsRequest BatchCreateContacts(Data.BatchCreateContactsRequest body) => new BatchCreateContactsRequest(service, body);
        public virtual BatchUpdateContactsRequest BatchUpdateContacts(Data.BatchUpdateContactsRequest body) => new BatchUpdateContactsRequest(service, body);
        public virtual BatchDeleteContactsRequest BatchDeleteContacts(Data.BatchDeleteContactsRequest body) => new BatchDeleteContactsRequest(service, body);
        public virtual UpdateContactPhotoRequest UpdateContactPhoto(Data.UpdateContactPhotoRequest body, string resourceName) => new UpdateContactPhotoRequest(service, body, resourceName);
        public virtual DeleteContactPhotoRequest DeleteContactPhoto(string resourceName) => new DeleteContactPhotoRequest(service, resourceName);

        public class ConnectionsResource
        {
            readonly IClientService service;
            public ConnectionsResource(IClientService service) { this.service = service; }

            public virtual ListRequest List(string resourceName) => new ListRequest(service, resourceName);

            public class ListRequest : StandInRequest<ListConnectionsResponse>
            {
                public ListRequest(IClientService service, string resourceName) : base(service, "list", "GET", "v1/{+resourceName}/connections") { }
                public virtual string PersonFields { get; set; }
                public virtual bool? RequestSyncToken { get; set; }
                public virtual string SyncToken { get; set; }
                public virtual string PageToken { get; set; }

                /// <summary>
                /// PersonFields is never read. Every stored field comes back whatever the mask
                /// says. The real connections.list rejects a call with no personFields and returns
                /// only the fields it names.
                /// </summary>
                protected override ListConnectionsResponse Run(Account account)
                {
                    PeopleServiceService.EnsureGroups(account);
                    var all = PeopleServiceService.Changes(account, account.People, SyncToken, Service);
                    var items = Store.Page(all, PageToken, 100, out string next);
                    return new ListConnectionsResponse { Connections = items, NextPageToken = next, NextSyncToken = next == null && RequestSyncToken == true ? account.Seq.ToString() : null };
                }
            }
        }

        public class ListDirectoryPeopleRequest : StandInRequest<ListDirectoryPeopleResponse>
        {
            public ListDirectoryPeopleRequest(IClientService service) : base(service, "listDirectoryPeople", "GET", "v1/people:listDirectoryPeople") { }
            public enum SourcesEnum { DIRECTORYSOURCETYPEUNSPECIFIED, DIRECTORYSOURCETYPEDOMAINCONTACT, DIRECTORYSOURCETYPEDOMAINPROFILE }
            public enum MergeSourcesEnum { DIRECTORYMERGESOURCETYPEUNSPECIFIED, DIRECTORYMERGESOURCETYPECONTACT }
            public virtual string ReadMask { get; set; }
            public virtual bool? RequestSyncToken { get; set; }
            public virtual string SyncToken { get; set; }
            public virtual string PageToken { get; set; }
            public virtual SourcesEnum? Sources { get; set; }
            public virtual MergeSourcesEnum? MergeSources { get; set; }

            /// <summary>
            /// ReadMask and Sources are ignored here, and all of account.Directory is returned. The
            /// real listDirectoryPeople requires both and filters by them.
            /// </summary>
            protected override ListDirectoryPeopleResponse Run(Account account)
            {
                var all = PeopleServiceService.Changes(account, account.Directory, SyncToken, Service);
                var items = Store.Page(all, PageToken, 100, out string next);
                return new ListDirectoryPeopleResponse { People = items, NextPageToken = next, NextSyncToken = next == null && RequestSyncToken == true ? account.Seq.ToString() : null };
            }
        }

        public class CreateContactRequest : StandInRequest<Person>
        {
            readonly Person body;
            public CreateContactRequest(IClientService service, Person body) : base(service, "createContact", "POST", "v1/people:createContact") { this.body = body; }

            protected override Person Run(Account account) => PeopleServiceService.Save(account, Store.Clone(body), null);
        }

        public class UpdateContactRequest : StandInRequest<Person>
        {
            readonly Person body;
            readonly string resourceName;
            public UpdateContactRequest(IClientService service, Person body, string resourceName) : base(service, "updateContact", "PATCH", "v1/{+resourceName}:updateContact") { this.body = body; this.resourceName = resourceName; }
            public virtual object UpdatePersonFields { get; set; }

            /// <summary>
            /// UpdatePersonFields and the body's etag are never read. The whole stored contact
            /// except its photos is replaced by the body. The real updateContact requires
            /// updatePersonFields, changes only those fields, and fails with 400 when the etag is
            /// not the contact's current one, so stale-etag handling cannot be exercised against
            /// this stub.
            /// </summary>
            protected override Person Run(Account account)
            {
                PeopleServiceService.Find(account, resourceName, Service);
                return PeopleServiceService.Save(account, Store.Clone(body), resourceName);
            }
        }

        public class DeleteContactRequest : StandInRequest<Empty>
        {
            readonly string resourceName;
            public DeleteContactRequest(IClientService service, string resourceName) : base(service, "deleteContact", "DELETE", "v1/{+resourceName}:deleteContact") { this.resourceName = resourceName; }

            protected override Empty Run(Account account)
            {
                PeopleServiceService.Delete(account, resourceName, Service);
                return new Empty();
            }
        }

        public class BatchCreateContactsRequest : StandInRequest<BatchCreateContactsResponse>
        {
            readonly Data.BatchCreateContactsRequest body;
            public BatchCreateContactsRequest(IClientService service, Data.BatchCreateContactsRequest body) : base(service, "batchCreateContacts", "POST", "v1/people:batchCreateContacts") { this.body = body; }

            protected override BatchCreateContactsResponse Run(Account account)
            {
                if (body.Contacts == null || body.Contacts.Count > 200) throw Error(HttpStatusCode.BadRequest, "Request contains an invalid argument.");
                return new BatchCreateContactsResponse
                {
                    CreatedPeople = body.Contacts.Select(x => new PersonResponse { HttpStatusCode = 200, Status = new Status(), Person = PeopleServiceService.Save(account, Store.Clone(x.ContactPerson), null) }).ToList()
                };
            }
        }

        /// <summary>Updates each contact; one that does not exist fails alone with 404.</summary>
        public class BatchUpdateContactsRequest : StandInRequest<BatchUpdateContactsResponse>
        {
            readonly Data.BatchUpdateContactsRequest body;
            public BatchUpdateContactsRequest(IClientService service, Data.BatchUpdateContactsRequest body) : base(service, "batchUpdateContacts", "POST", "v1/people:batchUpdateContacts") { this.body = body; }

            protected override BatchUpdateContactsResponse Run(Account account)
            {
                if (body.Contacts == null || body.Contacts.Count > 200) throw Error(HttpStatusCode.BadRequest, "Request contains an invalid argument.");
                var result = new Dictionary<string, PersonResponse>();
                foreach (var kv in body.Contacts)
                {
                    if (!account.People.TryGetValue(kv.Key, out var rec) || rec.Item.Metadata?.Deleted == true)
                        result[kv.Key] = new PersonResponse { HttpStatusCode = 404, Status = new Status { Code = 5, Message = "NOT_FOUND: Requested entity was not found." } };
                    else
                        result[kv.Key] = new PersonResponse { HttpStatusCode = 200, Status = new Status(), Person = PeopleServiceService.Save(account, Store.Clone(kv.Value), kv.Key) };
                }
                return new BatchUpdateContactsResponse { UpdateResult = result };
            }
        }

        public class BatchDeleteContactsRequest : StandInRequest<Empty>
        {
            readonly Data.BatchDeleteContactsRequest body;
            public BatchDeleteContactsRequest(IClientService service, Data.BatchDeleteContactsRequest body) : base(service, "batchDeleteContacts", "POST", "v1/people:batchDeleteContacts") { this.body = body; }

            protected override Empty Run(Account account)
            {
                if (body.ResourceNames == null || body.ResourceNames.Count == 0 || body.ResourceNames.Count > 500) throw Error(HttpStatusCode.BadRequest, "Request contains an invalid argument.");
                body.ResourceNames.ToList().ForEach(x => PeopleServiceService.Find(account, x, Service));
                body.ResourceNames.ToList().ForEach(x => PeopleServiceService.Delete(account, x, Service));
                return new Empty();
            }
        }

        public class UpdateContactPhotoRequest : StandInRequest<UpdateContactPhotoResponse>
        {
            readonly Data.UpdateContactPhotoRequest body;
            readonly string resourceName;
            public UpdateContactPhotoRequest(IClientService service, Data.UpdateContactPhotoRequest body, string resourceName) : base(service, "updateContactPhoto", "PATCH", "v1/{+resourceName}:updateContactPhoto") { this.body = body; this.resourceName = resourceName; }

            protected override UpdateContactPhotoResponse Run(Account account)
            {
                var person = PeopleServiceService.Find(account, resourceName, Service);
                var file = PeopleServiceService.PhotoFile(account, resourceName);
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, Convert.FromBase64String(body.PhotoBytes ?? ""));
                person = PeopleServiceService.Save(account, person, resourceName);
                person.Photos = new List<Photo> { new Photo { Url = new Uri(file).AbsoluteUri, Metadata = new FieldMetadata { Primary = true, Source = new Source { Type = "CONTACT", Id = person.Metadata.Sources[0].Id } } } };
                return new UpdateContactPhotoResponse { Person = person };
            }
        }

        public class DeleteContactPhotoRequest : StandInRequest<DeleteContactPhotoResponse>
        {
            readonly string resourceName;
            public DeleteContactPhotoRequest(IClientService service, string resourceName) : base(service, "deleteContactPhoto", "DELETE", "v1/{+resourceName}:deleteContactPhoto") { this.resourceName = resourceName; }
            public virtual object PersonFields { get; set; }

            protected override DeleteContactPhotoResponse Run(Account account)
            {
                var person = PeopleServiceService.Find(account, resourceName, Service);
                var file = PeopleServiceService.PhotoFile(account, resourceName);
                if (person.Photos == null || !File.Exists(file)) throw Error(HttpStatusCode.NotFound, "Requested entity was not found.");
                File.Delete(file);
                person = PeopleServiceService.Save(account, person, resourceName);
                person.Photos = null;
                return new DeleteContactPhotoResponse { Person = person };
            }
        }
    }

    public class OtherContactsResource
    {
        readonly IClientService service;
        public OtherContactsResource(IClientService service) { this.service = service; }

        public virtual ListRequest List() => new ListRequest(service);

        public class ListRequest : StandInRequest<ListOtherContactsResponse>
        {
            public ListRequest(IClientService service) : base(service, "list", "GET", "v1/otherContacts") { }
            public virtual string ReadMask { get; set; }
            public virtual bool? RequestSyncToken { get; set; }
            public virtual string SyncToken { get; set; }
            public virtual string PageToken { get; set; }

            /// <summary>
            /// ReadMask is ignored and every stored field is returned. The real otherContacts.list
            /// requires readMask and returns only the fields it names.
            /// </summary>
            protected override ListOtherContactsResponse Run(Account account)
            {
                var all = PeopleServiceService.Changes(account, account.OtherContacts, SyncToken, Service);
                var items = Store.Page(all, PageToken, 100, out string next);
                return new ListOtherContactsResponse { OtherContacts = items, NextPageToken = next, NextSyncToken = next == null && RequestSyncToken == true ? account.Seq.ToString() : null };
            }
        }
    }

    public class ContactGroupsResource
    {
        readonly IClientService service;
        public ContactGroupsResource(IClientService service)
        {
            this.service = service;
            Members = new MembersResource(service);
        }

        public virtual MembersResource Members { get; }

        public virtual ListRequest List() => new ListRequest(service);
        public virtual CreateRequest Create(CreateContactGroupRequest body) => new CreateRequest(service, body);
        public virtual UpdateRequest Update(UpdateContactGroupRequest body, string resourceName) => new UpdateRequest(service, body, resourceName);
        public virtual DeleteRequest Delete(string resourceName) => new DeleteRequest(service, resourceName);

        static ContactGroup Find(Account account, string resourceName, IClientService service)
        {
            PeopleServiceService.EnsureGroups(account);
            if (resourceName == null || !account.Groups.TryGetValue(resourceName, out var rec) || rec.Item.Metadata?.Deleted == true)
                throw Store.Error(service, HttpStatusCode.NotFound, "Requested entity was not found.");
            return rec.Item;
        }

        static ContactGroup Save(Account account, ContactGroup group, string name)
        {
            if (account.Groups.Values.Any(x => x.Item.Metadata?.Deleted != true && x.Item.ResourceName != group.ResourceName && string.Equals(x.Item.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw Store.Error(null, HttpStatusCode.Conflict, "Contact group name already exists.");
            var seq = account.Next();
            group.Name = name;
            group.FormattedName = name;
            group.GroupType = "USER_CONTACT_GROUP";
            group.ETag = account.ETag(seq);
            group.Metadata = new ContactGroupMetadata { UpdateTimeDateTimeOffset = DateTimeOffset.UtcNow };
            account.Groups[group.ResourceName] = new Rec<ContactGroup> { Seq = seq, Item = group };
            return group;
        }

        public class ListRequest : StandInRequest<ListContactGroupsResponse>
        {
            public ListRequest(IClientService service) : base(service, "list", "GET", "v1/contactGroups") { }
            public virtual string SyncToken { get; set; }
            public virtual string PageToken { get; set; }

            protected override ListContactGroupsResponse Run(Account account)
            {
                PeopleServiceService.EnsureGroups(account);
                long since = SyncToken == null ? -1 : Store.ParseToken(account, SyncToken, () => PeopleServiceService.Expired(Service));
                var all = account.Groups.Values.Where(x => SyncToken == null ? x.Item.Metadata?.Deleted != true : x.Seq > since).OrderBy(x => x.Seq).Select(x => x.Item).ToList();
                var items = Store.Page(all, PageToken, 30, out string next);
                return new ListContactGroupsResponse { ContactGroups = items, NextPageToken = next, NextSyncToken = next == null ? account.Seq.ToString() : null };
            }
        }

        public class CreateRequest : StandInRequest<ContactGroup>
        {
            readonly CreateContactGroupRequest body;
            public CreateRequest(IClientService service, CreateContactGroupRequest body) : base(service, "create", "POST", "v1/contactGroups") { this.body = body; }

            protected override ContactGroup Run(Account account)
            {
                PeopleServiceService.EnsureGroups(account);
                if (string.IsNullOrWhiteSpace(body.ContactGroup?.Name)) throw Error(HttpStatusCode.BadRequest, "Request contains an invalid argument.");
                return Save(account, new ContactGroup { ResourceName = "contactGroups/" + Store.NewId(12) }, body.ContactGroup.Name);
            }
        }

        public class UpdateRequest : StandInRequest<ContactGroup>
        {
            readonly UpdateContactGroupRequest body;
            readonly string resourceName;
            public UpdateRequest(IClientService service, UpdateContactGroupRequest body, string resourceName) : base(service, "update", "PUT", "v1/{+resourceName}") { this.body = body; this.resourceName = resourceName; }

            protected override ContactGroup Run(Account account)
            {
                var group = Find(account, resourceName, Service);
                if (group.GroupType == "SYSTEM_CONTACT_GROUP") throw Error(HttpStatusCode.BadRequest, "Cannot update a system contact group.");
                return Save(account, group, body.ContactGroup?.Name ?? group.Name);
            }
        }

        /// <summary>Deletes a user group; its members lose the membership (the contacts themselves stay).</summary>
        public class DeleteRequest : StandInRequest<Empty>
        {
            readonly string resourceName;
            public DeleteRequest(IClientService service, string resourceName) : base(service, "delete", "DELETE", "v1/{+resourceName}") { this.resourceName = resourceName; }

            protected override Empty Run(Account account)
            {
                var group = Find(account, resourceName, Service);
                if (group.GroupType == "SYSTEM_CONTACT_GROUP") throw Error(HttpStatusCode.BadRequest, "Cannot delete a system contact group.");
                var seq = account.Next();
                account.Groups[resourceName].Seq = seq;
                group.ETag = account.ETag(seq);
                group.Metadata = new ContactGroupMetadata { Deleted = true, UpdateTimeDateTimeOffset = DateTimeOffset.UtcNow };
                foreach (var rec in account.People.Values.Where(p => p.Item.Metadata?.Deleted != true && (p.Item.Memberships?.Any(m => m.ContactGroupMembership?.ContactGroupResourceName == resourceName) ?? false)).ToList())
                    PeopleServiceService.Save(account, rec.Item, rec.Item.ResourceName);
                return new Empty();
            }
        }

        public class MembersResource
        {
            readonly IClientService service;
            public MembersResource(IClientService service) { this.service = service; }

            public virtual ModifyRequest Modify(ModifyContactGroupMembersRequest body, string resourceName) => new ModifyRequest(service, body, resourceName);

            public class ModifyRequest : StandInRequest<ModifyContactGroupMembersResponse>
            {
                readonly ModifyContactGroupMembersRequest body;
                readonly string resourceName;
                public ModifyRequest(IClientService service, ModifyContactGroupMembersRequest body, string resourceName) : base(service, "modify", "POST", "v1/{+resourceName}/members:modify") { this.body = body; this.resourceName = resourceName; }

                /// <summary>
                /// The response returned here never has content. The real members.modify lists
                /// names it could not find in notFoundResourceNames, while here such names are
                /// silently skipped and the call still succeeds.
                /// </summary>
                protected override ModifyContactGroupMembersResponse Run(Account account)
                {
                    Find(account, resourceName, Service);
                    var response = new ModifyContactGroupMembersResponse();
                    foreach (var name in (body.ResourceNamesToAdd ?? new List<string>()).Concat(body.ResourceNamesToRemove ?? new List<string>()))
                    {
                        if (!account.People.TryGetValue(name, out var rec) || rec.Item.Metadata?.Deleted == true) continue;
                        var person = rec.Item;
                        person.Memberships = person.Memberships ?? new List<Membership>();
                        var member = person.Memberships.Any(m => m.ContactGroupMembership?.ContactGroupResourceName == resourceName);
                        if (body.ResourceNamesToAdd?.Contains(name) == true && !member)
                            person.Memberships.Add(new Membership { ContactGroupMembership = new ContactGroupMembership { ContactGroupResourceName = resourceName } });
                        if (body.ResourceNamesToRemove?.Contains(name) == true)
                            person.Memberships = person.Memberships.Where(m => m.ContactGroupMembership?.ContactGroupResourceName != resourceName).ToList();
                        PeopleServiceService.Save(account, person, name);
                    }
                    return response;
                }
            }
        }
    }
}
