/*
 * Cmdlet that reads the example configuration stored for a given URL and writes it to the pipeline
 * as a one-item list.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;
using System.Management.Automation;
using CALVERA.SharePoint.CacheRefresh.Examples.Configuration;

namespace CALVERA.SharePoint.CacheRefresh.Examples.PowerShell
{
    // PowerShell Cmdlet for Getting the Cache Example Configuration
    [Cmdlet(VerbsCommon.Get, "CALVERACacheExampleConfiguration", SupportsShouldProcess = true)]
    public class GetCacheExampleConfiguration : SPGetCmdletBase<ExampleConfiguration>
    {

        [ValidateNotNullOrEmpty]
        [Parameter(Mandatory = true, HelpMessage = "The Web Application Url")]
        public string Url;

        /// <summary>
        /// Any user may run it, not only a farm administrator.
        /// </summary>
        protected override bool RequireUserFarmAdmin()
        {
            return false;
        }

        protected override bool RequireLocalFarmExist()
        {
            return true;
        }

        protected override IEnumerable<ExampleConfiguration> RetrieveDataObjects()
        {
            // Attempt to retrieve the Farm
            SPFarm currentFarm = SPFarm.Local;

            // ThrowTerminatingError stops the cmdlet here when no local farm is found.
            if (currentFarm == null)
            {
                this.ThrowTerminatingError(new InvalidOperationException("SharePoint farm not found."),
                                           ErrorCategory.ResourceUnavailable, this);
                SkipProcessCurrentRecord();
            }

            // Builds a fresh manager from Url rather than using the shared Current singleton, so
            // the value comes from the site the caller names; its constructor already reads
            // Configuration once.
            ExampleConfigurationManager cacheConfigurationManager = new ExampleConfigurationManager(Url);
            return new List<ExampleConfiguration>() { cacheConfigurationManager.Configuration };

        }
    }
}
