<%@ Application Language="C#" %>
<script runat="server">
    // Example site: at start, create the farm SharePoint would hold (App_Code/ExampleFarm.cs).
    void Application_Start(object sender, EventArgs e)
    {
        string exampleFolder = HttpRuntime.AppDomainAppPath.TrimEnd('/', '\\');
        BlogWiki.Poc.Example.ExampleFarm.Create(System.IO.Path.GetDirectoryName(exampleFolder));
    }
</script>
