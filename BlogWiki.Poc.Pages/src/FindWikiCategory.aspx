<%@ Page Language="C#" Inherits="BlogWiki.Poc.Pages.FindWikiCategory, BlogWiki.Poc.Pages" MasterPageFile="~/_layouts/application.master" %>
<%-- 위키 분류별 위키 문서 출력 페이지: FindWikiCategory.aspx?key=A>B --%>
<asp:Content ID="PageTitle" ContentPlaceHolderID="PlaceHolderPageTitle" runat="server" />
<asp:Content ID="PageSubtitle" ContentPlaceHolderID="PlaceHolderPageSubtitle" runat="server" />
<asp:Content ID="Main" ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <div class="wiki-category-nav">
        <asp:Label ID="upperHrefLabel" runat="server" Visible="false" Text="상위 분류: " />
        <asp:HyperLink ID="upperHref" runat="server" Visible="false" />
        <div class="wiki-category-siblings">같은 분류:
            <asp:Repeater ID="SiblingCategories" runat="server">
                <ItemTemplate><a href="<%# Eval("Url") %>"><%# Eval("Name") %></a></ItemTemplate>
            </asp:Repeater>
        </div>
        <div class="wiki-category-children">하위 분류:
            <asp:Repeater ID="ChildCategories" runat="server">
                <ItemTemplate><a href="<%# Eval("Url") %>"><%# Eval("Name") %></a></ItemTemplate>
            </asp:Repeater>
        </div>
    </div>
    <asp:Repeater ID="Results" runat="server">
        <ItemTemplate>
            <div class="wiki-category-result">
                <h3><a href="<%# HttpUtility.HtmlAttributeEncode(Convert.ToString(Eval("FileRef"))) %>"><%# HttpUtility.HtmlEncode(Convert.ToString(Eval("FileLeafRef"))) %></a></h3>
                <p><%# HttpUtility.HtmlEncode(Convert.ToString(Eval("WikiField"))) %></p>
                <span class="wiki-category-author"><%# HttpUtility.HtmlEncode(Convert.ToString(Eval("Author"))) %></span>
            </div>
        </ItemTemplate>
    </asp:Repeater>
    <asp:Label ID="NohasContents" runat="server" Visible="false" Text="이 분류에 등록된 위키가 없습니다." />
</asp:Content>
