/*
 * Fake IConfigurationService that needs no directory. It builds 100 users from the caller's name
 * and the SelveNor server host, and returns a random API key after a random delay. ClassFactory
 * creates it when the app settings name its type for IConfigurationService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Configuration;
using System.Threading;
using WebAuthProxy.ApiWorker;

namespace WebAuthProxy.Services.Mocks
{
    public class MockConfigurationService : IConfigurationService
    {
        private static string Encode(string s)
        {
            return WebUtility.HtmlEncode(s);
        }

        public UsersResponse GetAllUsersHtmlEncoded()
        {
            var worker = new LdapWorker(WebConfigurationManager.AppSettings, Thread.CurrentPrincipal.Identity.Name, null);

            var list = new List<UserInfo>();

            // Removes any scheme prefix up to and including "://". A URL without "://" is used
            // unchanged.
            var idx = worker.SelveNorServerUrl.IndexOf("://");
            var serverNameWithoutProtocol = idx >= 0 ? worker.SelveNorServerUrl.Substring(idx + 3) : worker.SelveNorServerUrl;

            var subIdx = worker.IdentityName.LastIndexOf('\\');
            var nameOnly = subIdx > 0 ? worker.IdentityName.Substring(subIdx + 1) : worker.IdentityName;

            var max = 100;
            for (int i = 0; i < max; i++)
            {
                var firstHalf = nameOnly + "_" + i;
                list.Add(new UserInfo()
                {
                    Email = Encode(firstHalf + '@' + serverNameWithoutProtocol),
                    UserName = Encode(firstHalf),
                });
            }
            return new UsersResponse() { Users = list.ToArray(), Success=true };
        }

        public ApiKeyInfo GetUserApiKey(string email, int id)
        {
            var r = new Random();
            System.Threading.Thread.Sleep(r.Next(100, 500));
            // NextDouble returns values in [0,1), and Success needs 0.8 or more, so about one call
            // in five succeeds.
            return new ApiKeyInfo() { Id = id, ApiKey = r.NextDouble().ToString(), Success = r.NextDouble() >= 0.8 };
        }
    }
}
