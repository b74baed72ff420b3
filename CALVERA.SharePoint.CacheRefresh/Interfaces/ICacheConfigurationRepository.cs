/*
 * Contract for storing cache configuration entries keyed by cache key. Get returns an item whose
 * Exists flag reports the outcome, and GetListItem exposes the raw SharePoint row. IDisposable
 * lets implementations release the SharePoint objects they open.
 */
using System;
using System.Collections.Generic;
using Microsoft.Practices.SharePoint.Common.Configuration;
using Microsoft.Practices.SharePoint.Common.Logging;
using Microsoft.Practices.SharePoint.Common.ServiceLocation;
using Microsoft.SharePoint;

namespace CALVERA.SharePoint.CacheRefresh.Interfaces
{
    public interface ICacheConfigurationRepository : IDisposable
    {
        IList<ICacheConfigItem> GetAll();
        ICacheConfigItem Get(string cacheKey);
        SPListItem GetListItem(string cacheKey);
        ICacheConfigItem Add(
            string cacheKey, 
            string description, 
            string cacheDependencyLocation, 
            int cacheFrequency,
            bool cacheEnabled);
        bool Delete(string cacheKey);
        ICacheConfigItem Update(ICacheConfigItem configItem);
    }
}
