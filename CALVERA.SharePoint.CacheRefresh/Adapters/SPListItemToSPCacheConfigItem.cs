/*
 * Maps a SharePoint list item that holds one cache configuration entry onto plain objects. The
 * static Convert builds an SPCacheConfigItem, and the adapter copies the same values into its own
 * ICacheConfigItem properties when it is constructed. Both take the item ID, use the Title as the
 * cache key, and read the description, dependency path, frequency and enabled flag from named
 * columns.
 */
using System;
using CALVERA.SharePoint.CacheRefresh.Entities;
using Microsoft.SharePoint;
using CALVERA.SharePoint.CacheRefresh.Interfaces;

namespace CALVERA.SharePoint.CacheRefresh.Adapters
{
   public static class SPListItemToSPCacheConfigItem
   {
      public static SPCacheConfigItem Convert(SPListItem item)
      {
         return new SPCacheConfigItem
                   {
                      ListItemId = item.ID,
                      CacheKey = item.Title,
                      Description = System.Convert.ToString(item[Common.Constants.Fields.CacheDescription]),
                      CacheDependencyPath = System.Convert.ToString(item[Common.Constants.Fields.CacheFileDependencyPath]),
                      CacheFrequency = System.Convert.ToInt32(item[Common.Constants.Fields.CacheFrequency]),
                      CacheEnabled = System.Convert.ToString(item[Common.Constants.Fields.CacheEnabled]).ToLower() == "true"
                   };
      }
   }

   public class SPListItemToICacheConfigItemAdapter : ICacheConfigItem
   {
      public SPListItemToICacheConfigItemAdapter(SPListItem item)
      {
         this.ListItemId = item.ID;
         this.CacheKey = item.Title;
         this.Description = System.Convert.ToString(item[Common.Constants.Fields.CacheDescription]);
         this.CacheDependencyPath = System.Convert.ToString(item[Common.Constants.Fields.CacheFileDependencyPath]);
         // An empty frequency column converts to 0 rather than throwing.
         this.CacheFrequency = System.Convert.ToInt32(item[Common.Constants.Fields.CacheFrequency]);
         // Caching is enabled only when the stored value's text is "true" in any letter case. An
         // empty column reads as empty text and so gives false.
         this.CacheEnabled = System.Convert.ToString(item[Common.Constants.Fields.CacheEnabled]).ToLower() == "true";

      }
      #region Implementation of ICacheConfigItem

      public int ListItemId { get; set; }

      public string CacheKey { get; set; }

      public string Description { get; set; }

      public String CacheDependencyPath { get; set; }

      public int CacheFrequency { get; set; }

      public bool CacheEnabled { get; set; }

      /// <summary>
      /// The constructor does not set Exists, so it keeps its default of false unless a caller
      /// assigns it.
      /// </summary>
      public bool Exists { get; set; }

      #endregion

      public static ICacheConfigItem Convert(SPListItem item)
      {
         return new SPListItemToICacheConfigItemAdapter(item);
      }
   }
}
