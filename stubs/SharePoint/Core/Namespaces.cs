// Stand-in for SharePoint Server: one type each for the namespaces the project names only in using lines.
namespace Microsoft.SharePoint.Workflow
{
    /// <summary>Workflows are not part of the stand-in; the type keeps the namespace.</summary>
    public class SPWorkflowManager
    {
    }
}

namespace Microsoft.SharePoint.Security
{
    /// <summary>Code access security is not part of the stand-in; the type keeps the namespace.</summary>
    public sealed class SharePointPermissionAttribute : System.Attribute
    {
    }
}
