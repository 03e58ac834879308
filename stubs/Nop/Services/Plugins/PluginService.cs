// Stand-in for nopCommerce's Nop.Services.Plugins, written from the plug-in's calls and the host's needs.
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Data;
using Nop.Data.Migrations;

namespace Nop.Services.Plugins
{
    public partial interface IPlugin
    {
        string GetConfigurationPageUrl();

        PluginDescriptor PluginDescriptor { get; set; }

        Task InstallAsync();

        Task UninstallAsync();

        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    public abstract partial class BasePlugin : IPlugin
    {
        public virtual string GetConfigurationPageUrl() => null;

        public virtual PluginDescriptor PluginDescriptor { get; set; }

        public virtual Task InstallAsync() => Task.CompletedTask;

        public virtual Task UninstallAsync() => Task.CompletedTask;

        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }

    public enum LoadPluginsMode
    {
        InstalledOnly = 0,
        NotInstalledOnly = 10,
        All = 20
    }

    /// <summary>A plug-in as its plugin.json describes it, with its assembly and plug-in class.</summary>
    public partial class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
        public string Group { get; set; }
        public string Version { get; set; }

        [JsonPropertyName("FileName")]
        public string AssemblyFileName { get; set; }

        [JsonIgnore]
        public Assembly ReferencedAssembly { get; set; }

        [JsonIgnore]
        public Type PluginType { get; set; }

        [JsonIgnore]
        public bool Installed { get; set; }
    }

    /// <summary>A plug-in installed in this store's database, with the version it was installed or updated to.</summary>
    public partial class InstalledPlugin : BaseEntity
    {
        public string SystemName { get; set; }
        public string Version { get; set; }
    }

    /// <summary>The plug-ins found at start-up: the assemblies named by Plugins/*/plugin.json under the application's folder.</summary>
    public partial class PluginsInfo
    {
        protected static readonly ConcurrentDictionary<string, bool> _probedFolders = new();

        public PluginsInfo(IList<PluginDescriptor> pluginDescriptors)
        {
            PluginDescriptors = pluginDescriptors;
        }

        public IList<PluginDescriptor> PluginDescriptors { get; }

        public IEnumerable<Assembly> Assemblies => PluginDescriptors.Select(descriptor => descriptor.ReferencedAssembly).Distinct();

        /// <summary>Reads every Plugins/*/plugin.json and loads the assembly it names (already loaded, from the application, or from the plug-in's folder).</summary>
        public static PluginsInfo Load(string baseDirectory)
        {
            var pluginsDirectory = Path.Combine(baseDirectory, "Plugins");
            var descriptors = new List<PluginDescriptor>();
            if (!System.IO.Directory.Exists(pluginsDirectory))
                return new PluginsInfo(descriptors);

            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
            foreach (var file in System.IO.Directory.GetFiles(pluginsDirectory, "plugin.json", SearchOption.AllDirectories).Order())
            {
                var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(file), options);
                var folder = Path.GetDirectoryName(file);
                if (_probedFolders.TryAdd(folder, true))
                    AssemblyLoadContext.Default.Resolving += (context, name) => File.Exists(Path.Combine(folder, name.Name + ".dll"))
                        ? context.LoadFromAssemblyPath(Path.Combine(folder, name.Name + ".dll"))
                        : null;

                descriptor.ReferencedAssembly = LoadAssembly(folder, descriptor.AssemblyFileName);
                descriptor.PluginType = descriptor.ReferencedAssembly.GetTypes().FirstOrDefault(type => typeof(IPlugin).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract)
                    ?? throw new InvalidOperationException($"The plug-in {descriptor.SystemName} has no class implementing IPlugin.");
                descriptors.Add(descriptor);
            }

            return new PluginsInfo(descriptors);
        }

        protected static Assembly LoadAssembly(string folder, string fileName)
        {
            var name = Path.GetFileNameWithoutExtension(fileName);
            var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == name);
            if (loaded != null)
                return loaded;

