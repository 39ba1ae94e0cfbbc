/*
 * Renders a blog search bar made of client script that builds search result URLs, a search type
 * drop-down, a query box and a row of tag links read from the database. OnLoad reads the k and
 * type request parameters and makes sure the tag links HTML is in the page cache under
 * InterestTag. Render writes the script and the markup with the cached links. When both parameters
 * were given, it also writes a script that fills the box and drop-down from them. The tag links
 * call the same client script with the tag search type.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using BlogWiki.Poc.Common;

namespace BlogWiki.Poc.WebControls
{
    public class BlogSearchBar : WebControl
    {
        protected override void OnLoad(EventArgs e)
        {
            // A missing parameter becomes an empty string, which later suppresses the refill
            // script.
            this._strKeyword = (Page.Request.Params["k"] != null) ? Page.Request.Params["k"] : "";
            this._strType = (Page.Request.Params["type"] != null) ? Page.Request.Params["type"] : "";
        
            // The application cache is shared across requests, so the tag query normally runs once
            // per ten-minute absolute expiry rather than on every page view.
            if(Page.Cache["InterestTag"] == null)
            {
                Page.Cache.Insert("InterestTag", GetInterestTags(), null, DateTime.Now.AddMinutes(10.0), System.Web.Caching.Cache.NoSlidingExpiration);
            }
            _strCache = Page.Cache["InterestTag"].ToString();
        }
        protected override void Render(HtmlTextWriter writer)
        {
            writer.WriteLine("<script type=\"text/javascript\">");
            writer.WriteLine("<!--");
            // TotalSearch reads the query box and type drop-down. On an empty query it alerts and
            // refocuses the box; otherwise it navigates to Pages/SearchResult.aspx under the
            // current web.
            writer.WriteLine("function TotalSearch()");
            writer.WriteLine("{");
            writer.WriteLine("  var query = document.all.Search.value;");
            writer.WriteLine("  var SearchType = document.all.SearchBlogs.value;");
            writer.WriteLine("\tif (query.length <= 0 )");
            writer.WriteLine("  {");
            writer.WriteLine("            alert('검색어를 입력하세요!');");
            writer.WriteLine("            document.all.Search.focus();");
            writer.WriteLine("            return false;");
            writer.WriteLine("  }");
            // Trailing whitespace is stripped after the length check. The query is URI-encoded,
            // while the type value is passed from the drop-down unchanged.
            writer.WriteLine("  query = query.replace( /\\s*$/, '' );");
            writer.WriteLine("  document.location.href = '" + SPContext.Current.Web.Url + @"/Pages/SearchResult.aspx?k=' + encodeURIComponent(query) + '&type=' + SearchType;");
            writer.WriteLine("}");
            writer.WriteLine("");
            writer.WriteLine("function goSearchEnter(query)");
            writer.WriteLine("{");
            writer.WriteLine("\t\tif (event.keyCode == 13 )");
            writer.WriteLine("      {");
            writer.WriteLine("          if(null != event){event.returnValue = false;}");
            writer.WriteLine("\t\t    return goSearchWeb(query);");
            writer.WriteLine("\t\t}");
            writer.WriteLine("  return true;");
            writer.WriteLine("}");
            writer.WriteLine("");
            // CategorySearch copies its arguments into the box and drop-down so the bar shows the
            // chosen search. It then runs the same checks as TotalSearch and adds pagenum to the
            // URL.
            writer.WriteLine("function CategorySearch(SearchType, SearchCategory, pagenum)");
            writer.WriteLine("{");
            writer.WriteLine("  document.all.Search.value = SearchCategory;");
            writer.WriteLine("  document.all.SearchBlogs.value = SearchType;");
            writer.WriteLine("  var SearchText = document.all.Search.value;");
            writer.WriteLine("  var SearchType = document.all.SearchBlogs.value;");
            writer.WriteLine("\tif (SearchText.length <= 0 )");
            writer.WriteLine("  {");
            writer.WriteLine("      alert('검색어를 입력하세요!');");
            writer.WriteLine("      document.all.Search.focus();");
            writer.WriteLine("      return false;");
            writer.WriteLine("  }");
            writer.WriteLine("  SearchText = SearchText.replace( /\\s*$/, '' );");
            writer.WriteLine("  document.location.href = '" + SPContext.Current.Web.Url + @"/Pages/SearchResult.aspx?k=' + encodeURIComponent(SearchText) + '&type=' + SearchType +'&pagenum=' + pagenum;");
            writer.WriteLine("}");
            writer.WriteLine("");
            writer.WriteLine("-->");
            writer.WriteLine("</script>");
            writer.WriteLine("<!-- 블로그 검색바 시작 -->");
            writer.WriteLine("<table width=\"960\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\">");
            writer.WriteLine("  <tr>");
            writer.WriteLine("      <td align=\"center\">");
            writer.WriteLine("          <table width=\"960\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\">");
            writer.WriteLine("              <tr>");
            writer.WriteLine("                  <td width=\"8\" align=\"left\"><img src=\"/_layouts/images/blog_image/nav_left2.gif\"></td>");
            writer.WriteLine("                  <td width=\"239\" align=\"right\">");
            // The option values item, tag, category and people are what the type parameter carries
            // back into this control.
            writer.WriteLine("                      <select id=\"SearchBlogs\" name=\"SearchBlogs\">");
            writer.WriteLine("                          <option Selected='Selected' value=\"item\">게시글</option>");
            writer.WriteLine("                          <option value=\"tag\">태그</option>");
            writer.WriteLine("                          <option value=\"category\">블로그 카테고리</option>");
            writer.WriteLine("                          <option value=\"people\">사람</option>");
            writer.WriteLine("                      </select>");
            writer.WriteLine("                  </td>");
            writer.WriteLine("                  <td width=\"323\" align=\"left\">&nbsp;&nbsp;&nbsp;");
            // Pressing Enter runs TotalSearch and returns false, so the keystroke does not also
            // submit the page form.
            writer.WriteLine("                      <input name=\"Search\" id=\"Search\" type=\"text\" size=\"52\" class=\"inputbox\" onkeydown=\"javascript:if(event.keyCode == 13) {TotalSearch(); return false;} else { return;}\" />");
            writer.WriteLine("                  </td>");
            writer.WriteLine("                  <td width=\"56\" align=\"left\"><img src=\"/_layouts/images/blog_image/nav_scbt.gif\" width=\"47\" height=\"19\" onclick=\"javascript:return TotalSearch();\" style=\"cursor:hand;\"></td>");
            writer.WriteLine("                  <td width=\"49\" align=\"left\"><img src=\"/_layouts/images/blog_image/nav_hot_ico.gif\"></td>");
            writer.WriteLine("                  <td width=\"239\" align=\"left\"><span class=\"blog_txt1\">" + _strCache + "</span></td>");
            writer.WriteLine("                  <td width=\"46\" align=\"right\"><img src=\"/_layouts/images/blog_image/nav_right2.gif\"></td>");            
            writer.WriteLine("              </tr>");
            writer.WriteLine("          </table>");
            writer.WriteLine("      </td>");
            writer.WriteLine("  </tr>");
            writer.WriteLine("</table>");
            writer.WriteLine("<!-- 블로그 검색바 끝 -->");

            // The refill script is written only when both k and type were present. Each value is
            // encoded as a JavaScript string literal because it goes inside single quotes.
            if (!string.IsNullOrEmpty(this._strKeyword) && !string.IsNullOrEmpty(this._strType))
            {
                writer.WriteLine("<script>");
                writer.WriteLine("  document.all.Search.value = '" + SPHttpUtility.EcmaScriptStringLiteralEncode(this._strKeyword) + "';");
                writer.WriteLine("  document.all.SearchBlogs.value = '" + SPHttpUtility.EcmaScriptStringLiteralEncode(this._strType) + "';");
                writer.WriteLine("</script>");
            } 
        }

        #region "****** 관심 태그 정보 ******"
        /// <summary>
        /// 관심 태그 정보
        /// </summary>
        /// <returns>태그 string</returns>
        private string GetInterestTags()
        {
            // Builds one anchor per row of the tag query. Each anchor calls CategorySearch('tag',
            // name, '1'), and the anchors are separated by ' | '.
            string rtnVal = string.Empty;

            try
            {
                //BLOG 정보를 가져온다.
                SqlDbAgent oSqlDbAgent = new SqlDbAgent("BlogWiki");
                DataSet oDataSet = new DataSet();
                List<SqlParameter> parameters = new List<SqlParameter>();

                // The agent gets the procedure name, an empty parameter list and CommandType.Text.
                // The rows come from the first table of the result and are read through their
                // TagName column.
                oDataSet = oSqlDbAgent.GetDataSet("dbo.up_SelectInterestTags", parameters, CommandType.Text);
                DataView dv = new DataView(oDataSet.Tables[0]);

                if (dv.Count > 0)
                {
                    foreach (DataRowView drv in dv)
                    {
                        // The tag name in the href is encoded as a JavaScript string literal and
                        // then HTML-encoded, because it sits inside an attribute. The link text is
                        // only HTML-encoded.
                        rtnVal += "<a href=\"javascript:CategorySearch('tag', '" + SPHttpUtility.HtmlEncode(SPHttpUtility.EcmaScriptStringLiteralEncode(drv["TagName"].ToString())) + "','1');\">" + SPHttpUtility.HtmlEncode(drv["TagName"].ToString()) + "</a> | ";
                    }
                }

                // Drops the trailing ' | ' after the last link. With no rows the string is empty,
                // Remove throws, and the catch returns an empty string.
                rtnVal = rtnVal.Remove(rtnVal.Length - 3);

            }
            catch
            {
                // Any failure, including a database error, gives an empty string, which OnLoad
                // caches like any other result.
                rtnVal = "";
            }

            return rtnVal;
        }
        #endregion


        #region ************** Private Property **************
        private string _strKeyword = string.Empty;
        private string _strType = string.Empty;
	
        /// <summary>
        /// Tag links HTML read from the page cache in OnLoad and written out in Render.
        /// </summary>
        private string _strCache = string.Empty;
        #endregion
    }
}
