// Stand-in for the SharePoint Patterns & Practices library, Microsoft.Practices.SharePoint.Common (it needs SharePoint):
// the service locator (over CommonServiceLocator), a logger that writes each entry as one line to standard error
// (in place of the ULS and event logs), the configuration manager over the farm's property bag, and the
// diagnostics areas kept in the farm's configuration.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommonServiceLocator;
using Microsoft.Practices.SharePoint.Common.Configuration;
using Microsoft.Practices.SharePoint.Common.Logging;
using Microsoft.SharePoint.Administration;

namespace Microsoft.Practices.SharePoint.Common.ServiceLocation
{
    public static class SharePointServiceLocator
    {
        private static readonly IServiceLocator Current = new Locator();

        public static IServiceLocator GetCurrent()
        {
            return Current;
        }

        private class Locator : ServiceLocatorImplBase
        {
            private readonly ILogger logger = new SharePointLogger();
            private readonly IConfigManager configManager = new ConfigManager();

            /// <summary>
            /// Only ILogger and IConfigManager resolve, each to one shared instance; the library's
            /// locator also resolves the types registered in its type mappings, and this stub
            /// offers no way to register any.
            /// </summary>
            protected override object DoGetInstance(Type serviceType, string key)
            {
                if (serviceType == typeof(ILogger))
                {
                    return logger;
                }

                if (serviceType == typeof(IConfigManager))
                {
                    return configManager;
                }

                throw new NotSupportedException(serviceType.FullName);
            }

            protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
            {
                return new[] { DoGetInstance(serviceType, null) };
            }
        }
    }
}

namespace Microsoft.Practices.SharePoint.Common.Logging
{
    public interface ILogger
    {
        void TraceToDeveloper(string message);

        void TraceToDeveloper(string message, int eventId);

        void TraceToDeveloper(string message, TraceSeverity severity);

        void TraceToDeveloper(string message, int eventId, TraceSeverity severity, string category);

        void TraceToDeveloper(Exception exception, int eventId, TraceSeverity severity, string category);

        void TraceToDeveloper(Exception exception, string additionalMessage, int eventId, TraceSeverity severity, string category);

        void LogToOperations(string message, EventSeverity severity);

        void LogToOperations(Exception exception, int eventId, EventSeverity severity, string category);
    }

    public class SharePointLogger : ILogger
    {
        private const string DefaultCategory = "Patterns and Practices/SharePoint Guidance";

        public void TraceToDeveloper(string message)
        {
            Write(DefaultCategory, TraceSeverity.Medium, message);
        }

        /// <summary>
        /// The eventId is dropped here and in every other overload that takes one, while the
        /// library passes it on with the entry.
        /// </summary>
        public void TraceToDeveloper(string message, int eventId)
        {
            Write(DefaultCategory, TraceSeverity.Medium, message);
        }

        public void TraceToDeveloper(string message, TraceSeverity severity)
        {
            Write(DefaultCategory, severity, message);
        }

        public void TraceToDeveloper(string message, int eventId, TraceSeverity severity, string category)
        {
            Write(category, severity, message);
        }

        public void TraceToDeveloper(Exception exception, int eventId, TraceSeverity severity, string category)
        {
            Write(category, severity, exception.Message);
        }

        public void TraceToDeveloper(Exception exception, string additionalMessage, int eventId, TraceSeverity severity, string category)
        {
            Write(category, severity, additionalMessage + ": " + exception.Message);
        }

        public void LogToOperations(string message, EventSeverity severity)
        {
            Write(DefaultCategory, severity, message);
        }

        public void LogToOperations(Exception exception, int eventId, EventSeverity severity, string category)
        {
            Write(category, severity, exception.Message);
        }

        private static void Write(string category, object severity, string message)
        {
            Console.Error.WriteLine("[{0}] {1}: {2}", category, severity, message);
        }
    }

    public class DiagnosticsCategory
    {
        public DiagnosticsCategory(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
    }

    public class DiagnosticsCategoryCollection : Collection<DiagnosticsCategory>
    {
    }

    public class DiagnosticsArea
    {
        public DiagnosticsArea(string name)
        {
            Name = name;
            DiagnosticsCategories = new DiagnosticsCategoryCollection();
        }

        public string Name { get; set; }

        public DiagnosticsCategoryCollection DiagnosticsCategories { get; private set; }
    }

    /// <summary>The areas saved in the farm's configuration, one area per name: adding a present name is refused.</summary>
    public class DiagnosticsAreaCollection : Collection<DiagnosticsArea>
    {
        private const string ConfigKey = "Microsoft.Practices.SharePoint.Common.DiagnosticsAreas";
        private readonly IConfigManager configManager;

