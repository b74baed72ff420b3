using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using System.Security.Permissions;
using CALVERA.SharePoint.CacheRefresh.Examples.Configuration;

namespace CALVERA.SharePoint.CacheRefresh.Examples.EventReceivers
{
    /// <summary>
    /// Updates the Example Configuration when an item of the example list is updated
    /// </summary>
    [Guid("574eca03-904a-4c69-b4b7-2542eb197441")]
    // We dont necessary WANT elevated rights but the List may be locked down - so we want to Update the SharePoint Cache Refresh List
    public class CacheExampleListEventReceiver : SPItemEventReceiver
    {
        //Occurs on Updation
        public override void ItemUpdated(SPItemEventProperties properties)
        {
            //elevate permissions so we can Update the ConfigurationItem with Help of Object Model: 
            SPListItem updatedItem = properties.ListItem;
            
            // Any exception is wrapped in an SPException, which shows the message in the UI and
            // aborts the operation.
            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    // The site is reopened by ID inside the elevated delegate so the configuration
                    // is written under the application pool identity.
                    using (SPSite site = new SPSite(properties.SiteId))
                    {
                        site.CatchAccessDeniedException = false;
                        // Read the Example Object
                        ExampleConfigurationManager cacheConfigurationManager = ExampleConfigurationManager.Current;
                        if (cacheConfigurationManager != null)
                        {
                            // The shared singleton is refreshed first so the update starts from
                            // the stored configuration, not a stale copy.
                            cacheConfigurationManager.Refresh();
                            ExampleConfiguration configuration = cacheConfigurationManager.Configuration;
                            
                            // A missing Title or Subject field leaves an empty string; an empty
                            // title falls to the default case.
                            string title = string.Empty;
                            string subject = string.Empty;
                            
                            if (updatedItem.Fields.ContainsField("Title"))
                            {
                                title = Convert.ToString(updatedItem["Title"]);
                            }
                            if (updatedItem.Fields.ContainsField("Subject"))
                            {
                                subject = Convert.ToString(updatedItem["Subject"]);
                            }
                            // Depending on the Item that is modified update the object.
                            switch (title)
                            {
                                // Title selects the property to change; Subject carries its new
                                // value as text.
                                case "ExampleConfigurationName":
                                    configuration.ExampleConfigurationName = subject;
                                    break;

                                case "ExampleConfigurationValue":
                                    // A non-numeric Subject throws FormatException, which surfaces
                                    // as the SPException below.
                                    configuration.ExampleConfigurationValue = Convert.ToInt32(subject);
                                    break;

                                case "ExampleConfigurationStartDate":
                                    // Parsed with the current culture, so the accepted date format
                                    // follows the server's settings.
                                    configuration.ExampleConfigurationStartDate = DateTime.Parse(subject);
                                    break;

                                default:
                                    // dont let them update the Object - this should never be hit unless they have erroneously added a record to the list.
                                    properties.ErrorMessage = string.Format("List Item Title: {0} Not Supported", title);
                                    // Returning here leaves the delegate before Save, so an
                                    // unsupported title changes no stored configuration.
                                    properties.Cancel = true;
                                    return;
                            }
                            // Update Config Hive With Current Modified Date
                            configuration.Modified = DateTime.Now;

                            // Now Save the Config
                            cacheConfigurationManager.Save(configuration);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Throw an SPException - this will show a message to the UI and will abort the operation.
                throw new SPException("Error Updating the List", ex);
            }
        }
    }
}
