<%@ Page Language="C#" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%-- Example site: the home page of a web whose template has no page of its own under _webtemplates/<template>/. --%>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title><%= HttpUtility.HtmlEncode(SPContext.Current.Web.Title) %></title>
</head>
<body>
<form id="aspnetForm" runat="server">
<% SPWeb web = SPContext.Current.Web; %>
    <p><a href="/">BlogWiki 포털</a></p>
    <h1><%= HttpUtility.HtmlEncode(web.Title) %></h1>
    <p>템플릿 <span class="template"><%= HttpUtility.HtmlEncode(web.WebTemplate) %></span>,
       MasterUrl <span class="master"><%= HttpUtility.HtmlEncode(web.MasterUrl) %></span>,
       CustomMasterUrl <span class="custommaster"><%= HttpUtility.HtmlEncode(web.CustomMasterUrl) %></span></p>
    <h3>목록</h3>
    <ul><% foreach (SPList list in web.Lists) { %><li><%= HttpUtility.HtmlEncode(list.Title) %></li><% } %></ul>
    <h3>하위 사이트</h3>
    <ul><% foreach (SPWeb sub in web.Webs) { %><li><a href="<%= HttpUtility.HtmlAttributeEncode(sub.Url) %>"><%= HttpUtility.HtmlEncode(sub.Title) %></a></li><% } %></ul>
</form>
</body>
</html>
