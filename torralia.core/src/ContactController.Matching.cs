/*
 * Matches contacts between an Outlook folder and a Google contacts feed so each record can be
 * paired with its counterpart. FindGoogleContact narrows an in-memory table of Google rows with a
 * DataTable filter, then re-checks each hit by company, by name according to the mapping mode, and
 * by e-mail. FindOutlookContact does the same in reverse with an Outlook Restrict query. Both use
 * GetNormalizedContactName to turn "Last, First" forms into "First Last", and CompareContactNames
 * for loose name equality. When RemoveDuplicates is off, candidates that already have a SyncTable
 * pairing are dropped.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Google.GData.Extensions;
using Google.GData.Contacts;
using Google.GData.Client;
using Microsoft.Win32;
using Microsoft.Office.Interop.Outlook;
using torralia.org.generated;
using System.Data;
using System.Web;

namespace torralia.core
{
    public partial class ContactController : IController
    {
        /// <summary>
        /// Returns the Google entries that resemble the Outlook contact, or null when contactItem
        /// is null; an empty list means no match. The table query is only a coarse prefilter: each
        /// candidate must then pass a case-insensitive company check, the mapping's name rule and
        /// the e-mail rule.
        /// </summary>
        public List<ContactEntry> FindGoogleContact(_ContactItem contactItem, ContactFeedMapping feedMapping, SyncTable syncTable, String olFolderId)
        {
            string filter;

            if (contactItem == null)
                return null;

            // Each field falls back to "" so the filter and comparisons never see null; full name
            // and company are trimmed, FileAs and last name are not.
            string fullname = !String.IsNullOrEmpty(contactItem.FullName) ? contactItem.FullName.Trim() : "";
            string fileas = !String.IsNullOrEmpty(contactItem.FileAs) ? contactItem.FileAs : "";
            string lastname = !String.IsNullOrEmpty(contactItem.LastName) ? contactItem.LastName : "";
            string email = !String.IsNullOrEmpty(contactItem.Email1Address) ? Controller.GetSMTPAddress(m_context.Outlook, contactItem.Email1Address) : "";
            string company = !String.IsNullOrEmpty(contactItem.CompanyName) ? contactItem.CompanyName.Trim() : "";

            fullname = GetNormalizedContactName(fullname);

            // Single quotes are doubled to escape them in DataTable expression syntax, so O'Neil
            // becomes 'O''Neil'. Company must match exactly, so a contact with no company only
            // finds rows whose company equals "".
            filter = "(fullname = '" + fullname.Replace("'", "''") + "' OR fullname = '" + fileas.Replace("'", "''") + "' or lastname = '" + lastname.Replace("'", "''") + "') AND company = '" + company.Replace("'", "''") + "'";
            EventLogger.Trace(filter);
            // Sorting by entryid keeps candidate order stable; rows whose entryid is not a key of
            // _googleContactsAll are skipped.
            DataRow[] results = _gmailContacts.Select(filter, "entryid ASC");
            List<ContactEntry> contacts = new List<ContactEntry>();
            foreach (DataRow row in results)
            {
                if (_googleContactsAll.ContainsKey((string)row["entryid"]))
                    contacts.Add(_googleContactsAll[(string)row["entryid"]]);
            }
            string contactName, contactOrg;
            List<ContactEntry> returnContacts = new List<ContactEntry>();

            foreach (ContactEntry contact in contacts)
            {
                if (contact == null || contact.Deleted) 
                    continue;

                // Unless RemoveDuplicates is set, a Google entry already paired for this feed,
                // group path and Outlook folder is skipped; its ID is the last path segment of the
                // entry's Id URI.
                if (!(feedMapping.RemoveDuplicates || (syncTable.FindByGoogleID(feedMapping.FeedId, Path.GetFileName(contact.Id.Uri.Content), feedMapping.ContactGroupPath, olFolderId) == null)))
                    continue;

                contactName = (contact.Title != null && (GetContactFullname(contact) != null) ? GetContactFullname(contact).Trim() : "");
                contactOrg = (contact.Organizations != null && contact.Organizations.Count > 0 && contact.Organizations[0].Name != null ? contact.Organizations[0].Name.Trim() : "");

                // Case-insensitive, unlike the exact match in the table filter; an entry with no
                // organization counts as company "".
                if (String.Compare(company, contactOrg, true) != 0) 
                    continue;

                // In FileAs mode either the Outlook FileAs or the normalized full name may match;
                // in company-as-name mode the Google name may equal the person's name or the
                // company; otherwise only the full name counts.
                if (feedMapping.UseFileAsName) 
                {
                    if (!(CompareContactNames(fileas, contactName) || CompareContactNames(fullname, contactName))) 
                    {
                        continue;
                    }
                } else if (feedMapping.MapCompanyNameToFullname) {
                    if (!(CompareContactNames(contactName, fullname) || CompareContactNames(contactName, company))) {
                        continue;
                    }
                } else {
                    if (!(CompareContactNames(fullname, contactName))) {
                        continue;
                    }
                }

                // An Outlook contact with no addresses at all pairs with a Google entry that has
                // none either.
                if (String.IsNullOrEmpty(contactItem.Email1Address) && String.IsNullOrEmpty(contactItem.Email2Address) 
                    && String.IsNullOrEmpty(contactItem.Email3Address) ) {
                    if (contact.Emails == null || contact.Emails.Count == 0) {
                        returnContacts.Add(contact);
                        continue;
                    }
                }

                if (contact.Emails != null) {
                    // Each Google address, trimmed and lower-cased, is compared with the SMTP form
                    // of the three Outlook addresses from Controller.GetSMTPAddress; any equal
                    // pair accepts the entry.
                    foreach (EMail eMail in contact.Emails) {
                        if (!String.IsNullOrEmpty(eMail.Address)) {
                            if (!String.IsNullOrEmpty(contactItem.Email1Address) && eMail.Address.Trim().ToLower() == Controller.GetSMTPAddress(m_context.Outlook, contactItem.Email1Address).Trim().ToLower()) {
                                returnContacts.Add(contact);
                                continue;
                            } else if (!String.IsNullOrEmpty(contactItem.Email2Address) && eMail.Address.Trim().ToLower() == Controller.GetSMTPAddress(m_context.Outlook, contactItem.Email2Address).Trim().ToLower()) {
                                returnContacts.Add(contact);
                                continue;
                            } else if (!String.IsNullOrEmpty(contactItem.Email3Address) && eMail.Address.Trim().ToLower() == Controller.GetSMTPAddress(m_context.Outlook, contactItem.Email3Address).Trim().ToLower()) {
                                returnContacts.Add(contact);
                                continue;
                            }
                        }
                        // When Outlook has no first address, a Google address entry whose address
                        // is empty also counts as a match.
                        if (String.IsNullOrEmpty(contactItem.Email1Address)) {
                            if (eMail == null || String.IsNullOrEmpty(eMail.Address)) {
                                returnContacts.Add(contact);
                            }
                        }
                    }
                }

            }

            return returnContacts;
        }

        /// <summary>
        /// Rewrites "Last, First" forms into "First Last" and trims; null or empty input comes back
        /// unchanged. Four patterns are tried in order: "B, A (C)" gives "A B", "C (B, A)" gives "A
        /// B", a line followed by "B, A" on the next line gives "A B", and "B, A" followed by a
        /// line break gives "A B".
        /// </summary>
        private string GetNormalizedContactName(string fullname)
        {
            if (String.IsNullOrEmpty(fullname))
                return fullname;

            Match m = null;
            // The parenthesised part or the other line is dropped; only the two comma-separated
            // parts are kept, swapped.
            if ((m = Regex.Match(fullname, @"(.*),(.*)\((.*)\)")).Success)
            {
                fullname = m.Groups[2].Value.Trim() + " " + m.Groups[1].Value.Trim();
            }
            else if ((m = Regex.Match(fullname, @"(.*)\((.*),(.*)\)")).Success)
            {
                fullname = m.Groups[3].Value.Trim() + " " + m.Groups[2].Value.Trim();
            }
            else if ((m = Regex.Match(fullname, @"(.*)([\r\n]+)(.*),(.*)")).Success)
            {
                fullname = m.Groups[4].Value.Trim() + " " + m.Groups[3].Value.Trim();
            }
            else if ((m = Regex.Match(fullname, @"(.*),(.*)([\r\n]+)(.*)")).Success)
            {
                fullname = m.Groups[2].Value.Trim() + " " + m.Groups[1].Value.Trim();
            }

            if (!String.IsNullOrEmpty(fullname) && fullname.Contains(","))
            {
                // A remaining comma is handled by a split keeping only the first two parts: "B,A"
                // gives "A B", "B,A,C" also gives "A B", and "B," gives "B".
                string[] tokens = fullname.Split(new char[] {','});
                fullname = tokens[1].Trim() + " " + tokens[0].Trim();
                return fullname.Trim();
            }

            if (!String.IsNullOrEmpty(fullname))
                return fullname.Trim();

            return fullname;
        }

        /// <summary>
        /// Loose equality: commas and spaces are removed before normalizing, so normalization here
        /// only trims; the result is compared case-insensitively. Thus "A B" equals "AB", while "B,
        /// A" becomes "BA" and differs from "A B". Two null or empty names are equal; one empty and
        /// one not are unequal.
        /// </summary>
        private bool CompareContactNames(string fullname1, string fullname2)
        {
            if (!String.IsNullOrEmpty(fullname1))
            {
                fullname1 = fullname1.Replace(",", "");
                fullname1 = fullname1.Replace(" ", "");
            }

            if (!String.IsNullOrEmpty(fullname2))
            {
                fullname2 = fullname2.Replace(",", "");
                fullname2 = fullname2.Replace(" ", "");
            }

            fullname1 = GetNormalizedContactName(fullname1);
            fullname2 = GetNormalizedContactName(fullname2);

            if (!String.IsNullOrEmpty(fullname1))
                fullname1 = fullname1.Trim().ToLower();

            if (!String.IsNullOrEmpty(fullname2))
                fullname2 = fullname2.Trim().ToLower();

            if (String.IsNullOrEmpty(fullname1) && String.IsNullOrEmpty(fullname2))
                return true;

            return (String.Compare(fullname1, fullname2, true) == 0);
        }

        /// <summary>
        /// Returns the Outlook items in olFolder that resemble the Google entry, oldest first. A
        /// Restrict query gathers candidates; each must then match the Google company exactly and
        /// pass the name, duplicate and e-mail checks.
        /// </summary>
        public List<_ContactItem> FindOutlookContact(MAPIFolder olFolder, ContactEntry contactEntry, ContactFeedMapping feedMapping, SyncTable syncTable)
        {
            string fullname = "";
            string email = "";
            string company = "";
            string lastname = "";
            string firstname = "";

            // Missing Google fields become "" so the filter never embeds null; the full name goes
            // through the same normalizer as in FindGoogleContact.
            lastname = (contactEntry.Name != null && contactEntry.Name.FamilyName != null ? contactEntry.Name.FamilyName : "");
            firstname = (contactEntry.Name != null && contactEntry.Name.GivenName != null ? contactEntry.Name.GivenName : "");
            if (GetContactFullname(contactEntry) != null)
                fullname = GetNormalizedContactName(GetContactFullname(contactEntry).Trim());

            if (fullname == null)
                fullname = "";

            if (contactEntry.Organizations != null && contactEntry.Organizations.Count > 0)
                company = contactEntry.Organizations[0].Name;

            if (company == null)
                company = "";
            else
                company = company.Trim();

            // The primary address wins, otherwise the first listed one; it is lower-cased here and
            // compared case-insensitively later.
            if (contactEntry.PrimaryEmail != null && contactEntry.PrimaryEmail.Address != null)
                email = contactEntry.PrimaryEmail.Address;
            else if (contactEntry.Emails != null && contactEntry.Emails.Count > 0 && contactEntry.Emails[0].Address != null)
                email = contactEntry.Emails[0].Address;

            if (email == null)
                email = "";
            else
                email = email.Trim().ToLower();

            EventLogger.Trace("Criteria = Name [" + fullname + "] Org [" + company + "] Email [" + email + "]");

            Items contactItems = null;

            // Double quotes are doubled to escape them inside the quoted values of the Restrict
            // filter.
            fullname = fullname.Replace("\"", "\"\"");
            company = company.Replace("\"", "\"\"");
            lastname = lastname.Replace("\"", "\"\"");

            // An entry whose name equals its company, ignoring case, is treated as having no
            // person name, so the name clause searches for an empty FullName.
            if (String.Compare(fullname, company, true) == 0)
                fullname = "";

            string filter = "";
            if (feedMapping.UseFileAsName)
            {
                // FileAs is taken unnormalized, with line feeds turned into CR LF before it goes
                // into the filter.
                string fileas = (GetContactFullname(contactEntry) ?? "").Trim();
                fileas = fileas.Replace("\n", "\r\n");
                fileas = fileas.Replace("\"", "\"\"");
                if (!String.IsNullOrEmpty(lastname))
                {
                    // With name "B, A", last name "B" and first name "A" this yields ([FileAs]="B,
                    // A" OR [FullName]="A B" OR ([LastName]="B" AND [FirstName]="A")).
                    filter = String.Format("([FileAs]=\"{1}\" OR [FullName]=\"{0}\" OR ([LastName]=\"{2}\" AND [FirstName]=\"{3}\"))", fullname, fileas, lastname, firstname);
                }
                else
                {
                    filter = String.Format("([FileAs]=\"{1}\" OR [FullName]=\"{0}\")", fullname, fileas);
                }
            }
            else
            {
                if (!String.IsNullOrEmpty(lastname))
                {
                    filter = String.Format("[FullName]=\"{0}\" OR ([LastName]=\"{1}\" AND [FirstName]=\"{2}\")", fullname, lastname, firstname);
                }
                else
                {
                    filter = String.Format("[FullName]=\"{0}\"", fullname);
                }

                // Outside FileAs mode any item with the same company is also fetched; the loop
                // below drops those whose names differ.
                if (!String.IsNullOrEmpty(company))
                {
                    filter += String.Format(" OR [CompanyName] = \"{0}\"", company);
                }
            }

            EventLogger.Trace("Outlook Filter = " + filter);
            // Sorting the restricted items by CreationTime puts older items first, and the result
            // list keeps that order.
            contactItems = olFolder.Items.Restrict(filter);
            if (contactItems != null)
            {
                EventLogger.Trace(String.Format("Results = {0} Contact(s) Found", contactItems.Count));
                contactItems.Sort("[CreationTime]");
            }

            List<_ContactItem> results = new List<_ContactItem>();
            if (contactItems != null)
            {
                for (int i = 0; i < contactItems.Count; ++i)
                {
                    // Outlook collections are 1-based, hence i + 1; items that are not contacts
                    // fail the cast and are skipped.
                    _ContactItem cItem = contactItems[i + 1] as _ContactItem;

                    if (cItem == null) continue;

                    // Company must match exactly and case-sensitively here, unlike the
                    // case-insensitive check in FindGoogleContact; a null Outlook company counts
                    // as "".
                    if (String.CompareOrdinal(company, cItem.CompanyName ?? "") != 0) 
                        continue;

                    // The name passes if the Google full name matches the Outlook FullName,
                    // Subject or FileAs, or the last names match; in company-as-name mode an item
                    // with no FullName, or whose FullName equals the company, also passes.
                    if (!(CompareContactNames(fullname, cItem.FullName) ||
                            (!String.IsNullOrEmpty(lastname) && CompareContactNames(lastname, cItem.LastName)) ||
                            CompareContactNames(fullname, cItem.Subject) ||
                            CompareContactNames(fullname, cItem.FileAs) ||
                            (feedMapping.MapCompanyNameToFullname && (!feedMapping.MapCompanyNameToFullname || String.IsNullOrEmpty(cItem.FullName) || CompareContactNames(cItem.FullName, company))))) {
                        continue;
                    }

                    if (cItem == null) continue;

                    // Unless RemoveDuplicates is set, items already paired in the SyncTable for
                    // this group path, folder and feed are skipped.
                    if (!(feedMapping.RemoveDuplicates || syncTable.FindByOutlookGoogleID(cItem.EntryID, feedMapping.ContactGroupPath, olFolder.EntryID, feedMapping.FeedId) == null)) continue;

                    // Any of the three Outlook addresses, in SMTP form, may equal the Google
                    // address; if the Google entry has no address, an item without a first address
                    // is accepted.
                    if (!String.IsNullOrEmpty(cItem.Email1Address) && String.Compare(Controller.GetSMTPAddress(m_context.Outlook, cItem.Email1Address).Trim(), email, true) == 0)
                    {
                        results.Add(cItem);
                    }
                    else if (!String.IsNullOrEmpty(cItem.Email2Address) && String.Compare(Controller.GetSMTPAddress(m_context.Outlook, cItem.Email2Address).Trim(), email, true) == 0)
                    {
                        results.Add(cItem);
                    }
                    else if (!String.IsNullOrEmpty(cItem.Email3Address) && String.Compare(Controller.GetSMTPAddress(m_context.Outlook, cItem.Email3Address).Trim(), email, true) == 0)
                    {
                        results.Add(cItem);
                    }
                    else if (String.IsNullOrEmpty(cItem.Email1Address) && String.IsNullOrEmpty(email))
                    {
                        results.Add(cItem);
                    }
                }
            }
            return results;
        }

    }
}
