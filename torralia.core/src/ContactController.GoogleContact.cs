/*
 * Copies an Outlook contact's fields onto a Google contact entry in place, as one step of the
 * contact sync that ContactController runs. Group memberships are handled first: with category
 * linking on, the memberships are cleared and rebuilt from the Outlook categories through the
 * shared m_googleContactGroups map, which gains new groups when auto-linking is on; the
 * always-assign group and the contact group path are then ensured. Names, IM, organization, web
 * site, emails, phone numbers, postal addresses, notes, dates, relations, user-defined fields and
 * extended properties follow, and most are overwritten, rebuilt or removed when the Outlook field
 * is empty. Lookups and writes go through controller helpers such as GetContactEntryPhone,
 * ContainsPhoneNumber, FormatPhoneNumber and SetUserDefinedField. Flags on the ContactFeedMapping
 * choose between variants, and the caller gets the changed entry back through the ref parameter.
 */
#region using directives
using System;

// Outlook namespace
using Outlook = Microsoft.Office.Interop.Outlook;

// Google data namepaces
using gdata = Google.GData.Client;
using gdataContact = Google.GData.Contacts;
using gdataExtension = Google.GData.Extensions;
using System.Security;
#endregion

namespace torralia.core
{
    #region Contact Controller

    public partial class ContactController : IController
    {
        /// <summary>
        /// Update a Google Contact from an Outlook one
        /// </summary>
        /// <param name="contactEntry">The Google Contact to update</param>
        /// <param name="contact">The Outlook Contact</param>
        /// <param name="feedMapping">The feed mapping options to consider</param>
        /// <param name="firstSync">Whether this is the first synchronisation</param>
        public void UpdateGoogleContact(ref gdataContact.ContactEntry contactEntry, Outlook._ContactItem contact,
            ContactFeedMapping feedMapping,bool firstSync)
        {
            // Reads FullName from the Outlook item before anything else, so the trace shows which
            // contact was being worked on if a later step throws.
            EventLogger.Trace("Updating Contact [" + contact.FullName + "]");
            // When category as group handling is on
            if (feedMapping.LinkCategory2Groups || feedMapping.AutoLinkCategory2Groups)
            {
                // A null Categories string becomes empty, so the split yields an empty array and
                // the loop over categories does nothing. Splitting on the system separators with
                // RemoveEmptyEntries drops the blank items that doubled separators would otherwise
                // produce.
                string category = contact.Categories ?? "";
                // First build the contacts categories on the Google side so that existing
                //  group memberships are over-ridden
                string[] categories = category.Split(GetSystemSeparatorList(),StringSplitOptions.RemoveEmptyEntries);

                // Remove all group mappings - we need to re-add though because we must have a group membersip for showing in other Google Apps
                {
                    // Clearing first means the category list becomes the only source of category
                    // memberships; any group the contact was in on the Google side without a
                    // matching Outlook category is dropped here.
                    contactEntry.GroupMembership.Clear();
                }

                // Get the contact mapping group and create a group membership 
                // This is the default group for all outlook contacts when btwo way sync is used
                //
                if (!String.IsNullOrEmpty(feedMapping.ContactGroupPath))
                {
                    // Re-adds the contact group right after the clear, before any category groups,
                    // so the contact keeps this membership even when it has no categories at all.
                    gdataContact.GroupMembership gm = new gdataContact.GroupMembership();
                    // The group path string is used as the membership link as it stands, with no
                    // change of case.
                    gm.HRef = feedMapping.ContactGroupPath;
                    contactEntry.GroupMembership.Add(gm);
                }

                // Each category is looked up by its lower-cased, trimmed form, so " Friends" and
                // "friends" map to the same Google group. Example: the category " Friends " gives
                // the key "friends", while a newly created group is named "Friends".
                foreach (string category_iter in categories)
                {
                    // Check if this category belongs is a distribution list and if we're syncing dist lists and so go on to the next category
                    if (feedMapping.AutoLinkCategory2Groups && feedMapping.SyncDistLists && 
                        (IsOutlookDistributionList(feedMapping,category_iter) || IsGmailDistributionList(feedMapping,category_iter)))
                    {
                        // Distribution-list categories are skipped only when both auto-linking and
                        // distribution list sync are on; in every other case they are treated like
                        // any other category.
                        continue;
                    }
                    // if auto group creation set
                    if (feedMapping.AutoLinkCategory2Groups && !m_googleContactGroups.ContainsKey(category_iter.ToLower().Trim()))
                    {
                        // With auto-linking on, a category with no known group gets a new Google
                        // group, and the result is stored in the shared map so later categories
                        // and later contacts in the same run reuse it instead of creating a
                        // duplicate.
                        m_googleContactGroups.Add(category_iter.ToLower().Trim(), _GContactController.CreateGoogleContactGroup(category_iter.Trim()));
                    }

                    // Without auto-linking, only categories that already have a group in the map
                    // are linked; the others are ignored without error.
                    if (m_googleContactGroups.ContainsKey(category_iter.ToLower().Trim()))
                    {
                        // The same normalised key is used for lookup as for insertion, so the
                        // entry found here is the one added just above when it was created.
                        gdataContact.GroupEntry targetGroup = m_googleContactGroups[category_iter.ToLower().Trim()];
                        // Groups marked as deleted are skipped, so a contact is never linked to a
                        // group that has been removed.
                        if (!targetGroup.Deleted)
                        {
                            // Assume group should be mapped unless proven otherwise
                            bool mapThisToGroup = true;
                            // look for this group in the contactEntry - if found then no need to map
                            foreach (gdataContact.GroupMembership gm in contactEntry.GroupMembership)
                            {
                                // The existing link is lower-cased before comparison with the
                                // group's id; the loop keeps scanning after a match, which only
                                // costs time since the flag stays false.
                                if (CompareUri(gm.HRef.ToLower(), targetGroup.Id.Uri.ToString()))
                                {
                                    // Found - no need to map it 
                                    mapThisToGroup = false;
                                }
                            }

                            // Adding only when no matching link exists keeps the membership list
                            // free of duplicates, which matters when the contact group path and a
                            // category group are the same group.
                            if (mapThisToGroup)
                            {
                                // The new membership links to the group's id URI, which is the
                                // form the comparison above expects when the next category is
                                // checked.
                                gdataContact.GroupMembership gm = new gdataContact.GroupMembership();
                                gm.HRef = targetGroup.Id.Uri.ToString();
                                contactEntry.GroupMembership.Add(gm);
                            }
                        }
                    }
                }
            }
            
            {
                // Always group membership handling - this is independent of AutoLinkCategory2Groups or LinkCategory2Groups
                {
                    // This step runs whatever the category settings are. Both a null list and an
                    // empty list skip it, and only the first entry of the list is ever used.
                    if (feedMapping.AlwaysAssignGmailGroups && feedMapping.AlwaysAssignGroupList != null && feedMapping.AlwaysAssignGroupList.Length > 0)
                    {
                        // The duplicate check is needed because the memberships may not have been
                        // cleared above, when category linking is off.
                        bool mapThisToGroup = true;
                        foreach (gdataContact.GroupMembership gm in contactEntry.GroupMembership)
                        {
                            // Unlike the category check, the existing link is compared without
                            // lower-casing it.
                            if (CompareUri(gm.HRef, feedMapping.AlwaysAssignGroupList[0].uri))
                            {
                                // Found - no need to map it becuase it already exists
                                mapThisToGroup = false;
                            }
                        }
                        // Example: if the first always-assign group is already linked, the flag is
                        // false after the loop and nothing is added; otherwise one membership with
                        // that group's uri is appended.
                        if (mapThisToGroup)
                        {
                            gdataContact.GroupMembership gm = new gdataContact.GroupMembership();
                            gm.HRef = feedMapping.AlwaysAssignGroupList[0].uri;
                            contactEntry.GroupMembership.Add(gm);
                        }
                    }

                    // Ensures the contact group path when category linking was off and the
                    // memberships were left as they were; when linking was on, it was already
                    // added after the clear and this check finds it.
                    if (!String.IsNullOrEmpty(feedMapping.ContactGroupPath))
                    {
                        bool mapThisToGroup = true;
                        // Scans all memberships; a single match is enough to skip the add.
                        foreach (gdataContact.GroupMembership gm in contactEntry.GroupMembership)
                        {
                            // Lower-casing the existing link lets a link stored in another case
                            // still count as the same group.
                            if (CompareUri(gm.HRef.ToLower(), feedMapping.ContactGroupPath.ToString()))
                            {
                                // Found - no need to map it 
                                mapThisToGroup = false;
                            }
                        }
                        // Only appends when no match was found, so running the sync twice leaves
                        // one membership, not two.
                        if (mapThisToGroup)
                        {
                            gdataContact.GroupMembership gm = new gdataContact.GroupMembership();
                            gm.HRef = feedMapping.ContactGroupPath;
                            contactEntry.GroupMembership.Add(gm);
                        }
                    }
                    {
                        // Assignment update
                        if (String.IsNullOrEmpty(contact.FullName))
                            contactEntry.Name = null;
                        // Add names if any
                        if (!String.IsNullOrEmpty(contact.FullName))
                        {
                            // A fresh Name object replaces any earlier one, so name parts kept on
                            // the Google side but absent from Outlook do not survive. FileAs takes
                            // precedence over structured names when both flags are set.
                            contactEntry.Name = new gdataExtension.Name();
                            // In FileAs mode only FullName is filled, with the Outlook FileAs text
                            // rather than the display name.
                            if (feedMapping.UseFileAsName)
                            {
                                // Use FileAs
                                contactEntry.Name.FullName = contact.FileAs;
                            }
                            else if (feedMapping.UseGmailStrucutredNames)
                            {
                                // Using Google Gmail structured names
                                contactEntry.Name.FullName = null;

                                // Every structured part is reset before copying so that the new
                                // Name holds only what Outlook supplies.
                                contactEntry.Name.AdditionalName = null;
                                contactEntry.Name.GivenName = null;
                                contactEntry.Name.FamilyName = null;
                                contactEntry.Name.NameSuffix = null;
                                contactEntry.Name.NamePrefix = null;

                                // Each Outlook part is copied only when not null; an empty string
                                // is still copied.
                                if (contact.MiddleName != null)
                                    contactEntry.Name.AdditionalName = contact.MiddleName;
                                if (contact.FirstName != null)
                                    contactEntry.Name.GivenName = contact.FirstName;
                                if (contact.LastName != null)
                                    contactEntry.Name.FamilyName = contact.LastName;
                                if (contact.Suffix != null)
                                    contactEntry.Name.NameSuffix = contact.Suffix;
                                // The Outlook Title goes into NamePrefix, the field Google uses
                                // for a prefix before the given name.
                                if (contact.Title != null)
                                    contactEntry.Name.NamePrefix = contact.Title;

                                // The Yomi fields give the phonetic readings of the given and
                                // family names.
                                if (contact.YomiFirstName != null)
                                    contactEntry.Name.GivenNamePhonetics = contact.YomiFirstName;
                                if (contact.YomiLastName != null)
                                    contactEntry.Name.FamilyNamePhonetics = contact.YomiLastName;
                            }
                            else
                            {
                                // Normal mode
                                contactEntry.Name.FullName = GetNormalizedContactName(contact.FullName);
                            }
                        }

                        {
                            // Add IM addresses
                            if (!String.IsNullOrEmpty(contact.IMAddress) && contact.IMAddress.Trim().Length > 0)
                            {
                                // A new IMAddress is built and then replaced by the first existing
                                // one if there is one, so only the first Google IM entry is ever
                                // updated and any further ones are left alone.
                                gdataExtension.IMAddress addr = new gdataExtension.IMAddress();
                                if (contactEntry.IMs.Count > 0)
                                    addr = contactEntry.IMs[0];
                                else
                                {
                                    // A newly added entry gets the address as its label; an
                                    // existing entry keeps its label.
                                    addr.Label = contact.IMAddress;
                                    contactEntry.IMs.Add(addr);
                                }
                                // The protocol is only set when missing, so an existing entry
                                // keeps whatever protocol it already had.
                                if ((String.IsNullOrEmpty(addr.Protocol)))
                                    addr.Protocol = "http://schemas.google.com/g/2005#GOOGLE_TALK";
                                // The address is written last so that both the reused and the new
                                // entry end up with the current Outlook value.
                                addr.Address = contact.IMAddress;
                            }
                            else
                                contactEntry.IMs.Clear(); // remove all existing entries

                            // Add Organization
                            {
                                // Organizations are always rebuilt: all existing entries are
                                // dropped, and at most one work organization is added back.
                                contactEntry.Organizations.Clear();
                                // Add or update details if at least one field is present
                                if (!String.IsNullOrEmpty(contact.CompanyName) ||
                                    !String.IsNullOrEmpty(contact.JobTitle))
                                {
                                    // A company name or job title alone is enough to create the
                                    // organization; the missing field stays unset.
                                    contactEntry.Organizations.Add(new gdataExtension.Organization());

                                    if (!String.IsNullOrEmpty(contact.CompanyName))
                                        contactEntry.Organizations[0].Name = contact.CompanyName;

                                    if (!String.IsNullOrEmpty(contact.JobTitle))
                                        contactEntry.Organizations[0].Title = contact.JobTitle;

                                    // The rebuilt organization always uses the work relation type.
                                    contactEntry.Organizations[0].Rel =
                                        "http://schemas.google.com/g/2005#work";
                                }

                                // Falls back to the company name as the display name only when
                                // neither Google nor Outlook has a full name, so a person's name
                                // is never overwritten by the company.
                                if (feedMapping.MapCompanyNameToFullname)
                                {
                                    // This runs after the name step, so GetContactFullname sees
                                    // the name that was just set, or the null left when Outlook's
                                    // FullName is empty.
                                    if (String.IsNullOrEmpty(GetContactFullname(contactEntry)) && 
                                        String.IsNullOrEmpty(contact.FullName) && 
                                        !String.IsNullOrEmpty(contact.CompanyName))
                                    {
                                        // A new Name object is needed here because the name step
                                        // sets Name to null when Outlook has no full name.
                                        contactEntry.Name = new gdataExtension.Name();
                                        contactEntry.Name.FullName = contact.CompanyName;
                                    }
                                }
                            }
                            // Add Web sites (any type?)
                            {
                                // The web site to update is picked in this order: the only entry
                                // when there is exactly one, otherwise the first whose rel equals
                                // the default type or that is marked primary.
                                Google.GData.Contacts.Website addr = null;

                                // Look for either a designated Site with matching type or the primary site
                                if (contactEntry.Websites.Count == 1)
                                {
                                    // With exactly one site, that site is used whatever its type,
                                    // so a single personal or blog site is updated in place rather
                                    // than joined by a second entry.
                                    addr = contactEntry.Websites[0];
                                }
                                else
                                    foreach (gdataContact.Website goog_addr in contactEntry.Websites)
                                    {
                                        // Example: sites of type home and work with the default
                                        // type set to work pick the work site; if neither matches
                                        // and none is primary, addr stays null.
                                        if (goog_addr.Rel == feedMapping.DefWebsiteType || goog_addr.Primary)
                                        {
                                            addr = goog_addr;
                                            break;
                                        }
                                    }

                                // An empty or blank Outlook web page deletes the chosen Google
                                // site; other sites are kept.
                                if (String.IsNullOrEmpty(contact.WebPage) || contact.WebPage.Trim().Length == 0)
                                {
                                    // Delete any existing entry
                                    if (addr != null)
                                    {
                                        // Only the selected site is removed, so with several sites
                                        // of other types those remain.
                                        contactEntry.Websites.Remove(addr);
                                    }
                                }
                                else
                                {
                                    // Update details
                                    if (addr == null)
                                    {
                                        // A new site gets the default type from the mapping, then
                                        // its Href is set below along with that of a reused site.
                                        addr = new gdataContact.Website();
                                        addr.Rel = feedMapping.DefWebsiteType;
                                        addr.Href = null;
                                        contactEntry.Websites.Add(addr);
                                    }
                                    // Overwrites the link of an existing site, so the Google site
                                    // always follows the Outlook web page field.
                                    addr.Href = contact.WebPage;
                                }
                            }
                            // Add email addresses
                            {
                                // Add Email address fields

                                // Keep a backup of emails for mapping over type when appropriate
                                gdataExtension.EMail[] emailBackup = new gdataExtension.EMail[contactEntry.Emails.Count];
                                // The copy is taken before the list may be cleared below, so the
                                // previous entry for each address can still be found and its type
                                // carried over.
                                contactEntry.Emails.CopyTo(emailBackup, 0);


                                // Note: changes to primary don't work anymore
                                //  and so all we do is set the email type
                                string primEmailAddress = GetPrimaryEmail(contactEntry);


                                // With fewer than four addresses the list is rebuilt from scratch;
                                // with four or more the existing entries are kept and only
                                // updated, so extra Google addresses are not lost.
                                if (contactEntry.Emails.Count < 4)
                                    contactEntry.Emails.Clear(); // remove all email addresses

                                // Set primary to false to start with 
                                foreach (gdataExtension.EMail addr in contactEntry.Emails)
                                {
                                    // Clears the primary flag on the entries that were kept, so
                                    // the flag is only set again below by the stored primary
                                    // address.
                                    addr.Primary = false;
                                }

                                // Blank or whitespace-only Outlook addresses are skipped, so they
                                // never create an empty email entry.
                                if (!String.IsNullOrWhiteSpace(contact.Email1Address))
                                {
                                    // The address is made safe with StringToSafeString, and the
                                    // entry that held this address before, if any, is found in the
                                    // backup so its type can be reused; the mapping's Email1Type
                                    // is passed as well.
                                    SetContactEmailRelLabel(contactEntry.Emails, Controller.StringToSafeString(contact.Email1Address),
                                        GetContactEntry(emailBackup, contact.Email1Address),
                                        feedMapping.Email1Type);
                                }

                                // The second Outlook address is handled in the same way with its
                                // own configured type.
                                if (!String.IsNullOrWhiteSpace(contact.Email2Address))
                                {
                                    SetContactEmailRelLabel(contactEntry.Emails, Controller.StringToSafeString(contact.Email2Address),
                                        GetContactEntry(emailBackup, contact.Email2Address),
                                        feedMapping.Email2Type);
                                }

                                // The third Outlook address is handled the same way, with
                                // Email3Type.
                                if (!String.IsNullOrWhiteSpace(contact.Email3Address))
                                {
                                    SetContactEmailRelLabel(contactEntry.Emails, Controller.StringToSafeString(contact.Email3Address),
                                        GetContactEntry(emailBackup, contact.Email3Address),
                                        feedMapping.Email3Type);
                                }

                                // Set all as not primary (not sure Google supports sub primary types)
                                foreach (gdataExtension.EMail addr in contactEntry.Emails)
                                {
                                    // Primary flags are reset once more because
                                    // SetContactEmailRelLabel may have set them while adding
                                    // entries.
                                    addr.Primary = false;
                                }

                                // Set the actual primary - which is the first item in the 
                                //  contact entry because Outlook doesn't store primiaries
                                foreach (gdataExtension.EMail addr in contactEntry.Emails)
                                {
                                    // The primary is matched without regard to case, so an address
                                    // that only differs in case from the stored primary still
                                    // becomes primary.
                                    if (String.Compare(addr.Address, primEmailAddress, StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        addr.Primary = true;
                                        // Stops at the first match, so only one entry is marked
                                        // primary even if the address occurs twice.
                                        break;
                                    }
                                }

                                // No primary set? Then set primary to the first entry
                                if (contactEntry.Emails.Count > 0 && !HasPrimaryEmail(contactEntry) &&
                                    contactEntry.EditUri != null)
                                {
                                    // Falls back to the first entry only for entries that already
                                    // have an edit URI, meaning ones that already exist on the
                                    // server; new entries get no primary here.
                                    contactEntry.Emails[0].Primary = true;
                                }
                            }
                            // Add fields

                            // Add Phone numbers
                            // Company Main Phone
                            if (IsValidPhoneNumber(contact.CompanyMainTelephoneNumber))
                            {
                                // Company main numbers are identified by both the company_main
                                // relation and the "Company" label passed to GetContactEntryPhone.
                                gdataExtension.PhoneNumber multi = GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#company_main", @"Company");
                                // Each phone number is formatted by FormatPhoneNumber with the
                                // mapping's two removal flags; the extension prefix is passed only
                                // when UseExtensionPrefix is set, otherwise null.
                                multi.Value = FormatPhoneNumber(contact.CompanyMainTelephoneNumber, feedMapping.RemovePhoneNumberFormatting,feedMapping.RemovePhoneNumberWhiteSpaces,feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix:null ); 
                            }
                            // Null value (and delete) if empty as only one value and also our only malleable one 
                            if (String.IsNullOrEmpty(contact.CompanyMainTelephoneNumber) &&
                                ContainsPhoneNumber(contactEntry, "http://schemas.google.com/g/2005#company_main", @"Company") == 1)
                                contactEntry.Phonenumbers.Remove(GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#company_main", @"Company"));

                            // Home phone
                            if (String.IsNullOrEmpty(contact.HomeTelephoneNumber) &&
                                (ContainsPhoneNumber(contactEntry, "http://schemas.google.com/g/2005#home") < 3))
                            {
                                // Note. Remove only when the outlook field is empty but there are fewer than 3 secondary homes
                                //  let the Home2 be removed as it doesn't count for mapping
                                contactEntry.Phonenumbers.Remove(GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#home"));
                                // The removal is issued twice, so that a first and a second home
                                // entry are both dropped when the Outlook home number is empty;
                                // with three or more home numbers nothing is removed.
                                contactEntry.Phonenumbers.Remove(GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#home"));
                            }

                            // A non-empty number that fails IsValidPhoneNumber leaves the Google
                            // entry untouched, since the removal test above only fires on an empty
                            // Outlook field.
                            if (IsValidPhoneNumber(contact.HomeTelephoneNumber))
                            {
                                // The primary home entry is filled after the removals, so a number
                                // present in Outlook always ends up in the first home slot.
                                gdataExtension.PhoneNumber multi = GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#home");
                                multi.Value = FormatPhoneNumber(contact.HomeTelephoneNumber, feedMapping.RemovePhoneNumberFormatting,feedMapping.RemovePhoneNumberWhiteSpaces,feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix:null );
                            }

                            // Home2 phone                            
                            if (IsValidPhoneNumber(contact.Home2TelephoneNumber))
                            {
                                // Home2 goes either to an entry already labelled "Home2" or, when
                                // none exists, to the second entry with the home relation.
                                gdataExtension.PhoneNumber multi = null;

                                // The label lookup takes the mapping into account and asks for the
                                // first match.
                                if (GetGooglePhoneNumberByLabel(contactEntry,"Home2",1,feedMapping) != null)
                                    multi = GetContactEntryPhone(contactEntry, null , "Home2"); // special Home2
                                else
                                    // Try to set home2 as a secondary (after home)
                                    multi = GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#home", null, 2);

                                // A label and a relation cannot both be set on a phone number, so
                                // the label is cleared before the home relation is written.
                                if (multi.Label != null)
                                {
                                    // Note,label cannot be mixed with Rel. fixing rel here as it was erraneously set to Work from the mobile rename
                                    multi.Label = null;
                                }

                                // Whichever entry was found, it is stored as a home number, so a
                                // "Home2" labelled entry turns into a plain second home entry.
                                multi.Rel = "http://schemas.google.com/g/2005#home";
                                multi.Value = FormatPhoneNumber(contact.Home2TelephoneNumber, feedMapping.RemovePhoneNumberFormatting,feedMapping.RemovePhoneNumberWhiteSpaces,feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix:null);
                            }
                            // Removes a leftover "Home2" entry only when there is exactly one of
                            // them.
                            if (String.IsNullOrEmpty(contact.Home2TelephoneNumber) &&
                                ContainsPhoneNumber(contactEntry, null, @"Home2") == 1)
                                contactEntry.Phonenumbers.Remove(GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#home", @"Home2"));
                            // Removes the second "Home" labelled entry only when there are exactly
                            // two, so with one or three entries nothing is removed.
                            if (String.IsNullOrEmpty(contact.Home2TelephoneNumber) && 
                                ContainsPhoneNumber(contactEntry,null,@"Home") == 2)
                                contactEntry.Phonenumbers.Remove(GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#home", @"Home", 2));

                            // Business phone
                            if (String.IsNullOrEmpty(contact.BusinessTelephoneNumber) &&
                                ContainsPhoneNumber(contactEntry,"http://schemas.google.com/g/2005#work") < 3)
                            {
                                // Note. Remove only when the outlook field is empty but there are fewer than 3 secondary work numbers
                                //  let the Work2 be removed as it doesn't count for mapping
                                contactEntry.Phonenumbers.Remove(GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#work"));
                                // Same double removal as for home numbers: both work entries go
                                // when the Outlook business number is empty and fewer than three
                                // work entries exist.
                                contactEntry.Phonenumbers.Remove(GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#work"));
                            }

                            // The business number fills the first entry with the work relation.
                            if (IsValidPhoneNumber(contact.BusinessTelephoneNumber))
                            {
                                gdataExtension.PhoneNumber multi = GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#work");
                                multi.Value = FormatPhoneNumber(contact.BusinessTelephoneNumber, feedMapping.RemovePhoneNumberFormatting,feedMapping.RemovePhoneNumberWhiteSpaces,feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix:null );
                            }
                            // After the double removal above this test usually finds no work
                            // entry; it still removes a single one that remains.
                            if (String.IsNullOrEmpty(contact.BusinessTelephoneNumber) &&
                                ContainsPhoneNumber(contactEntry,"http://schemas.google.com/g/2005#work") == 1)
                                contactEntry.Phonenumbers.Remove(GetContactEntryPhone(contactEntry,"http://schemas.google.com/g/2005#work"));

                             // Business2 phone 
                            if (IsValidPhoneNumber(contact.Business2TelephoneNumber))
                            {
                                // Business2 follows the Home2 pattern: a "Work2" labelled entry is
                                // used if present, otherwise the second work entry.
                                gdataExtension.PhoneNumber multi = null;
                                
                                if (GetGooglePhoneNumberByLabel(contactEntry, "Work2", 1, feedMapping) != null)
                                    multi = GetContactEntryPhone(contactEntry, null,"Work2"); // special 
                                else
                                    multi = GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#work",null,2);
                                
                                // Clearing the label lets the work relation below take effect on
                                // an entry that had been identified by label.
                                if (multi.Label != null)
                                {
                                    // Note,label cannot be mixed with Rel. fixing rel here as it was erraneously set to Work from the mobile rename
                                    multi.Label = null;
                                }

                                // The entry is stored with the work relation whichever way it was
                                // found.
                                multi.Rel = "http://schemas.google.com/g/2005#work";
                                multi.Value = FormatPhoneNumber(contact.Business2TelephoneNumber, feedMapping.RemovePhoneNumberFormatting,feedMapping.RemovePhoneNumberWhiteSpaces,feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix:null);
                            }
                            // Removes a single "Work2" labelled entry when the Outlook field is
                            // empty.
                            if (String.IsNullOrEmpty(contact.Business2TelephoneNumber) && (
                                ContainsPhoneNumber(contactEntry, null, @"Work2") == 1))
                                contactEntry.Phonenumbers.Remove(GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#work", @"Work2"));
                            // Removes the second "Work" labelled entry only when exactly two
                            // exist.
                            if (String.IsNullOrEmpty(contact.Business2TelephoneNumber) &&
                                ContainsPhoneNumber(contactEntry, null, @"Work") == 2)
                                contactEntry.Phonenumbers.Remove(GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#work", @"Work", 2));

                            // Assistant phone 
                            if (IsValidPhoneNumber(contact.AssistantTelephoneNumber))
                            {
                                // The remaining phone types follow one pattern: a valid Outlook
                                // number overwrites the entry of that relation, and an empty
                                // Outlook field removes it only when exactly one such entry
                                // exists, so duplicates added on the Google side are left in
                                // place.
                                gdataExtension.PhoneNumber multi = GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#assistant");
                                multi.Value = FormatPhoneNumber(contact.AssistantTelephoneNumber, feedMapping.RemovePhoneNumberFormatting,feedMapping.RemovePhoneNumberWhiteSpaces,feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix:null );
                            }
                            // An entry is removed only when the Outlook field is empty, not when
                            // it holds an invalid number.
                            if (String.IsNullOrEmpty(contact.AssistantTelephoneNumber) &&
                                ContainsPhoneNumber(contactEntry,"http://schemas.google.com/g/2005#assistant") == 1)
                                contactEntry.Phonenumbers.Remove(GetContactEntryPhone(contactEntry,"http://schemas.google.com/g/2005#assistant"));

                            // Callback phone
                            if (IsValidPhoneNumber(contact.CallbackTelephoneNumber))
                            {
                                // Callback numbers use the callback relation.
                                gdataExtension.PhoneNumber multi = GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#callback");
                                multi.Value = FormatPhoneNumber(contact.CallbackTelephoneNumber, feedMapping.RemovePhoneNumberFormatting,feedMapping.RemovePhoneNumberWhiteSpaces,feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix:null ); 
                            }
                            // Removes the single callback entry when Outlook has none.
                            if (String.IsNullOrEmpty(contact.CallbackTelephoneNumber) &&
                                ContainsPhoneNumber(contactEntry,"http://schemas.google.com/g/2005#callback") == 1)
                                contactEntry.Phonenumbers.Remove(GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#callback"));

                            // Primary phone
                            if (IsValidPhoneNumber(contact.PrimaryTelephoneNumber))
                            {
                                // The Outlook primary number maps to Google's main relation.
                                gdataExtension.PhoneNumber multi = GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#main");
                                multi.Value = FormatPhoneNumber(contact.PrimaryTelephoneNumber, feedMapping.RemovePhoneNumberFormatting,feedMapping.RemovePhoneNumberWhiteSpaces,feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix:null );
                            }
                            // Removes the single main entry when the Outlook primary number is
                            // empty.
                            if (String.IsNullOrEmpty(contact.PrimaryTelephoneNumber) &&
                                ContainsPhoneNumber(contactEntry,"http://schemas.google.com/g/2005#main") == 1)
                                contactEntry.Phonenumbers.Remove(GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#main"));

                            // Pager phone
                            if (IsValidPhoneNumber(contact.PagerNumber))
                            {
                                // Pager numbers map to the pager relation.
                                gdataExtension.PhoneNumber multi = GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#pager");
                                multi.Value = FormatPhoneNumber(contact.PagerNumber, feedMapping.RemovePhoneNumberFormatting,feedMapping.RemovePhoneNumberWhiteSpaces,feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix:null );
                            }
                            // Removes the single pager entry when Outlook has no pager number.
                            if (String.IsNullOrEmpty(contact.PagerNumber) &&
                                ContainsPhoneNumber(contactEntry,"http://schemas.google.com/g/2005#pager") == 1)
                                contactEntry.Phonenumbers.Remove(GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#pager"));

                            // Radio phone
                            if (IsValidPhoneNumber(contact.RadioTelephoneNumber))
                            {
                                // The radio number is stored either under the "PTT1_Primary" label
                                // or under the radio relation, depending on the mapping.
                                gdataExtension.PhoneNumber multi = null;
                                // When PushToTalkRadioMap is on, the entry is found by label
                                // alone, with no relation.
                                if (feedMapping.PushToTalkRadioMap)
                                    multi = GetContactEntryPhone(contactEntry, null, "PTT1_Primary"); // if supported by type
                                else
                                    multi = GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#radio");
                                // Both variants format the number the same way.
                                multi.Value = FormatPhoneNumber(contact.RadioTelephoneNumber, feedMapping.RemovePhoneNumberFormatting,feedMapping.RemovePhoneNumberWhiteSpaces,feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix:null );
                            }
                            // The removal uses the same choice as the write above, so switching
                            // the flag between runs leaves the entry made under the other variant
                            // alone.
                            if (feedMapping.PushToTalkRadioMap)
                            {
                                // Removes the single "PTT1_Primary" entry when the Outlook radio
                                // number is empty.
                                if (String.IsNullOrEmpty(contact.RadioTelephoneNumber) &&
                                    ContainsPhoneNumber(contactEntry, null, @"PTT1_Primary") == 1)
                                    contactEntry.Phonenumbers.Remove(GetContactEntryPhone(contactEntry, null, "PTT1_Primary")); // if supported by type
                            }
                            else
                            {
                                // Removes the single radio-relation entry when the Outlook radio
                                // number is empty.
                                if (String.IsNullOrEmpty(contact.RadioTelephoneNumber) &&
                                    ContainsPhoneNumber(contactEntry, "http://schemas.google.com/g/2005#radio") == 1)
                                    contactEntry.Phonenumbers.Remove(GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#radio"));
                            }

                            // With GoogleVoiceOtherMap on, the Outlook other number is stored
                            // under the "grandcentral" label instead of the other relation.
                            if (feedMapping.GoogleVoiceOtherMap)
                            {
                                // Grand Central phone
                                if (!String.IsNullOrEmpty(contact.OtherTelephoneNumber))
                                {
                                    // In this mode any non-empty value is written, without the
                                    // IsValidPhoneNumber check used elsewhere.
                                    gdataExtension.PhoneNumber multi = null;
                                    // The entry is found by its "grandcentral" label alone.
                                    multi = GetContactEntryPhone(contactEntry, null, "grandcentral");// if supported by type
                                    // The number is formatted with the same options as the other
                                    // phone types.
                                    multi.Value = FormatPhoneNumber(contact.OtherTelephoneNumber, feedMapping.RemovePhoneNumberFormatting,feedMapping.RemovePhoneNumberWhiteSpaces,feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix:null );
                                }
                                // Removes the single "grandcentral" entry when the Outlook other
                                // number is empty.
                                if (String.IsNullOrEmpty(contact.OtherTelephoneNumber) &&
                                    ContainsPhoneNumber(contactEntry, null, "grandcentral") == 1)
                                    contactEntry.Phonenumbers.Remove(GetContactEntryPhone(contactEntry, null, "grandcentral"));// if supported by type
                            }
                            else
                            {
                                // Other phone
                                if (IsValidPhoneNumber(contact.OtherTelephoneNumber))
                                {
                                    // Without the mapping flag, the other number uses the other
                                    // relation like the standard phone types.
                                    gdataExtension.PhoneNumber multi = GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#other");
                                    // Formatting is the same as for every other phone type.
                                    multi.Value = FormatPhoneNumber(contact.OtherTelephoneNumber, feedMapping.RemovePhoneNumberFormatting,feedMapping.RemovePhoneNumberWhiteSpaces,feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix:null );
                                }
                                // Removes the single other-relation entry when Outlook has no
                                // other number.
                                if (String.IsNullOrEmpty(contact.OtherTelephoneNumber) &&
                                    ContainsPhoneNumber(contactEntry, "http://schemas.google.com/g/2005#other") == 1)
                                    contactEntry.Phonenumbers.Remove(GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#other"));
                            }

                            //Cellular phone
                            if (IsValidPhoneNumber(contact.MobileTelephoneNumber))
                            {
                                // The mobile number maps to the mobile relation.
                                gdataExtension.PhoneNumber multi = GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#mobile");
                                multi.Value = FormatPhoneNumber(contact.MobileTelephoneNumber, feedMapping.RemovePhoneNumberFormatting,feedMapping.RemovePhoneNumberWhiteSpaces,feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix:null );
                            }
                            // Removes the single mobile entry when the Outlook mobile number is
                            // empty.
                            if (String.IsNullOrEmpty(contact.MobileTelephoneNumber) &&
                                ContainsPhoneNumber(contactEntry,"http://schemas.google.com/g/2005#mobile") == 1)
                                contactEntry.Phonenumbers.Remove(GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#mobile"));

                            // Home fax
                            if (IsValidPhoneNumber(contact.HomeFaxNumber))
                            {
                                // Home fax maps to the home_fax relation.
                                gdataExtension.PhoneNumber multi = GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#home_fax");
                                multi.Value = FormatPhoneNumber(contact.HomeFaxNumber, feedMapping.RemovePhoneNumberFormatting,feedMapping.RemovePhoneNumberWhiteSpaces,feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix:null );
                            }
                            // Removes the single home fax entry when Outlook has none.
                            if (String.IsNullOrEmpty(contact.HomeFaxNumber) &&
                                ContainsPhoneNumber(contactEntry,"http://schemas.google.com/g/2005#home_fax") == 1)
                                contactEntry.Phonenumbers.Remove(GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#home_fax"));

                            // Business fax phone
                            if (IsValidPhoneNumber(contact.BusinessFaxNumber))
                            {
                                // Business fax maps to the work_fax relation.
                                gdataExtension.PhoneNumber multi = GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#work_fax");
                                multi.Value = FormatPhoneNumber(contact.BusinessFaxNumber, feedMapping.RemovePhoneNumberFormatting,feedMapping.RemovePhoneNumberWhiteSpaces,feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix:null );
                            }
                            // Removes the single work fax entry when Outlook has none.
                            if (String.IsNullOrEmpty(contact.BusinessFaxNumber) &&
                                ContainsPhoneNumber(contactEntry,"http://schemas.google.com/g/2005#work_fax") == 1)
                                contactEntry.Phonenumbers.Remove(GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#work_fax"));

                            // Car phone
                            if (IsValidPhoneNumber(contact.CarTelephoneNumber))
                            {
                                // Car numbers map to the car relation.
                                gdataExtension.PhoneNumber multi = GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#car");
                                multi.Value = FormatPhoneNumber(contact.CarTelephoneNumber, feedMapping.RemovePhoneNumberFormatting,feedMapping.RemovePhoneNumberWhiteSpaces,feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix:null );
                            }
                            // Removes the single car entry when Outlook has none.
                            if (String.IsNullOrEmpty(contact.CarTelephoneNumber) &&
                                ContainsPhoneNumber(contactEntry,"http://schemas.google.com/g/2005#car") == 1)
                                contactEntry.Phonenumbers.Remove(GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#car"));

                            // Other fax phone
                            if (IsValidPhoneNumber(contact.OtherFaxNumber))
                            {
                                // Other fax maps to the other_fax relation.
                                gdataExtension.PhoneNumber multi = GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#other_fax");
                                multi.Value = FormatPhoneNumber(contact.OtherFaxNumber, feedMapping.RemovePhoneNumberFormatting,feedMapping.RemovePhoneNumberWhiteSpaces,feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix:null );
                            }
                            // Removes the single other fax entry when Outlook has none.
                            if (String.IsNullOrEmpty(contact.OtherFaxNumber) &&
                                ContainsPhoneNumber(contactEntry,"http://schemas.google.com/g/2005#other_fax") == 1)
                                contactEntry.Phonenumbers.Remove(GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#other_fax"));

                            // ISDN phone
                            if (IsValidPhoneNumber(contact.ISDNNumber))
                            {
                                // ISDN numbers map to the isdn relation.
                                gdataExtension.PhoneNumber multi = GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#isdn");
                                multi.Value = FormatPhoneNumber(contact.ISDNNumber, feedMapping.RemovePhoneNumberFormatting,feedMapping.RemovePhoneNumberWhiteSpaces,feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix:null );
                            }
                            // Removes the single ISDN entry when Outlook has none.
                            if (String.IsNullOrEmpty(contact.ISDNNumber) &&
                                ContainsPhoneNumber(contactEntry,"http://schemas.google.com/g/2005#isdn") == 1)
                                contactEntry.Phonenumbers.Remove(GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#isdn"));

                            // TTY phone
                            if (IsValidPhoneNumber(contact.TTYTDDTelephoneNumber))
                            {
                                // The TTY/TDD number maps to the tty_tdd relation.
                                gdataExtension.PhoneNumber multi = GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#tty_tdd");
                                multi.Value = FormatPhoneNumber(contact.TTYTDDTelephoneNumber, feedMapping.RemovePhoneNumberFormatting,feedMapping.RemovePhoneNumberWhiteSpaces,feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix:null );
                            }
                            // Removes the single TTY entry when Outlook has none.
                            if (String.IsNullOrEmpty(contact.TTYTDDTelephoneNumber) &&
                                ContainsPhoneNumber(contactEntry,"http://schemas.google.com/g/2005#tty_tdd") == 1)
                                contactEntry.Phonenumbers.Remove(GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#tty_tdd"));

                            // Telex phone
                            if (IsValidPhoneNumber(contact.TelexNumber))
                            {
                                // Telex numbers map to the telex relation.
                                gdataExtension.PhoneNumber multi = GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#telex");
                                multi.Value = FormatPhoneNumber(contact.TelexNumber, feedMapping.RemovePhoneNumberFormatting, feedMapping.RemovePhoneNumberWhiteSpaces, feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix:null );
                            }
                            // Removes the single telex entry when Outlook has none.
                            if (String.IsNullOrEmpty(contact.TelexNumber) &&
                                ContainsPhoneNumber(contactEntry,"http://schemas.google.com/g/2005#telex") == 1)
                                contactEntry.Phonenumbers.Remove(GetContactEntryPhone(contactEntry, "http://schemas.google.com/g/2005#telex"));

                            // Mailing address home
                            if (!feedMapping.UseGmailStrucutredAddress)
                            {
                                // classical mode
                                if (!String.IsNullOrEmpty(contact.HomeAddress))
                                {
                                    // In classical mode the whole Outlook address text goes into
                                    // both the street and the formatted address, and city, region
                                    // and the other parts are not touched.
                                    gdataExtension.StructuredPostalAddress addr = GetStructuredPostalAddress(contactEntry, "http://schemas.google.com/g/2005#home");
                                    // Example: "1 Main St\r\nSpringfield" becomes "1 Main
                                    // St\nSpringfield".
                                    addr.Street = contact.HomeAddress.Replace("\r\n", "\n");  // it seems CrLf isn't supported and so we must reduce to sinlge linefeed
                                    addr.FormattedAddress = contact.HomeAddress.Replace("\r\n", "\n");  // it seems CrLf isn't supported and so we must reduce to sinlge linefeed
                                }

                                // biz
                                if (!String.IsNullOrEmpty(contact.BusinessAddress))
                                {
                                    // The business address is handled like the home address, under
                                    // the work relation.
                                    gdataExtension.StructuredPostalAddress addr = GetStructuredPostalAddress(contactEntry, "http://schemas.google.com/g/2005#work");
                                    // The street holds the whole address text with single line
                                    // feeds.
                                    addr.Street = contact.BusinessAddress.Replace("\r\n", "\n"); // it seems CrLf isn't supported and so we must reduce to sinlge linefeed
                                    // The formatted address gets the same text as the street.
                                    addr.FormattedAddress = contact.BusinessAddress.Replace("\r\n", "\n"); // it seems CrLf isn't supported and so we must reduce to sinlge linefeed
                                }

                                // other
                                if (!String.IsNullOrEmpty(contact.OtherAddress))
                                {
                                    // The other address is handled in the same way under the other
                                    // relation.
                                    gdataExtension.StructuredPostalAddress addr = GetStructuredPostalAddress(contactEntry, "http://schemas.google.com/g/2005#other");
                                    // The street holds the whole other address text with single
                                    // line feeds.
                                    addr.Street = contact.OtherAddress.Replace("\r\n", "\n"); // it seems CrLf isn't supported and so we must reduce to sinlge linefeed
                                    // The formatted address gets the same text.
                                    addr.FormattedAddress = contact.OtherAddress.Replace("\r\n", "\n"); // it seems CrLf isn't supported and so we must reduce to sinlge linefeed
                                }
                            }
                            else
                            {
                                // google structured address mode 
                                if (!String.IsNullOrEmpty(contact.HomeAddress))
                                {
                                    // In structured mode the full text goes only into the
                                    // formatted address, and the separate parts come from
                                    // Outlook's breakout fields.
                                    gdataExtension.StructuredPostalAddress addr = GetStructuredPostalAddress(contactEntry, "http://schemas.google.com/g/2005#home");
                                    // Line breaks are reduced to single line feeds as in classical
                                    // mode.
                                    addr.FormattedAddress = contact.HomeAddress.Replace("\r\n", "\n"); 
                                    // Street is reset so that the whole-address text left by
                                    // classical mode does not remain when Outlook has no street
                                    // part.
                                    addr.Street = null;

                                    // Try Using the breakout fields if present
                                    if (!String.IsNullOrEmpty(contact.HomeAddressStreet))
                                        addr.Street = contact.HomeAddressStreet;

                                    // City, region, postcode, PO box and country are only written
                                    // when Outlook has a value; an empty Outlook part leaves the
                                    // Google part as it was.
                                    if (!String.IsNullOrEmpty(contact.HomeAddressCity))
                                        addr.City = contact.HomeAddressCity;

                                    // The Outlook state fills Google's region.
                                    if (!String.IsNullOrEmpty(contact.HomeAddressState))
                                        addr.Region = contact.HomeAddressState;

                                    if (!String.IsNullOrEmpty(contact.HomeAddressPostalCode))
                                        addr.Postcode = contact.HomeAddressPostalCode;

                                    // Copied only when Outlook has a PO box.
                                    if (!String.IsNullOrEmpty(contact.HomeAddressPostOfficeBox))
                                            addr.Pobox = contact.HomeAddressPostOfficeBox;

                                    // Copied only when Outlook has a country.
                                    if (!String.IsNullOrEmpty(contact.HomeAddressCountry))
                                        addr.Country = contact.HomeAddressCountry;
                                }

                                // biz structured
                                if (!String.IsNullOrEmpty(contact.BusinessAddress))
                                {
                                    // The business address follows the same structured rules under
                                    // the work relation.
                                    gdataExtension.StructuredPostalAddress addr = GetStructuredPostalAddress(contactEntry, "http://schemas.google.com/g/2005#work");

                                    // Only the formatted address holds the full text.
                                    addr.FormattedAddress = contact.BusinessAddress.Replace("\r\n", "\n"); 
                                    // Resets the street before the breakout street is copied.
                                    addr.Street = null;

                                    // Try Using the breakout fields if present
                                    if (!String.IsNullOrEmpty(contact.BusinessAddressStreet))
                                        addr.Street = contact.BusinessAddressStreet;

                                    // City and the parts below it are copied only when present.
                                    if (!String.IsNullOrEmpty(contact.BusinessAddressCity))
                                        addr.City = contact.BusinessAddressCity;

                                    // The business state fills the region.
                                    if (!String.IsNullOrEmpty(contact.BusinessAddressState))
                                        addr.Region = contact.BusinessAddressState;

                                    // Copied only when Outlook has a postal code.
                                    if (!String.IsNullOrEmpty(contact.BusinessAddressPostalCode))
                                        addr.Postcode = contact.BusinessAddressPostalCode;

                                    // Copied only when Outlook has a PO box.
                                    if (!String.IsNullOrEmpty(contact.BusinessAddressPostOfficeBox))
                                        addr.Pobox = contact.BusinessAddressPostOfficeBox;

                                    // Copied only when Outlook has a country.
                                    if (!String.IsNullOrEmpty(contact.BusinessAddressCountry))
                                        addr.Country = contact.BusinessAddressCountry;
                                }

                                // other structured
                                if (!String.IsNullOrEmpty(contact.OtherAddress))
                                {
                                    // The other address follows the same structured rules under
                                    // the other relation.
                                    gdataExtension.StructuredPostalAddress addr = GetStructuredPostalAddress(contactEntry, "http://schemas.google.com/g/2005#other");

                                    // Only the formatted address holds the full text.
                                    addr.FormattedAddress = contact.OtherAddress.Replace("\r\n", "\n"); 
                                    // Resets the street before the breakout street is copied.
                                    addr.Street = null;

                                    // Try Using the breakout fields if present
                                    if (!String.IsNullOrEmpty(contact.OtherAddressStreet))
                                        addr.Street = contact.OtherAddressStreet;

                                    // Each part below is copied only when Outlook has a value.
                                    if (!String.IsNullOrEmpty(contact.OtherAddressCity))
                                        addr.City = contact.OtherAddressCity;

                                    // The state fills the region.
                                    if (!String.IsNullOrEmpty(contact.OtherAddressState))
                                        addr.Region = contact.OtherAddressState;

                                    // Copied only when Outlook has a postal code.
                                    if (!String.IsNullOrEmpty(contact.OtherAddressPostalCode))
                                        addr.Postcode = contact.OtherAddressPostalCode;

                                    // Copied only when Outlook has a PO box.
                                    if (!String.IsNullOrEmpty(contact.OtherAddressPostOfficeBox))
                                        addr.Pobox = contact.OtherAddressPostOfficeBox;

                                    // Copied only when Outlook has a country.
                                    if (!String.IsNullOrEmpty(contact.OtherAddressCountry))
                                        addr.Country = contact.OtherAddressCountry;
                                }
                            }

                            // Address removal runs in both modes: an empty Outlook address removes
                            // the Google address of that type only when exactly one exists.
                            if (String.IsNullOrEmpty(contact.HomeAddress) &&
                                ContainsStructuredPostalAddress(contactEntry, "http://schemas.google.com/g/2005#home") == 1)
                                contactEntry.PostalAddresses.Remove(GetStructuredPostalAddress(contactEntry, "http://schemas.google.com/g/2005#home"));

                            // Same rule for the work address.
                            if (String.IsNullOrEmpty(contact.BusinessAddress) &&
                                ContainsStructuredPostalAddress(contactEntry, "http://schemas.google.com/g/2005#work") == 1)
                                contactEntry.PostalAddresses.Remove(GetStructuredPostalAddress(contactEntry, "http://schemas.google.com/g/2005#work"));

                            // Same rule for the other address.
                            if (String.IsNullOrEmpty(contact.OtherAddress) &&
                                ContainsStructuredPostalAddress(contactEntry, "http://schemas.google.com/g/2005#other") == 1)
                                contactEntry.PostalAddresses.Remove(GetStructuredPostalAddress(contactEntry, "http://schemas.google.com/g/2005#other"));

                            // Body Notes must always be synced - 
                            // If metadata needs to be detected in note then it will be extracted from the note field
                            // in ReadContact
                            if (feedMapping.SyncNotes)
                            {
                                // The content is replaced with a new object each time, so notes
                                // written on the Google side are overwritten by the Outlook body.
                                contactEntry.Content = new gdata.AtomContent();
                                // The Outlook body passes through CleanupNotes before it is
                                // stored.
                                contactEntry.Content.Content = Controller.CleanupNotes(contact.Body);
                                
                                // Truncation only happens when UseMaxNoteLength is set and the
                                // note is longer than the limit. Example: a limit of 5 turns
                                // "abcdefgh" into "abcde".
                                if (feedMapping.UseMaxNoteLength && (!String.IsNullOrEmpty(contactEntry.Content.Content)) && contactEntry.Content.Content.Length > feedMapping.MaxGmailNoteLength)
                                    contactEntry.Content.Content = contactEntry.Content.Content.Substring(0,feedMapping.MaxGmailNoteLength);
                            }

                            // Birthday 
                            if (feedMapping.SyncBirthdays)
                            {
                                // The birthday is cleared first so that a missing Outlook birthday
                                // also removes the Google one.
                                contactEntry.Birthday = null;
                                // A year of 4501 is treated as no birthday, leaving the field
                                // null.
                                if (contact.Birthday.Year != 4501)
                                {
                                    // Written as a four-digit year, two-digit month and two-digit
                                    // day separated by hyphens.
                                    contactEntry.Birthday = contact.Birthday.ToString("yyyy-MM-dd");
                                }
                            }

                            // Cleared first, so an empty or blank Outlook nickname removes the
                            // Google one.
                            contactEntry.Nickname = null;
                            // Whitespace-only values count as empty.
                            if (!String.IsNullOrEmpty(contact.NickName) && contact.NickName.Trim().Length > 0)
                            {
                                // The untrimmed Outlook value is stored.
                                contactEntry.Nickname = contact.NickName;
                            }

                            // Cleared first, so an empty or blank Outlook profession removes the
                            // Google occupation.
                            contactEntry.Occupation = null;
                            // Whitespace-only values count as empty.
                            if (!String.IsNullOrEmpty(contact.Profession) && contact.Profession.Trim().Length > 0)
                            {
                                // The untrimmed Outlook value is stored.
                                contactEntry.Occupation = contact.Profession;
                            }

                            // relations
                            SetRelation(contactEntry, "spouse", contact.Spouse);
                            // The Outlook children field is stored as a single child relation.
                            SetRelation(contactEntry, "child", contact.Children);
                            // The manager name is stored as a manager relation.
                            SetRelation(contactEntry, "manager", contact.ManagerName);
                            // The assistant name is stored as an assistant relation.
                            SetRelation(contactEntry, "assistant", contact.AssistantName);

                            // Events
                            if (feedMapping.SyncBirthdays)
                            {
                                // The anniversary is handled under the birthday flag; the existing
                                // anniversary event, if any, is looked up first.
                                gdataContact.Event anniversary = GetContactEvent(contactEntry, "anniversary");

                                // As with the birthday, a year of 4501 means no anniversary, which
                                // removes the Google event.
                                if (contact.Anniversary.Year != 4501)
                                {
                                    // Creates the event only when none exists, so repeated syncs
                                    // keep a single anniversary event.
                                    if (anniversary == null)
                                    {
                                        // A new event is given the anniversary relation before
                                        // being added.
                                        anniversary = new gdataContact.Event();
                                        // GetContactEvent looks events up by this relation on
                                        // later runs.
                                        anniversary.Relation = "anniversary";
                                        // The new event is added to the entry before its time is
                                        // set below.
                                        contactEntry.Events.Add(anniversary);
                                    }
                                    // A new When replaces any earlier one, so the event always
                                    // matches the current Outlook date.
                                    anniversary.When = new gdataExtension.When();
                                    // Stored as an all-day event.
                                    anniversary.When.AllDay = true;
                                    // Only the date part is used, so any time of day in the
                                    // Outlook value is dropped.
                                    anniversary.When.StartTime = contact.Anniversary.Date;
                                }
                                else if (anniversary != null)
                                {
                                    // Removes the Google anniversary when Outlook has none.
                                    contactEntry.Events.Remove(anniversary);
                                }
                            }

                            // user defined

                            if (!firstSync && feedMapping.SyncUserDefinedProps)
                            {
                                // Always clear  the field means that those fields that are empty will
                                //  get the boot for those fields that are full they'll get overwritten
                                // This then handles fields missing from OL side but still on the google side.
                                contactEntry.UserDefinedFields.Clear();
                            }
                            // Categories are written as a field only when the mapping asks for it,
                            // in addition to any group handling above.
                            if (feedMapping.SyncCategoriesAsField)
                            {
                                // The raw Outlook categories string is stored with its separators.
                                SetUserDefinedField(contactEntry, "Categories", contact.Categories);
                            }
                            // FileAs is stored as a field only when the mapping asks for it.
                            if (feedMapping.SyncFileAsAsField)
                            {
                                // The Outlook FileAs text is stored under the key "FileAs".
                                SetUserDefinedField(contactEntry, "FileAs", contact.FileAs);
                            }
                            // The following Outlook properties are always written as user-defined
                            // fields under fixed keys, whatever the mapping says.
                            SetUserDefinedField(contactEntry, "Office", contact.OfficeLocation);
                            // The department is stored under "Department".
                            SetUserDefinedField(contactEntry, "Department", contact.Department);
                            // The phonetic company name is stored under "YomiCompanyName".
                            SetUserDefinedField(contactEntry, "YomiCompanyName", contact.YomiCompanyName);
                            // The language is stored under "Language".
                            SetUserDefinedField(contactEntry, "Language", contact.Language);
                            // Fix outlook to Google Gender
                            SetUserDefinedField(contactEntry, "Gender",
                                contact.Gender == Outlook.OlGender.olMale ? "Male" :
                                contact.Gender == Outlook.OlGender.olFemale ? "Female" : (string)null);
                            // The four Outlook user fields keep their own names as keys.
                            SetUserDefinedField(contactEntry, "User1", contact.User1);
                            SetUserDefinedField(contactEntry, "User2", contact.User2);
                            SetUserDefinedField(contactEntry, "User3", contact.User3);
                            SetUserDefinedField(contactEntry, "User4", contact.User4);
                            // The hobby is stored under "Hobby".
                            SetUserDefinedField(contactEntry, "Hobby", contact.Hobby);
                            // The customer id is stored under "CustomerID".
                            SetUserDefinedField(contactEntry, "CustomerID", contact.CustomerID);
                            // The referrer is stored under "ReferredBy".
                            SetUserDefinedField(contactEntry, "ReferredBy", contact.ReferredBy);
                            // The Outlook government id number is stored under the shorter key
                            // "GovtID".
                            SetUserDefinedField(contactEntry, "GovtID", contact.GovernmentIDNumber);
                            // The billing information is stored under "BillingInfo".
                            SetUserDefinedField(contactEntry, "BillingInfo", contact.BillingInformation);


                            
                            // Outlook's own user properties are copied only when
                            // SyncUserDefinedProps is on, each under its property name.
                            if (feedMapping.SyncUserDefinedProps)
                            {
                                // Runs after the fixed fields, so a user property with the same
                                // name as a fixed key is written last.
                                foreach(Outlook.UserProperty prop in contact.UserProperties)
                                {
                                    // Properties with an empty name are skipped; the value is
                                    // turned into text with ToString.
                                    if (!String.IsNullOrEmpty(prop.Name))
                                        SetUserDefinedField(contactEntry, prop.Name, prop.Value.ToString());
                                }
                            }

                           // Google synced fields - we need to add a default otherwise
                            // the items don't appear and so null value would be sent
                            foreach (gdataContact.UserDefinedField field in contactEntry.UserDefinedFields)
                            {
                                // Any field that ends up with an empty key is given the key
                                // "Custom", so no field is left without a key.
                                if (String.IsNullOrEmpty(field.Key))
                                    field.Key = "Custom";
                            }

                            // Rebuild the extended properties and drop those with empty values
                            gdataExtension.ExtensionCollection<gdataExtension.ExtendedProperty> extendedProperties = new gdataExtension.ExtensionCollection<gdataExtension.ExtendedProperty>();
                            // The extended properties are first copied into a separate collection,
                            // because the entry's own collection is cleared next and a collection
                            // cannot be changed while it is being enumerated.
                            foreach (gdataExtension.ExtendedProperty ep in contactEntry.ExtendedProperties)
                            {
                                // Each copy is built from the value and name of the original.
                                extendedProperties.Add(new gdataExtension.ExtendedProperty(ep.Value, ep.Name));
                            }
                            // Clearing and re-adding from the copy rebuilds the collection from
                            // scratch.
                            contactEntry.ExtendedProperties.Clear();
                            // Only properties with a non-empty value are added back, so properties
                            // whose value became empty are dropped from the entry.
                            foreach (gdataExtension.ExtendedProperty ep in extendedProperties)
                            {
                                // A null or empty value drops the property for good; the copy is
                                // then discarded.
                                if (!String.IsNullOrEmpty(ep.Value))
                                    contactEntry.ExtendedProperties.Add(new gdataExtension.ExtendedProperty(ep.Value, ep.Name));
                            }
                        }

                    }
                }
            }
        }
    }


    #endregion


}
