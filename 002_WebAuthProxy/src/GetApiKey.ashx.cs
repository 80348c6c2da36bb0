/*
 * XML handler that asks a production LdapWorker for the caller's API key data and writes it as a
 * bare XML document, with no declaration and no namespace prefixes. The serializer and the
 * namespace set are built once in the static constructor and shared by all requests.
 */
using System.Web;
using System.Web.Configuration;
using System.Web.Services;
using System.Xml.Serialization;
using System.Xml;
using WebAuthProxy.ApiWorker;

namespace WebAuthProxy
{
    public class GetApiKey : IHttpHandler, System.Web.SessionState.IRequiresSessionState
    {
        static XmlSerializer xmlSer;
        static XmlSerializerNamespaces xmlSerNs;

        static GetApiKey()
        {
            xmlSerNs = new XmlSerializerNamespaces();
            xmlSer = new XmlSerializer(typeof(ApiKeyData));
            // Mapping the empty prefix to the empty namespace stops XmlSerializer from adding the
            // default xsi and xsd namespace declarations to the root element.
            xmlSerNs.Add("", "");
        }
        
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/xml";

            var worker = LdapWorker.Production(WebConfigurationManager.AppSettings, context);
            var apiKeyData = worker.GetApiKeyData();

            var settings = new XmlWriterSettings();
            settings.ConformanceLevel = ConformanceLevel.Document;
            settings.OmitXmlDeclaration = true;

            using (XmlWriter writer = XmlWriter.Create(context.Response.OutputStream, settings))
            {
                xmlSer.Serialize(writer, apiKeyData, xmlSerNs);
            }
        }

        private void DoAuth()
        {
        }
        
        #region IHttpHandler Members

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
        
        #endregion
    }
}
