/*
 * Defines a SharePoint timer job that rewrites a file on every run so that file-based cache
 * dependencies built on that path, such as SPCacheFileDependency, see a change and invalidate. The
 * file path lives in the job's persisted property bag and the description is a persisted field, so
 * both survive being saved and reloaded by the timer service. Static factories build recurring
 * jobs from a minute count or a configuration list item, and one-time jobs that run immediately. A
 * delete method removes every job of this type listed under the farm timer service.
 */
using System;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.Practices.SharePoint.Common.Logging;
using Microsoft.Practices.SharePoint.Common.ServiceLocation;



namespace CALVERA.SharePoint.CacheRefresh.TimerJobs
{
    [Serializable]
    public class InvalidateCacheFileJobDefinition : SPServiceJobDefinition
    {
        #region Properties

        /// <summary>
        /// Returns null when the property has never been set or holds null.
        /// </summary>
        public string CacheDependencyFilePath
        {
            get
            {
                string retVal = null;
                if (Properties.ContainsKey(CONST_CALVERA_CACHELOCATION) && Properties[CONST_CALVERA_CACHELOCATION] != null)
                {
                    retVal = Properties[CONST_CALVERA_CACHELOCATION].ToString();
                }
                return retVal;
            }
            // Uses Add, so the path can be set only once per instance; a second assignment throws
            // because the key already exists.
            set { Properties.Add(CONST_CALVERA_CACHELOCATION, value); }
        }

        #endregion Properties







        public override string DisplayName
        {
            get
            {
                return this.Name;
            }
        }

        public override string Description
        {
            get
            {
                return _jobDescription;
            }
        }

        #region Constructors and private variables

        private ILogger _logger = SharePointServiceLocator.GetCurrent().GetInstance<ILogger>();
        private const string CONST_CALVERA_CACHELOCATION = "CALVERA_TIMERJOB_PROPERTY_CACHEFILELOCATION";
        private string _jobName = "Cache Refresh Timer Job";
        /// <summary>
        /// Persisted, so a description assigned by the list-item factories is kept when the job is
        /// saved and reloaded.
        /// </summary>
        [Persisted]
        private string _jobDescription = "Timer job which updates a file, this can be used to invalidate a cache using file dependencies.";
        

        public InvalidateCacheFileJobDefinition()
        {

        }

        /// <summary>
        /// The service passed here decides which service's job list the definition belongs to.
        /// </summary>
        public InvalidateCacheFileJobDefinition(string name, SPService service, string cacheFilePath)
            : base(name, service)
        {
            this.CacheDependencyFilePath = cacheFilePath;
        }

        #endregion Constructors /private variables

