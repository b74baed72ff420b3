/*
 * Creates and removes a Patterns and Practices diagnostics logging area, and the categories under
 * it, as a feature is installed, activated or deactivated. Install and activation both call the
 * register routine. That routine makes sure the diagnostics service is registered, loads the
 * stored area collection through the config manager, adds the area and any missing categories, and
 * saves the collection. Deactivation loads the same collection, strips the categories and removes
 * the area before saving. The lookup helpers query the farm's live diagnostics service instead of
 * the stored collection, and registration uses them to decide whether a category already exists.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.Practices.SharePoint.Common.Logging;
using Microsoft.Practices.SharePoint.Common.ServiceLocation;
using Microsoft.Practices.SharePoint.Common.Configuration;
using System.Linq;

namespace CALVERA.SharePoint.CacheRefresh.Features.RegisterDiagnosticLogging
{

    [Guid("4a318b28-0f1f-48e8-bf22-1cfc7aae248c")]
    public class RegisterDiagnosticLoggingEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Any failure during registration propagates, so the activation fails instead of leaving
        /// logging half set up.
        /// </summary>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            try
            {
                RegisterLoggingCategories();
            }
            catch (Exception)
            {

                throw;
            }
            
            
        }

        /// <summary>
        /// Removes the area before the feature goes inactive, so its logging configuration does not
        /// outlive the feature.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            try
            {
                UnregisterLoggingCategories();
            }
            catch (Exception)
            {
                
                throw;
            }
        }


        /// <summary>
        /// Registration also runs at install time, so it may run again on activation. The existence
        /// checks in RegisterLoggingCategories keep that second pass from adding the area twice.
        /// </summary>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            RegisterLoggingCategories();
        }

        #region Register Logging Setup



        /// <summary>
        /// The area name is compared by exact string equality in every lookup, so the register,
        /// unregister and query paths must all use this same value.
        /// </summary>
        readonly string sharePointLoggingArea = "pelvaLio SharePoint";
        /// <summary>
        /// Each name here becomes one category under the area; adding a name adds a category on the
        /// next registration.
        /// </summary>
        readonly string[] sharePointLoggingCategories = {"General"};

        /// <summary>
        /// Either returns true or throws, because every exception is rethrown after the work
        /// begins.
        /// </summary>
        private bool RegisterLoggingCategories()
        {
            bool retVal = false;
            try
            {
                // The service must be registered before the logger and config manager are resolved
                // from the service locator below.
                DiagnosticsService.Register();
                var logger = SharePointServiceLocator.GetCurrent().GetInstance<ILogger>();
                logger.TraceToDeveloper("Registering the SharePoint Patterns and Practice Logging Library", 10000);
                
                IConfigManager configManager = SharePointServiceLocator.GetCurrent().GetInstance<IConfigManager>();

                DiagnosticsAreaCollection areas = new DiagnosticsAreaCollection(configManager);
                // Reuses an area already stored in configuration. Otherwise a new, unsaved area is
                // built in memory.
                DiagnosticsArea logArea = areas.FirstOrDefault(area => area.Name == sharePointLoggingArea);

                if (logArea == null)
                {
                    logArea = new DiagnosticsArea(sharePointLoggingArea);
                    logger.TraceToDeveloper(string.Format("Creating Diagnostic Area {0}", logArea.Name), TraceSeverity.Monitorable);
                }

                foreach (string sharePointLoggingCategory in sharePointLoggingCategories)
                {
                    logger.TraceToDeveloper(
                        string.Format("Checking for Diagnostic Category {0} in {1}", sharePointLoggingCategory,
                                      sharePointLoggingArea), TraceSeverity.Monitorable);

                    // Presence is checked against the farm's running diagnostics service rather
                    // than the stored area, so a category that was stored but is not yet live
                    // would be added again.
                    var logCat = GetDiagnosticCategory(sharePointLoggingCategory);
                    if (logCat == null)
                    {
                        DiagnosticsCategory category = new DiagnosticsCategory(sharePointLoggingCategory);
                        logArea.DiagnosticsCategories.Add(category);
                        logger.TraceToDeveloper(
                            string.Format("Creating Diagnostic Category {0} in {1}", sharePointLoggingCategory,
                                          sharePointLoggingArea), TraceSeverity.Monitorable);
                    }
                }
                logger.TraceToDeveloper(
                    string.Format("Saving Logging Diagnostic Areas {0}", logArea.Name), TraceSeverity.Monitorable);
                // Keeps an existing area from being added to the collection a second time when it
                // was found by the lookup above.
                if (!areas.Contains(logArea))
                {
                    areas.Add(logArea);
                }
                // Nothing is persisted until this call, so an exception earlier in the method
                // leaves the stored configuration unchanged.
                areas.SaveConfiguration();
                logger.TraceToDeveloper("Registered the SharePoint Patterns and Practice Logging Configuration");
                logger.LogToOperations("Registered the SharePoint Patterns and Practices Logging", EventSeverity.Information);
                retVal = true;
            }
            catch (Exception)
            {
                throw;
            }
            return retVal;
        }

        
        /// <summary>
        /// Returns true when the area is absent as well as when it is removed, so running
        /// deactivation twice is harmless.
        /// </summary>
        private bool UnregisterLoggingCategories()
        {
            bool retVal = false;
            try
            {
                DiagnosticsService.Register();
                var logger = SharePointServiceLocator.GetCurrent().GetInstance<ILogger>();
                logger.TraceToDeveloper("Registering the SharePoint Patterns and Practice Logging Library", 10000);

                IConfigManager configManager = SharePointServiceLocator.GetCurrent().GetInstance<IConfigManager>();

                DiagnosticsAreaCollection areas = new DiagnosticsAreaCollection(configManager);
                DiagnosticsArea logArea = areas.FirstOrDefault(area => area.Name == sharePointLoggingArea);


                // With no stored area there is nothing to remove, and configuration is not saved.
                if (logArea != null)
                {
                    foreach (string sharePointLoggingCategory in sharePointLoggingCategories)
                    {
                        logger.TraceToDeveloper(
                            string.Format("Checking for Diagnostic Category {0} in {1}", sharePointLoggingCategory,
                                          sharePointLoggingArea), TraceSeverity.Monitorable);
                        var categories = logArea.DiagnosticsCategories;
                        var category = categories.FirstOrDefault(cat => cat.Name == sharePointLoggingCategory);
                        if (category != null)
                        {
                            logger.TraceToDeveloper(
                                string.Format("Removing Diagnostic Category {0} in {1}", sharePointLoggingCategory,
                                              sharePointLoggingArea), TraceSeverity.Monitorable);
                            // Categories are removed from the area first, then the area itself is
                            // dropped from the collection.
                            logArea.DiagnosticsCategories.Remove(category);
                        }
                    }

                    logger.TraceToDeveloper(
                        string.Format("Removing Diagnostic Area {0}", logArea.Name), TraceSeverity.Monitorable);
                    areas.Remove(logArea);
                    areas.SaveConfiguration();
                    logger.TraceToDeveloper(string.Format("Saving Diagnostic Areas {0}", logArea.Name), TraceSeverity.Monitorable);
                }

                logger.TraceToDeveloper("Unregistered the SharePoint Diagnostics Logging Configuration");
                retVal = true;
            }
            catch (Exception)
            {
                throw;
            }
            return retVal;
        }

        /// <summary>
        /// Returns null when no area has that name.
        /// </summary>
        internal SPDiagnosticsArea GetDiagnosticsArea(string areaName)
        {
            SPDiagnosticsArea retVal = null;
            try
            {
                // SingleOrDefault throws if two areas share the name, and that exception is
                // rethrown to the caller.
                retVal = DiagnosticsService.Local.Areas.SingleOrDefault(a => a.Name == areaName);
            }
            catch (Exception)
            {

                throw;
            }
            return retVal;
        }

        /// <summary>
        /// Only searches the area named in sharePointLoggingArea. It returns null if that area or
        /// the category is missing.
        /// </summary>
        internal SPDiagnosticsCategory GetDiagnosticCategory(string categoryName)
        {
            SPDiagnosticsCategory retVal = null;
            try
            {
                var sdArea = GetDiagnosticsArea(sharePointLoggingArea);
                if (sdArea != null)
                {
                    retVal = sdArea.Categories.SingleOrDefault(c => c.Name == categoryName);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return retVal;
        }

        /// <summary>
        /// Builds an "Area/Category" path; for the General category that is the area name, a slash,
        /// then "General". It returns an empty string when the category is not found.
        /// </summary>
        internal string GetDiagnosticCategoryPath(string categoryName)
        {
            var retVal = string.Empty;
            try
            {
                var category = GetDiagnosticCategory(categoryName);
                if (category != null)
                {
                    retVal = string.Format("{0}/{1}", category.Area.Name, category.Name);
                }
            }
            catch (Exception)
            {

                throw;
            }
            return retVal;
        }
        #endregion Register Logging Setup
 
    }
}
