/*
 * A single Refresh operation that returns success as a bool.
 */
namespace CALVERA.SharePoint.CacheRefresh.Interfaces
{
    public interface IConfigurationManager
    {
        bool Refresh();
    }
}
