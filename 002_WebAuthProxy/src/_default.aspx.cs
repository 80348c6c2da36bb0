/*
 * Home page code-behind that checks whether the proxy can work for the current user and lets the
 * user test fetching their API key. Page_Load resolves the user's email and collects the settings
 * errors plus any email error into a list that shows when it is not empty. It enables the test
 * button only when an email was found. btnTest_Click requests the key data and shows its error, a
 * success panel, or both.
 */
using System;
using System.Web.UI;
using WebAuthProxy.ApiWorker;

using System.Linq;
using System.Web;

using System.Web.UI.HtmlControls;
using WebAuthProxy.Services;

namespace WebAuthProxy
{
    public partial class _default : System.Web.UI.Page, IPage
    {
        protected System.Web.UI.HtmlControls.HtmlGenericControl divAdminOverride;
        protected System.Web.UI.HtmlControls.HtmlGenericControl DivNotOperational;
        protected System.Web.UI.HtmlControls.HtmlGenericControl reasonsNotOperational;
        protected System.Web.UI.HtmlControls.HtmlGenericControl errorEmailAddress;

        protected System.Web.UI.WebControls.Button btnTest;

        protected System.Web.UI.HtmlControls.HtmlGenericControl divTestError;
        protected System.Web.UI.HtmlControls.HtmlGenericControl divTestSuccess;

        protected string CurrentApiKey { get; private set; }
        protected string CurrentEmailAddress { get { return _currentEmailAddress; } }

        private string _currentEmailAddress = "";

        protected void Page_Load(object sender, EventArgs e)
        {
            var worker = new LdapWorker(Context);
            var emailWithError = worker.ResolveEmail();

            _currentEmailAddress = emailWithError.Email;

            reasonsNotOperational.Controls.Clear();

            divAdminOverride.Visible = ClassFactory.IsAdmin(Context.Session);

            var allSettingsErrors = worker.ValidateAllSettings().ToList();
            // The email error is added only if the validation list does not already hold the same
            // text, which avoids a duplicate bullet.
            if (!string.IsNullOrEmpty(emailWithError.Error) && !allSettingsErrors.Contains(emailWithError.Error))
            {
                allSettingsErrors.Add(emailWithError.Error);
            }
            // An empty email also adds the EmptyEmail message, even when an email error is already
            // listed.
            if (string.IsNullOrEmpty(CurrentEmailAddress))
            {
                allSettingsErrors.Add(Messages.EmptyEmail);
            }

            DivNotOperational.Visible = allSettingsErrors.Any();
            HtmlGenericControl li;

            // InnerText HTML-encodes each message, so the message text is not read as markup.
            foreach (var setting in allSettingsErrors)
            {
                li = new HtmlGenericControl("li");
                li.InnerText = setting;
                reasonsNotOperational.Controls.Add(li);
            }

            if (!string.IsNullOrEmpty(emailWithError.Error))
            {
                errorEmailAddress.Visible = true;
                errorEmailAddress.InnerText = emailWithError.Error;
            }

            btnTest.Enabled = !string.IsNullOrEmpty(_currentEmailAddress);
        }

        protected void btnTest_Click(object sender, EventArgs e)
        {
            var worker = new LdapWorker(Context);
            // Runs on postback after Page_Load, so the error list and the button state have
            // already been rebuilt.
            var apiKeyData = worker.GetApiKeyData();

            CurrentApiKey = apiKeyData.ApiKey;

            if (!string.IsNullOrEmpty(apiKeyData.Error))
            {
                divTestError.Visible = true;
                divTestError.InnerText = apiKeyData.Error;
            }
            else
            {
                divTestError.Visible = false;
            }
            // The success panel depends only on a non-empty key, so an error and a key can be
            // shown together.
            divTestSuccess.Visible = !string.IsNullOrEmpty(CurrentApiKey);
        }

        #region IPage Members

        public ActivePage ActivePage
        {
            get { return ActivePage.Home; }
        }

        #endregion
    }
}
