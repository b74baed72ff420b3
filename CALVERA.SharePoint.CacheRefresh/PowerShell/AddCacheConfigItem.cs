/*
 * PowerShell cmdlet that adds a cache configuration entry to the configuration list for a given
 * web application URL. It then asks a CacheRefreshManager for the same URL to rebuild the cache
 * timer jobs, and writes the added item to the pipeline. Every parameter is mandatory. The key,
 * description, dependency path, interval and enabled flag are passed to the repository unchanged.
 */
using System;
using System.Management.Automation;
using CALVERA.SharePoint.CacheRefresh.Repositories;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;
using CALVERA.SharePoint.CacheRefresh.Interfaces;

namespace CALVERA.SharePoint.CacheRefresh.PowerShell
{
   /// <summary>
   /// Add a cache configuration item
   /// </summary>
   [Cmdlet(VerbsCommon.Add, "CALVERACacheConfigItem", SupportsShouldProcess = true)]
   public class AddCacheConfigItem : SPSetCmdletBase<string>
   {
      [ValidateNotNullOrEmpty]
      [Parameter(Mandatory = true, HelpMessage = "The Web Application Url")]
      public string Url;

      [Parameter(Mandatory = true, HelpMessage = "The Cache Key for the Cache Configuration")]
      [ValidateNotNullOrEmpty]
      public string CacheKey;

      [Parameter(Mandatory = true, HelpMessage = "The Cache Key for the Cache Configuration")]
      [ValidateNotNullOrEmpty]
      public string Description;

      [Parameter(Mandatory = true, HelpMessage = "The Path to the File Dependency e.g c:\\program files\\Example Company\\e-File Cache\\cache.cache")]
      [ValidateNotNullOrEmpty]
      public string DependencyFilePath;

      /// <summary>
      /// The interval goes to the repository as given. Per the help text, 0 means the cache is
      /// never invalidated on a schedule.
      /// </summary>
      [Parameter(Mandatory = true, HelpMessage = "The interval between each cache invalidation is run. 0=never.")]
      [ValidateNotNullOrEmpty]
      public int CacheInterval;

      [ValidateNotNullOrEmpty]
      [Parameter(Mandatory = true, HelpMessage = "Should the cache be enabled?")]
      public bool CacheEnabled;

      /// <summary>
      /// Farm administrator rights are not demanded, but a local farm must exist for the cmdlet to
      /// run.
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

         // The repository is disposed when this block ends, after the timer jobs have been rebuilt
         // and the item written out.
         using(ICacheConfigurationRepository repository = new SPCacheConfigurationRepository(Url))
         {
            ICacheConfigItem addedItem = repository.Add(CacheKey, Description, DependencyFilePath, CacheInterval, CacheEnabled);
            CacheRefreshManager cm = new CacheRefreshManager(Url);
            // The rebuild runs after every add, whatever the add returned, and before the item is
            // written to the pipeline.
            cm.RebuildCacheTimerJobs();
            WriteObject(addedItem);
         }
      }
   }
}
