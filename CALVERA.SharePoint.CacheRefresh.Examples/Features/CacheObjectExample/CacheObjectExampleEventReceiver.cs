using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace CALVERA.SharePoint.CacheRefresh.Examples.Features.CacheObjectExample
{
    /// <summary>
    /// Adds the Example Object to the Cache when the Feature is activated
    /// </summary>
    [Guid("274edb03-904a-4c69-b4b7-2542eb197441")]
    public class CacheObjectExampleEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Expects a site-collection scoped feature; the parent is cast to SPSite.
        /// </summary>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // Grab the Web Application
            SPSite site = properties.Feature.Parent as SPSite;
            SPWebApplication webApplication = site.WebApplication;
            // The instance is not kept; constructing it against the web application does the work.
            new CacheExampleObject(webApplication);
        }
    }
}
