/*
 * Registers and removes a diagnostics logging area and its categories in the farm's logging
 * configuration when this feature is installed, activated or deactivated. Registration reads the
 * stored areas through the configuration manager from the service locator. It creates the area if
 * it is missing, adds each configured category the running diagnostics service does not yet
 * report, and saves the collection. Unregistration strips the listed categories from the stored
 * area, removes the area and saves. The internal helpers query the live diagnostics service rather
 * than the stored configuration, and every method rethrows exceptions unchanged, so a failure
 * aborts the feature operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.Practices.SharePoint.Common.Configuration;
using Microsoft.Practices.SharePoint.Common.Logging;
using Microsoft.Practices.SharePoint.Common.ServiceLocation;


namespace CALVERA.SharePoint.CacheRefresh.Features.RegisterDiagnosticLogging
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("4a318b28-0f1f-48e8-bf22-1cfc7aae248c")]
    public class RegisterDiagnosticLoggingEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Name of the area created and removed here; both directions and GetDiagnosticCategory
        /// match it with ==, so the comparison is exact and case-sensitive.
        /// </summary>
        private readonly string sharePointLoggingArea = "Fabrikam Diagnostics";
        /// <summary>
        /// Categories kept under that area; each entry is added on registration when missing and
        /// removed on unregistration when present.
        /// </summary>
        private readonly string[] sharePointLoggingCategories = new string[] { "General" };


        /// <summary>
        /// Any registration failure propagates out of the receiver and fails the activation; the
        /// bool result is ignored.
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
        /// Any unregistration failure propagates out of the receiver and fails the deactivation;
        /// the bool result is ignored.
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
        /// Registration also runs at install time, so a later activation finds the area already
        /// stored, and the Contains check keeps it from being added a second time.
        /// </summary>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            RegisterLoggingCategories();
        }


        private bool RegisterLoggingCategories()
        {
            bool result = false;

            try
            {
                // Registers the library's diagnostics service in the farm before anything is
                // logged or read through it.
                DiagnosticsService.Register();

                ILogger logger = SharePointServiceLocator.GetCurrent().GetInstance<ILogger>();
                logger.TraceToDeveloper("Registering the SharePoint Patterns and Practice Logging Library", 10000);

                // Gets the configuration information
                IConfigManager configManager = SharePointServiceLocator.GetCurrent().GetInstance<IConfigManager>();
                // Wraps the stored area and category settings; changes made to it are persisted
                // only by the SaveConfiguration call further down.
                DiagnosticsAreaCollection areas = new DiagnosticsAreaCollection(configManager);

                // get the area for the app
                DiagnosticsArea area = areas.FirstOrDefault(a => a.Name == sharePointLoggingArea);
                // A missing area is built in memory only and joins the stored collection at the
                // Contains check below.
                if (area == null)
                {
                    area = new DiagnosticsArea(sharePointLoggingArea);
                    logger.TraceToDeveloper(String.Format("Creating Diagnostic Area {0}", area.Name), TraceSeverity.Monitorable);
                }

                // iterate through the categories configured for the app
                foreach (string category in sharePointLoggingCategories)
                {
                    logger.TraceToDeveloper(String.Format("Checking for Diagnostic Category {0} in {1}", category, sharePointLoggingArea), TraceSeverity.Monitorable);

                    // The existence check goes to the running diagnostics service through
                    // GetDiagnosticCategory, not to the stored area read above.
                    SPDiagnosticsCategory ct = GetDiagnosticCategory(category);
                    if (ct == null)
                    {
                        //Add any missing areas and categories as needed
                        DiagnosticsCategory logCategory = new DiagnosticsCategory(category);
                        area.DiagnosticsCategories.Add(logCategory);
                        logger.TraceToDeveloper(String.Format("Creating Diagnostic Category {0} in {1}", category, sharePointLoggingArea), TraceSeverity.Monitorable);
                    }
                }

                logger.TraceToDeveloper(String.Format("Saving Logging Diagnostic Areas {0}", area.Name), TraceSeverity.Monitorable);
                // Keeps an area that was found in the stored collection from being added to it
                // again.
                if (!areas.Contains(area))
                {
                    areas.Add(area);
                }
                // Persists the whole collection, including any new area or categories; nothing is
                // written before this call.
                areas.SaveConfiguration();

                logger.TraceToDeveloper("Registered the SharePoint Patterns and Practice Logging Configuration");
                logger.LogToOperations("Registered the SharePoint Patterns and Practices Logging",
                    EventSeverity.Information);

                // Reached only when every step succeeded, so the method either returns true or
                // throws.
                result = true;
            }
            catch (Exception)
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Undoes RegisterLoggingCategories against the stored configuration; when the area is not
        /// stored, nothing is changed or saved and the method still returns true.
        /// </summary>
        private bool UnregisterLoggingCategories()
        {
            bool result = false;

            try
            {
                DiagnosticsService.Register();

                ILogger logger = SharePointServiceLocator.GetCurrent().GetInstance<ILogger>();
                logger.TraceToDeveloper("Registering the SharePoint Patterns and Practice Logging Library", 10000);

                // Gets the configuration information
                IConfigManager configManager = SharePointServiceLocator.GetCurrent().GetInstance<IConfigManager>();
                DiagnosticsAreaCollection areas = new DiagnosticsAreaCollection(configManager);

                // get the area for the app
                DiagnosticsArea area = areas.FirstOrDefault(a => a.Name == sharePointLoggingArea);
                if (area != null)
                {
                    // iterate through the categories configured for the app
                    foreach (string category in sharePointLoggingCategories)
                    {
                        logger.TraceToDeveloper(String.Format("Checking for Diagnostic Category {0} in {1}", category, sharePointLoggingArea), TraceSeverity.Monitorable);

                        DiagnosticsCategoryCollection categories = area.DiagnosticsCategories;
                        // Categories are matched by exact name in the stored area; listed names
                        // that are not present are skipped.
                        DiagnosticsCategory ct = categories.FirstOrDefault(cat => cat.Name == category);
                        if (ct != null)
                        {
                            logger.TraceToDeveloper(String.Format("Removing Diagnostic Category {0} in {1}", category, sharePointLoggingArea), TraceSeverity.Monitorable);
                            area.DiagnosticsCategories.Remove(ct);
                        }
                    }
                    logger.TraceToDeveloper(String.Format("Removing Diagnostic Area {0}", area.Name), TraceSeverity.Monitorable);
                    // The whole area is removed after its listed categories, so any other
                    // categories stored under it go with it.
                    areas.Remove(area);
                    // Saving happens only inside this branch after both removals, so a missing
                    // area leads to no write at all.
                    areas.SaveConfiguration();
                    logger.TraceToDeveloper(String.Format("Saving Diagnostic Areas {0}", area.Name), TraceSeverity.Monitorable);
                }

                logger.TraceToDeveloper("Unregistered the SharePoint Diagnostics Logging Configuration");

                result = true;
            }
            catch (Exception)
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// SingleOrDefault returns null when no area in the running service has the name and throws
        /// InvalidOperationException when more than one does.
        /// </summary>
        internal SPDiagnosticsArea GetDiagnosticsArea(string areaName)
        {
            SPDiagnosticsArea result = null;

            try
            {
                result = DiagnosticsService.Local.Areas.SingleOrDefault(a => a.Name == areaName);
            }
            catch (Exception)
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Returns null both when the area is missing from the running service and when the area
        /// has no category of that name.
        /// </summary>
        internal SPDiagnosticsCategory GetDiagnosticCategory(string categoryName)
        {
            SPDiagnosticsCategory result = null;

            try
            {
                SPDiagnosticsArea area = GetDiagnosticsArea(sharePointLoggingArea);
                if (area != null)
                {
                    result = area.Categories.SingleOrDefault(c => c.Name == categoryName);
                }
            }
            catch (Exception)
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Builds an area/category path from the names the service reports; for area Diagnostics
        /// and category General it returns Diagnostics/General, and it returns an empty string when
        /// the category is not found.
        /// </summary>
        internal string GetDiagnosticCategoryPath(string categoryName)
        {
            string result = String.Empty;

            try
            {
                SPDiagnosticsCategory ct = GetDiagnosticCategory(categoryName);
                if (ct != null)
                {
                    result = String.Format("{0}/{1}", ct.Area.Name, ct.Name);
                }
            }
            catch (Exception)
            {
                throw;
            }

            return result;
        }

    }

}
