/*
 * Drives the example host through Session, one shell per test, typing the same command lines its
 * user would and asserting on the printed text, the accumulated Log and the dependency files. Each
 * test opens a Session, which creates a fresh temporary folder for the .cache files and starts the
 * host; Dispose deletes that folder, so files never carry over between tests. Session.Run clears
 * the output before running its lines, so each returned string holds only what those lines
 * printed, while Log keeps growing for the whole session. Most tests first enable the
 * CacheConfiguration feature, because adding an item before that fails, as the first test checks.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace CALVERA.SharePoint.CacheRefresh.Tests
{
    /// <summary>The jobs of JOBS.md, each run through the example host as its user starts it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Saves the name Greeting with the value 42; later asserts look for these exact values,
        /// and a second save is made by replacing Greeting.
        /// </summary>
        private const string Set = "Set-CALVERACacheExampleConfiguration -Url " + Session.Url + " -Configuration @{ExampleConfigurationName='Greeting'; ExampleConfigurationValue=42}";
        private const string Get = "Get-CALVERACacheExampleConfiguration -Url " + Session.Url;
        /// <summary>
        /// Ends with the parameter name and a space so callers append the key, as in Refresh +
        /// "Example".
        /// </summary>
        private const string Refresh = "Start-CALVERACacheRefreshJob -Url " + Session.Url + " -CacheKey ";
        /// <summary>
        /// Formatted output is compared across line breaks with the platform newline, so adjacent
        /// property lines must match exactly.
        /// </summary>
        private static readonly string NewLine = Environment.NewLine;

        [Fact]
        public void AddCacheConfigItem_WritesTheItem_AndBuildsAJobForEachEnabledItemWithAnInterval()
        {
            using (Session session = new Session())
            {
                // Without the feature the list is absent, so Add prints this error instead of
                // writing an item.
                Assert.Contains("Add-CALVERACacheConfigItem : Cannot find Cache Configuration List Cache Configuration", session.Run(session.Add("Minutes", 5)));
                session.Run(Session.EnableCacheConfiguration);
                // Four items go in through one Run: two through module-qualified command names, so
                // both prefixes must resolve, one disabled, and one with interval 0; only the
                // first two should get jobs.
                string added = session.Run("CALVERA.SharePoint.CacheRefresh\\" + session.Add("Minutes", 5), "CALVERA.SharePoint.CacheRefresh.Deploy\\" + session.Add("Hours", 60), session.Add("Disabled", 5, false), session.Add("Never", 0));
                // The property names are padded to a common width, so the spaces are part of the
                // match; the path is the session folder's Minutes.cache.
                Assert.Contains("CacheKey            : Minutes" + NewLine + "Description         : The Minutes cache" + NewLine + "CacheDependencyPath : " + session.File("Minutes"), added);
                Assert.Contains("CacheKey            : Hours", added);

                string jobs = session.Run("Get-SPTimerJob");
                Assert.Contains("Name     : Cache Refresh Job (Minutes)" + NewLine + "Schedule : every 5 minutes", jobs);
                // Interval 60 is shown as an hourly schedule rather than as every 60 minutes.
                Assert.Contains("Name     : Cache Refresh Job (Hours)" + NewLine + "Schedule : hourly between 0 and 5", jobs);
                // The disabled item and the zero-interval item must both produce no job.
                Assert.DoesNotContain("Disabled", jobs);
                Assert.DoesNotContain("Never", jobs);

                // The lowercase key is refused as a duplicate of Minutes, so key comparison
                // ignores case.
                Assert.Contains("Cache Config Item with Key:minutes Already exists.", session.Run(session.Add("minutes", 5)));
                // Replace blanks out the quoted description, so parameter validation refuses the
                // call before any item is written.
                Assert.Contains("Cannot validate argument on parameter 'Description'.", session.Run(session.Add("Empty", 5).Replace("'The Empty cache'", "''")));
            }
        }

        [Fact]
        public void RemoveCacheConfigItem_RemovesTheItemAndItsJob()
        {
            using (Session session = new Session())
            {
                session.Run(Session.EnableCacheConfiguration, session.Add("Keep", 5), session.Add("Drop", 5));
                // A successful removal prints nothing at all.
                Assert.Equal(string.Empty, session.Run("CALVERA.SharePoint.CacheRefresh\\Remove-CALVERACacheConfigItem -Url " + Session.Url + " -CacheKey Drop"));
                // The job list is printed before the rebuild, and the combined output must lack
                // Drop, so neither the list nor the rebuild brings the job back.
                Assert.DoesNotContain("Drop", session.Run("Get-SPTimerJob", "Update-CALVERACacheConfigTimerJobs -Url " + Session.Url));
                // A second removal, through the other module prefix, reports the key as missing.
                Assert.Contains("Cache Config Item with Key:Drop does not exist.", session.Run("CALVERA.SharePoint.CacheRefresh.Deploy\\Remove-CALVERACacheConfigItem -Url " + Session.Url + " -CacheKey Drop"));
            }
        }

        [Fact]
        public void UpdateCacheConfigTimerJobs_RebuildsTheJobsFromTheList_AndWritesEachItem()
        {
            using (Session session = new Session())
            {
                // Left open so a frequency and the closing brace can be appended, as in edit +
                // "60}".
                string edit = "Set-SPListItem -Url " + Session.Url + " -List 'Cache Configuration' -Item Example -Values @{CALVERACacheFrequency=";
                // Editing the list item directly changes the frequency, but the job keeps its
                // 5-minute schedule until the rebuild runs.
                session.Run(Session.EnableCacheConfiguration, session.Add("Example", 5), edit + "60}");
                Assert.Contains("every 5 minutes", session.Run("Get-SPTimerJob"));
                Assert.Contains("CacheFrequency      : 60", session.Run("CALVERA.SharePoint.CacheRefresh\\Update-CALVERACacheConfigTimerJobs -Url " + Session.Url));
                Assert.Contains("hourly between 0 and 5", session.Run("Get-SPTimerJob"));
                // After the frequency is set to 0, the rebuild still writes the item, and the next
                // check shows no job left.
                Assert.Contains("CacheFrequency      : 0", session.Run(edit + "0}", "CALVERA.SharePoint.CacheRefresh.Deploy\\Update-CALVERACacheConfigTimerJobs -Url " + Session.Url));
                Assert.Equal(string.Empty, session.Run("Get-SPTimerJob"));
            }
        }

        [Fact]
        public void StartCacheRefreshJob_RewritesTheDependencyFileOnce()
        {
            using (Session session = new Session())
            {
                // Writing old content first means the later StartsWith check proves the refresh
                // rewrote the file.
                File.WriteAllText(session.File("Example"), "old");
                session.Run(Session.EnableCacheConfiguration, session.Add("Example", 5));
                Assert.Equal("Successfully Run Cache Refresh Job Example" + NewLine, session.Run(Refresh + "Example"));
                Assert.StartsWith("Last Updated ", File.ReadAllText(session.File("Example")));
                // Starting a refresh must not leave a further job whose listing contains "Example
                // -".
                Assert.DoesNotContain("Example -", session.Run("Get-SPTimerJob"));
                // An unknown key prints a failure line rather than an error record.
                Assert.Equal("Failed to Run Cache Refresh Job Nope" + NewLine, session.Run(Refresh + "Nope"));
            }
        }

        [Fact]
        public void GetCacheExampleConfiguration_WritesTheConfigurationSavedLast()
        {
            using (Session session = new Session())
            {
                session.Run(Session.EnableCacheConfiguration);
                // Before any save, Get prints nothing.
                Assert.Equal(string.Empty, session.Run(Get));
                // Two saves in a row; Get must show the second, Again.
                session.Run(Set, Set.Replace("Greeting", "Again"));
                Assert.Contains("ExampleConfigurationName      : Again", session.Run(Get));
            }
        }

        [Fact]
        public void SetCacheExampleConfiguration_SavesStampsAndRefreshes()
        {
            using (Session session = new Session())
            {
                session.Run(Session.EnableCacheConfiguration, session.Add("Example", 5));
                string saved = session.Run(Set);
                Assert.Contains("ExampleConfigurationName      : Greeting" + NewLine + "ExampleConfigurationValue     : 42", saved);
                // DateTime.MinValue is formatted with the current culture here, as the output
                // would be, so this proves Set stamps a real time.
                Assert.DoesNotContain("Modified                      : " + DateTime.MinValue, saved);
                // Set alone rewrites the dependency file, without a separate refresh command.
                Assert.StartsWith("Last Updated ", File.ReadAllText(session.File("Example")));
                Assert.Contains("ExampleConfigurationValue     : 42", session.Run(Get));
            }
        }

        [Fact]
        public void CacheConfigurationFeature_ActivatesTheListAndItsSettings_AndDeactivatesOnlyTheSettings()
        {
            using (Session session = new Session())
            {
                string settings = "Enable-SPFeature -Identity CacheListSettings -Url " + Session.Url;
                // Replace inserts the module prefix, so the feature is enabled through its
                // qualified identity.
                session.Run(Session.EnableCacheConfiguration.Replace("CacheConfiguration", "CALVERA.SharePoint.CacheRefresh\\CacheConfiguration"));
                Assert.Contains("CacheKey            : Example", session.Run(session.Add("Example", 5)));
                session.Run("Disable-SPFeature -Identity CALVERA.SharePoint.CacheRefresh\\CacheConfiguration -Url " + Session.Url);
                // Disabling the feature leaves the list feature active, so deactivation keeps the
                // list.
                Assert.Contains("is already activated", session.Run("Enable-SPFeature -Identity CacheList -Url " + Session.Url));
                session.Run(Session.EnableCacheConfiguration);
                // Re-enabling the feature also activates the settings feature.
                Assert.Contains("is already activated", session.Run(settings));
                session.Run("Disable-SPFeature -Identity CacheConfiguration -Url " + Session.Url);
                // Once the feature is disabled, enabling the settings prints nothing, so
                // deactivation had turned the settings off.
                Assert.Equal(string.Empty, session.Run(settings));
            }
        }

        [Fact]
        public void RegisterDiagnosticLoggingFeature_RegistersItsAreaOnce_AndRemovesItOnDeactivation()
        {
            using (Session session = new Session())
            {
                // The same feature named through its module prefix, used for install, enable and
                // disable.
                const string Core = "-Identity CALVERA.SharePoint.CacheRefresh\\RegisterDiagnosticLogging";
                Assert.Equal(string.Empty, session.Run("Install-SPFeature -Identity RegisterDiagnosticLogging", "Enable-SPFeature -Identity RegisterDiagnosticLogging"));
                // Exactly one creation message is logged for the unqualified activation.
                Assert.Single(Regex.Matches(session.Log, "Creating Diagnostic Category General in Fabrikam Diagnostics"));
                // Install, enable and disable through the prefixed name all print nothing.
                Assert.Equal(string.Empty, session.Run("Install-SPFeature " + Core, "Enable-SPFeature " + Core, "Disable-SPFeature " + Core));
                Assert.Contains("Removing Diagnostic Area pelvaLio SharePoint", session.Log);
                session.Run("Enable-SPFeature " + Core);
                // Log accumulates over the session, so a count of 2 means activating again after
                // removal created the category a second time.
                Assert.Equal(2, Regex.Matches(session.Log, "Creating Diagnostic Category General in pelvaLio SharePoint").Count);
            }
        }

        [Fact]
        public void CacheObjectExampleFeature_CachesTheObjectUntilTheExampleFileChanges()
        {
            using (Session session = new Session())
            {
                string activate = "Enable-SPFeature -Identity CacheObjectExample -Url " + Session.Url;
                session.Run(Session.EnableCacheConfiguration, activate);
                // Activating before an Example item exists logs this message instead of printing
                // an error.
                Assert.Contains("Cannot find Cache Configuration Item with a Key called Example.", session.Log);
                // The item is added, the feature reactivated and the file refreshed, and the sleep
                // runs before the log is read.
                session.Run(session.Add("Example", 5), "Disable-SPFeature -Identity CacheObjectExample -Url " + Session.Url, activate, Refresh + "Example", "Start-Sleep -Seconds 2");
                Assert.Contains("Example Object removed from Cache using Cache Key CacheExampleObject. Reason for Removal: DependencyChanged", session.Log);
            }
        }

        [Fact]
        public void EditingTheExampleList_UpdatesThatSetting_AndRefusesAnUnknownTitle()
        {
            using (Session session = new Session())
            {
                string edit = "Set-SPListItem -Url " + Session.Url + " -List ExampleGenericList -Item ";
                session.Run(Session.EnableCacheConfiguration, session.Add("Example", 5), "Enable-SPFeature -Identity ExampleGenericList -Url " + Session.Url, Set);
                session.Run(edit + "ExampleConfigurationValue -Values @{Subject=7}");
                Assert.Contains("ExampleConfigurationValue     : 7", session.Run(Get));
                Assert.Equal("Set-SPListItem : List Item Title: Bogus Not Supported" + NewLine, session.Run(edit + "ExampleConfigurationName -Values @{Title=Bogus; Subject=Renamed}"));
                session.Run(edit + "ExampleConfigurationName -Values @{Subject=Hello}");
                Assert.Contains("ExampleConfigurationName      : Hello", session.Run(Get));
            }
        }

        [Fact]
        public void SharePriceWebPart_ShowsTheTypedTickersQuote_FromTheCacheUntilTheExampleFileChanges()
        {
            // The quotes file lives under the test binaries, not the session folder, so the
            // finally block deletes it itself.
            string quotes = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "quotes", "ZZTEST.csv");
            // Posts the form through the query string with an empty view state, typing ZZTEST and
            // pressing the button.
            string click = "Invoke-WebRequest -Uri 'http://localhost/SharePrice.aspx?__VIEWSTATE=&SharePrice$txtStockName=ZZTEST&SharePrice$btnGetStockPrice=Get'";
            using (Session session = new Session())
            {
                try
                {
                    session.Run(Session.EnableCacheConfiguration, session.Add("Example", 5));
                    // A plain GET, before any ticker is typed, shows the default quote.
                    Assert.Contains("Microsoft Corporation Trade Value: 27.43 Last Modified:", session.Run("Invoke-WebRequest -Uri http://localhost/SharePrice.aspx"));
                    File.WriteAllText(quotes, "\"Test Ltd\",\"2026-12-10\",1.5");
                    Assert.Contains("Test Ltd Trade Value: 1.5 ", session.Run(click));
                    File.WriteAllText(quotes, "\"Test Ltd\",\"2026-12-10\",2.5");
                    // The CSV now holds 2.5, but the cached 1.5 is still shown.
                    Assert.Contains("Test Ltd Trade Value: 1.5 ", session.Run(click));
                    // The refresh rewrites the Example dependency file, and the sleep runs before
                    // the next click, which must show 2.5.
                    session.Run(Refresh + "Example", "Start-Sleep -Seconds 2");
                    Assert.Contains("Test Ltd Trade Value: 2.5 ", session.Run(click));
                    // For an unknown ticker the page output names the missing NOPE.csv.
                    Assert.Contains("NOPE.csv", session.Run(click.Replace("ZZTEST", "NOPE")));
                }
                finally
                {
                    // File.Delete does not throw for a missing file, so this also works when the
                    // test failed before writing it.
                    File.Delete(quotes);
                }
            }
        }

        [Fact]
        public void ResultsPage_ShowsTheExampleConfiguration_AndOkRedirectsToTheWeb()
        {
            using (Session session = new Session())
            {
                string page = "Invoke-WebRequest -Uri http://localhost/_layouts/CALVERA.SharePoint.CacheRefresh.Examples/Results.aspx";
                session.Run(Session.EnableCacheConfiguration);
                // Before any save, the label spans render empty.
                Assert.Contains("<span id=\"lblConfigurationName\"></span>", session.Run(page));
                session.Run(Set);
                string shown = session.Run(page);
                Assert.Contains("<span id=\"lblConfigurationName\">Greeting</span>", shown);
                Assert.Contains("<span id=\"lblConfigurationValue\">42</span>", shown);
                // Posting OK answers with a 302 that redirects to the site root.
                Assert.Contains("StatusCode : 302" + NewLine + "Location   : http://localhost" + NewLine, session.Run(page + "?__VIEWSTATE=&btnOk=OK"));
            }
        }
    }
}
