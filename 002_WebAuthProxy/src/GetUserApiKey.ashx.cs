/*
 * JSON handler that looks up one user's API key by the email request value, for admins only.
 * Non-admins get Success false, with the refusal message placed in the ApiKey field.
 */
using System.Web;
using System.Web.Script.Serialization;
using WebAuthProxy.Services;
using System.Runtime.Serialization.Json;

namespace WebAuthProxy
{
    public class GetUserApiKey : IHttpHandler, System.Web.SessionState.IReadOnlySessionState, System.Web.SessionState.IRequiresSessionState
    {
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "application/json";

            ApiKeyInfo apiKey;
            var isAdmin = ClassFactory.IsAdmin(context.Session);
            if (!isAdmin)
            {
                apiKey = new ApiKeyInfo()
                {
                    Success = false,
                    ApiKey = "You do not have Administrator permissions in Windows domain"
                };
            }
            else
            {
                int i;
                // NumberStyles.None accepts only plain digits, so a missing, signed, spaced or
                // overflowing id such as "-3" or " 7" becomes 0. The id is echoed back in the
                // response.
                if (!int.TryParse(context.Request["id"], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out i))
                {
                    i = 0;
                }
                var email = context.Request["email"];

                var instance = ClassFactory.CreateConfigurationService();
                apiKey = instance.GetUserApiKey(email, i);
            }
            var serializer = new DataContractJsonSerializer(apiKey.GetType());
            serializer.WriteObject(context.Response.OutputStream, apiKey);
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
