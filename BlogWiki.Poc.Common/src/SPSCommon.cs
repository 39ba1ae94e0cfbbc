using Microsoft.SharePoint;

namespace BlogWiki.Poc.Common
{
    /// <summary>
    /// Shared SharePoint helpers.
    /// </summary>
    public static class SPSCommon
    {
        /// <summary>
        /// The item of the list with that id, given as text as the web properties keep it.
        /// </summary>
        public static SPListItem GetItemById(SPList list, string id)
        {
            return list.GetItemById(int.Parse(id));
        }
    }
}
