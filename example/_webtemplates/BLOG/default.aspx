<%@ Page Language="C#" %>
<%@ Register TagPrefix="BlogWiki" Namespace="BlogWiki.Poc.WebControls" Assembly="BlogWiki.Poc.WebControls" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%--
  Example site: a blog's home page (webs of template BLOG: the team blogs and the personal blogs). On a web's
  first visit MyBlogFeatureAvtivate turns on the portal's "CKS EBE" feature there and reloads the page.
--%>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title><%= HttpUtility.HtmlEncode(SPContext.Current.Web.Title) %></title>
</head>
<body>
<form id="aspnetForm" runat="server">
<% SPWeb web = SPContext.Current.Web; %>
    <BlogWiki:MyBlogFeatureAvtivate ID="MyBlogFeatureAvtivate" runat="server" />
    <p><a href="/">BlogWiki 포털</a></p>
    <h1><%= HttpUtility.HtmlEncode(web.Title) %></h1>
    <p>MasterUrl <span class="master"><%= HttpUtility.HtmlEncode(web.MasterUrl) %></span></p>
    <BlogWiki:BlogVisitCount ID="BlogVisitCount" runat="server" />
</form>
</body>
</html>
