/*
 * Shape of one cache configuration entry; ListItemId links it to its list row, and Exists tells
 * callers whether a lookup found one.
 */
namespace CALVERA.SharePoint.CacheRefresh.Interfaces
{
    public interface ICacheConfigItem
    {
        int ListItemId { get; set; }
        string CacheKey { get; set; }
        string Description { get; set; }
        string CacheDependencyPath { get; set; }
        int CacheFrequency { get; set; }
        bool CacheEnabled { get; set; }
        bool Exists { get; set; }
    }
}
