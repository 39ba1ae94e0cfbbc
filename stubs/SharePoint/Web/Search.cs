// Stand-in for SharePoint Server: enterprise search's SQL query syntax (FullTextSqlQuery) evaluated
// over the documents the host puts in this process's index (SearchIndex, stand-in only).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Office.Server;

namespace Microsoft.Office.Server.Search.Query
{
    /// <summary>
    /// Runs SharePoint search SQL entirely in this process: SearchIndex holds the documents the
    /// host adds, SqlQueryParser turns QueryText into a filter, keywords, columns and sort order,
    /// and Execute filters, ranks, sorts and pages a snapshot into a ResultTable. Unlike
    /// SharePoint, nothing goes to a search service, so only documents added through SearchIndex
    /// can be found.
    /// </summary>
    [Flags]
    public enum ResultType
    {
        None = 0,
        /// <summary>
        /// Only RelevantResults is defined here, whereas SharePoint also has other result types
        /// such as HighConfidenceResults and SpecialTermResults.
        /// </summary>
        RelevantResults = 1
    }

    public enum KeywordInclusion
    {
        AllKeywords = 0,
        AnyKeyword = 1
    }

    public enum QueryAuthenticationType
    {
        NtAuthenticatedQuery = 0,
        PluggableAuthenticatedQuery = 1
    }

    public class QueryMalformedException : Exception
    {
        public QueryMalformedException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Stand-in only: the crawled documents, each a set of managed properties (names case-insensitive;
    /// a multi-valued property is a string[]).
    /// </summary>
    public static class SearchIndex
    {
        private static readonly List<Dictionary<string, object>> documents = new List<Dictionary<string, object>>();

        public static void Add(IDictionary<string, object> properties)
        {
            if (properties == null) throw new ArgumentNullException("properties");
            var doc = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in properties)
            {
                object v = p.Value;
                if (v is IEnumerable && !(v is string) && !(v is string[]))
                    v = ((IEnumerable)v).Cast<object>().Select(o => Convert.ToString(o, CultureInfo.InvariantCulture)).ToArray();
                doc[p.Key] = v;
            }
            lock (documents) documents.Add(doc);
        }

        public static void Clear()
        {
            lock (documents) documents.Clear();
        }

        internal static List<Dictionary<string, object>> Snapshot()
        {
            lock (documents) return new List<Dictionary<string, object>>(documents);
        }
    }

    /// <summary>
    /// A query in SharePoint search's SQL syntax: SELECT columns FROM Scope() WHERE conditions joined by
    /// AND / OR (FREETEXT, CONTAINS, =, LIKE) ORDER BY columns (Rank = keyword hits).
    /// </summary>
    public class FullTextSqlQuery
    {
        public FullTextSqlQuery(ServerContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            RowLimit = 100;
        }

        public string QueryText { get; set; }
        public ResultType ResultTypes { get; set; }
        /// <summary>
        /// EnableStemming, Culture, HighlightedSentenceCount and AuthenticationType are stored but
        /// never read, so they change no result here, unlike SharePoint, where stemming and culture
        /// affect which words match.
        /// </summary>
        public bool EnableStemming { get; set; }
        /// <summary>Drops a document whose properties all equal those of one already returned.</summary>
        public bool TrimDuplicates { get; set; }
        public int RowLimit { get; set; }
        public int StartRow { get; set; }
        public CultureInfo Culture { get; set; }
        public KeywordInclusion KeywordInclusion { get; set; }
        public int HighlightedSentenceCount { get; set; }
        public QueryAuthenticationType AuthenticationType { get; set; }

