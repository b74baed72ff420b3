/*
 * Layouts page that shows the example configuration read through the shared
 * ExampleConfigurationManager singleton, and whose OK button sends the user back to the current
 * web.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using CALVERA.SharePoint.CacheRefresh.Examples.Configuration;

namespace CALVERA.SharePoint.CacheRefresh.Examples.Layouts.CALVERA.SharePoint.CacheRefresh.Examples
{
    public partial class Results : LayoutsPageBase 
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Runs on every request, postbacks included, so the labels always show a fresh Load rather
        /// than values kept in view state.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            ExampleConfigurationManager cacheConfigurationManager = ExampleConfigurationManager.Current;
            ExampleConfiguration configuration = cacheConfigurationManager.Configuration;
            // With no configuration the labels keep their markup text; the dates and the number
            // use the current culture's ToString format.
            if (configuration != null)
            {
                this.lblConfigurationName.Text = configuration.ExampleConfigurationName;
                this.lblConfigurationValue.Text = configuration.ExampleConfigurationValue.ToString();
                this.lblConfigurationStartDate.Text = configuration.ExampleConfigurationStartDate.ToString();
                this.lblConfigurationCreated.Text = configuration.Created.ToString();
                this.lblConfigurationModified.Text = configuration.Modified.ToString();
            }
        }

        protected void OnButtonOk_Click(object sender, EventArgs e)
        {
            // Redirects to the URL of the web in whose context the page runs.
            string url = SPContext.Current.Web.Url;
            SPUtility.Redirect(url, SPRedirectFlags.Default, System.Web.HttpContext.Current);
        }
    }
}
