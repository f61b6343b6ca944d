/*
 * Synchronizes contacts between one Outlook folder and a CardDav address book in either direction,
 * using a sync table that pairs an Outlook entry ID with a server card ID and stores the card's
 * eTag and the Outlook modification time. UpdateOutlookContacts pulls server cards into Outlook
 * through WriteOutlookContact, and UpdateServerContacts pushes Outlook contacts to the server
 * through WriteServerContact. Both passes skip pairs that IsModified reports as unchanged, and
 * they match unpaired items by email and name before creating new ones. Both then offer the sync
 * entries left over for deletion through a selection form. The abort flag and ActiveSubject are
 * shared by both passes: each pass clears the flag when it starts and checks it while looping, and
 * ActiveSubject names the item in progress for the status and error events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Outlook = Microsoft.Office.Interop.Outlook;
using CardDav;
using System.Windows.Forms;
using System.Collections.Specialized;
using torralia.core.configuration;
using torralia.core.utility;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using System.Globalization;
using WebDavLib;

namespace torralia.core
{
  /// <summary>
  /// One instance wraps a single Outlook application and a single CardDav client, and both sync
  /// directions reuse them, so the client's endpoint and address book are fixed for the life of the
  /// controller.
  /// </summary>
  public class ContactDavController : IController
  {
    /// <summary>
    /// Set by AbortCurrentSync and cleared at the start of each Update pass. The main loops of both
    /// passes return false when it is seen. In the delete phase the Outlook-side pass stops
    /// deleting and still returns true, while the server-side pass returns false.
    /// </summary>
    private bool _abortSync;
    private Outlook._Application _outlook;
    /// <summary>
    /// Supplies the cards, single-card reads, searches, saves, deletes, groups, photo downloads and
    /// the endpoint URI that every save is made against.
    /// </summary>
    private CardDavClient _contactService;
    /// <summary>
    /// Built in the constructor from the same Outlook application, and used for every folder lookup
    /// and every contact read, search, create, save, delete and picture operation.
    /// </summary>
    private OutlookService _outlookService;

    /// <summary>
    /// Set for each item to the card's formatted name or the Outlook contact's subject. It is
    /// passed to OnError and shown through OnStatus so that callbacks can name the item being
    /// processed.
    /// </summary>
    public string ActiveSubject { get; set; }

    public string _activeSubject = "";

    /// <summary>
    /// Raised when writing one item fails. allowRetry is passed by reference and starts as true; if
    /// the handler leaves it true, the pass stops and returns false. If the handler sets it to
    /// false, the failing item is skipped and the pass continues.
    /// </summary>
    public event OnContactErrorHandler OnError;

    /// <summary>
    /// Receives a caption, the current subject, a position and a total. The first call of each pass
    /// passes 0 and 0 while the cards are still being read.
    /// </summary>
    public event OnStatusEventHandler OnStatus;

    /// <summary>
    /// Only raises the flag; the running pass sees it at its next check, so the item currently
    /// being written finishes or fails first.
    /// </summary>
    public void AbortCurrentSync()
    {
      _abortSync = true;
    }

    /// <summary>
    /// The flag starts false; the Outlook service is bound to the same application object that is
    /// passed in.
    /// </summary>
    public ContactDavController(Outlook._Application outlook, CardDavClient contactService)
    {
      _abortSync = false;
      _outlook = outlook;
      _outlookService = new OutlookService(outlook);
      _contactService = contactService;
    }

    /// <summary>
    /// Server-to-Outlook pass. It returns true when the loop ends normally or the nag timer breaks
    /// it, and false when aborted or when an error handler leaves allowRetry true. It throws when
    /// the folder cannot be opened or when the Outlook search for a match fails.
    /// </summary>
    public bool UpdateOutlookContacts(SyncTable syncTable, ContactFeedMapping feedMapping)
    {
      EventLogger.Trace("UpdateOutlookTasks()");

      // The change is made on the mapping object passed in; with AllowDeletes false, the delete
      // phase at the end is skipped entirely.
      if (!Controller.IsRegistered()) feedMapping.AllowDeletes = false;
      // Cleared here so that an abort requested during an earlier run does not stop this one
      // straight away.
      _abortSync = false;

      // The folder is located by the folder ID and store ID saved in the mapping; a null result
      // means the stored IDs no longer resolve.
      Outlook.MAPIFolder folder = _outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);

      if (folder == null)
      {
        throw new Exception(string.Format("The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync mapping and reselect the Outlook folder to sync with.", "CardDav contacts"));
      }

      // Working list of every pair for this feed. Each card that is handled removes its entry, so
      // the entries still present after the loop belong to cards no longer returned by the server,
      // and their Outlook contacts become deletion candidates.
      SyncEntryList syncEntries = syncTable.GetSyncEntries(feedMapping.FeedId);

      if (OnStatus != null)
      {
        OnStatus(string.Format("Reading CardDav [{0}] contacts ...", feedMapping.Username), "...", 0, 0);
      }

      IEnumerable<CardDav.Card.vCard> vCardContacts = null;

      // All cards are fetched before the loop starts, and the loop below walks them one at a time.
      vCardContacts = _contactService.GetCards(false);

      int taskCounter = 0;
      int naggTimer = 0;
      int totalCount = -1;

      EventLogger.Trace("=================================================================");
      EventLogger.Trace("CardDav Contact Path  = [{0}]", feedMapping.ContactGroupPath);
      EventLogger.Trace("Outlook Contact Path  = [{0}]", folder.FolderPath);
      EventLogger.Trace("Sync Entries          = [{0}]", syncEntries.Count);
      EventLogger.Trace("CardDav Contact       = [{0}]", totalCount);
      EventLogger.Trace("Outlook Contact       = [{0}]", folder.Items.Count);
      EventLogger.Trace("=================================================================");

      foreach (CardDav.Card.vCard contactEntry in vCardContacts)
      {
        if (_abortSync) return false;

        ActiveSubject = contactEntry.FormattedName;
        taskCounter++;

        // A break here, unlike the abort check, still lets the delete phase run and the method
        // return true.
        if (Controller.NaggTime(ref naggTimer)) break;
        if (OnStatus != null) OnStatus(string.Format("Syncng CardDav [{0}] contact ...", feedMapping.ContactGroupName), ActiveSubject, taskCounter, totalCount);

        Outlook._ContactItem contactItem = null;
        // Finds the pair whose server card ID matches this card within this feed; null marks the
        // card as new to the table.
        SyncEntry syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, contactEntry.ID);

        EventLogger.Trace("CONTACT: IDX [{0}] ID [{1}] UID [{2}] SUB [{3}] NEW: [{4}]", taskCounter, contactEntry.ID, contactEntry.UID, ActiveSubject, (syncEntry == null));

        // When the eTag is unchanged, the only work is dropping the entry from the leftover list,
        // so the paired Outlook contact is neither rewritten nor offered for deletion.
        if (syncEntry != null && !IsModified(syncEntry, contactEntry))
        {
          syncEntries.Remove(syncEntry);
        }
        else
        {
          // The card changed and a pair exists, so its Outlook contact is loaded. If the read
          // fails, the entry is dropped from the leftover list, which keeps the contact from being
          // deleted, and the card is skipped for this run.
          if (syncEntry != null)
          {
            try
            {
              contactItem = _outlookService.GetOutlookContact(folder, syncEntry.OUTLOOK_ENTRYID);
            }
            catch (Exception ex)
            {
              EventLogger.TraceError("Failure reading Outlook entry.", ex);
              syncEntries.Remove(syncEntry);
              continue;
            }
          }

          // Only for cards with no pair: every card email plus the name parts become search
          // criteria. A card without a Name searches with empty name strings, and the phonetic
          // names are passed through unchanged, null included.
          if (contactItem == null && syncEntry == null)
          {
            var searchEmail = new List<string>();

            if (contactEntry.EmailAddresses != null)
            {
              foreach (CardDav.Card.EmailAddress emailAddress in contactEntry.EmailAddresses)
              {
                searchEmail.Add(emailAddress.Email);
              }
            }

            List<Outlook._ContactItem> contactItems = null;

            try
            {
              var contactFilter = new OutlookService.ContactSearchCriteria()
              {
                emailAddress = searchEmail.ToArray(),
                fullName = (contactEntry.Name != null) ? contactEntry.FormattedName : "",
                firstName = (contactEntry.Name != null) ? contactEntry.Name.FirstName : "",
                lastName = (contactEntry.Name != null) ? contactEntry.Name.LastName : "",
                companyName = contactEntry.Organization.OrganizationName ?? "",
                fileAs = (contactEntry.Name != null) ? contactEntry.FormattedName : "",
                yomiFirstName = contactEntry.PhoneticFirstName ?? null,
                yomiLastName = contactEntry.PhoneticLastName ?? null
              };

              contactItems = _outlookService.FindOutlookContact(folder, contactFilter);
            }
            catch (Exception ex)
            {
              // Search failures are not routed through OnError; the new exception carries the
              // subject and ends the whole pass.
              throw new Exception(string.Format("Failure while searching for matching Outlook contact: {0}. {1}", ActiveSubject, ex.Message));
            }

            // Takes the first matching Outlook contact that is not already paired in this feed, so
            // that one contact is never linked to two cards. For example, with two matches where
            // the first is paired, the second is used; if every match is paired, a new contact is
            // created.
            contactItem = contactItems.FirstOrDefault(x => syncTable.FindByOutlookID(feedMapping.FeedId, x.EntryID) == null);
          }

          // Creating, writing, saving and recording the pair share one handler, so a failure at
          // any step goes through the same abort and OnError handling.
          try
          {
            if (contactItem == null)
            {
              contactItem = _outlookService.CreateOutlookContact(folder);
            }

            WriteOutlookContact(contactItem, contactEntry, feedMapping);
            
            // With automatic group linking, Outlook categories are replaced by the names of the
            // server groups that contain this card, overwriting any categories WriteOutlookContact
            // set.
            if (feedMapping.AutoLinkCategory2Groups)
            {
              contactItem.Categories = ParseUtil.JoinString(_contactService.GetGroupMembership(contactEntry).Select(x => x.FormattedName).ToList());
            }
            // The entry ID and modification time recorded below are read after this save, so they
            // describe the stored item.
            _outlookService.SaveOutlookContact(contactItem);

            if (syncEntry == null) syncEntry = new SyncEntry();

            EventLogger.Trace("CONTACT: IDX [{0}] ID [{1}] UID [{2}] SUB [{3}] NEW: [{4}]", taskCounter, contactEntry.ID, contactEntry.UID, ActiveSubject, (syncEntry == null));

            // Records both sides of the pair: the card ID, UID and eTag (the eTag is what
            // IsModified compares on the next pull), and the Outlook entry ID and UTC modification
            // time (compared by the Outlook-side IsModified in the push direction).
            syncEntry.GOOGLE_ENTRYID = contactEntry.ID;
            syncEntry.GOOGLE_ENTRYURI = contactEntry.UID;
            syncEntry.GOOGLE_SOURCE = feedMapping.ContactGroupPath;
            syncEntry.GOOGLE_LASTUPDATE = DateTime.UtcNow;
            syncEntry.EXTERNAL_SYNC_TAG = contactEntry.eTag;
            syncEntry.OUTLOOK_ENTRYID = contactItem.EntryID;
            syncEntry.OUTLOOK_LASTUPDATE = contactItem.LastModificationTime.ToUniversalTime();
            syncEntry.OUTLOOK_FOLDERID = folder.EntryID;
            syncEntry.FEEDID = feedMapping.FeedId;

            syncTable.Set(syncEntry, true);

            syncEntries.Remove(syncEntry);
          }
          catch (Exception ex)
          {
            // An abort that arrives while an item is failing returns false without consulting the
            // error handler.
            if (_abortSync) return false;

            bool allowRetry = true;

            if (OnError != null) OnError(ex, feedMapping, ActiveSubject, ref allowRetry);

            // When the handler sets allowRetry to false, the item is skipped and the removal below
            // still takes its entry out of the leftover list, so its Outlook contact is not
            // offered for deletion.
            if (allowRetry) return false;
          }
          if (syncEntry != null) syncEntries.Remove(syncEntry);
        }
      }

      // The delete phase runs only when deletes are allowed, some entries were not matched by any
      // current card, and no abort was requested.
      if (feedMapping.AllowDeletes && syncEntries.Count > 0 && !_abortSync)
      {
        frmDeleteItems deleteForm = new frmDeleteItems(frmDeleteItems.DeleteType.Outlook, frmDeleteItems.DeleteItemType.Contact, folder.FullFolderPath);
        
        // For each leftover entry, the paired Outlook contact is read. If it still exists, it is
        // added to the form under its subject. If it cannot be read, the pair is dropped from the
        // table, since there is nothing left to delete.
        for (int idx = 0; (idx < syncEntries.Count && syncEntries.Count>0); idx++)
        {
          SyncEntry syncEntry = syncEntries[idx];
          EventLogger.Trace("Delete Entry: ID [{0}] [{1}] OutlookID [{2}]", idx, syncEntry.ID, syncEntry.OUTLOOK_ENTRYID);

          Outlook._ContactItem contactItem = null;
          try
          {
            if ( OnStatus != null) OnStatus("Reading Outlook contact ...", null, idx + 1, syncEntries.Count);

            contactItem = _outlookService.GetOutlookContact(folder, syncEntry.OUTLOOK_ENTRYID);
          }
          catch (Exception ex)
          {
            EventLogger.TraceError("Failure while reading Outlook contact. ", ex);
          }

          if (contactItem != null)
          {
            deleteForm.AddSelection(contactItem.Subject, syncEntry, false);
          }
          else
          {
            if (syncEntry != null) syncTable.RemoveEntry(syncEntry);
          }
        }

          // Holds every entry added above; it is used as is when no confirmation is required.
          var selection = deleteForm.GetSelection();

        // With confirmation on, OK takes the user's choices. Any other dialog result clears the
        // selection, so nothing is deleted or unpaired in this run.
        if (feedMapping.ConfirmDeletes && selection.Count > 0)
        {
          DialogResult result = deleteForm.ShowDialog();

          if (result == DialogResult.OK) selection = deleteForm.GetSelection();
          else selection.Clear();
        }

        if (selection.Count > 0)
        {
          // Entries not marked for deletion lose their pair, so their Outlook contacts stay in
          // place but are treated as unpaired on later runs.
          selection.ForEach(x => { if (!x.Delete) syncTable.RemoveEntry(x.Object as SyncEntry); });

          // From here on, only entries the form marks for deletion remain.
          selection = selection.Where(x => x.Delete == true).ToList();

          int totalItems = 0;

          // Each deletion has its own error handler. A failure is logged, the pair stays in the
          // table, and the loop moves on to the next entry.
          foreach (frmDeleteItems.DeleteEntry deleteEntry in selection)
          {
            try
            {
              SyncEntry syncEntry = deleteEntry.Object as SyncEntry;
              // Breaking here leaves the remaining selected entries untouched; the method still
              // returns true.
              if (_abortSync) break;
              Outlook._ContactItem contactItem = _outlookService.GetOutlookContact(folder, syncEntry.OUTLOOK_ENTRYID);
              if (OnStatus != null) OnStatus("Deleting Outlook contact ...", contactItem.Subject, ++totalItems, selection.Count);
              _outlookService.DeleteOutlookContact(contactItem);
              syncTable.RemoveEntry(syncEntry);
            }
            catch (Exception ex)
            {
              EventLogger.TraceError("Failure while deleting contact. ", ex);
            }
          }
        }
      }
      return true;
    }

    /// <summary>
    /// Copies Outlook fields onto the card and returns that card. A null card is replaced by a new
    /// one with a fresh UID, version 3.0 and an empty eTag. Addresses, emails and phones are
    /// rebuilt from Outlook on every call, while other card items survive unless a field map
    /// touches them.
    /// </summary>
    private CardDav.Card.vCard WriteServerContact(CardDav.Card.vCard vCard, Outlook._ContactItem contactItem, ContactFeedMapping feedMapping)
    {
      if (vCard == null)
      {
        vCard = new CardDav.Card.vCard();
        vCard.UID = Guid.NewGuid().ToString("d"); // Required when using HTTP
        vCard.Version = "3.0";
        vCard.eTag = ""; // required if you are going to save!
      }

      vCard.Anniversary = contactItem.Anniversary;
      vCard.Spouse = contactItem.Spouse;
      vCard.NickName = contactItem.NickName;
      vCard.Role = contactItem.Profession;

      vCard.Name = new CardDav.Card.Name(contactItem.LastName, contactItem.FirstName, contactItem.MiddleName, contactItem.Title, contactItem.Suffix);
      // The formatted name falls back to the company name when FullName is null, and to "(blank)"
      // below when both are empty, so the card is never saved without a formatted name.
      vCard.FormattedName = contactItem.FullName ?? contactItem.CompanyName;

      vCard.Organization = new CardDav.Card.Organization(contactItem.CompanyName, contactItem.Department);

      if ( string.IsNullOrEmpty(vCard.FormattedName)) vCard.FormattedName = "(blank)";

      vCard.PhoneticFirstName = contactItem.YomiFirstName;
      vCard.PhoneticLastName = contactItem.YomiLastName;

      vCard.Title = contactItem.JobTitle;
      vCard.NoteText = contactItem.Body;
      // A year of 4501 on the Outlook side is treated as no date and becomes null on the card;
      // WriteOutlookContact writes 4501-01-01 back for null dates.
      vCard.BirthDate = (contactItem.Birthday.Year == 4501) ? (DateTime?)null : contactItem.Birthday;
      vCard.Anniversary = (contactItem.Anniversary.Year == 4501) ? (DateTime?)null : contactItem.Anniversary;
      vCard.IMAddress = contactItem.IMAddress;

      // Any Outlook gender other than female or male maps to unknown.
      if (contactItem.Gender == Outlook.OlGender.olFemale)
      {
        vCard.Gender = CardDav.Card.vCard.vCardGender.female;
      }
      else if ( contactItem.Gender == Outlook.OlGender.olMale)
      {
        vCard.Gender = CardDav.Card.vCard.vCardGender.male;
      }
      else
      {
        vCard.Gender = CardDav.Card.vCard.vCardGender.unknown;
      }

      // The address list is emptied and refilled, one entry per Outlook address block. A block is
      // written only when its combined address text is non-empty, and the extended-address part is
      // always passed as an empty string.
      vCard.Addresses.Clear();

      if (!string.IsNullOrEmpty(contactItem.HomeAddress))
      {
        vCard.Addresses.Add(CardDav.Card.DeliveryAddressType_enum.Home, contactItem.HomeAddressPostOfficeBox, "", contactItem.HomeAddressStreet, contactItem.HomeAddressCity, contactItem.HomeAddressState, contactItem.HomeAddressPostalCode, contactItem.HomeAddressCountry);
      }
      if (!string.IsNullOrEmpty(contactItem.BusinessAddress))
      {
        vCard.Addresses.Add(CardDav.Card.DeliveryAddressType_enum.Work, contactItem.BusinessAddressPostOfficeBox, "", contactItem.BusinessAddressStreet, contactItem.BusinessAddressCity, contactItem.BusinessAddressState, contactItem.BusinessAddressPostalCode, contactItem.BusinessAddressCountry);
      }
      if (!string.IsNullOrEmpty(contactItem.OtherAddress))
      {
        vCard.Addresses.Add(CardDav.Card.DeliveryAddressType_enum.Other, contactItem.OtherAddressPostOfficeBox, "", contactItem.OtherAddressStreet, contactItem.OtherAddressCity, contactItem.OtherAddressState, contactItem.OtherAddressPostalCode, contactItem.OtherAddressCountry);
      }


      // Only the first work-typed URL is synced: it is updated, added when missing, or removed
      // when Outlook has no web page. Other URLs on the card are left alone.
      var webPage = vCard.WebAddresses.Source.FirstOrDefault(x => (x.NumberType & CardDav.Card.WebAddressType_enum.Work) == CardDav.Card.WebAddressType_enum.Work);

      if (!string.IsNullOrEmpty(contactItem.WebPage))
      {
        if (webPage == null)
        { 
           vCard.WebAddresses.Add(CardDav.Card.WebAddressType_enum.Work, contactItem.WebPage);
        }
        else
        {
          webPage.Address = contactItem.WebPage;
        }
      }
      else 
      if (webPage != null)
      {
        vCard.WebAddresses.Remove(webPage);
      }

      // The picture goes through a temporary file, and the card's photo is replaced only when
      // SavePicture reports success. A contact without a picture leaves the card's existing photo
      // in place.
      if (feedMapping.SyncPhotos && _outlookService.ContactHasPicture(contactItem))
      {
        var tempFileName = Path.GetTempFileName();

        if (_outlookService.SavePicture(contactItem, tempFileName))
        {
          vCard.Photo = System.Drawing.Image.FromFile(tempFileName);
        }
      }

      // Up to three addresses are written, all typed Internet, in the order Email1 to Email3.
      // WriteOutlookContact reads positions 0 to 2 back into the same fields.
      vCard.EmailAddresses.Clear();

      if (!string.IsNullOrEmpty(contactItem.Email1Address))
      {
        vCard.EmailAddresses.Add(CardDav.Card.EmailAddressType_enum.Internet, contactItem.Email1Address);
      }

      if (!string.IsNullOrEmpty(contactItem.Email2Address))
      {
        vCard.EmailAddresses.Add(CardDav.Card.EmailAddressType_enum.Internet, contactItem.Email2Address);
      }

      if (!string.IsNullOrEmpty(contactItem.Email3Address))
      {
        vCard.EmailAddresses.Add(CardDav.Card.EmailAddressType_enum.Internet, contactItem.Email3Address);
      }

      // A copy of the numbers is taken before they are cleared, so that the type of the originally
      // preferred number is still known when the primary phone is handled at the end.
      var cardPhoneNumbers = new List<CardDav.Card.PhoneNumber>(vCard.PhoneNumbers.Cast<CardDav.Card.PhoneNumber>());

      var primaryPhone = cardPhoneNumbers.FirstOrDefault(x => (x.NumberType & CardDav.Card.PhoneNumberType_enum.Pref) == CardDav.Card.PhoneNumberType_enum.Pref);

      // Numbers are rebuilt from the Outlook fields in a fixed order. The second home and second
      // business numbers reuse the Home and Work types, so reading them back depends on order: the
      // second Home match becomes Home2.
      vCard.PhoneNumbers.Clear();

      if (!string.IsNullOrEmpty(contactItem.MobileTelephoneNumber))
      {
        // The mobile number carries no Work marker, so the Work lookup never takes it.
        vCard.PhoneNumbers.Add(CardDav.Card.PhoneNumberType_enum.Cell | CardDav.Card.PhoneNumberType_enum.Voice, ParseUtil.FormatPhoneNumber(contactItem.MobileTelephoneNumber));
      }
      if (!string.IsNullOrEmpty(contactItem.CarTelephoneNumber))
      {
        vCard.PhoneNumbers.Add(CardDav.Card.PhoneNumberType_enum.Car, ParseUtil.FormatPhoneNumber(contactItem.CarTelephoneNumber));
      }
      if (!string.IsNullOrEmpty(contactItem.RadioTelephoneNumber))
      {
        vCard.PhoneNumbers.Add(CardDav.Card.PhoneNumberType_enum.Radio, ParseUtil.FormatPhoneNumber(contactItem.RadioTelephoneNumber));
      }
      if (!string.IsNullOrEmpty(contactItem.ISDNNumber))
      {
        vCard.PhoneNumbers.Add(CardDav.Card.PhoneNumberType_enum.ISDN, ParseUtil.FormatPhoneNumber(contactItem.ISDNNumber));
      }
      if (!string.IsNullOrEmpty(contactItem.PagerNumber))
      {
        vCard.PhoneNumbers.Add(CardDav.Card.PhoneNumberType_enum.Pager, ParseUtil.FormatPhoneNumber(contactItem.PagerNumber));
      }
      if (!string.IsNullOrEmpty(contactItem.HomeTelephoneNumber))
      {
        vCard.PhoneNumbers.Add(CardDav.Card.PhoneNumberType_enum.Home, ParseUtil.FormatPhoneNumber(contactItem.HomeTelephoneNumber));
      }
      if (!string.IsNullOrEmpty(contactItem.Home2TelephoneNumber))
      {
        vCard.PhoneNumbers.Add(CardDav.Card.PhoneNumberType_enum.Home, ParseUtil.FormatPhoneNumber(contactItem.Home2TelephoneNumber));
      }
      if (!string.IsNullOrEmpty(contactItem.BusinessTelephoneNumber))
      {
        vCard.PhoneNumbers.Add(CardDav.Card.PhoneNumberType_enum.Work, ParseUtil.FormatPhoneNumber(contactItem.BusinessTelephoneNumber));
      }
      if (!string.IsNullOrEmpty(contactItem.Business2TelephoneNumber))
      {
        vCard.PhoneNumbers.Add(CardDav.Card.PhoneNumberType_enum.Work, ParseUtil.FormatPhoneNumber(contactItem.Business2TelephoneNumber));
      }
      if (!string.IsNullOrEmpty(contactItem.HomeFaxNumber))
      {
        vCard.PhoneNumbers.Add(CardDav.Card.PhoneNumberType_enum.HomeFAX, ParseUtil.FormatPhoneNumber(contactItem.HomeFaxNumber));
      }
      if (!string.IsNullOrEmpty(contactItem.BusinessFaxNumber))
      {
        vCard.PhoneNumbers.Add(CardDav.Card.PhoneNumberType_enum.WorkFAX, ParseUtil.FormatPhoneNumber(contactItem.BusinessFaxNumber));
      }
      if (!string.IsNullOrEmpty(contactItem.OtherFaxNumber))
      {
        vCard.PhoneNumbers.Add(CardDav.Card.PhoneNumberType_enum.OtherFAX, ParseUtil.FormatPhoneNumber(contactItem.OtherFaxNumber));
      }
      if (!string.IsNullOrEmpty(contactItem.CompanyMainTelephoneNumber))
      {
        vCard.PhoneNumbers.Add(CardDav.Card.PhoneNumberType_enum.MainNumber, ParseUtil.FormatPhoneNumber(contactItem.CompanyMainTelephoneNumber));
      }
      if (!string.IsNullOrEmpty(contactItem.OtherTelephoneNumber))
      {
        vCard.PhoneNumbers.Add(CardDav.Card.PhoneNumberType_enum.OtherNumber, ParseUtil.FormatPhoneNumber(contactItem.OtherTelephoneNumber));
      }

      // The Outlook primary number is marked by adding the Pref flag to the written number whose
      // text equals it exactly. Because the written numbers were passed through FormatPhoneNumber,
      // the match holds only when formatting leaves the value unchanged.
      if (!string.IsNullOrEmpty(contactItem.PrimaryTelephoneNumber))
      { 
          var primaryPhoneNumber = vCard.PhoneNumbers.Cast<CardDav.Card.PhoneNumber>().ToList().FirstOrDefault(x => x.Number == contactItem.PrimaryTelephoneNumber);

          if (primaryPhoneNumber != null)
          {
              primaryPhoneNumber.NumberType |= CardDav.Card.PhoneNumberType_enum.Pref;
          }
          else
          if (primaryPhone != null)
          {
              // No written number matches the Outlook primary phone, so add it
              // again using the type of the card's original preferred number
              vCard.PhoneNumbers.Add(primaryPhone.NumberType, ParseUtil.FormatPhoneNumber(contactItem.PrimaryTelephoneNumber));
          }
      }

      // Outlook categories are split and joined with commas into the card's category text.
      if (feedMapping.LinkCategory2Groups)
      {
        vCard.Categories = string.Join(",", ParseUtil.SplitString(contactItem.Categories).Cast<string>());
      }

      // For mappings whose account type is "iCloud", five fixed Outlook properties are mapped to
      // typed, labelled card items. The user's own field maps run afterwards, so a user map that
      // targets the same item overwrites the value set here.
      if (feedMapping.GoogleAccountType == "iCloud")
      {
        UserMapOutloo2CardDav(contactItem, vCard, "AssistantName", "X-ABRELATEDNAMES", "_$!<Assistant>!$_");
        UserMapOutloo2CardDav(contactItem, vCard, "Spouse", "X-ABRELATEDNAMES", "_$!<Spouse>!$_");
        UserMapOutloo2CardDav(contactItem, vCard, "AssistantTelephoneNumber", "TEL", "_$!<AssistantPhone>!$_");
        UserMapOutloo2CardDav(contactItem, vCard, "ManagerName", "X-ABRELATEDNAMES", "_$!<Manager>!$_");
        UserMapOutloo2CardDav(contactItem, vCard, "Children", "X-ABRELATEDNAMES", "_$!<Child>!$_");
      }

      foreach (ContactFeedMapping.ContactFieldMap item in feedMapping.DavFieldMap.Where(x => x.enabled))
      {
        UserMapOutloo2CardDav(contactItem, vCard, item.oFieldName, item.vfieldType, item.vfieldLabel);
      }

      return vCard;
    }

    /// <summary>
    /// Copies a card onto an Outlook contact without saving it, since the caller saves. Most fields
    /// are assigned even when the card value is null or missing, so data removed on the server is
    /// cleared in Outlook rather than kept.
    /// </summary>
    private void WriteOutlookContact(Outlook._ContactItem contactItem, CardDav.Card.vCard vCard, ContactFeedMapping feedMapping)
    {
      // Contacts may arrive with no name fields. Reset them to an empty
      // name so the loaded card stays the source of truth and no stale
      // Outlook values are kept.
      if (vCard.Name == null)
      {
        vCard.Name = new CardDav.Card.Name("", "", "", "", "");
      }

      contactItem.Spouse = vCard.Spouse;
      contactItem.YomiFirstName = vCard.PhoneticFirstName;
      contactItem.YomiLastName = vCard.PhoneticLastName;
      contactItem.Department = vCard.Organization.Department;
      contactItem.NickName = vCard.NickName;
      contactItem.Profession = vCard.Role;

      contactItem.FullName = vCard.FormattedName;
      contactItem.FirstName = vCard.Name.FirstName;
      contactItem.LastName = vCard.Name.LastName;
      contactItem.MiddleName = vCard.Name.AdditionalNames;
      contactItem.Suffix = vCard.Name.HonorificSuffix;
      contactItem.Title = vCard.Name.HonorificPerfix;

      contactItem.CompanyName = vCard.Organization.OrganizationName;
      contactItem.JobTitle = vCard.Title;
      contactItem.Body = vCard.NoteText;
      // Missing dates become 4501-01-01, the same value WriteServerContact reads back as no date.
      contactItem.Anniversary = (vCard.Anniversary == null) ? new DateTime(4501, 1, 1) : (DateTime)vCard.Anniversary;
      contactItem.Birthday = (vCard.BirthDate == null) ? new DateTime(4501, 1, 1) : (DateTime)vCard.BirthDate;
      contactItem.IMAddress = vCard.IMAddress;

      if (vCard.Gender == CardDav.Card.vCard.vCardGender.female)
      {
        contactItem.Gender = Outlook.OlGender.olFemale;
      }
      else
      if (vCard.Gender == CardDav.Card.vCard.vCardGender.male)
      {
        contactItem.Gender = Outlook.OlGender.olMale;
      }
      else
      {
        contactItem.Gender = Outlook.OlGender.olUnspecified;
      }

      var webAddresses = vCard.WebAddresses.Cast<CardDav.Card.WebAddress>().ToList();

      // Takes the first work-typed URL, or null when there is none, which clears the Outlook web
      // page.
      contactItem.WebPage = webAddresses.Where(x => (x.NumberType & CardDav.Card.WebAddressType_enum.Work) == CardDav.Card.WebAddressType_enum.Work).Select(z => z.Address).FirstOrDefault();

      // A card without a photo removes the Outlook picture. Otherwise the photo is downloaded,
      // saved as a JPEG under a new GUID file name in the temp folder, and attached. A failure is
      // only logged, and the temp file is deleted in either case.
      if (feedMapping.SyncPhotos)
      {
        if (!vCard.HasPhoto)
        {
          contactItem.RemovePicture();
        }
        else
        {
          string photoPath = Path.GetTempPath();
          string filePath;

          filePath = Path.Combine(photoPath, Guid.NewGuid() + ".jpg");

          try
          {
            using (System.Drawing.Image tmpImage = _contactService.DownloadPhoto(vCard))
            {
              tmpImage.Save(filePath, System.Drawing.Imaging.ImageFormat.Jpeg);
            }

            contactItem.AddPicture(filePath);
          }
          catch (Exception e)
          {
            EventLogger.TraceError("Failed to save contact image => " + e.Message, e);
          }

          if (File.Exists(filePath)) File.Delete(filePath);
        }
      }

      // The card's categories are normalized through split and join, replacing whatever categories
      // the contact had.
      if (feedMapping.LinkCategory2Groups)
      {
        contactItem.Categories = ParseUtil.JoinString(ParseUtil.SplitString(vCard.Categories));
      }

      // Add the predetermined categories to the contact item.
      // Only apply if not in the restricted category, and doesn't also have link category specified
      if (feedMapping.RestrictByCategory == false && feedMapping.FilterByCategory == true && feedMapping.AssignCategores == true && feedMapping.Categories != null && feedMapping.Categories.Length > 0)
      {
        // Configured categories are merged into the existing list, skipping any already present,
        // and the result is joined with the current culture's list separator. For example,
        // existing "A" plus configured "A" and "B" gives "A", separator, "B".
        StringCollection cat = ParseUtil.SplitString(contactItem.Categories);

        for (int idx = 0; idx < feedMapping.Categories.Length; idx++)
        {
          if (!ParseUtil.Contains(cat, feedMapping.Categories[idx]))
          {
            cat.Add(feedMapping.Categories[idx]);
          }
        }

        // Starting from null keeps a separator from leading the string; if the list is empty the
        // categories end up null.
        string categories = null;

        foreach (string item in cat)
        {
          if (categories != null) categories += CultureInfo.CurrentCulture.TextInfo.ListSeparator;
          categories += item;
        }
        contactItem.Categories = categories;
      }

      // Card addresses at positions 0, 1 and 2 fill Email1 to Email3, and a missing position sets
      // its field to null, clearing any stale address.
      contactItem.Email1Address = vCard.EmailAddresses.Count > 0 ? vCard.EmailAddresses[0].Email : null;
      contactItem.Email2Address = vCard.EmailAddresses.Count > 1 ? vCard.EmailAddresses[1].Email : null;
      contactItem.Email3Address = vCard.EmailAddresses.Count > 2 ? vCard.EmailAddresses[2].Email : null;

      // Each Outlook phone field takes the first card number that GetCardPhone accepts for its
      // type. A field with no match is set to null, which clears numbers removed on the server.
      var cardPhoneNumbers = new List<CardDav.Card.PhoneNumber>(vCard.PhoneNumbers.Cast<CardDav.Card.PhoneNumber>());

      contactItem.CompanyMainTelephoneNumber = GetCardPhone(cardPhoneNumbers,CardDav.Card.PhoneNumberType_enum.MainNumber);
      contactItem.CarTelephoneNumber = GetCardPhone(cardPhoneNumbers, CardDav.Card.PhoneNumberType_enum.Car);
      contactItem.RadioTelephoneNumber = GetCardPhone(cardPhoneNumbers, CardDav.Card.PhoneNumberType_enum.Radio);
      contactItem.MobileTelephoneNumber = GetCardPhone(cardPhoneNumbers, CardDav.Card.PhoneNumberType_enum.Cell);
      // Mobile numbers that carry WorkVoice|Cell are found here when no plain Cell match exists.
      if ( string.IsNullOrEmpty(contactItem.MobileTelephoneNumber) ) contactItem.MobileTelephoneNumber = GetCardPhone(cardPhoneNumbers,CardDav.Card.PhoneNumberType_enum.WorkVoice | CardDav.Card.PhoneNumberType_enum.Cell);
      contactItem.ISDNNumber = GetCardPhone(cardPhoneNumbers, CardDav.Card.PhoneNumberType_enum.ISDN);
      contactItem.PagerNumber = GetCardPhone(cardPhoneNumbers, CardDav.Card.PhoneNumberType_enum.Pager);
      // The other number is looked up by the combined OtherNumber and Voice type rather than by a
      // single flag.
      contactItem.OtherTelephoneNumber = GetCardPhone(cardPhoneNumbers, CardDav.Card.PhoneNumberType_enum.OtherNumber | CardDav.Card.PhoneNumberType_enum.Voice);

      contactItem.HomeTelephoneNumber = GetCardPhone(cardPhoneNumbers,CardDav.Card.PhoneNumberType_enum.Home);
      // Index 1 takes the second match. For example, a card with two Home numbers fills Home from
      // the first and Home2 from the second, and a third Home number is not copied.
      contactItem.Home2TelephoneNumber = GetCardPhone(cardPhoneNumbers, CardDav.Card.PhoneNumberType_enum.Home, 1);
      contactItem.BusinessTelephoneNumber = GetCardPhone(cardPhoneNumbers, CardDav.Card.PhoneNumberType_enum.Work);
      contactItem.Business2TelephoneNumber = GetCardPhone(cardPhoneNumbers, CardDav.Card.PhoneNumberType_enum.Work, 1);

      // Fax lookups pass Fax as the alternate type, so a number whose type carries both the
      // specific fax flag and Fax also matches.
      contactItem.HomeFaxNumber = GetCardPhone(cardPhoneNumbers, CardDav.Card.PhoneNumberType_enum.HomeFAX, 0, CardDav.Card.PhoneNumberType_enum.Fax);
      contactItem.BusinessFaxNumber = GetCardPhone(cardPhoneNumbers, CardDav.Card.PhoneNumberType_enum.WorkFAX, 0, CardDav.Card.PhoneNumberType_enum.Fax);
      contactItem.OtherFaxNumber = GetCardPhone(cardPhoneNumbers, CardDav.Card.PhoneNumberType_enum.OtherFAX, 0, CardDav.Card.PhoneNumberType_enum.Fax);

      contactItem.TelexNumber = GetCardPhone(cardPhoneNumbers, CardDav.Card.PhoneNumberType_enum.Telex);

      // If exactly one number is marked as preferred, use it as the Outlook primary number
      contactItem.PrimaryTelephoneNumber = null;

      if (cardPhoneNumbers.Count(x => !string.IsNullOrWhiteSpace(x.Number) && (x.NumberType & CardDav.Card.PhoneNumberType_enum.Pref) == CardDav.Card.PhoneNumberType_enum.Pref) == 1)
      {
        var primaryPhoneNumber = cardPhoneNumbers.FirstOrDefault(x => (x.NumberType & CardDav.Card.PhoneNumberType_enum.Pref) == CardDav.Card.PhoneNumberType_enum.Pref);

        contactItem.PrimaryTelephoneNumber = (primaryPhoneNumber != null) ? primaryPhoneNumber.Number : "";
      }

      // The untyped address collection is copied into a typed list so that it can be filtered by
      // address type.
      var deliveryAddress = new List<CardDav.Card.DeliveryAddress>();

      foreach (var card in vCard.Addresses)
      {
        deliveryAddress.Add(card as CardDav.Card.DeliveryAddress);
      }

      // For each of Home, Work and Other, the first address carrying that type fills the six
      // Outlook fields. When none exists, all six are blanked, so an address deleted on the server
      // disappears in Outlook.
      if ( deliveryAddress.Any(x=> (x.AddressType & CardDav.Card.DeliveryAddressType_enum.Home) == CardDav.Card.DeliveryAddressType_enum.Home))
      {
        var adr = GetCardAdresss(deliveryAddress, CardDav.Card.DeliveryAddressType_enum.Home);

        contactItem.HomeAddressPostOfficeBox = adr.PostOfficeAddress;
        contactItem.HomeAddressStreet = adr.Street;
        contactItem.HomeAddressCity = adr.Locality;
        contactItem.HomeAddressState = adr.Region;
        contactItem.HomeAddressPostalCode = adr.PostalCode;
        contactItem.HomeAddressCountry = adr.Country;
      }
      else
      {
        contactItem.HomeAddressStreet = "";
        contactItem.HomeAddressCity = "";
        contactItem.HomeAddressState = "";
        contactItem.HomeAddressPostalCode = "";
        contactItem.HomeAddressPostOfficeBox = "";
        contactItem.HomeAddressCountry = "";
      }

      if (deliveryAddress.Any(x => (x.AddressType & CardDav.Card.DeliveryAddressType_enum.Work) == CardDav.Card.DeliveryAddressType_enum.Work))
      {
        var adr = GetCardAdresss(deliveryAddress, CardDav.Card.DeliveryAddressType_enum.Work);

        contactItem.BusinessAddressPostOfficeBox = adr.PostOfficeAddress;
        contactItem.BusinessAddressStreet = adr.Street;
        contactItem.BusinessAddressCity = adr.Locality;
        contactItem.BusinessAddressState = adr.Region;
        contactItem.BusinessAddressPostalCode = adr.PostalCode;
        contactItem.BusinessAddressCountry = adr.Country;
      }
      else
      {
        contactItem.BusinessAddressStreet = "";
        contactItem.BusinessAddressCity = "";
        contactItem.BusinessAddressState = "";
        contactItem.BusinessAddressPostalCode = "";
        contactItem.BusinessAddressPostOfficeBox = "";
        contactItem.BusinessAddressCountry = "";
      }

      if (deliveryAddress.Any(x => (x.AddressType & CardDav.Card.DeliveryAddressType_enum.Other) == CardDav.Card.DeliveryAddressType_enum.Other))
      {
        var adr = GetCardAdresss(deliveryAddress, CardDav.Card.DeliveryAddressType_enum.Other);

        contactItem.OtherAddressPostOfficeBox = adr.PostOfficeAddress;
        contactItem.OtherAddressStreet = adr.Street;
        contactItem.OtherAddressCity = adr.Locality;
        contactItem.OtherAddressState = adr.Region;
        contactItem.OtherAddressPostalCode = adr.PostalCode;
        contactItem.OtherAddressCountry = adr.Country;
      }
      else
      {
        contactItem.OtherAddressStreet = "";
        contactItem.OtherAddressCity = "";
        contactItem.OtherAddressState = "";
        contactItem.OtherAddressPostalCode = "";
        contactItem.OtherAddressPostOfficeBox = "";
        contactItem.OtherAddressCountry = "";
      }

      // These are the same iCloud item mappings as in WriteServerContact, read in the opposite
      // direction, and they run before the user field maps for the same reason.
      if (feedMapping.GoogleAccountType == "iCloud")
      {
        UserMapCardDav2Outlook(contactItem, vCard, "AssistantName", "X-ABRELATEDNAMES", "_$!<Assistant>!$_");
        UserMapCardDav2Outlook(contactItem, vCard, "Spouse", "X-ABRELATEDNAMES", "_$!<Spouse>!$_");
        UserMapCardDav2Outlook(contactItem, vCard, "AssistantTelephoneNumber", "TEL", "_$!<AssistantPhone>!$_");
        UserMapCardDav2Outlook(contactItem, vCard, "ManagerName", "X-ABRELATEDNAMES", "_$!<Manager>!$_");
        UserMapCardDav2Outlook(contactItem, vCard, "Children", "X-ABRELATEDNAMES", "_$!<Child>!$_");
      }

      foreach (ContactFeedMapping.ContactFieldMap item in feedMapping.DavFieldMap.Where(x => x.enabled))
      {
        UserMapCardDav2Outlook(contactItem, vCard, item.oFieldName, item.vfieldType, item.vfieldLabel);
      }
    }

    /// <summary>
    /// Returns the address at the given zero-based position among those whose type contains every
    /// bit of the requested type, or null. The callers check Any first, so position 0 always exists
    /// when they call it.
    /// </summary>
    private CardDav.Card.DeliveryAddress GetCardAdresss(List<CardDav.Card.DeliveryAddress> deliveryAddress,CardDav.Card.DeliveryAddressType_enum deliveryAddressType, int index = 0)
    {
      var item = deliveryAddress.Where(x => (x.AddressType & deliveryAddressType) == deliveryAddressType).Skip(index).FirstOrDefault();

      return item == null ? null : item;
    }

    /// <summary>
    /// Returns the formatted number of the index-th match, or null when there is none. The
    /// alternate type defaults to Voice, so a Work lookup also accepts a number typed Work and
    /// Voice.
    /// </summary>
    private string GetCardPhone(List<CardDav.Card.PhoneNumber> phoneNumbers, CardDav.Card.PhoneNumberType_enum phoneNumberType, int index = 0, CardDav.Card.PhoneNumberType_enum alternateNumberType = CardDav.Card.PhoneNumberType_enum.Voice)
    {
      // Match the exact type, the type with only the preference flag added,
      // or a number carrying both the requested and the alternate type.
      var item = phoneNumbers.Where(x => x.NumberType == phoneNumberType ||
                                          ((x.NumberType & ~CardDav.Card.PhoneNumberType_enum.Pref) == phoneNumberType) ||
                                          ((x.NumberType & phoneNumberType) == phoneNumberType &&
                                          (x.NumberType & alternateNumberType) == alternateNumberType)).Skip(index).FirstOrDefault();

      if (item == null) return null;

      return ParseUtil.FormatPhoneNumber(item.Number);
    }

    /// <summary>
    /// The card counts as changed when its eTag differs from the tag stored at the last sync, with
    /// a null eTag compared as an empty string. A null entry or card is reported as unchanged.
    /// </summary>
    private bool IsModified(SyncEntry syncEntry, CardDav.Card.vCard entry)
    {
      if (syncEntry == null || entry == null) return false;

      EventLogger.Trace("IsModified(CardDav) => LastSync [{0} / {1}]", syncEntry.EXTERNAL_SYNC_TAG, entry.eTag);

      return (syncEntry.EXTERNAL_SYNC_TAG != (entry.eTag ?? ""));
    }

    /// <summary>
    /// Both times are compared as UTC in the sortable "s" format, which stops at whole seconds. For
    /// example, 10:15:30.4 stored and 10:15:30.9 now both give "…T10:15:30", so the contact counts
    /// as unchanged.
    /// </summary>
    private bool IsModified(SyncEntry syncEntry, Outlook._ContactItem contactItem)
    {
      if (syncEntry == null || contactItem == null) return false;

      string lastSync = syncEntry.OUTLOOK_LASTUPDATE.ToString("s");
      string thisSync = contactItem.LastModificationTime.ToUniversalTime().ToString("s");

      EventLogger.Trace("IsModified(Outlook) => LastSync [{0}] CurrentSync [{1}]", lastSync, thisSync);

      if (thisSync == lastSync) return false;

      return true;
    }

    /// <summary>
    /// Outlook-to-server pass. Its control flow mirrors UpdateOutlookContacts: it throws when the
    /// folder cannot be opened, returns false on abort or when an error handler leaves allowRetry
    /// true, and returns true otherwise.
    /// </summary>
    public bool UpdateServerContacts(SyncTable syncTable, ContactFeedMapping feedMapping, UserSettings userSettings)
    {
      EventLogger.Trace("UpdateServerTasks()");

      if (!Controller.IsRegistered()) feedMapping.AllowDeletes = false;

      _abortSync = false;

      Outlook.MAPIFolder folder = _outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);

      if (folder == null)
      {
        throw new Exception(string.Format("The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync mapping and reselect the Outlook folder to sync with.", "CardDav Contacts"));
      }

      Outlook._Items objectItems = folder.Items;

      if (OnStatus != null)
      {
        OnStatus(string.Format("Reading CardDav [{0}] contacts ...", feedMapping.Username), "...", 0, 0);
      }

      IEnumerable<CardDav.Card.vCard> vCardContacts = _contactService.GetCards(false);

      // As in the pull direction, every pair handled below is removed from this list; what remains
      // are pairs whose Outlook contact was not seen or was excluded, and their server cards
      // become deletion candidates.
      SyncEntryList syncEntries = syncTable.GetSyncEntries(feedMapping.FeedId);

      EventLogger.Trace("=================================================================");
      EventLogger.Trace("CardDav Contact Path  = [{0}] [{1}] [{2}]", feedMapping.GoogleAccountType, feedMapping.ContactGroupName, feedMapping.ContactGroupPath);
      EventLogger.Trace("Outlook Contact Path  = [{0}]", folder.FolderPath);
      EventLogger.Trace("Sync Entries          = [{0}]", syncEntries.Count);
      EventLogger.Trace("CardDav Contacts      = [{0}]", vCardContacts.Count());
      EventLogger.Trace("Outlook Contacts      = [{0}]", objectItems.Count);
      EventLogger.Trace("=================================================================");

      int taskCounter = 0;
      int naggTimer = 0;

      // The endpoint URI is the base for every card save and group creation in this pass.
      var davEndpointUri = _contactService.EndpointUri;
      var carddavHome = "";
      var principalUri = "";

      EventLogger.Trace("PRINCIPAL: {0}", principalUri);
      EventLogger.Trace("HOME-SET.: {0}", carddavHome);
      EventLogger.Trace("ROOTBOOK.: {0}", davEndpointUri);

      // Outlook item collections are indexed from 1, so the loop runs from 1 up to Count
      // inclusive. Items that are not contacts are skipped without counting.
      for ( int outlookItemIndex = 1; outlookItemIndex <= folder.Items.Count;  outlookItemIndex ++ )
      {
        object item = folder.Items[outlookItemIndex];
        if (!(item is Outlook._ContactItem)) continue;

        Outlook._ContactItem outlookContact = item as Outlook._ContactItem;

        if (_abortSync) return false;

        taskCounter++;

        if (Controller.NaggTime(ref naggTimer)) break;
        if (OnStatus != null) OnStatus("Syncing Outlook contact ...", item != null ? ((Outlook._ContactItem)item).Subject : "", taskCounter, objectItems.Count);
        ActiveSubject = outlookContact.Subject;

        // Finds the pair by Outlook entry ID within this feed; null means the contact has never
        // been synced in this feed.
        SyncEntry syncEntry = syncTable.FindByOutlookID(feedMapping.FeedId, outlookContact.EntryID);

        EventLogger.Trace("CONTACT: [{0}] [{1}] [{2}] [{3}] NEW: [{4}]", taskCounter, outlookContact.EntryID, outlookContact.LastModificationTime, outlookContact.Subject, (syncEntry == null));

        // A contact whose modification time is unchanged to the second is only removed from the
        // leftover list, and no server call is made for it.
        if (syncEntry != null && !IsModified(syncEntry, outlookContact))
        {
          syncEntries.Remove(syncEntry);
        }
        else
        {
          // The contact is re-read by its entry ID through the service before any of its fields
          // are used.
          outlookContact = _outlookService.GetOutlookContact(folder, outlookContact.EntryID);
          // Skip Syncing of Private Items
          if (feedMapping.SyncPrivateContacts || outlookContact.Sensitivity != Outlook.OlSensitivity.olPrivate)
          {
            // If we are ignoring uncategorized items, make sure there is one
            if (!feedMapping.OnlySyncUncategorizedItems || string.IsNullOrEmpty(outlookContact.Categories))
            {
              // The paired card is fetched by its stored ID. A null result, either because the
              // contact is new or because the card is gone on the server, sends the contact
              // through matching and creation below.
              CardDav.Card.vCard googleContact = (syncEntry != null) ? _contactService.GetCard(syncEntry.GOOGLE_ENTRYID) : null;

              // If we aren't using AutoLink, and choose we filter by category apply our filter
              if (!feedMapping.AutoLinkCategory2Groups && (feedMapping.FilterByCategory || feedMapping.RestrictByCategory))
              {
                bool hasCategory = _outlookService.ContainsFilteredCategory(outlookContact.Categories, feedMapping.Categories);

                // This continue skips the contact before its entry is removed from the leftover
                // list, so a synced contact that lost its filter category becomes a candidate for
                // deleting its server card.
                if (!hasCategory && feedMapping.FilterByCategory)
                  continue;
                else
                if (hasCategory && feedMapping.RestrictByCategory)
                {
                  // We found it, but restricting means we don't want it synchronized, so get rid of any trace
                  // of the entry, unsync it from Sync Memory. Do this here so that if we just remove the
                  // category, we dont sync anything or even look matches on contact, email or name
                  if (syncEntry != null)
                  {
                    // The server card is deleted only when deletes are allowed, but the pair is
                    // dropped from the table in either case, so the contact starts out unpaired if
                    // the category is later removed.
                    if (feedMapping.AllowDeletes)
                    {
                      if (syncEntry != null && syncEntry.GOOGLE_ENTRYID.Length > 0 && OnStatus != null) OnStatus("Reading vCard ...", null, taskCounter, taskCounter);

                      if (googleContact != null)
                      {
                        if (OnStatus != null) OnStatus("Removing vCard ...", null, taskCounter, taskCounter);

                        _contactService.Delete(googleContact);
                      }
                    }

                    syncTable.RemoveEntry(syncEntry);
                  }
                  EventLogger.Trace("Skipping Entry - Excluded based on category filter.");
                  continue;
                }
              }

              // When there is no card, the server is searched by the SMTP forms of up to three
              // addresses and by name fields, and the first result not already paired in this feed
              // is used.
              if (googleContact == null)
              {
                var searchEmail = new List<string>();

                if (!string.IsNullOrEmpty(outlookContact.Email1Address))
                {
                  searchEmail.Add(_outlookService.GetSMTPAddress(outlookContact.Email1Address));
                }
                if (!string.IsNullOrEmpty(outlookContact.Email2Address))
                {
                  searchEmail.Add(_outlookService.GetSMTPAddress(outlookContact.Email2Address));
                }
                if (!string.IsNullOrEmpty(outlookContact.Email3Address))
                {
                  searchEmail.Add(_outlookService.GetSMTPAddress(outlookContact.Email3Address));
                }

                var listContacts = _contactService.FindContact(searchEmail, outlookContact.FullName, outlookContact.FirstName, outlookContact.LastName, outlookContact.CompanyName, outlookContact.FileAs);

                googleContact = listContacts.FirstOrDefault(x => syncTable.FindByGoogleID(feedMapping.FeedId, x.ID) == null);
              }

              try
              {
                if (googleContact == null)
                {
                  // An empty card is created when nothing matched, and WriteServerContact fills
                  // it.
                  googleContact = new CardDav.Card.vCard();
                }

                googleContact = WriteServerContact(googleContact, outlookContact, feedMapping);

                // At verbose log level the full card text is written to the log before it is
                // saved.
                if (userSettings.LOG_LEVEL == TraceLevel.Verbose)
                {
                  EventLogger.TraceDebug(googleContact.ToString());
                }

                // The card returned by Save is used from here on; its ID, UID and eTag are
                // recorded below so that the next pull compares against the server's new eTag.
                googleContact = _contactService.Save(new Uri(davEndpointUri), googleContact);

                // Server groups follow Outlook categories. The contact first leaves every group
                // whose name is not among its categories, then joins a group for each category,
                // and missing groups are created. A group is saved only when the add or remove
                // call reports a change.
                if (feedMapping.AutoLinkCategory2Groups)
                {
                  var requestCategories = ParseUtil.SplitString(outlookContact.Categories);

                  var availableDavGroups = _contactService.GetGroups();

                  var currentContactGroups = _contactService.GetGroupMembership(googleContact);

                  foreach (CardDav.Card.vCard group in currentContactGroups)
                  {
                    // Existing and no longer required
                    if (!requestCategories.Contains(group.FormattedName))
                    {
                      if (group.RemoveGroupMember(googleContact))
                      {
                        _contactService.Save(new Uri(davEndpointUri), group);
                      }
                    }
                  }

                  foreach (string category in requestCategories)
                  {
                    var group = availableDavGroups.FirstOrDefault(x => (string.Compare(x.FormattedName, category, true) == 0));

                    if (group == null)
                    {
                      group = _contactService.AddGroup(new Uri(davEndpointUri), category);
                    }
                    
                    if (group.AddGroupMember(googleContact))
                    {
                      _contactService.Save(new Uri(davEndpointUri), group);
                    }
                  }
                }

                // The pair is recorded exactly as in the pull direction, with the saved card's
                // eTag and the Outlook contact's UTC modification time.
                if (syncEntry == null) syncEntry = new SyncEntry();

                syncEntry.GOOGLE_ENTRYID = googleContact.ID;
                syncEntry.GOOGLE_ENTRYURI = googleContact.UID;
                syncEntry.GOOGLE_SOURCE = feedMapping.ContactGroupPath;
                syncEntry.GOOGLE_LASTUPDATE = DateTime.UtcNow;
                syncEntry.EXTERNAL_SYNC_TAG = googleContact.eTag;
                syncEntry.OUTLOOK_ENTRYID = outlookContact.EntryID;
                syncEntry.OUTLOOK_LASTUPDATE = outlookContact.LastModificationTime.ToUniversalTime();
                syncEntry.OUTLOOK_FOLDERID = folder.EntryID;
                syncEntry.FEEDID = feedMapping.FeedId;

                syncTable.Set(syncEntry, true);
              }
              catch (Exception ex)
              {
                // As in the pull direction, an abort during a failure returns false without
                // consulting the error handler, and allowRetry left true ends the pass.
                if (_abortSync) return false;

                bool allowRetry = true;

                if (OnError != null) OnError(ex, feedMapping, ActiveSubject ?? "", ref allowRetry);

                if (allowRetry) return false;
              }
              // Runs after both success and a skipped failure, so the card is not offered for
              // deletion in either case.
              if (syncEntry != null) syncEntries.Remove(syncEntry);
            }
          }
        }
      }

      // Leftover entries here belong to Outlook contacts that were not seen or were filtered out.
      // Each card that still exists is offered for deletion, and pairs whose card is already gone
      // are dropped from the table.
      if (feedMapping.AllowDeletes && syncEntries.Count > 0 && !_abortSync)
      {
        frmDeleteItems deleteForm = new frmDeleteItems(frmDeleteItems.DeleteType.CardDav, frmDeleteItems.DeleteItemType.Contact, "(" + feedMapping.Username + ") " + feedMapping.ContactGroupName);
        
        int count = syncEntries.Count;
        
        for (int entryIndex = 0; entryIndex < count; entryIndex++)
        {
          SyncEntry syncEntry = syncEntries[entryIndex];

          if (OnStatus != null) OnStatus("Perparing CardDav list ...", null, entryIndex, count);

          CardDav.Card.vCard contactItem = _contactService.GetCard(syncEntry.GOOGLE_ENTRYID);

          if ( contactItem != null ) // Not deleted
          {
            EventLogger.Trace("Delete Entry: ID [{0}] [{1}] OutlookID [{2}]", entryIndex, syncEntry.ID, syncEntry.OUTLOOK_ENTRYID);
            deleteForm.AddSelection(contactItem.FormattedName, contactItem, false);
          }
          else
          if (syncEntry != null)
          {
            syncTable.RemoveEntry(syncEntry);
          }
        }

        var selection = deleteForm.GetSelection();

        // The confirmation works as in the pull direction: OK takes the user's choices, and any
        // other result clears the selection.
        if (feedMapping.ConfirmDeletes && selection.Count > 0)
        {
          DialogResult result = deleteForm.ShowDialog();

          if (result == DialogResult.OK) selection = deleteForm.GetSelection();
          else selection.Clear();
        }

        if (selection.Count > 0)
        {
          // The form's item count is used as the progress total, while only entries marked for
          // deletion advance the counter.
          int totalItems = deleteForm.GetItemCount();
          int itemsDeleted = 0;

          foreach (frmDeleteItems.DeleteEntry deleteEntry in selection)
          {
            try
            {
              CardDav.Card.vCard contactItem = deleteEntry.Object as CardDav.Card.vCard;
              // Unlike the pull direction, an abort during server deletions returns false.
              if (_abortSync) return false;

              // The pair is looked up again from the card ID, the source path and the Outlook
              // folder ID.
              SyncEntry syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId
                                                                     ,contactItem.ID
                                                                     , feedMapping.ContactGroupPath
                                                                     , feedMapping.OutlookFolderId);

              // Unmarked entries are only unpaired, and the card stays on the server.
              if (!deleteEntry.Delete)
              {
                if (syncEntry != null)
                {
                  syncTable.RemoveEntry(syncEntry);
                }
                continue;
              }

              if (OnStatus != null) OnStatus("Deleting CardDav contact ...", contactItem.FormattedName, ++itemsDeleted, totalItems);

              // A card is deleted only when its pair is found, and its table entry is removed
              // right after; a failure in either step is logged and the loop continues.
              if (syncEntry != null)
              {
                _contactService.Delete(contactItem);
                syncTable.RemoveEntry(syncEntry);
              }

            }
            catch (Exception ex)
            {
              EventLogger.TraceError("Failure while deleting CardDav contact. ", ex);
            }
          }
        }
      }

      return true;
    }

    /// <summary>
    /// Reflection finds a public property of the Outlook contact interface by exact name, and an
    /// unknown name does nothing. The first card item with the same label and type is updated or
    /// added with the value's text, or removed when the value is null; an empty string still counts
    /// as a value.
    /// </summary>
    private void UserMapOutloo2CardDav(Outlook._ContactItem contactItem, CardDav.Card.vCard vCard, string olFieldName, string vFieldType, string vFieldName)
    {
      var properties = typeof(Outlook._ContactItem).GetProperties();

      PropertyInfo propertyInfo = properties.FirstOrDefault(x => x.Name == olFieldName);

      if (propertyInfo == default(PropertyInfo))
      {
        return;
      }

      object currentValue = propertyInfo.GetValue(contactItem, BindingFlags.GetProperty, null, null, null);

      CardDav.Card.Item vItem = null;

      foreach (CardDav.Card.Item item in vCard.Items)
      {
        if (item.Label == vFieldName && item.Name == vFieldType)
        {
          vItem = item;
          break;
        }
      }
      var currentString = currentValue != null ? currentValue.ToString() : null;
      if (vItem != null)
      {
        if (currentString != null)
          vItem.Value = currentString;
        else
          vCard.Items.Remove(vItem);
      }
      else
      {
        if (currentString != null)
          vCard.Items.Add(vFieldType, null, currentString, vFieldName);
      }
    }

    /// <summary>
    /// Finds the Outlook property and the first card item with the same label and type, as the
    /// writing direction does. Only string properties are written, and a missing card item writes
    /// null, clearing the Outlook field; properties of other types are left unchanged.
    /// </summary>
    private void UserMapCardDav2Outlook(Outlook._ContactItem contactItem, CardDav.Card.vCard vCard, string olFieldName, string vFieldType, string vFieldName)
    {
      var properties = typeof(Outlook._ContactItem).GetProperties();

      PropertyInfo propertyInfo = properties.FirstOrDefault(x => x.Name == olFieldName);

      if (propertyInfo == default(PropertyInfo))
      {
        return;
      }

      CardDav.Card.Item item = null;

      foreach (CardDav.Card.Item vItem in vCard.Items)
      {
        if (vItem.Label == vFieldName && vItem.Name == vFieldType)
        {
          item = vItem;
          break;
        }
      }

      if (propertyInfo.PropertyType == typeof(string))
      {
        propertyInfo.SetValue(contactItem, item!=null?item.Value:null, BindingFlags.SetProperty, null, null, null);
      }
    }
  }
}
