using System;
using System.Web;
using System.Web.Caching;
using CALVERA.SharePoint.CacheRefresh.Interfaces;
using Microsoft.Practices.SharePoint.Common.Logging;
using Microsoft.Practices.SharePoint.Common.ServiceLocation;
using Microsoft.SharePoint.Administration;

namespace CALVERA.SharePoint.CacheRefresh
{
   /// <summary>
   /// This provides the base class for storage of configurable objects.
   /// </summary>
   public abstract class BaseConfigurationManager : IConfigurationManager
   {
      /// <summary>
      /// The logger.
      /// </summary>
      protected ILogger logger = SharePointServiceLocator.GetCurrent().GetInstance<ILogger>();

      /// <summary>
      /// The _cache.
      /// </summary>
      protected Cache _cache;

      #region Globals
      /// <summary>
      /// this name of the key used to store the configuration in the Cache
      /// </summary>
      protected string _cacheKey = "";

      /// <summary>
      /// The name of the Cache List key - it's important for this key to be in the associated CAML 
      /// as it is read by the SPSite.RootWeb (RootWeb)
      /// </summary>
      protected string _listCacheKey = "";

      /// <summary>
      /// for cross site/API calls/client side i.e non farm deployments i.e. with multiple servers
      /// You will need to use the RootWeb url to be able to specify the Cachekey
      /// </summary>
      protected string _configurationStorageKey = "";

      /// <summary>
      /// this name of the key used to store the configuration in the Cache
      /// </summary>
      protected string _cacheListHostUrl = "";

      #endregion

      #region Properties
      /// <summary>
      /// Gets the cache list key.
      /// </summary>
      /// <value>The cache list key.</value>
      public virtual string ListCacheKey
      {
         get { return _listCacheKey; }
      }

      /// <summary>
      /// Gets the cache key.
      /// </summary>
      /// <value>The cache key.</value>
      public virtual string CacheKey
      {
         get { return _cacheKey; }
      }

      /// <summary>
      /// Gets the configuration storage key.
      /// </summary>
      /// <value>The configuration storage key.</value>
      public virtual string ConfigurationStorageKey
      {
         // Key in the farm property bag used by BaseSPConfigurationManager. It is separate from
         // CacheKey, which keys the in-memory cache.
         get { return _configurationStorageKey; }
      }

      /// <summary>
      /// Gets or sets the cache list host URL.
      /// </summary>
      /// <value>The cache list host URL.</value>
      public virtual string CacheListHostUrl
      {
         get { return _cacheListHostUrl; }
         protected set { _cacheListHostUrl = value; }
      }

      /// <summary>
      /// Passed as the removal callback on every Cache.Insert. The delegate is captured when the
      /// item is inserted, so later subscriptions do not reach items already in the cache.
      /// </summary>
      public event CacheItemRemovedCallback CacheItemRemoved;

      private event CacheItemUpdateCallback CacheItemUpdated;
      #endregion

      /// <summary>
      /// Initializes a new instance of the <see cref="BaseConfigurationManager"/> class.
      /// </summary>
      /// <param name="cacheListHostUrl">The cache list host URL.</param>
      protected BaseConfigurationManager(string cacheListHostUrl)
      {
         // HttpRuntime.Cache is one per AppDomain and works outside a request. Entries are not
         // shared between servers or worker processes.
         _cache = HttpRuntime.Cache;
         _cacheListHostUrl = cacheListHostUrl;
         // set the cache event method
         this.CacheItemRemoved += new CacheItemRemovedCallback(OnItemCacheRemovedCallback);
      }

      /// <summary>
      /// Forces the refresh of the a timer job and all cache subscribers.
      /// </summary>
      /// <returns></returns>
      public virtual bool Refresh()
      {
         // Schedules a one-time invalidation job for the ListCacheKey list item. Returns false
         // when no such item exists, and logs then rethrows any failure.
         bool result = false;

         try
         {
            ICacheRefreshManager cacheManager = new CacheRefreshManager(_cacheListHostUrl);
            result = cacheManager.InvalidateCache(ListCacheKey);
         }
         catch (Exception exception)
         {
            logger.TraceToDeveloper(exception, 10000, TraceSeverity.High, Common.Constants.Logging.DefaultLoggingCategory);
            throw;
         }
         return result;
      }

      /// <summary>
      /// Cache removed handler
      /// </summary>
      /// <param name="key"></param>
      /// <param name="value"></param>
      /// <param name="reason"></param>
      public static void OnItemCacheRemovedCallback(String key, Object value, CacheItemRemovedReason reason)
      {
         // Static, so the cache holds no reference to the manager instance. It resolves its own
         // logger for the same reason.
         ILogger logger = SharePointServiceLocator.GetCurrent().GetInstance<ILogger>();
         logger.TraceToDeveloper(String.Format("Cache Item Key: {0} Object: {1} Reason: {2}", key, value, reason), 0, TraceSeverity.Monitorable, Common.Constants.Logging.DefaultLoggingCategory);
      }

