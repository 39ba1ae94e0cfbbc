/*
 * Shows a wiki category tree read from XML in the current web's "_WikiCategory" property, where
 * each Category element has id and pid attributes and the category name as text.
 * CreateChildControls builds the TreeView, fills the root level through LoadTree with the
 * categories whose pid is empty, and wraps it in a fixed HTML frame. Deeper levels load on demand:
 * when a node expands, tvCategory_TreeNodePopulate reloads the XML and adds the categories whose
 * pid equals that node's value. Each node links to ResultPage with its ">"-joined path from the
 * root in the key query parameter.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using System.ComponentModel;
using System.Drawing;
using Microsoft.SharePoint.WebPartPages.Communication;
using System.Xml;

namespace BlogWiki.Poc.WebControls
{
    public class WikiTree : System.Web.UI.WebControls.WebControl, INamingContainer
    {
        /// <summary>
        /// Property bag key of the category XML, read by both LoadTree and the populate handler.
        /// </summary>
        const string key = "_WikiCategory";
        public string ResultPage
        {
            // Defaults to "#" when unset; the value is appended directly after the web's
            // server-relative URL when node links are built.
            get { return ViewState["_ResultPage"] == null ? "#" : ViewState["_ResultPage"].ToString(); }
            set { ViewState["_ResultPage"] = value; }
        }
        
        TreeView _tvCategory;
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            //--TreeView를 구성완다.
            _tvCategory = new TreeView();
            // Together with each node's PopulateOnDemand, this fetches children by client callback
            // when a node is expanded instead of rendering the whole tree up front.
            _tvCategory.PopulateNodesFromClient = true;
            _tvCategory.ShowLines = true;
            LoadTree();
            _tvCategory.TreeNodePopulate += new TreeNodeEventHandler(tvCategory_TreeNodePopulate);
            _tvCategory.SelectedNodeStyle.Font.Bold = true;
            //-------------------------------------------------------------

            Controls.Add(new LiteralControl("<!--Wiki Tree begin-->"));
            Controls.Add(new LiteralControl("<table height=\"130\" cellSpacing=\"0\" cellPadding=\"0\" width=\"185\" border=\"0\">"));
            Controls.Add(new LiteralControl("    <tr>"));
            Controls.Add(new LiteralControl("        <td align=\"center\" background=\"/_layouts/images/blog_image/myinfo_top.gif\" height=\"36\"><B>Wiki 카테고리</B></td>"));
            Controls.Add(new LiteralControl("    </tr>"));
            Controls.Add(new LiteralControl("    <tr>"));
            Controls.Add(new LiteralControl("        <td valign=\"top\" align=\"left\" background=\"/_layouts/images/blog_image/myinfo_bg.gif\" height=\"100%\">"));

            Controls.Add(new LiteralControl("         <div style=\"width:180; height:400; overflow:auto\">"));
            // The tree sits inside a fixed-size scrolling div so that long category lists stay
            // inside the frame.
            Controls.Add(_tvCategory);                                                                      //트리 추가
            Controls.Add(new LiteralControl("         </div>"));

            Controls.Add(new LiteralControl("        </td>"));
            Controls.Add(new LiteralControl("    </tr>"));
            Controls.Add(new LiteralControl("    <tr>"));
            Controls.Add(new LiteralControl("        <td height=\"7\"><img height=\"7\" src=\"/_layouts/images/blog_image/myinfo_bottom.gif\" width=\"185\" /></td>"));
            Controls.Add(new LiteralControl("    </tr>"));
            Controls.Add(new LiteralControl("</table>"));
            Controls.Add(new LiteralControl("<!--Wiki Tree end-->"));
        }

        protected void tvCategory_TreeNodePopulate(object sender, TreeNodeEventArgs e)
        {
            using (SPSite site = new SPSite(SPContext.Current.Site.ID))
            {
                using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
                {
                    // Without the property nothing is added, and the expanded node simply has no
                    // children.
                    if (web.Properties.ContainsKey(key))
                    {
                        System.Xml.XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(web.Properties[key].ToString());
                        // A node's value is its category id, so its children are the Category
                        // elements whose pid equals it; XPathLiteral keeps ids containing quotes
                        // valid in the query.
                        System.Xml.XmlNodeList categoryList = xmlDoc.SelectNodes(string.Format("/WikiCategories/Category[@pid={0}]", XPathLiteral(e.Node.Value)));  //<---실제 포함된 자식 노드

                        foreach (XmlNode xnode in categoryList)
                        {
                            // Text is the category name and value is its id, which is what the
                            // next populate call matches against pid.
                            TreeNode tnode = new TreeNode(xnode.InnerText, xnode.Attributes["id"].Value);
                            tnode.PopulateOnDemand = true;
                            tnode.Expanded = false;
                            tnode.SelectAction = TreeNodeSelectAction.Expand;
                            // Example: expanding "Dev" under the root "IT" gives its child "Java"
                            // the key "IT>Dev>Java", URL-encoded into the query string.
                            string tmpstr = FullNodeText(e.Node) + ">" + tnode.Text;
                            tnode.NavigateUrl = SPContext.Current.Web.ServerRelativeUrl + ResultPage + "?key=" + SPEncode.UrlEncode(tmpstr);
                            
                            e.Node.ChildNodes.Add(tnode);
                        }
                     }
                }
            }
        }

        /// <summary>
        /// Same quoting rules as in BlogVisitCount. Apostrophe-free values get apostrophes;
        /// otherwise double quotes are used when possible, else the value becomes a concat() of
        /// pieces.
        /// </summary>
        private static string XPathLiteral(string value)
        {
            if (value == null) return "''";
            if (!value.Contains("'")) return "'" + value + "'";
            if (!value.Contains("\"")) return "\"" + value + "\"";
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }

        /// <summary>
        /// Walks parent links up to the root, prefixing each ancestor's text and a "&gt;"; a root
        /// node returns only its own text.
        /// </summary>
        private string FullNodeText(TreeNode node)
        {
            string path = node.Text;
            while (node.Parent != null)
            {
                path = node.Parent.Text + ">" + path;
                node = node.Parent;
            }
            return path;
        }

        private void LoadTree()
        {
            // Clearing first keeps repeated calls from duplicating the root nodes.
            _tvCategory.Nodes.Clear();

            using (SPSite site = new SPSite(SPContext.Current.Site.ID))
            {
                using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
                {
                    if (web.Properties.ContainsKey(key))
                    {
                        System.Xml.XmlDocument xmlDoc = new XmlDocument();
                        try
                        {
                            xmlDoc.LoadXml(web.Properties[key].ToString());
                        }
                        catch
                        {
                            // If the stored XML cannot be parsed, the tree is left empty instead
                            // of failing the page.
                            return;
                        }
                        System.Xml.XmlNodeList categoryList = xmlDoc.SelectNodes("/WikiCategories/Category[@pid='']");  //<---실제 포함된 자식 노드

                        foreach (XmlNode xnode in categoryList)
                        {
                            TreeNode tnode = new TreeNode(xnode.InnerText, xnode.Attributes["id"].Value);
                            tnode.PopulateOnDemand = true;
                            tnode.Expanded = false;
                            tnode.SelectAction = TreeNodeSelectAction.Expand;
                            // A root category's key is just its own name, the start of the path
                            // that FullNodeText extends for its descendants.
                            tnode.NavigateUrl = SPContext.Current.Web.ServerRelativeUrl + ResultPage + "?key=" + SPEncode.UrlEncode(tnode.Text);
                            _tvCategory.Nodes.Add(tnode);
                        }
                    }
                }
            }
        }
    }
}
