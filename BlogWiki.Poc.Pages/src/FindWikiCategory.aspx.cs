/*
 * Renders a category page for a wiki category path such as "A>B>C", taken from the key request
 * value or a fixed two-level default. Page_Load must fill that key before CreateChildControls uses
 * it to set the titles, to list matching wiki pages through GetWikiData and to read the category
 * tree stored as XML in the web's "_WikiCategory" property. The path is walked down that tree one
 * level at a time, each level matched by name under the previous level's id, to find the current
 * category's id and its parent's id. Those ids then drive a link to the parent category, a list of
 * sibling categories and a list of child categories, each linking back to this page with a shorter
 * or longer key.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace BlogWiki.Poc.Pages
{
    /// <summary>
    /// 위키 분류별 위키 문서 출력 페이지
    /// </summary>
    public partial class FindWikiCategory : System.Web.UI.Page
    {
        /// <summary>
        /// Name of the web property that holds the category tree as XML; WikiCategory and
        /// WikiCategoryMng read the same property, and WikiCategoryMng writes it.
        /// </summary>
        private const string key = "_WikiCategory";

        private StringBuilder _sbHtmlSrc = new StringBuilder();
        /// <summary>
        /// Full category path with levels joined by '&gt;', e.g. "A&gt;B&gt;C"; Page_Load leaves it
        /// non-empty.
        /// </summary>
        private string _sMainSearchKey = string.Empty;

        /// <summary>
        /// Url and display text for one link in the sibling and child repeaters; Name is already
        /// HTML-encoded and may end with a comma separator.
        /// </summary>
        public class CategoryInfo
        {
            private string _sUrl;
            private string _sName;

            public string Url
            {
                get { return _sUrl; }
                set { _sUrl = value; }
            }

            public string Name
            {
                get { return _sName; }
                set { _sName = value; }
            }

            public CategoryInfo(string sUrl, string sName)
            {
                this.Url = sUrl;
                this.Name = sName;

            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                // The Request indexer yields null when no key value is sent, and the check below
                // turns that into the default path.
                _sMainSearchKey = Request["key"]; //카테고리 전체 Kay
            }
            catch
            {
            }

            //2011.04.05 : 만약 가져온 키가 없을 경우는 초기 설정 인문학>언어학을 넣어줌.
            if (string.IsNullOrEmpty(_sMainSearchKey))
            {
                _sMainSearchKey = "인문학>언어학";
            }
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            //Title 설정
            string sTitle = "Category - " + _sMainSearchKey;
            // Encoded because the key comes from the request and is added to the page as raw
            // literal text.
            sTitle = SPEncode.HtmlEncode(sTitle);
            string sSubTitle = "Detail Categories & Contents about " + _sMainSearchKey;
            sSubTitle = SPEncode.HtmlEncode(sSubTitle);

            ContentPlaceHolder plcTitle = this.Master.FindControl("PlaceHolderPageTitle") as ContentPlaceHolder;
            plcTitle.Controls.Add(new LiteralControl(sTitle));

            ContentPlaceHolder plcSubTitle = this.Master.FindControl("PlaceHolderPageSubtitle") as ContentPlaceHolder;
            plcSubTitle.Controls.Add(new LiteralControl(sSubTitle));

            ContentPlaceHolder plc = this.Master.FindControl("PlaceHolderMain") as ContentPlaceHolder;
            var repeatResult = plc.FindControl("Results") as Repeater;

            DataTable dt = GetWikiData(_sMainSearchKey);

            // GetWikiData returns at most five pages tagged with exactly this path; null or no
            // rows shows the NohasContents label instead of the repeater.
            if (dt != null && dt.Rows.Count > 0)
            {
                repeatResult.DataSource = dt;
                repeatResult.DataBind();
            }
            else
            {
                var lblNoHasContents = plc.FindControl("NohasContents") as Label;
                lblNoHasContents.Visible = true;
            }

            // Stays an empty document when the web has no category property, so the walk below
            // finds no node and sets bError; it becomes null when the stored text is not valid
            // XML, which skips all category output.
            XmlDocument doc = new XmlDocument();

            // Opened by ID so the using blocks can dispose them; the SPContext objects themselves
            // are left alone.
            using (SPSite site = new SPSite(SPContext.Current.Site.ID))
            using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
            {
                if (web.Properties.ContainsKey(key))
                {
                    try
                    {
                        doc.LoadXml(web.Properties[key].ToString());
                    }
                    catch
                    {
                        doc = null;
                    }
                }
            }

            bool bError = false;
            string sParentName = string.Empty;
            // After the walk, sParentID is the id of the category named by the last path level,
            // sLastParentID is its parent's id, and sParentName is the path without its last
            // level.
            string sParentID = string.Empty;
            string sLastParentID = string.Empty;
            StringBuilder sbQuery = null;
            int iCount = 0;

            if (doc != null && !string.IsNullOrEmpty(_sMainSearchKey))
            {
                // Trace for "A>B>C": A is matched with pid '' and sets sParentName to "A"; B is
                // matched under A's id, giving "A>B"; C is matched under B's id and leaves
                // sParentName as it was, so sParentID is C's id and sLastParentID is B's id.
                string[] sArTemp = _sMainSearchKey.Split(">".ToCharArray()); //카테고리 문자 얻어냄...

                //상/위 카테고리로 이동하는 부분
                foreach(string sTemp in sArTemp)
                {
                    sbQuery = new StringBuilder();
                    sbQuery.Append("/WikiCategories/Category[. = ");
                    // The name goes through ToXPathLiteral so quotes in a category name keep the
                    // XPath valid; the id is put between single quotes as stored.
                    sbQuery.Append(ToXPathLiteral(sTemp));
                    sbQuery.Append(" and @pid='");
                    sbQuery.Append(sParentID);
                    sbQuery.Append("']");

                    XmlNode xNode = doc.SelectSingleNode(sbQuery.ToString());
                    if (xNode == null)
                    {
                        // A level missing under its parent stops the walk and suppresses the
                        // parent link and both category lists.
                        bError = true;
                        break;
                    }
                    else
                    {
                        // Adds each level except the last, so sParentName ends as the parent
                        // category's path.
                        if (sArTemp.Length - 1 > iCount) //원래 나의 카테고리값 시작(부터...0시작 배열)
                            sParentName += string.IsNullOrEmpty(sParentName) ? sTemp : ">" + sTemp;

                        sParentID = xNode.Attributes["id"].Value;
                        sLastParentID = xNode.Attributes["pid"].Value;
                        iCount++;
                    }
                }
            }

            if (!bError && doc != null)
            {
                //우측 상단 카테고리 구하기
                sbQuery = new StringBuilder();
                // For a top-level category sLastParentID is '', so this matches only a category
                // whose id is empty.
                sbQuery.Append("/WikiCategories/Category[@id='");
                sbQuery.Append(sLastParentID);
                sbQuery.Append("']");
                XmlNode advXmlNode = doc.SelectSingleNode(sbQuery.ToString());
                if (advXmlNode != null)
                {
                    var spancelParent = plc.FindControl("upperHrefLabel") as Label;
                    spancelParent.Visible = true;

                    var linkParent = plc.FindControl("upperHref") as HyperLink;
                    // FirstChild.Value is the text or CDATA node holding the parent's name; the
                    // link's key is sParentName, the parent's own path.
                    linkParent.Text = SPEncode.HtmlEncode(advXmlNode.FirstChild.Value);
                    linkParent.NavigateUrl = SPContext.Current.Web.Url + "/_layouts/WikiCategory/FindWikiCategory.aspx?key=" + SPEncode.UrlEncode(sParentName);
                    linkParent.Visible = true;
                }

                //위키 카테고리가 같은 분류 구하기
                sbQuery = new StringBuilder();
                // Siblings are all categories that share the current category's parent, the
                // current category included.
                sbQuery.Append("/WikiCategories/Category[@pid='");
                sbQuery.Append(sLastParentID);
                sbQuery.Append("']");

                List<CategoryInfo> SiblingCategories = new List<CategoryInfo>();
                XmlNodeList sbNodeLists = doc.SelectNodes(sbQuery.ToString());
                if (sbNodeLists.Count == 0)
                {
                    //Sibiling Categories not found....
                }
                else
                {
                    iCount = 0;
                    foreach (XmlNode node in sbNodeLists)
                    {
                        string sSiblingCategory = node.FirstChild.Value;
                        string sSiblingCategoryUrl = SPContext.Current.Web.Url + "/_layouts/WikiCategory/FindWikiCategory.aspx?key=";
                        // Sibling key is the parent path plus the sibling name, or the name alone
                        // at top level, where sParentName is empty.
                        string sTempParentName = string.IsNullOrEmpty(sParentName) ? sSiblingCategory : sParentName + ">" + sSiblingCategory;
                        sSiblingCategoryUrl += SPEncode.UrlEncode(sTempParentName);
                        sSiblingCategory = SPEncode.HtmlEncode(sSiblingCategory);
                        
                        // Each entry but the last gets a trailing comma: with 3 nodes, iCount 0
                        // and 1 satisfy 2 > iCount and the third does not.
                        if (sbNodeLists.Count - 1 > iCount)
                            sSiblingCategory += ",";

                        SiblingCategories.Add(new CategoryInfo(sSiblingCategoryUrl, sSiblingCategory));

                        iCount++;
                    }
                }

                var repeatRightParentCategorys = plc.FindControl("SiblingCategories") as Repeater;
                repeatRightParentCategorys.DataSource = SiblingCategories;
                repeatRightParentCategorys.DataBind();


                //아래 위키 카테고리 리스트를 뽑음.
                sbQuery = new StringBuilder();
                // Children are the categories whose pid is the current category's id; their key is
                // the full current path plus the child name.
                sbQuery.Append("/WikiCategories/Category[@pid='");
                sbQuery.Append(sParentID);
                sbQuery.Append("']");

                List<CategoryInfo> ChildCategories = new List<CategoryInfo>();
                XmlNodeList nodeLists = doc.SelectNodes(sbQuery.ToString());
                if (nodeLists.Count == 0)
                {
                    //Child Categories not found....
                }
                else
                {
                    iCount = 0;
                    foreach (XmlNode node in nodeLists)
                    {
                        string sChildCategory = node.FirstChild.Value;
                        string sChildCategoryURL = SPContext.Current.Web.Url + "/_layouts/WikiCategory/FindWikiCategory.aspx?key=";
                        sChildCategoryURL += SPEncode.UrlEncode(_sMainSearchKey + ">" + sChildCategory);
                        sChildCategory = SPEncode.HtmlEncode(sChildCategory);

                        if(nodeLists.Count - 1 > iCount)
                            sChildCategory += ",";

                        ChildCategories.Add(new CategoryInfo(sChildCategoryURL, sChildCategory));

                        iCount++;
                    }
                }

                var repeatLowerParentCategorys = plc.FindControl("ChildCategories") as Repeater;
                repeatLowerParentCategorys.DataSource = ChildCategories;
                repeatLowerParentCategorys.DataBind();
            }
        }

        /// <summary>
        /// XPath 문자열 리터럴로 변환 (따옴표 포함 문자열 처리)
        /// </summary>
        private static string ToXPathLiteral(string value)
        {
            // A value without double quotes is wrapped in them; one that has double quotes but no
            // single quotes is wrapped in single quotes.
            if (!value.Contains("\""))
                return "\"" + value + "\"";

            if (!value.Contains("'"))
                return "'" + value + "'";

            // With both kinds of quote, each double quote becomes its own single-quoted piece:
            // a"b'c gives concat("a", '"', "b'c").
            return "concat(\"" + value.Replace("\"", "\", '\"', \"") + "\")";
        }

        /// <summary>
        /// 분류별 위키 가져옴....
        /// </summary>
        private DataTable GetWikiData(string sKey)
        {
            SPSiteDataQuery objQuery = new SPSiteDataQuery();

            objQuery.Lists = @"<Lists ServerTemplate=""119"" />"; //위키 라이브러리만 뽑음.
            // At most five matching pages are returned from the lists chosen above.
            objQuery.RowLimit = 5;

            StringBuilder sb = new StringBuilder();
            sb.Append(@"<Where><Eq><FieldRef Name=""WikiCategory"" /><Value Type=""Text"">");
            // The key is escaped so characters such as & or < keep the CAML query well-formed; Eq
            // matches the whole path, so pages tagged with a child path are not returned.
            sb.Append(SPEncode.HtmlEncode(sKey));
            sb.Append(@"</Value></Eq></Where>");
            
            objQuery.Query = sb.ToString();
            objQuery.ViewFields = @"<FieldRef Name=""FileLeafRef"" /><FieldRef Name=""WikiField"" /><FieldRef Name=""FileRef"" /><FieldRef Name=""Modified"" /><FieldRef Name=""Author"" />";

            DataTable data = SPContext.Current.Web.GetSiteData(objQuery);
            
            if (data != null && data.Rows.Count > 0)
            {
                foreach (DataRow dataRecord in data.Rows)
                {
                    // GetSiteData returns these fields as ;#-delimited strings;
                    // SPFieldMultiColumnValue splits them, index 1 keeps the second piece, and the
                    // .aspx extension is removed, so "Home.aspx" shows as "Home".
                    SPFieldMultiColumnValue spTitle = new SPFieldMultiColumnValue(dataRecord["FileLeafRef"].ToString());
                    dataRecord["FileLeafRef"] = spTitle[1].ToString().Replace(".aspx", string.Empty);

                    SPFieldMultiColumnValue spAuthor = new SPFieldMultiColumnValue(dataRecord["Author"].ToString());
                    dataRecord["Author"] = spAuthor[1].ToString();

                    //문서 링크 수정
                    SPFieldMultiColumnValue spURL = new SPFieldMultiColumnValue(dataRecord["FileRef"].ToString());
                    // The second piece of FileRef has no leading slash; adding one makes a
                    // server-relative link.
                    dataRecord["FileRef"] = "/"  + spURL[1].ToString();

                    // Wiki HTML is reduced to plain text of at most 300 characters for the
                    // summary.
                    dataRecord["WikiField"] = SPHttpUtility.ConvertSimpleHtmlToText(dataRecord["WikiField"].ToString(), 300);
                }
            }

            // Can be null or have no rows; CreateChildControls handles both cases by showing the
            // no-contents label.
            return data;
        }
    }
}
