/*
 * Lets an object report whether it may be cached and how long it should stay cached, as a
 * read-only TimeSpan.
 */
using System;
using CALVERA.SharePoint.CacheRefresh.Entities;
using CALVERA.SharePoint.CacheRefresh.Utilities;
using Microsoft.Practices.SharePoint.Common.Configuration;
using Microsoft.Practices.SharePoint.Common.Logging;
using Microsoft.Practices.SharePoint.Common.ServiceLocation;
using Microsoft.SharePoint;

namespace CALVERA.SharePoint.CacheRefresh.Interfaces
{
    public interface ICacheable
    {
        bool IsCacheable();
        TimeSpan CacheLifeTime { get; }
    }
}
