<%@ Page Language="C#" Inherits="BlogWiki.Poc.Pages.WikiCategoryMng, BlogWiki.Poc.Pages" %>
<%-- 위키 분류 관리자 페이지: the category tree kept in the web property _WikiCategory. --%>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>위키 분류 관리</title>
</head>
<body>
<form id="form1" runat="server">
    <asp:TreeView ID="tvCategory" runat="server" ShowLines="true" />
    <div>
        <asp:TextBox ID="txtAdd" runat="server" />
        <asp:Button ID="btnAdd" runat="server" Text="추가" />
        <asp:Button ID="btnDel" runat="server" Text="삭제" />
        <asp:Button ID="btnSave" runat="server" Text="저장" />
        <asp:Button ID="btnRestore" runat="server" Text="복원" />
    </div>
</form>
</body>
</html>
