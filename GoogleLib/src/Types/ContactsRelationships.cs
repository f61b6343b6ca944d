/*
 * Holds two parallel sets of string constants for contact relation kinds and contains no logic.
 * Each kind uses the same member name in both classes, so the same name gives its long or short
 * form.
 */
namespace GoogleLib.Types
{
	/// <summary>
	/// Relation values as full schema URIs. The text after '#' matches the short value of the same
	/// member in ContactsRelationships3, so both classes must change together.
	/// </summary>
	public static class ContactsRelationships2
	{
		/// <summary>
		/// Every value here has the same text up to '#'; what follows it, such as assistant, is the
		/// short form.
		/// </summary>
		public const string IsAssistant = "http://schemas.google.com/g/2005#assistant";
		public const string IsRadio = "http://schemas.google.com/g/2005#radio";
		public const string IsISDN = "http://schemas.google.com/g/2005#isdn";
		public const string IsCar = "http://schemas.google.com/g/2005#car";
		public const string IsFax = "http://schemas.google.com/g/2005#fax";
		public const string IsGeneral = "http://schemas.google.com/g/2005#general";
		public const string IsHome = "http://schemas.google.com/g/2005#home";
		public const string IsHomeFax = "http://schemas.google.com/g/2005#home_fax";
		/// <summary>
		/// The only value here with a hyphen instead of an underscore, so copy it exactly when
		/// matching.
		/// </summary>
		public const string IsInternalExtension = "http://schemas.google.com/g/2005#internal-extension";
		public const string IsMobile = "http://schemas.google.com/g/2005#mobile";
		public const string IsOther = "http://schemas.google.com/g/2005#other";
		public const string IsPager = "http://schemas.google.com/g/2005#pager";
		public const string IsSatellite = "http://schemas.google.com/g/2005#satellite";
		public const string IsVoip = "http://schemas.google.com/g/2005#voip";
		public const string IsWork = "http://schemas.google.com/g/2005#work";
		public const string IsWorkFax = "http://schemas.google.com/g/2005#work_fax";
		/// <summary>
		/// The value is tty_tdd, not tty as the member name suggests.
		/// </summary>
		public const string IsTTY = "http://schemas.google.com/g/2005#tty_tdd";
		public const string IsTelex = "http://schemas.google.com/g/2005#telex";
		public const string IsCallback = "http://schemas.google.com/g/2005#callback";
		public const string IsOtherFax = "http://schemas.google.com/g/2005#other_fax";
	}

	/// <summary>
	/// Short relation values. Members up to IsOtherFax match ContactsRelationships2 after its '#';
	/// the last four have no counterpart there.
	/// </summary>
	public static class ContactsRelationships3
	{
		public const string IsAssistant = "assistant";
		public const string IsRadio = "radio";
		public const string IsISDN = "isdn";
		public const string IsCar = "car";
		public const string IsFax = "fax";
		public const string IsGeneral = "general";
		public const string IsHome = "home";
		public const string IsHomeFax = "home_fax";
		public const string IsInternalExtension = "internal-extension";
		public const string IsMobile = "mobile";
		public const string IsOther = "other";
		public const string IsPager = "pager";
		public const string IsSatellite = "satellite";
		public const string IsVoip = "voip";
		public const string IsWork = "work";
		public const string IsWorkFax = "work_fax";
		/// <summary>
		/// Same tty_tdd suffix as IsTTY in ContactsRelationships2, despite the shorter member name.
		/// </summary>
		public const string IsTTY = "tty_tdd";
		public const string IsTelex = "telex";
		public const string IsCallback = "callback";
		public const string IsOtherFax = "other_fax";
		public const string IsCompanyMain = "company_main";
		public const string IsMain = "main";
		/// <summary>
		/// Unlike every other value, IsWork2 and IsHome2 start with a capital letter, so a
		/// case-sensitive comparison with work2 or home2 does not match.
		/// </summary>
		public const string IsWork2 = "Work2";
		public const string IsHome2 = "Home2";
	}
}
