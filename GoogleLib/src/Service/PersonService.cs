/*
 * Keeps a local mirror of one user's contacts, other contacts, contact groups and optionally the
 * domain directory, and applies contact and group changes through the Google People API.
 * Initialize runs the OAuth flow and builds the service client, so it must run before any method
 * that calls the API. Sync and RefreshGroupCache page through the list endpoints with per-stream
 * sync tokens and write each returned record into the JsonObjectCache, dropping records marked
 * deleted. Lookups such as GetContacts, FindContact and GetContactGroups read only that cache. The
 * write methods call the API and then put the returned or updated object into the same cache
 * buckets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Google.Apis.PeopleService.v1;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using System.Threading;
using Google.Apis.PeopleService.v1.Data;
using Google.Apis.Requests;
using Google.Apis.Http;
using System.Windows.Forms;
using System.Web;
using System.Net;
using System.IO;
using ObjectCache;
using Newtonsoft.Json;
using GoogleLib.Utility;

namespace GoogleLib.Service
{
  /// <summary>
  /// Owns one JsonObjectCache and, after Initialize, one PeopleServiceService; Dispose releases
  /// only the cache.
  /// </summary>
  public class PersonService : IDisposable
  {
    public delegate void RefreshStatus(long count);
    /// <summary>
    /// Client initializer holding the OAuth credential; stays null when Initialize has not run or
    /// authorization returned no credential.
    /// </summary>
    private BaseClientService.Initializer _authenticator = null;
    private readonly JsonObjectCache _cache;
    private string _userName;
    /// <summary>
    /// Token store for OAuth responses; the stored token key is the user name plus ScopeKey.
    /// </summary>
    private FileDataStore _dataStore;
    /// <summary>
    /// User name plus ScopeKey as built in Initialize; used as the key under which the
    /// authorization flow saves the token.
    /// </summary>
    private string _userNameKey;
    /// <summary>
    /// Null until Initialize succeeds, so every API-calling method needs Initialize to have
    /// completed first.
    /// </summary>
    private PeopleServiceService _service;

    public AuthMode AuthMode { get; set; }
    /// <summary>
    /// These three flags choose the requested scopes, and Initialize reads them when it runs, so
    /// they must be set before it; the userName constructor calls Initialize at once with these
    /// defaults.
    /// </summary>
    public bool Contacts { get; set; } = true;
    public bool DirectoryReadonly { get; set; } = true;
    public bool ContactsOtherReadonly { get; set; } = false;
    
    /// <summary>
    /// Suffix appended to the user name to form the token key; enabling ContactsOtherReadonly
    /// switches to a different key, so a token saved under one setting is not found under the
    /// other.
    /// </summary>
    private string ScopeKey
    {
      get
      {
        string key = "@Google.Api.People";
        if (ContactsOtherReadonly)
          key += "Other";
        return key;
      }
    }

    public void ResetCache()
    {
      // Delegates to the cache's own reset; FlushCache below deletes the cache directory from disk
      // instead.
      _cache.ResetCache();
    }
    public void FlushCache()
    {
      // Removes the whole cache directory recursively; nothing happens if it does not exist.
      if (System.IO.Directory.Exists(_cache.CacheDir))
        System.IO.Directory.Delete(_cache.CacheDir, true);
    }

    /// <summary>
    /// The appName argument is not passed on; the instance always uses "torraLia" for its file data
    /// store. A null userName becomes empty, so the cache sits directly under Cache\Google.
    /// </summary>
    public static PersonService CreateInstance(string cacheDir, string userName, string appName = "torraLia", bool fipsComplaint = false)
    {
      userName = userName ?? "";
      // Example: cacheDir "C:\Data" and userName "bob" gives C:\Data\Cache\Google\bob.
      JsonObjectCache cache = new JsonObjectCache(System.IO.Path.Combine(cacheDir, "Cache\\Google", userName), JsonObjectCache.CacheMode.Storage, "cache");
      cache.ObjectType = JsonObjectCache.CacheObjectType.Memory;
      cache.fipsCompliance = fipsComplaint;
      return new PersonService(cache, "torraLia");
    }
    public PersonService(JsonObjectCache cache, string appName = "torraLia")
    {
      // Both constructors force memory object type on the supplied cache, whatever it was set to
      // before.
      AuthMode = AuthMode.InternetExplorer;
      _cache = cache;
      _cache.ObjectType = JsonObjectCache.CacheObjectType.Memory;
      // This constructor only creates the token store; Initialize must still be called before any
      // API request.
      _dataStore = new FileDataStore(appName);
    }
    public PersonService(string userName, JsonObjectCache cache, string appName = "torraLia")
    {
      AuthMode = AuthMode.InternetExplorer;
      _cache = cache;
      _cache.ObjectType = JsonObjectCache.CacheObjectType.Memory;
      Initialize(userName, appName);
    }

    public void Initialize(string userName, string appName = "torraLia")
    {
      // An empty or null user name is rejected here, before any token lookup.
      if (string.IsNullOrEmpty(userName))
        throw new Exception("Missing required username");
      _userName = userName;
      _userNameKey = userName + ScopeKey;
      _dataStore = new FileDataStore(appName);
      ClientSecrets _secrets = new ClientSecrets { ClientId = KeyChain.ClientID, ClientSecret = KeyChain.SecretKey };
      UserCredential credential = null;
      try
      {
        // Builds the scope list from the flags at this moment; with the defaults it holds Contacts
        // and DirectoryReadonly.
        List<string> scopes = new List<string>();
        if (Contacts)
          scopes.Add(PeopleServiceService.Scope.Contacts);
        if (ContactsOtherReadonly)
          scopes.Add(PeopleServiceService.Scope.ContactsOtherReadonly);
        if (DirectoryReadonly)
          scopes.Add(PeopleServiceService.Scope.DirectoryReadonly);
        // Blocks until the user completes authorization or a saved token for _userNameKey is
        // reused from the data store.
        credential = AuthorizeAsyncCore
          (
          _secrets,
          scopes.ToArray(),
          _userName,
          _userNameKey,
          CancellationToken.None,
          AuthMode,
          _dataStore
          );
        // A null credential leaves _service unset and returns without error.
        if (credential == null)
          return;
      }
      catch(AggregateException exception)
      {
        // Task.Wait wraps failures in AggregateException, so the first inner exception's message
        // is passed on.
        throw new AuthorizationFailed(exception.InnerExceptions[0].Message);
      }
      catch(Exception exception)
      {
        throw new AuthorizationFailed(exception.Message);
      }

      // The credential acts as the HTTP client initializer, so every request from _service carries
      // its access token.
      _authenticator = new BaseClientService.Initializer()
      {
        HttpClientInitializer = credential,
        ApplicationName = "torraLia"
      };

      _service = new PeopleServiceService(_authenticator);
    }
    /// <summary>
    /// Runs the installed-app authorization code flow synchronously; email goes to the code
    /// receiver while user is the data store key under which the token is read and saved.
    /// </summary>
    private static UserCredential AuthorizeAsyncCore
      (
      ClientSecrets clientSecrets,
      IEnumerable<string> scopes,
      string email,
      string user,
      CancellationToken taskCancellationToken,
      AuthMode authMode,
      IDataStore dataStore = null
      )
    {
      Task<UserCredential> authTask = new AuthorizationCodeInstalledApp
        (
        new Google.Apis.Auth.OAuth2.Flows.GoogleAuthorizationCodeFlow(new Google.Apis.Auth.OAuth2.Flows.GoogleAuthorizationCodeFlow.Initializer
          {
            ClientSecrets = clientSecrets,
            Scopes = scopes,
            DataStore = dataStore,
          }
        ), new NativeServiceCodeReceiver { Username = email, AuthMode = authMode })
          .AuthorizeAsync(user, taskCancellationToken);
      // Wait blocks the calling thread; a failed task surfaces here as an AggregateException.
      authTask.Wait();
      return authTask.Result;
    }
    public void Unauthorize(string userName)
    {
      // Removes the saved token for the current scope key; the next Initialize must then authorize
      // again.
      _dataStore.DeleteAsync<Google.Apis.Auth.OAuth2.Responses.TokenResponse>(userName + ScopeKey).Wait();
    }
    public bool IsAuthorized(string userName)
    {
      // A blank name is reported as not authorized without touching the token store.
      if (string.IsNullOrEmpty(userName)) return false;
      Task<Google.Apis.Auth.OAuth2.Responses.TokenResponse> token = _dataStore.GetAsync<Google.Apis.Auth.OAuth2.Responses.TokenResponse>(userName + ScopeKey);
      // Reading Result blocks until the stored token lookup finishes; a missing token yields a
      // null result and so false.
      return (token != null && token.Result != null);
    }
    public void Authenticate()
    {
      // Reads the cached groups through GetContactGroups and makes no service request itself.
      GetContactGroups();
    }

    /// <summary>
    /// Compares the cached copy with the given entry by their JSON text. PreparePerson fills null
    /// lists on the entry in place, so fields that are null on one side and empty on the other do
    /// not count as a change. If the contact is not in the cache, the left side serializes to
    /// "null" and the result is true.
    /// </summary>
    public bool IsModified(Person entry)
    {
      string jsonString1 = JsonConvert.SerializeObject(this.GetContact(entry.ResourceName, false));
      string jsonString2 = JsonConvert.SerializeObject(PreparePerson(entry));
      return jsonString1 != jsonString2;
    }

    public void RefreshGroupCache(RefreshStatus refreshStatus = null)
    {
      if (IsAuthorized(_userName))
      {
        _cache.ObjectType = JsonObjectCache.CacheObjectType.Memory;
        // Sync state is a single object stored under "Sync.People" in the "#sync" bucket; a
        // missing one starts fresh with no tokens.
        SyncState syncState = _cache.GetObject<SyncState>(@"Sync.People", "#sync", true) ?? new SyncState();
        // A null token makes the list request a full listing rather than an incremental one.
        if (!syncState.SyncTokenList.ContainsKey("#contact.group"))
          syncState.SyncTokenList["#contact.group"] = null;
        string syncToken = syncState.SyncTokenList["#contact.group"];
        // FetchContactGroups replaces the token with the newest one the server returns.
        FetchContactGroups(ref syncToken, refreshStatus);
        syncState.SyncTokenList["#contact.group"] = syncToken;
      }
    }

    public void Sync(RefreshStatus refreshStatus = null, bool includeGlobalContacts = false)
    {
      // Does nothing when no token is stored for the current user and scope key.
      if (IsAuthorized(_userName))
      {
        _cache.ObjectType = JsonObjectCache.CacheObjectType.Memory;
        SyncState syncState = _cache.GetObject<SyncState>(@"Sync.People", "#sync", true) ?? new SyncState();
        // Each stream keeps its own token, so a full resync of one does not reset the others.
        if (!syncState.SyncTokenList.ContainsKey("#people"))
					syncState.SyncTokenList["#people"] = null;
        if (!syncState.SyncTokenList.ContainsKey("#people.other"))
          syncState.SyncTokenList["#people.other"] = null;
				// One variable is reused for every stream; each block loads its own token before
				// fetching and stores the result back under the same key.
				string syncToken = null;
        if (Contacts)
        {
					syncToken = syncState.SyncTokenList["#people"];
					FetchPeople(ref syncToken, refreshStatus);
					syncState.SyncTokenList["#people"] = syncToken;
				}
        // Other contacts land in the "#people" bucket as well; GetOtherContacts tells them apart
        // by resource name prefix.
        if (ContactsOtherReadonly)
        {
          syncToken = syncState.SyncTokenList["#people.other"];
          FetchOtherContacts(ref syncToken, refreshStatus);
          syncState.SyncTokenList["#people.other"] = syncToken;
        }
        // Directory entries are fetched only on request and go to the separate
        // "@contactListGlobal" bucket.
        if (includeGlobalContacts)
        {
          if (!syncState.SyncTokenList.ContainsKey("#directory"))
            syncState.SyncTokenList["#directory"] = null;
          syncToken = syncState.SyncTokenList["#directory"];
          FetchDomainDirectory(ref syncToken);
          syncState.SyncTokenList["#directory"] = syncToken;
        }
        // Groups are refreshed on every Sync, after the contact streams.
        if (!syncState.SyncTokenList.ContainsKey("#contact.group"))
          syncState.SyncTokenList["#contact.group"] = null;
        syncToken = syncState.SyncTokenList["#contact.group"];
        FetchContactGroups(ref syncToken, refreshStatus);
        syncState.SyncTokenList["#contact.group"] = syncToken;
        // Time and all tokens are saved together at the end, so tokens advance only when every
        // fetch above completed without throwing.
        syncState.LastSync = DateTime.UtcNow;
        _cache.AddObject<SyncState>(@"Sync.People", syncState, "#sync");
      }
    }
    public void FetchDomainDirectory(ref string syncToken)
    {
      PeopleResource.ListDirectoryPeopleRequest request = _service.People.ListDirectoryPeople();
      request.ReadMask = "addresses,birthdays,fileAses,coverPhotos,biographies,emailAddresses,events,genders,imClients,interests,locales,memberships,metadata,names,nicknames,occupations,organizations,phoneNumbers,photos,relations,relationshipInterests,relationshipStatuses,residences,sipAddresses,skills,taglines,urls,userDefined";
      request.RequestSyncToken = true;
      request.SyncToken = syncToken;
      request.Sources = PeopleResource.ListDirectoryPeopleRequest.SourcesEnum.DIRECTORYSOURCETYPEDOMAINPROFILE;
      request.MergeSources = PeopleResource.ListDirectoryPeopleRequest.MergeSourcesEnum.DIRECTORYMERGESOURCETYPECONTACT;
      ListDirectoryPeopleResponse response = null;
      do
      {
        response = request.Execute();
        // A page without people ends the loop, even if more paging was expected.
        if (response.People == null) break;
        foreach (Person person in response.People)
        {
          if (person.Metadata != null && person.Metadata.Deleted.GetValueOrDefault())
            _cache.RemoveObject<Person>(person.ResourceName, "@contactListGlobal");
          else
          {
            // The PROFILE source of each live entry gets its update time set to the current UTC
            // time before caching.
            if (person.Metadata.Sources.Any(x => x.Type == "PROFILE"))
              person.Metadata.Sources.First(x => x.Type == "PROFILE").UpdateTimeDateTimeOffset = new DateTimeOffset(DateTime.UtcNow);
            _cache.AddObject<Person>(person.ResourceName, person, "@contactListGlobal");
          }
        }
        // The next request reuses the same request object with the page token; a null page token
        // ends the loop.
        request.PageToken = response.NextPageToken;
        // Only a page that carries a sync token updates it, so earlier pages without one do not
        // clear the value.
        if (response.NextSyncToken != null)
          syncToken = response.NextSyncToken;
      }
      while (response.NextPageToken != null); 
    }

    /// <summary>
    /// Any failure on a page, not only an expired token, triggers one retry without a sync token,
    /// which asks for a full listing; a failure of that retry propagates.
    /// </summary>
    private void FetchContactGroups(ref string syncToken, RefreshStatus refreshStatus)
    {
      ContactGroupsResource.ListRequest request = _service.ContactGroups.List();
      request.SyncToken = syncToken;

      ListContactGroupsResponse response = null;
      do
      {
        try
        {
          response = request.Execute();
        }
        catch
        {
          request.SyncToken = null;
          response = request.Execute();
        }
        if (response.ContactGroups == null) break;
        foreach (ContactGroup group in response.ContactGroups)
        {
          // Groups flagged deleted in incremental results are removed from the cache; others are
          // added or overwritten by resource name.
          if (group.Metadata != null && group.Metadata.Deleted.GetValueOrDefault())
            _cache.RemoveObject<ContactGroup>(group.ResourceName, @"#contact.group");
          else
            _cache.AddObject<ContactGroup>(group.ResourceName, group, @"#contact.group");
        }
        request.PageToken = response.NextPageToken;
        if (response.NextSyncToken != null)
          syncToken = response.NextSyncToken;
      }
      while (response.NextPageToken != null);
    }

    /// <summary>
    /// Reads only metadata, email addresses, names and phone numbers for other contacts, and stores
    /// them in the same "#people" bucket as regular contacts.
    /// </summary>
    private void FetchOtherContacts(ref string syncToken, RefreshStatus refreshStatus)
    {
      OtherContactsResource.ListRequest request = _service.OtherContacts.List();
      request.ReadMask = "metadata,emailAddresses,names,phoneNumbers";
      request.RequestSyncToken = true;
      request.SyncToken = syncToken;

      ListOtherContactsResponse response = null;
      do
      {
        try
        {
          response = request.Execute();
        }
        catch (Google.GoogleApiException exception)
        {
          // Only an error whose message contains "Sync token is expired" leads to a full
          // relisting; every other API error is rethrown.
          if (exception.Error.Message.Contains("Sync token is expired"))
          {
            request.SyncToken = null;
            response = request.Execute();
          }
          else
            throw exception;
        }
        if (response.OtherContacts == null) break;
        foreach (Person person in response.OtherContacts)
        {
          if (person.Metadata != null && person.Metadata.Deleted.GetValueOrDefault())
            _cache.RemoveObject<Person>(person.ResourceName, @"#people");
          else
            _cache.AddObject<Person>(person.ResourceName, person, @"#people");
        }
        request.PageToken = response.NextPageToken;
        if (response.NextSyncToken != null)
          syncToken = response.NextSyncToken;
      }
      while (response.NextPageToken != null);
    }

    /// <summary>
    /// Lists the signed-in user's own connections ("people/me") with the full field set, adding or
    /// removing cache entries in "#people" according to each person's deleted flag.
    /// </summary>
    private void FetchPeople(ref string syncToken, RefreshStatus refreshStatus)
    {
      PeopleResource.ConnectionsResource.ListRequest request = _service.People.Connections.List(@"people/me");
      request.PersonFields = "addresses,birthdays,fileAses,coverPhotos,biographies,emailAddresses,events,genders,imClients,interests,locales,memberships,metadata,names,nicknames,occupations,organizations,phoneNumbers,photos,relations,relationshipInterests,relationshipStatuses,residences,sipAddresses,skills,taglines,urls,userDefined";
      request.RequestSyncToken = true;
      request.SyncToken = syncToken;
      
      ListConnectionsResponse response = null;
      do
      {
        try
        {
          response = request.Execute();
        }
        catch (Google.GoogleApiException exception)
        {
          // On an expired token the request is retried once without it, so the server returns a
          // full listing and the cache is refilled from it.
          if (exception.Error.Message.Contains("Sync token is expired"))
          {
            request.SyncToken = null;
            response = request.Execute();
          }
          else
            throw exception;
        }
        if (response.Connections == null) break;
        foreach (Person person in response.Connections)
        {
          if (person.Metadata != null && person.Metadata.Deleted.GetValueOrDefault())
            _cache.RemoveObject<Person>(person.ResourceName, @"#people");
          else
            _cache.AddObject<Person>(person.ResourceName, person, @"#people");
        }
        request.PageToken = response.NextPageToken;
        if (response.NextSyncToken != null)
          syncToken = response.NextSyncToken;
      }
      while (response.NextPageToken != null); 
    }

    public IEnumerable<Person> GetDomainDirectory()
    {
      // Reads only the cache; the data is only as current as the last Sync with
      // includeGlobalContacts set.
      return _cache.GetObjectsEx<Person>("@contactListGlobal");
    }

    public IEnumerable<Person> GetOtherContacts()
    {
      // Other contacts share the "#people" bucket, so they are picked out by the "otherContact"
      // prefix of their resource names.
      return GetContacts().Where(x=>x.ResourceName.StartsWith("otherContact"));
    }

    public ContactGroup GetContactGroup(string groupName)
    {
      // A blank name looks up the group named "all"; the match is case-insensitive on either Name
      // or FormattedName.
      if (string.IsNullOrEmpty(groupName))
        groupName = "all";
      return GetContactGroups().FirstOrDefault(x => string.Compare(x.Name, groupName, true) == 0 || string.Compare(x.FormattedName, groupName, true) == 0);
    }

    /// <summary>
    /// Same rule as the filter in GetContactGroups: a system group counts as deprecated unless its
    /// lowercase name is "mycontacts", "starred" or "all".
    /// </summary>
    public bool IsDeprecatedContactGroup(ContactGroup group)
    {
      List<string> webAllowedGroupList = new List<string>() { "mycontacts", "starred", "all" };
      return (group.GroupType == "SYSTEM_CONTACT_GROUP" && !webAllowedGroupList.Contains(group.Name.ToLower()));
    }

    /// <summary>
    /// Reads groups from the cache only; call Sync or RefreshGroupCache first for current data.
    /// </summary>
    public List<ContactGroup> GetContactGroups(bool includeDeprecated = false)
    {
      List<ContactGroup> contactGroups = _cache.GetObjects<ContactGroup>(@"#contact.group").ToList();
      if (!includeDeprecated)
      {
        List<string> webAllowedGroupList = new List<string>() { "mycontacts", "starred", "all" };
        // User groups always pass; system groups pass only when their lowercase name is in the
        // allow list.
        contactGroups = contactGroups.Where(x => x.GroupType != "SYSTEM_CONTACT_GROUP" || 
                                                  (x.GroupType == "SYSTEM_CONTACT_GROUP" && 
                                                   webAllowedGroupList.Contains(x.Name.ToLower()))).ToList();
      }
      return contactGroups;
    }
    public ContactGroup GetOrCreateGroup(string groupName)
    {
      // The name "Starred in Android" maps to the system group "starred" instead of creating a new
      // user group.
      if (string.Compare(groupName, "Starred in Android", true) == 0) groupName = "starred";
      // Matches on Name only, ignoring case; with no match a new group is created on the server.
      ContactGroup found = GetContactGroups().Where(x => string.Compare(x.Name, groupName, true) == 0).FirstOrDefault();
      if (found == null)
        found = InsertGroup(groupName);
      return found;
    }

    /// <summary>
    /// Creates the group on the server and adds the returned group, with its server-assigned
    /// resource name, to the group cache.
    /// </summary>
    private ContactGroup InsertGroup(string groupName)
    {
      CreateContactGroupRequest contactGroupRequest = new CreateContactGroupRequest();
      contactGroupRequest.ContactGroup = new ContactGroup();
      contactGroupRequest.ContactGroup.Name = groupName;
      ContactGroupsResource.CreateRequest createGroupRequest = _service.ContactGroups.Create(contactGroupRequest);
      ContactGroup result = null;
      // The call runs through ExecuteWithRetry; the lambda keeps the last successful result.
      GoogleLib.Utility.ExecutionHelper.ExecuteWithRetry(() => result = createGroupRequest.Execute(), TimeSpan.FromMilliseconds(250), 4);
      _cache.AddObject<ContactGroup>(result.ResourceName, result, "#contact.group");
      return result;
    }

    public ContactGroup UpdateGroup(ContactGroup contactGroup)
    {
      // System groups are returned unchanged without a server call.
      if (contactGroup.GroupType == "SYSTEM_CONTACT_GROUP") return contactGroup;
      UpdateContactGroupRequest contactGroupRequest = new UpdateContactGroupRequest();
      contactGroupRequest.ContactGroup = contactGroup;
      ContactGroupsResource.UpdateRequest updateRequest = _service.ContactGroups.Update(contactGroupRequest, contactGroup.ResourceName);
      // The server's returned group replaces the local object, so the cached copy carries the new
      // etag and fields.
      GoogleLib.Utility.ExecutionHelper.ExecuteWithRetry(() => contactGroup = updateRequest.Execute(), TimeSpan.FromMilliseconds(250), 4);
      _cache.AddObject<ContactGroup>(contactGroup.ResourceName, contactGroup, "#contact.group");
      return contactGroup;
    }
    public void DeleteGroup(ContactGroup contactGroup)
    {
      // System groups are never deleted; the call just returns.
      if (contactGroup.GroupType == "SYSTEM_CONTACT_GROUP") return;
      ContactGroupsResource.DeleteRequest deleteRequest = _service.ContactGroups.Delete(contactGroup.ResourceName);
      GoogleLib.Utility.ExecutionHelper.ExecuteWithRetry(() => deleteRequest.Execute(), TimeSpan.FromMilliseconds(250), 4);
      // The caller's object is marked deleted so code still holding it can see the change, while
      // the cache entry is removed.
      if (contactGroup.Metadata == null) contactGroup.Metadata = new ContactGroupMetadata();
      contactGroup.Metadata.Deleted = true;
      _cache.RemoveObject<ContactGroup>(contactGroup.ResourceName, "#contact.group");
    }

    public ContactGroup FindGroupByResourceName(string resourceName)
    {
      // Includes deprecated system groups, so any cached group can be found by its resource name,
      // ignoring case.
      return GetContactGroups(true).FirstOrDefault(x => string.Compare(x.ResourceName, resourceName, true) == 0);
    }

    /// <summary>
    /// Replaces every null list on the person with an empty list, and a null Metadata with an empty
    /// one. It changes the given object in place and returns that same instance, so callers see the
    /// filled fields on their own reference.
    /// </summary>
    public static Person PreparePerson(Person person)
    {
      if (person.Addresses == null) person.Addresses = new List<Google.Apis.PeopleService.v1.Data.Address>();
      if (person.AgeRanges == null) person.AgeRanges = new List<AgeRangeType>();
      if (person.Biographies == null) person.Biographies = new List<Biography>();
      if (person.Birthdays == null) person.Birthdays = new List<Birthday>();
      if (person.BraggingRights == null) person.BraggingRights = new List<BraggingRights>();
      if (person.CalendarUrls == null) person.CalendarUrls = new List<CalendarUrl>();
      if (person.CoverPhotos == null) person.CoverPhotos = new List<CoverPhoto>();
      if (person.EmailAddresses == null) person.EmailAddresses = new List<EmailAddress>();
      if (person.Events == null) person.Events = new List<Event>();
      if (person.ExternalIds == null) person.ExternalIds = new List<ExternalId>();
      if (person.FileAses == null) person.FileAses = new List<FileAs>();
      if (person.Genders == null) person.Genders = new List<Gender>();
      if (person.ImClients == null) person.ImClients = new List<ImClient>();
      if (person.Interests == null) person.Interests = new List<Interest>();
      if (person.Locales == null) person.Locales = new List<Locale>();
      if (person.Memberships == null) person.Memberships = new List<Membership>();
      if (person.Metadata == null) person.Metadata = new PersonMetadata();
      if (person.MiscKeywords == null) person.MiscKeywords = new List<MiscKeyword>();
      if (person.Names == null) person.Names = new List<Google.Apis.PeopleService.v1.Data.Name>();
      if (person.Nicknames == null) person.Nicknames = new List<Nickname>();
      if (person.Occupations == null) person.Occupations = new List<Occupation>();
      if (person.Organizations == null) person.Organizations = new List<Organization>();
      if (person.PhoneNumbers == null) person.PhoneNumbers = new List<PhoneNumber>();
      if (person.Photos == null) person.Photos = new List<Photo>();
      if (person.Relations == null) person.Relations = new List<Relation>();
      if (person.RelationshipInterests == null) person.RelationshipInterests = new List<RelationshipInterest>();
      if (person.RelationshipStatuses == null) person.RelationshipStatuses = new List<RelationshipStatus>();
      if (person.Residences == null) person.Residences = new List<Residence>();
      if (person.SipAddresses == null) person.SipAddresses = new List<SipAddress>();
      if (person.Skills == null) person.Skills = new List<Skill>();
      if (person.Taglines == null) person.Taglines = new List<Tagline>();
      if (person.Urls == null) person.Urls = new List<Url>();
      if (person.UserDefined == null) person.UserDefined = new List<UserDefined>();
      return person;
    }

    /// <summary>
    /// Returns null when the id is not in "#people"; otherwise the cached person with all lists
    /// filled by PreparePerson.
    /// </summary>
    public Person GetContact(string contactId, bool useCache = true)
    {
      Person person = (Person)_cache.GetObject<Person>(contactId, @"#people", useCache);
      if (person == null) return null;
      person = PreparePerson(person);
      return person;
    }


    public IEnumerable<Person> GetContacts(string groupResourceName)
    {
      // A blank name or "contactGroups/all" returns every cached person, including other contacts
      // stored in the same bucket.
      if (string.IsNullOrWhiteSpace(groupResourceName) || groupResourceName == @"contactGroups/all")
        return _cache.GetObjectsEx<Person>(@"#people");
      return _cache.GetObjectsEx<Person>(@"#people").Where
        (
          x =>
            x.Memberships != null &&
            x.Memberships.Any(m =>
            {
              // A membership flagged as outside the viewer's domain never matches; any other
              // membership must name the exact group resource name, and the comparison is
              // case-sensitive.
              if (m.DomainMembership != null && m.DomainMembership.InViewerDomain == false)
                return false;
              if (m.ContactGroupMembership != null)
                return m.ContactGroupMembership.ContactGroupResourceName == groupResourceName;
              return false;
            })
        );
    }
    public IEnumerable<Person> GetContacts()
    {
      return _cache.GetObjectsEx<Person>(@"#people");
    }
    /// <summary>
    /// Picks the first non-empty label in this order: first name's display name, first
    /// organization's name, then the value of the first email address; null if none exists.
    /// </summary>
    public string GetContactName(Person person)
    {
      if (person.Names != null && person.Names.Any() && !string.IsNullOrEmpty(person.Names[0].DisplayName)) return person.Names[0].DisplayName;
      if (person.Organizations != null && person.Organizations.Any() && !string.IsNullOrEmpty(person.Organizations[0].Name)) return person.Organizations[0].Name;
      if (person.EmailAddresses != null && person.EmailAddresses.Any() && (person.EmailAddresses.FirstOrDefault(x => (x.Metadata != null && x.Metadata.Primary.GetValueOrDefault()))) != null) return person.EmailAddresses[0].Value;
      if (person.EmailAddresses != null && person.EmailAddresses.Any()) return person.EmailAddresses.FirstOrDefault().Value;
      return null;
    }
    public IEnumerable<Person> FindContactByEmail(string[] emailAddress)
    {
      IEnumerable<Person> allContacts = GetContacts();
      return allContacts.Where
        (
          x =>
          {
            if (x.Metadata != null && x.Metadata.Deleted.GetValueOrDefault()) return false;
            if (x.EmailAddresses == null || x.EmailAddresses.Count == 0) return false;
            EmailAddress primaryEmailAddress = x.EmailAddresses.FirstOrDefault(p => (p.Metadata != null && p.Metadata.Primary.GetValueOrDefault()));
            if (primaryEmailAddress != null && !string.IsNullOrEmpty(primaryEmailAddress.DisplayName) && emailAddress.Any(z => string.Compare(z, primaryEmailAddress.DisplayName, true) == 0)) return true;
            return x.EmailAddresses.Any(y => emailAddress.Any(z => string.Compare(z, y.Value, true) == 0));
          }
        );
    }
    /// <summary>
    /// Treats null as empty and trims both sides before a case-insensitive comparison, so null, ""
    /// and "  " are all equal.
    /// </summary>
    private bool Compare(string strA, string strB, bool ignoreCase = true)
    {
      strA = strA ?? "";
      strB = strB ?? "";
      strA = strA.Trim();
      strB = strB.Trim();
      return string.Compare(strA, strB, true) == 0;
    }
    /// <summary>
    /// Turns "Last, First" forms into "First Last". Examples: "Smith, John (Sales)" and "Sales
    /// (Smith, John)" both give "John Smith"; "Header\nSmith, John" and "Smith, John\nHeader" also
    /// give "John Smith".
    /// </summary>
    private string GetNormalizedContactName(string fullname)
    {
      if(string.IsNullOrEmpty(fullname)) return fullname;
      System.Text.RegularExpressions.Match m;
      if ((m = System.Text.RegularExpressions.Regex.Match(fullname, @"(.*),(.*)\((.*)\)")).Success)
      {
        fullname = m.Groups[2].Value.Trim() + " " + m.Groups[1].Value.Trim();
      }
      else if ((m = System.Text.RegularExpressions.Regex.Match(fullname, @"(.*)\((.*),(.*)\)")).Success)
      {
        fullname = m.Groups[3].Value.Trim() + " " + m.Groups[2].Value.Trim();
      }
      else if ((m = System.Text.RegularExpressions.Regex.Match(fullname, @"(.*)([\r\n]+)(.*),(.*)")).Success)
      {
        fullname = m.Groups[4].Value.Trim() + " " + m.Groups[3].Value.Trim();
      }
      else
        if ((m = System.Text.RegularExpressions.Regex.Match(fullname, @"(.*),(.*)([\r\n]+)(.*)")).Success)
      {
        fullname = m.Groups[2].Value.Trim() + " " + m.Groups[1].Value.Trim();
      }

      // A comma left after the patterns splits the text; only the first two parts are kept, so
      // "Smith, John" gives "John Smith" and "a,b,c" gives "b a".
      if (!string.IsNullOrEmpty(fullname) && fullname.Contains(","))
      {
        string[] data = fullname.Split(',');
        fullname = data[1].Trim() + " " + data[0].Trim();
        return fullname.Trim();
      }
      return string.IsNullOrEmpty(fullname) ? fullname : fullname.Trim();
    }

    /// <summary>
    /// Strips commas and spaces before normalizing, then compares lowercase text; "John Smith" and
    /// "john smith" both become "johnsmith". Two empty or null names count as equal.
    /// </summary>
    private bool CompareContactNames(string fullname1, string fullname2)
    {
      if (!string.IsNullOrEmpty(fullname1))
      {
        fullname1 = fullname1.Replace(",", "");
        fullname1 = fullname1.Replace(" ", "");
      }
      if (!string.IsNullOrEmpty(fullname2))
      {
        fullname2 = fullname2.Replace(",", "");
        fullname2 = fullname2.Replace(" ", "");
      }
      fullname1 = GetNormalizedContactName(fullname1);
      fullname2 = GetNormalizedContactName(fullname2);
      
      if (!string.IsNullOrEmpty(fullname1)) fullname1 = fullname1.Trim().ToLower();
      if (!string.IsNullOrEmpty(fullname2)) fullname2 = fullname2.Trim().ToLower();
      if (string.IsNullOrEmpty(fullname1) && string.IsNullOrEmpty(fullname2)) return true;
      return string.Compare(fullname1, fullname2, true) == 0;
    }
    /// <summary>
    /// One outcome of a batch operation: the person, its running position, the HTTP status and any
    /// error message.
    /// </summary>
    public class PersonResult
    {
      public Person _person = null;
      public string _error = null;
      public int _index = 0;
      public System.Net.HttpStatusCode _status = System.Net.HttpStatusCode.OK;
    }
    /// <summary>
    /// Runs lazily: nothing is sent until the result is enumerated, and each page is sent only when
    /// the previous page's results have been consumed. The callback gets the result, the number
    /// processed so far and the total.
    /// </summary>
    public IEnumerable<PersonResult> Insert(List<Person> personList, Action<PersonResult, int, int> callback, int batchSize = 200)
    {
      int index = 0;
      int count = personList.Count();
      for (int page = 0; ;)
      {
        // Pages come from Skip and Take; example: 450 people with batchSize 200 give pages of 200,
        // 200 and 50, then an empty page ends the loop.
        IList<Person> page_list_person = GetPage(personList, page++, batchSize);
        if (page_list_person.Count() < 1) break;

        BatchCreateContactsRequest request = new BatchCreateContactsRequest();
        request.ReadMask = "metadata,addresses,fileAses,biographies,birthdays,clientData,emailAddresses,events,externalIds,genders,imClients,interests,locales,locations,memberships,miscKeywords,names,nicknames,occupations,organizations,phoneNumbers,relations,sipAddresses,urls,userDefined";
        request.Contacts = new List<ContactToCreate>();
        foreach (Person person in page_list_person)
        {
          // Each person goes to the server together with its current etag.
          request.Contacts.Add(new ContactToCreate() { ContactPerson = person, ETag = person.ETag });
        }
        BatchCreateContactsResponse response = null;
        System.Exception _exception = null;
        try
        {
          response = _service.People.BatchCreateContacts(request).Execute();
        }
        catch (System.Exception e)
        {
          _exception = e;
          response = null;
        }
        // When the whole batch call fails, every person in that page gets status BadRequest and
        // the exception's message.
        if (response == null)
        {
          foreach (Person person in page_list_person)
          {
            PersonResult _result = new PersonResult()
            {
              _person = person,
              _index = index++,
              _status = System.Net.HttpStatusCode.BadRequest,
              _error = _exception.Message,
            };
            // index has already been incremented, so the callback's second argument is the count
            // of results produced, starting at 1.
            callback?.Invoke(_result, index, count);
            yield return _result;
          }
        }
        else
        {
          foreach (PersonResponse personResponse in response.CreatedPeople)
          {
            // Only people created with HTTP 200 are added to the cache; failures are still
            // reported below.
            if((personResponse.HttpStatusCode ?? 0) == 200)
              _cache.AddObject<Person>(personResponse.Person.ResourceName, personResponse.Person, "#people");

            PersonResult _result = new PersonResult()
            {
              _person = personResponse.Person,
              _index = index++,
              _status = (System.Net.HttpStatusCode)(personResponse.HttpStatusCode.HasValue ? personResponse.HttpStatusCode.Value : personResponse.Status.Code.Value),
              _error = personResponse.Status.Message,
            };
            callback?.Invoke(_result, index, count);
            yield return _result;
          }
        }
      }
    }

    /// <summary>
    /// Adds or removes one person in the given group, depending on removeFromGroup; the cache is
    /// not updated here, so the person's memberships show the change after the next Sync.
    /// </summary>
    public void ModifyContactGroup(string groupResource, Person person, bool removeFromGroup = false)
    {
      ModifyContactGroupMembersRequest memberGroupRequest = new ModifyContactGroupMembersRequest();
      memberGroupRequest.ResourceNamesToAdd = new List<string>();
      memberGroupRequest.ResourceNamesToRemove = new List<string>();
      if (removeFromGroup == true) //set to remove
      {
        memberGroupRequest.ResourceNamesToRemove.Add(person.ResourceName);
      }
      else //set to add
      {
        memberGroupRequest.ResourceNamesToAdd.Add(person.ResourceName);
      }
      
      ContactGroupsResource.MembersResource.ModifyRequest req = _service.ContactGroups.Members.Modify(memberGroupRequest, groupResource);
      GoogleLib.Utility.ExecutionHelper.ExecuteWithRetry(() => req.Execute(), TimeSpan.FromMilliseconds(250), 4);
    }
    /// <summary>
    /// The server-returned person, with its new resource name, replaces the argument and goes into
    /// "#people".
    /// </summary>
    public Person Insert(Person person)
    {
      PeopleResource.CreateContactRequest request = _service.People.CreateContact(person);
      // 100 × 1000 ms gives a TimeSpan of 100 seconds here, against 250 ms in the other retried
      // calls.
      GoogleLib.Utility.ExecutionHelper.ExecuteWithRetry(() => person = request.Execute(), TimeSpan.FromMilliseconds(100 * 1000), 4);
      _cache.AddObject<Person>(person.ResourceName, person, "#people");
      return person;
    }

    /// <summary>
    /// Deletes in pages by resource name. The server call gives no per-person result, so each
    /// person in a page gets the same status: OK with cache removal, or BadRequest with the
    /// exception message and the cache left unchanged.
    /// </summary>
    public IEnumerable<PersonResult> Delete(List<Person> personList, Action<PersonResult, int, int> callback, int batchSize = 200)
    {
      int index = 0;
      int count = personList.Count();
      for (int page = 0; ;)
      {
        IList<Person> page_list_person = GetPage(personList, page++, batchSize);
        if (page_list_person.Count() < 1) break;

        BatchDeleteContactsRequest request = new BatchDeleteContactsRequest();
        request.ResourceNames = new List<string>();
        foreach (Person person in page_list_person)
        {
          request.ResourceNames.Add(person.ResourceName);
        }
        System.Exception _exception = null;
        System.Net.HttpStatusCode _status;
        try
        {
          _service.People.BatchDeleteContacts(request).Execute();
          _status = System.Net.HttpStatusCode.OK;
          foreach (Person person in page_list_person)
            _cache.RemoveObject<Person>(person.ResourceName, "#people");
        }
        catch (System.Exception e)
        {
          _status = System.Net.HttpStatusCode.BadRequest;
          _exception = e;
        }
        foreach (Person person in page_list_person)
        {
          PersonResult _result = new PersonResult()
          {
            _person = person,
            _index = index++,
            _status = _status,
            _error = _exception != null ? _exception.Message : null,
          };
          callback?.Invoke(_result, index, count);
          yield return _result;
        }
      }
    }

    public void Delete(Person person)
    {
      // Removes from the server with retry, then from "#people"; if every attempt fails the cache
      // entry stays.
      PeopleResource.DeleteContactRequest request = _service.People.DeleteContact(person.ResourceName);
      GoogleLib.Utility.ExecutionHelper.ExecuteWithRetry(() => request.Execute(), TimeSpan.FromMilliseconds(250), 4);
      _cache.RemoveObject<Person>(person.ResourceName, "#people");
    }

    private IList<Person> GetPage(IList<Person> list, int page, int pageSize)
    {
      // Example: page 2 with pageSize 200 skips 400 items and takes up to 200.
      return list.Skip(page * pageSize).Take(pageSize).ToList();
    }

    /// <summary>
    /// Batch update in pages, run lazily like Insert. People without a resource name are left out
    /// of the request, and a page must not repeat a resource name, because Dictionary.Add throws on
    /// a duplicate key.
    /// </summary>
    public IEnumerable<PersonResult> Update(List<Person> personList, Action<PersonResult, int, int> callback, int batchSize = 200)
    {
      int index = 0;
      int page = 0;
      int count = personList.Count();
      for (; ;)
      {
        IList<Person> page_list_person = GetPage(personList, page++, batchSize);
        if (page_list_person.Count() < 1) break;
        
        BatchUpdateContactsRequest request = new BatchUpdateContactsRequest();
        request.UpdateMask = "addresses,fileAses,biographies,birthdays,clientData,emailAddresses,events,externalIds,genders,imClients,interests,locales,locations,memberships,miscKeywords,names,nicknames,occupations,organizations,phoneNumbers,relations,sipAddresses,urls,userDefined";
        request.Contacts = new Dictionary<string, Person>();
        // Only metadata is read back, so the caller's person object is what gets cached, with its
        // metadata swapped for the server's.
        request.ReadMask = "metadata";
        foreach (Person person in page_list_person) 
        {
          if (person.ResourceName != null)
            request.Contacts.Add(person.ResourceName, person);
        }
        BatchUpdateContactsResponse response;
        System.Exception _exception = null;
        try
        {
          response = _service.People.BatchUpdateContacts(request).Execute();
        }
        catch (System.Exception e)
        {
          _exception = e;
          response = null;
        }
        if (response == null)
        {
          // On a failed call only the people actually placed in the request are reported, each as
          // BadRequest.
          foreach (Person person in request.Contacts.Values)
          {
            PersonResult _result = new PersonResult()
            {
              _person = person,
              _index = index++,
              _status = System.Net.HttpStatusCode.BadRequest,
              _error = _exception.Message,
            };
            callback?.Invoke(_result, index, count);
            yield return _result;
          }
        }
        else
        {
          foreach (Person person in page_list_person)
          {
            // Results are looked up by resource name for every person in the page, in the page's
            // order.
            PersonResponse personResponse = response.UpdateResult[person.ResourceName];
            if (personResponse.HttpStatusCode == 200)
            {
              // The new metadata carries the updated etag, so the next update on the same object
              // is based on the current version.
              person.Metadata = personResponse.Person.Metadata;
              _cache.AddObject<Person>(person.ResourceName, person, "#people");
            }
            PersonResult _result = new PersonResult()
            {
              _person = person,
              _index = index++,
              _status = (System.Net.HttpStatusCode)(personResponse.HttpStatusCode.HasValue ? personResponse.HttpStatusCode.Value : personResponse.Status.Code.Value),
              _error = personResponse.Status.Message,
            };
            callback?.Invoke(_result, index, count);
            yield return _result;
          }
        }
      }
    }

    public Person Update(Person person)
    {
      // Only the fields in UpdatePersonFields are written; the returned person replaces the
      // argument and the cache entry.
      PeopleResource.UpdateContactRequest request = _service.People.UpdateContact(person, person.ResourceName);
      request.UpdatePersonFields = "addresses,fileAses,biographies,birthdays,clientData,emailAddresses,events,externalIds,genders,imClients,interests,locales,locations,memberships,miscKeywords,names,nicknames,occupations,organizations,phoneNumbers,relations,sipAddresses,urls,userDefined";
      GoogleLib.Utility.ExecutionHelper.ExecuteWithRetry(() => person = request.Execute(), TimeSpan.FromMilliseconds(250), 4);
      _cache.AddObject<Person>(person.ResourceName, person, "#people");
      return person;
    }

    /// <summary>
    /// Input for FindContact; null strings are treated as empty, while emailAddress must be
    /// non-null because the matching calls methods on it.
    /// </summary>
    public struct ContactSearchCriteria
    {
      public string[] emailAddress;
      public string fullName;
      public string firstName;
      public string lastName;
      public string yomiFirstName;
      public string yomiLastName;
      public string companyName;
      public string fileAs;
      public bool useCache;
    }
    public List<Person> FindContact(ContactSearchCriteria searchCriteria)
    {
      return FindContact(searchCriteria.emailAddress,
                        searchCriteria.fullName,
                        searchCriteria.firstName,
                        searchCriteria.lastName,
                        searchCriteria.yomiFirstName,
                        searchCriteria.yomiLastName,
                        searchCriteria.companyName,
                        searchCriteria.fileAs,
                        searchCriteria.useCache
                        );
    }
    /// <summary>
    /// A cached person matches when it is not deleted, its emails match, its first organization
    /// name equals companyName (both empty counts), and at least one of the name checks succeeds.
    /// </summary>
    private List<Person> FindContact(string[] emailAddress, string fullName, string firstName, string lastName, string yomiFirstName, string yomiLastName, string companyName, string fileAs, bool useCache = false)
    {
      IEnumerable<Person> allContacts = GetContacts();
      fullName = fullName ?? "";
      firstName = firstName ?? "";
      lastName = lastName ?? "";
      companyName = companyName ?? "";
      fileAs = fileAs ?? "";
      return allContacts.Where
       (
         x =>
         {
           if (x.Metadata != null && x.Metadata.Deleted.GetValueOrDefault()) return false;
           bool matchEmail = false;
           if (x.EmailAddresses == null) x.EmailAddresses = new List<EmailAddress>();
           // Matches when any contact email equals a search address after trimming and ignoring
           // case, or when every search address is empty and the contact has no email; an empty
           // array counts as all empty.
           matchEmail = x.EmailAddresses.Any(y => emailAddress.Any(z => Compare(z, y.Value))) ||
                                       (emailAddress.All(string.IsNullOrEmpty) && x.EmailAddresses.Count == 0);
           if (!matchEmail) return false;
           // Normalized inside the filter, which writes back to the captured fullName on every
           // person checked.
           fullName = GetNormalizedContactName(fullName);
           string gFullName = x.Names != null && x.Names.Any() && !string.IsNullOrEmpty(x.Names[0].DisplayName) ? x.Names[0].DisplayName : "";
           string gCompanyName = x.Organizations != null && x.Organizations.Any() ? x.Organizations[0].Name : "";
           EmailAddress primaryEmailAddress = x.EmailAddresses.FirstOrDefault(p => (p.Metadata != null && p.Metadata.Primary.GetValueOrDefault()));
           bool matchPrimaryEmail = primaryEmailAddress != null && !string.IsNullOrEmpty(primaryEmailAddress.DisplayName) && emailAddress.Any(z=>string.Compare(z, primaryEmailAddress.DisplayName, true) == 0);
           bool matchFullName = CompareContactNames(fullName, gFullName);
           // fileAs is compared against the contact's display name, not a file-as field.
           bool matchFileAsName = CompareContactNames(fileAs, gFullName);
           bool matchCompanyName = Compare(gCompanyName, companyName);
           // Given and family names must both match; phonetic names are tried only when either
           // yomi value is set.
           bool matchFirstNameLastName = x.Names != null && x.Names.Any() ? Compare(x.Names[0].GivenName, firstName) && Compare(x.Names[0].FamilyName, lastName) : false;
           if (!matchFirstNameLastName)
           {
             if (!string.IsNullOrEmpty(yomiFirstName) || !string.IsNullOrEmpty(yomiLastName))
               matchFirstNameLastName = x.Names != null && x.Names.Any() ? Compare(x.Names[0].PhoneticGivenName, yomiFirstName) && Compare(x.Names[0].PhoneticFamilyName, yomiLastName) : false;
           }
           // A full name equal to the contact's company name also counts as a name match.
           if (!string.IsNullOrEmpty(fullName) && !string.IsNullOrEmpty(gCompanyName) && CompareContactNames(fullName, gCompanyName))
           {
             matchFullName = true;
           }
           return matchEmail && 
                  (matchCompanyName && (matchFullName || matchFileAsName || 
                  matchFirstNameLastName || matchPrimaryEmail));
         }).ToList();
    }

    /// <summary>
    /// Uploads the image file's bytes as base64 with the given etag, then copies the returned
    /// metadata and photos onto the caller's person and caches it.
    /// </summary>
    public Person SetContactPhoto(Person person, string imageFile, string eTag = null)
    {
      UpdateContactPhotoRequest request = new UpdateContactPhotoRequest();
      request.ETag = eTag;
      request.PhotoBytes = Convert.ToBase64String(System.IO.File.ReadAllBytes(imageFile));
      request.PersonFields = "metadata,photos";
      PeopleResource.UpdateContactPhotoRequest updateRequest = _service.People.UpdateContactPhoto(request, person.ResourceName);
      UpdateContactPhotoResponse response = null;
      GoogleLib.Utility.ExecutionHelper.ExecuteWithRetry(() => response = updateRequest.Execute(), TimeSpan.FromMilliseconds(250), 10);
      person.Metadata = response.Person.Metadata;
      person.Photos = response.Person.Photos;
      _cache.AddObject<Person>(person.ResourceName, person, "#people");
      return person;
    }
    public Person DeleteContactPhoto(Person person)
    {
      try
      {
        // Acts only when some photo URL contains "photo.jpg"; otherwise, or on any exception, the
        // person is returned unchanged.
        if (person.Photos == null || person.Photos.Any(x=>x.Url.Contains("photo.jpg")) == false) return person;
        return DeleteContactPhoto(person, person.ResourceName);
      }
      catch
      {
        return person;
      }
    }
    private Person DeleteContactPhoto(Person person, string resourceName)
    {
      PeopleResource.DeleteContactPhotoRequest request = _service.People.DeleteContactPhoto(resourceName);
      request.PersonFields = "metadata,photos";
      DeleteContactPhotoResponse response = null;
      GoogleLib.Utility.ExecutionHelper.ExecuteWithRetry(() => response = request.Execute(), TimeSpan.FromMilliseconds(250), 2);
      // The returned metadata and photo list replace the local ones, so the cache reflects the
      // removal and the new etag.
      person.Metadata = response.Person.Metadata;
      person.Photos = response.Person.Photos;
      _cache.AddObject<Person>(person.ResourceName, person, "#people");
      return person;
    }
    /// <summary>
    /// Sends a HEAD request; true only for status 200, and any exception, including error statuses,
    /// yields false.
    /// </summary>
    private bool UriExists(string url)
    {
      try
      {
        HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
        request.Method = "HEAD";
        HttpWebResponse response = request.GetResponse() as HttpWebResponse;
        return response.StatusCode == HttpStatusCode.OK;
      }
      catch
      {
        return false;
      }
    }
    /// <summary>
    /// Picks a photo by source type, preferring CONTACT, then DOMAIN_PROFILE, then PROFILE, and
    /// returns its Content-Length by opening the URL; -1 when there are no photos or none of those
    /// types.
    /// </summary>
    public long GetContactPhotoSize(Person person)
    {
      using (WebClient wc = new WebClient())
      {
        Photo avatarPhoto = null;
        if (person.Photos == null) return -1;
        if (person.Photos.Any(x => x.Metadata.Source.Type == "CONTACT")) 
          avatarPhoto = person.Photos.FirstOrDefault(x => x.Metadata.Source.Type == "CONTACT");
        else if (person.Photos.Any(x => x.Metadata.Source.Type == "DOMAIN_PROFILE"))
          avatarPhoto = person.Photos.FirstOrDefault(x => x.Metadata.Source.Type == "DOMAIN_PROFILE");
        else avatarPhoto = person.Photos.FirstOrDefault(x => x.Metadata.Source.Type == "PROFILE");
        if (avatarPhoto != null)
        {
          // Content-Length is read from the response headers after opening the stream; a missing
          // header converts to 0.
          using (wc.OpenRead(avatarPhoto.Url))
            return Convert.ToInt64(wc.ResponseHeaders["Content-Length"]);
        }
        return -1;
      }
    }
    
    /// <summary>
    /// Uses the same source-type priority as GetContactPhotoSize, but requires a non-null photo
    /// list and a matching photo. The file is named after the last URL segment and overwrites any
    /// existing file of that name.
    /// </summary>
    public string GetContactPhoto(Person person, string outputFolder)
    {
      using (WebClient wc = new WebClient())
      {
        Photo avatarPhoto = null;
        if(person.Photos.Any(x=>x.Metadata.Source.Type == "CONTACT")) avatarPhoto = person.Photos.FirstOrDefault(x => x.Metadata.Source.Type == "CONTACT");
        else if (person.Photos.Any(x => x.Metadata.Source.Type == "DOMAIN_PROFILE")) avatarPhoto = person.Photos.FirstOrDefault(x => x.Metadata.Source.Type == "DOMAIN_PROFILE");
        else avatarPhoto = person.Photos.FirstOrDefault(x => x.Metadata.Source.Type == "PROFILE");
        string fileName = Path.Combine(outputFolder, Path.GetFileName(avatarPhoto.Url));
        wc.DownloadFile(avatarPhoto.Url, fileName);
        return fileName;
      }
    }

		#region Dispose
		public void Dispose()
    {
      // Disposing the service disposes the cache it was given, including one passed to a
      // constructor.
      _cache.Dispose();
    }
    #endregion
    public DateTime GetEntryUpdated(Person contactEntry)
    {
      // Returns the first source's update time; if it is null, the cast to DateTime throws.
      return (DateTime)(contactEntry.Metadata.Sources[0].UpdateTimeDateTimeOffset?.DateTime);
    }
  }
}
