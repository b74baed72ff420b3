// Stand-in for Microsoft.SharePoint (SharePoint 2010 cannot run here): site collections, webs, lists and items,
// features and their receivers, list item event receivers, SPContext and SPSecurity, over the in-memory farm of
// Administration.cs. SPSite and SPWeb are handles on the farm's state: disposing them loses nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public class SPException : Exception
    {
        public SPException(string message) : base(message)
        {
        }

        public SPException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            // Runs the delegate under the caller's own identity, with nothing elevated, whereas
            // SharePoint runs it under the application pool account.
            secureCode();
        }
    }

    public class SPContext
    {
        public static SPContext Current
        {
            // Builds a new context on every read, found from the request URL, whereas SharePoint
            // returns the same context object throughout a request.
            get { return HttpContext.Current == null ? null : new SPContext { Site = new SPSite(HttpContext.Current.Request.Url.ToString()) }; }
        }

        public SPSite Site { get; private set; }

        public SPWeb Web
        {
            get { return Site.RootWeb; }
        }
    }

    public class SPSite : IDisposable
    {
        internal SPSite(SPWebApplication webApplication, string url)
        {
            WebApplication = webApplication;
            Url = url.TrimEnd('/');
            ID = Guid.NewGuid();
            RootWeb = new SPWeb(this);
            Features = new SPFeatureCollection(this);
        }

        public SPSite(string requestUrl) : this(Open(s => requestUrl.TrimEnd('/').Equals(s.Url, StringComparison.OrdinalIgnoreCase) || requestUrl.StartsWith(s.Url + "/", StringComparison.OrdinalIgnoreCase), requestUrl))
        {
        }

        public SPSite(Guid id) : this(Open(s => s.ID == id, id.ToString()))
        {
        }

        private SPSite(SPSite site)
        {
            WebApplication = site.WebApplication;
            Url = site.Url;
            ID = site.ID;
            RootWeb = site.RootWeb;
            Features = site.Features;
        }

        public string Url { get; private set; }

        public Guid ID { get; private set; }

        public SPWeb RootWeb { get; private set; }

        public SPFeatureCollection Features { get; private set; }

        public SPWebApplication WebApplication { get; private set; }

        public bool CatchAccessDeniedException { get; set; }

        public void Dispose()
        {
        }

        private static SPSite Open(Func<SPSite, bool> match, string name)
        {
            SPSite site = SPFarm.Local.GetChild<SPWebService>().WebApplications.SelectMany(a => a.Sites).FirstOrDefault(match);
            if (site == null)
            {
                throw new FileNotFoundException(string.Format("The Web application at {0} could not be found. Verify that you have typed the URL correctly.", name));
            }

            return site;
        }

        public override string ToString()
        {
            return Url;
        }
    }

    public class SPWeb : IDisposable
    {
        internal SPWeb(SPSite site)
        {
            Site = site;
            Features = new SPFeatureCollection(this);
            Lists = new SPListCollection(this);
        }

        public SPSite Site { get; private set; }

        public string Url
        {
            get { return Site.Url; }
        }

        public bool Exists
        {
            // Fixed to true in this stub; in SharePoint Exists reports whether the web is actually
            // there.
            get { return true; }
        }

        public SPFeatureCollection Features { get; private set; }

        public SPListCollection Lists { get; private set; }

        public void Dispose()
        {
        }
    }

    public class SPListCollection
    {
        private readonly List<SPList> lists = new List<SPList>();
        private readonly SPWeb web;

        internal SPListCollection(SPWeb web)
        {
            this.web = web;
        }

        public SPList TryGetList(string listTitle)
        {
            return lists.FirstOrDefault(l => l.Title.Equals(listTitle, StringComparison.OrdinalIgnoreCase));
        }

        internal void Add(SPList list)
        {
            list.ParentWeb = web;
            lists.Add(list);
        }
    }

    /// <summary>A list: its fields, its saved items (each item handed out is a copy until Update) and the types of its ItemUpdated receivers.</summary>
    public class SPList
    {
        internal readonly SortedDictionary<int, Hashtable> Rows = new SortedDictionary<int, Hashtable>();
        internal int LastId;

        public SPList(string title, params string[] fields)
        {
            Title = title;
            Fields = new SPFieldCollection(new[] { "ID", "Title" }.Concat(fields));
            EventReceivers = new List<Type>();
        }

        public string Title { get; private set; }

        public SPWeb ParentWeb { get; internal set; }

        public SPFieldCollection Fields { get; private set; }

        public List<Type> EventReceivers { get; private set; }

        public SPListItemCollection Items
        {
            get { return new SPListItemCollection(this); }
        }
    }

    public class SPFieldCollection
    {
        private readonly List<string> names;

        internal SPFieldCollection(IEnumerable<string> names)
        {
            this.names = names.ToList();
        }

        public bool ContainsField(string fieldName)
        {
            return names.Contains(fieldName, StringComparer.OrdinalIgnoreCase);
        }
    }

    public class SPListItemCollection : IEnumerable<SPListItem>
    {
        private readonly SPList list;

        internal SPListItemCollection(SPList list)
        {
            this.list = list;
        }

        public SPListItem Add()
        {
            return new SPListItem(list, 0, new Hashtable());
        }

        public SPListItem GetItemById(int id)
        {
            if (!list.Rows.ContainsKey(id))
            {
                throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            }

            return new SPListItem(list, id, list.Rows[id]);
        }

        public IEnumerator<SPListItem> GetEnumerator()
        {
            return list.Rows.Keys.ToList().Select(GetItemById).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPListItem
    {
        private readonly SPList list;
        private readonly Hashtable values;

        internal SPListItem(SPList list, int id, Hashtable values)
        {
            this.list = list;
            this.values = new Hashtable(values, StringComparer.OrdinalIgnoreCase);
            ID = id;
        }

        public int ID { get; private set; }

        public string Title
        {
            get { return this["Title"] as string; }
        }

        public SPFieldCollection Fields
        {
            get { return list.Fields; }
        }

        public object this[string fieldName]
        {
            get { return values[fieldName]; }
            set { values[fieldName] = value; }
        }

        /// <summary>Saves the item; an update of a saved item first runs the list's ItemUpdated receivers, and one that cancels it keeps it from being saved.</summary>
        public void Update()
        {
            if (ID > 0)
            {
                foreach (Type receiverType in list.EventReceivers)
                {
                    SPItemEventProperties properties = new SPItemEventProperties { ListItem = this, SiteId = list.ParentWeb.Site.ID };
                    ((SPItemEventReceiver)Activator.CreateInstance(receiverType)).ItemUpdated(properties);
                    // Here the receivers run before the save, and a cancel throws and leaves the
                    // item unsaved. In SharePoint ItemUpdated is an after event raised once the
                    // item is saved, so a cancel cannot undo the update.
                    if (properties.Cancel)
                    {
                        throw new SPException(properties.ErrorMessage);
                    }
                }
            }
            else
            {
                ID = ++list.LastId;
            }

            values["ID"] = ID;
            list.Rows[ID] = new Hashtable(values, StringComparer.OrdinalIgnoreCase);
        }

        public void Delete()
        {
            list.Rows.Remove(ID);
        }
    }

    public class SPItemEventReceiver
    {
        public virtual void ItemUpdated(SPItemEventProperties properties)
        {
        }
    }

    public class SPItemEventProperties
    {
        public SPListItem ListItem { get; internal set; }

        public Guid SiteId { get; internal set; }

        public string ErrorMessage { get; set; }

        public bool Cancel { get; set; }
    }

    public enum SPFeatureScope
    {
        Farm,
        WebApplication,
        Site,
        Web
    }

    /// <summary>A feature as installed in the farm: ReceiverType and ListInstance stand for its manifest's receiver and list instance.</summary>
    public class SPFeatureDefinition
    {
        public Guid Id { get; set; }

        public SPFeatureScope Scope { get; set; }

        public string DisplayName { get; set; }

        public Type ReceiverType { get; set; }

        public Func<SPList> ListInstance { get; set; }
    }

    public class SPFeature
    {
        internal SPFeature(SPFeatureDefinition definition, object parent)
        {
            Definition = definition;
            Parent = parent;
        }

        public SPFeatureDefinition Definition { get; private set; }

        public Guid DefinitionId
        {
            get { return Definition.Id; }
        }

        public object Parent { get; private set; }
    }

    /// <summary>The features active at a scope: adding one activates it (its list instance, then its receiver; a receiver that fails undoes it), removing one deactivates it.</summary>
    public class SPFeatureCollection : IEnumerable<SPFeature>
    {
        private readonly List<SPFeature> features = new List<SPFeature>();
        private readonly object parent;

        internal SPFeatureCollection(object parent)
        {
            this.parent = parent;
        }

        public SPFeature Add(Guid featureId)
        {
            SPFeatureDefinition definition = SPFarm.Local.FeatureDefinitions.First(d => d.Id == featureId);
            if (this.Any(f => f.DefinitionId == featureId))
            {
                throw new SPException(string.Format("Feature '{0}' is already activated at scope '{1}'.", definition.DisplayName, parent));
            }

            SPFeature feature = new SPFeature(definition, parent);
            features.Add(feature);
            if (definition.ListInstance != null)
            {
                SPWeb web = parent as SPWeb ?? ((SPSite)parent).RootWeb;
                SPList list = definition.ListInstance();
                if (web.Lists.TryGetList(list.Title) == null)
                {
                    web.Lists.Add(list);
                }
            }

            SPFeatureReceiver receiver = SPFeatureReceiver.Create(definition);
            try
            {
                if (receiver != null)
                {
                    receiver.FeatureActivated(new SPFeatureReceiverProperties { Feature = feature });
                }
            }
            catch
            {
                features.Remove(feature);
                throw;
            }

            return feature;
        }

        public void Remove(Guid featureId)
        {
            SPFeature feature = this.FirstOrDefault(f => f.DefinitionId == featureId);
            if (feature == null)
            {
                throw new SPException(string.Format("Feature with Id '{0}' is not activated at scope '{1}'.", featureId, parent));
            }

            SPFeatureReceiver receiver = SPFeatureReceiver.Create(feature.Definition);
            if (receiver != null)
            {
                receiver.FeatureDeactivating(new SPFeatureReceiverProperties { Feature = feature });
            }

            features.Remove(feature);
        }

        public IEnumerator<SPFeature> GetEnumerator()
        {
            return features.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPFeatureReceiver
    {
        /// <summary>A new instance of the definition's receiver, as SharePoint makes one for each event; null when it has none.</summary>
        public static SPFeatureReceiver Create(SPFeatureDefinition definition)
        {
            return definition.ReceiverType == null ? null : (SPFeatureReceiver)Activator.CreateInstance(definition.ReceiverType);
        }

        public virtual void FeatureActivated(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }
    }

    public class SPFeatureReceiverProperties
    {
        public SPFeature Feature { get; set; }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public enum SPRedirectFlags
    {
        Default
    }

    public static class SPUtility
    {
        public static bool Redirect(string url, SPRedirectFlags flags, HttpContext context)
        {
            context.Response.Redirect(url, true);
            return true;
        }
    }

    public sealed class SPMonitoredScope : IDisposable
    {
        /// <summary>
        /// Does nothing in this stub; in SharePoint a monitored scope records timing for the trace
        /// log and the developer dashboard.
        /// </summary>
        public SPMonitoredScope(string name)
        {
        }

        public void Dispose()
        {
        }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public class LayoutsPageBase : System.Web.UI.Page
    {
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class FriendlyNameAttribute : Attribute
    {
        public FriendlyNameAttribute(string displayName)
        {
        }
    }
}
