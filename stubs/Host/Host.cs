// Stand-in for the host CMS's runtime (settings, databases, context user, log, events, DI,
// pipelines): the host cannot be had here. No security is modelled.
using Microsoft.Extensions.DependencyInjection;
using Sitecore.Abstractions;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.DependencyInjection;
using Sitecore.Events;
using Sitecore.Pipelines;
using Sitecore.Security.Accounts;
using Sitecore.Services.Core.Configuration;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Sitecore
{
    /// <summary>
    /// The web database is the context database and master the content database; the user is
    /// kept per thread and is anonymous until a UserSwitcher changes it.
    /// </summary>
    public static class Context
    {
        [ThreadStatic]
        private static User _user;

        /// <summary>
        /// Always web here; the host takes the context database from the site that handles the
        /// request.
        /// </summary>
        public static Database Database => Factory.GetDatabase("web");

        public static Database ContentDatabase => Factory.GetDatabase("master");

        public static User User
        {
            get { return _user ?? new User("extranet\\Anonymous", false); }
            internal set { _user = value; }
        }

        public static bool IsLoggedIn => User.IsAuthenticated;

        public static string GetUserName() => User.Name;
    }
}

namespace Sitecore.Configuration
{
    public static class Settings
    {
        internal static readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static string DefaultLanguage => GetSetting("DefaultLanguage", "en");

        public static string GetSetting(string name) => GetSetting(name, string.Empty);

        public static string GetSetting(string name, string defaultValue) => Values.TryGetValue(name, out var value) ? value : defaultValue;
    }

    public static class Factory
    {
        internal static readonly Dictionary<string, Database> Databases = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// An unknown name gives null here; the host's one-argument GetDatabase throws instead.
        /// </summary>
        public static Database GetDatabase(string name) => Databases.TryGetValue(name, out var database) ? database : null;

        /// <summary>
        /// Fills the databases from the content data file: templates name their fields, and each
        /// database holds a tree of items with their versions.
        /// </summary>
        internal static void Load(string file)
        {
            var root = XDocument.Load(file).Root;
            var templates = root.Elements("template").ToDictionary(template => new ID((string)template.Attribute("id")),
                template => template.Elements("field").Select(field => (new ID((string)field.Attribute("id")), (string)field.Attribute("name"))).ToList());
            foreach (var element in root.Elements("database"))
            {
                var database = new Database();
                foreach (var item in element.Elements("item"))
                {
                    database.Load(item, null, templates);
                }

                Databases[(string)element.Attribute("name")] = database;
            }
        }
    }
}

namespace Sitecore.Services.Core.Configuration
{
    public class ConfigurationDatabaseResolver
    {
        public Database ResolveConfigurationDatabase() => Factory.GetDatabase("master");
    }
}

namespace Sitecore.Diagnostics
{
    public static class Assert
    {
        public static void ArgumentNotNull(object argument, string argumentName)
        {
            if (argument == null)
            {
                throw new ArgumentNullException(argumentName);
            }
        }

        public static void IsNotNullOrEmpty(string value, string name)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new InvalidOperationException(name + " is null or empty.");
            }
        }
    }
}

namespace Sitecore.Abstractions
{
    /// <summary>
    /// Writes to the server's output, which the start script keeps in stubs/.run/site.log.
    /// </summary>
    public class BaseLog
    {
        private readonly HashSet<string> _written = new HashSet<string>();

        public virtual void Warn(string message, object owner) => Console.WriteLine($"WARN {message} ({owner?.GetType().FullName})");

        public virtual void Warn(string message, Exception exception, object owner) => Warn(message + Environment.NewLine + exception, owner);

        /// <summary>
        /// Writes a message only the first time it is given.
        /// </summary>
        public virtual void SingleWarn(string message, object owner)
        {
            lock (_written)
            {
                if (!_written.Add(message))
                {
                    return;
                }
            }

            Warn(message, owner);
        }
    }
}

