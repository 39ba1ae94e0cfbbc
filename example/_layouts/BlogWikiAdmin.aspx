<%@ Page Language="C#" MasterPageFile="~/_layouts/application.master" %>
<%@ Import Namespace="System.Collections.Generic" %>
<%@ Import Namespace="System.Text" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%@ Import Namespace="Microsoft.SharePoint.Administration" %>
<%@ Import Namespace="BlogWiki.Poc.Example" %>
<%--
  Example site: the administration SharePoint's Central Administration and site settings pages give.
  Webs and site collections with their master pages and active features; activate or deactivate an
  installed feature on one of them; the web application's registered timer jobs, run one now.
--%>
<script runat="server">
    SPWebApplication WebApp { get { return ExampleFarm.WebApplication; } }

    protected void Page_Load(object sender, EventArgs e)
    {
        // Central Administration's stand-in: for the portal's site administrators.
        bool admin;
        using (SPSite portal = new SPSite(ExampleFarm.Url))
            admin = portal.RootWeb.CurrentUser.IsSiteAdmin;
        if (!admin)
        {
            AdminArea.Visible = false;
            Message.Text = "포털의 사이트 관리자만 이 페이지를 사용할 수 있습니다.";
            return;
        }
        if (!IsPostBack)
        {
            foreach (SPSite site in WebApp.Sites)
            {
                Target.Items.Add(new ListItem("사이트 모음 " + site.ServerRelativeUrl, "site|" + site.Url));
                foreach (SPWeb web in site.AllWebs)
                    Target.Items.Add(new ListItem("웹 " + ServerRelative(web), "web|" + web.Url));
            }
            foreach (SPFeatureDefinition feature in SPFarm.Local.FeatureDefinitions)
                Feature.Items.Add(new ListItem(feature.DisplayName + " (" + feature.Scope + ")", feature.Id.ToString()));
        }
    }

    static string ServerRelative(SPWeb web)
    {
        return web.ServerRelativeUrl == "" ? "/" : web.ServerRelativeUrl;
    }

    protected void Activate_Click(object sender, EventArgs e) { ChangeFeature(true); }
    protected void Deactivate_Click(object sender, EventArgs e) { ChangeFeature(false); }

    // A property of the installed feature (what editing its feature.xml and reinstalling does), e.g. the
    // statistics job's ExecuteHour, so that "run now" below does its work without waiting for that hour.
    protected void SetProperty_Click(object sender, EventArgs e)
    {
        SPFeatureDefinition feature = SPFarm.Local.FeatureDefinitions[new Guid(Feature.SelectedValue)];
        SPFeatureProperty property = feature == null ? null : feature.Properties[PropertyKey.Text.Trim()];
        if (property == null)
        {
            Message.Text = HttpUtility.HtmlEncode("이 기능에는 속성 " + PropertyKey.Text + "이(가) 없습니다.");
            return;
        }
        Message.Text = HttpUtility.HtmlEncode(feature.DisplayName + ": " + property.Name + " = " + PropertyValue.Text + " (이전 값 " + property.Value + ")");
        property.Value = PropertyValue.Text;
    }

    void ChangeFeature(bool activate)
    {
        string[] target = Target.SelectedValue.Split(new[] { '|' }, 2);
        SPFeatureDefinition feature = SPFarm.Local.FeatureDefinitions[new Guid(Feature.SelectedValue)];
        string scope = target[0] == "site" ? "Site" : "Web";
        if (feature == null || feature.Scope.ToString() != scope)
        {
            Message.Text = "이 기능의 범위는 " + (feature == null ? "?" : feature.Scope.ToString()) + "입니다: " + scope + "에는 활성화할 수 없습니다.";
            return;
        }
        try
        {
            using (SPSite site = new SPSite(target[1]))
            using (SPWeb web = site.OpenWeb())
            {
                SPFeatureCollection features = scope == "Site" ? site.Features : web.Features;
                bool active = features[feature.Id] != null;
                if (activate == active)
                    Message.Text = feature.DisplayName + ": 이미 " + (active ? "활성화" : "비활성화") + "되어 있습니다 (" + target[1] + ").";
                else
                {
                    if (activate) features.Add(feature.Id); else features.Remove(feature.Id);
                    Message.Text = feature.DisplayName + ": " + (activate ? "활성화" : "비활성화") + "했습니다 (" + target[1] + ").";
                }
            }
        }
        catch (Exception ex)
        {
            Message.Text = HttpUtility.HtmlEncode(feature.DisplayName + ": " + ex.Message);
        }
    }

    protected void RunJob_Click(object sender, EventArgs e)
    {
        foreach (SPJobDefinition job in WebApp.JobDefinitions)
        {
            if (job.Id.ToString() != Job.SelectedValue) continue;
            try
            {
                job.Execute(Guid.NewGuid());
                Message.Text = HttpUtility.HtmlEncode(job.Name + ": 실행했습니다 (" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ").");
            }
            catch (Exception ex)
            {
                Message.Text = HttpUtility.HtmlEncode(job.Name + ": " + ex.Message);
            }
        }
    }

    protected void Page_PreRender(object sender, EventArgs e)
    {
        if (!AdminArea.Visible) return;
        // Webs and site collections as they are now (after this request's changes).
        StringBuilder rows = new StringBuilder();
        foreach (SPSite site in WebApp.Sites)
        {
            rows.Append(Row("site", site.ServerRelativeUrl, site.RootWeb.WebTemplate, "", "", Titles(site.Features)));
            foreach (SPWeb web in site.AllWebs)
                rows.Append(Row("web", ServerRelative(web), web.WebTemplate, web.MasterUrl, web.CustomMasterUrl, Titles(web.Features)));
        }
        Webs.Text = rows.ToString();

        // Registered timer jobs (refilled: activating BlogStatistic registers one).
        string selected = Job.SelectedValue;
        Job.Items.Clear();
        StringBuilder jobs = new StringBuilder();
        foreach (SPJobDefinition job in WebApp.JobDefinitions)
        {
            Job.Items.Add(new ListItem(job.Name, job.Id.ToString()));
            jobs.Append("<tr class=\"job\"><td class=\"name\">" + HttpUtility.HtmlEncode(job.Name) + "</td><td>" + HttpUtility.HtmlEncode(job.GetType().FullName)
                + "</td><td>" + HttpUtility.HtmlEncode(job.Schedule == null ? "" : job.Schedule.ToString()) + "</td></tr>");
        }
        if (Job.Items.FindByValue(selected) != null) Job.SelectedValue = selected;
        Jobs.Text = jobs.Length == 0 ? "<tr><td colspan=\"3\">등록된 타이머 작업이 없습니다.</td></tr>" : jobs.ToString();
        RunJob.Enabled = Job.Items.Count > 0;
    }

    static string Titles(SPFeatureCollection features)
    {
        List<string> titles = new List<string>();
        foreach (SPFeature feature in features)
            titles.Add(feature.Definition.DisplayName);
        return string.Join(", ", titles.ToArray());
    }

    static string Row(string kind, string url, string template, string master, string customMaster, string features)
    {
        return "<tr class=\"" + kind + "\"><td class=\"url\">" + HttpUtility.HtmlEncode(url) + "</td><td class=\"template\">" + HttpUtility.HtmlEncode(template)
            + "</td><td class=\"master\">" + HttpUtility.HtmlEncode(master) + "</td><td class=\"custommaster\">" + HttpUtility.HtmlEncode(customMaster)
            + "</td><td class=\"features\">" + HttpUtility.HtmlEncode(features) + "</td></tr>\n";
    }
