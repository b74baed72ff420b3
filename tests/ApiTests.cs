/*
 * Checks the cache-refresh parts through their API rather than the shell. Most tests open a
 * Session on the host's in-memory farm and set up the Cache Configuration list with shell command
 * lines passed to Run. They then call the managers, the file dependency and the timer service
 * directly, and inspect the farm's jobs, the ASP.NET cache and the files on disk. The share-price
 * culture test needs no farm and reads a local file through a file URL.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using CALVERA.SharePoint.CacheRefresh.Entities;
using CALVERA.SharePoint.CacheRefresh.Examples;
using CALVERA.SharePoint.CacheRefresh.Examples.Configuration;
using CALVERA.SharePoint.CacheRefresh.Interfaces;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace CALVERA.SharePoint.CacheRefresh.Tests
{
    /// <summary>The jobs that code starts, and the rules beneath the jobs, on the host's farm in this domain.</summary>
    public class ApiTests
    {
        [Fact]
        public void ScheduledRefresh_CreatesTheMissingFileWhenTheJobIsDue()
        {
            using (Session session = new Session(false))
            {
                session.Run(Session.EnableCacheConfiguration, session.Add("Example", 1));
                Assert.False(File.Exists(session.File("Example")));
                // RunDueJobs runs each job whose next occurrence since registration is at or
                // before the time given. With a minute schedule of interval 1, a job registered at
                // 10:00:30 is due at 10:01:00, which is before now plus one minute.
                SPFarm.Local.TimerService.RunDueJobs(DateTime.Now.AddMinutes(1));
                Assert.StartsWith("Last Updated ", File.ReadAllText(session.File("Example")));
            }
        }

        [Fact]
        public void CacheConfigurationFeature_WithoutASiteCollection_IsRefused()
        {
            using (new Session(false))
            {
                SPFeatureDefinition definition = SPFarm.Local.FeatureDefinitions.First(d => d.DisplayName == "CacheConfiguration");
                // A fresh web application has no site collections, so the feature activation must
                // be refused with this message.
                SPException refused = Assert.Throws<SPException>(() => new SPWebApplication().Features.Add(definition.Id));
                Assert.Equal("Please create a root site collection in the selected web application", refused.Message);
            }
        }

        [Fact]
        public void ConfigurationManager_SavesToCacheAndPropertyBag_AndQueuesARefresh()
        {
            using (Session session = new Session(false))
            {
                session.Run(Session.EnableCacheConfiguration, session.Add("Example", 5));
                ExampleConfigurationManager manager = new ExampleConfigurationManager(Session.Url);
                ExampleConfiguration saved = new ExampleConfiguration { ExampleConfigurationName = "Saved" };
                Assert.True(manager.Save(saved));
                // Load right after Save returns the very instance saved, so it comes from the
                // ASP.NET cache.
                Assert.Same(saved, manager.Load<ExampleConfiguration>());
                Assert.Contains(SPFarm.Local.TimerService.JobDefinitions, job => job.Name.StartsWith("Cache Refresh Job (Example - "));
                // Removing the cache entry forces Load to rebuild the object from its persisted
                // copy: a new instance that still carries the saved name.
                HttpRuntime.Cache.Remove(manager.CacheKey);
                ExampleConfiguration loaded = manager.Load<ExampleConfiguration>();
                Assert.NotSame(saved, loaded);
                Assert.Equal("Saved", loaded.ExampleConfigurationName);
                // Saving a derived type through its base type and reloading it from the persisted
                // copy shows that the stored form keeps the runtime type.
                manager.Save<SharePrice>(new SharePriceNotFound());
                HttpRuntime.Cache.Remove(manager.CacheKey);
                Assert.IsType<SharePriceNotFound>(manager.Load<SharePrice>());
            }
        }

        [Fact]
        public void CacheRefreshManager_ActsOnTheListAndTheTimerJobs()
        {
            using (Session session = new Session(false))
            {
                session.Run(Session.EnableCacheConfiguration);
                CacheRefreshManager manager = new CacheRefreshManager(SPFarm.Local.GetChild<SPWebService>().WebApplications[0]);
                Assert.True(manager.AddCache(new SPCacheConfigItem { CacheKey = "Api", Description = "API", CacheDependencyPath = session.File("Api"), CacheFrequency = 5, CacheEnabled = true }));
                // The lookup key differs in case from the one added, so GetCache matches keys
                // case-insensitively.
                ICacheConfigItem item = manager.GetCache("api");
                // The parameterless manager is built while a current request for the site URL
                // exists; the context is cleared again right after so later calls run without it.
                HttpContext.Current = new HttpContext(new HttpRequest(string.Empty, Session.Url, string.Empty), new HttpResponse(TextWriter.Null));
                Assert.True(new CacheRefreshManager().GetCache("Api").Exists);
                HttpContext.Current = null;
                item.CacheFrequency = 90;
                item.Description = null;
                Assert.True(manager.UpdateCache(item));
                Assert.True(manager.RebuildCacheTimerJobs());
                // After the rebuild exactly one timer job remains, and its minute schedule carries
                // the updated frequency of 90 as its interval.
                Assert.Equal(90, Assert.IsType<SPMinuteSchedule>(SPFarm.Local.TimerService.JobDefinitions.Single().Schedule).Interval);
                Assert.True(manager.GetCacheDependency("Api").Enabled);
                Assert.True(manager.InvalidateCache("Api"));
                // Invalidating queues one more job beside the scheduled one, giving two.
                Assert.Equal(2, SPFarm.Local.TimerService.JobDefinitions.Count());
                Assert.True(manager.DeleteCache(item));

                // Once the item is deleted, lookups report it missing, invalidation fails and
                // updating it throws.
                Assert.False(manager.GetCache("Api").Exists);
                Assert.False(manager.GetCacheDependency("Api").Exists);
                Assert.False(manager.InvalidateCache("Api"));
                Assert.Throws<ArgumentException>(() => manager.UpdateCache(new SPCacheConfigItem { CacheKey = "Api" }));
            }
        }

        [Fact]
        public void ResolveCacheFilePath_FindsTheItemWhoseFileExists()
        {
            using (Session session = new Session(false))
            {
                session.Run(Session.EnableCacheConfiguration, session.Add("Example", 5));
                // With the item present but its file missing, the lookup yields an entry that does
                // not exist and logs the reason.
                Assert.False(SPCacheFileDependency.ResolveCacheFilePath(Session.Url, "Example").Exists);
                Assert.Contains("Unable to setup Cache Dependency, Cache File Not Found", session.Log);
                File.WriteAllText(session.File("Example"), string.Empty);
                // After the file is created, a key in other case finds the item.
                Assert.Equal("Example", SPCacheFileDependency.ResolveCacheFilePath(Session.Url, "example").CacheKey);
                ApplicationException unknown = Assert.Throws<ApplicationException>(() => SPCacheFileDependency.ResolveCacheFilePath(Session.Url, "Nope"));
                Assert.Equal("Unable to find the Cache Configuration Key Nope in " + Session.Url, unknown.Message);
            }
        }

        [Fact]
        public void SharePriceClient_ReadsTheServicesQuote_WhateverTheServersCulture()
        {
            string quote = Path.Combine(Path.GetTempPath(), "ZZCULTURE.csv");
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                File.WriteAllText(quote, "\"Test Ltd\",\"12/10/2026\",\"1.5\"\r\n");
                // Under de-DE the dot is the group separator, so culture-dependent parsing would
                // read 1.5 as 15 and take the date day first; the asserts require invariant
                // parsing, with the date read month first.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                SharePrice price = new SharePriceClient("file://" + Path.Combine(Path.GetTempPath(), "{0}.csv")).GetSharePrice("ZZCULTURE");
                Assert.Equal(1.5, price.LastTrade);
                Assert.Equal(new DateTime(2026, 12, 10), price.LastTradeDate);
            }
            finally
            {
                // The thread's culture is restored and the file removed even when an assert fails,
                // so other tests run under the original culture.
                Thread.CurrentThread.CurrentCulture = culture;
                File.Delete(quote);
            }
        }

        [Fact]
        public void SharePriceCacheManager_CachesEachTicker_WhileTheExampleItemIsEnabled()
        {
            using (Session session = new Session(false))
            {
                session.Run(Session.EnableCacheConfiguration, session.Add("Example", 5));
                SharePriceCacheManager manager = new SharePriceCacheManager(Session.Url);
                SharePrice price = new SharePrice { Name = "Cached" };
                manager.Save(price, "CACHED");
                // Each ticker is kept under its own key, and Load returns the same instance while
                // the Example item is enabled.
                Assert.Same(price, manager.Load<SharePrice>("CACHED"));
                // Disabling the Example item through the shell turns caching off, so a save after
                // it stores nothing and Load gives null.
                session.Run("Set-SPListItem -Url " + Session.Url + " -List 'Cache Configuration' -Item Example -Values @{CALVERACacheEnabled=$false}");
                manager.Save(price, "DISABLED");
                Assert.Null(manager.Load<SharePrice>("DISABLED"));
            }
        }
    }
}