      /// <summary>
      /// Updates the cache item.
      /// </summary>
      /// <param name="key">The key.</param>
      /// <param name="reason">The reason.</param>
      /// <param name="cacheObject">The cache object.</param>
      /// <param name="cacheDependency">The cache dependency.</param>
      /// <param name="cacheDateTime">The cache date time.</param>
      /// <param name="cacheTimeSpan">The cache time span.</param>
      private static void OnItemCacheUpdatedCallback(String key, CacheItemUpdateReason reason, out Object cacheObject,
         out CacheDependency cacheDependency, out DateTime cacheDateTime, out TimeSpan cacheTimeSpan)
      {
         ILogger logger = SharePointServiceLocator.GetCurrent().GetInstance<ILogger>();
         cacheObject = new object();
         cacheDependency = null;
         cacheDateTime = DateTime.Now;
         // set to override the timer refresh.
         cacheTimeSpan = TimeSpan.FromMinutes(10);
         logger.TraceToDeveloper(String.Format("Updating Cache Item Key: {0} Object: {1} Reason: {2}", key, cacheObject, reason), 0, TraceSeverity.Monitorable, Common.Constants.Logging.DefaultLoggingCategory);
      }


      /// <summary>
      /// Examines the cache for an object reference. 
      /// </summary>
      /// <returns></returns>
      protected virtual T GetFromCache<T>()
      {
         return GetFromCache<T>(CacheKey);
      }

      /// <summary>
      /// Examines the cache for an object reference under the given key.
      /// </summary>
      /// <returns></returns>
      protected virtual T GetFromCache<T>(string cacheKey)
      {
         // When no entry exists this returns default(T), null for reference types, which callers
         // treat as a miss. A different type stored under the same key makes the cast throw
         // InvalidCastException.
         T targetObject = default(T);
         if (_cache != null)
         {
            if (_cache.Get(cacheKey) != null)
            {
               targetObject = (T)_cache.Get(cacheKey);
            }
         }
         return targetObject;
      }

      /// <summary>
      /// Adds to cache.
      /// </summary>
      /// <param name="configuration">The object to cache.</param>
      /// <returns></returns>
      protected virtual bool AddToCache<T>(T configuration)
      {
         return AddToCache<T>(configuration, CacheKey);
      }

      /// <summary>
      /// Adds to cache under the given key.
      /// </summary>
      /// <param name="configuration">The object to cache.</param>
      /// <param name="cacheKey">The cache key.</param>
      /// <returns></returns>
      protected virtual bool AddToCache<T>(T configuration, string cacheKey)
      {
         bool result = false;
         try
         {
            if (_cache != null)
            {
               // A fresh dependency is built for each insert, because an ASP.NET CacheDependency
               // can belong to only one cache entry.
               SPCacheFileDependency cacheDependency = GetCacheDependencyObject();
               // Nothing is cached unless the configuration item exists and is enabled. Then false
               // is returned and every Load goes back to its source.
               if (cacheDependency.Exists && cacheDependency.Enabled)
               {
                  // CacheLifeTime is in minutes. For example, 15 gives an absolute expiry of now
                  // plus 15 minutes, while 0 or less gives none, leaving the file dependency as
                  // the trigger.
                  TimeSpan cacheExpiry = TimeSpan.FromMinutes(cacheDependency.CacheLifeTime);
                  DateTime absoluteExpiration = cacheExpiry.TotalMinutes > 0 ? DateTime.Now.Add(cacheExpiry) : Cache.NoAbsoluteExpiration;
                  logger.TraceToDeveloper(String.Format("Adding {3} to Cache {0} for {1} Minutes, Expires at {2}", cacheKey, cacheExpiry.TotalMinutes, absoluteExpiration.ToLongTimeString(), configuration.GetType()), 0, TraceSeverity.Monitorable, Common.Constants.Logging.DefaultLoggingCategory);
                  // Insert replaces any entry under the same key. Sliding expiry is off, so reads
                  // never extend the lifetime.
                  _cache.Insert(cacheKey, configuration, cacheDependency, absoluteExpiration, Cache.NoSlidingExpiration, CacheItemPriority.Normal, CacheItemRemoved);
                  result = true;
               }
            }
         }
         catch (Exception)
         {
            throw;
         }
         return result;
      }

      /// <summary>
      /// save the config off to its storage mechansim
      /// </summary>
      /// <param name="configuration"></param>
      /// <returns></returns>
      public abstract bool Save<T>(T configuration);

      /// <summary>
      /// Load the config from its store
      /// </summary>
      /// <returns></returns>
      public abstract T Load<T>();

      /// <summary>
      /// Gets the SPCache dependency object.
      /// </summary>
      /// <returns></returns>
      protected SPCacheFileDependency GetCacheDependencyObject()
      {
         // Starts from the Exists=false placeholder. A missing host URL, a missing list or any
         // exception then means "do not cache" rather than an error.
         SPCacheFileDependency result = new SpecialCases.InvalidSPCacheFileDependency();
         try
         {
           if (!String.IsNullOrEmpty(_cacheListHostUrl))
           {
              CacheRefreshManager cm = new CacheRefreshManager(_cacheListHostUrl);
              result = cm.GetCacheDependency(ListCacheKey);
           }
           else
           {
              logger.TraceToDeveloper("Warning Cache Configuration List Not Found", 0, TraceSeverity.Medium, Common.Constants.Logging.DefaultLoggingCategory);
           }
         }
         catch (Exception)
         {
            // catch an invalid list
         }
         return result;
      }
   }

   namespace SpecialCases
   {
      /// <summary>
      /// Placeholder for "no configuration item". AddToCache will not insert anything with it.
      /// </summary>
      public class InvalidSPCacheFileDependency : SPCacheFileDependency
      {
         public InvalidSPCacheFileDependency()
         {
            Exists = false;
         }
      }
   }
}
