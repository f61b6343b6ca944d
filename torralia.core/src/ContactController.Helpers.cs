/*
 * Helpers for syncing contacts between Outlook and Google Contacts. They cover phone number
 * cleanup, reading and writing fields on a Google ContactEntry, change detection against stored
 * sync timestamps, photo transfer, deletion with optional confirmation, and Outlook distribution
 * list access. Many setters follow a get-or-create pattern: they reuse the first matching element
 * in the entry's collection, or append a new one that the caller then fills in. Shared state is
 * reached through m_context (the Outlook application and Google contacts service) and the
 * _googleContacts caches. DeleteGoogleContact keeps _googleContacts in step by removing the
 * deleted entry's key.
 */
namespace torralia.core
{
    using System;
    using System.Text;
    using System.IO;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    using System.Collections.Specialized;
    using System.Diagnostics;
    using System.Drawing;
    using System.Web;
    using Microsoft.Win32;
    using Google.GData.Client;
    using Google.GData.Contacts;
    using Google.GData.Extensions;
    using OutlookApp = Microsoft.Office.Interop.Outlook;

    using torralia.core.Services;

    public partial class ContactController : IController
    {
        /// <summary>
        /// Returns the phone string with any "x" replaced by extensionPrefix, then, when
        /// stripFormatting is set, reduced to digits, '+' and (unless removeWhiteSpace) spaces.
        /// Example with stripFormatting true and removeWhiteSpace false: "+44 (0)20 7946 1234"
        /// loses its parentheses to become "+44 020 7946 1234". The trunk-zero rule then turns it
        /// into "+4420 7946 1234", and the character filter leaves it unchanged. Letters of an
        /// extension prefix are dropped by that filter, so only its digit-like characters survive
        /// stripping.
        /// </summary>
        private string FormatPhoneNumber(string phone, bool stripFormatting, bool removeWhiteSpace, string extensionPrefix)
        {
            if (!string.IsNullOrEmpty(extensionPrefix))
            {
                phone = phone.Replace("x", extensionPrefix);
            }
            
            // Without stripFormatting the extension replacement is the only change, and an empty
            // string is returned as is.
            if (!stripFormatting || string.IsNullOrEmpty(phone))
                return phone;

            phone=phone.Replace("(", "");
            phone=phone.Replace(")", "");

            // A leading zero that follows a country code and one whitespace character is removed,
            // so "+44 0..." becomes "+44...". Because (.*) consumes the rest of the string, there
            // is at most one match.
            Match match = Regex.Match(phone, @"(\+[0-9]*)\s0(.*)");
            if (match.Success)
            {
                phone = Regex.Replace(phone, @"(\+[0-9]*)\s0(.*)", @"$1$2", RegexOptions.None);
            }

            StringBuilder builder = new StringBuilder();

            for (int i = 0; i < phone.Length; i++)
            {
                // char.IsNumber accepts any Unicode numeric character, not only ASCII digits.
                if (char.IsNumber(phone[i]) || phone[i] == '+' || (!removeWhiteSpace && phone[i] == ' '))
                {
                    builder.Append(phone[i]);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns the value of the first relation whose Rel equals relType exactly
        /// (case-sensitive), or null when none matches.
        /// </summary>
        private string GetRelationValue(ContactEntry contactEntry, string relType)
        {
            foreach (Relation r in contactEntry.Relations)
            {
                if (r.Rel == relType)
                    return r.Value;
            }

            return (null);
        }

        /// <summary>
        /// The key lookup is case-insensitive because both sides are lower-cased. The first
        /// matching field wins, and null is returned when nothing matches.
        /// </summary>
        private string GetUserDefinedField(ContactEntry contactEntry, string key)
        {
            foreach (UserDefinedField ud in contactEntry.UserDefinedFields)
            {
                if (ud.Key.ToLower() == key.ToLower())
                    return (ud.Value);
            }
            return null;
        }

        /// <summary>
        /// A null Events collection and events without a Relation are tolerated. The relation name
        /// is matched case-insensitively, and the first match is returned.
        /// </summary>
        private Event GetContactEvent(ContactEntry contactEntry, string eventName)
        {
            if (contactEntry.Events != null)
            {
                foreach (Event r in contactEntry.Events)
                {
                    if (r.Relation!=null && r.Relation.ToLower() == eventName.ToLower())
                        return r;
                }
            }

            return (null);
        }

        /// <summary>
        /// Sets or removes one user-defined field. A non-blank value updates the first field whose
        /// key matches case-insensitively, or appends a new field. A null or whitespace-only value
        /// removes the first matching field instead.
        /// </summary>
        private void SetUserDefinedField(ContactEntry contactEntry, string key, string value)
        {
            // Blank or whitespace-only keys are ignored entirely, so nothing is added or removed
            // for them.
            if (string.IsNullOrEmpty(key) || key.Trim().Length == 0 )
                return;

            if (!string.IsNullOrEmpty(value) && value.Trim().Length > 0)
            {

                UserDefinedField result = null;

                foreach (UserDefinedField ud in contactEntry.UserDefinedFields)
                {
                    if (ud.Key.ToLower() == key.ToLower())
                    {
                        result = ud;
                        break;
                    }
                }

                if (result == null)
                {
                    result = new UserDefinedField();
                    result.Key = key;
                    contactEntry.UserDefinedFields.Add(result);
                }

                result.Value = value;
            }
            else
            {
                foreach (UserDefinedField ud in contactEntry.UserDefinedFields)
                {
                    if (string.Compare(ud.Key, key, true) == 0)
                    {
                        // The loop breaks right after Remove because continuing to enumerate a
                        // collection just modified would fail. Only one field with the key is
                        // removed.
                        contactEntry.UserDefinedFields.Remove(ud);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Same get-or-create-or-remove rule as SetUserDefinedField, but relation types are matched
        /// with exact, case-sensitive equality.
        /// </summary>
        private void SetRelation(ContactEntry contactEntry, string relType, string value)
        {
            if (!string.IsNullOrEmpty(value) && value.Trim().Length > 0)
            {
                Relation relation = null;

                foreach (Relation r in contactEntry.Relations)
                {
                    if (r.Rel == relType)
                    {
                        relation = r;
                        break;
                    }
                }
                if (relation == null)
                {
                    relation = new Relation();
                    relation.Rel = relType;
                    contactEntry.Relations.Add(relation);
                }
                relation.Value = value;
            }
            else
            {
                foreach (Relation r in contactEntry.Relations)
                {
                    if (r.Rel == relType)
                    {
                        contactEntry.Relations.Remove(r);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// A number counts as valid when it contains at least one numeric character. For example
        /// "ext 5" is valid and "n/a" is not.
        /// </summary>
        public bool IsValidPhoneNumber(string phoneNumber)
        {
            if (string.IsNullOrEmpty(phoneNumber))
                return false;

            for (int i = 0; i < phoneNumber.Length; i++)
            {
                if (char.IsNumber(phoneNumber[i]))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a context and requests the contact groups only to exercise the account. The
        /// groups are discarded, and any exception from the request is not caught here.
        /// </summary>
        public static void ValidateGoogleAccount(OutlookApp._Application outlook, UserSettings userSettings,  ContactFeedMapping feedMapping)
        {
            Context context = CreateContext(outlook, userSettings, feedMapping);

            GContactService svc = new GContactService(context);
            svc.GetContactGroups();
        }

        /// <summary>
        /// Writes the contact's picture as a JPEG to filePath and reports whether one was found.
        /// </summary>
        private bool SavePicture(OutlookApp._ContactItem contactItem, string filePath)
        {
            EventLogger.Trace("FilePath = [" + filePath + "]");

            // GetTempFileName creates an empty file on disk, so both branches below delete it.
            string tempPath = Path.GetTempFileName();
            bool hasPicture = false;
 
            foreach (OutlookApp.Attachment a in contactItem.Attachments)
            {
                // Each embedded attachment named ContactPicture.jpg is saved to the same temp
                // path, so the last such attachment is the one kept.
                if ((a.Type == OutlookApp.OlAttachmentType.olEmbeddeditem) && (a.FileName == "ContactPicture.jpg"))
                {
                    a.SaveAsFile(tempPath);
                    hasPicture = true;
                }
            }

            // Fall back to the first attachment
            if (!hasPicture && contactItem.Attachments.Count > 0)
            {
                // Outlook attachment collections are 1-based, so index 1 is the first attachment.
                contactItem.Attachments[1].SaveAsFile(tempPath);
                hasPicture = true;
            }

            if (hasPicture)
            {
                // The image is decoded and re-encoded as JPEG whatever format the attachment had.
                // Image.FromFile keeps the file open until disposed, so the temp file can only be
                // deleted after this using block ends.
                using (Image img = Image.FromFile(tempPath))
                {
                    Bitmap bmp = new Bitmap(img);
                    bmp.Save(filePath, System.Drawing.Imaging.ImageFormat.Jpeg);
                }

                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }

                return true;
            }
            else
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }

            return false;
        }

        /// <summary>
        /// Downloads the photo at entry.PhotoUri through the service and writes it to fileName,
        /// creating or overwriting the file.
        /// </summary>
        public void GetContactPhoto(ContactEntry entry, ContactsService service, string fileName)
        {
            using (Stream ImageStream = service.Query(entry.PhotoUri))
            {
                using (FileStream FL = new FileStream(fileName, FileMode.Create))
                {
                    ReadWriteStream(ImageStream, FL);
                }
            }
        }

        public void DeleteContactPhoto(ContactEntry contactEntry)
        {
            try
            {
                // Failures are logged and swallowed, so a failed photo delete never stops the
                // caller. The ETag is passed with the request for the service's concurrency check.
                ExecHelper.ExecuteWithRetry(delegate () { m_context.GoogleContacts.Delete(contactEntry.PhotoUri, contactEntry.PhotoEtag); }, 3000, 10);
            }
            catch (GDataRequestException ex)
            {
                // For request failures the service's response body is added to the log text.
                EventLogger.TraceError("Failure while deleting Google contact photo. " + ex.ResponseString, ex);
            }
            catch (Exception ex)
            {
                EventLogger.TraceError("Failure while deleting Google contact photo. ", ex);
            }
        }


        /// <summary>
        /// Uploads a JPEG file as the contact's photo with an update request carrying the entry's
        /// photo ETag.
        /// </summary>
        public void InsertContactPhoto(ContactEntry entry, ContactsService service, string fileName)
        {
            using (FileStream FL = new FileStream(fileName, FileMode.Open))
            {
                using (GDataRequest poster = (GDataRequest)service.RequestFactory.CreateRequest(GDataRequestType.Update, entry.PhotoUri))
                {
                    poster.ContentType = "image/jpeg";
                    poster.Etag = entry.PhotoEtag;

                    using (Stream newStream = poster.GetRequestStream())
                    {
                        // The buffer is sized to the whole file, so the photo is read and written
                        // in one pass before Execute sends the request.
                        byte[] buffer = new byte[FL.Length];
                        FL.Read(buffer, 0, buffer.Length);
                        newStream.Write(buffer, 0, buffer.Length);
                        poster.Execute();
                    }
                }
            }
        }

        /// <summary>
        /// Copies readStream to writeStream in 256-byte chunks until Read returns 0.
        /// </summary>
        private void ReadWriteStream(Stream readStream, Stream writeStream)
        {
            int Length = 256;
            Byte[] buffer = new Byte[Length];
            int bytesRead = readStream.Read(buffer, 0, Length);

            while (bytesRead > 0)
            {
                writeStream.Write(buffer, 0, bytesRead);
                bytesRead = readStream.Read(buffer, 0, Length);
            }

            // Both streams are closed here, so callers cannot use either stream after this method
            // returns.
            readStream.Close();
            writeStream.Close();
        }

        /// <summary>
        /// A null sync record or entry counts as unmodified. Otherwise the entry is unchanged when
        /// its Updated time equals the stored GOOGLE_LASTUPDATE either as is or converted to UTC,
        /// so values stored in either form match.
        /// </summary>
        private bool IsModified(SyncEntry syncEntry, AbstractEntry entry)
        {
            if (syncEntry == null || entry == null)
                return false;

            if (syncEntry.GOOGLE_LASTUPDATE == entry.Updated.ToUniversalTime() ||
                syncEntry.GOOGLE_LASTUPDATE == entry.Updated)
                return false;

            return true;
        }

        private bool IsModified(SyncEntry syncEntry, OutlookApp._DistListItem distList)
        {
            if (syncEntry == null || distList == null)
                return false;

            // Times are compared as "s" (sortable) strings, which drop fractions of a second and
            // the DateTimeKind. First the UTC form is tried, then the local form, so a stored
            // value in either convention counts as a match.
            if (distList.LastModificationTime.ToUniversalTime().ToString("s") == syncEntry.OUTLOOK_LASTUPDATE.ToString("s"))
                return false;

            if (distList.LastModificationTime.ToString("s") == syncEntry.OUTLOOK_LASTUPDATE.ToString("s"))
                return false;
            
            return true;
        }

        /// <summary>
        /// Same comparison as the distribution list overload, applied to a contact item's
        /// LastModificationTime.
        /// </summary>
        private bool IsModified(SyncEntry syncEntry, OutlookApp._ContactItem contactItem)
        {
            if (syncEntry == null || contactItem == null)
                return false;

            if (contactItem.LastModificationTime.ToUniversalTime().ToString("s") == syncEntry.OUTLOOK_LASTUPDATE.ToString("s"))
                return false;

            if (contactItem.LastModificationTime.ToString("s") == syncEntry.OUTLOOK_LASTUPDATE.ToString("s"))
                return false;
            
            return true;
        }

        /// <summary>
        /// Returns an empty string rather than null when there is no full name.
        /// </summary>
        private string GetContactFullname(ContactEntry contactEntry)
        {
            if (contactEntry.Name != null && !string.IsNullOrEmpty(contactEntry.Name.FullName))
                return contactEntry.Name.FullName;
            else
                return ("");
 
        }

        /// <summary>
        /// When the name spans lines, only the text of the first CRLF-terminated line is kept,
        /// trimmed. For example "Smith, John\r\nAcme" yields "Smith, John". Since '.' does not
        /// match '\n', group 1 cannot cross line breaks.
        /// </summary>
        private string GetFriendlyContactFileAs(string fullname)
        {
            Match match;

            if ((match = Regex.Match(fullname, "(.*)(\\r\\n)(.*)")).Success)
            {
               fullname = match.Groups[1].Value.Trim();
            } 
           
            return fullname;
        }

        /// <summary>
        /// Picks a display title by falling back in order: full name, entry title, first
        /// organization name, first email address. Null is returned when all are missing.
        /// </summary>
        private string GetContactTitle(ContactEntry contactEntry)
        {
           if (contactEntry.Name != null && !string.IsNullOrEmpty(contactEntry.Name.FullName))
                return contactEntry.Name.FullName;
            else if (contactEntry.Title != null && !string.IsNullOrEmpty(contactEntry.Title.Text))
                return contactEntry.Title.Text;
            else if (contactEntry.Organizations.Count > 0)
                return (contactEntry.Organizations[0].Name);
            else if (contactEntry.Emails.Count  > 0)
                return (contactEntry.Emails[0].Address);
            else
                return null;
        }

        /// <summary>
        /// Outlook counterpart of GetContactTitle: full name, then company name, then the first
        /// email address, which may itself be null or empty.
        /// </summary>
        public static string GetContactName(OutlookApp._ContactItem contactItem)
        {
            if (!string.IsNullOrEmpty(contactItem.FullName))
                return contactItem.FullName;
            else if (!string.IsNullOrEmpty(contactItem.CompanyName))
                return contactItem.CompanyName;
            else
                return contactItem.Email1Address;
        }

        /// <summary>
        /// Returns the address of the first email flagged primary, or null when no email is
        /// flagged.
        /// </summary>
        private string GetPrimaryEmail(ContactEntry contactEntry)
        {
            foreach (EMail email in contactEntry.Emails)
            {
                if (email.Primary)
                    return email.Address;
            }

            return null;
        }

        /// <summary>
        /// Returns the first phone number flagged primary, or null when none is flagged.
        /// </summary>
        private PhoneNumber GetPrimaryPhoneNumber(ContactEntry contactEntry)
        {
            foreach (PhoneNumber phonenumber in contactEntry.Phonenumbers)
            {
                if (phonenumber.Primary)
                    return phonenumber;
            }

            return null;
        }

        private bool HasPrimaryEmail(ContactEntry contactEntry)
        {
            foreach (EMail email in contactEntry.Emails)
            {
                if (email.Primary)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Finds an email in the array by a case-insensitive address comparison, without trimming.
        /// Null is returned when nothing matches.
        /// </summary>
        private EMail GetContactEntry(EMail[] emailList, string address)
        {
            foreach (EMail email in emailList)
            {
                if (string.Compare(address, email.Address, true) == 0)
                {
                    return email;
                }
            }

            return null;
        }

        /// <summary>
        /// Makes sure emailList holds emailAddress, resolved to SMTP form through the Outlook
        /// session, and returns that email. With a contactEmail, an existing entry whose trimmed
        /// address matches case-insensitively gets contactEmail's Label when it has one, otherwise
        /// its Rel.
        /// </summary>
        private EMail SetContactEmailRelLabel(ExtensionCollection<EMail> emailList, string emailAddress, EMail contactEmail, string defaultRel)
        {
            emailAddress = Controller.GetSMTPAddress(m_context.Outlook, emailAddress);

            if (contactEmail != null)
            {
                foreach (EMail em in emailList)
                {
                    if (string.Compare(em.Address.Trim(), emailAddress.Trim(), true) == 0)
                    {
                        if (contactEmail.Label != null)
                            em.Label = contactEmail.Label;
                        else
                            em.Rel = contactEmail.Rel;

                        return em;
                    }
                }
            }

            // When no existing entry matched, a non-primary email is appended. Its Rel is taken
            // from contactEmail only when the resolved address equals contactEmail's address,
            // otherwise defaultRel is used. When that leaves Rel null, the label is copied so the
            // email still carries a type.
            EMail em1 = new EMail();
            em1.Address = Controller.GetSMTPAddress(m_context.Outlook, emailAddress);
            em1.Rel = (contactEmail != null && string.Compare(emailAddress, contactEmail.Address, true) == 0) ? contactEmail.Rel : defaultRel;

            if (em1.Rel == null)
            {
                em1.Label = (contactEmail != null) ? contactEmail.Label : null;
            }

            em1.Primary = false;
            emailList.Add(em1);
            return em1;
        }

        /// <summary>
        /// Rel is compared case-insensitively. A null relation matches the first email that has no
        /// Rel, since comparing two nulls yields 0.
        /// </summary>
        private string GetContactEmailByRel(ExtensionCollection<EMail> emailList, string relation)
        {
            foreach (EMail email in emailList)
            {
                if (string.Compare(email.Rel, relation, true) == 0)
                    return email.Address;
            }

            return null;
        }

        /// <summary>
        /// Resolves the address to SMTP form first, then compares trimmed addresses
        /// case-insensitively. A null address or entry yields false.
        /// </summary>
        private bool ContainsEmail(ContactEntry contactEntry, string emailAddress)
        {
            
            if (emailAddress == null || contactEntry == null)
                return (false);

            emailAddress = Controller.GetSMTPAddress(m_context.Outlook, emailAddress);

            foreach (EMail email in contactEntry.Emails)
            {
                if (string.Compare(email.Address.Trim(), emailAddress.Trim(), true) == 0)
                {
                    return (true);
                }
            }

            return (false);
        }

        /// <summary>
        /// Any exception from reading HasPicture is treated as "no picture".
        /// </summary>
        private bool ContactHasPicture(OutlookApp._ContactItem contactItem)
        {
            try
            {
                return (contactItem.HasPicture);
            }
            catch
            {
                return (false);
            }
        }

        /// <summary>
        /// Deletes the Outlook contact unless confirmation is requested and el is set and clears
        /// confirmDeleteResponse through its ref parameter. Returns whether the delete happened.
        /// </summary>
        private bool DeleteOutlookContact(OutlookApp._ContactItem contactItem, bool confirmDelete)
        {
            if (contactItem == null)
                return (false);

            bool confirmDeleteResponse = true;

            if (el != null)
            {
                if (confirmDelete)
                {
                    el(GetContactName(contactItem), "Outlook", ref confirmDeleteResponse, DateTime.Now);
                }
            }

            if (confirmDeleteResponse)
            {
                contactItem.Delete();
                return (true);
            }
            else
                return (false);
        }

        /// <summary>
        /// Same confirmation rule as DeleteOutlookContact, using the Google title for the prompt.
        /// </summary>
        private bool DeleteGoogleContact(ContactEntry contactEntry, bool confirmDelete, ContactFeedMapping feedMapping)
        {
        	if (contactEntry == null)
                return (false);
			
            bool confirmDeleteResponse = true;

            if (el != null)
            {
                if (confirmDelete)
                {
                    el(GetContactTitle(contactEntry), "Gmail", ref confirmDeleteResponse, DateTime.Now);
                }
            }
            
            if (confirmDeleteResponse)
            {
                // With RemoveFromPrimaryGroupOnDeleteOnly, the contact itself is kept and only its
                // membership in the mapping's group is dropped.
                if (!feedMapping.RemoveFromPrimaryGroupOnDeleteOnly)
                {
                    ExecHelper.ExecuteWithRetry(delegate () { contactEntry.Delete(); }, 3000, 10);
                }
                else
                {
                   RemoveGoogleContactFromGroup(contactEntry, feedMapping.ContactGroupPath);
                }
                // The cache is keyed by the last segment of the contact's id URI, so the entry is
                // removed under that key whichever delete path ran.
                if (_googleContacts.ContainsKey(Path.GetFileName(contactEntry.Id.Uri.Content)))
                    _googleContacts.Remove(Path.GetFileName(contactEntry.Id.Uri.Content));

                return (true);
            }

            else
                return (false);
        }

        /// <summary>
        /// Compares only the path parts of two URIs, case-insensitively, so differences in scheme,
        /// host or query are ignored. An empty argument on either side gives false.
        /// </summary>
        private bool CompareUri(string source, string dest)
        {
            if (string.IsNullOrEmpty(source))
                return false;
            if (string.IsNullOrEmpty(dest))
                return false;

            UriBuilder sourceURI = new UriBuilder(source);
            UriBuilder destURI = new UriBuilder(dest);

            return string.Compare(sourceURI.Path, destURI.Path, true) == 0;
        }


        /// <summary>
        /// Category names on both sides are upper-cased, so matching is case-insensitive. Each
        /// configured category must equal one whole entry from the split contact categories, and
        /// the first hit returns true.
        /// </summary>
        private bool ContainsFilteredCategory(OutlookApp._ContactItem contactItem, ContactFeedMapping feedMapping)
        {
           if (contactItem.Categories != null && contactItem.Categories.Length>0)
           {
                EventLogger.Trace("Criteria = [" + contactItem.Categories.ToUpper() + "]");
                StringCollection strs = Controller.SplitString(contactItem.Categories.ToUpper());

                for (int i = 0; i < feedMapping.Categories.Length;i++ )
                {
                    if (strs.Contains(feedMapping.Categories[i].ToUpper()))
                    {
                        EventLogger.Trace("Category Match: "+feedMapping.Categories[i].ToUpper());
                        return true;
                    }
                }
           }

           return false;
        }


        /// <summary>
        /// Counts the phone numbers that match rel, or else match label. A null rel or label is
        /// skipped as a criterion, so passing both null always gives 0.
        /// </summary>
        private int ContainsPhoneNumber(ContactEntry contactEntry, string rel, string label)
        {
            int result = 0;
            foreach (PhoneNumber phone in contactEntry.Phonenumbers)
            {
                if ((rel != null && phone.Rel == rel) || (label !=null && phone.Label == label))
                {
                    result++;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the index-th phone matching rel or label, counting from 1, using the same rule
        /// as ContainsPhoneNumber. For example, with two mobile numbers, index 2 returns the second
        /// one. Index 3 falls through and appends a new number, as does index 0 or less, since the
        /// counter never reaches zero.
        /// </summary>
        private PhoneNumber GetContactEntryPhone(ContactEntry contactEntry, string rel, string label, int index)
        {
            foreach (PhoneNumber phone in contactEntry.Phonenumbers)
            {
                if ((rel != null && phone.Rel == rel) || (label != null && phone.Label == label))
                {
                    index--;
                    if (index == 0)
                        return phone;
                }
            }

            PhoneNumber phone1 = new PhoneNumber();

            // The new number is typed by rel when one is given and by label only otherwise, never
            // both.
            if (rel != null)
            {
                phone1.Rel = rel;
            }
            else
            {
                phone1.Label = label;
            }

            contactEntry.Phonenumbers.Add(phone1);
            return phone1;
        }

        /// <summary>
        /// Counts postal addresses whose Rel equals rel exactly.
        /// </summary>
        private int ContainsStructuredPostalAddress(ContactEntry contactEntry, string rel)
        {
            int result = 0;
            foreach (StructuredPostalAddress postalAddress in contactEntry.PostalAddresses)
            {
                if (postalAddress.Rel == rel)
                {
                    result++;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the first postal address with the given rel, or appends a new empty one with
        /// that rel. A null rel or entry returns null without adding anything.
        /// </summary>
        private StructuredPostalAddress GetStructuredPostalAddress(ContactEntry contactEntry, string rel)
        {
            if (rel == null || contactEntry == null)
                return null;

            foreach (StructuredPostalAddress address in contactEntry.PostalAddresses)
            {
                if (address.Rel == rel)
                {
                    return address;
                }
            }

            StructuredPostalAddress address1 = new StructuredPostalAddress();
            address1.Rel = rel;
            contactEntry.PostalAddresses.Add(address1);
            return address1;
        }

        /// <summary>
        /// Removes the first membership whose HRef equals groupId exactly and pushes the change
        /// with an update. Returning at once avoids continuing the loop over the modified
        /// collection. False means the contact was not in the group and nothing was sent.
        /// </summary>
        private bool RemoveGoogleContactFromGroup(ContactEntry contactEntry, string groupId)
        {
            foreach (GroupMembership r in contactEntry.GroupMembership)
            {
                if (r.HRef == groupId)
                {
                    contactEntry.GroupMembership.Remove(r);
                    ExecHelper.ExecuteWithRetry(delegate () { contactEntry.Update(); }, 3000, 10);
                    return true;
                }
            }

            return (false);
        }

        /// <summary>
        /// An unset folder id yields an empty list without touching Outlook. Otherwise the folder's
        /// items are restricted to the distribution list message class.
        /// </summary>
        public List<OutlookApp._DistListItem> GetOutlookDistributionLists(ContactFeedMapping feedMapping)
        {
            List<OutlookApp._DistListItem> distlists=new List<OutlookApp._DistListItem>();

            if (string.IsNullOrEmpty(feedMapping.OutlookFolderId))
                return distlists;

            OutlookApp.MAPIFolder contactFolder = Controller.GetOutlookFolder(m_context.Outlook, feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);

            OutlookApp.Items dlItems = contactFolder.Items.Restrict("[MessageClass] = 'IPM.DistList'");

            foreach (OutlookApp._DistListItem _distList in dlItems)
            {
                distlists.Add(_distList);
            }
   
            return (distlists);
        }

        public List<OutlookApp.Recipient> GetOutlookDistributionListMembers(OutlookApp._DistListItem distList)
        {
            List<OutlookApp.Recipient> result = new List<OutlookApp.Recipient>();
            
            // Outlook's GetMember is 1-based, hence i + 1 for members 1 through MemberCount.
            for (int i = 0; i < distList.MemberCount; i++)
            {
                result.Add(distList.GetMember(i + 1));
            }

            return (result);
        }

        /// <summary>
        /// Returns null when the item is not a distribution list (the as cast) or when the lookup
        /// throws, in which case the error is logged.
        /// </summary>
        public OutlookApp._DistListItem GetOutlookDistributionList(string entryId, string storeId)
        {
            try
            {
                return m_context.Outlook.Session.GetItemFromID(entryId, storeId) as OutlookApp._DistListItem;
            }
            catch (Exception ex)
            {
                EventLogger.TraceError("Failed to access distribution list. " + ex.Message, ex);
                return (null);
            }
        }

        /// <summary>
        /// Lists the mapping's distribution lists and returns the first whose name matches
        /// case-insensitively, or null.
        /// </summary>
        public OutlookApp._DistListItem GetOutlookDistributionListByName(ContactFeedMapping feedMapping, string distributionListName)
        {
            List<OutlookApp._DistListItem> _distLists = GetOutlookDistributionLists(feedMapping);

            foreach (OutlookApp._DistListItem distList in _distLists)
            {
                if (string.Compare(distList.DLName, distributionListName, true) == 0)
                {
                    return distList;
                }
            }

            return (null);
        }

        /// <summary>
        /// LoadGoogleContacts runs before the scan of _googleContactsAll. The group id is compared
        /// by URI path only. The inner break adds each contact once even when it holds several
        /// matching memberships.
        /// </summary>
        public List<ContactEntry> GetGoogleGroupMembers(ContactFeedMapping feedMapping, GroupEntry groupEntry)
        {
            LoadGoogleContacts(feedMapping);
            List<ContactEntry> cEntrys = new List<ContactEntry>();

            foreach (ContactEntry contactEntry in _googleContactsAll.Values)
            {
                foreach (GroupMembership groupMembership in contactEntry.GroupMembership)
                {
                    if (CompareUri(groupMembership.HRef.ToLower(), groupEntry.Id.AbsoluteUri))
                    {
                        cEntrys.Add(contactEntry);
                        break;
                    }
                }
            }

            return cEntrys;
        }

        /// <summary>
        /// The new list is only named here. Saving it is left to the caller, for example through
        /// UpdateOutlookDistributionList.
        /// </summary>
        public OutlookApp._DistListItem CreateOutlookDistributionList(OutlookApp.MAPIFolder folder, string name)
        {
            OutlookApp._DistListItem item = folder.Items.Add("IPM.DistList") as OutlookApp._DistListItem;

            item.DLName = name;
            return (item);
        }

        public void DeleteOutlookDistributionList(OutlookApp._DistListItem distList)
        {
            distList.Delete();
        }

        public void UpdateOutlookDistributionList(OutlookApp._DistListItem distList)
        {
            distList.Save();
        }

        /// <summary>
        /// Case-insensitive lookup of a group name among the mapping's Gmail-side distribution list
        /// entries.
        /// </summary>
        private bool IsGmailDistributionList(ContactFeedMapping feedMapping, string groupName)
        {
            foreach (ContactFeedMapping.DistListEntry d in feedMapping.DistListGmail)
            {
                if (string.Compare(d.name, groupName, true)==0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Case-insensitive lookup of a group name among the mapping's Outlook-side distribution
        /// list entries.
        /// </summary>
        private bool IsOutlookDistributionList(ContactFeedMapping feedMapping, string groupName)
        {
            foreach (ContactFeedMapping.DistListEntry d in feedMapping.DistListOutlook)
            {
                if (string.Compare(d.name, groupName, true) == 0)
                {
                    return true;
                }
            }

            return false;
        }

	}
}
