// Stand-in for the Outlook interop: the item kinds (contact, distribution list, appointment, task,
// mail, note). Each `_X` carries the members and `X : _X` is what the store creates, so the casts
// between the two work as with Outlook.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Microsoft.Office.Interop.Outlook
{
	public abstract class _ContactItem : StandInItem
	{
		public override OlObjectClass Class { get { return OlObjectClass.olContact; } }
		public override string Subject { get { return FullName; } set { FullName = value; } }

		public string Title { get { return S(); } set { P(value); } }
		public string FirstName { get { return S(); } set { P(value); } }
		public string MiddleName { get { return S(); } set { P(value); } }
		public string LastName { get { return S(); } set { P(value); } }
		public string Suffix { get { return S(); } set { P(value); } }

		/// <summary>Composed from the name parts unless set; setting it splits it into first and last name when those are empty.</summary>
		public string FullName
		{
			get { return S() ?? Join(" ", Title, FirstName, MiddleName, LastName, Suffix); }
			set
			{
				P(value);
				// The name is split only when both first and last name are empty, and only at the
				// last space. "Mary Ann Lee" gives FirstName "Mary Ann" and LastName "Lee", and a
				// single word becomes LastName. Outlook parses title, middle name and suffix as
				// well.
				if (!string.IsNullOrEmpty(value) && string.IsNullOrEmpty(FirstName) && string.IsNullOrEmpty(LastName))
				{
					int i = value.Trim().LastIndexOf(' ');
					if (i > 0) { FirstName = value.Trim().Substring(0, i); LastName = value.Trim().Substring(i + 1); }
					else LastName = value.Trim();
				}
			}
		}
		public string FileAs { get { return S() ?? (string.IsNullOrEmpty(LastName) ? (string.IsNullOrEmpty(FullName) ? CompanyName : FullName) : Join(", ", LastName, Join(" ", FirstName, MiddleName))); } set { P(value); } }
		public string NickName { get { return S(); } set { P(value); } }
		public string YomiFirstName { get { return S(); } set { P(value); } }
		public string YomiLastName { get { return S(); } set { P(value); } }
		public string YomiCompanyName { get { return S(); } set { P(value); } }
		public string CompanyName { get { return S(); } set { P(value); } }
		public string JobTitle { get { return S(); } set { P(value); } }
		public string Department { get { return S(); } set { P(value); } }
		public string OfficeLocation { get { return S(); } set { P(value); } }
		public string Profession { get { return S(); } set { P(value); } }
		public string ManagerName { get { return S(); } set { P(value); } }
		public string AssistantName { get { return S(); } set { P(value); } }
		public string Spouse { get { return S(); } set { P(value); } }
		public string Children { get { return S(); } set { P(value); } }
		public string Language { get { return S(); } set { P(value); } }
		public string Hobby { get { return S(); } set { P(value); } }
		public string CustomerID { get { return S(); } set { P(value); } }
		public string ReferredBy { get { return S(); } set { P(value); } }
		public string GovernmentIDNumber { get { return S(); } set { P(value); } }
		public string User1 { get { return S(); } set { P(value); } }
		public string User2 { get { return S(); } set { P(value); } }
		public string User3 { get { return S(); } set { P(value); } }
		public string User4 { get { return S(); } set { P(value); } }
		public string WebPage { get { return S(); } set { P(value); } }
		public string IMAddress { get { return S(); } set { P(value); } }
		public OlGender Gender { get { return G<OlGender>(); } set { P(value); } }
		public DateTime Birthday { get { return D(); } set { P(value); } }
		public DateTime Anniversary { get { return D(); } set { P(value); } }

		public string Email1Address { get { return S(); } set { P(value); } }
		public string Email2Address { get { return S(); } set { P(value); } }
		public string Email3Address { get { return S(); } set { P(value); } }
		public string Email1DisplayName { get { return S() ?? MailName(Email1Address); } set { P(value); } }
		public string Email2DisplayName { get { return S() ?? MailName(Email2Address); } set { P(value); } }
		public string Email3DisplayName { get { return S() ?? MailName(Email3Address); } set { P(value); } }
		public string Email1AddressType { get { return S() ?? (string.IsNullOrEmpty(Email1Address) ? null : "SMTP"); } set { P(value); } }
		public string Email2AddressType { get { return S() ?? (string.IsNullOrEmpty(Email2Address) ? null : "SMTP"); } set { P(value); } }
		public string Email3AddressType { get { return S() ?? (string.IsNullOrEmpty(Email3Address) ? null : "SMTP"); } set { P(value); } }

		public string AssistantTelephoneNumber { get { return S(); } set { P(value); } }
		public string BusinessTelephoneNumber { get { return S(); } set { P(value); } }
		public string Business2TelephoneNumber { get { return S(); } set { P(value); } }
		public string BusinessFaxNumber { get { return S(); } set { P(value); } }
		public string CallbackTelephoneNumber { get { return S(); } set { P(value); } }
		public string CarTelephoneNumber { get { return S(); } set { P(value); } }
		public string CompanyMainTelephoneNumber { get { return S(); } set { P(value); } }
		public string HomeTelephoneNumber { get { return S(); } set { P(value); } }
		public string Home2TelephoneNumber { get { return S(); } set { P(value); } }
		public string HomeFaxNumber { get { return S(); } set { P(value); } }
		public string ISDNNumber { get { return S(); } set { P(value); } }
		public string MobileTelephoneNumber { get { return S(); } set { P(value); } }
		public string OtherTelephoneNumber { get { return S(); } set { P(value); } }
		public string OtherFaxNumber { get { return S(); } set { P(value); } }
		public string PagerNumber { get { return S(); } set { P(value); } }
		public string PrimaryTelephoneNumber { get { return S(); } set { P(value); } }
		public string RadioTelephoneNumber { get { return S(); } set { P(value); } }
		public string TelexNumber { get { return S(); } set { P(value); } }
		public string TTYTDDTelephoneNumber { get { return S(); } set { P(value); } }

		public string HomeAddress { get { return S() ?? Address(HomeAddressStreet, HomeAddressCity, HomeAddressState, HomeAddressPostalCode, HomeAddressCountry); } set { P(value); } }
		public string HomeAddressStreet { get { return S(); } set { P(value); } }
		public string HomeAddressCity { get { return S(); } set { P(value); } }
		public string HomeAddressState { get { return S(); } set { P(value); } }
		public string HomeAddressPostalCode { get { return S(); } set { P(value); } }
		public string HomeAddressPostOfficeBox { get { return S(); } set { P(value); } }
		public string HomeAddressCountry { get { return S(); } set { P(value); } }
		public string BusinessAddress { get { return S() ?? Address(BusinessAddressStreet, BusinessAddressCity, BusinessAddressState, BusinessAddressPostalCode, BusinessAddressCountry); } set { P(value); } }
		public string BusinessAddressStreet { get { return S(); } set { P(value); } }
		public string BusinessAddressCity { get { return S(); } set { P(value); } }
		public string BusinessAddressState { get { return S(); } set { P(value); } }
		public string BusinessAddressPostalCode { get { return S(); } set { P(value); } }
		public string BusinessAddressPostOfficeBox { get { return S(); } set { P(value); } }
		public string BusinessAddressCountry { get { return S(); } set { P(value); } }
		public string OtherAddress { get { return S() ?? Address(OtherAddressStreet, OtherAddressCity, OtherAddressState, OtherAddressPostalCode, OtherAddressCountry); } set { P(value); } }
		public string OtherAddressStreet { get { return S(); } set { P(value); } }
		public string OtherAddressCity { get { return S(); } set { P(value); } }
		public string OtherAddressState { get { return S(); } set { P(value); } }
		public string OtherAddressPostalCode { get { return S(); } set { P(value); } }
		public string OtherAddressPostOfficeBox { get { return S(); } set { P(value); } }
		public string OtherAddressCountry { get { return S(); } set { P(value); } }
		public OlMailingAddress SelectedMailingAddress { get { return G<OlMailingAddress>(); } set { P(value); } }

		/// <summary>The contact picture is the attachment "ContactPicture.jpg".</summary>
		public bool HasPicture { get { return AttachmentList.Any(a => a.FileName == Attachment.ContactPicture); } }

		public void AddPicture(string Path)
		{
			RemovePicture();
			AttachmentList.Add(new Attachment { FileName = Attachment.ContactPicture, Type = OlAttachmentType.olEmbeddeditem, Data = System.IO.File.ReadAllBytes(Path) });
		}

		public void RemovePicture() { AttachmentList.RemoveAll(a => a.FileName == Attachment.ContactPicture); }

		private static string Join(string sep, params string[] parts)
		{
			string s = string.Join(sep, parts.Where(p => !string.IsNullOrEmpty(p)));
			return s.Length == 0 ? null : s;
		}

		private string MailName(string address) { return string.IsNullOrEmpty(address) ? null : FullName + " (" + address + ")"; }

		private static string Address(string street, string city, string state, string postalCode, string country)
		{
			return Join("\r\n", street, Join(" ", Join(", ", city, state), postalCode), country);
		}
	}

	public class ContactItem : _ContactItem { }

	public abstract class _DistListItem : StandInItem
	{
		[JsonProperty("Members", NullValueHandling = NullValueHandling.Ignore)] internal List<Recipient> Members = new List<Recipient>();

		public override OlObjectClass Class { get { return OlObjectClass.olDistributionList; } }
		public string DLName { get { return S(); } set { P(value); } }
		public override string Subject { get { return DLName; } set { DLName = value; } }
		public int MemberCount { get { return Members.Count; } }

		/// <summary>1-based.</summary>
		public Recipient GetMember(int Index) { return Members[Index - 1]; }

		public void AddMember(Recipient Recipient)
		{
			if (!Members.Any(m => string.Equals(m.Address, Recipient.Address, StringComparison.OrdinalIgnoreCase)))
				Members.Add(new Recipient { Name = Recipient.Name, Address = Recipient.Address, Resolved = true });
		}

		public void RemoveMember(Recipient Recipient)
		{
			Members.RemoveAll(m => m.EntryID == Recipient.EntryID || string.Equals(m.Address, Recipient.Address, StringComparison.OrdinalIgnoreCase));
		}
	}

	public class DistListItem : _DistListItem { }

	public abstract class _NoteItem : StandInItem
	{
		public override OlObjectClass Class { get { return OlObjectClass.olNote; } }

		/// <summary>The first line of the body, as Outlook shows a note.</summary>
		public override string Subject
		{
			get { string b = Body ?? ""; int i = b.IndexOfAny(new[] { '\r', '\n' }); return i < 0 ? b : b.Substring(0, i); }
			// Setting the subject does nothing here. Outlook's NoteItem.Subject is read-only,
			// derived from the body's first line.
			set { }
		}
	}

	public class NoteItem : _NoteItem { }

	/// <summary>
	/// Only FlagRequest and Recipients are added for mail. Outlook's MailItem also has To, CC,
	/// Send, Reply and the sender properties, none of which exist on this stub.
	/// </summary>
	public abstract class _MailItem : StandInItem
	{
		[JsonProperty("Recipients", NullValueHandling = NullValueHandling.Ignore)] internal List<Recipient> RecipientList = new List<Recipient>();

		public override OlObjectClass Class { get { return OlObjectClass.olMail; } }
		public string FlagRequest { get { return S(); } set { P(value); } }
		public Recipients Recipients { get { return new Recipients(RecipientList); } }
	}

	public class MailItem : _MailItem { }
}
