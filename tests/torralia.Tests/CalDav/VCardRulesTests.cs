using System.Linq;
using CardDav.Card;
using Xunit;

namespace torralia.Tests.CalDav
{
    /// <summary>The vCard rules the contact controller rests on, through CardDav.Card.</summary>
    public class VCardRulesTests
    {
        // TEL types become bits (TYPE lists and repeated TYPE parameters alike), the composite slots
        // are their parts, and writing gives the types back.
        [Fact]
        public void PhoneTypesAreBits()
        {
            var card = vCard.FromString("BEGIN:VCARD\nVERSION:3.0\nFN:A\nTEL;TYPE=HOME,VOICE:1\nTEL;type=WORK;type=FAX:2\n" +
                                        "TEL;TYPE=CELL,VOICE,PREF:3\nEND:VCARD\n");
            var phones = card.PhoneNumbers.Cast<PhoneNumber>().ToList();
            Assert.Equal(PhoneNumberType_enum.Home | PhoneNumberType_enum.Voice, phones[0].NumberType);
            Assert.Equal(PhoneNumberType_enum.WorkFAX, phones[1].NumberType);
            Assert.Equal(PhoneNumberType_enum.Cell | PhoneNumberType_enum.Voice | PhoneNumberType_enum.Pref, phones[2].NumberType);

            card.PhoneNumbers.Clear();
            card.PhoneNumbers.Add(PhoneNumberType_enum.OtherNumber, "4");
            Assert.Contains("TEL;TYPE=VOICE,OTHER:4\r\n", card.ToString());
        }

        // A group lists members by UID; adding twice or removing a non-member changes nothing.
        [Fact]
        public void GroupMembersByUid()
        {
            var group = new vCard { UID = "g" };
            group.Items.Add("X-ADDRESSBOOKSERVER-KIND", "", "group");
            var member = new vCard { UID = "m1" };
            Assert.True(group.AddGroupMember(member));
            Assert.False(group.AddGroupMember(member));

            var read = vCard.FromString(group.ToString());
            Assert.Contains("X-ADDRESSBOOKSERVER-MEMBER:urn:uuid:m1\r\n", group.ToString());
            Assert.True(read.IsGroupMember(member));
            Assert.False(read.RemoveGroupMember(new vCard { UID = "other" }));
            Assert.True(read.RemoveGroupMember(member));
            Assert.Empty(read.GetGroupMembers());
        }

        // Apple item groups with an X-ABLabel become labelled items (names upper-cased as servers
        // rewrite them); structured and escaped values, and the server identity, survive a round trip.
        [Fact]
        public void LabelsStructuredValuesAndIdentityRoundTrip()
        {
            var card = vCard.FromString("BEGIN:VCARD\r\nVERSION:3.0\r\nFN:Ann\r\nN:Lee;Ann;;Dr.;\r\nORG:Acme\\, Inc.;Sales\r\n" +
                                        "item1.X-ABRELATEDNAMES:Bob\r\nitem1.X-ABLABEL:_$!<Spouse>!$_\r\n" +
                                        "ADR;TYPE=WORK:;;1 Main St;Town;;12345;\r\n line\r\nEND:VCARD\r\n");
            var item = card.Items.Single();
            Assert.Equal("X-ABRELATEDNAMES", item.Name);
            Assert.Equal("_$!<Spouse>!$_", item.Label);
            Assert.Equal("Acme, Inc.", card.Organization.OrganizationName);
            Assert.Equal("Dr.", card.Name.HonorificPerfix);
            var adr = card.Addresses.Cast<DeliveryAddress>().Single();
            Assert.Equal(DeliveryAddressType_enum.Work, adr.AddressType);
            Assert.Equal("line", adr.Country);

            card.ID = "id1";
            card.HREF = "http://127.0.0.1/alice/contacts/id1.vcf";
            card.eTag = "\"e1\"";
            var back = vCard.FromString(card.ToString());
            Assert.Equal("Bob", back.Items.GetFirst("X-ABRELATEDNAMES", "_$!<Spouse>!$_").Value);
            Assert.Equal("Sales", back.Organization.Department);
            Assert.Equal(new[] { "id1", card.HREF, "\"e1\"" }, new[] { back.ID, back.HREF, back.eTag });
        }
    }
}
