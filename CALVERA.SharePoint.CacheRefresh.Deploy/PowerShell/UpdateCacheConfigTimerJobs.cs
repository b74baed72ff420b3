/*
 * PowerShell set-style cmdlet that rebuilds the cache timer jobs for the web application at the
 * given URL, then writes every cache configuration item to the pipeline. It checks the farm and
 * the root web the same way as the start cmdlet and calls RebuildCacheTimerJobs on a
 * CacheRefreshManager for the URL. It then reads all items through a repository opened on the same
 * URL.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;
using CALVERA.SharePoint.CacheRefresh.Interfaces;
using CALVERA.SharePoint.CacheRefresh.Repositories;

namespace CALVERA.SharePoint.CacheRefresh.PowerShell
{
    [Cmdlet(VerbsData.Update, "CALVERACacheConfigTimerJobs", SupportsShouldProcess = true)]
    public class UpdateCacheConfigTimerJobs : SPSetCmdletBase<string>
    {
        [Parameter(Mandatory = true, HelpMessage = "The Url of the SharePoint Web Application that is hosting the Cache Configuration List")]
        public string Url;

        /// <summary>
        /// Users who are not farm administrators may run the cmdlet, but a local farm is still
        /// required.
        /// </summary>
        protected override bool RequireUserFarmAdmin() { return false; }

        protected override bool RequireLocalFarmExist() { return true; }

        protected override void UpdateDataObject()
        {
            SPFarm farm = SPFarm.Local;
            if (farm == null)
            {
                this.ThrowTerminatingError(new InvalidOperationException("SharePoint farm not found."),
                    ErrorCategory.ResourceUnavailable, this);
                this.SkipProcessCurrentRecord();
            }

            Uri webUri = new Uri(Url);

            // check URL resolves to at least a SPSite
            using (var site = new SPSite(webUri.ToString()))
            {
                // A missing root web writes a message and returns before any timer job is rebuilt.
                if (!site.RootWeb.Exists)
                {
                    WriteObject(String.Format("Cannot find SPWeb at {0}", webUri.LocalPath));
                    return;
                }

                ICacheRefreshManager cacheManager = new CacheRefreshManager(webUri.ToString());
                // Unlike the start cmdlet, this call is not wrapped in a catch, so its exceptions
                // propagate unchanged to the cmdlet base.
                cacheManager.RebuildCacheTimerJobs();
                // The repository is disposed when the using block ends, after all items have been
                // written.
                using (ICacheConfigurationRepository repository = new SPCacheConfigurationRepository(webUri.ToString()))
                {
                    var cache = repository.GetAll();

                    foreach (var c in cache)
                    {
                        // Each item is written as its own pipeline object, so later pipeline
                        // stages can filter or format items one by one.
                        WriteObject(c);
                    }
                }
            }

        }
    }


}
