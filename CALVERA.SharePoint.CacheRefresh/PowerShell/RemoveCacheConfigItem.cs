/*
 * PowerShell cmdlet that deletes the cache configuration entry with the given key from the
 * configuration list for a web application URL. It rebuilds the cache timer jobs only when the
 * delete reports success.
 */
using System;
using System.Management.Automation;
using CALVERA.SharePoint.CacheRefresh.Repositories;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;

namespace CALVERA.SharePoint.CacheRefresh.PowerShell
{
   /// <summary>
   /// Remove a cache configuration item
   /// </summary>
   [Cmdlet(VerbsCommon.Remove, "CALVERACacheConfigItem", SupportsShouldProcess = true)]
   public class RemoveCacheConfigItem : SPSetCmdletBase<String>
   {
      [Parameter(Mandatory = true, HelpMessage = "The Web Application Url")]
      [ValidateNotNullOrEmpty]
      public string Url;

      [ValidateNotNullOrEmpty]
      [Parameter(Mandatory = true, HelpMessage = "The Cache Key for the Cache Configuration")]
      public string CacheKey;

      /// <summary>
      /// Farm administrator rights are not demanded, but a local farm must exist.
      /// </summary>
      protected override bool RequireUserFarmAdmin()
      {
         return false;
      }

      protected override bool RequireLocalFarmExist()
      {
         return true;
      }

      /// <summary>
      /// Update the data object
      /// </summary>
      protected override void UpdateDataObject()
      {
         SPFarm farm = SPFarm.Local;
         if (farm == null)
         {
            ThrowTerminatingError(new InvalidOperationException("SharePoint farm not found."), ErrorCategory.ResourceUnavailable, this);
            SkipProcessCurrentRecord();
         }

         using (SPCacheConfigurationRepository repository = new SPCacheConfigurationRepository(Url))
         {
            // When Delete returns false, the timer jobs are left as they are and nothing is
            // written to the pipeline.
            bool removedItem = repository.Delete(CacheKey);

            if (removedItem)
            {
               // A new manager for the same URL does the rebuild while the repository is still
               // open.
               CacheRefreshManager cm = new CacheRefreshManager(Url);
               cm.RebuildCacheTimerJobs();
            }
         }
      }
   }
}
