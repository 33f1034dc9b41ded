using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Pribedex.PrintableCal.Common
{
    /// <summary>
    /// Turns an HTML document or fragment, such as the body of a calendar event, into plain text:
    /// the head, styles, scripts and comments are dropped, block elements and line breaks become line
    /// breaks, list items get a "- " (or "1. " in a numbered list), table cells are parted by a space,
    /// white space collapses as a browser shows it (except inside pre), and character references are
    /// decoded. Lines end in "\n" and lose their trailing spaces, and more than one empty line in a row
    /// becomes one.
    /// </summary>
    public class HtmlToText
    {
        private static readonly Regex Hidden = new Regex(
            @"<!--[\s\S]*?-->|<!\[CDATA\[[\s\S]*?\]\]>|<![^>]*>|<\?[^>]*>|<(head|style|script|title|template)\b[^>]*>[\s\S]*?</\1\s*>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex Tag = new Regex(
            @"<(/?)([a-zA-Z][a-zA-Z0-9:-]*)((?:[^>""']|""[^""]*""|'[^']*')*)>",
            RegexOptions.Compiled);

        private static readonly HashSet<string> Blocks = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "address", "article", "aside", "blockquote", "body", "center", "dd", "div", "dl", "dt", "fieldset",
            "figcaption", "figure", "footer", "form", "h1", "h2", "h3", "h4", "h5", "h6", "header", "hr", "html",
            "li", "main", "nav", "ol", "p", "pre", "section", "table", "tbody", "tfoot", "thead", "tr", "ul"
        };

        public string ConvertHtml(string html)
        {
            if (string.IsNullOrEmpty(html))
                return string.Empty;

            var text = new StringBuilder();
            var lists = new Stack<int>(); // per open list: 0 for a bulleted one, else the next number
            int preDepth = 0;
            int position = 0;
            string source = Hidden.Replace(html, "");

            foreach (Match tag in Tag.Matches(source))
            {
                AppendText(text, source.Substring(position, tag.Index - position), preDepth > 0);
                position = tag.Index + tag.Length;

                bool closing = tag.Groups[1].Length > 0;
                string name = tag.Groups[2].Value.ToLowerInvariant();
                if (name == "br")
                {
                    TrimEndSpaces(text);
                    text.Append('\n');
                    continue;
                }
                if (name == "td" || name == "th")
                {
                    if (!closing && text.Length > 0 && text[text.Length - 1] != '\n' && text[text.Length - 1] != ' ')
                        text.Append(' ');
                    continue;
                }
                if (!Blocks.Contains(name))
                    continue;

                EndLine(text);
                if (name == "pre")
                    preDepth = Math.Max(0, preDepth + (closing ? -1 : 1));
                else if (name == "ul" || name == "ol")
                {
                    if (closing) { if (lists.Count > 0) lists.Pop(); }
                    else lists.Push(name == "ol" ? 1 : 0);
                }
                else if (name == "li" && !closing)
                {
                    int next = lists.Count > 0 ? lists.Pop() : 0;
                    text.Append(new string(' ', 2 * Math.Max(0, lists.Count))); // nested lists are indented
                    text.Append(next > 0 ? next + ". " : "- ");
                    lists.Push(next > 0 ? next + 1 : 0);
                }
            }
            AppendText(text, source.Substring(position), preDepth > 0);

            return Tidy(text.ToString());
        }

        /// <summary>Appends the decoded text of a run between tags; outside pre, white space collapses to one space.</summary>
        private static void AppendText(StringBuilder text, string run, bool preformatted)
        {
            if (run.Length == 0)
                return;
            string decoded = WebUtility.HtmlDecode(run);
            if (preformatted)
            {
                text.Append(decoded.Replace("\r\n", "\n").Replace('\r', '\n'));
                return;
            }
            foreach (char c in decoded)
            {
                if (c == ' ' || c == '\t' || c == '\n' || c == '\r' || c == '\f')
                {
                    if (text.Length > 0 && text[text.Length - 1] != ' ' && text[text.Length - 1] != '\n')
                        text.Append(' ');
                }
                else
                {
                    text.Append(c);
                }
            }
        }

        /// <summary>Starts a new line unless the text is empty or already at the start of one.</summary>
        private static void EndLine(StringBuilder text)
        {
            TrimEndSpaces(text);
            if (text.Length > 0 && text[text.Length - 1] != '\n')
                text.Append('\n');
        }

        private static void TrimEndSpaces(StringBuilder text)
        {
            int end = text.Length;
            while (end > 0 && text[end - 1] == ' ')
                end--;
            text.Length = end;
        }

        /// <summary>Non-breaking spaces become spaces, lines lose trailing spaces, and runs of empty lines become one.</summary>
        private static string Tidy(string text)
        {
            var result = new StringBuilder();
            int emptyLines = 0;
            foreach (string rawLine in text.Replace('\u00A0', ' ').Split('\n'))
            {
                string line = rawLine.TrimEnd();
                if (line.Length == 0)
                {
                    emptyLines++;
                    continue;
                }
                if (result.Length > 0)
                    result.Append(emptyLines > 0 ? "\n\n" : "\n");
                result.Append(line);
                emptyLines = 0;
            }
            return result.ToString();
        }
    }
}