</script>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">BlogWiki 관리</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">BlogWiki 관리</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <p><asp:Label ID="Message" runat="server" CssClass="message" EnableViewState="false" /></p>
    <asp:PlaceHolder ID="AdminArea" runat="server">
        <h3>사이트 모음과 웹</h3>
        <table border="1" cellpadding="3">
            <tr><th>URL</th><th>템플릿</th><th>MasterUrl</th><th>CustomMasterUrl</th><th>활성 기능</th></tr>
            <asp:Literal ID="Webs" runat="server" EnableViewState="false" />
        </table>
        <h3>기능</h3>
        <p>
            대상 <asp:DropDownList ID="Target" runat="server" />
            기능 <asp:DropDownList ID="Feature" runat="server" />
            <asp:Button ID="Activate" runat="server" Text="활성화" OnClick="Activate_Click" />
            <asp:Button ID="Deactivate" runat="server" Text="비활성화" OnClick="Deactivate_Click" />
        </p>
        <p>
            기능 속성 <asp:TextBox ID="PropertyKey" runat="server" Text="ExecuteHour" /> 값 <asp:TextBox ID="PropertyValue" runat="server" />
            <asp:Button ID="SetProperty" runat="server" Text="속성 설정" OnClick="SetProperty_Click" /> (위에서 고른 기능)
        </p>
        <h3>타이머 작업</h3>
        <table border="1" cellpadding="3">
            <tr><th>이름</th><th>형식</th><th>일정</th></tr>
            <asp:Literal ID="Jobs" runat="server" EnableViewState="false" />
        </table>
        <p><asp:DropDownList ID="Job" runat="server" /> <asp:Button ID="RunJob" runat="server" Text="지금 실행" OnClick="RunJob_Click" /></p>
    </asp:PlaceHolder>
</asp:Content>
