// Stand-in for the Outlook interop: the filter strings of Items.Restrict/Find. Jet form
// "[Prop] op 'literal'" (or "literal", doubled quotes inside), AND/OR/NOT and parentheses; dates in
// the current culture's short formats, compared to the minute; and the "@SQL=" (DASL) form with
// the subject and to-do title property names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Microsoft.Office.Interop.Outlook
{
	internal static class Filter
	{
		/// <summary>
		/// Only these five DASL names map to properties. Any other double-quoted schema name is
		/// kept as it stands and looked up as a property or user property name. Outlook resolves
		/// every DASL schema name.
		/// </summary>
		private static readonly Dictionary<string, string> Dasl = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ "urn:schemas:httpmail:subject", "Subject" },
			{ "http://schemas.microsoft.com/mapi/id/{00062008-0000-0000-C000-000000000046}/85A4001F", "TaskSubject" },
			{ "urn:schemas:calendar:dtstart", "Start" },
			{ "urn:schemas:calendar:dtend", "End" },
			{ "DAV:getlastmodified", "LastModificationTime" },
		};

		private class Token { public char Kind; public string Text; }   // Kind: ( ) o=operator p=property l=literal w=word

		internal static Func<StandInItem, bool> Parse(string filter)
		{
			bool sql = filter.TrimStart().StartsWith("@SQL=", StringComparison.OrdinalIgnoreCase);
			List<Token> tokens = Tokenize(sql ? filter.TrimStart().Substring(5) : filter, sql);
			int pos = 0;
			Func<StandInItem, bool> result = Or(tokens, ref pos);
			if (pos != tokens.Count) throw new ArgumentException("Cannot parse condition. Error at \"" + tokens[pos].Text + "\".");
			return result;
		}

		private static List<Token> Tokenize(string s, bool sql)
		{
			var list = new List<Token>();
			for (int i = 0; i < s.Length;)
			{
				char c = s[i];
				if (char.IsWhiteSpace(c)) { i++; continue; }
				if (c == '(' || c == ')') { list.Add(new Token { Kind = c, Text = c.ToString() }); i++; continue; }
				if (c == '[')
				{
					int end = s.IndexOf(']', i);
					list.Add(new Token { Kind = 'p', Text = s.Substring(i + 1, end - i - 1) });
					i = end + 1;
					continue;
				}
				if (c == '\'' || c == '"')
				{
					var sb = new StringBuilder();
					for (i++; i < s.Length; i++)
					{
						if (s[i] == c) { if (i + 1 < s.Length && s[i + 1] == c) { sb.Append(c); i++; } else break; }
						else sb.Append(s[i]);
					}
					i++;
					string text = sb.ToString();
					// In the @SQL form a double-quoted string names a property.
					list.Add(new Token { Kind = sql && c == '"' ? 'p' : 'l', Text = sql && c == '"' && Dasl.ContainsKey(text) ? Dasl[text] : text });
					continue;
				}
				if ("=<>".IndexOf(c) >= 0)
				{
					int n = i + 1 < s.Length && "=<>".IndexOf(s[i + 1]) >= 0 ? 2 : 1;
					list.Add(new Token { Kind = 'o', Text = s.Substring(i, n) });
					i += n;
					continue;
				}
				int start = i;
				while (i < s.Length && !char.IsWhiteSpace(s[i]) && "()[]'\"=<>".IndexOf(s[i]) < 0) i++;
				string word = s.Substring(start, i - start);
				list.Add(new Token { Kind = word.Equals("like", StringComparison.OrdinalIgnoreCase) ? 'o' : 'w', Text = word });
			}
			return list;
		}

		private static bool Is(List<Token> t, int pos, string word) { return pos < t.Count && t[pos].Kind == 'w' && t[pos].Text.Equals(word, StringComparison.OrdinalIgnoreCase); }

		private static Func<StandInItem, bool> Or(List<Token> t, ref int pos)
		{
			Func<StandInItem, bool> left = And(t, ref pos);
			while (Is(t, pos, "or")) { pos++; var a = left; var b = And(t, ref pos); left = i => a(i) || b(i); }
			return left;
		}

		private static Func<StandInItem, bool> And(List<Token> t, ref int pos)
		{
			Func<StandInItem, bool> left = Not(t, ref pos);
			while (Is(t, pos, "and")) { pos++; var a = left; var b = Not(t, ref pos); left = i => a(i) && b(i); }
			return left;
		}

		private static Func<StandInItem, bool> Not(List<Token> t, ref int pos)
		{
			if (Is(t, pos, "not")) { pos++; var a = Not(t, ref pos); return i => !a(i); }
			if (pos < t.Count && t[pos].Kind == '(')
			{
				pos++;
				var inner = Or(t, ref pos);
				if (pos >= t.Count || t[pos].Kind != ')') throw new ArgumentException("Cannot parse condition. Missing \")\".");
				pos++;
				return inner;
			}
			if (pos + 2 >= t.Count || t[pos].Kind != 'p' || t[pos + 1].Kind != 'o')
				throw new ArgumentException("Cannot parse condition. Error at \"" + (pos < t.Count ? t[pos].Text : "") + "\".");
			string prop = t[pos].Text, op = t[pos + 1].Text, literal = t[pos + 2].Text;
			pos += 3;
			return i => Test(Value(i, prop), op, literal);
		}

		/// <summary>The value of a built-in property (by its name, any case) or of a user property.</summary>
		internal static object Value(StandInItem item, string name)
		{
			PropertyInfo p = item.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
			if (p != null && p.GetIndexParameters().Length == 0) return p.GetValue(item, null);
			UserProperty u = item.UserProperties[name];
			return u == null ? null : u.Value;
		}

		/// <summary>
		/// Text values, Categories included, are compared as one whole string. Outlook matches a
		/// keywords field such as [Categories] = 'Business' against each listed category, so an
		/// item filed under "Business, Travel" matches there but not here.
		/// </summary>
		private static bool Test(object value, string op, string literal)
		{
			int c;
			// Every like is a substring test here, because all % signs are trimmed first. In
			// Outlook, like 'abc%' matches only values that start with abc, while here it also
			// matches "xabc".
			if (op.Equals("like", StringComparison.OrdinalIgnoreCase))
				return (Convert.ToString(value) ?? "").IndexOf(literal.Trim('%'), StringComparison.CurrentCultureIgnoreCase) >= 0;
			if (value is DateTime d)
			{
				DateTime lit = DateTime.Parse(literal, CultureInfo.CurrentCulture);
				c = new DateTime(d.Year, d.Month, d.Day, d.Hour, d.Minute, 0).CompareTo(lit);
			}
			else if (value is bool b)
				c = b.CompareTo(literal == "1" || literal == "-1" || literal.Equals("true", StringComparison.OrdinalIgnoreCase) || literal.Equals("yes", StringComparison.OrdinalIgnoreCase));
			else if (value is Enum || value is int || value is double)
				c = Convert.ToDouble(value).CompareTo(double.Parse(literal, CultureInfo.InvariantCulture));
			else
				c = string.Compare(Convert.ToString(value, CultureInfo.CurrentCulture) ?? "", literal, StringComparison.CurrentCultureIgnoreCase);
			switch (op)
			{
				case "=": return c == 0;
				case "<>": return c != 0;
				case "<": return c < 0;
				case "<=": return c <= 0;
				case ">": return c > 0;
				case ">=": return c >= 0;
				default: throw new ArgumentException("Cannot parse condition. Unknown operator \"" + op + "\".");
			}
		}

		/// <summary>Sort order of two property values: empty first, text without case.</summary>
		internal static int Compare(object a, object b)
		{
			if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
			if (a is string sa) return string.Compare(sa, Convert.ToString(b), StringComparison.CurrentCultureIgnoreCase);
			return a is IComparable ca && a.GetType() == b.GetType() ? ca.CompareTo(b) : string.Compare(a.ToString(), b.ToString(), StringComparison.CurrentCultureIgnoreCase);
		}
	}
}
