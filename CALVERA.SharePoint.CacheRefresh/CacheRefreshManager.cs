/*
 * Manages cache configuration entries kept in a SharePoint list and schedules the timer jobs that
 * invalidate them. Each constructor resolves a site URL and builds an
 * SPCacheConfigurationRepository on it, and every method works through that repository. The add,
 * get, update and delete methods wrap repository calls, while InvalidateCache and
 * RebuildCacheTimerJobs pass list items to InvalidateCacheFileJobDefinition along with the local
 * farm's timer service. Most methods log entry and exit at Verbose and log any exception at
 * Unexpected before rethrowing it unchanged. Repository errors such as a duplicate or unknown key
 * therefore reach callers as exceptions, not as false results.
 */
using System;
using System.ComponentModel;
using System.Linq;
using CALVERA.SharePoint.CacheRefresh.Common;
using CALVERA.SharePoint.CacheRefresh.Interfaces;
using CALVERA.SharePoint.CacheRefresh.Repositories;
using CALVERA.SharePoint.CacheRefresh.SpecialCases;
using CALVERA.SharePoint.CacheRefresh.TimerJobs;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.Practices.SharePoint.Common.Configuration;
using Microsoft.Practices.SharePoint.Common.Logging;
using Microsoft.Practices.SharePoint.Common.ServiceLocation;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

namespace CALVERA.SharePoint.CacheRefresh
{
    public class CacheRefreshManager : ICacheRefreshManager
    {
        #region Fields

        /// <summary>
        /// Built in every constructor; the repository keeps an SPSite open for as long as this
        /// reference holds it.
        /// </summary>
        private ICacheConfigurationRepository _repository;
        private readonly ILogger _logger = SharePointServiceLocator.GetCurrent().GetInstance<ILogger>();
        private string _hostWebApplicationUrl = "";

        #endregion

        #region Construction

        /// <summary>
        /// Needs a SharePoint request context, because SPContext.Current is null outside a page or
        /// control request and this overload then fails.
        /// </summary>
        public CacheRefreshManager()
            : this(SPContext.Current.Site.WebApplication)
        {
        }

        public CacheRefreshManager(SPWebApplication hostWebApplication)
        {
            // The first site collection of the web application is taken as the host of the Cache
            // Configuration list. The repository opens its own SPSite from the URL, so this one is
            // disposed as soon as Url has been read.
            SPSite aSite = hostWebApplication.Sites.FirstOrDefault();

            if (aSite == null)
            {
                throw new SPException("Unable to find Cache Configuration list in Web Application, has a site collection been created?");
            }

            _hostWebApplicationUrl = aSite.Url;
            aSite.Dispose();
            _repository = new SPCacheConfigurationRepository(_hostWebApplicationUrl);
        }

        /// <summary>
        /// The URL is used exactly as given; the repository constructor throws SPException if that
        /// site's root web has no Cache Configuration list.
        /// </summary>
        public CacheRefreshManager(string hostWebApplicationUrl)
        {
            _hostWebApplicationUrl = hostWebApplicationUrl;
            _repository = new SPCacheConfigurationRepository(hostWebApplicationUrl);
        }

        #endregion

        #region Implementation of ICacheRefreshManager

        /// <summary>
        /// Callers should test Exists on the result, because the repository returns a not-found
        /// item for an unknown key instead of null.
        /// </summary>
        public ICacheConfigItem GetCache(string cacheKey)
        {
            _logger.TraceToDeveloper(string.Format("CacheManager::GetCache(Cache Key: {0}) Enter", cacheKey), 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);

            ICacheConfigItem cacheConfigItem = new SPCacheConfigItemNotFound();

            try
            {
                cacheConfigItem = _repository.Get(cacheKey);
            }
            catch (Exception ex)
            {
                _logger.TraceToDeveloper(ex, 0, TraceSeverity.Unexpected, Common.Constants.Logging.DefaultLoggingCategory);
                throw;
            }

            _logger.TraceToDeveloper(string.Format("CacheManager::GetCache(Exists: {0}) Exit", cacheConfigItem.Exists), 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);
            return cacheConfigItem;
        }

        /// <summary>
        /// Only the key, description, dependency path, frequency and enabled flag are read from
        /// item. An existing key, compared case-insensitively, makes the repository throw
        /// ArgumentException, which is rethrown here; success means the converted new item reports
        /// Exists.
        /// </summary>
        public bool AddCache(ICacheConfigItem item)
        {
            _logger.TraceToDeveloper(string.Format("CacheManager::AddCache(Cache Key: {0}) Enter", item.CacheKey), 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);

            bool success = false;

            try
            {
                ICacheConfigItem cacheConfigItem = _repository.Add(item.CacheKey, item.Description, item.CacheDependencyPath, item.CacheFrequency, item.CacheEnabled);

                if (cacheConfigItem != null && cacheConfigItem.Exists)
                {
                    success = true;
                }
            }
            catch (Exception ex)
            {
                _logger.TraceToDeveloper(ex, 0, TraceSeverity.Unexpected, Common.Constants.Logging.DefaultLoggingCategory);
                throw;
            }


            _logger.TraceToDeveloper(string.Format("CacheManager::AddCache(Success: {0}) Exit", success), 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);
            return success;
        }

