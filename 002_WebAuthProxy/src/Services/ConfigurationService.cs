/*
 * IConfigurationService implementation that reads directory data through an LdapWorker built for
 * the current thread principal. It HTML-encodes every string it returns so the browser can insert
 * the values as markup. Both methods report failures in the response instead of throwing.
 */
using System;
using System.Linq;
using System.Web.Configuration;
using WebAuthProxy.ApiWorker;
using System.Net;
using System.Threading;

namespace WebAuthProxy.Services
{
    public class ConfigurationService : IConfigurationService
    {
        private static string Encode(string s)
        {
            return WebUtility.HtmlEncode(s);
        }

        public UsersResponse GetAllUsersHtmlEncoded()
        {
            var resp = new UsersResponse();
            try
            {
                LdapWorker worker = new LdapWorker(WebConfigurationManager.AppSettings, Thread.CurrentPrincipal.Identity.Name, null);
                // The worker filters the users, then the list is cut to MaxFindUsers entries
                // before encoding.
                resp.Users = worker.FilterUsers(worker.FindAllUsers()).Take(worker.MaxFindUsers).Select(u => new UserInfo()
                {
                    Email = Encode(u.Email),
                    UserName = Encode(u.User.ToString()),
                }).ToArray();
                resp.Success = true;
            }
            catch (Exception ex)
            {
                // The full exception text, stack trace included, goes into Error, and Success
                // stays false.
                resp.Error = Encode(ex.ToString());
            }
            return resp;
        }

        /// <summary>
        /// A failure's message is returned encoded in ApiKey with Success false, instead of throwing.
        /// </summary>
        public ApiKeyInfo GetUserApiKey(string email, int id)
        {
            // The worker is built outside the try block, so a failure while constructing it
            // propagates to the caller.
            var worker = new LdapWorker(WebConfigurationManager.AppSettings, System.Threading.Thread.CurrentPrincipal.Identity.Name, null);

            var apiKey = new ApiKeyInfo() { Id = id };
            try
            {
                apiKey.ApiKey = worker.GetApiKeyByEmail(email);
                apiKey.Success = true;
            }
            catch (Exception ex)
            {
                apiKey.ApiKey = Encode(ex.Message);
                apiKey.Success = false;
            }
            return apiKey;
        }
    }
}
