<%@ Page Language="C#" %>
<%@ Register TagPrefix="BlogWiki" Namespace="BlogWiki.Poc.WebControls" Assembly="BlogWiki.Poc.WebControls" %>
<%@ Import Namespace="System.Web.UI.WebControls.WebParts" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%@ Import Namespace="Microsoft.SharePoint.WebPartPages" %>
<%--
  Example site: a personal site's home page (/personal/<login>, template SPSPERS). Its web part zones
  show the parts the page's SPLimitedWebPartManager holds, zone by zone, in order: fresh instances of
  each stored part's type with its stored title, as SharePoint builds a web part page. Above them the
  personal-site menu; MySiteChangeWebParts rearranges the parts on the site's first visit.
--%>
<script runat="server">
    static readonly string[] ZoneIds = { "TopZone", "MiddleLeftZone", "MiddleRightZone", "BottomZone" };

    protected override void OnInit(EventArgs e)
    {
        base.OnInit(e);
        SPWeb web = SPContext.Current.Web;
        SPFile page = web.RootFolder.Files["default.aspx"];
        int count = 0;
        using (SPLimitedWebPartManager manager = page.GetLimitedWebPartManager(PersonalizationScope.Shared))
        {
            foreach (string zoneId in ZoneIds)
            {
                Control zone = FindControl(zoneId);
                foreach (System.Web.UI.WebControls.WebParts.WebPart stored in manager.WebParts)
                {
                    if (manager.GetZoneID(stored) != zoneId) continue;
                    System.Web.UI.WebControls.WebParts.WebPart part = (System.Web.UI.WebControls.WebParts.WebPart)Activator.CreateInstance(stored.GetType());
                    part.Title = stored.Title;
                    part.ID = "WebPart" + (++count);
                    zone.Controls.Add(new LiteralControl("<div class=\"ms-WPTitle\">" + HttpUtility.HtmlEncode(stored.Title) + "</div><div class=\"ms-WPBody\">"));
                    zone.Controls.Add(part);
                    zone.Controls.Add(new LiteralControl("</div>"));
                }
            }
        }
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title><%= HttpUtility.HtmlEncode(SPContext.Current.Web.Title) %></title>
</head>
<body>
<form id="aspnetForm" runat="server">
    <BlogWiki:MySiteChangeWebParts ID="MySiteChangeWebParts" runat="server" />
    <BlogWiki:MySiteTopMenu ID="MySiteTopMenu" runat="server" />
    <h1><%= HttpUtility.HtmlEncode(SPContext.Current.Web.Title) %></h1>
    <table width="100%">
        <tr><td colspan="2"><div id="TopZone" runat="server" class="zone" /></td></tr>
        <tr valign="top">
            <td width="50%"><div id="MiddleLeftZone" runat="server" class="zone" /></td>
            <td width="50%"><div id="MiddleRightZone" runat="server" class="zone" /></td>
        </tr>
        <tr><td colspan="2"><div id="BottomZone" runat="server" class="zone" /></td></tr>
    </table>
</form>
</body>
</html>