        public ResultTableCollection Execute()
        {
            var results = new ResultTableCollection();
            if ((ResultTypes & ResultType.RelevantResults) == 0) return results;

            var parsed = new SqlQueryParser(QueryText, KeywordInclusion).Parse();
            var matches = new List<KeyValuePair<Dictionary<string, object>, int>>();
            var seen = new HashSet<string>();
            foreach (var doc in SearchIndex.Snapshot())
            {
                if (parsed.Where != null && !parsed.Where(doc)) continue;
                // A duplicate here is only a document whose every property and value equals an
                // earlier match's (key case ignored); SharePoint instead trims near-duplicate
                // content.
                if (TrimDuplicates && !seen.Add(Signature(doc))) continue;
                // Rank is the sum of case-insensitive substring hits of every FREETEXT word across
                // string properties, not SharePoint's relevance score; a query without FREETEXT
                // gives every row Rank 0.
                matches.Add(new KeyValuePair<Dictionary<string, object>, int>(doc, parsed.Keywords.Sum(k => Hits(doc, k))));
            }

            IEnumerable<KeyValuePair<Dictionary<string, object>, int>> ordered = matches;
            IOrderedEnumerable<KeyValuePair<Dictionary<string, object>, int>> sorted = null;
            foreach (var order in parsed.OrderBy)
            {
                string column = order.Key;
                Func<KeyValuePair<Dictionary<string, object>, int>, object> key = m => ValueOf(m.Key, m.Value, column);
                if (sorted == null)
                    sorted = order.Value ? matches.OrderByDescending(key, ValueComparer.Instance) : matches.OrderBy(key, ValueComparer.Instance);
                else
                    sorted = order.Value ? sorted.ThenByDescending(key, ValueComparer.Instance) : sorted.ThenBy(key, ValueComparer.Instance);
            }
            if (sorted != null) ordered = sorted;

            var rows = ordered.Skip(Math.Max(StartRow, 0)).Take(Math.Max(RowLimit, 0))
                .Select(m => parsed.Columns.Select(c => ValueOf(m.Key, m.Value, c)).ToArray()).ToList();
            results.Add(ResultType.RelevantResults, new ResultTable(parsed.Columns, rows, matches.Count));
            return results;
        }

        private static object ValueOf(Dictionary<string, object> doc, int rank, string column)
        {
            if (string.Equals(column, "Rank", StringComparison.OrdinalIgnoreCase)) return rank;
            object v;
            return doc.TryGetValue(column, out v) ? v : null;
        }

