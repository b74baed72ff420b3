/*
 * Implements a PowerShell cmdlet that rebuilds the cache refresh timer jobs for a web application
 * URL and then writes every stored cache configuration item to the pipeline. It checks for a local
 * farm, opens the site at the given URL, and asks CacheRefreshManager to rebuild the jobs. It then
 * reads all items from SPCacheConfigurationRepository.
 */
using System;
using System.Collections.Generic;

using System.Management.Automation;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;


using CALVERA.SharePoint.CacheRefresh.TimerJobs;
using CALVERA.SharePoint.CacheRefresh.Repositories;
using CALVERA.SharePoint.CacheRefresh.Interfaces;

namespace CALVERA.SharePoint.CacheRefresh.PowerShell
{
    [Cmdlet(VerbsData.Update, "CALVERACacheConfigTimerJobs", SupportsShouldProcess = true)]
    public class UpdateCacheConfigTimerJobs : SPSetCmdletBase<string>
    {
        #region Parameters

        [Parameter(Mandatory = true, HelpMessage = "The Url of the SharePoint Web Application that is hosting the Cache Configuration List")]
        public string Url;

        #endregion Parameters

        #region Cmdlet Flow

        /// <summary>
        /// Returning false lets users who are not farm administrators run the cmdlet.
        /// </summary>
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
            SPFarm farm = SPFarm.Local;
            if (farm == null)
            {
                // A terminating error stops the cmdlet, so nothing after this runs when no farm is
                // found.
                ThrowTerminatingError(new InvalidOperationException("SharePoint farm not found."), ErrorCategory.ResourceUnavailable, this);
                SkipProcessCurrentRecord();
            }
            
            // A malformed Url makes the Uri constructor throw before any site is opened.
            Uri uri = new Uri(this.Url);
                        
            using (var site = new SPSite(uri.ToString()))
            {
                // A missing root web is only reported to the pipeline; processing continues and
                // the rebuild is still attempted.
                if (!site.RootWeb.Exists)
                {
                    WriteObject(string.Format("Cannot find SPWeb at {0}", uri.LocalPath));
                }

                //We need to rebuild our Time Jobs.
                ICacheRefreshManager refMgr = new CacheRefreshManager(uri.ToString());
                // Jobs are rebuilt before the items are read, so the listing shows the
                // configuration the new jobs were built from.
                refMgr.RebuildCacheTimerJobs();
                using (var repo = new SPCacheConfigurationRepository(uri.ToString()))
                {
                    var configItems = repo.GetAll();

                    // Each item is written as its own pipeline object, so callers can filter or
                    // format them individually.
                    foreach (ICacheConfigItem configItem in configItems)
                    {
                        WriteObject(configItem);
                    }
                }
            } 

            #endregion Cmdlet Flow
        }

    }
}
