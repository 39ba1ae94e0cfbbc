<%@ Page Language="C#" %>
<%@ Register TagPrefix="BlogWiki" Namespace="BlogWiki.Poc.WebControls" Assembly="BlogWiki.Poc.WebControls" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%--
  Example site: a wiki page (/<wiki web>/Wiki Pages/<page>.aspx), served as SharePoint serves it: its library's
  page template with the page as SPContext.Current.ListItem (List and ID, added by the routing). Shows the page's
  text with its wiki links and the Best Wiki button.
--%>
<script runat="server">
    SPListItem Item { get { return SPContext.Current.ListItem; } }

    protected void Page_Load(object sender, EventArgs e)
    {
        if (Item == null)
        {
            Response.StatusCode = 404; // no wiki page named
            Response.End();
        }
    }

    string Content()
    {
        SPFieldMultiLineText field = (SPFieldMultiLineText)Item.Fields[SPBuiltInFieldId.WikiField];
        return field.ProcessWikiLinks(Item[SPBuiltInFieldId.WikiField] as string, Item);
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title><%= HttpUtility.HtmlEncode(Item.Name.Replace(".aspx", "")) %></title>
</head>
<body>
<form id="aspnetForm" runat="server">
    <p><a href="/">BlogWiki 포털</a> &gt; <a href="<%= HttpUtility.HtmlAttributeEncode(SPContext.Current.Web.Url) %>"><%= HttpUtility.HtmlEncode(SPContext.Current.Web.Title) %></a></p>
    <h1><%= HttpUtility.HtmlEncode(Item.Name.Replace(".aspx", "")) %></h1>
    <div class="toolbar"><BlogWiki:BestWiki ID="BestWiki" runat="server" />
        <a class="edit-properties" href="<%= HttpUtility.HtmlAttributeEncode(Uri.EscapeUriString(SPContext.Current.Web.Url + "/" + Item.ParentList.Forms[PAGETYPE.PAGE_EDITFORM].Url) + "?List=" + Item.ParentList.ID + "&ID=" + Item.ID) %>">속성 편집</a></div>
    <div class="wiki-content"><%= Content() %></div>
    <p class="modified">마지막 수정 <%= Item[SPBuiltInFieldId.Modified] %></p>
</form>
</body>
</html>
