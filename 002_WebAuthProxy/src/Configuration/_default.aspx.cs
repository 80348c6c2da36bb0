/*
 * Code-behind for the configuration page. OnInit creates an LdapWorker from the request context
 * and takes its SelveNorServerUrl setting as BaseUrl, falling back to a fixed address when the
 * setting is null or empty. The page reports ActivePage.Configuration through IPage so the master
 * page can highlight its menu entry.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace WebAuthProxy.Configuration
{
    public partial class _default : Page, IPage
    {
        protected WebAuthProxy.ApiWorker.LdapWorker Worker { get; private set; }
        /// <summary>
        /// Set only in OnInit, which runs before Page_Load and before rendering.
        /// </summary>
        protected string BaseUrl { get; private set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            
            Worker = new ApiWorker.LdapWorker(Context);
            BaseUrl = Worker.SelveNorServerUrl;

            // An empty configured URL is treated like a missing one, so BaseUrl is never null or
            // empty once OnInit has run.
            if (string.IsNullOrEmpty(BaseUrl))
            {
                BaseUrl = "https://selvenor.company.com";
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            
        }

        #region Administrators group stuff :D
        
        static bool IsUserAdmin2()
        {
            using (var ctx = new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Machine, null))
            {
                var up = System.DirectoryServices.AccountManagement.UserPrincipal.Current;
                using (var gp = System.DirectoryServices.AccountManagement.GroupPrincipal.FindByIdentity(ctx, "Administrators"))
                {
                    if (up.IsMemberOf(gp))
                        return true;
                }
            }

            return false;
        }

        static bool IsUserAdministrator()
        {
            bool isAdmin;
            try
            {
                System.Security.Principal.WindowsIdentity user = System.Security.Principal.WindowsIdentity.GetCurrent();
                System.Security.Principal.WindowsPrincipal principal = new System.Security.Principal.WindowsPrincipal(user);
                isAdmin = principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch (UnauthorizedAccessException)
            {
                isAdmin = false;
            }
            catch (System.Exception)
            {
                isAdmin = false;
            }
            return isAdmin;
        }
        
        #endregion

        #region IPage Members

        /// <summary>
        /// Read by the master page's Page_Load, which gives menu_configuration the class "active"
        /// for this value.
        /// </summary>
        public ActivePage ActivePage
        {
            get { return ActivePage.Configuration; }
        }

        #endregion
    }
}
