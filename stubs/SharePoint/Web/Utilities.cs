// Stand-in for SharePoint Server: the encoding helpers of Microsoft.SharePoint.Utilities.
using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.SharePoint.Utilities
{
    public static class SPEncode
    {
        /// <summary>Encodes &amp; &lt; &gt; " and ' as entities; other characters are kept.</summary>
        public static string HtmlEncode(string str)
        {
            return SPHttpUtility.HtmlEncode(str);
        }

        public static string HtmlDecode(string str)
        {
            return str == null ? null : WebUtility.HtmlDecode(str);
        }

        /// <summary>Percent-encodes the UTF-8 bytes of every character but letters, digits and - _ . ~ (a space is %20).</summary>
        public static string UrlEncode(string str)
        {
            if (str == null) return null;
            StringBuilder sb = new StringBuilder(str.Length * 2);
            foreach (byte b in Encoding.UTF8.GetBytes(str))
            {
                char c = (char)b;
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.' || c == '~')
                    sb.Append(c);
                else
                    sb.Append('%').Append(b.ToString("X2"));
            }
            return sb.ToString();
        }
    }

    public static class SPHttpUtility
    {
        public static string HtmlEncode(string str)
        {
            if (str == null) return null;
            StringBuilder sb = new StringBuilder(str.Length + 16);
            foreach (char c in str)
            {
                switch (c)
                {
                    case '&': sb.Append("&amp;"); break;
                    case '<': sb.Append("&lt;"); break;
                    case '>': sb.Append("&gt;"); break;
                    case '"': sb.Append("&quot;"); break;
                    case '\'': sb.Append("&#39;"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Makes the text safe inside a JavaScript string literal in either quote, also inside a
        /// script block (&lt; &gt; &amp; and control characters become \uXXXX).
        /// </summary>
        public static string EcmaScriptStringLiteralEncode(string str)
        {
            if (str == null) return string.Empty;
            StringBuilder sb = new StringBuilder(str.Length + 16);
            foreach (char c in str)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\'': sb.Append("\\'"); break;
                    case '"': sb.Append("\\\""); break;
                    default:
                        if (c < 0x20 || c == '<' || c == '>' || c == '&' || c == '\u2028' || c == '\u2029')
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else
                            sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        private static readonly Regex ScriptOrStyle = new Regex(@"<(script|style)\b[^>]*>.*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex LineBreak = new Regex(@"<br\b[^>]*>|</(p|div|li|tr|h[1-6])\s*>", RegexOptions.IgnoreCase);
        private static readonly Regex Tag = new Regex(@"<[^>]*>");

        /// <summary>
        /// Plain text of simple HTML: tags dropped (line breaks and block ends become new lines),
        /// entities decoded, cut to maxLength characters (a negative maxLength keeps it all).
        /// </summary>
        public static string ConvertSimpleHtmlToText(string html, int maxLength)
        {
            if (string.IsNullOrEmpty(html)) return string.Empty;
            string text = ScriptOrStyle.Replace(html, string.Empty);
            text = LineBreak.Replace(text, "\n");
            text = Tag.Replace(text, string.Empty);
            text = WebUtility.HtmlDecode(text).Trim();
            if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            return text;
        }
    }
}
