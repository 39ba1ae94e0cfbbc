/*
 * Drives the example site's wiki category pages as a browser's scripts would: postbacks with
 * __EVENTTARGET and __EVENTARGUMENT for tree selection and expansion, form fields for adds, saves
 * and deletes, and TreeView callbacks that load a node's children. The manager tests keep one
 * state dictionary across calls, because expanding by callback changes the tree's hidden expand
 * and populated flags only in the page, and later postbacks must carry them. Nodes keys a tree's
 * node texts by index path such as "0_1_0", where the first number is the top node, and Links keys
 * the results page's category links by their unescaped category path. Data changed by a test is
 * put back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;
using static BlogWiki.Poc.Tests.ExampleSiteClient;

namespace BlogWiki.Poc.Tests
{
    /// <summary>Wiki categories in the example site: the field's edit form, picker, admin page, results page, WikiTree
    /// and the WikiCategory web part. Tests that change the category tree or an item restore it.</summary>
    public class WikiCategoryTests
    {
        /// <summary>
        /// The category pages under WikiPortal; Find takes a URI-escaped category path as its key.
        /// </summary>
        const string Layouts = "/WikiPortal/_layouts/WikiCategory/";
        const string Find = Layouts + "FindWikiCategory.aspx?key=";
        const string NoContents = "이 분류에 등록된 위키가 없습니다.";
        /// <summary>
        /// The TreeView's id on the picker and manager pages, also posted as __EVENTTARGET to
        /// select a node.
        /// </summary>
        const string Tree = "tvCategory";

        [Fact]
        public void EditForm_ShowsTheControlAndSavesThroughValidation()
        {
            using (var kim = new ExampleSiteClient(Kim))
            {
                kim.Get("/WikiPortal/Wiki Pages/세계사 개요.aspx");
                // The page's edit-properties link holds the edit form's URL HTML-encoded in the
                // attribute, so it is decoded before the Get.
                string form = WebUtility.HtmlDecode(Regex.Match(kim.Html, "class=\"edit-properties\" href=\"([^\"]*)\"").Groups[1].Value);
                kim.Get(form);
                // The text box's id is taken from the script setMyValue uses to fill it, so the
                // test finds the field the picker writes to without knowing its generated id.
                string box = Regex.Match(kim.Html, "getElementById\\(\"([^\"]*)\"\\)\\.value = v;").Groups[1].Value; // setMyValue fills it
                Assert.Equal("인문학>역사학", InputValue(kim.Html, box));
                Assert.Contains("onclick=\"return OpenWikiCategory();\"", kim.Html);
                Assert.Contains("window.open(\"http://127.0.0.1:8080" + Layouts + "wikicategory.aspx?ctrlid=" + box + "\"", kim.Html);
                try
                {
                    // An empty value must fail the required-field check and leave the stored
                    // category unchanged, as the fresh Get of the form shows.
                    Post(kim, kim.FieldName(box), "", "Save", "저장");
                    Assert.Contains("You must specify a value for this required field.", kim.Html);
                    Assert.Equal("인문학>역사학", InputValue(kim.Get(form), box));

                    Post(kim, kim.FieldName(box), "인문학>언어학", "Save", "저장"); // as the picker hands it over
                    Assert.Contains("저장했습니다.", kim.Html);
                    Assert.Equal("인문학>언어학", InputValue(kim.Get(form), box));
                }
                finally
                {
                    // Puts the page's original category back whatever failed above.
                    Post(kim, kim.FieldName(box), "인문학>역사학", "Save", "저장");
                }
            }
        }

        [Fact]
        public void Picker_LoadsLevelsOnExpandAndHandsTheFullPathToTheOpener()
        {
            using (var kim = new ExampleSiteClient(Kim))
            {
                // ctrlid names the opener's control the picker will fill.
                kim.Get(Layouts + "wikicategory.aspx?ctrlid=WikiCategory_ctl00");
                // At first only two levels are rendered; deeper nodes wait for an expand.
                Assert.Equal(new[] { "인문학", "언어학", "역사학", "과학기술", "컴퓨터" }, Nodes(kim.Html, Tree).Values);
                var state = new Dictionary<string, string>();
                // Expanding node 0_0 fetches its children by callback, here a single node.
                Assert.Equal(new[] { "한국어" }, Nodes(Expand(kim, Tree, "0_0", state), Tree).Values);
                // Selecting 0_0_0 posts back with state, whose flags tell the server that node was
                // loaded; the page then shows the full path joined by ">" in both the hidden value
                // and the visible box.
                Select(kim, "0_0_0", state);
                Assert.Equal("인문학>언어학>한국어", InputValue(kim.Html, "currentSelectedValue"));
                Assert.Equal("인문학>언어학>한국어", InputValue(kim.Html, "txtCurSelected"));
                Assert.Contains("onclick=\"javascript:insertCategoryValue();", kim.Html);
                // insertCategoryValue hands the hidden field's value to opener.setMyValue, the
                // function that fills the edit form's box; the rendered script has a newline and
                // two spaces between the two statements.
                Assert.Contains("document.getElementById('currentSelectedValue').value;\n  opener.setMyValue(valCategory);", kim.Html);
            }
        }

        [Fact]
        public void Results_ShowThePagesOfAPathAndItsNavigation()
        {
            using (var lee = new ExampleSiteClient(Lee))
            {
                var links = Links(lee, "인문학>언어학");
                // The page of this path is a heading link, a summary paragraph of at least twenty
                // characters after its opening word, and the author in a span.
                Assert.Matches("<a href=\"/WikiPortal/Wiki Pages/언어학 입문.aspx\">언어학 입문</a></h3>\\s*<p>언어학은 .{20,}</p>\\s*<span[^>]*>김민준<", lee.Html);
                Assert.DoesNotContain("한국어 문법", lee.Html); // a page of a sub-category; links: parent, siblings, child
                Assert.Equal(new[] { "인문학", "인문학>언어학", "인문학>역사학", "인문학>언어학>한국어" }, links.Keys);

                Assert.Equal(new[] { "인문학", "과학기술", "과학기술>컴퓨터" }, Links(lee, "과학기술").Keys); // no parent
                Assert.Contains(NoContents, lee.Html);
                // An unknown path yields no category links and the empty-category notice.
                Assert.Empty(Links(lee, "인문학>없는 분류"));
                Assert.Contains(NoContents, lee.Html);
            }
        }

        [Fact]
        public void Results_KeyWithBothQuoteKinds_IsLookedUpAsText()
        {
            using (var lee = new ExampleSiteClient(Lee))
            {
                // A key holding both a single and a double quote is looked up as plain text: it
                // finds nothing and shows the notice rather than an error page.
                Assert.Empty(Links(lee, "인문학>언'어\"학"));
                Assert.Contains(NoContents, lee.Html);
            }
        }

        [Fact]
        public void Manager_AddsSavesRestoresAndDeletesCategories()
        {
            using (var kim = new ExampleSiteClient(Kim))
            using (var lee = new ExampleSiteClient(Lee))
            {
                try
                {
                    kim.Get(Layouts + "WikiCategoryMng.aspx"); // no branch expanded
                    var state = new Dictionary<string, string>();
                    // With no node selected, the new category goes under the root, at path 0_2
                    // after the two existing top nodes.
                    state["txtAdd"] = "Temp";
                    state["btnAdd"] = "추가";
                    Assert.Equal("Temp", Nodes(kim.PostBack(state), Tree)["0_2"]); // under the root
                    // Selecting the new node makes the next add go under it, at 0_2_0; an empty
                    // state suffices since nothing is expanded.
                    Select(kim, "0_2", new Dictionary<string, string>());
                    Assert.Equal("Sub", Nodes(Post(kim, "txtAdd", "Sub", "btnAdd", "추가"), Tree)["0_2_0"]);
                    // After the save, the results page read by lee links the top categories, Temp
                    // and its child.
                    Post(kim, "btnSave", "저장");
                    Assert.Equal(new[] { "인문학", "과학기술", "Temp", "Temp>Sub" }, Links(lee, "Temp").Keys);
                    Assert.Contains("인문학>언어학>한국어", Links(lee, "인문학>언어학").Keys);  // kept, though never expanded

                    // Dropped is added but never saved; Restore re-renders the saved tree with
                    // only the root's children, so Dropped is gone and Temp is back, collapsed.
                    Assert.Contains("Dropped", Nodes(Post(kim, "txtAdd", "Dropped", "btnAdd", "추가"), Tree).Values);
                    Assert.Equal(new[] { "[Root]", "인문학", "과학기술", "Temp" }, Nodes(Post(kim, "btnRestore", "복원"), Tree).Values);
                }
                finally
                {
                    // Removes Temp whatever happened above; DeleteAndSave does nothing when no top
                    // node has that text.
                    DeleteAndSave(kim, "Temp");
                }
                // kim.Html is the manager page returned by the final save.
                Assert.DoesNotContain("Temp", Nodes(kim.Html, Tree).Values);
                Assert.Empty(Links(lee, "Temp"));
            }
        }

        [Fact]
        public void Manager_RefusesToDeleteTheRoot()
        {
            using (var kim = new ExampleSiteClient(Kim))
            {
                kim.Get(Layouts + "WikiCategoryMng.aspx");
                // Node 0 is the root; the delete leaves the tree as it was, with every loaded node
                // still shown.
                Select(kim, "0", new Dictionary<string, string>());
                Assert.Equal(new[] { "[Root]", "인문학", "언어학", "역사학", "과학기술", "컴퓨터" }, Nodes(Post(kim, "btnDel", "삭제"), Tree).Values);
            }
        }

        [Fact]
        public void WikiTree_ShowsTopCategoriesAndLoadsChildrenOnExpand()
        {
            using (var lee = new ExampleSiteClient(Lee))
            {
                lee.Get("/WikiPortal/");
                Assert.Equal(new[] { "인문학", "과학기술" }, Nodes(lee.Html, "WikiTree_ctl00").Values);
                // The expand button posts back with "ec|" plus the node path, its quotes rendered
                // as &#39;.
                Assert.Contains("__doPostBack(&#39;WikiTree$ctl00&#39;,&#39;ec|0&#39;)", lee.Html); // 인문학's expand button
                // Node 0 must be expanded before 0_0, since 0_0 is rendered only once 0 is open.
                foreach (string node in new[] { "0", "0_0" })
                    Post(lee, "__EVENTTARGET", "WikiTree$ctl00", "__EVENTARGUMENT", "ec|" + node);
                Assert.Equal(new[] { "인문학", "언어학", "한국어", "역사학", "과학기술" }, Nodes(lee.Html, "WikiTree_ctl00").Values);
                // Each node links to the results page with its full path URI-escaped.
                Assert.Contains("href=\"" + Find + Uri.EscapeDataString("인문학>언어학>한국어") + "\">한국어</a>", lee.Html);
            }
        }

        [Fact]
        public void WikiCategoryPart_ShowsCategoriesAndTheSettingsLinkToManagersOnly()
        {
            using (var kim = new ExampleSiteClient(Kim))
            using (var lee = new ExampleSiteClient(Lee))
            {
                string forLee = lee.Get("/WikiPortal/");
                // lee sees top categories as plain cells and subcategories as links with
                // type=wiki; only kim gets the manager link, opened in a new window.
                Assert.Contains("class=\"blog_txt4\">인문학</td>", forLee);
                Assert.Contains("<a href=\"" + Find + Uri.EscapeDataString("과학기술>컴퓨터") + "&type=wiki\">컴퓨터</a>", forLee);
                Assert.DoesNotContain("WikiCategoryMng.aspx", forLee);
                Assert.Contains("window.open('http://127.0.0.1:8080" + Layouts + "WikiCategoryMng.aspx'", kim.Get("/WikiPortal/"));
                Assert.Contains("분류가 설정되어 있지 않습니다.", lee.Get("/DevTeam/Wiki/")); // a wiki with no category tree
            }
        }

        /// <summary>
        /// Alternating name and value strings become the changes over the last page's fields; a
        /// button's name with its text acts as the clicked button. Returns the resulting HTML.
        /// </summary>
        static string Post(ExampleSiteClient client, params string[] namesAndValues)
        {
            var fields = new Dictionary<string, string>();
            for (int i = 0; i < namesAndValues.Length; i += 2)
                fields[namesAndValues[i]] = namesAndValues[i + 1];
            return client.PostBack(fields);
        }

        /// <summary>
        /// Sends the tree's select event for the node path along with the given state; the event
        /// fields are written into state itself and stay there for any later postback that reuses
        /// the same dictionary.
        /// </summary>
        static void Select(ExampleSiteClient client, string path, Dictionary<string, string> state)
        {
            state["__EVENTTARGET"] = Tree;
            state["__EVENTARGUMENT"] = "sel|" + path;
            client.PostBack(state);
        }

        /// <summary>The admin page with every category loaded.</summary>
        static Dictionary<string, string> LoadWholeTree(ExampleSiteClient admin)
        {
            // Opens the manager afresh and expands its two deeper nodes by callback, so the whole
            // tree is loaded; the returned state holds their flags for the postbacks that follow.
            admin.Get(Layouts + "WikiCategoryMng.aspx");
            var state = new Dictionary<string, string>();
            Assert.Equal(new[] { "한국어" }, Nodes(Expand(admin, Tree, "0_0_0", state), Tree).Values); // expanding loads
            Expand(admin, Tree, "0_1_0", state);
            return state;
        }

        static void DeleteAndSave(ExampleSiteClient admin, string topCategory)
        {
            var state = LoadWholeTree(admin);
            // With no matching text, FirstOrDefault yields a default pair whose Key is null, so a
            // missing category returns without posting.
            string path = Nodes(admin.Html, Tree).FirstOrDefault(n => n.Value == topCategory).Key;
            if (path == null) return;
            Select(admin, path, state);
            // The delete is followed by a save, the step that made additions reach the results
            // page in the manager test.
            Post(admin, "btnDel", "삭제");
            Post(admin, "btnSave", "저장");
        }

        /// <summary>Expands a node as TreeView_ToggleExpand does: a callback, then the node flagged populated and
        /// expanded in the tree's fields (into state, for the next postback). Returns the children's HTML.</summary>
        static string Expand(ExampleSiteClient client, string tree, string path, Dictionary<string, string> state)
        {
            // The decoded page's TreeView_ToggleExpand call for this path gives the node's
            // remaining quoted arguments; joined with "|" after the path, they form the callback
            // argument.
            Match toggle = Regex.Match(WebUtility.HtmlDecode(client.Html), "TreeView_ToggleExpand \\('" + tree + "','" + path + "','(.*?)'\\)");
            Assert.True(toggle.Success, "no node " + path + " to expand");
            // The tree's unique id for the callback comes from the page script's uid assignment.
            string uid = Regex.Match(client.Html, tree + "_data.uid = \"([^\"]*)\"").Groups[1].Value;
            string children = client.Callback(uid, path + "|" + toggle.Groups[1].Value.Replace("','", "|"), state);
            // client.Html now carries the __EVENTVALIDATION the callback returned, and its fields
            // give each flag's starting value when state has none yet.
            Dictionary<string, string> fields = ExampleSiteClient.FormFields(client.Html);
            foreach (string flags in new[] { tree + "_PopulatedStates", tree + "_ExpandStates" })
                state[flags] = (state.ContainsKey(flags) ? state[flags] : fields[flags]) + path + "|";
            return children;
        }

        /// <summary>A tree's rendered nodes, path → text, in order.</summary>
        static Dictionary<string, string> Nodes(string html, string tree)
        {
            // Node texts sit in anchors whose id is the tree id, the index path and "_txt"; texts
            // are HTML-decoded.
            return Regex.Matches(html, "id=\"" + tree + "_([0-9_]+)_txt\"[^>]*>([^<]*)</a>").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
        }

        /// <summary>The results page's category links (parent, siblings, children), key → text.</summary>
        static Dictionary<string, string> Links(ExampleSiteClient client, string key)
        {
            // The key is URI-escaped, so ">" and quotes travel as percent codes.
            client.Get(Find + Uri.EscapeDataString(key));
            // Only links back to the results page count, matched by Find's absolute URL; their
            // keys are unescaped back to category paths.
            return Regex.Matches(client.Html, "href=\"" + Regex.Escape("http://127.0.0.1:8080" + Find) + "([^\"]*)\">([^<]*)</a>").Cast<Match>()
                .ToDictionary(m => Uri.UnescapeDataString(m.Groups[1].Value), m => WebUtility.HtmlDecode(m.Groups[2].Value));
        }

        static string InputValue(string html, string id)
        {
            // InputTag matches the whole tag even when a value holds ">"; First throws when no
            // input has that id.
            string input = Regex.Matches(html, ExampleSiteClient.InputTag).Cast<Match>().First(m => m.Value.Contains(" id=\"" + id + "\"")).Value;
            return WebUtility.HtmlDecode(Regex.Match(input, "\\bvalue=\"([^\"]*)\"").Groups[1].Value);
        }
    }
}
