namespace CALVERA.SharePoint.CacheRefresh.PowerShell
{
    using System;
    using System.Management.Automation;

    using CALVERA.SharePoint.CacheRefresh.Interfaces;
    using CALVERA.SharePoint.CacheRefresh.Repositories;

    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.PowerShell;

    [Cmdlet(VerbsCommon.Add, "CALVERACacheConfigItem", SupportsShouldProcess = true)]
    public class AddCacheConfigItem : SPSetCmdletBase<string>
    {
        /// <summary>
        /// The url.
        /// </summary>
        [ValidateNotNullOrEmpty]
        [Parameter(Mandatory = true, HelpMessage = "The Web Application Url")]
        public string Url;

        /// <summary>
        /// The cache key.
        /// </summary>
        [ValidateNotNullOrEmpty]
        [Parameter(Mandatory = true, HelpMessage = "The Cache Key for the Cache Configuration")]
        public string CacheKey;

        /// <summary>
        /// The description.
        /// </summary>
        [Parameter(Mandatory = true, HelpMessage = "The Cache Key for the Cache Configuration")]
        [ValidateNotNullOrEmpty]
        public string Description;

        /// <summary>
        /// The dependency file path.
        /// </summary>
        [ValidateNotNullOrEmpty]
        [Parameter(Mandatory = true, HelpMessage = "The Path to the File Dependency e.g c:\\program files\\northwind trading\\e-File Cache\\cache.cache")]
        public string DependencyFilePath;

        /// <summary>
        /// The cache interval.
        /// </summary>
        [Parameter(Mandatory = true, HelpMessage = "The interval between each cache invalidation is run. 0=never.")]
        [ValidateNotNullOrEmpty]
        public int CacheInterval;

        /// <summary>
        /// The cache enabled.
        /// </summary>
        [Parameter(Mandatory = true, HelpMessage = "Should the cache be enabled?")]
        [ValidateNotNullOrEmpty]
        public bool CacheEnabled;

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

            // The repository is disposed when the block exits, whether the add succeeds or throws.
            using (ICacheConfigurationRepository repository = new SPCacheConfigurationRepository(this.Url))
            {
                // The item is saved before the timer jobs are rebuilt. If the rebuild throws, the
                // item stays saved but is never written to the pipeline.
                ICacheConfigItem item = repository.Add(this.CacheKey, this.Description, this.DependencyFilePath, this.CacheInterval, this.CacheEnabled);

                var cacheRefresher = new CacheRefreshManager(this.Url);
                // The rebuild happens inside the using block, so the repository is still open
                // until the jobs have been rebuilt.
                cacheRefresher.RebuildCacheTimerJobs();

                // One config item is written as output, and only after both the add and the
                // rebuild have finished.
                this.WriteObject(item);
            }
        }
    }
}
