/*
 * Activates and deactivates dependent features on the first site collection of the web application
 * that this feature is scoped to. On activation it reopens that site collection under elevated
 * privileges. It then looks up each listed feature definition in the local farm and adds it to the
 * root web or to the site collection, according to its scope, when it is not already active. On
 * deactivation it does the reverse for a shorter list, removing only features that are currently
 * active. Both handlers log entry and exit through a logger from the service locator.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.Practices.SharePoint.Common.Logging;
using Microsoft.Practices.SharePoint.Common.ServiceLocation;

namespace CALVERA.SharePoint.CacheRefresh.Features.CacheConfiguration
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class should be set to the identifier the feature.  That is, whenever FeatureActivated is called,
    /// it should be because the feature with that identifier was activated.
    /// </remarks>
    [Guid("e7be3e47-283c-4b0e-ab87-83c86b98bb33")]
    public class CacheConfigurationEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// The logger is resolved from the service locator once per receiver instance, when the
        /// field is initialized, and both handlers and the elevated delegates they run share it.
        /// </summary>
        private readonly ILogger _logger = SharePointServiceLocator.GetCurrent().GetInstance<ILogger>();

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            _logger.TraceToDeveloper("CacheConfigurationEventReceiver::FeatureActivated() Enter",
               0, TraceSeverity.Verbose, "Fabrikam Diagnostics/General");

            // The cast yields null when the feature's parent is not a web application, and the
            // next line would then throw a NullReferenceException, so this receiver depends on a
            // web-application-scoped feature.
            SPWebApplication parentWebApp = properties.Feature.Parent as SPWebApplication;
            // Takes whichever site collection the Sites collection returns first; when the web
            // application has none, the check below stops activation with an SPException asking
            // for a root site collection.
            SPSite rootSite = parentWebApp.Sites.FirstOrDefault();
            if (rootSite == null)
                throw new SPException("Please create a root site collection in the selected web application");

            // Code inside the delegate runs with the application pool identity, while objects
            // created outside it keep the caller's rights, which is why the site collection is
            // reopened by ID inside instead of rootSite being used.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // use a direct connection to the site to activate component features
                using (var elevatedSite = new SPSite(rootSite.ID))
                {
                    // With this set to false, an access failure raises an
                    // UnauthorizedAccessException instead of redirecting to the access denied
                    // page, so a rights problem surfaces as an activation error.
                    elevatedSite.CatchAccessDeniedException = false;

                    // Both features are activated on the same site collection, one at a time in
                    // list order.
                    var siteLevelFeatures = new System.Collections.Generic.List<Guid>
                    {
                        new Guid(Common.Constants.Lists.CacheListFeatureId),
                        new Guid(Common.Constants.Features.CacheListSettingsFeatureId)
                    };

                    foreach (Guid activateFeature in siteLevelFeatures)
                    {
                        // The definition is looked up in the farm-wide collection, so the feature
                        // must be installed in the farm; its Scope decides whether it is checked
                        // and added at root-web or at site-collection level.
                        SPFeatureDefinition featureDefinition = SPFarm.Local.FeatureDefinitions.FirstOrDefault(
                            fd => fd.Id == activateFeature);

                        SPFeature subFeature = null;
                        // Only Web and Site scopes are matched; for any other scope subFeature
                        // stays null and the second switch also matches nothing, so such a feature
                        // is neither found nor activated.
                        switch (featureDefinition.Scope)
                        {

                            case SPFeatureScope.Web:
                                subFeature = elevatedSite.RootWeb.Features.FirstOrDefault(f => f.DefinitionId == featureDefinition.Id);
                                break;

                            case SPFeatureScope.Site:
                                subFeature = elevatedSite.Features.FirstOrDefault(f => f.DefinitionId == featureDefinition.Id);
                                break;

                        }
                        // Null means the feature is not yet active at its scope, so running this
                        // receiver again skips features that are already active rather than adding
                        // them twice.
                        if (subFeature == null)
                        {
                            _logger.TraceToDeveloper(String.Format("Activating Cache Configuration Sub Features {0} on {1}", featureDefinition.DisplayName, rootSite),
                               0, TraceSeverity.Verbose, "Fabrikam Diagnostics/General");
                        
                            switch (featureDefinition.Scope)
                            {

                                case SPFeatureScope.Web:
                                    elevatedSite.RootWeb.Features.Add(activateFeature);
                                    break;

                                case SPFeatureScope.Site:
                                    elevatedSite.Features.Add(activateFeature);
                                    break;

                            }
                        }
                    }
                }
            });
            // rootSite is disposed only after the delegate returns, because the delegate reads its
            // ID and uses it in the log message.
            rootSite.Dispose();

            _logger.TraceToDeveloper("CacheConfigurationEventReceiver::FeatureActivated() Exit",
               0, TraceSeverity.Verbose, "Fabrikam Diagnostics/General");

        }


        /// <summary>
        /// Follows the same lookup, elevation and scope handling as FeatureActivated, but removes
        /// features instead of adding them.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            _logger.TraceToDeveloper("CacheConfigurationEventReceiver::FeatureActivated() Enter",
               0, TraceSeverity.Verbose, "Fabrikam Diagnostics/General");

            SPWebApplication parentWebApp = properties.Feature.Parent as SPWebApplication;
            SPSite rootSite = parentWebApp.Sites.FirstOrDefault();
            if (rootSite == null)
                throw new SPException("Please create a root site collection in the selected web application");

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // use a direct connection to the site to deactivate component features
                using (var elevatedSite = new SPSite(rootSite.ID))
                {
                    elevatedSite.CatchAccessDeniedException = false;

                    // Only the settings feature is listed here, so the cache list feature that
                    // FeatureActivated turns on stays active on the site collection after
                    // deactivation.
                    var siteLevelFeatures = new System.Collections.Generic.List<Guid>
                    {
                        new Guid(Common.Constants.Features.CacheListSettingsFeatureId)
                    };

                    foreach (Guid deActivateFeature in siteLevelFeatures)
                    {
                        SPFeatureDefinition featureDefinition = SPFarm.Local.FeatureDefinitions.FirstOrDefault(
                            fd => fd.Id == deActivateFeature);

                        SPFeature subFeature = null;
                        switch (featureDefinition.Scope)
                        {

                            case SPFeatureScope.Web:
                                subFeature = elevatedSite.RootWeb.Features.FirstOrDefault(f => f.DefinitionId == featureDefinition.Id);
                                break;

                            case SPFeatureScope.Site:
                                subFeature = elevatedSite.Features.FirstOrDefault(f => f.DefinitionId == featureDefinition.Id);
                                break;

                        }
                        // Removal is attempted only for a feature found active at its scope, so a
                        // feature that is already gone is skipped.
                        if (subFeature != null)
                        {
                            _logger.TraceToDeveloper(String.Format("Deactivating Cache Configuration Sub Features {0} on {1}", featureDefinition.DisplayName, rootSite),
                               0, TraceSeverity.Verbose, "Fabrikam Diagnostics/General");

                            switch (featureDefinition.Scope)
                            {

                                case SPFeatureScope.Web:
                                    elevatedSite.RootWeb.Features.Remove(deActivateFeature);
                                    break;

                                case SPFeatureScope.Site:
                                    elevatedSite.Features.Remove(deActivateFeature);
                                    break;

                            }
                        }
                    }
                }
            });
            // Disposed after the delegate for the same reason as in FeatureActivated: the delegate
            // still reads rootSite.
            rootSite.Dispose();

            _logger.TraceToDeveloper("CacheConfigurationEventReceiver::FeatureActivated() Exit",
               0, TraceSeverity.Verbose, "Fabrikam Diagnostics/General");
        }
    }
}