        /// <summary>
        /// Rewriting the file changes its last write time, which is what makes dependent cache
        /// entries invalidate.
        /// </summary>
        public override void Execute(SPJobState jobState)
        {
            //we need to update the time stamp of the cache fiel.. )
            
            
            _logger.TraceToDeveloper(string.Format("InvalidateCacheFileJobDefinition::Execute(State: {0}) Enter",
                jobState.ToString()), 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);
            using (new SPMonitoredScope("InvalidateCacheFileJobDefinition::Execute"))
            {
                try
                {
                    base.UpdateProgress(0);

                    // A missing file is created empty first. CreateText fails if its directory
                    // does not exist, and that failure is logged and rethrown below.
                    if (!File.Exists(CacheDependencyFilePath))
                    {
                        _logger.TraceToDeveloper(string.Format("File {0} does not exist attempting to create", 
                            CacheDependencyFilePath), 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);
                        using (
                            StreamWriter sw = File.CreateText(CacheDependencyFilePath)
                            )
                        {
                            sw.Close();
                        }
                        _logger.TraceToDeveloper(string.Format("File {0} Created as did not exist.",
                                CacheDependencyFilePath), 0, TraceSeverity.Monitorable, Common.Constants.Logging.DefaultLoggingCategory);
                    }

                    // CreateText truncates the file, so it always ends up holding a single "Last
                    // Updated" line with the current local date and time.
                    using (
                        StreamWriter sw = File.CreateText(CacheDependencyFilePath)
                        )
                    {
                        var content = string.Format("Last Updated {0} {1}", DateTime.Now.ToLongDateString(), DateTime.Now.ToLongTimeString());
                        sw.WriteLine(content);
                        sw.Close();

                        _logger.TraceToDeveloper(string.Format("Updated {0} with {1}", CacheDependencyFilePath, content), 0, TraceSeverity.Monitorable, Common.Constants.Logging.DefaultLoggingCategory);
                    }
                    
                    base.UpdateProgress(100);
                    // Computes the next scheduled run only for the log message; it does not change
                    // the schedule.
                    DateTime nextRunTime = this.Schedule.NextOccurrence(DateTime.Now);
                    _logger.TraceToDeveloper(
                        string.Format("Completed {0} Next Run {1} @ {2}"
                                , this.DisplayName, nextRunTime.ToLongDateString(), nextRunTime.ToLongTimeString())
                            , 0, TraceSeverity.Monitorable, Common.Constants.Logging.DefaultLoggingCategory);
                }
                catch (System.IO.FileNotFoundException ex)
                {
                    
                    _logger.LogToOperations(ex, 10000, EventSeverity.Error, Common.Constants.Logging.DefaultLoggingCategory);
                    throw ex;

                }
                catch (Exception ex)
                {
                    _logger.TraceToDeveloper(ex, 10000, TraceSeverity.Unexpected, Common.Constants.Logging.DefaultLoggingCategory);
                    _logger.LogToOperations(ex, 10000, EventSeverity.Error, Common.Constants.Logging.DefaultLoggingCategory);
                    throw ex;
                }

            }
            _logger.TraceToDeveloper("InvalidateCacheFileJobDefinition::Execute() Exit", 0, TraceSeverity.Verbose, Common.Constants.Logging.DefaultLoggingCategory);
        }

        #region Create

        /// <summary>
        /// Builds, schedules and saves a recurring job. Exceptions pass straight to the caller.
        /// </summary>
        public static InvalidateCacheFileJobDefinition Create(string name, SPService service, int numberOfMinutes, string cacheFilePath)
        {
            InvalidateCacheFileJobDefinition retVal = null;
            try
            {
                SPSchedule schedule = null;
                // Exactly 60 minutes becomes an hourly schedule that starts within the first five
                // minutes of each hour. Any other value, for example 15, runs every 15 minutes.
                if (numberOfMinutes == 60)
                {
                    //An hour, we want to run this on the hour.
                    schedule = new SPHourlySchedule() { BeginMinute = 0, EndMinute = 5 };
                }
                else
                {
                    schedule = new SPMinuteSchedule() { Interval = numberOfMinutes };
                }
                retVal = new InvalidateCacheFileJobDefinition(name, service, cacheFilePath);
                retVal.Schedule = schedule;
                // Saves the definition to the farm configuration; until then the timer service
                // does not know about the job.
                retVal.Update(true);
            }
            catch (Exception)
            {
                throw;
            }
            return retVal;
        }

