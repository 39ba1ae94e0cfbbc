/*
 * Serves a popup picker for a wiki category path. The category tree comes from the web's
 * "_WikiCategory" XML property: the first request shows only top-level categories, and a node's
 * children are read from the property when it is first expanded. Selecting a node writes its full
 * path, with '>' between levels, into a hidden field and a text box, and the confirm button's
 * script passes the hidden field's value to the opener window through setMyValue and closes the
 * popup.
 */
using System;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using System.Xml;

namespace BlogWiki.Poc.Pages
{
    /// <summary>
    /// 위키 분류 앱페이지
    /// </summary>
    public partial class WikiCategory : System.Web.UI.Page
    {
        /// <summary>
        /// Url of the current web, set on each request and reused by the populate handler to open
        /// its own SPSite.
        /// </summary>
        private string _sCurrentUrl = string.Empty;
        private HiddenField _curSelectedValue = null;
        private TreeView _treeView = null;
        private Button _confirmButton = null;
        private TextBox _txtCurSelected = null;
        private const string key = "_WikiCategory";
        private const string EmptyXML = @"<?xml version=""1.0"" encoding=""utf-8""?><WikiCategories/>";
        
        protected void Page_Load(object sender, EventArgs e)
        {
            
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            _treeView = this.FindControl("tvCategory") as TreeView;
            _confirmButton = this.FindControl("btnConfirm") as Button;
            _curSelectedValue = this.FindControl("currentSelectedValue") as HiddenField;
            _txtCurSelected = this.FindControl("txtCurSelected") as TextBox;

            _sCurrentUrl = SPContext.Current.Web.Url;

            ClientScriptManager csm = this.Page.ClientScript;

            //팝업창 종료로 다시 돌아가는 버튼 스크립트
            if (!csm.IsClientScriptBlockRegistered(this.GetType(), "WikiKey"))
            {
                // Registered under the key WikiKey for this page type, so a second call does not
                // emit the function twice.
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("function insertCategoryValue()");
                sb.AppendLine("{");
                // Reads the hidden field by this literal id, so the field must render with the id
                // currentSelectedValue.
                sb.AppendLine("  var valCategory = document.getElementById('currentSelectedValue').value;");
                sb.AppendLine("  opener.setMyValue(valCategory); ");
                sb.AppendLine("  window.close();");
                sb.AppendLine("}");

                csm.RegisterClientScriptBlock(this.GetType(), "WikiKey", sb.ToString(), true);

            }

            // Top-level nodes are built only on the first request; on postbacks the TreeView
            // restores them from view state.
            if (!IsPostBack)
            {
                using (SPSite site = new SPSite(_sCurrentUrl))
                using (SPWeb web = site.OpenWeb())
                {
                    if (web.Properties.ContainsKey(key))
                    {
                        XmlDocument xDoc = new XmlDocument();
                        xDoc.LoadXml(web.Properties[key].ToString());
                        // Top-level categories are stored with an empty pid.
                        XmlNodeList nodeList = xDoc.SelectNodes("/WikiCategories/Category[@pid='']");

                        foreach (XmlNode node in nodeList)
                        {
                            // The node value is the category id, which the populate handler uses
                            // as the pid that finds its children.
                            var treeNode = new TreeNode(node.InnerText, node.Attributes["id"].Value);
                            treeNode.PopulateOnDemand = true;
                            treeNode.SelectAction = TreeNodeSelectAction.SelectExpand;

                            _treeView.Nodes.Add(treeNode);
                        }
                    }
                }
            }
            // Attached on every request, postbacks included, because expansion and selection
            // events are raised on postback.
            _treeView.TreeNodePopulate += new TreeNodeEventHandler(treeView_TreeNodePopulate);
            _treeView.SelectedNodeChanged += new EventHandler(treeView_SelectedNodeChanged);
            
            if (_confirmButton != null)
                _confirmButton.OnClientClick = "javascript:insertCategoryValue();";
        }

        /// <summary>
        /// 트리 선택된 노드가 변경되었을 때....
        /// </summary>
        void treeView_SelectedNodeChanged(object sender, EventArgs e)
        {
            TreeView tree = sender as TreeView;
            string sSelected = string.Empty;

            TreeNode node = tree.SelectedNode;
            sSelected = node.Text;
            // Prepends each ancestor's text: selecting C under B under A gives "A>B>C", the key
            // format that FindWikiCategory splits on '>'.
            while (node.Parent != null)
            {
                sSelected = node.Parent.Text + ">" + sSelected;
                node = node.Parent;
            }
            _curSelectedValue.Value = sSelected;
            _txtCurSelected.Text = sSelected;
        }

        void treeView_TreeNodePopulate(object sender, TreeNodeEventArgs e)
        {
            using (SPSite site = new SPSite(_sCurrentUrl))
            using (SPWeb web = site.OpenWeb())
            {
                if (web.Properties.ContainsKey(key))
                {
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.LoadXml(web.Properties[key].ToString());
                    // Children are the categories whose pid equals the expanded node's id; the
                    // property is parsed again on each expansion.
                    XmlNodeList nodeList = xDoc.SelectNodes(string.Format("/WikiCategories/Category[@pid='{0}']", e.Node.Value));

                    // A category with no children turns off PopulateOnDemand, so it no longer
                    // shows as expandable.
                    if (nodeList.Count == 0)
                    {
                        //분류하부에 어떠한것도 없다면....
                        e.Node.PopulateOnDemand = false;
                    }
                    else
                    {
                        foreach (XmlNode node in nodeList)
                        {
                            var treeNode = new TreeNode(node.InnerText, node.Attributes["id"].Value);
                            treeNode.Expanded = false;
                            treeNode.SelectAction = TreeNodeSelectAction.SelectExpand;
                            treeNode.PopulateOnDemand = true;

                            e.Node.ChildNodes.Add(treeNode);
                        }
                    }
                }
            }
        }

        private void MakeEmptyXML(SPWeb web)
        {
            web.AllowUnsafeUpdates = true;

            if (!web.Properties.ContainsKey(key))
            {
                web.AllowUnsafeUpdates = true;
            }
            else
            {
                web.Properties[key] = EmptyXML;
            }

            web.Properties.Update();
        }
    }
}
