using System.Text.RegularExpressions;

namespace BlogWiki.Poc.WebParts
{
    /// <summary>
    /// Match evaluator for the HTML tags of a wiki body: keeps the link tags that ProcessWikiLinks
    /// makes and drops every other tag.
    /// </summary>
    public class MatchEval
    {
        private static readonly Regex LinkTag = new Regex(@"^<\s*/?\s*a(\s|>)", RegexOptions.IgnoreCase);

        public string ReplaceMatchEval(Match m)
        {
            return LinkTag.IsMatch(m.Value) ? m.Value : string.Empty;
        }
    }
}
