/*
 * Only the invalidation operations of the manager, without the add, update and delete methods.
 */
namespace CALVERA.SharePoint.CacheRefresh.Interfaces
{
    public interface ICacheRefreshManager
    {
        bool InvalidateCache(string cacheKey);
        bool RebuildCacheTimerJobs();
    }
}