        /// <summary>
        /// Deletes by key alone. An unknown key makes the repository throw ArgumentException, so
        /// this method returns true or throws.
        /// </summary>
        public bool DeleteCache(ICacheConfigItem item)
        {
            _logger.TraceToDeveloper(string.Format("CacheManager::DeleteCache(Cache Key: {0}) Enter", item.CacheKey), 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);

            bool success = false;

            try
            {
                success = _repository.Delete(item.CacheKey);
            }
            catch (Exception ex)
            {
                _logger.TraceToDeveloper(ex, 0, TraceSeverity.Unexpected, Common.Constants.Logging.DefaultLoggingCategory);
                throw;
            }

            _logger.TraceToDeveloper(string.Format("CacheManager::DeleteCache(Success: {0}) Exit", success), 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);
            return success;
        }

        /// <summary>
        /// The repository finds the row by item.ListItemId, so item should come from an earlier Get
        /// or Add. An ID of zero or less throws ArgumentException.
        /// </summary>
        public bool UpdateCache(ICacheConfigItem item)
        {
            _logger.TraceToDeveloper(string.Format("CacheManager::UpdateCache(Cache Key: {0}) Enter", item.CacheKey), 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);

            bool success = false;

            try
            {
                ICacheConfigItem cacheConfigItem = _repository.Update(item);

                if (cacheConfigItem != null && cacheConfigItem.Exists)
                {
                    success = true;
                }
            }
            catch (Exception ex)
            {
                _logger.TraceToDeveloper(ex, 0, TraceSeverity.Unexpected, Common.Constants.Logging.DefaultLoggingCategory);
                throw;
            }

            _logger.TraceToDeveloper(string.Format("CacheManager::UpdateCache(Success: {0}) Exit", success), 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);
            return success;
        }

        /// <summary>
        /// An unknown key yields an InvalidSPCacheFileDependency instead of null, so callers can
        /// read Exists on either result.
        /// </summary>
        public SPCacheFileDependency GetCacheDependency(string cacheKey)
        {
            _logger.TraceToDeveloper(string.Format("CacheManager::GetCacheDependency(Cache Key: {0}) Enter", cacheKey), 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);

            SPCacheFileDependency cacheFileDependency = new InvalidSPCacheFileDependency();

            try
            {
                ICacheConfigItem cacheConfigItem = _repository.Get(cacheKey);

                if (cacheConfigItem != null && cacheConfigItem.Exists)
                {
                    _logger.TraceToDeveloper(string.Format("Found Cache Dependency with {0}", cacheKey), 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);
                    cacheFileDependency = new SPCacheFileDependency(cacheConfigItem);
                }
            }
            catch (Exception ex)
            {
                _logger.TraceToDeveloper(ex, 0, TraceSeverity.Unexpected, Common.Constants.Logging.DefaultLoggingCategory);
                throw;
            }

            _logger.TraceToDeveloper(string.Format("CacheManager::GetCacheDependency(Exists: {0}) Exit", cacheFileDependency.Exists), 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);
            return cacheFileDependency;
        }

        /// <summary>
        /// Schedules a one-time invalidation job for the key's list item on the farm timer service.
        /// Returns false without scheduling anything when the key is not in the list.
        /// </summary>
        public bool InvalidateCache(string cacheKey)
        {
            _logger.TraceToDeveloper(string.Format("CacheManager::InvalidateCache(Cache Key: {0}) Enter", cacheKey), 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);

            bool success = false;

            try
            {
                SPService theTimerInstance = SPFarm.Local.TimerService;
                SPListItem cacheConfigurationListItem = _repository.GetListItem(cacheKey);

                if (cacheConfigurationListItem != null)
                {
                    InvalidateCacheFileJobDefinition.CreateOneTime(cacheConfigurationListItem, theTimerInstance);
                    success = true;
                }
            }
            catch (Exception ex)
            {
                _logger.TraceToDeveloper(ex, 0, TraceSeverity.Unexpected, Common.Constants.Logging.DefaultLoggingCategory);
                throw;
            }

            _logger.TraceToDeveloper(string.Format("CacheManager::InvalidateCache(Success: {0}) Exit", success), 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);
            return success;
        }

        /// <summary>
        /// Replaces all invalidation jobs. DeleteAllJobs must report success before any job is
        /// created; if it returns false, this method returns false and recreates none. Otherwise
        /// one job is created for each configuration item returned by GetAll.
        /// </summary>
        public bool RebuildCacheTimerJobs()
        {
            bool success = false;

            try
            {
                SPService theTimerInstance = SPFarm.Local.TimerService;

                if (InvalidateCacheFileJobDefinition.DeleteAllJobs())
                {
                    foreach (ICacheConfigItem configItem in _repository.GetAll())
                    {
                        // GetListItem repeats the key lookup over the whole list, so the list is
                        // read once per entry. Jobs are created for every entry, because
                        // CacheEnabled is not checked in this loop.
                        SPListItem configListItem = _repository.GetListItem(configItem.CacheKey);
                        InvalidateCacheFileJobDefinition.Create(configListItem, theTimerInstance);
                    }

                    success = true;
                }

            }
            catch (Exception)
            {
                throw;
            }

            return success;
        }
        #endregion
    }
}
