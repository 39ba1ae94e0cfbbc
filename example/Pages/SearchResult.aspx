<%@ Page Language="C#" %>
<%@ Register TagPrefix="BlogWiki" Namespace="BlogWiki.Poc.WebControls" Assembly="BlogWiki.Poc.WebControls" %>
<%@ Register TagPrefix="BlogWikiParts" Namespace="BlogWiki.Poc.WebParts" Assembly="BlogWiki.Poc.WebParts" %>
<%-- Example site: the blog portal's search results page (/Pages/SearchResult.aspx?k=..&type=..&pagenum=N),
     where BlogSearchBar, the category and tag links and CustPageCntrl's page links lead. --%>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>블로그 검색</title>
</head>
<body>
<form id="aspnetForm" runat="server">
    <p><a href="/">BlogWiki 포털</a></p>
    <BlogWiki:BlogSearchBar ID="BlogSearchBar" runat="server" />
    <BlogWikiParts:BlogSearchResult ID="BlogSearchResult" runat="server" />
</form>
</body>
</html>
