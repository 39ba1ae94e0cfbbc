using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;

namespace BlogWiki.Poc.Tests
{
    /// <summary>
    /// A signed-in visitor of the running example site (http://127.0.0.1:8080/, started by example/start.sh):
    /// GET pages and post a page's form back with its fields (hidden __VIEWSTATE, __EVENTVALIDATION, ...,
    /// text boxes, selected options) as a browser does, changing the ones given. Redirects are followed
    /// with the sign-in kept.
    /// </summary>
    public sealed class ExampleSiteClient : IDisposable
    {
        public const string BaseUrl = "http://127.0.0.1:8080";
        /// <summary>The example's sign-ins: kim is the portal's site admin.</summary>
        public const string Kim = @"BLOGWIKI\kim", Lee = @"BLOGWIKI\lee", Park = @"BLOGWIKI\park";

        private readonly HttpClient http;

        /// <summary>The last page's URL, status and HTML.</summary>
        public Uri Url { get; private set; }
        public HttpStatusCode Status { get; private set; }
        public string Html { get; private set; }

        /// <summary>How many redirects the last Get or PostBack followed.</summary>
        public int Redirects { get; private set; }

        /// <param name="login">e.g. BLOGWIKI\kim; null for an anonymous visitor</param>
        public ExampleSiteClient(string login)
        {
            http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = true });
            http.Timeout = TimeSpan.FromSeconds(120);
            if (login != null)
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":any-password")));
        }

        public string Get(string url)
        {
            return Send(new Uri(new Uri(BaseUrl), url), null);
        }

        /// <summary>Posts the last page's form back (to its action), with <paramref name="changes"/> over its current fields.</summary>
        public string PostBack(IDictionary<string, string> changes)
        {
            return Send(FormAction(), new FormUrlEncodedContent(FormFieldsWith(changes)));
        }

        /// <summary>
        /// A client callback from the last page, as WebForm_DoCallback sends it (the form's fields, __CALLBACKID,
        /// __CALLBACKPARAM; e.g. a TreeView loading a node's children). Returns the callback's result; like the
        /// browser's script, takes the __EVENTVALIDATION it brings into the page, which stays the last page.
        /// </summary>
        public string Callback(string uniqueId, string argument, IDictionary<string, string> changes)
        {
            Dictionary<string, string> fields = FormFieldsWith(changes);
            fields["__CALLBACKID"] = uniqueId;
            fields["__CALLBACKPARAM"] = argument;
            string text = http.PostAsync(FormAction(), new FormUrlEncodedContent(fields)).Result.Content.ReadAsStringAsync().Result;
            if (text.StartsWith("e")) throw new InvalidOperationException("callback error: " + text.Substring(1));
            int bar = text.IndexOf('|');
            int length = int.Parse(text.Substring(0, bar));
            if (length > 0)
                Html = Regex.Replace(Html, "(id=\"__EVENTVALIDATION\" value=\")[^\"]*", m => m.Groups[1].Value + text.Substring(bar + 1, length));
            return text.Substring(bar + 1 + length);
        }

        /// <summary>The last page's form fields, with <paramref name="changes"/> over them.</summary>
        private Dictionary<string, string> FormFieldsWith(IDictionary<string, string> changes)
        {
            Dictionary<string, string> fields = FormFields(Html);
            foreach (var change in changes)
                fields[change.Key] = change.Value;
            return fields;
        }

        /// <summary>Where the last page's form posts to: its action, else the page itself.</summary>
        private Uri FormAction()
        {
            Match action = Regex.Match(Html, "<form[^>]*\\baction=\"([^\"]*)\"", RegexOptions.IgnoreCase);
            return action.Success ? new Uri(Url, WebUtility.HtmlDecode(action.Groups[1].Value)) : Url;
        }

        /// <summary>The name of the form field whose id is given (ASP.NET names nested controls ctl00$...$Id).</summary>
        public string FieldName(string idSuffix)
        {
            Match m = Regex.Match(Html, "name=\"([^\"]*)\"\\s+(?:[^>]*\\s)?id=\"[^\"]*" + Regex.Escape(idSuffix) + "\"");
            if (!m.Success) throw new InvalidOperationException("no field with id ending " + idSuffix + " on " + Url);
            return m.Groups[1].Value;
        }

        private string Send(Uri url, HttpContent form)
        {
            for (int hops = 0; ; hops++)
            {
                HttpResponseMessage response = form == null ? http.GetAsync(url).Result : http.PostAsync(url, form).Result;
                Url = url;
                Status = response.StatusCode;
                Html = response.Content.ReadAsStringAsync().Result;
                Redirects = hops;
                int code = (int)response.StatusCode;
                if (code < 300 || code >= 400 || response.Headers.Location == null || hops >= 5)
                    return Html;
                url = new Uri(url, response.Headers.Location);
                form = null; // a redirect after a post is followed with GET
            }
        }

        /// <summary>An input tag, whose quoted attribute values may hold ">" (Mono writes a text box's "A>B" as it is).</summary>
        public const string InputTag = "<input\\b(?:\"[^\"]*\"|[^\">])*>";

        /// <summary>The fields a browser would post: inputs with a name (not buttons or unchecked boxes), text areas, selects.</summary>
        public static Dictionary<string, string> FormFields(string html)
        {
            var fields = new Dictionary<string, string>();
            foreach (Match input in Regex.Matches(html, InputTag, RegexOptions.IgnoreCase))
            {
                string name = Attribute(input.Value, "name");
                string type = (Attribute(input.Value, "type") ?? "text").ToLowerInvariant();
                if (name == null || type == "submit" || type == "button" || type == "image" || type == "reset") continue;
                if ((type == "checkbox" || type == "radio") && Attribute(input.Value, "checked") == null) continue;
                fields[name] = Attribute(input.Value, "value") ?? (type == "checkbox" ? "on" : "");
            }
            foreach (Match area in Regex.Matches(html, "<textarea\\b([^>]*)>(.*?)</textarea>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                string name = Attribute(area.Groups[1].Value, "name");
                if (name != null) fields[name] = WebUtility.HtmlDecode(area.Groups[2].Value);
            }
            foreach (Match select in Regex.Matches(html, "<select\\b([^>]*)>(.*?)</select>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                string name = Attribute(select.Groups[1].Value, "name");
                MatchCollection options = Regex.Matches(select.Groups[2].Value, "<option\\b[^>]*>", RegexOptions.IgnoreCase);
                if (name == null || options.Count == 0) continue;
                string value = Attribute(options[0].Value, "value");
                foreach (Match option in options)
                    if (Attribute(option.Value, "selected") != null) value = Attribute(option.Value, "value");
                fields[name] = value ?? "";
            }
            return fields;
        }

        private static string Attribute(string tag, string name)
        {
            Match m = Regex.Match(tag, "\\s" + name + "(?:\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s>]+)))?", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            string value = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
            return WebUtility.HtmlDecode(value);
        }

        public void Dispose()
        {
            http.Dispose();
        }
    }
}
