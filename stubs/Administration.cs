// Stand-in for Microsoft.SharePoint.Administration (SharePoint 2010 cannot run here): an in-memory farm in the
// process, with its web applications, feature definitions, property bag and timer service. The timer service
// runs the jobs that are due at a given time, each once per occurrence; a one-time job runs once and is removed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        private readonly SPWebService webService = new SPWebService();

        public SPFarm()
        {
            Properties = new Hashtable();
            TimerService = new SPTimerService();
            FeatureDefinitions = new List<SPFeatureDefinition>();
            Features = new SPFeatureCollection(this);
        }

        /// <summary>
        /// Settable here so the host can install its in-memory farm; in SharePoint, SPFarm.Local
        /// has only a getter and returns the farm the server belongs to.
        /// </summary>
        public static SPFarm Local { get; set; }

        public Hashtable Properties { get; private set; }

        public SPTimerService TimerService { get; private set; }

        public List<SPFeatureDefinition> FeatureDefinitions { get; private set; }

        /// <summary>The farm-scoped features (SharePoint keeps them on its administration service).</summary>
        public SPFeatureCollection Features { get; private set; }

        public T GetChild<T>() where T : class
        {
            return webService as T;
        }

        public override string ToString()
        {
            return "Farm";
        }
    }

    public class SPWebService
    {
        public SPWebService()
        {
            WebApplications = new List<SPWebApplication>();
        }

        public List<SPWebApplication> WebApplications { get; private set; }
    }

    public class SPWebApplication
    {
        public SPWebApplication()
        {
            Sites = new SPSiteCollection(this);
            Features = new SPFeatureCollection(this);
        }

        public SPSiteCollection Sites { get; private set; }

        public SPFeatureCollection Features { get; private set; }

        public bool IsAdministrationWebApplication { get; set; }
    }

    public class SPSiteCollection : IEnumerable<SPSite>
    {
        private readonly List<SPSite> sites = new List<SPSite>();
        private readonly SPWebApplication webApplication;

        internal SPSiteCollection(SPWebApplication webApplication)
        {
            this.webApplication = webApplication;
        }

        public SPSite this[int index]
        {
            get { return sites[index]; }
        }

        public SPSite Add(string siteUrl)
        {
            SPSite site = new SPSite(webApplication, siteUrl);
            sites.Add(site);
            return site;
        }

        public IEnumerator<SPSite> GetEnumerator()
        {
            return sites.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPService
    {
        public SPService()
        {
            JobDefinitions = new SPJobDefinitionCollection();
        }

        public string DisplayName { get; set; }

        public SPJobDefinitionCollection JobDefinitions { get; private set; }
    }

    public class SPTimerService : SPService
    {
        public SPTimerService()
        {
            DisplayName = "SharePoint Timer Service";
        }

        /// <summary>Runs each job whose next occurrence since it was registered or last ran is at or before <paramref name="now"/>.</summary>
        public void RunDueJobs(DateTime now)
        {
            foreach (SPJobDefinition job in JobDefinitions)
            {
                if (job.Schedule.NextOccurrence(job.Since) > now)
                {
                    continue;
                }

                job.Since = now;
                try
                {
                    job.Execute(new SPJobState());
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Timer job {0} failed: {1}", job.Name, e.Message);
                }

                if (job.Schedule is SPOneTimeSchedule)
                {
                    job.Delete();
                }
            }
        }
    }

    /// <summary>The jobs of a service; enumerating takes a snapshot, so jobs may be deleted meanwhile.</summary>
    public class SPJobDefinitionCollection : IEnumerable<SPJobDefinition>
    {
        internal readonly List<SPJobDefinition> Jobs = new List<SPJobDefinition>();

        public IEnumerator<SPJobDefinition> GetEnumerator()
        {
            return Jobs.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    [Serializable]
    public class SPJobDefinition
    {
        internal DateTime Since;

        public SPJobDefinition()
        {
            Properties = new Hashtable();
        }

        public SPJobDefinition(string name, SPService service) : this()
        {
            Name = name;
            Service = service;
        }

        public string Name { get; set; }

        public virtual string DisplayName
        {
            get { return Name; }
        }

        public virtual string Description
        {
            get { return string.Empty; }
        }

        public Hashtable Properties { get; private set; }

        public SPSchedule Schedule { get; set; }

        public SPService Service { get; private set; }

        public virtual void Execute(SPJobState jobState)
        {
        }

        /// <summary>
        /// Does nothing here, whereas SharePoint records the percentage as the job's progress.
        /// </summary>
        public void UpdateProgress(int percentage)
        {
        }

        /// <summary>Registers the job with its service, in place of a job of the same name.</summary>
        public void Update(bool ensure)
        {
            // The ensure argument is ignored here, while in SharePoint it decides whether the
            // object is created when it does not yet exist.
            Since = DateTime.Now;
            Service.JobDefinitions.Jobs.RemoveAll(j => j.Name == Name);
            Service.JobDefinitions.Jobs.Add(this);
        }

        public void Delete()
        {
            Service.JobDefinitions.Jobs.Remove(this);
        }
    }

    [Serializable]
    public class SPServiceJobDefinition : SPJobDefinition
    {
        public SPServiceJobDefinition()
        {
        }

        public SPServiceJobDefinition(string name, SPService service) : base(name, service)
        {
        }
    }

    /// <summary>Marks a field of a job that SharePoint stores with it; here the farm keeps the job object itself.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class PersistedAttribute : Attribute
    {
    }

    public class SPJobState
    {
    }

    public abstract class SPSchedule
    {
        public abstract DateTime NextOccurrence(DateTime currentTime);
    }

    /// <summary>Every Interval minutes, at the start of a minute.</summary>
    public class SPMinuteSchedule : SPSchedule
    {
        public int Interval { get; set; }

        public override DateTime NextOccurrence(DateTime currentTime)
        {
            return currentTime.Date.AddHours(currentTime.Hour).AddMinutes(currentTime.Minute + Interval);
        }

        public override string ToString()
        {
            return string.Format("every {0} minutes", Interval);
        }
    }

    /// <summary>Once an hour, at BeginMinute past the hour.</summary>
    public class SPHourlySchedule : SPSchedule
    {
        public int BeginMinute { get; set; }

        public int EndMinute { get; set; }

        /// <summary>
        /// EndMinute is ignored, so the job always falls exactly at BeginMinute, whereas SharePoint
        /// picks a time between BeginMinute and EndMinute; with BeginMinute 15, a current time of
        /// 10:20 gives 11:15.
        /// </summary>
        public override DateTime NextOccurrence(DateTime currentTime)
        {
            DateTime next = currentTime.Date.AddHours(currentTime.Hour).AddMinutes(BeginMinute);
            return next > currentTime ? next : next.AddHours(1);
        }

        public override string ToString()
        {
            return string.Format("hourly between {0} and {1}", BeginMinute, EndMinute);
        }
    }

    public class SPOneTimeSchedule : SPSchedule
    {
        private readonly DateTime time;

        public SPOneTimeSchedule(DateTime time)
        {
            this.time = time;
        }

        public override DateTime NextOccurrence(DateTime currentTime)
        {
            return time;
        }

        public override string ToString()
        {
            return string.Format("once at {0}", time);
        }
    }

    public enum TraceSeverity
    {
        Unexpected,
        Monitorable,
        High,
        Medium,
        Verbose
    }

    public enum EventSeverity
    {
        Error,
        Information
    }

    public class SPDiagnosticsArea
    {
        public SPDiagnosticsArea(string name, IEnumerable<string> categoryNames)
        {
            Name = name;
            Categories = categoryNames.Select(c => new SPDiagnosticsCategory(c, this)).ToList();
        }

        public string Name { get; private set; }

        public IList<SPDiagnosticsCategory> Categories { get; private set; }
    }

    public class SPDiagnosticsCategory
    {
        internal SPDiagnosticsCategory(string name, SPDiagnosticsArea area)
        {
            Name = name;
            Area = area;
        }

        public string Name { get; private set; }

        public SPDiagnosticsArea Area { get; private set; }
    }
}
