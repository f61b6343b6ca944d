/*
 * Offers static text helpers for parsed calendar and contact data: regex lookups, line and
 * control-character cleanup, HTML decoding and encoding, and list splitting and joining on the
 * current culture's list separator. TrimNewLinesAndClearNotes feeds into CleanupNotes, which first
 * runs StringToSafeString. MakeNotesSafe instead drops control characters via StripSpecialChars
 * before HTML-encoding. The split and join helpers all share GetSystemSeparatorList or the same
 * culture separator, so results depend on the thread's current culture. ParseDateTime and
 * FormatPhoneNumber handle compact date strings and phone number cleanup.
 */
namespace torralia.core.utility
{
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.Globalization;
	using System.IO;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Web;

	public class ParseUtil
	{
		/// <summary>
		/// Holds only the CR and LF characters of the platform newline, so Trim removes leading and
		/// trailing line breaks but no spaces.
		/// </summary>
		private static readonly char[] NewLineChars = Environment.NewLine.ToCharArray();

		/// <summary>
		/// Matches case-insensitively and reports only whether any match exists.
		/// </summary>
		public static bool ContainsStringPart(string source, string regex)
		{
			Match m = Regex.Match(source, regex, RegexOptions.IgnoreCase);
			return m.Success;
		}

		/// <summary>
		/// A null source is searched as an empty string. The result is the trimmed value of group
		/// item, or null when the pattern does not match.
		/// </summary>
		public static string GetStringPart(string source, string regex, int item)
		{
		    if (source == null)
		    {
		        source = "";
		    }

			Match m = Regex.Match(source, regex, RegexOptions.IgnoreCase);
			if(m.Success)
			{
			    return m.Groups[item].Value.Trim();
			}

		    return null;
		}

		/// <summary>
		/// Drops every line whose start matches entry, ignoring case, and ends each kept line with
		/// "\r\n", including the last one.
		/// </summary>
		public static string RemoveEntry(string source, string entry)
		{
		    if (source == null)
		    {
		        return "";
		    }

			StringReader sr = new StringReader(source);
			string line = "";
			string sb = "";
			while((line = sr.ReadLine()) != null)
			{
				if(!line.ToLower().StartsWith(entry.ToLower()))
				{
					sb += line + "\r\n";
				}
			}

			return sb;
		}

        public static string TrimNewLinesAndClearNotes(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            // Runs of three or more line breaks collapse to one blank line, so "a\n\n\nb" becomes
            // "a\n\nb".
            var output = Regex.Replace(Regex.Replace(text, @"(\r\n){3,}", "\r\n\r\n"), @"\n{3,}", "\n\n").Trim(NewLineChars);
            return CleanupNotes(output);
        }	
        
        public static string DecodeHtml(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return content;
            }

            var result = HttpUtility.HtmlDecode(content);            
            // HtmlDecode is followed by a separate pass for &apos; so that entity always comes
            // back as an apostrophe.
            return result.Replace("&apos;", "'");
        }

        public static string StripLineBreaks(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return string.Empty;
            }

