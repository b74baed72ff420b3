/*
 * Caches a fixed XML string from ExampleObject in the ASP.NET cache, tied to the cache dependency
 * that CacheRefreshManager returns for the key Example for the given web application. The
 * constructor does all the work. If that dependency exists and is enabled, it inserts the string
 * under CacheExampleObject with a 120 minute absolute expiry, no sliding expiry and a removal
 * callback; otherwise it only logs. The callback is an instance method and logs each removal with
 * its key and reason.
 */
using System;
using System.Web;
using Microsoft.Practices.SharePoint.Common.Logging;
using Microsoft.Practices.SharePoint.Common.ServiceLocation;
using Microsoft.SharePoint.Administration;
using System.Diagnostics;

namespace CALVERA.SharePoint.CacheRefresh.Examples
{
    public class CacheExampleObject
    {
        static ILogger _logger = SharePointServiceLocator.GetCurrent().GetInstance<ILogger>();
        private const string CacheKey = "CacheExampleObject";

        System.Web.Caching.CacheItemRemovedCallback cacheCallback;

        public CacheExampleObject(SPWebApplication webApplication)
        {
            // Give example Object to be cached our XML String
            ExampleObject exampleObject = new ExampleObject();

            CacheRefreshManager cacheRefreshManager = new CacheRefreshManager(webApplication);
            SPCacheFileDependency cacheDependency = cacheRefreshManager.GetCacheDependency("Example");

            // Both checks must pass. A missing or disabled dependency leaves the cache untouched,
            // so the key stays absent or keeps whatever entry it already had.
            if (cacheDependency.Exists && cacheDependency.Enabled)
            {
                _logger.TraceToDeveloper("Adding Example Object to Cache using Cache Key Example", 0, TraceSeverity.Verbose, Constants.Logging.DefaultLoggingCategory);
                cacheCallback = new System.Web.Caching.CacheItemRemovedCallback(CacheExampleObjectCacheRefresh);
                // Insert replaces any entry already under this key, and the callback delegate
                // keeps this instance reachable from the cache until the item is removed.
                HttpRuntime.Cache.Insert(CacheKey, exampleObject.XmlString, cacheDependency, DateTime.Now.AddMinutes(120), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, cacheCallback);
            }
            else
            {
                _logger.TraceToDeveloper("Cannot find Cache Configuration Item with a Key called Example.", 0, TraceSeverity.Verbose, Constants.Logging.DefaultLoggingCategory);
            }
        }

        public void CacheExampleObjectCacheRefresh(string key, object cacheObject, System.Web.Caching.CacheItemRemovedReason reason)
        {
            // Do a Trace on Cache Item removed so we can see if we are noising things up.
            Trace.WriteLine(string.Format("Cache Dependency Removed: {0} {1}", reason, key));
            _logger.TraceToDeveloper(string.Format("Example Object removed from Cache using Cache Key {0}. Reason for Removal: {1} ", key, reason), 0, TraceSeverity.Verbose, Constants.Logging.DefaultLoggingCategory);
        }
    }
}
