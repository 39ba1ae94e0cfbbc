<%@ Page Language="C#" Inherits="BlogWiki.Poc.Pages.WikiCategory, BlogWiki.Poc.Pages" %>
<%-- 위키 분류 선택 팝업: WikiCategoryControl opens it and Confirm hands the path to its setMyValue. --%>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>위키 분류 선택</title>
</head>
<body>
<form id="form1" runat="server">
    <asp:TreeView ID="tvCategory" runat="server" ShowLines="true" />
    <div>
        선택한 분류: <asp:TextBox ID="txtCurSelected" runat="server" ReadOnly="true" Width="400" />
        <asp:HiddenField ID="currentSelectedValue" runat="server" />
        <asp:Button ID="btnConfirm" runat="server" Text="확인" UseSubmitBehavior="false" />
    </div>
</form>
</body>
</html>
