using System;
using System.IO;
using CALVERA.SharePoint.CacheRefresh.ExampleHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CALVERA.SharePoint.CacheRefresh.Tests
{
    /// <summary>
    /// The example host as its user starts it (in its own ASP.NET domain), or its farm in this domain for calling the
    /// parts' classes directly; with a folder for the dependency files.
    /// </summary>
    public sealed class Session : IDisposable
    {
        public const string Url = "http://localhost/";
        public const string EnableCacheConfiguration = "Enable-SPFeature -Identity CacheConfiguration -Url " + Url;
        private readonly StringWriter output = new StringWriter();
        private readonly StringWriter log = new StringWriter();
        private readonly Shell shell;

        public Session(bool hosted = true)
        {
            // A new GUID folder per session keeps dependency files of different tests apart.
            Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            if (hosted)
            {
                shell = Program.Open(Url, output, log);
            }
            else
            {
                shell = new Shell();
                shell.Start(Url, output, log);
            }
        }

        public string Folder { get; private set; }

        public string Log
        {
            get { return log.ToString(); }
        }

        public string File(string key)
        {
            // For example, key "news" maps to "news.cache" in Folder.
            return Path.Combine(Folder, key + ".cache");
        }

        /// <summary>The Add-CALVERACacheConfigItem line for a cache key, its dependency file in the folder.</summary>
        public string Add(string key, int interval, bool enabled = true)
        {
            // A bool formats as True or False, so with the leading $ it becomes the PowerShell
            // literal $True or $False.
            return string.Format("Add-CALVERACacheConfigItem -Url {0} -CacheKey {1} -Description 'The {1} cache' -DependencyFilePath '{2}' -CacheInterval {3} -CacheEnabled ${4}", Url, key, File(key), interval, enabled);
        }

        /// <summary>Runs the lines and returns what they printed.</summary>
        public string Run(params string[] lines)
        {
            // Only the output is cleared, so each Run returns just what its own lines printed,
            // while Log keeps growing for the whole session.
            output.GetStringBuilder().Clear();
            foreach (string line in lines)
            {
                shell.Run(line);
            }

            return output.ToString();
        }

        public void Dispose()
        {
            // Recursive, so the dependency files inside are removed too.
            Directory.Delete(Folder, true);
        }
    }
}