            var result = content.Replace("\n", " ").Replace("\r", " ");
            return result.Trim();
        }

        /// <summary>
        /// Removes characters below 32 outright, keeping backspace, LF and CR. StringToSafeString
        /// replaces them with spaces instead.
        /// </summary>
        public static string StripSpecialChars(string content)
        {
            if (string.IsNullOrEmpty(content)) return string.Empty;

            var sb = new StringBuilder();
            
            foreach (var c in content.ToCharArray())
            {
                if (c > 31 || c == 8 || c == '\n' || c == '\r')
                    sb.Append(c);
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// Display-text fields of the form HYPERLINK "target" text collapse to their text, mailto
        /// links are removed, and duplicated "url &lt;url&gt;" pairs shrink to the url in brackets.
        /// </summary>
        public static string CleanupNotes(string notes)
        {
            if (notes == null)
            {
                return "";
            }

            var result = StringToSafeString(notes);

            result = Regex.Replace(result, @"HYPERLINK\s\""(.*?)\""\s?(.*?)[\s\r\n]", "$2 ", RegexOptions.Multiline);
            result = Regex.Replace(result, @"<mailto:(.*)>", "", RegexOptions.Multiline);
            var matches = Regex.Matches(result, @"<(http[s]?://(.*))>");
            foreach (Match match in matches)
            {
                var uri = match.Groups[2].Value;
                if (uri.EndsWith("/"))
                {
                    uri = uri.Substring(0, uri.Length - 1);
                }
                // Replaces the pattern "url <url>" with the bare url; the shown url may lack the
                // scheme or the trailing slash.
                result = Regex.Replace(result, @"(http[s]?://)?" + Regex.Escape(uri) + "/? " + Regex.Escape(match.Groups[0].Value), m => match.Groups[1].Value);
            }

            return result;
        }

		/// <summary>
		/// Each control character from 0 to 31, except LF, CR and backspace, becomes a space, and
		/// the result is trimmed. Null or empty input gives "".
		/// </summary>
		public static string StringToSafeString(string input)
		{
		    if (string.IsNullOrEmpty(input))
		    {
		        return "";
		    }

            for (int index = 0; index < 32; index++)
			{
				string Ascii_Character = char.ConvertFromUtf32(index);


				switch (index)
				{
					case 10: // Line feed
						continue;
					case 13: // Carriage return.
						continue;
					case 8: // Backspace
						continue;
				}

				input = input.Replace(Ascii_Character, " ");
			}

		    return input.Trim();
		}

        /// <summary>
        /// Null or empty input is returned unchanged, so null stays null here, unlike the other
        /// helpers.
        /// </summary>
        public static string MakeNotesSafe(string body)
        {
            if(string.IsNullOrEmpty(body))
            {
                return body;
            }

            var result = StripSpecialChars(body);
            result = HttpUtility.HtmlEncode(result) ?? "";

            return result.Trim();
        }

		public static string Tokenize(string[] stringList, char token)
		{
			StringCollection sourceStringCollection = new StringCollection();
			sourceStringCollection.AddRange(stringList);
			return Tokenize(sourceStringCollection, token);
		}

		/// <summary>
		/// Items are separated by token with no separator at the ends. An empty collection gives
		/// "".
		/// </summary>
		public static string Tokenize(StringCollection stringCollection, char token)
		{
			StringBuilder sb = new StringBuilder();
			foreach(string item in stringCollection)
			{
				if(sb.Length > 0)
				{
					sb.Append(token);
				}

				sb.Append(item);
			}

			return sb.ToString();
		}

		/// <summary>
		/// Adds each item to the given collection and returns that same collection. A missing
		/// prefix is inserted, and for "[", "&lt;" or "{" the matching closer is appended, so "foo"
		/// with "[" becomes "[foo]".
		/// </summary>
		public static StringCollection AppendItems(StringCollection stringCollection, string[] items, string itemPrefix)
		{
			foreach (var item in items)
			{
				var toAdd = item;

				if (!item.StartsWith(itemPrefix))
				{
					toAdd = toAdd.Insert(0, itemPrefix);
				}

				if (itemPrefix == "[" && !item.EndsWith("]"))
				{
					toAdd += "]";
				}
				else if (itemPrefix == "<" && !item.EndsWith(">"))
				{
					toAdd += ">";
				}
				else if (itemPrefix == "{" && !item.EndsWith("}"))
				{
					toAdd += "}";
				}

				stringCollection.Add(toAdd);
			}

			return stringCollection;
		}

		/// <summary>
		/// Builds a new collection and leaves the input untouched. A null or empty startsWith keeps
		/// every item. Otherwise the match ignores case and leading whitespace.
		/// </summary>
		public static StringCollection RemoveItemsThatStartWith(StringCollection stringCollection, string startsWith)
		{
			StringCollection sc = new StringCollection();
			foreach (string item in stringCollection)
			{
				if (string.IsNullOrEmpty(startsWith) || !item.Trim().ToLower().StartsWith(startsWith.ToLower()))
				{
					sc.Add(item);
				}
			}

			return sc;
		}

		/// <summary>
		/// Keeps only the parts that begin with startsWith, ignoring case. The first character is
		/// dropped, and so is a matching closer for bracket prefixes. With "," as the separator,
		/// "[a], b, [c" and "[" give "a" and "c".
		/// </summary>
		public static StringCollection SplitString(string source, string startsWith)
		{
			if(source == null)
			{
				return new StringCollection();
			}

			string[] parts = source.Split(GetSystemSeparatorList(), StringSplitOptions.RemoveEmptyEntries);
			StringCollection result = new StringCollection();
			foreach(string item in parts)
			{
				string toAdd = item.Trim();
				if(item.Trim().ToLower().StartsWith(startsWith.ToLower()))
				{
					toAdd = toAdd.Substring(1);
					if((startsWith == "[" && toAdd.EndsWith("]")) ||
						(startsWith == "{" && toAdd.EndsWith("}")) ||
						(startsWith == "<" && toAdd.EndsWith(">")))
					{
						toAdd = toAdd.Substring(0, toAdd.Length - 1);
					}

					result.Add(toAdd);
				}
			}

			return result;
		}

		/// <summary>
		/// Returns null, not "", for an empty collection. Items are joined by the culture list
		/// separator with no added space.
		/// </summary>
		public static string JoinString(ICollection<string> source)
		{
			string result = null;
			foreach(string item in source)
			{
				if(result != null)
				{
					result += CultureInfo.CurrentCulture.TextInfo.ListSeparator;
				}
				result += item;
			}

			return result;
		}

		public static string JoinString(StringCollection source)
		{
			string result = null;
			foreach (string item in source)
			{
				if (result != null)
				{
					result += CultureInfo.CurrentCulture.TextInfo.ListSeparator;
				}
				result += item;
			}

			return result;
		}

		public static StringCollection SplitString(string source)
		{
			if(source == null)
			{
				return new StringCollection();
			}

			string[] parts = source.Split(GetSystemSeparatorList(), StringSplitOptions.RemoveEmptyEntries);
			StringCollection result = new StringCollection();
			foreach(string item in parts)
			{
				string toAdd = item.Trim();
				result.Add(toAdd);
			}

			return result;
		}

		/// <summary>
		/// Unlike SplitString, the parts are not trimmed.
		/// </summary>
		public static List<string> Split2Array(string source)
		{
			if(source == null)
			{
				return new List<string>();
			}

			List<string> result = new List<string>(source.Split(GetSystemSeparatorList(), StringSplitOptions.RemoveEmptyEntries));
			return result;
		}

		/// <summary>
		/// Falls back to both "," and ";" only when the culture defines an empty list separator.
		/// </summary>
		public static string[] GetSystemSeparatorList()
		{
			List<string> l = new List<string>();
			if(CultureInfo.CurrentCulture.TextInfo.ListSeparator != string.Empty)
			{
				l.Add(CultureInfo.CurrentCulture.TextInfo.ListSeparator);
			}
			else
			{
				l.Add(",");
				l.Add(";");
			}

			return l.ToArray();
		}

		/// <summary>
		/// Compares whole items for equality after lower-casing both sides.
		/// </summary>
		public static bool Contains(StringCollection collection, string criteria)
		{
			foreach(string item in collection)
			{
				if(item.ToLower() == criteria.ToLower())
				{
					return true;
				}
			}

			return false;
		}

		public static string ElipseString(string source, int length)
		{
			if (string.IsNullOrEmpty(source))
			{
				return "";
			}

            // Three characters are kept for the ellipsis, so with length 10 an 8-character
            // "abcdefgh" also becomes "abcdefg...", 10 characters in all.
            if (source.Length > length - 3)
			{
			    return source.Substring(0, length - 3) + "...";
			}

		    return source;
		}

		/// <summary>
		/// Format: [19960401T080045Z]
		/// </summary>
		public static DateTime ParseDateTime(string dateTime)
		{
			dateTime = dateTime.Trim();
			if (dateTime.Length == 15)
			{
				return DateTime.ParseExact(dateTime, "yyyyMMdd'T'HHmmss", null);
			}
			
            // A trailing Z marks UTC, so "19960401T080045Z" is parsed as 08:00:45 UTC and returned
            // in local time. 15-character and 8-character forms stay unspecified.
            if (dateTime.Length == 16)
			{
                return DateTime.SpecifyKind(DateTime.ParseExact(dateTime, "yyyyMMdd'T'HHmmss'Z'", null), DateTimeKind.Utc).ToLocalTime();
			}
			
            if (dateTime.Length == 8)
			{
				return DateTime.ParseExact(dateTime, "yyyyMMdd", null);
			}

			throw new Exception("Invalid date format: [" + dateTime + "]");
		}
        /// <summary>
        /// Every "x" is treated as an extension marker; the stripping keeps it and it is replaced
        /// afterwards, so the prefix is not stripped.
        /// </summary>
        public static string FormatPhoneNumber(string phone, bool stripFormatting=false, bool removeWhiteSpace=false, string extensionPrefix=null)
        {
            // Without stripping, only the extension marker substitution is applied and the rest of
            // the number is left as given.
            if (!stripFormatting && !string.IsNullOrEmpty(extensionPrefix))
            {
                phone = phone.Replace("x", extensionPrefix);
            }

            if (!stripFormatting || string.IsNullOrEmpty(phone))
            {
                return phone;
            }

            //Get rid of parens
            phone = phone.Replace("(", "");
            phone = phone.Replace(")", "");

            //Get rid of the 0 in something like  '+1 0705'
            var regex = @"(\+[0-9]*)\s0(.*)";
            var match = Regex.Match(phone, regex);

            if (match.Success)
            {
                phone = Regex.Replace(phone, regex, @"$1$2");
            }

            var returnValue = new StringBuilder();
            for (var i = 0; i < phone.Length; i++)
            {
                var isCharNumber = Char.IsNumber(phone[i]);
                var isPlusSign = phone[i] == '+';
                // Spaces survive only when removeWhiteSpace is false. Every other character except
                // digits, "+" and an extension "x" is dropped.
                var isCharWhiteSPace = (!removeWhiteSpace && phone[i] == ' ');
                var isExtension = phone[i] == 'x' && !string.IsNullOrEmpty(extensionPrefix);

                if (isCharNumber || isPlusSign || isCharWhiteSPace || isExtension)
                {
                    returnValue.Append(phone[i]);
                }
            }

            return returnValue.ToString().Replace("x", extensionPrefix);
        }
	}
}
