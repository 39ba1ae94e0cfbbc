/*
 * Renders a fixed-size HTML box listing team blogs, with one table row for each record returned by
 * dbo.up_SelectTeamBlogRank. Each row shows a numbered rank icon, a link to the blog and its post
 * count. Render builds all the rows into a string first and then writes them inside the outer
 * table. Because of that order, an empty result or any exception still produces the whole box,
 * with a message row where the list would be.
 */
namespace BlogWiki.Poc.WebParts
{
	using System;
	using System.Web.UI.WebControls;
	using Microsoft.SharePoint;
	using Microsoft.SharePoint.WebControls;
	using Microsoft.SharePoint.WebPartPages;
    using System.Data;
    using System.Web;
    using System.Web.UI;
    using BlogWiki.Poc.Common;
    using System.Collections.Generic;
    using System.Data.SqlClient;


	public class TeamBlogRank : Microsoft.SharePoint.WebPartPages.WebPart
	{

		
		#region Event Handler


		protected override void Render(System.Web.UI.HtmlTextWriter writer)
		{
            string sTempData = string.Empty;

            // The agent is built with the name "BlogWiki" and asked for a DataSet with an empty
            // parameter list; only the first table is read.
            SqlDbAgent sqlDbAgent = new SqlDbAgent("BlogWiki");
            DataSet dataSet = new DataSet();
            try
            {
                List<SqlParameter> spList = new List<SqlParameter>();

                dataSet = sqlDbAgent.GetDataSet("dbo.up_SelectTeamBlogRank", spList, CommandType.Text);

                DataView dv = new DataView(dataSet.Tables[0]);

                if (dv.Count > 0)
                {
                  int nCnt = 0;
                  string sName = string.Empty;
                  string sUrl = string.Empty;
                  string sCnt = string.Empty;
                    foreach (DataRowView dr in dv) 
                    {
                        nCnt++;
                        sName = dr["BlogName"].ToString();                      
                        sUrl = dr["BlogUrl"].ToString();
                        sCnt = dr["PostCnt"].ToString();


                        sTempData += @"<tr>";
                        // nCnt is the 1-based row position appended after list_0, so row 1 uses
                        // list_01.gif and row 10 uses list_010.gif.
                        sTempData += @" <td width=""22"" height=""22""><img src=""/_layouts/images/blog_image/list_0" + nCnt + @".gif"" width=""13"" height=""13""></td>";
                        // The URL is attribute-encoded for the href, and the name and count are
                        // HTML-encoded as cell text.
                        sTempData += @" <td width=""163"" height=""22""><a href=""" + HttpUtility.HtmlAttributeEncode(sUrl) + @""" class=""blog_txt1a"">"+HttpUtility.HtmlEncode(sName)+@"</a></td>";
                        sTempData += @" <td width=""50""><img src=""/_layouts/images/blog_image/Point.gif"" border=""0""> " + HttpUtility.HtmlEncode(sCnt) + @"</td>";
                        sTempData += @"</tr>";
                    }
                }
                else { 
                    // With no rows, a single centred message row stands in for the list.
                    sTempData = @"<tr>";
                    sTempData += @" <td width=""100%"" align=""center"" height=""210"" class=""blog_txt1"">베스트 팀블로그가 없습니다.</td>";
                    sTempData += @"</tr>";
                }
            }

            catch (Exception err) {
                // Any failure while querying or building rows discards the rows built so far and
                // shows one row with the HTML-encoded exception message.
                sTempData = @"<tr>";
                sTempData += @" <td width=""100%"" align=""center"" height=""210"" class=""blog_txt1"">오류가 발생하였습니다.<BR>"+HttpUtility.HtmlEncode(err.Message)+"</td>";
                sTempData += @"</tr>";
            }

            finally {
                // The DataView is only read inside try, so disposing the DataSet here comes after
                // every read.
                dataSet.Dispose();                
            }

            writer.WriteLine(@"<table width=""238"" height=""249"" border=""0"" cellspacing=""0"" cellpadding=""0"" background=""/_layouts/images/blog_image/list_tim_blog_bg.gif"">");
            writer.WriteLine(@"  <tr>");
            writer.WriteLine(@"  	<td height=""29""><img src=""/_layouts/images/blog_image/list_tim_blog_title.gif""></td>");
            writer.WriteLine(@"	</tr>");
            writer.WriteLine(@"	<tr>");
            writer.WriteLine(@"		<td height=""8""></td>");
            writer.WriteLine(@"	</tr>");
            writer.WriteLine(@"	<tr>");
            writer.WriteLine(@"		<td height=""100%"" align=""center"" valign=""top"">");
            writer.WriteLine(@"  		<table width=""215"" border=""0"" cellspacing=""0"" cellpadding=""0"">");
            // sTempData holds only tr elements, and they go inside the inner 215-pixel table.
            writer.WriteLine(sTempData);
            writer.WriteLine(@"			</table>");
            writer.WriteLine(@"		</td>");
            writer.WriteLine(@"	</tr>");
            writer.WriteLine(@"	<tr>");
            writer.WriteLine(@"		<td height=""7""><img src=""/_layouts/images/blog_image/list_tim_blog_bottom.gif""></td>");
            writer.WriteLine(@"	</tr>");
            writer.WriteLine(@"</table>");
		}


		#endregion Event Handler
	}
}
