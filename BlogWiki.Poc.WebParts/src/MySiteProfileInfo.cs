/*
 * Renders a fixed HTML table of profile details for one user. The account comes from an
 * accountname request parameter. When that parameter is missing or empty, the seven values are
 * read through ProfileHelper.GetProfileInfo; otherwise they are read through
 * ProfileHelper.GetProfileByLoginID for that account. The birthday is then reformatted to month
 * and day, and each value is written into its own row under a header. Everything happens in one
 * pass inside Render, with no child controls and no stored state.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.Office.Server.Search.Query;
using BlogWiki.Poc.Common;

namespace BlogWiki.Poc.WebParts
{
	public class MySiteProfileInfo : WebPart
	{
        protected override void Render(HtmlTextWriter writer)	        
		{
	        string accountname = string.Empty;
	        string prefName= string.Empty;
	        string workEmail = string.Empty;
	        string spsBirthday= string.Empty;
	        string skill= string.Empty;
	        string interest= string.Empty;
	        string responsibility= string.Empty;
	        string abountme= string.Empty;
	        
	        // Request.Params searches the query string, form, cookies and server variables
	        // together, and the ternary maps an absent parameter to an empty string, so missing
	        // and blank values choose the same branch below.
	        accountname =  Page.Request.Params["accountname"]!=null?Page.Request.Params["accountname"]:"";

            if (accountname == "")
	        {
				
			    // These keys are profile property names passed straight to the helper; the same
			    // seven keys are repeated in the other branch, so adding a field means editing
			    // both lists and the markup.
			    prefName =  ProfileHelper.GetProfileInfo("PreferredName");
			    workEmail =  ProfileHelper.GetProfileInfo("WorkEmail");
			    spsBirthday =  ProfileHelper.GetProfileInfo("SPS-Birthday");
			    skill =  ProfileHelper.GetProfileInfo("SPS-Skills");
			    interest =  ProfileHelper.GetProfileInfo("SPS-Interests");
			    responsibility = ProfileHelper.GetProfileInfo("SPS-Responsibility");
			    abountme = ProfileHelper.GetProfileInfo("AboutMe");
			}
	        else
	        {
			    // The account name is passed through exactly as it was received from the request,
			    // with one helper call per property.
			    prefName =  ProfileHelper.GetProfileByLoginID(accountname, "PreferredName");
			    workEmail =  ProfileHelper.GetProfileByLoginID(accountname, "WorkEmail");
			    spsBirthday =  ProfileHelper.GetProfileByLoginID(accountname, "SPS-Birthday");
			    skill =  ProfileHelper.GetProfileByLoginID(accountname, "SPS-Skills");
			    interest =  ProfileHelper.GetProfileByLoginID(accountname, "SPS-Interests");
			    responsibility = ProfileHelper.GetProfileByLoginID(accountname, "SPS-Responsibility");
			    abountme = ProfileHelper.GetProfileByLoginID(accountname, "AboutMe");
			}
            // Only the literal "--" is left unchanged. Any other value goes through
            // Convert.ToDateTime, which parses with the current thread culture, and is reformatted
            // as a two-digit month and day with Korean suffixes, so the seventh day of the third
            // month prints as 03월 07일.
            if(spsBirthday!="--")
				spsBirthday = Convert.ToDateTime(spsBirthday).ToString("MM월 dd일");
			
			// Markup is written piece by piece with no line breaks. The outer table holds a header
			// row with an icon and a title, then a row containing an inner bordered table of
			// detail rows.
			writer.Write("<table width=\"100%\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\">");
		    writer.Write("    <tr>");
		    writer.Write("        <td width=\"100%\" height=\"28\">");
		    writer.Write("          <table width=\"100%\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\">");
		    writer.Write("    \t\t    <tr>");
		    writer.Write("    \t\t    \t<td width=\"18\"><img src=\"/_layouts/images/wiki_image/mysite_info_ico.gif\" width=\"21\" height=\"18\"></td>");
		    writer.Write("    \t\t    \t<td width=\"18\" style=\"padding-left:5px\"></td>");
		    writer.Write("    \t\t    \t<td width=\"98%\"> <b> 내 프로필 정보 </b></td>");
		    writer.Write("    \t\t    </tr>");
		    writer.Write("    \t    </table>");
		    writer.Write("        </td>");
		    writer.Write("    </tr>");
		    writer.Write("    <tr>");
		    writer.Write("    \t<td>");
		    writer.Write("    \t    <table width=\"100%\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\">");
		    writer.Write("    \t    \t<tr>");
		    writer.Write("    \t    \t\t<td height=\"163\" align=\"center\" bgcolor=\"F8F8F8\" class=\"border01\">");
		    writer.Write("    \t    \t\t    <table width=\"95%\" height=\"20\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\">");
		    writer.Write("    \t    \t\t    \t<tr>");
		    writer.Write("    \t    \t\t    \t\t<td width=\"11\" align=\"right\"><img src=\"/_layouts/images/wiki_image/mysite_bl.gif\"></td>");
		    writer.Write("    \t    \t\t    \t\t<td width=\"71\" align=\"right\" class=\"mysite_pix2\">닉네임 :</td>");
		    // Name and work email share one row, with the email in parentheses; both are
		    // HTML-encoded so that profile text is shown as text inside the cell.
		    writer.Write("    \t    \t\t    \t\t<td height=\"19\" class=\"mysite_pix3\">" + SPHttpUtility.HtmlEncode(prefName) + " (" + SPHttpUtility.HtmlEncode(workEmail) + ")</td>");
		    writer.Write("    \t    \t\t    \t</tr>");
		    writer.Write("    \t    \t\t    \t<tr>");
		    writer.Write("    \t    \t\t    \t\t<td align=\"right\"><img src=\"/_layouts/images/wiki_image/mysite_bl.gif\"></td>");
		    writer.Write("    \t    \t\t    \t\t<td align=\"right\" class=\"mysite_pix2\">기   술 :</td>");
		    writer.Write("    \t    \t\t    \t\t<td height=\"19\" class=\"mysite_pix3\">" + SPHttpUtility.HtmlEncode(skill) + "</td>");
		    writer.Write("    \t    \t\t    \t</tr>");
		    writer.Write("    \t    \t\t    \t<tr>");
		    writer.Write("    \t    \t\t    \t\t<td align=\"right\"><img src=\"/_layouts/images/wiki_image/mysite_bl.gif\"></td>");
		    writer.Write("    \t    \t\t    \t\t<td align=\"right\" class=\"mysite_pix2\">업   무 :</td>");
		    writer.Write("    \t    \t\t    \t\t<td height=\"19\" class=\"mysite_pix3\">" + SPHttpUtility.HtmlEncode(responsibility) + "</td>");
		    writer.Write("    \t    \t\t    \t</tr>");
		    writer.Write("    \t    \t\t    \t<tr>");
		    writer.Write("    \t    \t\t    \t\t<td align=\"right\"><img src=\"/_layouts/images/wiki_image/mysite_bl.gif\"></td>");
		    writer.Write("    \t    \t\t    \t\t<td align=\"right\" class=\"mysite_pix2\">생   일 :</td>");
		    writer.Write("    \t    \t\t    \t\t<td height=\"19\" class=\"mysite_pix3\">" + SPHttpUtility.HtmlEncode(spsBirthday) + "</td>");
		    writer.Write("    \t    \t\t    \t</tr>");
		    writer.Write("    \t    \t\t    \t<tr>");
		    writer.Write("    \t    \t\t    \t\t<td align=\"right\"><img src=\"/_layouts/images/wiki_image/mysite_bl.gif\"></td>");
		    writer.Write("    \t    \t\t    \t\t<td align=\"right\" class=\"mysite_pix2\">취   미 :</td>");
		    writer.Write("    \t    \t\t    \t\t<td height=\"19\" class=\"mysite_pix3\">" + SPHttpUtility.HtmlEncode(interest) + "</td>");
		    writer.Write("    \t    \t\t    \t</tr>");
		    writer.Write("    \t    \t\t    \t<tr>");
		    // The last row has no bullet image or label, and its cell is taller, at 60 pixels, to
		    // hold the free-text about-me value.
		    writer.Write("    \t    \t\t    \t\t<td align=\"right\"></td>");
		    writer.Write("    \t    \t\t    \t\t<td align=\"right\" class=\"mysite_pix2\"></td>");
		    writer.Write("    \t    \t\t    \t\t<td class=\"mysite_pix3\" height=\"60\">" + abountme + "</td>");
		    writer.Write("    \t    \t\t    \t</tr>");
		    writer.Write("    \t    \t\t    </table>");
		    writer.Write("    \t    \t\t</td>");
		    writer.Write("    \t    \t</tr>");
		    writer.Write("    \t    </table>");
		    writer.Write("        </td>");
		    writer.Write("    </tr>");
		    writer.Write("</table>");
		}
	}
}
