/*
 * Exposes where the cache configuration list lives: its URL and its host.
 */
namespace CALVERA.SharePoint.CacheRefresh.Interfaces
{
    public interface ICacheConfigSettings
    {
        string CacheConfigurationListUrl { get; }
        string CacheConfigurationHostUrl { get; }
    }
}
