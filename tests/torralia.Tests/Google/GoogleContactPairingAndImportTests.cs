/*
 * Syncs contacts between an Outlook contacts folder and a Google account through PersonService and
 * OutlookUser.Sync. The first test seeds Google with a contact and a photo, and Outlook with three
 * contacts and a distribution list. It then syncs twice, changing the list in between. The second
 * test seeds Google with a nameless contact and with one that has two web pages and a birthday
 * without a year, then checks what arrives in Outlook. Each PersonService is created, initialized
 * and synced inside a using block before it is used.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Google.Apis.PeopleService.v1.Data;
using GoogleLib.Service;
using torralia.core.configuration;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.Tests.Google
{
    [Collection("Outlook stand-in")]
    public class GoogleContactPairingAndImportTests
    {
        // A first pairing keeps the Google photo of a contact that has none in Outlook; a list changed
        // in Outlook is pushed and not rebuilt from Google by the Outlook pass; the update times read
        // from Google are UTC.
        [Fact]
        public void PairingKeepsPhotoTimesAndListMembers()
        {
            using (var user = new OutlookUser())
            using (var account = new GoogleAccount())
            {
                var photo = Path.Combine(user.Dir, "ann.jpg");
                // An 8×8 bitmap saved as JPEG gives SetContactPhoto a real image file.
                using (var bitmap = new Bitmap(8, 8)) bitmap.Save(photo, System.Drawing.Imaging.ImageFormat.Jpeg);
                using (var google = PersonService.CreateInstance(user.Dir, account.User))
                {
                    google.Initialize(account.User);
                    // In this file, Initialize and then Sync always come before any Insert or
                    // GetContacts call.
                    google.Sync();
                    var ann = google.Insert(new Person { Names = new List<Name> { new Name { GivenName = "Ann", FamilyName = "Lee" } }, EmailAddresses = new List<EmailAddress> { new EmailAddress { Value = "ann@example.com", Type = "home" } } });
                    google.SetContactPhoto(ann, photo);
                }
                var folder = user.Folder(Outlook.OlDefaultFolders.olFolderContacts);
                // Ann Lee has no photo in Outlook, so pairing her with the Google Ann must keep
                // Google's photo. Email1Address is built from the lower-cased first name, matching
                // Ann's Google address.
                foreach (var name in new[] { "Ann Lee", "Bob Stone", "Cy Moss" })
                {
                    var contact = (Outlook._ContactItem)folder.Items.Add(Outlook.OlItemType.olContactItem);
                    contact.FirstName = name.Split(' ')[0];
                    contact.LastName = name.Split(' ')[1];
                    contact.Email1Address = name.Split(' ')[0].ToLower() + "@example.com";
                    contact.Save();
                }
                // The list starts with Bob only; Cy is added between the two syncs.
                var team = (Outlook._DistListItem)folder.Items.Add(Outlook.OlItemType.olDistributionListItem);
                team.DLName = "Team";
                team.AddMember(user.App.Session.CreateRecipient("bob@example.com"));
                team.Save();

                // The mapping turns on photo and distribution list syncing for the My Contacts
                // group.
                user.Sync(s => s.PeopleMappings.Add(new ContactFeedMapping
                {
                    Username = account.User, ContactGroupPath = "contactGroups/myContacts", ContactGroupName = "My Contacts", OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID,
                    SyncContactPhoto = true, SyncDistLists = true, SyncDistListsAll = true
                }), contacts: true);
                // The pause puts the list's change time clearly after the first sync.
                System.Threading.Thread.Sleep(1100);
                team.AddMember(user.App.Session.CreateRecipient("cy@example.com"));
                team.Save();
                // edited is the change time after Cy was added; the second sync must leave it
                // unchanged.
                DateTime edited = team.LastModificationTime;
                user.Sync(contacts: true);

                // Pushed with Google's tag, the list is not read back from Google in the same sync.
                Assert.Equal(edited, ((Outlook._DistListItem)user.App.Session.GetItemFromID(team.EntryID)).LastModificationTime);
                using (var google = PersonService.CreateInstance(user.Dir, account.User))
                {
                    google.Initialize(account.User);
                    google.Sync();
                    var ann = google.GetContacts().Single(x => x.Names[0].DisplayName == "Ann Lee");
                    // Photos may be null, so it is replaced by an empty list, and the assert then
                    // reports emptiness rather than a null error.
                    Assert.NotEmpty(ann.Photos ?? new List<Photo>());
                    // LastModified must read Google's update time as UTC, not as local time.
                    Assert.Equal(DateTimeKind.Utc, ann.LastModified().Kind);
                }
            }
        }

        // Google contacts come into Outlook whole: the web page is the primary URL, not merely the first; a birthday
        // with no year on 29 February falls on this year's last day of February; a contact with no name is still
        // matched and created with the custom field mapping (phonetic names) on.
        [Fact]
        public void GoogleContactsComeIntoOutlookWhole()
        {
            using (var user = new OutlookUser())
            using (var account = new GoogleAccount())
            {
                using (var google = PersonService.CreateInstance(user.Dir, account.User))
                {
                    google.Initialize(account.User);
                    google.Sync();
                    // Both people go in with one call, and ToList runs through the result at once,
                    // inside the using block.
                    google.Insert(new List<Person>
                    {
                        new Person { EmailAddresses = new List<EmailAddress> { new EmailAddress { Value = "noname@example.com", Type = "home" } } },
                        new Person
                        {
                            Names = new List<Name> { new Name { GivenName = "Cy", FamilyName = "Moss" } },
                            Urls = new List<Url> { new Url { Value = "http://blog.example.com", Type = "blog", Metadata = new FieldMetadata { Primary = false } },
                                                   new Url { Value = "http://cy.example.com", Type = "homePage", Metadata = new FieldMetadata { Primary = true } } },
                            Birthdays = new List<Birthday> { new Birthday { Date = new Date { Month = 2, Day = 29 } } }
                        }
                    }, null).ToList();
                }
                var folder = user.Folder(Outlook.OlDefaultFolders.olFolderContacts);
                // UseCustomSyncFieldMapping is on, and with it the nameless contact must still be
                // matched and created.
                user.Sync(s => s.PeopleMappings.Add(new ContactFeedMapping
                {
                    Username = account.User, ContactGroupPath = "contactGroups/myContacts", ContactGroupName = "My Contacts", OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID,
                    UseCustomSyncFieldMapping = true
                }), contacts: true);

                // Reads the folder's items as contacts through the helper in GoogleSyncJobsTests.
                var contacts = GoogleSyncJobsTests.Items<Outlook._ContactItem>(folder);
                Assert.Contains(contacts, x => x.Email1Address == "noname@example.com");
                var cy = contacts.Single(x => x.FullName == "Cy Moss");
                // The primary URL becomes the web page even though it comes second in the list.
                Assert.Equal("http://cy.example.com", cy.WebPage);
                // A birthday on 29 February without a year lands in the current year: on the 29th
                // in a leap year and on the 28th otherwise.
                Assert.Equal(new DateTime(DateTime.Now.Year, 2, DateTime.IsLeapYear(DateTime.Now.Year) ? 29 : 28), cy.Birthday);
            }
        }
    }
}
