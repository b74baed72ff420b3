/*
 * Persists a configuration object of any type to the SharePoint farm property bag as serialized
 * text, reads it back, and keeps a copy in the base class's cache. Save checks farm-config access,
 * serializes, replaces the value stored under ConfigurationStorageKey, caches the object and then
 * calls Refresh. Load tries the cache first and reads the property bag only on a miss, caching
 * whatever it deserializes there. Both resolve IConfigManager from the SharePoint service locator
 * on each call instead of holding one.
 */
using System;
using System.Linq;
using System.Security;
using Microsoft.Practices.SharePoint.Common.Configuration;
using Microsoft.Practices.SharePoint.Common.Logging;
using Microsoft.Practices.SharePoint.Common.ServiceLocation;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Diagnostics;
using CALVERA.SharePoint.CacheRefresh.Utilities;
using System.Xml.XPath;

namespace CALVERA.SharePoint.CacheRefresh
{
    public abstract class BaseSPConfigurationManager : BaseConfigurationManager
    {
        /// <summary>
        /// The URL goes straight to the base class; reads and writes in this class always use
        /// farm-level storage, whatever that URL is.
        /// </summary>
        protected BaseSPConfigurationManager(string cacheListHostUrl): base(cacheListHostUrl)
        {
        }

        /// <summary>
        /// Returns true only after every step completes. Any failure, including the access check,
        /// is logged at High severity and rethrown, so a false result is never returned.
        /// </summary>
        public override bool Save<T>(T configuration)
        {
            bool success = false;

            logger.TraceToDeveloper("BaseSPConfigurationManager::Save() Enter", 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);

            try
            {
                // log config being saved.
                logger.TraceToDeveloper(string.Format("Saving Configuration {0}", configuration.GetType()), 0, TraceSeverity.Monitorable, Common.Constants.Logging.DefaultLoggingCategory);

                // get serialized XML and store in property bag
                IConfigManager configManager = SharePointServiceLocator.GetCurrent().GetInstance<IConfigManager>();

                // Checked before serializing, so a caller without farm rights fails early with
                // SecurityException, which the catch below logs and rethrows.
                if (!configManager.CanAccessFarmConfig)
                {
                    throw new SecurityException("User does not have access to save Farm Property Bag.");
                }

                string serializedData = DataSerialisationUtils.Serialize(configuration);
                // The old value is removed and the new one is then set under the same key; if the
                // write fails after the removal, the bag holds no value for the key until a later
                // Save succeeds.
                IPropertyBag propBag = configManager.GetPropertyBag(ConfigLevel.CurrentSPFarm);

                // delete existing value
                configManager.RemoveKeyFromPropertyBag(ConfigurationStorageKey, propBag);

                // create new value
                configManager.SetInPropertyBag(ConfigurationStorageKey, serializedData, propBag);

                // store object in cache
                AddToCache(configuration);

                success = true;

                // Runs only after the bag and the cache are updated; if Refresh throws, the
                // exception propagates although the new value is already stored.
                Refresh();

                // log success.
                logger.TraceToDeveloper("Saved Configuration Successfully", 0, TraceSeverity.Monitorable, Common.Constants.Logging.DefaultLoggingCategory);
            }
            catch (Exception aE)
            {
                logger.TraceToDeveloper(aE, 10000, TraceSeverity.High, Common.Constants.Logging.DefaultLoggingCategory);
                Trace.TraceError("BaseSPConfigurationManager::Save() {0}", aE.Message);
                throw aE; // rethrow
            }

            logger.TraceToDeveloper("BaseSPConfigurationManager::Save() Exit", 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);

            return success;
        }

        /// <summary>
        /// Loads an instance of T from the cache, or else from the farm property bag.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public override T Load<T>()
        {
            logger.TraceToDeveloper("BaseSPConfigurationManager::Load() Enter", 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);

            // Stays default(T) when neither the cache nor the property bag yields a value, so
            // callers must handle a null or default result.
            T result = default(T);

            try
            {
                // attempt to get config from cache first
                result = GetFromCache<T>();

                // if not, load from SharePoint farm
                if (result == null)
                {
                    IConfigManager configManager = SharePointServiceLocator.GetCurrent().GetInstance<IConfigManager>();
                    IPropertyBag propBag = configManager.GetPropertyBag(ConfigLevel.CurrentSPFarm);
                    
                    // A missing key is not treated as an error: Load returns default(T) and leaves
                    // the cache untouched.
                    if (configManager.ContainsKeyInPropertyBag(ConfigurationStorageKey, propBag))
                    {
                        // Read, deserialization and caching failures are logged at Medium severity
                        // and swallowed. Load then returns default(T), or the deserialized object
                        // if only AddToCache failed.
                        try
                        {
                            string serializedData = configManager.GetFromPropertyBag<string>(ConfigurationStorageKey, propBag);

                            result = DataSerialisationUtils.Deserialize<T>(serializedData);

                            AddToCache<T>(result);
                        }
                        catch (Exception ex)
                        {
                            // log bad serialisation
                            logger.TraceToDeveloper(ex, "BaseConfigurationManager::Load() Exception", 10000, TraceSeverity.Medium, Common.Constants.Logging.DefaultLoggingCategory);
                        }
                    }
                }
            }
            catch (ConfigurationException aE)
            {
                // Only a ConfigurationException raised outside the inner try reaches this handler,
                // where it is logged and rethrown; other exception types propagate without being
                // logged here.
                logger.TraceToDeveloper(aE, 10000, TraceSeverity.Medium, Common.Constants.Logging.DefaultLoggingCategory);
                throw aE; // rethrow
            }

            logger.TraceToDeveloper("BaseSPConfigurationManager::Load() Exit", 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);

            return result;
        }
    }
}
