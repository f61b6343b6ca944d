/*
 * Copies a Google contact entry onto an Outlook contact item, one group of fields after another,
 * under the switches of a ContactFeedMapping. UpdateOutlookContact is the entry point. It reads
 * names, emails, photo, categories, group links, phones, addresses, relations, notes, user-defined
 * fields, anniversary, sensitivity and birthday from the ContactEntry and writes them to the
 * _ContactItem. Along the way it uses the controller's shared m_context and m_googleContactGroups
 * state. The private finders walk the entry's phone and postal collections to pick the n-th item
 * by relationship or label, and IsStructuredAddress, RemoveEntry and GetStringPart are small
 * helpers for address and text handling. Google is treated as the source, so most Outlook fields
 * are overwritten, or cleared when Google has no value.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Globalization;
using System.Web;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

using Microsoft.Office.Interop.Outlook;

using Google.GData.Contacts;
using Google.GData.Extensions;
using Google.GData.Client;
using System.Windows.Forms;

namespace torralia.core
{
	public partial class ContactController : IController
	{
        /// <summary>
        /// Overwrites the Outlook item's fields from contactEntry in place. contact is passed by
        /// ref, but only its properties are assigned and no Save call is made here. olFolder is
        /// used only to look up folder-level user-defined property definitions. firstSync skips the
        /// removal of existing pictures and user properties. Photo failures outside the logged
        /// cases, and failures while adding a user property, are rethrown wrapped with context,
        /// which ends the update partway.
        /// </summary>
        public void UpdateOutlookContact(ref _ContactItem contact, MAPIFolder olFolder, ContactEntry contactEntry, ContactFeedMapping feedMapping, bool firstSync)
        {
            // This may take a while....
            EventLogger.Trace("Updating Contact [" + contact.Subject + "]");

            // Three naming modes are checked in this order: a normalized full name, the separate
            // Google name parts, or the raw full name. UseFileAsName wins if several flags are
            // set.
            if (feedMapping.UseFileAsName)
            {
                contact.FullName = GetNormalizedContactName(GetContactFullname(contactEntry));
            }
            else if (feedMapping.UseGmailStrucutredNames)
            {
                if (contactEntry.Name != null)
                {
                    // Each missing Google part becomes an empty string, so a stale Outlook value
                    // is cleared. The Yomi fields instead receive null when Google has no phonetic
                    // value.
                    contact.MiddleName = contactEntry.Name.AdditionalName == null ? "" : contactEntry.Name.AdditionalName;
                    contact.FirstName = contactEntry.Name.GivenName == null ? "" : contactEntry.Name.GivenName;
                    contact.LastName = contactEntry.Name.FamilyName == null ? "" : contactEntry.Name.FamilyName;
                    contact.Suffix = contactEntry.Name.NameSuffix == null ? "" : contactEntry.Name.NameSuffix;
                    contact.Title = contactEntry.Name.NamePrefix == null ? "" : contactEntry.Name.NamePrefix;
                    contact.YomiFirstName = contactEntry.Name.GivenNamePhonetics == null ? null : contactEntry.Name.GivenNamePhonetics;
                    contact.YomiLastName = contactEntry.Name.FamilyNamePhonetics == null ? null : contactEntry.Name.FamilyNamePhonetics;
                }
                else
                {
                    // Without a Google name object, all five parts are blanked while the Yomi
                    // fields keep their current values.
                    contact.MiddleName = "";
                    contact.FirstName = "";
                    contact.LastName = "";
                    contact.Suffix = "";
                    contact.Title = "";
                }
            }
            else
            {
                contact.FullName = GetContactFullname(contactEntry);
            }

            // Only the first Google IM is used, read through the EMail type. With none, the
            // Outlook IM address is cleared.
            if (contactEntry.IMs != null && contactEntry.IMs.Count > 0)
                contact.IMAddress = ((Google.GData.Extensions.EMail)contactEntry.IMs[0]).Address;
            else
                contact.IMAddress = "";

            // Only the first organization feeds company and job title, and later ones are ignored.
            if (contactEntry.Organizations != null && contactEntry.Organizations.Count > 0)
            {
                contact.CompanyName = contactEntry.Organizations[0].Name;
                contact.JobTitle = contactEntry.Organizations[0].Title;
            }
            else
            {
                contact.CompanyName = "";
                contact.JobTitle = "";
            }

            // Google emails.
            // So, because we don't know whether a contact has a preferred email we're just going to ignore that bit
            // and rely on Google as being the master.
            // CLEAR EMAIL FIELDS IF THEY ARE CHANGING TO STOP OUTLOOK COMPLAINING
            if (feedMapping.AllowDisplayAsFieldChange)
            {
                contact.Email1DisplayName = null;
                contact.Email2DisplayName = null;
                contact.Email3DisplayName = null;
            }
            // This runs after the display-name reset above, so that order matters. In
            // selected-types mode each Outlook slot is filled with the configured Google email
            // type for that slot, whatever order Google lists them in.
            if (feedMapping.OnlySyncSelectedEmailTypes)
            {
                contact.Email1Address = GetContactEmailByRel(contactEntry.Emails, feedMapping.Email1Type);
                contact.Email2Address = GetContactEmailByRel(contactEntry.Emails, feedMapping.Email2Type);
                contact.Email3Address = GetContactEmailByRel(contactEntry.Emails, feedMapping.Email3Type);
            }
            else
            {
                if (contactEntry.Emails != null && contactEntry.Emails.Count > 0)
                {
                    // In positional mode, Google emails 0, 1 and 2 map to slots 1, 2 and 3. The
                    // current Outlook value is first resolved through Controller.GetSMTPAddress
                    // and overwritten only when the result differs from Google's address. A slot
                    // with no Google counterpart is cleared. For example, two Google emails fill
                    // slots 1 and 2 and empty slot 3.
                    if (Controller.GetSMTPAddress(m_context.Outlook, contact.Email1Address) != contactEntry.Emails[0].Address)
                        contact.Email1Address = contactEntry.Emails[0].Address;
                }
                else
                    contact.Email1Address = "";

                if (contactEntry.Emails != null && contactEntry.Emails.Count > 1)
                {
                    if(Controller.GetSMTPAddress(m_context.Outlook, contact.Email2Address) != contactEntry.Emails[1].Address)
                        contact.Email2Address = contactEntry.Emails[1].Address;
                }
                else
                    contact.Email2Address = "";

                if (contactEntry.Emails != null && contactEntry.Emails.Count > 2)
                {
                    if (Controller.GetSMTPAddress(m_context.Outlook, contact.Email3Address) != contactEntry.Emails[2].Address)
                        contact.Email3Address = contactEntry.Emails[2].Address;
                }
                else
                    contact.Email3Address = "";
            }
        
            // Photos (we have to remove then save in a temp file then reload)
            if (feedMapping.SyncContactPhoto && Controller.GetOutlookMajorVersion(m_context.Outlook) > 10)// 2002
            {
                // A photo is touched only when overwriting is allowed or the Outlook item has no
                // picture yet. The second half of the condition reduces to !ContactHasPicture.
                if (feedMapping.OverwriteExistingContactPhotos ||
                    (!feedMapping.OverwriteExistingContactPhotos && !ContactHasPicture(contact)))
                {
                    // Both the photo link and its etag must be present for a download; otherwise
                    // Google is taken to have no photo.
                    if (contactEntry.PhotoUri != null && contactEntry.PhotoEtag != null)
                    {
                        // temp file while we download from google and add in to outlook.
                        string picFile = Path.GetTempFileName();
                        // The picture goes through a temporary file that AddPicture reads by path.
                        // The finally block deletes that file whether the download and swap
                        // succeeded or failed.
                        try
                        {
                            // get thumbnail from google
                            GetContactPhoto(contactEntry, m_context.GoogleContacts, picFile);
                            // remove existing and then save new image as thumbnail
                            contact.RemovePicture();
                            // RemovePicture runs before AddPicture, so if AddPicture throws, the
                            // contact may be left with no picture.
                            contact.AddPicture(picFile);
                        }
                        catch (System.Exception ex)
                        {
                            // Protected memory failures and missing photos (404) are only logged
                            EventLogger.TraceError("Failure while updating Outlook contact photo. ", ex);
                            // A 404 reported only in the inner exception also counts as a missing
                            // photo. Every other failure is wrapped and rethrown, which stops the
                            // rest of this update.
                            if (!ex.Message.StartsWith("Attempted to read or write protected memory") && !ex.Message.Contains("(404)"))
                            {
                                if (ex.InnerException == null || !ex.InnerException.Message.Contains("(404)"))
                                {
                                    throw new System.Exception("Failure while updating Outlook contact photo. " + ex.Message, ex);
                                }
                            }
                        }
                        finally
                        {
                            File.Delete(picFile);
                        }
                    }
                    else
                    {
                        // remove the picture if one exists.
                        if (!firstSync && ContactHasPicture(contact))
                            contact.RemovePicture();
                    }
                }
            }
            // Configured categories are merged in only when filtering by category without
            // restricting by it and AssignCategores is set. Existing categories are kept and none
            // are removed here.
            if (!feedMapping.RestrictByCategory && feedMapping.FilterByCategory && feedMapping.AssignCategores)
            {
                if (feedMapping.Categories != null && feedMapping.Categories.Length > 0)
                {
                    // Make sure we have not got any of the cat entries already
                    StringCollection sc = Controller.SplitString(contact.Categories);

                    // Add (ADD) categories to the Contact.
                    for (int i = 0; i < feedMapping.Categories.Length; i++)
                    {
                        // Controller.Contains guards against duplicates, so a category already on
                        // the item is not added twice.
                        if (!Controller.Contains(sc, feedMapping.Categories[i]))
                            sc.Add(feedMapping.Categories[i]);
                    }

                    // we can't use strinarray.join because the list could contain commas
                    string ns = null;

                    // Joins with the current culture's list separator. ns starts null, so the
                    // first item gets no leading separator. For example {A, B} with separator ','
                    // yields 'A,B'.
                    foreach (string s in sc)
                    {
                        if (ns != null)
                            ns += CultureInfo.CurrentCulture.TextInfo.ListSeparator;

                        ns += s;
                    }

                    contact.Categories = ns;
                }
            }
            // Mirrors Google group membership as Outlook categories. For every known group, a
            // category with the group's title is added when the contact belongs to the group and
            // removed when it does not.
            if (feedMapping.LinkCategory2Groups || feedMapping.AutoLinkCategory2Groups)
            {
                // Nothing happens until m_googleContactGroups has been filled. Existing categories
                // are split from the current value, with null treated as empty.
                if (m_googleContactGroups.Count > 0)
                {
                    // try and add any current cats.
                    string cs = (contact.Categories == null ? "" : contact.Categories);
                    StringCollection sc = Controller.SplitString(cs);

                    // Are there any new groups?
                    foreach (String key in m_googleContactGroups.Keys)
                    {
                        // Don't want to include distribution lists in this logic
                        if (feedMapping.AutoLinkCategory2Groups && feedMapping.SyncDistLists && (IsOutlookDistributionList(feedMapping, key) || IsGmailDistributionList(feedMapping, key)))
                            continue;

                        // Deleted groups never count as memberships, so their title category is
                        // removed from the contact.
                        GroupEntry ge = m_googleContactGroups[key];
                        bool member = false; 
                        if(!ge.Deleted)
                        {
                            foreach (GroupMembership gm in contactEntry.GroupMembership)
                            {
                                // Membership is matched by comparing each of the contact's
                                // membership links with the group's id URI through CompareUri.
                                if (CompareUri(gm.HRef, ge.Id.Uri.ToString()))
                                {
                                    // This may seem counter intuitive but if we have cats to groups then we don't care
                                    // about contacts groups,
                                    // we only want contact groups if we haven't got cats to groups.
                                    if (feedMapping.LinkCategory2Groups || (feedMapping.AutoLinkCategory2Groups && !CompareUri(gm.HRef, feedMapping.ContactGroupPath)))
                                        member = true;
                                }
                            }
                        }

                        // need to add the cat...
                        if (member && !Controller.Contains(sc, ge.Title.Text))
                            sc.Add(ge.Title.Text);
                        else if (!member && sc.Contains(ge.Title.Text))
                            sc.Remove(ge.Title.Text);
                    }

                    // we can't use strinarray.join because the list could contain commas
                    string ns = null;

                    // Same join as above. Here the collection can end up empty after removals, in
                    // which case ns stays null and Categories is set to null.
                    foreach (string s in sc)
                    {
                        if (ns != null)
                            ns += CultureInfo.CurrentCulture.TextInfo.ListSeparator;

                        ns += s;
                    }

                    contact.Categories = ns;
                }
            }
            // The web page is cleared first, so it stays empty when there are no websites or when
            // none of several websites match.
            contact.WebPage = "";
            if (contactEntry.Websites.Count == 1)
            {
                // If theres only one website, list it regardless of type.
                contact.WebPage = contactEntry.Websites[0].Href;
            }
            else
            {
                // Look for our selected type first or Primary.
                foreach (Website web in contactEntry.Websites)
                {
                    // With several websites, the loop stops at the first entry that passes either
                    // test, in list order. An earlier Primary entry therefore beats a later entry
                    // of the selected type.
                    if (web.Rel == feedMapping.DefWebsiteType || web.Primary == true)
                    {
                        contact.WebPage = web.Href;
                        break;
                    }
                }
			}
			// Each phone slot takes the n-th Google number with the given relationship. A missing
			// number yields null, which clears the Outlook field.
			contact.HomeTelephoneNumber = GetGooglePhoneNumber(contactEntry, ContactsRelationships.IsHome, 1, feedMapping);
            // The second home number prefers a number labelled Home2 and otherwise falls back to
            // the second number with the home relationship. Example: Google numbers [home A, home
            // B] with no Home2 label give Home2TelephoneNumber = B.
            if (GetGooglePhoneNumberByLabel(contactEntry, "Home2", 1, feedMapping) != null)
                contact.Home2TelephoneNumber = GetGooglePhoneNumberByLabel(contactEntry, "Home2", 1, feedMapping);
            else
                contact.Home2TelephoneNumber = GetGooglePhoneNumber(contactEntry, ContactsRelationships.IsHome, 2, feedMapping);

			contact.BusinessTelephoneNumber = GetGooglePhoneNumber(contactEntry, ContactsRelationships.IsWork, 1, feedMapping);
            // Work2, and the Company label further down, follow the same rule as Home2: the label
            // first, then the relationship.
            if (GetGooglePhoneNumberByLabel(contactEntry, "Work2", 1, feedMapping) != null)
                contact.Business2TelephoneNumber = GetGooglePhoneNumberByLabel(contactEntry, "Work2", 1, feedMapping);
            else
                contact.Business2TelephoneNumber = GetGooglePhoneNumber(contactEntry, ContactsRelationships.IsWork, 2, feedMapping);


			contact.MobileTelephoneNumber = GetGooglePhoneNumber(contactEntry, ContactsRelationships.IsMobile, 1, feedMapping);
			contact.AssistantTelephoneNumber = GetGooglePhoneNumber(contactEntry, ContactsRelationships.IsAssistant, 1, feedMapping);
			contact.CallbackTelephoneNumber = GetGooglePhoneNumber(contactEntry, ContactsRelationships.IsCallback, 1, feedMapping);
			contact.PrimaryTelephoneNumber = GetGooglePhoneNumber(contactEntry, ContactsRelationships.IsMain, 1, feedMapping);
			contact.PagerNumber = GetGooglePhoneNumber(contactEntry, ContactsRelationships.IsPager, 1, feedMapping);
            if (GetGooglePhoneNumberByLabel(contactEntry, "Company", 1, feedMapping) != null)
                contact.CompanyMainTelephoneNumber = GetGooglePhoneNumberByLabel(contactEntry, "Company", 1, feedMapping);
            else
                contact.CompanyMainTelephoneNumber = GetGooglePhoneNumber(contactEntry, ContactsRelationships.IsCompanyMain, 1, feedMapping);

            
            // This runs after the category merging and group linking above. When
            // SyncCategoriesAsField is set, the Categories user field from Google replaces
            // whatever those steps produced.
            if (feedMapping.SyncCategoriesAsField)
                contact.Categories = GetUserDefinedField(contactEntry, "Categories");

            // With these mapping flags, the radio and other numbers come only from the
            // PTT1_Primary or grandcentral labels and are null when those labels are absent.
            if (feedMapping.PushToTalkRadioMap)
                contact.RadioTelephoneNumber = GetGooglePhoneNumberByLabel(contactEntry, "PTT1_Primary", 1, feedMapping);
            else
                contact.RadioTelephoneNumber = GetGooglePhoneNumber(contactEntry, ContactsRelationships.IsRadio, 1, feedMapping);

            if (feedMapping.GoogleVoiceOtherMap)
                contact.OtherTelephoneNumber = GetGooglePhoneNumberByLabel(contactEntry, "grandcentral", 1, feedMapping);
            else
                contact.OtherTelephoneNumber = GetGooglePhoneNumber(contactEntry, ContactsRelationships.IsOther, 1, feedMapping);

			contact.HomeFaxNumber = GetGooglePhoneNumber(contactEntry, ContactsRelationships.IsHomeFax, 1, feedMapping);
			contact.BusinessFaxNumber = GetGooglePhoneNumber(contactEntry, ContactsRelationships.IsWorkFax, 1, feedMapping);
			contact.CarTelephoneNumber = GetGooglePhoneNumber(contactEntry, ContactsRelationships.IsCar, 1, feedMapping);
			contact.OtherFaxNumber = GetGooglePhoneNumber(contactEntry, ContactsRelationships.IsOtherFax, 1, feedMapping);
			contact.ISDNNumber = GetGooglePhoneNumber(contactEntry, ContactsRelationships.IsIsdn, 1, feedMapping);
			contact.TTYTDDTelephoneNumber = GetGooglePhoneNumber(contactEntry, ContactsRelationships.IsTtyTdd, 1, feedMapping);

            contact.TelexNumber = GetGooglePhoneNumber(contactEntry, ContactsRelationships.IsTelex, 1, feedMapping);

			//
			// Addresses - gosh what a pain these are
			//
			bool blank = System.String.IsNullOrEmpty(contact.HomeAddressCountry);
            // The empty-country flag is taken before the formatted address is written. If the
            // country was empty before, it is cleared again afterwards, so assigning the combined
            // address does not leave a country value behind. The same pattern repeats for business
            // and other addresses.
            contact.HomeAddress = GetGooglePostalAddress(contactEntry, ContactsRelationships.IsHome, 1);
			if(blank)contact.HomeAddressCountry = "";

			blank = System.String.IsNullOrEmpty(contact.BusinessAddressCountry);
            contact.BusinessAddress = GetGooglePostalAddress(contactEntry, ContactsRelationships.IsWork, 1);
			if(blank)contact.BusinessAddressCountry = "";

			blank = System.String.IsNullOrEmpty(contact.OtherAddressCountry);
            contact.OtherAddress = GetGooglePostalAddress(contactEntry, ContactsRelationships.IsOther, 1);
			if(blank)contact.OtherAddressCountry = "";

            // The mailing address choice applies to new items, which have no EntryID yet, or to
            // every item when DefaultOutlookMailingAddressAllItems is set. A
            // DefaultOutlookAddressType other than the four strings listed leaves the current
            // choice unchanged.
            if (feedMapping.DefaultOutlookMailingAddressAllItems || contact.EntryID == null)
            {
                if (feedMapping.DefaultOutlookAddressType == "None")
                    contact.SelectedMailingAddress = OlMailingAddress.olNone;
                else if (feedMapping.DefaultOutlookAddressType == "Business")
                    contact.SelectedMailingAddress = OlMailingAddress.olBusiness;
                else if (feedMapping.DefaultOutlookAddressType == "Home")
                    contact.SelectedMailingAddress = OlMailingAddress.olHome;
                else if (feedMapping.DefaultOutlookAddressType == "Other")
                    contact.SelectedMailingAddress = OlMailingAddress.olOther;
           }

            // When enabled, the structured Google parts overwrite the individual Outlook address
            // fields after the formatted addresses above, so they take precedence. An address is
            // used only if IsStructuredAddress finds at least one part, and each null part becomes
            // an empty string.
            if (feedMapping.UseGmailStrucutredAddress2)
            {
                StructuredPostalAddress address = null;
                address = GetStructuredPostalAddress(contactEntry, ContactsRelationships.IsHome);
                if (address != null && IsStructuredAddress(address))
                {
                    contact.HomeAddressStreet = address.Street != null ? address.Street : "";
                    contact.HomeAddressCity = address.City != null ? address.City : "";
                    contact.HomeAddressState = address.Region != null ? address.Region : "";
                    contact.HomeAddressPostalCode = address.Postcode != null ? address.Postcode : "";
                    contact.HomeAddressPostOfficeBox = address.Pobox != null ? address.Pobox : "";
                    contact.HomeAddressCountry = address.Country != null ? address.Country : "";
                }

                address = GetStructuredPostalAddress(contactEntry, ContactsRelationships.IsWork);
                if (address != null && IsStructuredAddress(address))
                {
                    contact.BusinessAddressStreet = address.Street != null ? address.Street : "";
                    contact.BusinessAddressCity = address.City != null ? address.City : "";
                    contact.BusinessAddressState = address.Region != null ? address.Region : "";
                    contact.BusinessAddressPostalCode = address.Postcode != null ? address.Postcode : "";
                    contact.BusinessAddressPostOfficeBox = address.Pobox != null ? address.Pobox : "";
                    contact.BusinessAddressCountry = address.Country != null ? address.Country : "";
                }

                address = GetStructuredPostalAddress(contactEntry, ContactsRelationships.IsOther);
                if (address != null && IsStructuredAddress(address))
                {
                    contact.OtherAddressStreet = address.Street != null ? address.Street : "";
                    contact.OtherAddressCity = address.City != null ? address.City : "";
                    contact.OtherAddressState = address.Region != null ? address.Region : "";
                    contact.OtherAddressPostalCode = address.Postcode != null ? address.Postcode : "";
                    contact.OtherAddressPostOfficeBox = address.Pobox != null ? address.Pobox : "";
                    contact.OtherAddressCountry = address.Country != null ? address.Country : "";
                }
            }

            //
            contact.NickName = (contactEntry.Nickname != null ? contactEntry.Nickname: "");
            // Like the nickname above, a missing occupation clears the Outlook field. The
            // relations below are fetched by their type names through GetRelationValue.
            contact.Profession = (contactEntry.Occupation != null ? contactEntry.Occupation: "");
            contact.Spouse = GetRelationValue(contactEntry, "spouse");
            contact.Children = GetRelationValue(contactEntry, "child");
            contact.ManagerName = GetRelationValue(contactEntry, "manager");
            contact.AssistantName = GetRelationValue(contactEntry, "assistant");
			//
            
            // handle user-defined 
            if (feedMapping.SyncNotes && feedMapping.AllowOutlookNoteUpdates)
            {
                // Notes flow to Outlook only when both switches are on. Google's content is
                // HTML-decoded, so '&amp;' becomes '&', and the body is assigned only when the
                // text actually differs.
                string content = HttpUtility.HtmlDecode(contactEntry.Content.Content);
                if (contact.Body != content)
                    contact.Body = content;
            }
            // The fields from here on are read from Google user-defined fields by fixed key names
            // and overwrite the Outlook values directly.
            contact.OfficeLocation = GetUserDefinedField(contactEntry, "Office");
            contact.Department = GetUserDefinedField(contactEntry,"Department");

            contact.YomiCompanyName = GetUserDefinedField(contactEntry, "YomiCompanyName");
            
            string gender = GetUserDefinedField(contactEntry, "Gender");
            // Gender matching ignores case, so 'male' or 'MALE' both map to male. Any other value
            // gives unspecified.
            if (String.Compare(gender, "Male", true) == 0)
                contact.Gender = OlGender.olGenderMale;
            else if (String.Compare(gender, "Female", true) == 0)
                contact.Gender = OlGender.olGenderFemale;
            else
                contact.Gender = OlGender.olUnspecified;


            contact.Language = GetUserDefinedField(contactEntry, "Language");

			contact.User1 = GetUserDefinedField(contactEntry, "User1");
			contact.User2 = GetUserDefinedField(contactEntry, "User2");
			contact.User3 = GetUserDefinedField(contactEntry, "User3");
			contact.User4 = GetUserDefinedField(contactEntry, "User4");
			contact.Hobby = GetUserDefinedField(contactEntry, "Hobby");
			contact.CustomerID = GetUserDefinedField(contactEntry, "CustomerID");
			contact.ReferredBy = GetUserDefinedField(contactEntry, "ReferredBy");
			contact.GovernmentIDNumber = GetUserDefinedField(contactEntry, "GovtID");
			contact.BillingInformation = GetUserDefinedField(contactEntry, "BillingInfo");

            // FileAs is replaced only when Google has the field. A null result leaves the Outlook
            // FileAs as it is.
            if (feedMapping.SyncFileAsAsField)
            {
                string fileAs = GetUserDefinedField(contactEntry, "FileAs");
                if (fileAs != null)
                    contact.FileAs = fileAs;
            }

			// add any more udf here:
			if (feedMapping.SyncUserDefinedProps)
			{
				// Keys in this list are skipped when copying the remaining user-defined fields,
				// and most of them correspond to fields set above. The list is lower case, and
				// each Google key is lowered before the check.
				string []  core = new string [] {"gender", "language", "yomicompanyname", "account", "office", "department", "user1",
					"user2", "user3", "user4", "hobby", "customerid", "referredby", "govtid", "billinginfo", "categories", "fileas"};
				// On later syncs every Outlook user property is deleted first. Removal always
				// takes index 1 because the collection is 1-based and shrinks after each Remove,
				// so the loop ends when Count reaches zero.
				if(!firstSync)
				{
					// remove all user defined fields before loading anything from Google
					// just in case there are any left over defined by another program and it prevents udfl
					// from loading
					while(contact.UserProperties.Count > 0)
					{
						contact.UserProperties.Remove(1);
					}
				}

				// now really let's load all udfl.
				foreach (Google.GData.Contacts.UserDefinedField udfl in contactEntry.UserDefinedFields)
				{
					// make sure we don't override our core settings!
					if(!core.Contains(udfl.Key.ToLower()))
					{
						// The property is looked up by the Google key. When it is absent, a new
						// one is created below.
						UserProperty up = contact.UserProperties[udfl.Key];
						try {
							if(up == null)
							{
                                // Unfortunately contact.UserProperties does not reinit a user type if changed
                                // So we read then create folder version then user
                                UserDefinedProperty up1 = null;
                                // On Outlook major versions above 11, a folder-level definition
                                // with the same name is looked up first, so the new property
                                // reuses its type. Otherwise, or when none exists, the property is
                                // created as text. Any error while adding is rethrown with the key
                                // in the message.
                                if (Controller.GetOutlookMajorVersion(contact.Application) > 11)//2003
                                    up1 = olFolder.UserDefinedProperties.Find(udfl.Key);
                                if (up1 != null)
                                    up = contact.UserProperties.Add(up1.Name, up1.Type, false, null);
                                else
								    up = contact.UserProperties.Add(udfl.Key, OlUserPropertyType.olText, false, null);
							}
						} catch(System.Exception ex) {
							throw new System.Exception("Error while adding Outlook contact user-defined field [" + udfl.Key + "]. " + ex.Message, ex);
						}
						// The value is assigned outside the try block, so a failure here
						// propagates unwrapped.
						up.Value = udfl.Value;
					}
				}
			}
			// anniversary:
			if (feedMapping.SyncBirthdays == true)
			{
				// The anniversary starts from this fixed date, which is written when Google has no
				// anniversary event. The property is assigned only when the value differs.
				DateTime date = new DateTime(4501,1,1);
				// user can still just use anniversary field for data
				Google.GData.Contacts.Event eve = this.GetContactEvent(contactEntry, "anniversary");
				if (eve != null && eve.When != null)
				{
					date = eve.When.StartTime;
				}
				if (contact.Anniversary != date)
				{
					contact.Anniversary = date;
				}
			}

			// Sync privacy
			if (contact.EntryID == null || feedMapping.DefaultOutlookVisibilityAllItems)
			{
				// Only the Private setting is applied, and only to new items, or to all items with
				// DefaultOutlookVisibilityAllItems. Other visibility types leave Sensitivity
				// unchanged.
				if (feedMapping.DefaultOutlookVisibilityType == "Private")
					contact.Sensitivity = OlSensitivity.olPrivate;
			}
			// Sync birthday
			if (feedMapping.SyncBirthdays == true)
			{
                // Same fallback date as the anniversary, used when Google has no birthday.
                DateTime date = new DateTime(4501,1,1);
				// A full date must match yyyy-MM-dd exactly in the invariant culture, or
				// ParseExact throws out of this method. Either form is reduced to its date part.
				if(contactEntry.Birthday != null && !String.IsNullOrEmpty(contactEntry.Birthday))
				{
					//<gContact:birthday when='2009-07-01'/> (Google's format is yyyy-mm-dd, two dashes before month if it's missing a year)
					string s1 = contactEntry.Birthday;
					// A value starting with '--' has no year. Substring(1) keeps one dash, so
					// '--MM-dd' becomes the current year followed by '-MM-dd'. If that fails to
					// parse, Substring(4) takes the '-MM-dd' after the four-digit year. That part
					// is parsed in year 2000, and AddYears then moves it to the current year,
					// where a leap day lands on the last day of February.
					if(s1.StartsWith("--"))
					{
						// means it has no year, so use the current one
						s1 = DateTime.Now.Year.ToString() + s1.Substring(1);
						// 29 February does not exist in a non-leap year; take it from a leap year and move it to this year (28 February)
						if (!DateTime.TryParse(s1, out date))
							date = DateTime.Parse("2000" + s1.Substring(4)).AddYears(DateTime.Now.Year - 2000);
						// Any time part is dropped before the comparison with the current
						// birthday.
						date = date.Date;
					}
					else date = DateTime.ParseExact(s1, "yyyy-MM-dd", CultureInfo.InvariantCulture).Date;
				}
                if (contact.Birthday != date)
                    contact.Birthday = date;
			}
        }

        /// <summary>
        /// Returns true when at least one of street, city, region, postcode, PO box, country or
        /// neighborhood is non-null. An empty string still counts as present, and a null address
        /// gives false.
        /// </summary>
        public bool IsStructuredAddress(Google.GData.Extensions.StructuredPostalAddress structuredAddress)
        {
            if (structuredAddress == null)
                return false;
            if (structuredAddress.City == null && structuredAddress.Country == null && structuredAddress.Neighborhood == null &&
                structuredAddress.Pobox == null && structuredAddress.Postcode == null && structuredAddress.Region == null &&
                structuredAddress.Street == null)
                return false;

            return true;
        }

        /// <summary>
        /// Drops every line that starts with entry, ignoring case, and rebuilds the rest with CRLF
        /// endings. Example: lines 'Name: A' and 'Tel: 1' with entry 'tel' give 'Name: A' followed
        /// by CRLF. A null source gives an empty string, and every kept line, including the last,
        /// ends with CRLF.
        /// </summary>
        public static string RemoveEntry(string source, string entry)
        {
            if (source == null)
                return "";

            StringReader sr = new StringReader(source);
            string s = "";
            string r = "";
            while ((s = sr.ReadLine()) != null)
            {
                if (!s.ToLower().StartsWith(entry.ToLower()))
                    r += s + "\r\n";
            }
            return r;
        }

        /// <summary>
        /// Runs a case-insensitive regex over source, with null treated as empty. It returns the
        /// value of group item from the first match, or null when nothing matches; item 0 is the
        /// whole match.
        /// </summary>
        public string GetStringPart(string source, string regex, int item)
        {
            if (source == null)
                source = "";

            Match m = Regex.Match(source, regex, RegexOptions.IgnoreCase);
            if (m.Success)
            {
                return m.Groups[item].Value;
            }

            return null;
        }

        /// <summary>
        /// Returns the instance-th phone number whose label equals label, ignoring case, or null.
        /// Each match before the wanted one decrements instance, so instance 2 skips one match and
        /// returns the second, and any value of 1 or less returns the first match. With
        /// UseExtensionPrefix, every occurrence of ExtensionPrefix in the number is replaced by
        /// 'x'.
        /// </summary>
        private string GetGooglePhoneNumberByLabel(ContactEntry contactEntry, string label, int instance, ContactFeedMapping fm)
        {
            foreach (PhoneNumber phn in contactEntry.Phonenumbers)
            {
                if (phn.Label != null && phn.Label.ToLower() == label.ToLower())
                {
                    if (instance < 2)
                    {
                        string s = phn.Value;
                        if (fm.UseExtensionPrefix)
                            s = s.Replace(fm.ExtensionPrefix, "x");
                        return (s);
                    }
                    else
                        instance--;
                }

            }
            return (null);
        }

        /// <summary>
        /// Uses the same counting and extension rewriting as the label lookup, but matches the Rel
        /// value, ignoring case.
        /// </summary>
        private string GetGooglePhoneNumber(ContactEntry contactEntry, string relationship, int instance, ContactFeedMapping fm)
        {
            foreach (PhoneNumber phn in contactEntry.Phonenumbers)
            {
                if (phn.Rel != null && phn.Rel.ToLower() == relationship.ToLower())
                {
                    if (instance < 2)
                    {
                        string s = phn.Value;
                        if (fm.UseExtensionPrefix)
                            s = s.Replace(fm.ExtensionPrefix, "x");
                        return (s);
                    }
                    else
                        instance--;
                }

            }
            return (null);
        }

        /// <summary>
        /// Returns the instance-th postal address whose Rel matches exactly, counting down to zero.
        /// Instance 1 gives the first match, while an instance of 0 or less never reaches zero, so
        /// null is returned.
        /// </summary>
        private StructuredPostalAddress GetGooglePostalAddressObject(ContactEntry contactEntry, string relationship, int instance)
        {
            foreach (StructuredPostalAddress pad in contactEntry.PostalAddresses)
            {
                if (pad.Rel == relationship)
                {
                    instance--;

                    if (instance == 0)
                        return pad;
                }
            }
            return null;
        }


        /// <summary>
        /// Uses the same exact-Rel selection and countdown as GetGooglePostalAddressObject, but
        /// returns the formatted address text instead of the object.
        /// </summary>
        private string GetGooglePostalAddress(ContactEntry contactEntry, string relationship, int instance)
        {
            foreach (StructuredPostalAddress pad in contactEntry.PostalAddresses)
            {
                if (pad.Rel == relationship)
                {
                    instance--;

                    if (instance == 0)
                    {
                        //We shouldn't have to do this but the version of GDATA we are
                        //using is causing Outlook to run out of memory when trying to
                        //process the Address something to do with not handling /r/n but go figure ...
                        string addr = pad.FormattedAddress;
                        // Line feeds are converted to CRLF only when the text has no carriage
                        // return yet, so text already using CRLF is not doubled. For example
                        // 'Street\nCity' becomes 'Street\r\nCity'.
                        if (addr != null && !addr.Contains("\r"))
                        {
                            addr = addr.Replace("\n", "\r\n");
                        }
                        return addr;
                    }
                }
            }
            return null;
        }
    }
}
