/*
 * Master page code. It shows the always-admin notice and the configuration menu entry according to
 * the admin override, then marks the current content page's menu entry as active.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using WebAuthProxy.Services;

namespace WebAuthProxy
{
    public partial class Site : System.Web.UI.MasterPage
    {
        protected System.Web.UI.WebControls.ContentPlaceHolder header;
        protected System.Web.UI.HtmlControls.HtmlGenericControl menu_home;
        protected System.Web.UI.HtmlControls.HtmlGenericControl menu_configuration;
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        protected System.Web.UI.HtmlControls.HtmlGenericControl alwaysAdmin;
        protected System.Web.UI.WebControls.ContentPlaceHolder ContentPlaceHolder1;

        protected void Page_Load(object sender, EventArgs e)
        {
            // The alwaysAdmin notice shows only for the alwaysAdmin override. The configuration
            // menu is hidden only for neverAdmin and stays visible when no override is set.
            alwaysAdmin.Visible = ClassFactory.IsAdminOverriden.GetValueOrDefault(false);
            menu_configuration.Visible = ClassFactory.IsAdminOverriden.GetValueOrDefault(true);

            // Pages that do not implement IPage get no active menu entry.
            var page = Page as IPage;
            if (page != null)
            {
                switch (page.ActivePage)
                {
                    default:
                        break;

                    case ActivePage.Home:
                        menu_home.Attributes["class"] = "active";
                        break;

                    case ActivePage.Configuration:
                        menu_configuration.Attributes["class"] = "active";
                        break;
                }
            }
        }
    }
}