            try
            {
                return Assembly.Load(new AssemblyName(name));
            }
            catch (FileNotFoundException)
            {
                return AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.Combine(folder, fileName));
            }
        }
    }

    public partial interface IPluginService
    {
        Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin;

        Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin;

        /// <summary>Instances of the plug-ins, their PluginDescriptor set.</summary>
        Task<IList<TPlugin>> GetPluginsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin;

        /// <summary>Applies the plug-in's Installation migrations, runs its InstallAsync and marks it installed.</summary>
        Task InstallPluginAsync(PluginDescriptor pluginDescriptor);

        /// <summary>Runs the plug-in's UninstallAsync, reverts its migrations and marks it uninstalled.</summary>
        Task UninstallPluginAsync(PluginDescriptor pluginDescriptor);

        /// <summary>Applies the plug-in's Update migrations, runs its UpdateAsync from the installed version and records the new one.</summary>
        Task UpdatePluginAsync(PluginDescriptor pluginDescriptor);

        /// <summary>Installs every plug-in not installed yet (first start).</summary>
        Task InstallPluginsAsync();

        /// <summary>Updates every installed plug-in whose plugin.json version is newer than the installed one.</summary>
        Task UpdatePluginsAsync();
    }

    public partial class PluginService : IPluginService
    {
        protected readonly IMigrationManager _migrationManager;
        /// <summary>
        /// Installed plug-ins and their versions are rows of a database table here. nopCommerce
        /// keeps that list in App_Data/plugins.json instead.
        /// </summary>
        protected readonly IRepository<InstalledPlugin> _installedPluginRepository;
        protected readonly IServiceProvider _serviceProvider;
        protected readonly PluginsInfo _pluginsInfo;

        public PluginService(IMigrationManager migrationManager,
            IRepository<InstalledPlugin> installedPluginRepository,
            IServiceProvider serviceProvider,
            PluginsInfo pluginsInfo)
        {
            _migrationManager = migrationManager;
            _installedPluginRepository = installedPluginRepository;
            _serviceProvider = serviceProvider;
            _pluginsInfo = pluginsInfo;
        }

        protected virtual async Task<InstalledPlugin> GetInstalledPluginAsync(string systemName) =>
            await _installedPluginRepository.Table.FirstOrDefaultAsync(plugin => plugin.SystemName == systemName);

        protected virtual TPlugin CreateInstance<TPlugin>(PluginDescriptor pluginDescriptor) where TPlugin : class, IPlugin
        {
            var plugin = (TPlugin)ActivatorUtilities.CreateInstance(_serviceProvider, pluginDescriptor.PluginType);
            plugin.PluginDescriptor = pluginDescriptor;
            return plugin;
        }

        /// <summary>Whether the version in plugin.json is newer than the installed one (when either is no version number: whether they differ).</summary>
        protected static bool IsNewer(string version, string installedVersion) =>
            System.Version.TryParse(version, out var target) && System.Version.TryParse(installedVersion, out var current)
                ? target > current
                : !string.Equals(version, installedVersion, StringComparison.Ordinal);

        /// <summary>
        /// Only the plug-in type and install state filter the list here. nopCommerce's method also
        /// takes customer, store, group and friendly-name filters.
        /// </summary>
        public virtual async Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin
        {
            var installed = (await _installedPluginRepository.GetAllAsync()).Select(plugin => plugin.SystemName).ToHashSet();
            foreach (var descriptor in _pluginsInfo.PluginDescriptors)
                descriptor.Installed = installed.Contains(descriptor.SystemName);

            return _pluginsInfo.PluginDescriptors
                .Where(descriptor => typeof(TPlugin).IsAssignableFrom(descriptor.PluginType))
                .Where(descriptor => loadMode == LoadPluginsMode.All || descriptor.Installed == (loadMode == LoadPluginsMode.InstalledOnly))
                .ToList();
        }

        public virtual async Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin =>
            (await GetPluginDescriptorsAsync<TPlugin>(loadMode)).FirstOrDefault(descriptor => descriptor.SystemName.Equals(systemName, StringComparison.InvariantCultureIgnoreCase));

        public virtual async Task<IList<TPlugin>> GetPluginsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin =>
            (await GetPluginDescriptorsAsync<TPlugin>(loadMode)).Select(CreateInstance<TPlugin>).ToList();

        /// <summary>
        /// Installs at once, during the call. nopCommerce instead marks the plug-in in
        /// App_Data/plugins.json and installs it on the next application start.
        /// </summary>
        public virtual async Task InstallPluginAsync(PluginDescriptor pluginDescriptor)
        {
            if (await GetInstalledPluginAsync(pluginDescriptor.SystemName) != null)
                return;

            _migrationManager.ApplyUpMigrations(pluginDescriptor.ReferencedAssembly, MigrationProcessType.Installation);
            await CreateInstance<IPlugin>(pluginDescriptor).InstallAsync();
            await _installedPluginRepository.InsertAsync(new InstalledPlugin { SystemName = pluginDescriptor.SystemName, Version = pluginDescriptor.Version });
            pluginDescriptor.Installed = true;
        }

        public virtual async Task UninstallPluginAsync(PluginDescriptor pluginDescriptor)
        {
            var installedPlugin = await GetInstalledPluginAsync(pluginDescriptor.SystemName);
            if (installedPlugin == null)
                return;

            await CreateInstance<IPlugin>(pluginDescriptor).UninstallAsync();
            _migrationManager.ApplyDownMigrations(pluginDescriptor.ReferencedAssembly);
            await _installedPluginRepository.DeleteAsync(installedPlugin);
            pluginDescriptor.Installed = false;
        }

        public virtual async Task UpdatePluginAsync(PluginDescriptor pluginDescriptor)
        {
            var installedPlugin = await GetInstalledPluginAsync(pluginDescriptor.SystemName);
            if (installedPlugin == null || !IsNewer(pluginDescriptor.Version, installedPlugin.Version))
                return;

            _migrationManager.ApplyUpMigrations(pluginDescriptor.ReferencedAssembly, MigrationProcessType.Update);
            await CreateInstance<IPlugin>(pluginDescriptor).UpdateAsync(installedPlugin.Version, pluginDescriptor.Version);
            installedPlugin.Version = pluginDescriptor.Version;
            await _installedPluginRepository.UpdateAsync(installedPlugin);
        }

        public virtual async Task InstallPluginsAsync()
        {
            foreach (var descriptor in await GetPluginDescriptorsAsync<IPlugin>(LoadPluginsMode.NotInstalledOnly))
                await InstallPluginAsync(descriptor);
        }

        public virtual async Task UpdatePluginsAsync()
        {
            foreach (var descriptor in await GetPluginDescriptorsAsync<IPlugin>())
                await UpdatePluginAsync(descriptor);
        }
    }
}

namespace Nop.Services.Common
{
    /// <summary>A plug-in of the Misc group.</summary>
    public partial interface IMiscPlugin : Nop.Services.Plugins.IPlugin
    {
    }
}
