/*
 * Small value types that carry an email, API key, server URL or error text, plus a user name
 * paired with a NetBIOS domain. The domain user name formats as domain, backslash, name, and
 * compares without regard to case.
 */
using SelveNor;
using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Web;

namespace WebAuthProxy.ApiWorker
{
    public struct ApiKeyData
    {
        public string Email { get; set; }
        public string ApiKey { get; set; }
        public string ServerUrl { get; set; }
        public string Error { get; set; }
    }

    public struct EmailWithError
    {
        public string Email { get; set; }
        public string Error { get; set; }
    }

    public struct UserData
    {
        public DomainUserName User { get; set; }
        public string Email { get; set; }
    }

    public struct DomainUserName : IEquatable<DomainUserName>
    {
        public string UserName { get; set; }
        public string NetbiosDomainName { get; set; }

        public override string ToString()
        {
            // With domain "CORP" and user "jdoe" the result is CORP\jdoe; an empty or null domain
            // returns the bare user name.
            if (string.IsNullOrEmpty(NetbiosDomainName))
            {
                return UserName;
            }

            return NetbiosDomainName + '\\' + UserName;
        }

        /// <summary>
        /// A null user name is treated as empty, so it equals "".
        /// </summary>
        public bool Equals(DomainUserName other)
        {
            return
                string.Equals(UserName ?? "", other.UserName ?? "", StringComparison.OrdinalIgnoreCase)
                && string.Equals(NetbiosDomainName, other.NetbiosDomainName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
