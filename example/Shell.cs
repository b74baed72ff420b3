/*
 * Hosts a command loop inside the ASP.NET application domain over an in-memory farm. Start builds
 * the farm, with one web application and site collection. It registers three fixed features, plus
 * every feature receiver and cmdlet type found in the three assemblies, each under its bare name
 * and under "Part\Name". Run then tokenizes each line into a command name and a table of -Name
 * values. Built-in commands are handled in Execute, and anything else goes to a cmdlet bound by
 * reflection. Start must run before Run, because Run relies on SPFarm.Local and on the two lookup
 * tables that Start fills.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using CALVERA.SharePoint.CacheRefresh.Examples.EventReceivers;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace CALVERA.SharePoint.CacheRefresh.ExampleHost
{
    /// <summary>
    /// Runs in the ASP.NET application domain: sets up the stand-in farm as a deployed solution finds it, and runs the
    /// management shell's commands in PowerShell's syntax, one a line. After each command the timer service runs the
    /// jobs that are due.
    /// </summary>
    public class Shell : MarshalByRefObject
    {
        /// <summary>
        /// Order matters: when two assemblies define the same cmdlet or feature name, the bare key
        /// ends up pointing at the later assembly's type, and the "Part\Name" key keeps each one
        /// reachable. Parts[0] and Parts[2] also own the fixed features installed in Start.
        /// </summary>
        private static readonly string[] Parts = { "CALVERA.SharePoint.CacheRefresh", "CALVERA.SharePoint.CacheRefresh.Deploy", "CALVERA.SharePoint.CacheRefresh.Examples" };

        /// <summary>
        /// Keyed by the last segment of a receiver's namespace. A receiver whose segment is not
        /// listed here makes the indexer in Start throw KeyNotFoundException, so Start fails.
        /// </summary>
        private static readonly Dictionary<string, SPFeatureScope> ReceiverScopes = new Dictionary<string, SPFeatureScope>
        {
            { "CacheConfiguration", SPFeatureScope.WebApplication },
            { "RegisterDiagnosticLogging", SPFeatureScope.Farm },
            { "CacheObjectExample", SPFeatureScope.Site }
        };

        /// <summary>
        /// Maps "Verb-Noun" and "Part\Verb-Noun" to the cmdlet type. The comparer is
        /// case-insensitive, so "get-foo" finds Get-Foo.
        /// </summary>
        private readonly Dictionary<string, Type> cmdlets = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a feature's name and "Part\Name" to its definition; -Identity is looked up here.
        /// </summary>
        private readonly Dictionary<string, SPFeatureDefinition> features = new Dictionary<string, SPFeatureDefinition>(StringComparer.OrdinalIgnoreCase);

        public override object InitializeLifetimeService()
        {
            // A null lease keeps the remoting proxy held by Program alive for as long as the
            // process runs; the default lease would expire after a few idle minutes between
            // commands.
            return null;
        }

        /// <summary>
        /// One web application with its root site collection at <paramref name="url"/>, and the solution's features installed:
        /// each part's features by their Features folder (a later part's of the same name first, "Part\Name" for each part's own).
        /// </summary>
        public void Start(string url, TextWriter output, TextWriter log)
        {
            // Console writers belong to each application domain, so the caller's writers are
            // installed here; a null argument keeps this domain's current writers.
            Console.SetOut(output ?? Console.Out);
            Console.SetError(log ?? Console.Error);
            // A new farm on every Start, so nothing carries over from an earlier shell in the same
            // process.
            SPFarm.Local = new SPFarm();
            SPWebApplication webApplication = new SPWebApplication();
            SPFarm.Local.GetChild<SPWebService>().WebApplications.Add(webApplication);
            webApplication.Sites.Add(url);
            // The factory builds a fresh list each time the feature is activated. SPList puts ID
            // and Title ahead of the listed fields.
            Install(Parts[0], "CacheList", SPFeatureScope.Web, new Guid(Common.Constants.Lists.CacheListFeatureId), null, () => new SPList(Common.Constants.Lists.CacheList, Common.Constants.Fields.CacheDescription, Common.Constants.Fields.CacheFileDependencyPath, Common.Constants.Fields.CacheFrequency, Common.Constants.Fields.CacheEnabled));
            Install(Parts[0], "CacheListSettings", SPFeatureScope.Site, new Guid(Common.Constants.Features.CacheListSettingsFeatureId), null, null);
            // Random ids differ on every run, so commands have to name this feature and the
            // receiver features by Identity name, not by GUID.
            Install(Parts[2], "ExampleGenericList", SPFeatureScope.Web, Guid.NewGuid(), null, ExampleGenericList);
            foreach (string part in Parts)
            {
                // Loaded by name from the bin folder that Program.Open fills with the host's
                // assemblies.
                foreach (Type type in Assembly.Load(part).GetTypes())
                {
                    CmdletAttribute cmdlet = type.GetCustomAttribute<CmdletAttribute>();
                    if (cmdlet != null)
                    {
                        // Plain indexer assignment, so a later assembly silently replaces an
                        // earlier one's bare key.
                        cmdlets[cmdlet.VerbName + "-" + cmdlet.NounName] = type;
                        cmdlets[part + "\\" + cmdlet.VerbName + "-" + cmdlet.NounName] = type;
                    }
                    else if (type.IsSubclassOf(typeof(SPFeatureReceiver)))
                    {
                        // The namespace's last segment is both the feature name and the scope key:
                        // a receiver in namespace X.Y.CacheConfiguration becomes feature
                        // "CacheConfiguration", scoped to the web application.
                        string name = type.Namespace.Split('.').Last();
                        Install(part, name, ReceiverScopes[name], Guid.NewGuid(), type, null);
                    }
                }
            }
        }

        /// <summary>Runs one command line and prints what it writes, or its error; then the timer service runs the jobs that are due.</summary>
        public void Run(string line)
        {
            // Used only for the blank/comment check and as the prefix of an error message; Parse
            // reads the command name again on its own.
            string command = line.Trim().Split(' ')[0];
            try
            {
                // Blank lines and lines starting with # run nothing, but they still let due timer
                // jobs run below.
                if (command.Length > 0 && !command.StartsWith("#"))
                {
                    // A case-insensitive table, so -url and -Url fill the same entry; a parameter
                    // given twice keeps its last value.
                    Dictionary<string, object> arguments = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    Execute(Parse(line, arguments), arguments);
                }
            }
            catch (Exception e)
            {
                // Only the message is shown, in PowerShell's "command : message" form, and the
                // loop goes on.
                Console.WriteLine("{0} : {1}", command, e.Message);
            }

            // Runs after every line, whether the command failed or not, so a job that falls due
            // during Start-Sleep runs at the end of that same line.
            SPFarm.Local.TimerService.RunDueJobs(DateTime.Now);
        }

        private void Execute(string command, Dictionary<string, object> arguments)
        {
            // Built-in names match in any case and take precedence over a cmdlet of the same name.
            switch (command.ToLowerInvariant())
            {
                case "install-spfeature":
                    // The definition was already registered by Start, so this only gives a fresh
                    // receiver its FeatureInstalled call.
                    SPFeatureDefinition definition = Feature(arguments);
                    SPFeatureReceiver receiver = SPFeatureReceiver.Create(definition);
                    if (receiver != null)
                    {
                        receiver.FeatureInstalled(new SPFeatureReceiverProperties());
                    }

                    break;
                case "enable-spfeature":
                    // The scope picks the collection, and Url is required for every scope but
                    // Farm. Add creates the list instance and calls FeatureActivated; activating a
                    // feature twice throws SPException.
                    FeaturesAt(Feature(arguments).Scope, arguments).Add(Feature(arguments).Id);
                    break;
                case "disable-spfeature":
                    // Remove calls FeatureDeactivating before dropping the feature; a feature that
                    // is not active throws SPException.
                    FeaturesAt(Feature(arguments).Scope, arguments).Remove(Feature(arguments).Id);
                    break;
                case "get-sptimerjob":
                    foreach (SPJobDefinition job in SPFarm.Local.TimerService.JobDefinitions)
                    {
                        // An anonymous object, so Print lays the two values out as aligned Name
                        // and Schedule lines.
                        Print(new { job.Name, Schedule = job.Schedule.ToString() });
                    }

                    break;
                case "start-sleep":
                    Thread.Sleep(TimeSpan.FromSeconds(Convert.ToDouble(Argument(arguments, "Seconds"))));
                    break;
                case "set-splistitem":
                    // The list title is matched case-insensitively on the root web of the site
                    // collection that contains Url.
                    SPList list = new SPSite((string)Argument(arguments, "Url")).RootWeb.Lists.TryGetList((string)Argument(arguments, "List"));
                    if (list == null)
                    {
                        throw new SPException(string.Format("List '{0}' does not exist at site with URL '{1}'.", arguments["List"], arguments["Url"]));
                    }

                    // The item title must match exactly, with case-sensitive ordinal string
                    // equality.
                    SPListItem item = list.Items.FirstOrDefault(i => i.Title == (string)Argument(arguments, "Item"));
                    if (item == null)
                    {
                        throw new SPException(string.Format("Item '{0}' does not exist in list '{1}'.", arguments["Item"], list.Title));
                    }

                    // Values must be an @{...} literal, or the cast throws. Quoted and bare values
                    // stay strings, and only $true/$false become bool.
                    foreach (KeyValuePair<string, object> field in (Dictionary<string, object>)Argument(arguments, "Values"))
                    {
                        item[field.Key] = field.Value;
                    }

                    // On an existing item this runs the list's ItemUpdated receivers, and one that
                    // cancels throws SPException, which Run prints.
                    item.Update();
                    break;
                case "invoke-webrequest":
                    // Only the path and query reach the page; host and port come through
                    // PageRequest's overrides.
                    Uri uri = new Uri((string)Argument(arguments, "Uri"));
                    StringWriter content = new StringWriter();
                    PageRequest request = new PageRequest(uri, content);
                    HttpRuntime.ProcessRequest(request);
                    // ProcessRequest can return before the page has finished, so reading content
                    // here without waiting could print a partial body.
                    request.Done.WaitOne();
                    // The status stays 200 unless the runtime reports another one through
                    // SendStatus.
                    Console.WriteLine("StatusCode : {0}", request.Status);
                    if (request.Location != null)
                    {
                        Console.WriteLine("Location   : {0}", request.Location);
                    }

                    Console.WriteLine(content);
                    break;
                default:
                    RunCmdlet(command, arguments);
                    break;
            }
        }

        /// <summary>Binds the arguments to the cmdlet's [Parameter] fields by name, as PowerShell does, runs it and prints each object it writes.</summary>
        private void RunCmdlet(string command, Dictionary<string, object> arguments)
        {
            Type type;
            if (!cmdlets.TryGetValue(command, out type))
            {
                throw new InvalidOperationException(string.Format("The term '{0}' is not recognized as the name of a cmdlet.", command));
            }

            Cmdlet cmdlet = (Cmdlet)Activator.CreateInstance(type);
            // Only public fields marked [Parameter] count as parameters; properties are not bound.
            List<FieldInfo> parameters = type.GetFields().Where(f => f.IsDefined(typeof(ParameterAttribute))).ToList();
            // Unknown names are rejected before mandatory ones are checked, and names compare
            // case-insensitively.
            string unknown = arguments.Keys.FirstOrDefault(k => !parameters.Any(p => p.Name.Equals(k, StringComparison.OrdinalIgnoreCase)));
            if (unknown != null)
            {
                throw new ArgumentException(string.Format("A parameter cannot be found that matches parameter name '{0}'.", unknown));
            }

            // ContainsKey uses the table's case-insensitive comparer, so a field named Url is
            // satisfied by -url.
            string[] missing = parameters.Where(p => p.GetCustomAttribute<ParameterAttribute>().Mandatory && !arguments.ContainsKey(p.Name)).Select(p => p.Name).ToArray();
            if (missing.Length > 0)
            {
                throw new ArgumentException("Cannot process command because of one or more missing mandatory parameters: " + string.Join(" ", missing) + ".");
            }

            foreach (FieldInfo parameter in parameters.Where(p => arguments.ContainsKey(p.Name)))
            {
                // Only an empty string is rejected. The parser never yields null, and a hashtable
                // passes this check.
                if (parameter.IsDefined(typeof(ValidateNotNullOrEmptyAttribute)) && "".Equals(arguments[parameter.Name]))
                {
                    throw new ArgumentException(string.Format("Cannot validate argument on parameter '{0}'. The argument is null or empty. Provide an argument that is not null or empty, and then try the command again.", parameter.Name));
                }

                // Example: -Count 5 on an int field converts the string "5" to 5 through
                // ConvertTo.
                parameter.SetValue(cmdlet, ConvertTo(arguments[parameter.Name], parameter.FieldType));
            }

            // Invoke returns everything the cmdlet wrote, so output is printed only after the
            // cmdlet has finished; an exception skips all of it.
            foreach (object result in cmdlet.Invoke())
            {
                Print(result);
            }
        }

        /// <summary>A value as the given type; a hashtable becomes a new instance with those properties set.</summary>
        private static object ConvertTo(object value, Type type)
        {
            // Only @{...} literals arrive as this dictionary type; every other parsed value is a
            // string or a bool.
            Dictionary<string, object> table = value as Dictionary<string, object>;
            if (table == null)
            {
                // A value that already fits, such as $true for a bool, is kept. A string goes
                // through the type's converter with the invariant culture, so "5" becomes an int
                // and "Daily" becomes an enum member of that name.
                return type.IsInstanceOfType(value) ? value : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value.ToString());
            }

            // The target type needs a public parameterless constructor.
            object instance = Activator.CreateInstance(type);
            foreach (KeyValuePair<string, object> entry in table)
            {
                // Keys match public instance properties in any case, and nested literals convert
                // recursively, so @{Name='a'; Inner=@{Count=2}} fills Inner.Count as well.
                PropertyInfo property = type.GetProperty(entry.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property == null)
                {
                    throw new ArgumentException(string.Format("The {0} property was not found for the {1} object.", entry.Key, type.Name));
                }

                property.SetValue(instance, ConvertTo(entry.Value, property.PropertyType));
            }

            return instance;
        }

        private static void Print(object value)
        {
            if (value == null)
            {
                return;
            }

            // Strings print as they are, with no property listing.
            if (value is string)
            {
                Console.WriteLine(value);
                return;
            }

            PropertyInfo[] properties = value.GetType().GetProperties();
            // Pads names to the longest one so the colons line up: with Name (4) and Schedule (8),
            // "Name" gets four spaces of padding.
            int width = properties.Max(p => p.Name.Length);
            foreach (PropertyInfo property in properties)
            {
                Console.WriteLine("{0} : {1}", property.Name.PadRight(width), property.GetValue(value));
            }

            // A blank line separates one printed object from the next, as PowerShell's list format
            // does.
            Console.WriteLine();
        }

        private SPFeatureDefinition Feature(Dictionary<string, object> arguments)
        {
            SPFeatureDefinition definition;
            // Identity is a name or "Part\Name", compared case-insensitively; a GUID is never
            // found, because the keys are names.
            if (!features.TryGetValue((string)Argument(arguments, "Identity"), out definition))
            {
                throw new ArgumentException(string.Format("Failed to find an installed feature with Identity '{0}'.", arguments["Identity"]));
            }

            return definition;
        }

        private static SPFeatureCollection FeaturesAt(SPFeatureScope scope, Dictionary<string, object> arguments)
        {
            // Farm-scoped features need no Url.
            if (scope == SPFeatureScope.Farm)
            {
                return SPFarm.Local.Features;
            }

            SPSite site = new SPSite((string)Argument(arguments, "Url"));
            // Every site collection has only its root web, so Web scope activates on RootWeb;
            // CacheList, for example, ends up on the root web of the site at Url.
            return scope == SPFeatureScope.WebApplication ? site.WebApplication.Features : scope == SPFeatureScope.Site ? site.Features : site.RootWeb.Features;
        }

        private static object Argument(Dictionary<string, object> arguments, string name)
        {
            if (!arguments.ContainsKey(name))
            {
                throw new ArgumentException("Cannot process command because of one or more missing mandatory parameters: " + name + ".");
            }

            return arguments[name];
        }

        private void Install(string part, string name, SPFeatureScope scope, Guid id, Type receiverType, Func<SPList> listInstance)
        {
            SPFeatureDefinition definition = new SPFeatureDefinition { Id = id, Scope = scope, DisplayName = name, ReceiverType = receiverType, ListInstance = listInstance };
            SPFarm.Local.FeatureDefinitions.Add(definition);
            // A later install under the same name replaces the earlier bare-name entry; the
            // "Part\Name" key keeps each reachable.
            features[name] = definition;
            features[part + "\\" + name] = definition;
        }

        /// <summary>The example list: one item per setting of ExampleConfiguration (its value in Subject), updates handled by CacheExampleListEventReceiver.</summary>
        private static SPList ExampleGenericList()
        {
            // A new list on each activation, so its seeded values start over every time.
            SPList list = new SPList("ExampleGenericList", "Subject");
            string[,] settings = { { "ExampleConfigurationName", "An Example Value" }, { "ExampleConfigurationValue", "1" }, { "ExampleConfigurationStartDate", "2013-01-01" } };
            for (int i = 0; i < settings.GetLength(0); i++)
            {
                // New items have ID 0, so Update gives them IDs 1 to 3 in order and runs no
                // receivers while seeding.
                SPListItem item = list.Items.Add();
                item["Title"] = settings[i, 0];
                item["Subject"] = settings[i, 1];
                item.Update();
            }

            // Attached after seeding; the receiver fires only on later updates of these items,
            // such as Set-SPListItem.
            list.EventReceivers.Add(typeof(CacheExampleListEventReceiver));
            return list;
        }

        /// <summary>The command's name, its -Name value pairs into <paramref name="arguments"/>.</summary>
        private static string Parse(string line, Dictionary<string, object> arguments)
        {
            int i = 0;
            string command = Word(line, ref i, "");
            while (SkipSpaces(line, ref i, ""))
            {
                string name = Word(line, ref i, "");
                // There are no positional arguments or bare switches: every -Name takes the next
                // token as its value, so "-Force -Url x" makes "-Url" the value of Force and then
                // rejects x.
                if (!name.StartsWith("-"))
                {
                    throw new FormatException(string.Format("A positional parameter cannot be found that accepts argument '{0}'.", name));
                }

                // The leading dash is dropped, so the key is the parameter name itself.
                arguments[name.Substring(1)] = Value(line, ref i, "");
            }

            return command;
        }

        /// <summary>A 'single' or "double" quoted string, @{Name=value; ...}, $true, $false or a bare word ending at white space or one of <paramref name="stops"/>.</summary>
        private static object Value(string text, ref int i, string stops)
        {
            if (!SkipSpaces(text, ref i, ""))
            {
                throw new FormatException("Missing an argument for the parameter.");
            }

            if (text[i] == '\'' || text[i] == '"')
            {
                // No escapes: the string ends at the next matching quote, and the other kind of
                // quote is literal, so "it's" yields it's.
                int end = text.IndexOf(text[i], i + 1);
                if (end < 0)
                {
                    throw new FormatException("The string is missing the terminator: " + text[i]);
                }

                string quoted = text.Substring(i + 1, end - i - 1);
                i = end + 1;
                return quoted;
            }

            // Comparing two characters at i also works near the end of the text, where a substring
            // would throw.
            if (string.CompareOrdinal(text, i, "@{", 0, 2) == 0)
            {
                Dictionary<string, object> table = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // Skipping ';' together with white space lets entries be separated by semicolons,
                // by spaces, or by both.
                for (i += 2; SkipSpaces(text, ref i, ";") && text[i] != '}';)
                {
                    string key = Word(text, ref i, "=");
                    // Keys end at '=' or white space; i++ consumes the '=' so the value parse
                    // starts after it.
                    if (!SkipSpaces(text, ref i, "") || text[i++] != '=')
                    {
                        throw new FormatException("Missing '=' operator after key in hash literal.");
                    }

                    // Values stop at ';' and '}' as well, so @{A=1;B=2} splits into two entries,
                    // and nested literals recurse.
                    table[key] = Value(text, ref i, ";}");
                }

                // The loop ends either on '}', which this step consumes, or at the end of the
                // text, which means the literal was never closed.
                if (i++ >= text.Length)
                {
                    throw new FormatException("Missing closing '}' in hash literal.");
                }

                return table;
            }

            string word = Word(text, ref i, stops);
            // $true and $false match in any case; any other word, such as 5, stays a string for
            // ConvertTo.
            return word.Equals("$true", StringComparison.OrdinalIgnoreCase) ? true : word.Equals("$false", StringComparison.OrdinalIgnoreCase) ? (object)false : word;
        }

        private static string Word(string text, ref int i, string stops)
        {
            SkipSpaces(text, ref i, "");
            int start = i;
            // Can return an empty string when i already sits on a stop character.
            while (i < text.Length && !char.IsWhiteSpace(text[i]) && stops.IndexOf(text[i]) < 0)
            {
                i++;
            }

            return text.Substring(start, i - start);
        }

        /// <summary>Skips white space and the given separators; false at the end of the text.</summary>
        private static bool SkipSpaces(string text, ref int i, string separators)
        {
            while (i < text.Length && (char.IsWhiteSpace(text[i]) || separators.IndexOf(text[i]) >= 0))
            {
                i++;
            }

            return i < text.Length;
        }

        /// <summary>A request for a page of the web application, as a browser at that URL makes it; a query string may carry postback fields.</summary>
        private class PageRequest : SimpleWorkerRequest
        {
            private readonly Uri uri;

            /// <summary>
            /// SimpleWorkerRequest takes the page path without its leading slash and the query
            /// without '?', relative to the application root "/".
            /// </summary>
            public PageRequest(Uri uri, TextWriter output) : base(uri.AbsolutePath.TrimStart('/'), uri.Query.TrimStart('?'), output)
            {
                this.uri = uri;
                Done = new ManualResetEvent(false);
                // The initial value the response reports when SendStatus is never called.
                Status = 200;
            }

            public ManualResetEvent Done { get; private set; }

            public int Status { get; private set; }

            public string Location { get; private set; }

            /// <summary>
            /// The full path lets the runtime map the URL onto the application at "/" and its
            /// pages.
            /// </summary>
            public override string GetUriPath()
            {
                return uri.AbsolutePath;
            }

            public override string GetFilePath()
            {
                return uri.AbsolutePath;
            }

            public override string GetPathInfo()
            {
                return string.Empty;
            }

            /// <summary>
            /// Host and port come from the requested URI, so Request.Url inside the page matches
            /// the URL typed and SPContext finds the site collection by it.
            /// </summary>
            public override string GetServerName()
            {
                return uri.Host;
            }

            public override int GetLocalPort()
            {
                return uri.Port;
            }

            public override void SendStatus(int statusCode, string statusDescription)
            {
                Status = statusCode;
            }

            public override void SendKnownResponseHeader(int index, string value)
            {
                // Only the Location header is kept, so a redirect can be reported; every other
                // header is dropped.
                if (index == HeaderLocation)
                {
                    Location = value;
                }
            }

            /// <summary>
            /// Lets Execute stop waiting and print the collected response.
            /// </summary>
            public override void EndOfRequest()
            {
                Done.Set();
            }
        }
    }
}
