<%@ Page Language="C#" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%@ Import Namespace="Microsoft.SharePoint.WebControls" %>
<%--
  Example site: the edit form of a wiki page's properties (<wiki web>/Wiki Pages/Forms/EditForm.aspx?List=<id>&ID=<n>),
  as SharePoint's list form: the WikiCategory field's FieldRenderingControl in Edit mode. Save puts the control's
  Value on the item and Update() validates it through the field's GetValidatedString; a refusal shows its message.
  A wiki library without the field (e.g. /DevTeam/Wiki) has nothing to edit here.
--%>
<script runat="server">
    BaseFieldControl category;

    SPListItem Item { get { return SPContext.Current.ListItem; } }

    protected override void OnInit(EventArgs e)
    {
        base.OnInit(e);
        if (Item == null) throw new HttpException(404, "No such item.");
        foreach (SPField field in Item.Fields)
            if (field.InternalName == "WikiCategory")
                category = field.FieldRenderingControl;
        Save.Visible = category != null;
        if (category == null) return;
        category.ID = "WikiCategory";
        category.ControlMode = SPControlMode.Edit;
        CategoryCell.Controls.Add(category);
    }

    protected void Save_Click(object sender, EventArgs e)
    {
        SPListItem item = Item;
        item[category.FieldName] = category.Value;
        try
        {
            item.Update();
            Message.Text = "저장했습니다.";
        }
        catch (SPFieldValidationException ex)
        {
            Message.Text = ex.Message;
        }
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title><%= HttpUtility.HtmlEncode(Item.Name) %> - 편집</title>
</head>
<body>
<form id="aspnetForm" runat="server">
    <h1><%= HttpUtility.HtmlEncode(Item.Name.Replace(".aspx", "")) %></h1>
    <table>
        <tr><td>분류</td><td id="CategoryCell" runat="server"></td></tr>
    </table>
    <p><asp:Button ID="Save" runat="server" Text="저장" OnClick="Save_Click" />
       <asp:Label ID="Message" runat="server" CssClass="form-message" EnableViewState="false" /></p>
</form>
</body>
</html>
