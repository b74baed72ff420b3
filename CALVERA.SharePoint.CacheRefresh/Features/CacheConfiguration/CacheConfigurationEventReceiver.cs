/*
 * Feature receiver scoped to a web application that manages two sub-features on the application's
 * first site collection. Activation makes sure both the cache list feature and the cache list
 * settings feature are active. Deactivation turns off only the settings feature and leaves the
 * list feature in place. Both handlers take the first site collection and reopen it by ID under
 * elevated privileges. For each sub-feature they look up its farm definition, check whether it is
 * active at that definition's scope (root web or site collection), and add or remove it
 * accordingly. The first site collection is disposed once the elevated block is done.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.Practices.SharePoint.Common.ServiceLocation;
using Microsoft.Practices.SharePoint.Common.Logging;
using System.Runtime.InteropServices;

namespace CALVERA.SharePoint.CacheRefresh.Features.CacheConfiguration
{
   /// <summary>
   /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
   /// </summary>
   /// <remarks>
   /// The GUID attached to this class may be used during packaging and should not be modified.
   /// </remarks>

   [Guid("e7be3e47-283c-4b0e-ab87-83c86b98bb33")]
   public class CacheConfigurationEventReceiver : SPFeatureReceiver
   {
      /// <summary>
      /// The _logger.
      /// </summary>
      private readonly ILogger _logger = SharePointServiceLocator.GetCurrent().GetInstance<ILogger>();

      /// <summary>
      /// Occurs after a Feature is activated.
      /// </summary>
      /// <param name="properties">An <see cref="T:Microsoft.SharePoint.SPFeatureReceiverProperties"/> object that represents the properties of the event.</param>
      public override void FeatureActivated(SPFeatureReceiverProperties properties)
      {
         _logger.TraceToDeveloper("CacheConfigurationEventReceiver::FeatureActivated() Enter", 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);
         // The feature's parent is the web application whose site collections are searched.
         SPWebApplication parent = properties.Feature.Parent as SPWebApplication;

         // The first site collection in the web application's collection is treated as the root
         // site. Without one there is nowhere to activate the sub-features, so activation stops
         // with an SPException.
         SPSite rootSite = parent.Sites.FirstOrDefault();
         if (rootSite == null)
         {
            throw new SPException("Please create a root site collection in the selected web application");
         }

         // Reopening the site by ID inside the elevated delegate gives an SPSite created under the
         // elevated identity. The rootSite object from outside the delegate keeps the calling
         // user's context.
         SPSecurity.RunWithElevatedPrivileges(delegate()
         {
            using (SPSite site = new SPSite(rootSite.ID))
            {
               // This is a hack to allow central CA to be used.
               site.CatchAccessDeniedException = false;

               // list of the  sub features to activate when this feature is actvated. 
               List<Guid> subfeatures = new List<Guid>()
                                     {
                                        new Guid(Common.Constants.Lists.CacheListFeatureId),
                                        new Guid(Common.Constants.Features.CacheListSettingsFeatureId),
                                     };
               // Features are activated in list order, so the list feature is added before the
               // settings feature.
               foreach (Guid activateFeature in subfeatures)
               {
                  // The definition is looked up farm-wide so that its scope decides where to
                  // search for the feature and where to add it.
                  SPFeatureDefinition featureDefinition = SPFarm.Local.FeatureDefinitions.FirstOrDefault(fd => fd.Id == activateFeature);
                  SPFeature feature = null;

                  // Only Web and Site scopes are handled. For any other scope the feature stays
                  // null and no branch of the later switch matches, so nothing is added.
                  switch (featureDefinition.Scope)
                  {
                     case SPFeatureScope.Web:
                        feature = site.RootWeb.Features.FirstOrDefault(f => f.DefinitionId == featureDefinition.Id);
                        break;
                     case SPFeatureScope.Site:
                        feature = site.Features.FirstOrDefault(f => f.DefinitionId == featureDefinition.Id);
                        break;
                  }
                  // A feature is added only when it is not already active, so running activation
                  // again does not add it a second time.
                  if (feature == null)
                  {
                     _logger.TraceToDeveloper(string.Format("Activating Cache Configuration Sub Features {0} on {1}", featureDefinition.DisplayName, rootSite), 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);
                     
                     switch (featureDefinition.Scope)
                     {
                        case SPFeatureScope.Web:
                           site.RootWeb.Features.Add(activateFeature);
                           break;
                        case SPFeatureScope.Site:
                           site.Features.Add(activateFeature);
                           break;
                     }
                  }
               }
            }
         });
         // The SPSite taken from the web application's collection is disposed here, after the
         // elevated block has finished using its ID.
         rootSite.Dispose();
         _logger.TraceToDeveloper("CacheConfigurationEventReceiver::FeatureActivated() Exit", 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);
      }

      /// <summary>
      /// Occurs when a Feature is deactivated.
      /// </summary>
      /// <param name="properties">An <see cref="T:Microsoft.SharePoint.SPFeatureReceiverProperties"/> object that represents the properties of the event.</param>
      public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
      {
         _logger.TraceToDeveloper("CacheConfigurationEventReceiver::FeatureActivated() Enter", 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);
         SPWebApplication parent = properties.Feature.Parent as SPWebApplication;

         SPSite rootSite = parent.Sites.FirstOrDefault();
         if (rootSite == null)
         {
            throw new SPException("Please create a root site collection in the selected web application");
         }

         SPSecurity.RunWithElevatedPrivileges(delegate()
         {
            using (SPSite site = new SPSite(rootSite.ID))
            {
               // This is a hack to allow central CA to be used.
               site.CatchAccessDeniedException = false;

               // list of the  sub features to deactivate when this feature is deactivated. 
               List<Guid> subfeatures = new List<Guid>()
                                     {
                                        new Guid(Common.Constants.Features.CacheListSettingsFeatureId),
                                     };
               // Only the settings feature is in this list, so the cache list feature stays active
               // after deactivation.
               foreach (Guid deActivateFeature in subfeatures)
               {
                  SPFeatureDefinition featureDefinition = SPFarm.Local.FeatureDefinitions.FirstOrDefault(fd => fd.Id == deActivateFeature);
                  SPFeature feature = null;

                  // As on activation, only Web and Site scopes are searched. Any other scope
                  // leaves the feature null, and nothing is removed.
                  switch (featureDefinition.Scope)
                  {
                     case SPFeatureScope.Web:
                        feature = site.RootWeb.Features.FirstOrDefault(f => f.DefinitionId == featureDefinition.Id);
                        break;
                     case SPFeatureScope.Site:
                        feature = site.Features.FirstOrDefault(f => f.DefinitionId == featureDefinition.Id);
                        break;
                  }
                  // Removal happens only when the feature is currently active at its scope, so a
                  // second deactivation finds nothing to remove.
                  if (feature != null)
                  {
                     _logger.TraceToDeveloper(string.Format("Deactivating Cache Configuration Sub Features {0} on {1}", featureDefinition.DisplayName, rootSite), 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);
                     
                     switch (featureDefinition.Scope)
                     {
                        case SPFeatureScope.Web:
                           site.RootWeb.Features.Remove(deActivateFeature);
                           break;
                        case SPFeatureScope.Site:
                           site.Features.Remove(deActivateFeature);
                           break;
                     }
                  }
               }
            }
         });
         // The outer SPSite is disposed after the elevated work on its copy has finished.
         rootSite.Dispose();
         _logger.TraceToDeveloper("CacheConfigurationEventReceiver::FeatureActivated() Exit", 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);
      }
   }
}
