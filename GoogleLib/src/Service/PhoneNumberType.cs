/*
 * String constants naming phone number kinds. Each value matches its field name, so callers can
 * use the named constant wherever the raw type string is expected.
 */
namespace GoogleLib.Service
{
	public static class PhoneNumberType
	{
		public const string home = "home";
		public const string work = "work";
		public const string mobile = "mobile";
		public const string homeFax = "homeFax";
		public const string workFax = "workFax";
		public const string otherFax = "otherFax";
		public const string pager = "pager";
		public const string workMobile = "workMobile";
		public const string workPager = "workPager";
		public const string main = "main";
		public const string googleVoice = "googleVoice";
		public const string other = "other";
	}
}
