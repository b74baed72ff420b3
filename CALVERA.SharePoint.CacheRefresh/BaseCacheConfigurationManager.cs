namespace CALVERA.SharePoint.CacheRefresh
{
   /// <summary>
   /// This provides the base class for managers that keep several objects in the cache, each under its own key,
   /// all dependent on the one Cache Configuration list item.
   /// </summary>
   public abstract class BaseCacheConfigurationManager : BaseConfigurationManager
   {
      /// <summary>
      /// Initializes a new instance of the <see cref="BaseCacheConfigurationManager"/> class.
      /// </summary>
      /// <param name="cacheListHostUrl">The cache list host URL.</param>
      /// <param name="listCacheKey">The key of the Cache Configuration list item.</param>
      /// <param name="cacheKey">The default cache key.</param>
      protected BaseCacheConfigurationManager(string cacheListHostUrl, string listCacheKey, string cacheKey)
         : base(cacheListHostUrl)
      {
         // listCacheKey picks the configuration list item, and so its file dependency and
         // lifetime. cacheKey is only the default in-memory key, so several cache keys can share
         // one list item.
         _listCacheKey = listCacheKey;
         _cacheKey = cacheKey;
      }

      /// <summary>
      /// save the config under the cache key
      /// </summary>
      public override bool Save<T>(T configuration)
      {
         // The parameterless overloads route to the keyed ones with CacheKey, so subclasses
         // implement only the keyed pair.
         return Save<T>(configuration, CacheKey);
      }

      /// <summary>
      /// Load the config saved under the cache key
      /// </summary>
      public override T Load<T>()
      {
         return Load<T>(CacheKey);
      }

      /// <summary>
      /// save the config under the given key
      /// </summary>
      public abstract bool Save<T>(T configuration, string cacheKey);

      /// <summary>
      /// Load the config saved under the given key
      /// </summary>
      public abstract T Load<T>(string cacheKey);
   }
}
