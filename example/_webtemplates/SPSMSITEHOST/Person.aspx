<%@ Page Language="C#" %>
<%@ Register TagPrefix="BlogWiki" Namespace="BlogWiki.Poc.WebControls" Assembly="BlogWiki.Poc.WebControls" %>
<%@ Register TagPrefix="BlogWikiParts" Namespace="BlogWiki.Poc.WebParts" Assembly="BlogWiki.Poc.WebParts" %>
<%--
  Example site: the MySite host's profile page (/my/Person.aspx?accountname=<login>, template SPSMSITEHOST):
  the personal-site menu, the profile of accountname (the signed-in user's without it) and its visit counts.
--%>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>내 프로필</title>
</head>
<body>
<form id="aspnetForm" runat="server">
    <BlogWiki:MySiteTopMenu ID="MySiteTopMenu" runat="server" />
    <table border="0" cellspacing="0" cellpadding="0">
        <tr valign="top">
            <td width="200">
                <BlogWiki:MySiteInformation ID="MySiteInformation" runat="server" />
                <BlogWiki:SiteVisitCount ID="SiteVisitCount" runat="server" />
                <BlogWiki:SiteVisitCountGraph ID="SiteVisitCountGraph" runat="server" />
            </td>
            <td><BlogWikiParts:MySiteProfileInfo ID="MySiteProfileInfo" runat="server" /></td>
        </tr>
    </table>
</form>
</body>
</html>
