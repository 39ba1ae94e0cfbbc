using System;
using Microsoft.Office.Server;
using Microsoft.Office.Server.UserProfiles;
using Microsoft.SharePoint;

namespace BlogWiki.Poc.Common
{
    /// <summary>
    /// Reads user profile properties; "--" stands for a property with no value.
    /// </summary>
    public static class ProfileHelper
    {
        public const string NoValue = "--";

        /// <summary>
        /// A property of the signed-in user's profile.
        /// </summary>
        public static string GetProfileInfo(string property)
        {
            return GetProfileByLoginID(SPContext.Current.Web.CurrentUser.LoginName, property);
        }

        /// <summary>
        /// A property of the profile of that login, given with or without its domain.
        /// </summary>
        public static string GetProfileByLoginID(string loginID, string property)
        {
            UserProfile profile = FindProfile(new UserProfileManager(ServerContext.Current), loginID);
            if (profile == null)
                return NoValue;

            object value = profile[property].Value;
            return value == null || value.ToString().Length == 0 ? NoValue : value.ToString();
        }

        private static UserProfile FindProfile(UserProfileManager manager, string loginID)
        {
            if (loginID.Contains("\\"))
                return manager.UserExists(loginID) ? manager.GetUserProfile(loginID) : null;

            foreach (UserProfile profile in manager)
            {
                string account = Convert.ToString(profile["AccountName"].Value);
                if (account.Substring(account.IndexOf('\\') + 1).Equals(loginID, StringComparison.OrdinalIgnoreCase))
                    return profile;
            }
            return null;
        }
    }
}
