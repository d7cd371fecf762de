// Stand-in for PluginLoader (not served by any registry): loads plug-in assemblies from the
// plug-ins folder the client passes (one sub-folder per server host, one per plug-in, as the
// plug-in downloader lays them out) and creates every public class that implements the asked-for
// contract. A missing or empty folder loads none.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace PluginLoader
{
    public interface IPluginLoaderService
    {
        /// <summary>Loads the plug-ins of the host's folder and calls init on each new one.</summary>
        Task LoadPlugins<T>(string host, Action<T> init) where T : class;

        /// <summary>The plug-ins of the host's folder loaded so far.</summary>
        Task<IEnumerable<T>> GetPlugins<T>(string host) where T : class;
    }

    public class PluginLoaderService : IPluginLoaderService
    {
        private readonly string _folder;
        private readonly Dictionary<string, List<object>> _loaded = new();

        public PluginLoaderService(string folder) => _folder = folder;

        public Task LoadPlugins<T>(string host, Action<T> init) where T : class
        {
            var folder = Path.GetFullPath(Path.Combine(_folder, host ?? string.Empty));
            var loaded = Loaded(host);
            if (!Directory.Exists(folder))
                return Task.CompletedTask;
            foreach (var file in Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories))
            {
                Type[] types;
                try
                {
                    types = AssemblyLoadContext.Default.LoadFromAssemblyPath(file).GetExportedTypes();
                }
                catch (Exception e) when (e is BadImageFormatException or FileLoadException or ReflectionTypeLoadException)
                {
                    continue;
                }

                foreach (var type in types.Where(t => typeof(T).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
                {
                    if (loaded.Any(p => p.GetType() == type))
                        continue;
                    var plugin = (T)Activator.CreateInstance(type);
                    init?.Invoke(plugin);
                    loaded.Add(plugin);
                }
            }

            return Task.CompletedTask;
        }

        public Task<IEnumerable<T>> GetPlugins<T>(string host) where T : class =>
            Task.FromResult<IEnumerable<T>>(Loaded(host).OfType<T>().ToList());

        private List<object> Loaded(string host)
        {
            lock (_loaded)
            {
                if (!_loaded.TryGetValue(host ?? string.Empty, out var list))
                    _loaded[host ?? string.Empty] = list = new List<object>();
                return list;
            }
        }
    }
}

namespace PluginLoader.Extensions
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddPluginLoader(this IServiceCollection services, string folder) =>
            services.AddSingleton<IPluginLoaderService>(new PluginLoaderService(folder));
    }
}
