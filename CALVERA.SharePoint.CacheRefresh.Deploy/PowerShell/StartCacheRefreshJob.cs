/*
 * PowerShell cmdlet that runs one cache refresh on demand for a web application URL and a cache
 * key. It confirms that a local farm exists, opens the site collection at the URL and checks that
 * its root web exists. It then asks a CacheRefreshManager built from the same URL to invalidate
 * the entry for the key, and reports success or failure as text.
 */
using System;
using System.Management.Automation;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;
using CALVERA.SharePoint.CacheRefresh.Interfaces;

namespace CALVERA.SharePoint.CacheRefresh.PowerShell
{
    [Cmdlet(VerbsLifecycle.Start, "CALVERACacheRefreshJob", SupportsShouldProcess = true)]
    public class StartCacheRefreshJob : SPCmdlet
    {
        [Parameter(Mandatory = true, HelpMessage = "The Url of the SharePoint Web Application that is hosting the Cache Configuration List")]
        public string Url;

        [Parameter(Mandatory = true, HelpMessage = "The Key of the Cache Configuration Item to run.")]
        public string CacheKey;

        /// <summary>
        /// Users who are not farm administrators may run the cmdlet, but a local farm must still be
        /// present.
        /// </summary>
        protected override bool RequireUserFarmAdmin() { return false; }

        protected override bool RequireLocalFarmExist() { return true; }

        protected override void InternalProcessRecord()
        {
            SPFarm farm = SPFarm.Local;
            if (farm == null)
            {
                this.ThrowTerminatingError(new InvalidOperationException("SharePoint farm not found."),
                    ErrorCategory.ResourceUnavailable, this);
                this.SkipProcessCurrentRecord();
            }

            // new Uri throws UriFormatException for a relative or malformed Url before any
            // SharePoint call is made.
            Uri webUri = new Uri(Url);

            // check URL resolves to at least a SPSite
            using (var site = new SPSite(webUri.ToString()))
            {
                // Opening the site collection confirms the URL maps to one; a missing root web
                // writes a message and ends the record without running the job.
                if (!site.RootWeb.Exists)
                {
                    WriteObject(String.Format("Cannot find SPWeb at {0}", webUri.LocalPath));
                    return;
                }

                try
                {
                    ICacheRefreshManager cacheManager = new CacheRefreshManager(webUri.ToString());
                    // The bool from InvalidateCache only chooses which message is written; a false
                    // result is reported as text, not raised as an error.
                    if (cacheManager.InvalidateCache(CacheKey))
                    {
                        WriteResult(String.Format("Successfully Run Cache Refresh Job {0}", CacheKey));
                    }
                    else
                    {
                        WriteResult(String.Format("Failed to Run Cache Refresh Job {0}", CacheKey));
                    }
                }
                catch (Exception e)
                {
                    // Any exception from building the manager or invalidating the cache becomes a
                    // terminating error that stops the pipeline.
                    this.ThrowTerminatingError(e, ErrorCategory.NotSpecified, this);
                }
            }

        }
    }

}
