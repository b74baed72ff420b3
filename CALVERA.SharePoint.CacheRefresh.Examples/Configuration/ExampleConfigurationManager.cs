using System;
using System.Linq;
using Microsoft.SharePoint.Administration;
using CALVERA.SharePoint.CacheRefresh.Examples;
using Microsoft.Practices.SharePoint.Common.ServiceLocation;
using Microsoft.Practices.SharePoint.Common.Logging;

namespace CALVERA.SharePoint.CacheRefresh.Examples.Configuration
{
    public class ExampleConfigurationManager : BaseSPConfigurationManager
    {
        private static ExampleConfigurationManager _configurationManagerSingleton = null;
        private static object syncRoot = new Object();

        public static ExampleConfigurationManager Current
        {
            get
            {
                try
                {
                    
                    // Double-checked lock: the inner check stops a second instance when two
                    // threads pass the outer check together.
                    if (_configurationManagerSingleton == null)
                    {
                        lock (syncRoot)
                        {
                            if (_configurationManagerSingleton == null)
                            {
                                _configurationManagerSingleton = new ExampleConfigurationManager();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Construction errors are traced and then rethrown to the caller.
                    System.Diagnostics.Trace.TraceError("ExampleConfigurationManager.GetCurrent() {0}", ex.Message);
                    throw ex;
                }
                return _configurationManagerSingleton;
            }
        }

        /// <summary>
        /// Hosts the configuration on the first site collection of the first non-administration web
        /// application; First() throws if that web application has no site collections.
        /// </summary>
        public ExampleConfigurationManager()
            : base(GetWebApplication().Sites.First().Url)
        {
            // The Property Key for the Example Configuration - can be displayed
            // through PowerShell etc.
            _configurationStorageKey = "PROP_EXAMPLE_CONFIGURATION";


            // Use our cache key, but could be anything - doesn't need to be the admin web site
            _cacheKey = "Example";

            // The list cache key is the same "Example" key as the object cache.
            _listCacheKey = _cacheKey;

            // Get Configuration - this makes sure that the specified config is present
            ExampleConfiguration configuration = Configuration;
        }

        /// <summary>
        /// Hosts the configuration on the given URL instead of the first web application.
        /// </summary>
        public ExampleConfigurationManager(String hostUrl) : base(hostUrl)
        {
            // The Property Key for the Example Configuration - can be displayed
            // through PowerShell etc.
            _configurationStorageKey = "PROP_EXAMPLE_CONFIGURATION";

            // Use our cache key, but could be anything - doesn't need to be the admin web site
            _cacheKey = "Example";

            _listCacheKey = _cacheKey;

            // Get Configuration - this makes sure that the specified config is present
            ExampleConfiguration configuration = Configuration;
        }

        public ExampleConfiguration Configuration
        {
            get
            {
                return Load<ExampleConfiguration>();
            }
            set
            {
                // Sanity Checking
                if (value != null)
                {
                    // Modified is stamped with local time on every set, overwriting whatever the
                    // caller supplied.
                    value.Modified = DateTime.Now;
                    Save<ExampleConfiguration>(value);
                }
                else
                {
                    // A null value is rejected; nothing is saved.
                    throw new InvalidOperationException("Configuration object not of Type ExampleConfiguration");
                }
            }
        }

        /// <summary>
        /// Gets the Web Application for this Environment (that will store the arguments)
        /// </summary>
        /// <returns></returns>
        private static SPWebApplication GetWebApplication()
        {
            SPWebService webService = SPFarm.Local.GetChild<SPWebService>();
            // Takes the first web application that is not Central Administration; returns null
            // when only Central Administration exists.
            SPWebApplication webApplication = webService.WebApplications.FirstOrDefault(wa => !wa.IsAdministrationWebApplication);
            return webApplication;
        }
    }
}