        private static string Signature(Dictionary<string, object> doc)
        {
            var sb = new StringBuilder();
            foreach (var p in doc.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                sb.Append(p.Key.ToLowerInvariant()).Append('\u0001').Append(string.Join("\u0002", Texts(p.Value))).Append('\u0003');
            return sb.ToString();
        }

        /// <summary>The text of a property value: one string, or each value of a multi-valued property.</summary>
        internal static IEnumerable<string> Texts(object value)
        {
            if (value == null) return new string[0];
            if (value is string[]) return (string[])value;
            if (value is DateTime) return new[] { ((DateTime)value).ToString("s", CultureInfo.InvariantCulture) };
            return new[] { Convert.ToString(value, CultureInfo.InvariantCulture) };
        }

        /// <summary>Times the word occurs in the document's string properties, case-insensitive.</summary>
        internal static int Hits(Dictionary<string, object> doc, string word)
        {
            int hits = 0;
            foreach (object value in doc.Values)
            {
                if (!(value is string) && !(value is string[])) continue;
                foreach (string text in Texts(value))
                    for (int i = text.IndexOf(word, StringComparison.OrdinalIgnoreCase); i >= 0;
                         i = text.IndexOf(word, i + word.Length, StringComparison.OrdinalIgnoreCase))
                        hits++;
            }
            return hits;
        }

        private class ValueComparer : IComparer<object>
        {
            public static readonly ValueComparer Instance = new ValueComparer();

            public int Compare(object x, object y)
            {
                if (x == null || y == null) return x == null ? (y == null ? 0 : -1) : 1;
                if (x.GetType() == y.GetType() && x is IComparable && !(x is string))
                    return ((IComparable)x).CompareTo(y);
                return string.Compare(string.Join(";", Texts(x)), string.Join(";", Texts(y)), StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>Parses SharePoint search SQL into a filter, the FREETEXT keywords, columns and order.</summary>
    internal class SqlQueryParser
    {
        internal class Parsed
        {
            public List<string> Columns = new List<string>();
            public Func<Dictionary<string, object>, bool> Where;
            public List<string> Keywords = new List<string>();
            public List<KeyValuePair<string, bool>> OrderBy = new List<KeyValuePair<string, bool>>(); // column, descending
        }

        private static readonly Regex TokenPattern = new Regex(
            @"\s*(?:(?<str>'(?:[^']|'')*')|(?<id>""[^""]+""|[A-Za-z_][A-Za-z0-9_\-\.]*)|(?<sym>[(),=*])|(?<bad>\S))",
            RegexOptions.Compiled);

        private static readonly Regex LookupPattern = new Regex(@"^\d+;#", RegexOptions.Compiled);

        private readonly List<string> tokens = new List<string>();
        private readonly KeywordInclusion inclusion;
        private readonly Parsed parsed = new Parsed();
        private int pos;

        public SqlQueryParser(string text, KeywordInclusion inclusion)
        {
            if (string.IsNullOrWhiteSpace(text)) throw new QueryMalformedException("The query text is empty.");
            this.inclusion = inclusion;
            foreach (Match m in TokenPattern.Matches(text))
            {
                if (m.Groups["bad"].Success) throw new QueryMalformedException("Unexpected character '" + m.Groups["bad"].Value + "' in the query.");
                tokens.Add(m.Value.Trim());
            }
        }

        public Parsed Parse()
        {
            Expect("SELECT");
            do parsed.Columns.Add(Identifier()); while (Accept(","));
            Expect("FROM");
            Expect("SCOPE"); Expect("("); Expect(")");
            if (Accept("WHERE")) parsed.Where = Or();
            if (Accept("ORDER"))
            {
                Expect("BY");
                do
                {
                    string column = Identifier();
                    bool descending = Accept("DESC");
                    if (!descending) Accept("ASC");
                    parsed.OrderBy.Add(new KeyValuePair<string, bool>(column, descending));
                } while (Accept(","));
            }
            if (pos < tokens.Count) throw new QueryMalformedException("Unexpected '" + tokens[pos] + "' in the query.");
            return parsed;
        }

        private Func<Dictionary<string, object>, bool> Or()
        {
            var left = And();
            while (Accept("OR"))
            {
                var l = left; var r = And();
                left = d => l(d) || r(d);
            }
            return left;
        }

        private Func<Dictionary<string, object>, bool> And()
        {
            var left = Condition();
            while (Accept("AND"))
            {
                var l = left; var r = Condition();
                left = d => l(d) && r(d);
            }
            return left;
        }

        private Func<Dictionary<string, object>, bool> Condition()
        {
            if (Accept("("))
            {
                var inner = Or();
                Expect(")");
                return inner;
            }
            if (Accept("FREETEXT"))
            {
                Expect("(");
                string property = Accept("*") ? "*" : Identifier();
                Expect(",");
                string words = Literal().Replace("\"", " ");
                Expect(")");
                var list = words.Split(new[] { ' ', '\t', '\r', '\n', '\u3000' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                parsed.Keywords.AddRange(list);
                bool all = inclusion == KeywordInclusion.AllKeywords;
                bool anyProperty = property == "*" || property.Equals("defaultproperties", StringComparison.OrdinalIgnoreCase);
                Func<Dictionary<string, object>, string, bool> found = anyProperty
                    ? (Func<Dictionary<string, object>, string, bool>)((d, w) => FullTextSqlQuery.Hits(d, w) > 0)
                    : (d, w) => Texts(d, property).Any(t => t.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
                return d => list.Count > 0 && (all ? list.All(w => found(d, w)) : list.Any(w => found(d, w)));
            }
            if (Accept("CONTAINS"))
            {
                Expect("(");
                string property = Identifier();
                Expect(",");
                string value = Literal().Trim().Trim('"');
                Expect(")");
                // The whole literal, outer double quotes removed, is one case-insensitive
                // substring, so SharePoint's CONTAINS operators such as wildcards, NEAR or AND
                // inside the literal are searched for as plain text.
                return d => value.Length > 0 && Texts(d, property).Any(t => t.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            string name = Identifier();
            if (Accept("="))
            {
                string value = Literal();
                return d => Texts(d, name).Any(t => string.Equals(t, value, StringComparison.OrdinalIgnoreCase));
            }
            if (Accept("LIKE"))
            {
                string pattern = Literal();
                var like = new Regex("^" + string.Join(".*", pattern.Split('%').Select(Regex.Escape)) + "$",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
                return d => Texts(d, name).Any(t => like.IsMatch(t));
            }
            throw new QueryMalformedException("Expected a condition on " + name + ".");
        }

        private static IEnumerable<string> Texts(Dictionary<string, object> doc, string property)
        {
            object v;
            return doc.TryGetValue(property, out v) ? FullTextSqlQuery.Texts(v).SelectMany(Names) : new string[0];
        }

        /// <summary>A multi-valued lookup "id;#name;#id;#name" is matched through each of its names.</summary>
        private static IEnumerable<string> Names(string text)
        {
            return LookupPattern.IsMatch(text) ? text.Split(new[] { ";#" }, StringSplitOptions.None).Where((t, i) => i % 2 == 1) : new[] { text };
        }

        private bool Accept(string token)
        {
            if (pos < tokens.Count && string.Equals(tokens[pos], token, StringComparison.OrdinalIgnoreCase))
            {
                pos++;
                return true;
            }
            return false;
        }

        private void Expect(string token)
        {
            if (!Accept(token))
                throw new QueryMalformedException("Expected " + token + (pos < tokens.Count ? " at '" + tokens[pos] + "'." : " at the end of the query."));
        }

        private string Identifier()
        {
            if (pos >= tokens.Count || !(char.IsLetter(tokens[pos][0]) || tokens[pos][0] == '_' || tokens[pos][0] == '"'))
                throw new QueryMalformedException("Expected a property name" + (pos < tokens.Count ? " at '" + tokens[pos] + "'." : "."));
            return tokens[pos++].Trim('"');
        }

        private string Literal()
        {
            if (pos >= tokens.Count || tokens[pos][0] != '\'')
                throw new QueryMalformedException("Expected a quoted value" + (pos < tokens.Count ? " at '" + tokens[pos] + "'." : "."));
            string t = tokens[pos++];
            return t.Substring(1, t.Length - 2).Replace("''", "'");
        }
    }

    /// <summary>The tables of a query's results, by result type.</summary>
    public class ResultTableCollection
    {
        private readonly Dictionary<ResultType, ResultTable> tables = new Dictionary<ResultType, ResultTable>();

        internal void Add(ResultType type, ResultTable table)
        {
            tables[type] = table;
        }

        public ResultTable this[ResultType type]
        {
            get
            {
                ResultTable table;
                if (!tables.TryGetValue(type, out table))
                    throw new KeyNotFoundException("The query did not ask for " + type + ".");
                return table;
            }
        }
    }

    /// <summary>
    /// One page of results (RowLimit rows from StartRow), read row by row; TotalRows counts every match.
    /// Columns are the SELECT list, read by name in any case; a document without the property gives null.
    /// </summary>
    public class ResultTable
    {
        private readonly List<string> columns;
        private readonly List<object[]> rows;
        private readonly int totalRows;
        private int current = -1;

        internal ResultTable(List<string> columns, List<object[]> rows, int totalRows)
        {
            this.columns = columns;
            this.rows = rows;
            this.totalRows = totalRows;
        }

        public int TotalRows
        {
            get { return totalRows; }
        }

        public bool Read()
        {
            if (current < rows.Count) current++;
            return current < rows.Count;
        }

        public object this[string name]
        {
            get
            {
                if (current < 0 || current >= rows.Count) throw new InvalidOperationException("There is no current row; call Read() first.");
                int index = columns.FindIndex(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase));
                if (index < 0) throw new IndexOutOfRangeException(name);
                return rows[current][index];
            }
        }
    }
}
