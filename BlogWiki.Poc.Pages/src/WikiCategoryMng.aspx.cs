/*
 * Edits the wiki category tree stored as XML in the web's "_WikiCategory" property. Categories sit
 * under a [Root] node whose value is empty, and that empty value is the pid stored for top-level
 * categories. Add and delete change only the TreeView, which keeps its state across postbacks;
 * nothing is stored until Save writes the whole tree, while Restore discards the edits by
 * reloading from the property. Deeper levels are read from the property only when a branch is
 * expanded, and saving expands each branch first so unopened branches are written too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using System.Security;
using System.Xml;

namespace BlogWiki.Poc.Pages
{
    /// <summary>
    /// 위키 분류 관리자 페이지
    /// </summary>
    public partial class WikiCategoryMng : System.Web.UI.Page
    {
        private TreeView _tvCategory = null;
        private TextBox _txtAdd = null;
        private Button _btnAdd = null;
        private Button _btnDel = null;
        private Button _btnSave = null;
        private Button _btnRestore = null;

        /// <summary>
        /// The [Root] node that holds all categories; LoadTree builds it, and on postback it is
        /// taken back as the first node the TreeView restored.
        /// </summary>
        private TreeNode _rootNode = null;
        private const string key = "_WikiCategory";

        protected void Page_Load(object sender, EventArgs e)
        {
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            _tvCategory = this.FindControl("tvCategory") as TreeView;
            _txtAdd = this.FindControl("txtAdd") as TextBox;
            _btnAdd = this.FindControl("btnAdd") as Button;
            _btnDel = this.FindControl("btnDel") as Button;
            _btnSave = this.FindControl("btnSave") as Button;
            _btnRestore = this.FindControl("btnRestore") as Button;

            // Wired on every request so that clicks and expansions on postback reach their
            // handlers.
            _tvCategory.TreeNodePopulate += new TreeNodeEventHandler(tvCategory_TreeNodePopulate);
            _btnAdd.Click += new EventHandler(btnAdd_Click);
            _btnDel.Click += new EventHandler(btnDel_Click);
            _btnSave.Click += new EventHandler(btnSave_Click);
            _btnRestore.Click += new EventHandler(btnRestore_Click);

            if (!IsPostBack)
            {
                LoadTree();
            }
            else
            {
                _rootNode = _tvCategory.Nodes[0];
            }
            
        }

        //분류 복원
        void btnRestore_Click(object sender, EventArgs e)
        {
            LoadTree(); //분류 다시 불러오기
        }

        //분류 저장
        void btnSave_Click(object sender, EventArgs e)
        {
            SaveTree(); //설정된 분류 트리 저장(property저장)
        }

        //분류 추가
        protected void btnAdd_Click(object sender, EventArgs e)
        {
            TreeNode selected = _tvCategory.SelectedNode;

            // With nothing selected, the new category goes in at top level under [Root].
            if (selected == null)
                selected = _rootNode;

            // The new id is a GUID written as 32 digits without hyphens; it becomes the node value
            // and so the id and the children's pid in the stored XML.
            string value = Guid.NewGuid().ToString("N");
            // The text is taken as typed, so an empty box still adds a category with an empty
            // name.
            string text = _txtAdd.Text;
            TreeNode addedNode = new TreeNode(text, value);

            selected.ChildNodes.Add(addedNode);
            _txtAdd.Text = string.Empty;
        }

        //분류 삭제
        protected void btnDel_Click(object sender, EventArgs e)
        {
            var nodeToDelete = _tvCategory.SelectedNode;

            //루트는 지울 수 없음.
            if (nodeToDelete == null || nodeToDelete.Equals(_rootNode))
                return;

            // The subtree goes with the node, so its categories are left out of the XML at the
            // next Save.
            nodeToDelete.ChildNodes.Clear(); //자식 항목이 있을 경우 일괄 삭제
            // Each deletable node has a parent, since all categories sit under [Root].
            TreeNode parentNode = nodeToDelete.Parent;
            parentNode.ChildNodes.Remove(nodeToDelete); //하위 항목 삭제
        }

        protected void tvCategory_TreeNodePopulate(object sender, TreeNodeEventArgs e)
        {
            using (SPSite site = new SPSite(SPContext.Current.Site.ID))
            using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
            {
                if (web.Properties.ContainsKey(key))
                {
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.LoadXml(web.Properties[key].ToString());
                    // Children are the stored categories whose pid is the expanded node's id, as
                    // on the picker page.
                    XmlNodeList nodeList = xDoc.SelectNodes(string.Format("/WikiCategories/Category[@pid='{0}']", e.Node.Value));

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

        private void LoadTree()
        {
            // Clearing the tree first is what lets Restore drop added, deleted and unsaved nodes.
            _tvCategory.Nodes.Clear();

            // The empty root value is written as the pid of top-level categories by
            // GetXmlDataFromTreeData, matching the @pid='' queries.
            _rootNode = new TreeNode("[Root]", "");
            _tvCategory.Nodes.Add(_rootNode);

            using (SPSite site = new SPSite(SPContext.Current.Site.ID))
            using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
            {
                if (web.Properties.ContainsKey(key))
                {
                    XmlDocument xDoc = new XmlDocument();
                    try
                    {//2011.01.11 : 에러가 난 경우에는 프로퍼티를 날림...
                        xDoc.LoadXml(web.Properties[key].ToString());
                    }
                    catch
                    {
                        // Unreadable stored XML removes the key from the web's property collection
                        // and leaves the tree with only [Root].
                        web.Properties.Remove(key);
                        return;
                    }
                    XmlNodeList nodeList = xDoc.SelectNodes("/WikiCategories/Category[@pid='']");

                    foreach (XmlNode node in nodeList)
                    {
                        var treeNode = new TreeNode(node.InnerText, node.Attributes["id"].Value);
                        // Children are left unloaded; tvCategory_TreeNodePopulate fills them when
                        // the node is expanded.
                        treeNode.PopulateOnDemand = true;
                        treeNode.SelectAction = TreeNodeSelectAction.SelectExpand;
                        _rootNode.ChildNodes.Add(treeNode);
                    }
                }
            }
        }

        private void SaveTree()
        {
            using (SPSite site = new SPSite(SPContext.Current.Site.ID))
            using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
            {
                // Writes the categories as a flat list of Category elements; the hierarchy is kept
                // only in the pid attributes.
                StringBuilder sb = new StringBuilder();
                sb.Append(@"<?xml version=""1.0"" encoding=""utf-8""?>");
                sb.Append(@"<WikiCategories>");

                // Each parent comes before its descendants: for Root→A→A1 and Root→B the order is
                // A, A1, B.
                foreach (TreeNode rootChildNode in _rootNode.ChildNodes)
                {
                    sb.Append(GetXmlDataFromTreeData(rootChildNode));
                    SaveTree(ref sb, rootChildNode); //자식 트리들을 돌면서 변환된 xml을 저장
                }

                sb.Append("</WikiCategories>");

                // Property writes are allowed for this update and turned off again once Update has
                // stored them.
                web.AllowUnsafeUpdates = true;

                if (web.Properties.ContainsKey(key))
                    web.Properties[key] = sb.ToString();
                else
                    web.Properties.Add(key, sb.ToString());

                web.Properties.Update();
                web.AllowUnsafeUpdates = false;
            }
        }

        private string GetXmlDataFromTreeData(TreeNode curTreeNode)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@"<Category pid=""");
            // SecurityElement.Escape turns quotes, &, < and > into entities so the values stay
            // inside their attributes.
            sb.Append(SecurityElement.Escape(curTreeNode.Parent.Value));
            sb.Append(@""" id=""");
            sb.Append(SecurityElement.Escape(curTreeNode.Value));
            sb.Append(@""">");
            sb.Append(@"<![CDATA["); //<Category/> 안에 CDATA를 넣어서 안전하게 xml을 만들 수 있음
            // A name containing ]]> is split across two CDATA sections: "a]]>b" becomes
            // a]]]]><![CDATA[>b, which reads back as a]]>b.
            sb.Append((curTreeNode.Text ?? string.Empty).Replace("]]>", "]]]]><![CDATA[>"));
            sb.Append(@"]]>");
            sb.Append("</Category>");

            return sb.ToString();
        }

        /// <summary>
        /// Appends each child of curTreeNode and then that child's descendants, depth first, into
        /// the one shared buffer.
        /// </summary>
        private void SaveTree(ref StringBuilder sbXmlSource, TreeNode curTreeNode)
        {
            // A branch never expanded holds no children yet: expanding it loads them from the
            // stored tree (populate on demand), and it is then folded back as it was.
            bool? expanded = curTreeNode.Expanded;
            curTreeNode.Expanded = true;
            curTreeNode.Expanded = expanded;
            foreach (TreeNode treeNode in curTreeNode.ChildNodes)
            {
                sbXmlSource.Append(GetXmlDataFromTreeData(treeNode));
                SaveTree(ref sbXmlSource, treeNode);
            }
        }
    }
}
