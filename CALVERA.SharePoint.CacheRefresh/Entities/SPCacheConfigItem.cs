/*
 * Carries one cache configuration entry as plain settable properties, and SPCacheFileDependency
 * copies its dependency path, enabled flag and frequency when it builds a file-based cache
 * dependency. Whether the entry exists is not stored but computed from its list item id. That lets
 * SPCacheConfigItemNotFound stand for a missing entry simply by keeping the default id.
 */
using System;
using Microsoft.SharePoint;
using CALVERA.SharePoint.CacheRefresh.Interfaces;

namespace CALVERA.SharePoint.CacheRefresh.Entities
{
    [Serializable]
    public class SPCacheConfigItem : ICacheConfigItem
    {
        public int ListItemId
        {
            get;
            set;
        }
        public string CacheKey
        {
            get;
            set;
        }
        public string Description
        {
            get;
            set;
        }
        public string CacheDependencyPath
        {
            get;
            set;
        }
        public int CacheFrequency
        {
            get;
            set;
        }
        public bool CacheEnabled
        {
            get;
            set;
        }
        private DateTime Created
        {
            get;
            set;
        }
        private DateTime Modified
        {
            get;
            set;
        }

        /// <summary>
        /// Existence comes only from ListItemId, and the setter keeps nothing. An item with the
        /// default id 0 reports false and one built with id 7 reports true, whatever is assigned
        /// here.
        /// </summary>
        public bool Exists
        {
            get
            {
                return ListItemId > 0;
            }
            set
            {
            }
        }

        public SPCacheConfigItem()
        {

        }

        public SPCacheConfigItem(int listItemId, string cacheKey, string description, string cacheDependencyPath,
            int cacheFrequency, bool cacheEnabled)
        {
            this.ListItemId = listItemId;
            this.CacheKey = cacheKey;
            this.Description = description;
            this.CacheDependencyPath = cacheDependencyPath;
            this.CacheFrequency = cacheFrequency;
            this.CacheEnabled = cacheEnabled;
            this.Exists = true;
        }

    }
}