namespace Sitecore.Security.Accounts
{
    public class Account
    {
        public Account(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class User : Account
    {
        public User(string name, bool isAuthenticated) : base(name)
        {
            IsAuthenticated = isAuthenticated;
        }

        public bool IsAuthenticated { get; }
    }

    /// <summary>
    /// Makes the named user the context user until disposed.
    /// </summary>
    public class UserSwitcher : IDisposable
    {
        private readonly User _previous = Context.User;

        public UserSwitcher(string userName, bool isAuthenticated)
        {
            Context.User = new User(userName, isAuthenticated);
        }

        public void Dispose()
        {
            Context.User = _previous;
        }
    }
}

namespace Sitecore.SecurityModel
{
    public class SecurityDisabler : IDisposable
    {
        /// <summary>
        /// Does nothing here; in the host a SecurityDisabler turns off item security checks until
        /// it is disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace Sitecore.Events
{
    public class SitecoreEventArgs : EventArgs
    {
        public object[] Parameters { get; set; }
    }

    public static class Event
    {
        private static readonly List<(string Name, EventHandler Handler)> Handlers = new List<(string, EventHandler)>();

        internal static void Subscribe(string name, EventHandler handler) => Handlers.Add((name, handler));

        internal static void RaiseEvent(string name, params object[] parameters)
        {
            foreach (var subscription in Handlers.Where(subscription => subscription.Name == name))
            {
                subscription.Handler(null, new SitecoreEventArgs { Parameters = parameters });
            }
        }

        public static object ExtractParameter(EventArgs args, int index) =>
            args is SitecoreEventArgs eventArgs && index < eventArgs.Parameters.Length ? eventArgs.Parameters[index] : null;
    }
}

namespace Sitecore.DependencyInjection
{
    public interface IServicesConfigurator
    {
        void Configure(IServiceCollection serviceCollection);
    }

    public static class ServiceLocator
    {
        public static IServiceProvider ServiceProvider { get; internal set; }
    }
}

namespace Sitecore.Pipelines
{
    public class PipelineArgs
    {
    }
}

namespace Sitecore.Mvc.Pipelines.Loader
{
    public abstract class InitializeRoutes
    {
        public abstract void Process(PipelineArgs args);
    }
}

namespace Sitecore.Web
{
    /// <summary>
    /// The stand-in host's start: loads App_Data/content.xml, reads the include configs named by
    /// the appSetting includeFolder, builds the container, subscribes the event handlers, runs the
    /// initialize processors and has MVC create controllers from the container.
    /// </summary>
    public class HostApplication : HttpApplication
    {
        protected void Application_Start()
        {
            var siteRoot = HttpRuntime.AppDomainAppPath;
            Factory.Load(Path.Combine(siteRoot, "App_Data", "content.xml"));
            // Only the top-level *.config files of that folder are read, and their elements are
            // taken as written: no patch attributes are applied as the host's config merging does,
            // and only settings, service configurators, event handlers and initialize processors
            // are acted on.
            var includes = Directory.GetFiles(Path.Combine(siteRoot, ConfigurationManager.AppSettings["includeFolder"]), "*.config")
                .Select(XDocument.Load).ToList();
            IEnumerable<XElement> Elements(string path) => includes.SelectMany(include => include.Root.XPathSelectElements(path));

            foreach (var setting in Elements("sitecore/settings/setting"))
            {
                Settings.Values[(string)setting.Attribute("name")] = (string)setting.Attribute("value");
            }

            var services = new ServiceCollection();
            services.AddSingleton<BaseLog>();
            services.AddSingleton<ConfigurationDatabaseResolver>();
            foreach (var configurator in Elements("sitecore/services/configurator"))
            {
                ((IServicesConfigurator)Create(configurator)).Configure(services);
            }

            var provider = services.BuildServiceProvider();
            ServiceLocator.ServiceProvider = provider;

            foreach (var handler in Elements("sitecore/events/event/handler"))
            {
                Event.Subscribe((string)handler.Parent.Attribute("name"),
                    (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), Create(handler), (string)handler.Attribute("method")));
            }

            foreach (var processor in Elements("sitecore/pipelines/initialize/processor"))
            {
                var instance = Create(processor);
                instance.GetType().GetMethod("Process").Invoke(instance, new object[] { new PipelineArgs() });
            }

            DependencyResolver.SetResolver(provider.GetService, provider.GetServices);
        }

        private static object Create(XElement element) => Activator.CreateInstance(Type.GetType((string)element.Attribute("type"), true));
    }
}