        public static InvalidateCacheFileJobDefinition Create(SPListItem item, SPService service)
        {
            InvalidateCacheFileJobDefinition retVal = null;
            var _log = SharePointServiceLocator.GetCurrent().GetInstance<ILogger>();
            try
            {
                // Formatting the field and lowering it turns a boolean True into "true". A null or
                // missing value becomes an empty string and counts as disabled.
                bool enabled = string.Format("{0}", item[Common.Constants.Fields.CacheEnabled]).ToLower() == "true";
                if (enabled)
                {
                    // Throws if the title field is null, and that exception is logged and rethrown
                    // below.
                    string jobName = string.Format("Cache Refresh Job ({0})", item[Common.Constants.Fields.Title].ToString());
                    string jobDescription = string.Format("{0}", item[Common.Constants.Fields.CacheDescription]);
                    string cacheFilePath = string.Format("{0}", item[Common.Constants.Fields.CacheFileDependencyPath]);
                    int numberOfMinutes = 0;
                    // A blank or non-numeric frequency leaves numberOfMinutes at 0.
                    int.TryParse(string.Format("{0}", item[Common.Constants.Fields.CacheFrequency]), out numberOfMinutes);
                    // With 0 or a negative frequency no job is created, and null is returned, as
                    // it is for a disabled item.
                    if (numberOfMinutes > 0)
                    {
                        retVal = InvalidateCacheFileJobDefinition.Create(jobName, service, numberOfMinutes, cacheFilePath);
                        // The description is set after the first save, so a second Update is
                        // needed to persist it.
                        retVal._jobDescription = jobDescription;
                        retVal.Update(true);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.TraceToDeveloper(ex,10000, TraceSeverity.Unexpected, Common.Constants.Logging.DefaultLoggingCategory);
                throw;
            }
            return retVal;
        }

        public static InvalidateCacheFileJobDefinition CreateOneTime(string name, SPService service, string cacheFilePath)
        {
            InvalidateCacheFileJobDefinition retVal = null;
            try
            {
                // Scheduled for the current time, so the timer service runs the job once as soon
                // as it picks it up.
                var schedule = new SPOneTimeSchedule(DateTime.Now);

                retVal = new InvalidateCacheFileJobDefinition(name, service, cacheFilePath);
                retVal.Schedule = schedule;
                retVal.Update(true);
            }
            catch (Exception)
            {
                throw;
            }
            return retVal;
        }

        public static InvalidateCacheFileJobDefinition CreateOneTime(SPListItem item, SPService service)
        {
            InvalidateCacheFileJobDefinition retVal = null;
            var _log = SharePointServiceLocator.GetCurrent().GetInstance<ILogger>();
            try
            {
                bool enabled = string.Format("{0}", item[Common.Constants.Fields.CacheEnabled]).ToLower() == "true";
                if (enabled)
                {
                    DateTime runDt = DateTime.Now;
                    // The run date and time in the name keep one-time jobs for the same item apart
                    // from each other and from the recurring job, to a resolution of one second.
                    string jobName = string.Format("Cache Refresh Job ({0} - {1} @ {2})", item[Common.Constants.Fields.Title].ToString(), runDt.ToLongDateString(), runDt.ToLongTimeString());
                    string jobDescription = string.Format("{0}", item[Common.Constants.Fields.CacheDescription]);
                    string cacheFilePath = string.Format("{0}", item[Common.Constants.Fields.CacheFileDependencyPath]);

                    // The item's frequency is not read here; the job runs once regardless of it.
                    retVal = InvalidateCacheFileJobDefinition.CreateOneTime(jobName, service, cacheFilePath);
                    retVal._jobDescription = jobDescription;
                    retVal.Update(true);
                }
            }
            catch (Exception ex)
            {
                _log.TraceToDeveloper(ex, 10000, TraceSeverity.Unexpected, Common.Constants.Logging.DefaultLoggingCategory);
                throw;
            }
            return retVal;
        }

        #endregion Create

        #region Delete Methods

        /// <summary>
        /// Returns true or throws. It also returns true when no matching jobs exist.
        /// </summary>
        public static bool DeleteAllJobs()
        {
            bool retVal = false;
            var _log = SharePointServiceLocator.GetCurrent().GetInstance<ILogger>();
            try
            {
                var jobDefs = SPFarm.Local.TimerService.JobDefinitions;


                // Only jobs listed under the local farm timer service are examined. The as-cast
                // skips every job that is not of this type.
                foreach (SPJobDefinition jobDef in jobDefs)
                {
                    InvalidateCacheFileJobDefinition invJobDef = jobDef as InvalidateCacheFileJobDefinition;
                    if (invJobDef != null)
                    {
                        _log.TraceToDeveloper(string.Format("Deleting Timer Job {0} on Service {1}", invJobDef.DisplayName, invJobDef.Service.DisplayName));
                        invJobDef.Delete();
                    }
                }
                retVal = true;
            }
            catch (Exception ex)
            {
                _log.TraceToDeveloper(ex, 10000, TraceSeverity.Unexpected, Common.Constants.Logging.DefaultLoggingCategory);
                throw;
            }
            return retVal;
        }
        #endregion Delete Methods

    }
}
