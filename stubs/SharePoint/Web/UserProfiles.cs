// Stand-in for SharePoint Server: the shared services context and the user profile store
// (Microsoft.Office.Server, Microsoft.Office.Server.UserProfiles), held in this process.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Microsoft.Office.Server
{
    /// <summary>The shared services of the farm; this stand-in's farm has one, held in the process.</summary>
    public sealed class ServerContext
    {
        private static readonly ServerContext defaultContext = new ServerContext();
        private static readonly object itemKey = new object();

        private ServerContext()
        {
        }

        /// <summary>The context of the current HTTP request; null outside one.</summary>
        public static ServerContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http == null) return null;
                ServerContext context = http.Items[itemKey] as ServerContext;
                if (context == null)
                {
                    context = new ServerContext();
                    http.Items[itemKey] = context;
                }
                return context;
            }
        }

        /// <summary>The farm's default shared services, also outside a request.</summary>
        public static ServerContext Default
        {
            get { return defaultContext; }
        }
    }
}

namespace Microsoft.Office.Server.UserProfiles
{
    using Microsoft.Office.Server;

    public class UserNotFoundException : Exception
    {
        public UserNotFoundException(string message) : base(message)
        {
        }
    }

    /// <summary>The user profiles of the shared services, by account name (case-insensitive).</summary>
    public class UserProfileManager : IEnumerable<UserProfile>
    {
        // Account name -> property name -> values. One store for the process.
        private static readonly Dictionary<string, Dictionary<string, List<object>>> profiles =
            new Dictionary<string, Dictionary<string, List<object>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The context is only checked for null: every manager reads and writes the one static
        /// dictionary above, which starts empty and lasts only as long as the process, unlike
        /// SharePoint, where profiles are kept in the profile database of the shared services the
        /// context names.
        /// </summary>
        public UserProfileManager(ServerContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
        }

        public bool UserExists(string accountName)
        {
            if (accountName == null) throw new ArgumentNullException("accountName");
            lock (profiles) return profiles.ContainsKey(accountName);
        }

        /// <summary>Creates and stores a profile holding AccountName and UserProfile_GUID.</summary>
        public UserProfile CreateUserProfile(string accountName)
        {
            if (string.IsNullOrEmpty(accountName)) throw new ArgumentNullException("accountName");
            lock (profiles)
            {
                if (profiles.ContainsKey(accountName))
                    throw new InvalidOperationException("A user profile for " + accountName + " already exists.");
                var values = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
                values["AccountName"] = new List<object> { accountName };
                values["UserProfile_GUID"] = new List<object> { Guid.NewGuid() };
                profiles[accountName] = values;
                return new UserProfile(accountName, Copy(values));
            }
        }

        public UserProfile GetUserProfile(string accountName)
        {
            if (accountName == null) throw new ArgumentNullException("accountName");
            lock (profiles)
            {
                Dictionary<string, List<object>> values;
                if (!profiles.TryGetValue(accountName, out values))
                    throw new UserNotFoundException("A user profile for " + accountName + " was not found.");
                return new UserProfile(accountName, Copy(values));
            }
        }

        public IEnumerator<UserProfile> GetEnumerator()
        {
            List<UserProfile> snapshot;
            lock (profiles)
                snapshot = profiles.Select(p => new UserProfile(p.Key, Copy(p.Value))).ToList();
            return snapshot.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal static void Store(string accountName, Dictionary<string, UserProfileValueCollection> changed)
        {
            lock (profiles)
            {
                Dictionary<string, List<object>> values;
                if (!profiles.TryGetValue(accountName, out values))
                    throw new UserNotFoundException("A user profile for " + accountName + " was not found.");
                foreach (var property in changed)
                    values[property.Key] = new List<object>(property.Value.Values);
            }
        }

        private static Dictionary<string, List<object>> Copy(Dictionary<string, List<object>> values)
        {
            var copy = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
            foreach (var v in values) copy[v.Key] = new List<object>(v.Value);
            return copy;
        }
    }

    /// <summary>One user's profile as read; property changes are stored by Commit().</summary>
    public class UserProfile
    {
        private readonly string accountName;
        private readonly Dictionary<string, List<object>> stored;
        private readonly Dictionary<string, UserProfileValueCollection> read =
            new Dictionary<string, UserProfileValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal UserProfile(string accountName, Dictionary<string, List<object>> stored)
        {
            this.accountName = accountName;
            this.stored = stored;
        }

        /// <summary>The values of a property (case-insensitive name); empty when it has none.</summary>
        public UserProfileValueCollection this[string propertyName]
        {
            get
            {
                if (propertyName == null) throw new ArgumentNullException("propertyName");
                UserProfileValueCollection values;
                if (!read.TryGetValue(propertyName, out values))
                {
                    List<object> v;
                    values = new UserProfileValueCollection(stored.TryGetValue(propertyName, out v) ? v : new List<object>());
                    read[propertyName] = values;
                }
                return values;
            }
        }

        public void Commit()
        {
            UserProfileManager.Store(accountName, read);
        }
    }

    public class UserProfileValueCollection : IEnumerable
    {
        private readonly List<object> values;

        internal UserProfileValueCollection(IEnumerable<object> values)
        {
            this.values = new List<object>(values);
        }

        internal IEnumerable<object> Values
        {
            get { return values; }
        }

        public int Count
        {
            get { return values.Count; }
        }

        /// <summary>The (first) value, null when there is none; setting replaces all values (an array sets several).</summary>
        public object Value
        {
            get { return values.Count == 0 ? null : values[0]; }
            set
            {
                values.Clear();
                if (value == null) return;
                if (value is IEnumerable && !(value is string))
                {
                    foreach (object v in (IEnumerable)value) if (v != null) values.Add(v);
                }
                else values.Add(value);
            }
        }

        public IEnumerator GetEnumerator()
        {
            return values.GetEnumerator();
        }

        /// <summary>The values as text, several joined by "; "; empty when there is none.</summary>
        public override string ToString()
        {
            return string.Join("; ", values.Select(v => Convert.ToString(v, System.Globalization.CultureInfo.CurrentCulture)));
        }
    }
}
