/*
 * Looks up the e-mail address of the Windows user behind a web request, trades it for an API key
 * from the SelveNor service, and lists directory users with their addresses. The constructor
 * splits the identity into userName once, and every directory query and file lookup reuses it; all
 * settings come from the NameValueCollection. ResolveEmail tries a global catalog, then a domain
 * reached with configured credentials, then the user's own domain, and last an Emails.txt file
 * cached through ICacheHolder. FindEmail runs the configured filter in each directory and chooses
 * among several hits. FindAllUsers reads the current domain first, falls back to the configured
 * domain, and FilterUsers drops users matched by exclusion patterns.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Text.RegularExpressions;
using System.Web.Configuration;

namespace WebAuthProxy.ApiWorker
{
    public partial class LdapWorker
    {
        /// <summary>
        /// These attribute names are loaded by the global catalog search and read back from
        /// results; objectsid comes back as a byte array and is turned into an account name, while
        /// the others are read as strings.
        /// </summary>
        private const string LDAP_PROPNAME_EMAIL = "mail";
        private const string LDAP_PROPNAME_DISPLAYNAME = "displayname";
        private const string LDAP_PROPNAME_ADNAME = "DistinguishedName";
        private const string LDAP_PROPNAME_SID = "objectsid";

        private NameValueCollection configData;
        /// <summary>
        /// May be null; ResolveEmail then skips its file fallback.
        /// </summary>
        private ICacheHolder _cache;
        private string _identityName;
        /// <summary>
        /// Parsed once in the constructor and shared by every query, filter and file lookup in this
        /// class.
        /// </summary>
        private DomainUserName userName;

        public DomainUserName UserName
        {
            get
            {
                return userName;
            }
        }
        private DomainUserName ParseIdentity(string identityName)
        {
            string[] parts = identityName.Split('\\');
            DomainUserName returnValue = new DomainUserName();
            returnValue.NetbiosDomainName = parts.Length >= 2 ? parts[0] : "";
            returnValue.UserName = parts[parts.Length >= 2 ? 1 : 0];
            if (String.IsNullOrEmpty(returnValue.NetbiosDomainName))
                returnValue.NetbiosDomainName = configData["LdapQueryDomainName"];
            return returnValue;
        }
        public string IdentityName
        {
            get
            {
                return _identityName;
            }
        }
        public LdapWorker(NameValueCollection settings, string identityName, ICacheHolder cache)
        {
            // configData must be assigned before ParseIdentity runs, because ParseIdentity reads
            // LdapQueryDomainName from it.
            configData = settings;
            _identityName = identityName;
            _cache = cache;
            userName = ParseIdentity(identityName);
        }
        public LdapWorker(HttpContext context) : this(WebConfigurationManager.AppSettings, context)
        {

        }

        /// <summary>
        /// Takes the name from context.User, whereas Production takes it from
        /// Request.LogonUserIdentity; both wrap the same context as the cache.
        /// </summary>
        public LdapWorker(NameValueCollection settings, HttpContext context)
            : this(settings, context.User.Identity.Name, new HttpContextCache { Context = context })
        {
        }

        private static string toNull(string s)
        {
            if (!String.IsNullOrEmpty(s))
                return s;
            return null;

        }

        public static LdapWorker Production(NameValueCollection settings, HttpContext context)
        {
            return new LdapWorker(
                    settings,
                    context.Request.LogonUserIdentity.Name,
                    new HttpContextCache { Context = context });
        }

        public string SelveNorServerUrl
        {
            get
            {
                return configData["SelveNorServiceUrl"];
            }
        }

        /// <summary>
        /// The error text from ResolveEmail is carried over even when an address was found. The key
        /// is requested only for a non-empty address, and a failure there replaces the error with
        /// the exception text.
        /// </summary>
        public ApiKeyData GetApiKeyData()
        {
            ApiKeyData returnValue = new ApiKeyData();
            returnValue.ServerUrl = SelveNorServerUrl;
            EmailWithError emailProtocol = ResolveEmail();
            returnValue.Email = emailProtocol.Email;
            returnValue.Error = emailProtocol.Error;
            if (!String.IsNullOrEmpty(returnValue.Email))
            {
                try
                {
                    returnValue.ApiKey = GetApiKeyByEmail(returnValue.Email);
                }
                catch (Exception ex)
                {
                    returnValue.Error = ex.ToString();
                }
            }
            return returnValue;
        }
        public string SelveNorApiKey
        {
            get
            {
                return configData["SelveNorApiKey"];
            }
        }
        public IEnumerable<string> ValidateAllSettings()
        {
            return ValidateSelveNorSettings();
        }
        /// <summary>
        /// Lazy iterator that yields between zero and two messages, one per missing setting.
        /// </summary>
        public IEnumerable<string> ValidateSelveNorSettings()
        {
            if (string.IsNullOrEmpty(SelveNorApiKey))
                yield return Messages.SelveNorApiKeyNotSet;
            if (string.IsNullOrEmpty(SelveNorServerUrl))
                yield return Messages.SelveNorServerUrlNotSet;
        }

        /// <summary>
        /// Writes the configured URL and key onto the factory from ClassFactory.Instance before
        /// every request, then disposes the uploader once the key is returned.
        /// </summary>
        public string GetApiKeyByEmail(string email)
        {
            SelveNor.IClassFactory factory = SelveNor.ClassFactory.Instance;

            factory.Settings.DefaultBaseUrl = SelveNorServerUrl;
            factory.Settings.OnetimeApiKey = SelveNorApiKey;

            using (var uploader = new SelveNor.Fta.Uploader(factory))
            {
                return uploader.GetApiKeyForEmail(email);
            }
        }

        /// <summary>
        /// Returns null without a GcQueryPath. Otherwise it binds with the configured query
        /// account, and FindEmail replaces the empty filter given here.
        /// </summary>
        private string SearchGlobalCatalog()
        {
            string username = configData["LdapQueryUserName"];

            string gcPath = configData["GcQueryPath"];
            if (!String.IsNullOrEmpty(gcPath))
            {
                using (var root = new DirectoryEntry(gcPath,
                username,
                configData["LdapQueryUserPassword"]))
                using (var searcher = new DirectorySearcher(root, "", new string[] { LDAP_PROPNAME_EMAIL, LDAP_PROPNAME_DISPLAYNAME, LDAP_PROPNAME_ADNAME, LDAP_PROPNAME_SID }))
                {
                    return FindEmail(searcher);
                }
            }
            return null;
        }
        /// <summary>
        /// Each stage runs only while no address has been found. A stage that completes, even with
        /// no result, clears Error, and a failing stage records its full exception text. The file
        /// fallback never touches Error, so an address from the file can come back with an earlier
        /// error still set.
        /// </summary>
        public EmailWithError ResolveEmail()
        {
            EmailWithError returnValue = new EmailWithError();

            // The credentialed directory stages run only when LdapQueryUserName is configured.
            if (String.IsNullOrEmpty(returnValue.Email) && !String.IsNullOrEmpty(configData["LdapQueryUserName"]))
            {
                try { returnValue.Email = SearchGlobalCatalog(); }
                catch (Exception ex)
                {
                    returnValue.Error = ex.ToString();
                }
                if (String.IsNullOrEmpty(returnValue.Email))
                {
                    try { returnValue.Email = GetEmailFromSpecificDomain(); returnValue.Error = null; }
                    catch (Exception ex)
                    {
                        returnValue.Error = ex.ToString();
                    }
                }
            }

            if (String.IsNullOrEmpty(returnValue.Email))
            {
                try { returnValue.Email = GetEmailFromCurrentDomain(); returnValue.Error = null; }
                catch (Exception ex)
                {
                    returnValue.Error = ex.ToString();
                }
            }

            // Last resort: a local mapping file read through the cache.
            if (String.IsNullOrEmpty(returnValue.Email) && _cache != null)
            {
                // Once Set has stored the parsed dictionary, later calls take it from the cache
                // instead of rereading the file, for as long as the cache keeps it.
                var cacheEmails = _cache.Get("Emails.txt") as Dictionary<string, string>;
                if (cacheEmails == null)
                {
                    string filename = _cache.ResolveFilePath("Emails.txt");
                    // Keys compare case-insensitively. A missing file still caches an empty
                    // dictionary, so the file is not looked for again on each call.
                    cacheEmails = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    if (File.Exists(filename))
                    {
                        using (var file = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (StreamReader reader = new StreamReader(file))
                        {
                            while (!reader.EndOfStream)
                            {
                                var items = Regex.Split(reader.ReadLine().Trim(), @"\s+");
                                if (items.Length >= 2)
                                    cacheEmails[items[0]] = items[1];
                            }
                        }
                    }
                    _cache.Set("Emails.txt", cacheEmails, filename);
                }

                // Tries the raw identity first, then the parsed name as DomainUserName formats it,
                // then the bare user name.
                if (cacheEmails.ContainsKey(_identityName))
                    returnValue.Email = cacheEmails[_identityName];
                else if (cacheEmails.ContainsKey(userName.ToString()))
                    returnValue.Email = cacheEmails[userName.ToString()];
                else if (cacheEmails.ContainsKey(userName.UserName))
                    returnValue.Email = cacheEmails[userName.UserName];
            }

            return returnValue;
        }

        private string GetEmailFromCurrentDomain()
        {
            using (var entry = new DirectoryEntry("LDAP://" + userName.NetbiosDomainName))
            using (var search = new DirectorySearcher(entry))
            {
                return FindEmail(search);
            }

        }

        public bool LdapDisabled
        {
            get
            {
                // Only the exact, case-sensitive value "disable" switches directory lookups off.
                return configData["LdapDisable"] == "disable";
            }
        }

        /// <summary>
        /// Returns null when LDAP is disabled or no result has an address; a single result's
        /// address is returned without any name check. With several hits, an exact account match
        /// wins at once. Failing that, the first hit whose distinguished name contains a domain
        /// substring wins, and failing that, the first address. Example: hits a (other account, DN
        /// holds "DC=CORP,") and then b (matching account) return b. Hits a, and then c matching
        /// nothing, return a through the distinguished-name rule.
        /// </summary>
        private string FindEmail(DirectorySearcher searcher)
        {
            if (LdapDisabled)
                return null;

            // Overwrites any filter the searcher came with, so every directory is queried the same
            // way.
            searcher.Filter = GetDirectoryQueryForUserObject();
            string returnValue = null;
            using (var results = searcher.FindAll())
            {
                int count = results.Count;
                string emailDistinguishedName = null;

                for (int i = 0; i < count; ++i)
                {
                    SearchResult result = results[i];

                    string email = GetEmails(result).FirstOrDefault();
                    if (!String.IsNullOrEmpty(email))
                    {
                        // Make sure to return first email even if the usernames don't match.
                        if (returnValue == null)
                            returnValue = email;

                        // If there are more than one email in the search results, compare it to 
                        // domainname\username string to figure out which one is the correct answer.
                        if (count > 1)
                        {
                            // Compares the account rebuilt from the result with the parsed request
                            // identity, as DomainUserName.Equals defines equality.
                            if (GetUserName(result).Equals(userName))
                            {
                                returnValue = email;
                                // Cleared so that a distinguished-name candidate found earlier
                                // cannot override the exact match after the loop.
                                emailDistinguishedName = null;
                                break;
                            }
                            else if (String.IsNullOrEmpty(emailDistinguishedName))
                            {
                                // If username is not found, try to compare Distinguished names of AD objects.
                                string useraddr = GetPropByName(result, LDAP_PROPNAME_ADNAME).FirstOrDefault();

                                if (!String.IsNullOrEmpty(useraddr))
                                {
                                    // Enumerated lazily, so the mapping file is loaded only when a
                                    // multi-hit search meets a non-matching account.
                                    foreach (var domainMatchSubstring in GetDomainMatchSubstrings())
                                    {
                                        if (useraddr.Contains(domainMatchSubstring))
                                        {
                                            emailDistinguishedName = email;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Without an exact account match, the address of the first result whose
                // distinguished name holds the user's domain wins over the first address.
                if (!String.IsNullOrEmpty(emailDistinguishedName))
                    returnValue = emailDistinguishedName;
            }
            return returnValue;
        }
        /// <summary>
        /// NetBiosDomainNamesInAD.txt holds lines of "NETBIOS substring". Several lines with one
        /// key add up to a list, and repeated values are dropped. For domain CORP, the configured
        /// substrings are yielded first and "DC=CORP," last, so the fallback applies even without a
        /// file. The parsed map is cached like Emails.txt.
        /// </summary>
        IEnumerable<string> GetDomainMatchSubstrings()
        {
            var cacheDomainMatches = _cache.Get("NetBiosDomainNamesInAD.txt") as Dictionary<string, List<string>>;
            if (cacheDomainMatches == null)
            {
                string filename = _cache.ResolveFilePath("NetBiosDomainNamesInAD.txt");
                cacheDomainMatches = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                if (File.Exists(filename))
                {
                    using (var file = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (StreamReader reader = new StreamReader(file))
                    {
                        while (!reader.EndOfStream)
                        {
                            var items = Regex.Split(reader.ReadLine().Trim(), @"\s+");
                            if (items.Length >= 2)
                            {
                                string key = items[0];
                                List<string> lst;
                                if (!cacheDomainMatches.ContainsKey(key))
                                {
                                    lst = new List<string>();
                                    cacheDomainMatches.Add(key, lst);
                                }
                                else
                                {
                                    lst = cacheDomainMatches[key];
                                }
                                string value = items[1];
                                if (!lst.Contains(value))
                                    lst.Add(value);
                            }
                        }
                    }
                }
                _cache.Set("NetBiosDomainNamesInAD.txt", cacheDomainMatches, filename);
            }

            if (cacheDomainMatches.ContainsKey(userName.NetbiosDomainName))
            {
                foreach (string value in cacheDomainMatches[userName.NetbiosDomainName])
                    yield return value;
            }
            // The trailing comma stops "DC=CORP," from matching a component such as "DC=CORPX,".
            yield return "DC=" + userName.NetbiosDomainName + ",";
        }
        string GetDirectoryQueryForUserObject()
        {
            // LdapQueryTemplate is a composite format string whose {0} receives the escaped user
            // name; a missing template makes String.Format throw.
            return String.Format(configData["LdapQueryTemplate"], EscapeLdapFilterValue(userName.UserName));
        }
        /// <summary>
        /// Replaces backslash, asterisk, parentheses and NUL with hex escapes, so a user name
        /// cannot widen or reshape the filter: "j(doe)*" becomes "j\28doe\29\2a".
        /// </summary>
        static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
                return null;
            var sb = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': sb.Append(@"\5c"); break;
                    case '*': sb.Append(@"\2a"); break;
                    case '(': sb.Append(@"\28"); break;
                    case ')': sb.Append(@"\29"); break;
                    case '\0': sb.Append(@"\00"); break;
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Yields only non-empty string values. A null result, a missing property or non-string
        /// values such as SID bytes yield nothing.
        /// </summary>
        static IEnumerable<string> GetPropByName(SearchResult obj, string propName)
        {
            if (obj != null && obj.Properties.Contains(propName))
            {
                foreach (var val in obj.Properties[propName])
                {
                    string returnValue = val as string;
                    if (!String.IsNullOrEmpty(returnValue))
                        yield return returnValue;
                }
            }
        }

        static IEnumerable<string> GetEmails(SearchResult obj)
        {
            return GetPropByName(obj, LDAP_PROPNAME_EMAIL);
        }

        private string GetEmailFromSpecificDomain()
        {
            var config = configData;
            var context = new DirectoryContext(DirectoryContextType.Domain, config["LdapQueryDomainName"], config["LdapQueryUserName"], config["LdapQueryUserPassword"]);
            // The domain, its located controller and that controller's searcher are all disposed
            // once FindEmail returns.
            using (var domain = Domain.GetDomain(context))
            using (var controller = domain.FindDomainController())
            using (var searcher = controller.GetDirectorySearcher())
            {
                return FindEmail(searcher);
            }
        }

        /// <summary>
        /// Falls back to 100 unless the setting is a positive plain integer. NumberStyles.None
        /// rejects signs, spaces and separators, so "250" gives 250, while " 50", "+5" and "0" give
        /// 100.
        /// </summary>
        public int MaxFindUsers
        {
            get
            {
                string value = configData["LdapQueryLimitUsers"];
                if (!String.IsNullOrEmpty(value))
                {
                    int iMax;
                    if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out iMax) && iMax > 0)
                    {
                        return iMax;
                    }
                }
                return 100;
            }
        }

        /// <summary>
        /// Patterns are built once each time the result is enumerated. A user is dropped if any
        /// e-mail pattern matches the address or any user pattern matches the bare user name.
        /// </summary>
        public IEnumerable<UserData> FilterUsers(IEnumerable<UserData> source)
        {
            Regex[] userExcludeRegexes = GetRegexFromData("LdapQueryExcludeUsers");
            Regex[] emailExcludeRegexes = GetRegexFromData("LdapQueryExcludeEmails");
            foreach (UserData user in source)
            {
                if (emailExcludeRegexes.Any(r => r.IsMatch(user.Email)))
                    continue;
                if (userExcludeRegexes.Any(r => r.IsMatch(user.User.UserName)))
                    continue;
                yield return user;
            }
        }

        /// <summary>
        /// As an iterator, it queries nothing until enumerated. An empty result or an exception
        /// from the current domain leads to the configured domain, if a query account is set.
        /// Failures there are swallowed, and disabled LDAP or total failure yields an empty
        /// sequence.
        /// </summary>
        public IEnumerable<UserData> FindAllUsers()
        {
            IEnumerable<UserData> enumerable;
            if (LdapDisabled)
            {
                enumerable = null;
            }
            else
            {
                try
                {
                    enumerable = GetUsersInCurrentDomain();
                    // Because GetUsersInCurrentDomain has already built a list, Any costs nothing
                    // here, and any directory error was raised inside this try.
                    if (!enumerable.Any())
                        enumerable = null;
                }
                catch
                {
                    enumerable = null;
                }

                if (enumerable == null && !String.IsNullOrEmpty(configData["LdapQueryUserName"]))
                {
                    try
                    {
                        enumerable = GetUsersInSpecificDomain();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            if (enumerable != null)
            {
                foreach (UserData user in enumerable)
                {
                    yield return user;
                }
            }
        }

        /// <summary>
        /// The setting holds patterns split on "|", trimmed and matched case-insensitively: "^svc_|
        /// test" gives two patterns. A pattern therefore cannot contain its own alternation bar.
        /// Blank or invalid entries are skipped, and a missing setting gives an empty array.
        /// </summary>
        Regex[] GetRegexFromData(string paramKey)
        {
            List<Regex> rValue = new List<Regex>();
            var paramValue = configData[paramKey];
            if (!String.IsNullOrEmpty(paramValue))
            {
                var regexStrings = configData[paramKey].Split('|');
                foreach (var s in regexStrings)
                {
                    try
                    {
                        string trimmedString = s.Trim();
                        if (trimmedString.Length > 0)
                        {
                            Regex reg = new Regex(trimmedString, RegexOptions.IgnoreCase);
                            rValue.Add(reg);
                        }
                    }
                    catch
                    {
                        // Ignore invalid expressions.
                    }
                }
            }
            return rValue.ToArray();
        }

        public IEnumerable<UserData> GetUsersInCurrentDomain()
        {
            using (var entry = new DirectoryEntry("LDAP://" + userName.NetbiosDomainName))
            using (var search = new DirectorySearcher(entry))
            {
                // ToList runs the lazy GetUsers while the entry and searcher are still open;
                // enumerating after the using blocks would use disposed objects.
                return GetUsers(search).ToList();
            }

        }

        private DomainUserName GetUserName(SearchResult dUser)
        {
            try
            {
                byte[] sidBytes = dUser.Properties[LDAP_PROPNAME_SID].OfType<byte[]>().FirstOrDefault();
                if (sidBytes != null)
                {
                    SecurityIdentifier sid = new SecurityIdentifier(sidBytes, 0);
                    NTAccount account = (NTAccount)sid.Translate(typeof(NTAccount));
                    return ParseIdentity(account.Value);
                }
            }
            catch { }
            return ParseIdentity(GetPropByName(dUser, LDAP_PROPNAME_DISPLAYNAME).FirstOrDefault() ?? "");
        }

        /// <summary>
        /// Yields one UserData per address on each result, so an entry with two addresses appears
        /// twice and one without an address does not appear. The account is resolved only for
        /// results that have an address, once, on the first address.
        /// </summary>
        private IEnumerable<UserData> GetUsers(DirectorySearcher search)
        {
            // LdapQueryListUsers supplies the complete filter as it stands, with no user name
            // substituted.
            search.Filter = configData["LdapQueryListUsers"];
            using (SearchResultCollection results = search.FindAll())
            {
                int count = results.Count;

                for (int i = 0; i < count; ++i)
                {
                    SearchResult result = results[i];
                    DomainUserName searchUser = default(DomainUserName);

                    foreach (string emailp in GetEmails(result))
                    {
                        if (String.IsNullOrEmpty(searchUser.UserName))
                            searchUser = GetUserName(result);

                        yield return new UserData { Email = emailp, User = searchUser };
                    }
                }
            }
        }

        public IEnumerable<UserData> GetUsersInSpecificDomain()
        {
            var config = configData;
            var context = new DirectoryContext(DirectoryContextType.Domain, config["LdapQueryDomainName"], config["LdapQueryUserName"], config["LdapQueryUserPassword"]);
            using (var domain = Domain.GetDomain(context))
            using (var controller = domain.FindDomainController())
            using (var search = controller.GetDirectorySearcher())
            {
                // Materialised for the same reason as in GetUsersInCurrentDomain: the controller's
                // searcher is disposed when this block exits.
                return GetUsers(search).ToList();
            }
        }
    }
}
