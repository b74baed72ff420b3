/*
 * Cmdlet that saves a configuration object passed in by the caller, through a manager bound to the
 * given URL, then echoes that object to the pipeline.
 */
using Microsoft.SharePoint.PowerShell;
using System.Management.Automation;
using CALVERA.SharePoint.CacheRefresh.Examples.Configuration;
using Microsoft.SharePoint.Administration;
using System;

namespace CALVERA.SharePoint.CacheRefresh.Examples.PowerShell
{
    // PowerShell Cmdlet for setting the Cache Example Configuration.
    [Cmdlet(VerbsCommon.Set, "CALVERACacheExampleConfiguration", SupportsShouldProcess=true)]
    public class SetCacheExampleConfiguration : SPSetCmdletBase<ExampleConfiguration>
    {

        /// <summary>
        /// Mandatory rejects null or empty input, but a malformed or relative URL only fails later
        /// at new Uri.
        /// </summary>
        [Parameter(Mandatory = true, HelpMessage = "The Url of the SharePoint Web Application that is hosting the Cache Configuration List")]
        public string Url;

        [Parameter(Mandatory = true, HelpMessage = "The Configuration Object")]
        public ExampleConfiguration Configuration;

        protected override bool RequireUserFarmAdmin()
        {
            return false;
        }

        protected override bool RequireLocalFarmExist()
        {
            return true;
        }

        protected override void UpdateDataObject()
        {
            // Attempt to retrieve the Farm
            SPFarm currentFarm = SPFarm.Local;

            if (currentFarm == null)
            {
                this.ThrowTerminatingError(new InvalidOperationException("SharePoint farm not found."),
                                           ErrorCategory.ResourceUnavailable, this);
                SkipProcessCurrentRecord();
            }

            // Round-tripping through Uri normalizes the string; for example, a host-only URL gains
            // a trailing slash.
            Uri hostPath = new Uri(this.Url);

            ExampleConfigurationManager cacheConfigurationManager = new ExampleConfigurationManager(hostPath.ToString());
            // The setter stamps Modified with DateTime.Now before saving. Because it changes this
            // same object, the one written out shows the new time.
            cacheConfigurationManager.Configuration = Configuration;
            WriteObject(Configuration);
        }
    }
}
