namespace CALVERA.SharePoint.CacheRefresh.PowerShell
{
    using System;
    using System.Management.Automation;

    using CALVERA.SharePoint.CacheRefresh.Interfaces;
    using CALVERA.SharePoint.CacheRefresh.Repositories;

    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.PowerShell;

    [Cmdlet(VerbsCommon.Remove, "CALVERACacheConfigItem", SupportsShouldProcess = true)]
    public class RemoveCacheConfigItem : SPSetCmdletBase<string>
    {
        /// <summary>
        /// The url.
        /// </summary>
        [Parameter(Mandatory = true, HelpMessage = "The Web Application Url")]
        [ValidateNotNullOrEmpty]
        public string Url;

        /// <summary>
        /// The cache key.
        /// </summary>
        [Parameter(Mandatory = true, HelpMessage = "The Cache Key for the Cache Configuration")]
        [ValidateNotNullOrEmpty]
        public string CacheKey;

        /// <summary>
        /// The require user farm admin override.
        /// </summary>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        protected override bool RequireUserFarmAdmin()
        {
            // Callers do not have to be farm administrators.
            return false;
        }

        /// <summary>
        /// The require local farm exist override.
        /// </summary>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        protected override bool RequireLocalFarmExist()
        {
            // The cmdlet requires a local farm to exist.
            return true;
        }

        /// <summary>
        /// The update data object.
        /// </summary>
        protected override void UpdateDataObject()
        {
            // Checking to see the farm is available
            SPFarm localFarm = SPFarm.Local;

            if (localFarm == null)
            {
                this.ThrowTerminatingError(new InvalidOperationException("SharePoint farm not found."), ErrorCategory.ResourceUnavailable, this);
                this.SkipProcessCurrentRecord();
            }

            // The repository is disposed on exit, including when Delete or the rebuild throws.
            using (ICacheConfigurationRepository repository = new SPCacheConfigurationRepository(this.Url))
            {
                // Timer jobs are rebuilt only when Delete returns true. A key that Delete does not
                // remove leaves the jobs unchanged and produces no output.
                if (repository.Delete(this.CacheKey))
                {
                    var cacheRefresher = new CacheRefreshManager(this.Url);
                    cacheRefresher.RebuildCacheTimerJobs();
                }
            }
        }
    }
}
