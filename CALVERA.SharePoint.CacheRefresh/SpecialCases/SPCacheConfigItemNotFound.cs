using System;

using CALVERA.SharePoint.CacheRefresh.Interfaces;
using CALVERA.SharePoint.CacheRefresh.Entities;


namespace CALVERA.SharePoint.CacheRefresh.SpecialCases
{
    /// <summary>
    /// Provides a way of defining the Null Object for your SPCacheConfigItem
    /// </summary>
    /// <remarks>
    /// http://en.wikipedia.org/wiki/Null_Object_pattern
    /// http://msdn.microsoft.com/en-us/library/ff921345.aspx
    /// </remarks>
    /// <example>
    /// Instantiate a new instance of the Null Object
    /// </example>
    public class SPCacheConfigItemNotFound : SPCacheConfigItem
    {
        /// <summary>
        /// Every instance stands for a missing config item, so it can be returned where null would
        /// otherwise be.
        /// </summary>
        public SPCacheConfigItemNotFound()
        {
            // Exists being false is the only thing that marks the not-found case.
            base.Exists = false;
        }
    }
}
