<%@ Page Language="C#" %>
<%@ Register TagPrefix="BlogWiki" Namespace="BlogWiki.Poc.WebControls" Assembly="BlogWiki.Poc.WebControls" %>
<%@ Register TagPrefix="BlogWikiParts" Namespace="BlogWiki.Poc.WebParts" Assembly="BlogWiki.Poc.WebParts" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%--
  Example site: the wiki portal's home page (webs of template WIKI, e.g. /WikiPortal). Left column: search box,
  the user's wiki activity, the category tree; centre: the create menu, new and best wikis, today's pictures.
--%>
<script runat="server">
    // Wiki categories: Mono's TreeView fills a node in a client callback under a stand-in node whose text is
    // its index, so WikiTree's keys would read "0>언어학"; the example expands WikiTree by postback, on the real node.
    protected override void OnPreRenderComplete(EventArgs e)
    {
        base.OnPreRenderComplete(e);
        foreach (Control control in WikiTree.Controls)
            if (control is TreeView) ((TreeView)control).PopulateNodesFromClient = false;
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
    <p><a href="/">BlogWiki 포털</a></p>
    <h1><%= HttpUtility.HtmlEncode(SPContext.Current.Web.Title) %></h1>
    <table border="0" cellspacing="0" cellpadding="0">
        <tr valign="top">
            <td width="200">
                <BlogWiki:WikiSearch ID="WikiSearch" runat="server" />
                <BlogWiki:WikiStatistics ID="WikiStatistics" runat="server" />
                <%-- wiki categories: the category tree, its links to the category results page --%>
                <BlogWiki:WikiTree ID="WikiTree" runat="server" ResultPage="/_layouts/WikiCategory/FindWikiCategory.aspx" />
            </td>
            <td>
                <BlogWiki:WikiCreated ID="WikiCreated" runat="server"
                    WhatisWikiURL="/WikiPortal/Wiki Pages/위키란.aspx" WikiQandAURL="/WikiPortal/Wiki Pages/묻고 답하기.aspx" />
                <table border="0" cellspacing="0" cellpadding="0">
                    <tr valign="top">
                        <td><BlogWikiParts:NewWiki ID="NewWiki" runat="server" /></td>
                        <td><BlogWikiParts:WikiBestList ID="WikiBestList" runat="server" /></td>
                    </tr>
                    <tr><td colspan="2"><BlogWikiParts:WikiTodayPictures ID="WikiTodayPictures" runat="server" /></td></tr>
                    <%-- wiki categories: top categories with their sub-categories, settings link for admins --%>
                    <tr><td colspan="2"><BlogWikiParts:WikiCategory ID="WikiCategory" runat="server" /></td></tr>
                </table>
            </td>
        </tr>
    </table>
</form>
</body>
</html>
