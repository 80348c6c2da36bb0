/*
 * Code-behind for the configuration content page. On load it shows the SelveNorApiKey value to
 * admins, or else a warning chosen by the admin override setting, and shows one of the two LDAP
 * test panels. OnInit builds the LdapWorker from the request context, so Worker is ready before
 * Page_Load runs.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using WebAuthProxy.ApiWorker;
using WebAuthProxy.Services;

namespace WebAuthProxy
{
    public partial class ConfigContent : System.Web.UI.Page
    {
        protected LdapWorker Worker { get; private set; }

        protected HtmlGenericControl inputSelveNorApiKey;
        protected HtmlGenericControl ldapTestDisabled;
        protected HtmlGenericControl ldapTestEnabled;

        protected HtmlGenericControl warningAdmin;
        protected HtmlGenericControl warningNeverAdmin;

        protected void Page_Load(object sender, EventArgs e)
        {
            var isAdmin = ClassFactory.IsAdmin(Session);
            if (isAdmin)
            {
                inputSelveNorApiKey.InnerText = Worker.SelveNorApiKey;
            }
            else
            {
                // With no override set, detection ran and said no. An override value here can only
                // be neverAdmin, because alwaysAdmin would have made isAdmin true.
                if (!ClassFactory.IsAdminOverriden.HasValue)
                {
                    warningAdmin.Visible = true;
                }
                else
                {
                    warningNeverAdmin.Visible = true;
                }
            }

            ldapTestDisabled.Visible = Worker.LdapDisabled;
            ldapTestEnabled.Visible = !Worker.LdapDisabled;
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Worker = new LdapWorker(Context);
        }
    }
}
