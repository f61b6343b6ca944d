using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.core.Utility
{
    /// <summary>
    /// Converts the HTML notes of the service to what Outlook items hold (plain text or RTF) and
    /// Outlook's RTF bodies back to HTML. Only text and line breaks survive the conversions.
    /// </summary>
    public class HtmlToText
    {
        private static readonly Regex Tag = new Regex(@"<\s*/?\s*[a-zA-Z][^>]*>");

        public static bool isHtml(string text)
        {
            return !string.IsNullOrEmpty(text) && Tag.IsMatch(text);
        }

        /// <summary>
        /// The text of an HTML note: line breaks and block ends become new lines, other tags are
        /// dropped and entities decoded. Text without markup is returned as it is.
        /// </summary>
        public string ConvertHtml(string html)
        {
            if (!isHtml(html))
                return html;
            string text = Regex.Replace(html, @"<(script|style)[^>]*>.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\s*\r?\n\s*", " ");
            text = Regex.Replace(text, @"<\s*br\s*/?\s*>|<\s*/\s*(p|div|li|tr|h[1-6])\s*>", "\r\n", RegexOptions.IgnoreCase);
            text = Tag.Replace(text, "");
            return WebUtility.HtmlDecode(text).Trim();
        }

        /// <summary>
        /// An RTF body (bytes, as Outlook's RTFBody takes it) holding the note's text, one
        /// paragraph per line. On a failure the error is raised when showErrors is set, else the
        /// result is null.
        /// </summary>
        public static object convertHtmltoRtf(Outlook._Application outlook, string html, bool showErrors, bool keepEmptyLines)
        {
            try
            {
                var lines = new HtmlToText().ConvertHtml(html).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                if (!keepEmptyLines)
                    lines = lines.Where(x => x.Trim().Length > 0).ToArray();
                var rtf = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Calibri;}}\f0\fs22 ");
                foreach (string line in lines)
                {
                    foreach (char c in line)
                    {
                        if (c == '\\' || c == '{' || c == '}')
                            rtf.Append('\\').Append(c);
                        else if (c > 127)
                            rtf.Append(@"\u").Append((short)c).Append('?');
                        else
                            rtf.Append(c);
                    }
                    rtf.Append("\\par\r\n");
                }
                rtf.Append('}');
                return Encoding.ASCII.GetBytes(rtf.ToString());
            }
            catch (Exception)
            {
                if (showErrors)
                    throw;
                return null;
            }
        }

        /// <summary>
        /// The text of an RTF body as HTML, a &lt;br&gt; for each paragraph. Font, colour and
        /// other header groups are skipped.
        /// </summary>
        public static string convertRtfToHtml(Outlook._Application outlook, object rtfBody)
        {
            var bytes = rtfBody as byte[];
            if (bytes == null || bytes.Length == 0)
                return "";
            string rtf = Encoding.GetEncoding(28591).GetString(bytes);
            var text = new StringBuilder();
            var skip = new Stack<bool>();
            bool skipping = false;
            for (int i = 0; i < rtf.Length; i++)
            {
                char c = rtf[i];
                if (c == '{')
                {
                    skip.Push(skipping);
                    if (i + 2 < rtf.Length && rtf[i + 1] == '\\' && rtf[i + 2] == '*')
                        skipping = true;
                }
                else if (c == '}')
                    skipping = skip.Count > 0 ? skip.Pop() : false;
                else if (c == '\\' && i + 1 < rtf.Length)
                {
                    char next = rtf[i + 1];
                    if (next == '\\' || next == '{' || next == '}')
                    {
                        if (!skipping) text.Append(next);
                        i++;
                    }
                    else if (next == '\'' && i + 3 < rtf.Length)
                    {
                        if (!skipping) text.Append((char)System.Convert.ToInt32(rtf.Substring(i + 2, 2), 16));
                        i += 3;
                    }
                    else
                    {
                        var word = Regex.Match(rtf.Substring(i + 1), @"^([a-zA-Z]+)(-?\d+)? ?");
                        if (!word.Success)
                        {
                            i++;
                            continue;
                        }
                        i += word.Length;
                        switch (word.Groups[1].Value)
                        {
                            case "fonttbl": case "colortbl": case "stylesheet": case "info": case "pict":
                                skipping = true;
                                break;
                            case "par": case "line":
                                if (!skipping) text.Append('\n');
                                break;
                            case "tab":
                                if (!skipping) text.Append('\t');
                                break;
                            case "u":
                                if (!skipping) text.Append((char)short.Parse(word.Groups[2].Value));
                                // The character after \uN is the fallback for readers without Unicode.
                                if (i + 1 < rtf.Length && rtf[i + 1] != '\\' && rtf[i + 1] != '{' && rtf[i + 1] != '}')
                                    i++;
                                break;
                        }
                    }
                }
                else if (!skipping && c != '\r' && c != '\n')
                    text.Append(c);
            }
            return WebUtility.HtmlEncode(text.ToString().TrimEnd('\n')).Replace("\n", "<br>");
        }
    }
}
