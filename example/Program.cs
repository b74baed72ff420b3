using System;
using System.IO;
using System.Linq;
using System.Web.Hosting;

namespace CALVERA.SharePoint.CacheRefresh.ExampleHost
{
    /// <summary>
    /// The example host: it does SharePoint's part for the three parts (farm, management shell, timer service, pages).
    /// Start it with the URL of the web application's root site collection (default http://localhost/) and type the
    /// commands, one a line.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Shell shell = Open(args.Length > 0 ? args[0] : "http://localhost/", null, null);
            while (true)
            {
                if (!Console.IsInputRedirected)
                {
                    Console.Write("PS> ");
                }

                string line = Console.ReadLine();
                if (line == null)
                {
                    return;
                }

                shell.Run(line);
            }
        }

        /// <summary>
        /// Starts the shell in an ASP.NET application domain over this folder (its pages and Web.config), so that the
        /// farm, the ASP.NET cache and the pages share one state. Output and log default to the console.
        /// </summary>
        public static Shell Open(string url, TextWriter output, TextWriter log)
        {
            string site = AppDomain.CurrentDomain.BaseDirectory;
            string bin = Directory.CreateDirectory(Path.Combine(site, "bin")).FullName;
            foreach (string file in Directory.GetFiles(site, "*.dll").Concat(Directory.GetFiles(site, "*.exe")))
            {
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)), true);
            }

            Shell shell = (Shell)ApplicationHost.CreateApplicationHost(typeof(Shell), "/", site);
            shell.Start(url, output, log);
            return shell;
        }
    }
}
