// Stand-in for SharePoint Server: SPSecurity (elevated code runs as is in the in-memory farm).
namespace Microsoft.SharePoint
{
    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        /// <summary>Runs the code; the in-memory farm has no accounts to switch between.</summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }
}
