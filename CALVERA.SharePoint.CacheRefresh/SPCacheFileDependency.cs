using System;

using System.Web;
using System.Web.Caching;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.Practices.SharePoint.Common.ServiceLocation;
using Microsoft.Practices.SharePoint.Common.Logging;
using System.IO;


using CALVERA.SharePoint.CacheRefresh.Interfaces;
using CALVERA.SharePoint.CacheRefresh.SpecialCases;
using CALVERA.SharePoint.CacheRefresh.Repositories;

namespace CALVERA.SharePoint.CacheRefresh
{
    /// <summary>
    /// A file cache dependency built from a cache configuration item that also carries the item's
    /// enabled flag and lifetime for callers.
    /// </summary>
    public class SPCacheFileDependency : CacheDependency
    {
        #region Overrides and Properties
        public bool Exists {get;protected set;}

        public bool Enabled {get;protected set;}

        public int CacheLifeTime { get; protected set; }
        
        #endregion Overrides and Properties

        #region CacheDependency Overrides

        #region Contructors

        /// <summary>
        /// Leaves Exists and Enabled false and CacheLifeTime zero, which sets it apart from one
        /// built from a found item.
        /// </summary>
        public SPCacheFileDependency() : base()
        {
            
        }


        /// <summary>
        /// Initializes a new instance of the class that monitors a file on the disk. </summary>
        /// <param name="item">The Cache Configuration Item that is associated with the File Path</param>
        public SPCacheFileDependency(ICacheConfigItem item) : base(item.CacheDependencyPath)
        {
            Exists = true;
            Enabled = item.CacheEnabled;
            CacheLifeTime = item.CacheFrequency;
        }

        /// <summary>
        /// Initializes a new instance of the class that monitors a file on the disk. </summary>
        /// <param name="item">The Cache Configuration Item that is associated with the File Path</param>
        /// <param name="startDateTime">The time against which the last modified date of the file is checked</param>
        public SPCacheFileDependency(ICacheConfigItem item, System.DateTime startDateTime) : base(item.CacheDependencyPath, startDateTime)
        {
            Exists = true;
            Enabled = item.CacheEnabled;
            CacheLifeTime = item.CacheFrequency;
        }

        #endregion Contructors

        

        #endregion CacheDependency Overrides

        
        #region Static Methods

        /// <summary>
        /// Runs elevated so the lookup and the file check use the application pool account. A
        /// missing dependency file is logged and gives a SPCacheConfigItemNotFound rather than an
        /// exception.
        /// </summary>
        public static ICacheConfigItem ResolveCacheFilePath(string cacheWebHostUrl, string cacheKey)
        {
            ICacheConfigItem configItem = new SPCacheConfigItemNotFound();
            try
            {
                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    using (var repo = new SPCacheConfigurationRepository(cacheWebHostUrl))
                    {
                        var ci = repo.Get(cacheKey);

                        //Validate the Cache File & URL Path
                        if (ci.Exists)
                        {
                            // Assigned before the file check, but the catch below replaces it, so
                            // a found item whose file is missing is never returned.
                            configItem = ci;

                            if (!File.Exists(configItem.CacheDependencyPath))
                            {
                                throw new FileNotFoundException("Unable to setup Cache Dependency, Cache File Not Found",
                                    configItem.CacheDependencyPath);
                            }
                        }
                    }
                });

                // The path can be empty here only when the key was not found; this exception is
                // not caught below and reaches the caller.
                if (string.IsNullOrEmpty(configItem.CacheDependencyPath))
                {
                    throw new ApplicationException(
                        string.Format("Unable to find the Cache Configuration Key {0} in {1}", cacheKey,
                                      cacheWebHostUrl));
                }
            }
            catch (FileNotFoundException fEx)
            {
                ILogger logger = SharePointServiceLocator.GetCurrent().GetInstance<ILogger>();
                logger.TraceToDeveloper(fEx, 0, TraceSeverity.High, Common.Constants.Logging.DefaultLoggingCategory);
                configItem = new SPCacheConfigItemNotFound();
            }
            return configItem;
        }

        #endregion Static Methods
    }

}
