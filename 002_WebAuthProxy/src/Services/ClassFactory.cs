/*
 * Chooses service implementations and decides whether the current Windows user is an
 * administrator. IsAdmin checks the OverrideDetectAdmin setting first, then a flag cached in
 * session, and only then runs detection. Detection reads either a user list in App_Data cached
 * until the file changes, or membership of configured local groups. A detection failure counts as
 * not admin unless showDetectAdminErrors is on, and the result is kept in session so later
 * requests skip detection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Configuration;
using WebAuthProxy.Services.Mocks;
using System.DirectoryServices.AccountManagement;

namespace WebAuthProxy.Services
{
    public static class ClassFactory
    {
        private const string AdministratorFile = "Administrators.txt";
        private const string AdministratorKey = "AdministratorGroups";
        private const string AdministratorDetectionKey = "DetectAdministratorOnMachine";
        private const string AdminOverride = "OverrideDetectAdmin";
        private const string AdminOverrideAlwaysAdmin = "alwaysAdmin";
        private const string AdminOverrideNeverAdmin = "neverAdmin";
        private const string AdminOverrideUseLookupFile = "useLookupFile";
        private const string DetectAdminDebug = "showDetectAdminErrors";

        /// <summary>
        /// Reads the app setting keyed by the interface's full name as a type name and creates that
        /// type with its parameterless constructor. An empty setting, an unknown type, a type that
        /// does not implement T, or any exception yields null, so callers can fall back.
        /// </summary>
        private static T CreateForInterface<T>() where T : class
        {
            try
            {
                string type = WebConfigurationManager.AppSettings[typeof(T).FullName];
                if (!string.IsNullOrEmpty(type))
                {
                    var instanceType = Type.GetType(type, false, false);
                    if (instanceType != null)
                        return Activator.CreateInstance(instanceType) as T;
                }
            }
            catch
            { }

            return default(T);
        }

        public static IConfigurationService CreateConfigurationService()
        {
            return CreateForInterface<IConfigurationService>() ?? new ConfigurationService();
        }

        private static bool DetectAdminFromLookupFile()
        {
            var context = System.Web.HttpContext.Current;
            var userName = context.User.Identity.Name;

            ApiWorker.ICacheHolder holder = new ApiWorker.HttpContextCache() { Context = context };

            // The set is shared across requests through the cache. A missing or evicted entry
            // makes the file load from disk again.
            var cache = holder.Get(AdministratorFile) as HashSet<string>;
            if (cache == null)
            {
                var pathFile = holder.ResolveFilePath(AdministratorFile);

                cache = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

                // When the file is missing, an empty set is still cached with a dependency on the
                // path, so creating the file later invalidates it.
                if (System.IO.File.Exists(pathFile))
                {
                    using (var stream = System.IO.File.Open(pathFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                    using (var reader = new System.IO.StreamReader(stream))
                    {
                        while (!reader.EndOfStream)
                        {
                            var user = reader.ReadLine().Trim();
                            if (!string.IsNullOrWhiteSpace(user))
                                cache.Add(user);
                        }
                    }
                }

                holder.Set(AdministratorFile, cache, pathFile);
            }

            if (cache.Contains(userName))
                return true;

            return false;
        }

        private static bool DetectIsAdmin()
        {
            var context = System.Web.HttpContext.Current;
            var userName = context.User.Identity.Name;

            var administratorGroup = WebConfigurationManager.AppSettings[AdministratorKey];
            // With no groups configured, detection reports not admin.
            if (!string.IsNullOrWhiteSpace(administratorGroup))
            {
                // Impersonate runs the directory queries under the application's process identity
                // instead of the request user's.
                using (System.Web.Hosting.HostingEnvironment.Impersonate())
                {
                    var machineName = WebConfigurationManager.AppSettings[AdministratorDetectionKey];
                    // A blank DetectAdministratorOnMachine setting becomes null, so
                    // PrincipalContext uses the current domain.
                    if (string.IsNullOrWhiteSpace(machineName))
                        machineName = null;

                    using (var ctxUser = new PrincipalContext(ContextType.Domain, machineName, null))
                    {
                        using (var up = UserPrincipal.FindByIdentity(ctxUser, IdentityType.SamAccountName, userName))
                        using (var ctx = new PrincipalContext(ContextType.Machine))
                        {
                            // AdministratorGroups holds local group names separated by '|', such
                            // as "Administrators|WebAdmins". The first group that contains the
                            // user returns true.
                            foreach (var groupName in administratorGroup.Split('|'))
                            {
                                using (var gp = GroupPrincipal.FindByIdentity(ctx, groupName))
                                {
                                    if (up.IsMemberOf(gp))
                                        return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true for alwaysAdmin, false for neverAdmin, and null for useLookupFile, for any
        /// other value or for a missing setting. Matching is exact and case-sensitive.
        /// </summary>
        public static bool? IsAdminOverriden
        {
            get
            {
                string configValue = WebConfigurationManager.AppSettings[AdminOverride];

                switch (configValue)
                {
                    case AdminOverrideAlwaysAdmin:
                        return true;

                    case AdminOverrideNeverAdmin:
                        return false;

                    default:
                        return null;
                }
            }
        }

        public static bool IsAdmin(System.Web.SessionState.HttpSessionState state)
        {
            var overriden = IsAdminOverriden;
            if (overriden.HasValue)
                return overriden.Value;

            try
            {
                // A missing key gives null. A value that is not a bool throws and is treated as
                // unknown, so detection runs again.
                overriden = (bool?)state["IsAdmin"];
            }
            catch
            {
                overriden = null;
            }

            if (!overriden.HasValue)
            {
                bool useLookupFile = WebConfigurationManager.AppSettings[AdminOverride] == AdminOverrideUseLookupFile;

                try
                {
                    overriden = useLookupFile ? DetectAdminFromLookupFile() : DetectIsAdmin();
                }
                catch
                {
                    // With showDetectAdminErrors set to "on", the detection exception propagates
                    // and nothing is stored in session.
                    if (WebConfigurationManager.AppSettings[DetectAdminDebug] == "on")
                        throw;

                    overriden = false;
                }
                // A false result is cached too, so detection runs once per session and membership
                // changes take effect only in a new session.
                state["IsAdmin"] = overriden.Value;
            }

            return overriden.Value;
        }
    }
}
