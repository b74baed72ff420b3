namespace CALVERA.SharePoint.CacheRefresh.Examples.Layouts.CALVERA.SharePoint.CacheRefresh.Examples
{
    public partial class Results
    {
        protected global::System.Web.UI.WebControls.Label lblConfigurationNameHeading;

        protected global::System.Web.UI.WebControls.Label lblConfigurationName;

        protected global::System.Web.UI.WebControls.Label lblConfigurationValueHeading;

        protected global::System.Web.UI.WebControls.Label lblConfigurationValue;

        protected global::System.Web.UI.WebControls.Label lblConfigurationStartDateHeading;

        protected global::System.Web.UI.WebControls.Label lblConfigurationStartDate;

        protected global::System.Web.UI.WebControls.Label lblConfigurationCreatedHeading;

        protected global::System.Web.UI.WebControls.Label lblConfigurationCreated;

        protected global::System.Web.UI.WebControls.Label lblConfigurationModifiedHeading;

        protected global::System.Web.UI.WebControls.Label lblConfigurationModified;

        protected global::System.Web.UI.WebControls.Button btnOk;
    }
}
