/*
 * Decides whether a value passes the search box. The constructor parses the text once into either
 * an unescaped literal or an anchored, case-insensitive regular expression, and Matches uses
 * whichever was built. The static helpers share IsEscape, so escaped characters are treated the
 * same way when detecting, unescaping and translating.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace PropertyManagerAddIn
{
    /// <summary>
    /// Matches a search-box text against a value.
    ///
    /// A box with no wildcard keeps the ordinary "contains" meaning; '~' escapes
    /// a following '*', '?' or '~' and yields the literal.  With a wildcard the
    /// whole value must match the pattern.
    /// </summary>
    public sealed class FilterSearch
    {
        readonly string m_Text;
        readonly string m_Literal;
        readonly Regex m_Regex;

        public FilterSearch(string text)
        {
            m_Text = text ?? string.Empty;
            if (HasWildcard(m_Text))
            {
                // Example: "b*t" becomes ^b.*t$, so it matches "Bolt" but not "Bolts"; Singleline
                // lets * also span line breaks inside a value.
                m_Regex = new Regex(ToRegex(m_Text),
                    RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
            }
            else
            {
                // Without a wildcard, "~*" becomes "*" and is searched as a substring.
                m_Literal = Unescape(m_Text);
            }
        }

        public bool IsEmpty => m_Text.Length == 0;

        public bool Matches(string value)
        {
            // An empty or null search text lets every value through, including null values.
            if (IsEmpty) { return true; }
            value = value ?? string.Empty;
            if (m_Regex == null)
            {
                return value.IndexOf(m_Literal, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            return m_Regex.IsMatch(value);
        }

        static string Unescape(string text)
        {
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                // Drops the tilde and appends the escaped character; a lone trailing tilde, or one
                // before any other character, stays as typed.
                if (IsEscape(text, i)) { i++; }
                sb.Append(text[i]);
            }
            return sb.ToString();
        }

        static bool IsEscape(string text, int i)
        {
            return text[i] == '~' && i + 1 < text.Length
                && (text[i + 1] == '*' || text[i + 1] == '?' || text[i + 1] == '~');
        }

        static bool HasWildcard(string text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                if (IsEscape(text, i)) { i++; continue; }
                if (text[i] == '*' || text[i] == '?') { return true; }
            }
            return false;
        }

        static string ToRegex(string pattern)
        {
            var sb = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                if (IsEscape(pattern, i))
                {
                    // The escaped character is regex-escaped and the index moves past it, so "a~?"
                    // gives ^a\?$.
                    sb.Append(Regex.Escape(pattern[++i].ToString()));
                    continue;
                }
                if (c == '*') { sb.Append(".*"); continue; }
                if (c == '?') { sb.Append('.'); continue; }
                sb.Append(Regex.Escape(c.ToString()));
            }
            return sb.Append('$').ToString();
        }
    }
}