        public DiagnosticsAreaCollection(IConfigManager configManager)
        {
            this.configManager = configManager;
            IPropertyBag farm = configManager.GetPropertyBag(ConfigLevel.CurrentSPFarm);
            if (configManager.ContainsKeyInPropertyBag(ConfigKey, farm))
            {
                foreach (string[] names in configManager.GetFromPropertyBag<string>(ConfigKey, farm).Split('\n').Select(line => line.Split('\t')))
                {
                    DiagnosticsArea area = new DiagnosticsArea(names[0]);
                    foreach (string category in names.Skip(1))
                    {
                        area.DiagnosticsCategories.Add(new DiagnosticsCategory(category));
                    }

                    Add(area);
                }
            }
        }

        protected override void InsertItem(int index, DiagnosticsArea item)
        {
            if (this.Any(a => a.Name == item.Name))
            {
                throw new InvalidOperationException(string.Format("The diagnostics area {0} already exists.", item.Name));
            }

            base.InsertItem(index, item);
        }

        public void SaveConfiguration()
        {
            IPropertyBag farm = configManager.GetPropertyBag(ConfigLevel.CurrentSPFarm);
            configManager.RemoveKeyFromPropertyBag(ConfigKey, farm);
            if (Count > 0)
            {
                configManager.SetInPropertyBag(ConfigKey, string.Join("\n", this.Select(a => string.Join("\t", new[] { a.Name }.Concat(a.DiagnosticsCategories.Select(c => c.Name))))), farm);
            }
        }
    }

    public class DiagnosticsService
    {
        public static DiagnosticsService Local
        {
            get { return new DiagnosticsService(); }
        }

        /// <summary>The areas saved in the farm's diagnostics configuration, with their categories.</summary>
        public IEnumerable<SPDiagnosticsArea> Areas
        {
            get
            {
                return new DiagnosticsAreaCollection(ServiceLocation.SharePointServiceLocator.GetCurrent().GetInstance<IConfigManager>()).Select(a => new SPDiagnosticsArea(a.Name, a.DiagnosticsCategories.Select(c => c.Name))).ToList();
            }
        }

        /// <summary>
        /// Does nothing here, whereas the library registers its diagnostics service with the farm.
        /// </summary>
        public static void Register()
        {
        }
    }
}

namespace Microsoft.Practices.SharePoint.Common.Configuration
{
    public enum ConfigLevel
    {
        CurrentSPFarm
    }

    public class ConfigurationException : Exception
    {
    }

    public interface IPropertyBag
    {
        string this[string key] { get; set; }

        bool Contains(string key);

        void Remove(string key);
    }

    public class SPFarmPropertyBag : IPropertyBag
    {
        private readonly SPFarm farm;

        public SPFarmPropertyBag(SPFarm farm)
        {
            this.farm = farm;
        }

        public string this[string key]
        {
            get { return (string)farm.Properties[key]; }
            set { farm.Properties[key] = value; }
        }

        public bool Contains(string key)
        {
            return farm.Properties.ContainsKey(key);
        }

        public void Remove(string key)
        {
            farm.Properties.Remove(key);
        }
    }

    public interface IConfigManager
    {
        bool CanAccessFarmConfig { get; }

        IPropertyBag GetPropertyBag(ConfigLevel level);

        bool ContainsKeyInPropertyBag(string key, IPropertyBag propertyBag);

        T GetFromPropertyBag<T>(string key, IPropertyBag propertyBag);

        void SetInPropertyBag(string key, object value, IPropertyBag propertyBag);

        void RemoveKeyFromPropertyBag(string key, IPropertyBag propertyBag);
    }

    /// <summary>Keeps values as strings in the property bag; only the farm's bag is kept here, the only one the parts use.</summary>
    public class ConfigManager : IConfigManager
    {
        public bool CanAccessFarmConfig
        {
            get { return SPFarm.Local != null; }
        }

        /// <summary>
        /// The level is ignored and the farm's bag is always returned; the library also offers web,
        /// site collection and web application levels.
        /// </summary>
        public IPropertyBag GetPropertyBag(ConfigLevel level)
        {
            return new SPFarmPropertyBag(SPFarm.Local);
        }

        public bool ContainsKeyInPropertyBag(string key, IPropertyBag propertyBag)
        {
            return propertyBag.Contains(key);
        }

        /// <summary>
        /// Values are stored with Convert.ToString and read back with Convert.ChangeType, so only
        /// simple convertible types round-trip; the library serializes values to XML, so it can
        /// also store complex objects.
        /// </summary>
        public T GetFromPropertyBag<T>(string key, IPropertyBag propertyBag)
        {
            return (T)Convert.ChangeType(propertyBag[key], typeof(T));
        }

        public void SetInPropertyBag(string key, object value, IPropertyBag propertyBag)
        {
            propertyBag[key] = Convert.ToString(value);
        }

        public void RemoveKeyFromPropertyBag(string key, IPropertyBag propertyBag)
        {
            propertyBag.Remove(key);
        }
    }
}
