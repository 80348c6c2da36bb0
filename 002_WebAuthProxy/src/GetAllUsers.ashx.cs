/*
 * JSON handler that returns the user list to admins and an unsuccessful UsersResponse with an
 * error message to everyone else. The response is written with DataContractJsonSerializer straight
 * to the output stream.
 */
using System.Web;
using System.Web.Configuration;
using System.Web.Services;
using System.Xml.Serialization;
using WebAuthProxy.ApiWorker;
using WebAuthProxy.Services;
using System.Runtime.Serialization.Json;

namespace WebAuthProxy
{
    /// <summary>
    /// IRequiresSessionState is needed because ClassFactory.IsAdmin reads the IsAdmin flag from
    /// session state and stores it there.
    /// </summary>
    public class GetAllUsers : IHttpHandler, System.Web.SessionState.IRequiresSessionState
    {

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "application/json";

            UsersResponse response;

            var isAdmin = ClassFactory.IsAdmin(context.Session);
            if (!isAdmin)
            {
                response = new UsersResponse()
                {
                    Success = false,
                    Error = "You do not have Administrator permissions in Windows domain"
                };
            }
            else
            {
                // Uses the IConfigurationService implementation named in the app settings if one
                // resolves, otherwise ConfigurationService.
                var instance = ClassFactory.CreateConfigurationService();

                response = instance.GetAllUsersHtmlEncoded();
            }

            var serializer = new DataContractJsonSerializer(response.GetType());
            serializer.WriteObject(context.Response.OutputStream, response);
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
