<%@ Page Language="C#" %>
<%@ Register TagPrefix="BlogWiki" Namespace="BlogWiki.Poc.WebControls" Assembly="BlogWiki.Poc.WebControls" %>
<%@ Register TagPrefix="BlogWikiParts" Namespace="BlogWiki.Poc.WebParts" Assembly="BlogWiki.Poc.WebParts" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%-- Example site: the blog portal's home page (root web "/", template BLOGWIKI.POC.BLOGPORTALTEMPLATE). --%>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>BlogWiki 포털</title>
</head>
<body>
<form id="aspnetForm" runat="server">
    <h1><%= HttpUtility.HtmlEncode(SPContext.Current.Web.Title) %></h1>
    <BlogWiki:BlogSearchBar ID="BlogSearchBar" runat="server" />
    <p>로그인: <%= HttpUtility.HtmlEncode(SPContext.Current.Web.CurrentUser.Name) %> (<%= HttpUtility.HtmlEncode(SPContext.Current.Web.CurrentUser.LoginName) %>)</p>
    <ul>
        <li><a href="/DevTeam">개발팀 블로그</a></li>
        <li><a href="/SalesTeam">영업팀 블로그</a></li>
        <li><a href="/WikiPortal">위키 포털</a></li>
        <li><a href="/SiteDirectory">사이트 디렉터리</a></li>
        <li><a href="/my">내 사이트</a></li>
    </ul>
    <table><tr valign="top">
        <td><BlogWiki:BlogCategories ID="BlogCategories" runat="server" /></td>
        <td><BlogWikiParts:TeamBlogRank ID="TeamBlogRank" runat="server" /></td>
    </tr></table>
    <BlogWiki:MyInformation ID="MyInformation" runat="server" />
    <BlogWiki:SiteAdminArea ID="SiteAdminArea" runat="server">
        <p class="site-admin-area"><a href="/_layouts/BlogWikiAdmin.aspx">사이트 관리 (기능 활성화, 타이머 작업)</a></p>
    </BlogWiki:SiteAdminArea>
</form>
</body>
</html>
