namespace CALVERA.SharePoint.CacheRefresh.Examples
{
    /// <summary>
    /// This is an Example Cache Manager - the ListCacheKey is the Key of the Cache we are saving all our examples to
    /// and the CacheKey is the Key of the Master Cache Item.
    /// </summary>
    public class SharePriceCacheManager : BaseCacheConfigurationManager
    {
        /// <summary>
        /// Passed to the base class as the list cache key. It is the same "Example" name
        /// CacheExampleObject uses for its cache dependency.
        /// </summary>
        private const string CONST_ListCacheKey = "Example";
        private const string CONST_CacheKey = "CALVERA_SharePrice_CacheKey";

        /// <summary>
        /// The host URL and both keys go to the base class. The Save and Load overrides below skip
        /// the SharePoint list for each item and go only through AddToCache and GetFromCache.
        /// </summary>
        public SharePriceCacheManager(string cacheHostUrl) 
            : base(cacheHostUrl,CONST_ListCacheKey,CONST_CacheKey)
        { }

        /// <summary>
        /// Override the default functionality of the Cache Configuration Manager - we dont actually want to save each Configuration item - as 
        /// this will fetch the SharePoint List for each item. Instead we are going to append it to the Cache.
        ///
        /// The same applies for the Loading of the Configuration item
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="cacheKey"></param>
        /// <returns></returns>
        public override bool Save<T>(T configuration, string cacheKey)
        {
            // We always want to save to Cache
            return AddToCache<T>(configuration, cacheKey);
        }


        /// <summary>
        /// Load the Cache Object
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public override T Load<T>(string cacheKey)
        {
            // We always want to load from Cache
            return GetFromCache<T>(cacheKey);
        }
    }
}
