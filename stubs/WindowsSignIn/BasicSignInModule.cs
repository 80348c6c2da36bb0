// Stand-in for the Windows sign-in that IIS does, which can't be had here: takes the user name
// (such as CORP\alice) from an HTTP Basic header and makes it the request's user. Registered only
// in the run copy's Web.config; the password is not checked.
using System;
using System.Security.Principal;
using System.Text;
using System.Web;

namespace WindowsSignIn
{
    public class BasicSignInModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.AuthenticateRequest += (sender, e) => Authenticate(((HttpApplication)sender).Context);
        }

        private static void Authenticate(HttpContext context)
        {
            var header = context.Request.Headers["Authorization"] ?? "";
            string name = null;
            if (header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    name = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())).Split(':')[0];
                }
                catch (FormatException)
                {
                }
            }

            if (string.IsNullOrEmpty(name))
            {
                // Like IIS without anonymous access: ask the browser to sign in.
                context.Response.StatusCode = 401;
                context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"Windows\"");
                context.ApplicationInstance.CompleteRequest();
                return;
            }

            context.User = new GenericPrincipal(new GenericIdentity(name, "Negotiate"), new string[0]);
        }

        public void Dispose()
        {
        }
    }
}
