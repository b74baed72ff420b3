/*
 * Stores cache configuration entries as items of the Cache Configuration list on a site's root
 * web, mapping each item to an ICacheConfigItem through SPListItemToSPCacheConfigItem. The URL
 * constructor opens an SPSite, its root web and the list, and holds them until Dispose. Every
 * lookup by key goes through Get, which converts all list items via GetAll and takes the first
 * whose key matches case-insensitively. GetListItem, Add and Delete build on Get, while Update
 * finds its row by list item ID alone. Each instance owns its SPSite and must be disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALVERA.SharePoint.CacheRefresh.Adapters;
using CALVERA.SharePoint.CacheRefresh.Common;
using CALVERA.SharePoint.CacheRefresh.Entities;
using CALVERA.SharePoint.CacheRefresh.Interfaces;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.Practices.SharePoint.Common.Configuration;
using Microsoft.Practices.SharePoint.Common.Logging;
using Microsoft.Practices.SharePoint.Common.ServiceLocation;
using CALVERA.SharePoint.CacheRefresh.SpecialCases;

namespace CALVERA.SharePoint.CacheRefresh.Repositories
{
    class SPCacheConfigurationRepository : ICacheConfigurationRepository
    {
        #region Members

        private readonly SPSite _site;
        private readonly SPWeb _web;
        /// <summary>
        /// Set to null in Dispose; also null after the parameterless constructor.
        /// </summary>
        private SPList _list;
        private readonly ILogger _logger = SharePointServiceLocator.GetCurrent().GetInstance<ILogger>();

        #endregion

        #region Construction

        /// <summary>
        /// Leaves site, web and list null, so every method except Dispose throws
        /// NullReferenceException on an instance built this way.
        /// </summary>
        public SPCacheConfigurationRepository()
        { }

        public SPCacheConfigurationRepository(string hostSiteUrl)
        {
            _site = new SPSite(hostSiteUrl);
            // With false, a denied access reaches the caller as an exception instead of
            // SharePoint's redirect to its access-denied page. Dispose sets it back to true.
            _site.CatchAccessDeniedException = false;
            _web = _site.RootWeb;
            // TryGetList looks the list up by title and returns null instead of throwing when the
            // list is missing.
            _list = _web.Lists.TryGetList(Common.Constants.Lists.CacheList);
            
            if(_list == null)
            {
                // The site is released before throwing, because a throwing constructor leaves the
                // caller no object to dispose.
                _site.Dispose();
                throw new SPException(string.Format("Cannot find Cache Configuration List {0}", Common.Constants.Lists.CacheList));
            }

        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Opens a separate SPSite from site.Url. The caller owns the returned repository and must
        /// dispose it; the site passed in stays open.
        /// </summary>
        public static SPCacheConfigurationRepository GetInstance(SPSite site)
        {
            return new SPCacheConfigurationRepository(site.Url);
        }

        #endregion

        #region ICacheConfigurationRepository Members

        /// <summary>
        /// Converts every item in the list on each call, so the cost grows with the list size. An
        /// empty list yields an empty collection, never null.
        /// </summary>
        public IList<ICacheConfigItem> GetAll()
        {
            IList<ICacheConfigItem> cacheItems = new List<ICacheConfigItem>();

            foreach (SPListItem configurationItem in _list.Items)
            {
                SPCacheConfigItem newCacheItem = SPListItemToSPCacheConfigItem.Convert(configurationItem);
                cacheItems.Add(newCacheItem);
            }

            return cacheItems;

        }

        public ICacheConfigItem Get(string cacheKey)
        {
            _logger.TraceToDeveloper(string.Format("SPCacheConfigurationRepository::Get(Cache Key: {0}) Enter", cacheKey), 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);

            // Case-insensitive, culture-invariant match: a stored key "Pages" is found by "pages"
            // or "PAGES". When several items match, the first one in list enumeration order wins.
            ICacheConfigItem cacheConfigItemFound = GetAll().FirstOrDefault(c => c.CacheKey.Equals(cacheKey, StringComparison.InvariantCultureIgnoreCase));

            if (cacheConfigItemFound == null)
            {
                // Callers test Exists instead of null, and GetListItem, Add and Delete rely on
                // this.
                cacheConfigItemFound = new SPCacheConfigItemNotFound();
            }

            _logger.TraceToDeveloper(string.Format("SPCacheConfigurationRepository::Get(Found Cache key: {0}) Exit", cacheConfigItemFound.Exists), 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);
            return cacheConfigItemFound;
        }

        /// <summary>
        /// Returns null, not a placeholder, for an unknown key. Otherwise it fetches the row by the
        /// ListItemId that Get found.
        /// </summary>
        public SPListItem GetListItem(string cacheKey)
        {
            _logger.TraceToDeveloper(string.Format("SPCacheConfigurationRepository::GetListItem(Cache Key: {0}) Enter", cacheKey), 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);

            SPListItem cachedListItem = null;

            ICacheConfigItem cachedConfigItem = Get(cacheKey);

            if (cachedConfigItem.Exists)
            {
                cachedListItem = _list.Items.GetItemById(cachedConfigItem.ListItemId);
            }

            _logger.TraceToDeveloper("SPCacheConfigurationRepository::GetListItem() Exit", 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);
            return cachedListItem;
        }

        /// <summary>
        /// Adds the specified cache configuration.
        /// </summary>
        /// <param name="cacheKey">The cache key.</param>
        /// <param name="description">The description.</param>
        /// <param name="cacheDependencyLocation">The cache dependency location.</param>
        /// <param name="cacheFrequency">The cache frequency.</param>
        /// <returns></returns>
        public ICacheConfigItem Add(
            string cacheKey, 
            string description, 
            string cacheDependencyLocation, 
            int cacheFrequency, 
            bool cacheEnabled)
        {
            _logger.TraceToDeveloper(string.Format("SPCacheConfigurationRepository::Add(Cache Key: {0}) Enter", cacheKey), 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);

            ICacheConfigItem cacheConfigItem = null;

            try
            {
                // The duplicate check uses Get's case-insensitive match, so "abc" is rejected when
                // "ABC" exists; the ArgumentException propagates to the caller.
                ICacheConfigItem existingItem = Get(cacheKey);
                if (existingItem.Exists)
                {
                    throw new ArgumentException(string.Format("Cache Config Item with Key:{0} Already exists.", cacheKey));
                }

                SPListItem addedListItem = _list.Items.Add();
                // The cache key goes into the built-in Title column, and the other values go into
                // the custom columns named in Constants.Fields.
                addedListItem[Constants.Fields.Title] = cacheKey;
                addedListItem[Constants.Fields.CacheDescription] = description;
                addedListItem[Constants.Fields.CacheFileDependencyPath] = cacheDependencyLocation;
                addedListItem[Constants.Fields.CacheFrequency] = cacheFrequency;
                addedListItem[Constants.Fields.CacheEnabled] = cacheEnabled;

                // Nothing is written to the list until Update runs. The item is converted
                // afterwards, so the returned object carries the ID assigned on save.
                addedListItem.Update();

                cacheConfigItem = SPListItemToSPCacheConfigItem.Convert(addedListItem);
            }
            catch (Exception)
            {
                throw;
            }

            _logger.TraceToDeveloper("SPCacheConfigurationRepository::Add() Exit", 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);
            return cacheConfigItem;
        }

        /// <summary>
        /// Deletes the specified cache key.
        /// </summary>
        /// <param name="cacheKey">The cache key.</param>
        public bool Delete(string cacheKey)
        {
            _logger.TraceToDeveloper(string.Format("SPCacheConfigurationRepository::Delete(Cache Key: {0}) Enter", cacheKey), 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);

            bool success = false;

            try
            {
                // An unknown key throws ArgumentException, so this method returns true or throws
                // and never returns false.
                ICacheConfigItem cacheConfigItem = Get(cacheKey);
                if (!cacheConfigItem.Exists)
                {
                    throw new ArgumentException(string.Format("Cache Config Item with Key:{0} does not exist.", cacheKey));
                }

                SPListItem itemToDelete = _list.Items.GetItemById(cacheConfigItem.ListItemId);
                itemToDelete.Delete();

                success = true;
            }
            catch (Exception)
            {
                throw;
            }

            _logger.TraceToDeveloper(string.Format("SPCacheConfigurationRepository::Delete(Success: {0}) Enter", success), 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);
            return success;
        }


        /// <summary>
        /// Updates the specified cache configuration.
        /// </summary>
        /// <param name="configItem">The cache configuration.</param>
        public ICacheConfigItem Update(ICacheConfigItem configItem)
        {
            _logger.TraceToDeveloper(string.Format("SPCacheConfigurationRepository::Update(Cache Key: {0}) Enter", configItem.CacheKey), 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);

            ICacheConfigItem cacheConfigItem = null;

            // Only an item already saved to the list has a positive ID. The row is chosen by ID,
            // not by key, so a changed CacheKey renames the entry, and no duplicate-key check is
            // made here.
            if (configItem.ListItemId <= 0)
            {
                throw new ArgumentException("SPCacheConfigItem is missing a List Item Id, ensure the object is added to SharePoint List before updating.");
            }

            // GetItemById throws ArgumentException when no item has that ID, for example after the
            // entry has been deleted.
            SPListItem cachedListItem = _list.Items.GetItemById(configItem.ListItemId);
            cachedListItem[Constants.Fields.Title] = configItem.CacheKey;
            cachedListItem[Constants.Fields.CacheDescription] = configItem.Description;
            cachedListItem[Constants.Fields.CacheFileDependencyPath] = configItem.CacheDependencyPath;
            cachedListItem[Constants.Fields.CacheFrequency] = configItem.CacheFrequency;
            cachedListItem[Constants.Fields.CacheEnabled] = configItem.CacheEnabled;

            // All five columns are overwritten from configItem, so unset properties store null, 0
            // or false.
            cachedListItem.Update();

            cacheConfigItem = SPListItemToSPCacheConfigItem.Convert(cachedListItem);

            _logger.TraceToDeveloper("SPCacheConfigurationRepository::Update() Exit", 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);

            return cacheConfigItem;

        }

        /// <summary>
        /// Drops the list reference, disposes the root web, then restores
        /// CatchAccessDeniedException and disposes the site. Each field is null-checked, so an
        /// instance from the parameterless constructor disposes without error.
        /// </summary>
        public void Dispose()
        {
            if(_list != null)
            {
                _list = null;
            }

            if(_web != null)
            {
                _web.Dispose();
            }

            if(_site != null)
            {
                _site.CatchAccessDeniedException = true;
                _site.Dispose();
            }
        }
    }
    #endregion
}
