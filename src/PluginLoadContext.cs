/*
 * A non-collectible load context for plugins: Load returns null for contract assemblies so the
 * default context supplies them, reuses any assembly already loaded in the app domain with the
 * same full name, and otherwise asks the registered dependency resolvers for a path. Unmanaged
 * libraries are resolved through the same resolvers.
 */
using System.Reflection;
using System.Runtime.Loader;
using AgentModel.Contract;
using FunctionalProgramming;
using static FunctionalProgramming.Memoization;
using static FunctionalProgramming.Prelude;

namespace CompositionRoot;

public class PluginLoadContext : AssemblyLoadContext
{
    private readonly Func<string, Option<string>> _getUiAssemblyPath;
    private readonly ISyncAgent<LogMessage> _logAgent;
    private readonly Func<string, Assembly?> _getLoadedAssembly;
    private FList<AssemblyDependencyResolver> _resolvers = FList.Empty;

    public PluginLoadContext(string name, Func<string, Option<string>> getUiAssemblyPath, ISyncAgent<LogMessage> logAgent)
        : base(name, isCollectible: false)
    {
        // Blank or whitespace names are rejected as well as null.
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentNullException(nameof(name));
        }

        _getUiAssemblyPath = getUiAssemblyPath;
        _logAgent = logAgent;
        _getLoadedAssembly = Memoize((string assemblyName) => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().FullName == assemblyName));
    }
    
    public void AddAssembly(string assemblyPath)
    {
        // Prepending means the most recently added plugin's resolver is asked first when several
        // could resolve the same dependency.
        _resolvers = _resolvers.AddFirst(new AssemblyDependencyResolver(assemblyPath));
    }

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        return Some(Unit.Default)
            .Where(_ => !AssemblyLoader.IsContractAssembly(assemblyName.Name))
            .Match(_ =>
                _getLoadedAssembly(assemblyName.FullName)
                    .AsOption()
                    .OrElse(() =>
                        _resolvers
                            .AsEnumerable()
                            .Select(resolver => resolver.ResolveAssemblyToPath(assemblyName))
                            .FirstOrDefault(path => path != null)
                            .AsOption()
                            .Map(path =>
                            {
                                // A path from the UI lookup takes precedence and is loaded with
                                // Assembly.LoadFrom; only the resolver's path is loaded into this
                                // context and logged.
                                return _getUiAssemblyPath(assemblyName.Name)
                                    .Match(uiPath => Assembly.LoadFrom(uiPath), () => LoadFromAssemblyPath(path)
                                        .AsOption()
                                        .Tap(a => _logAgent.Post(new LogMessage(Properties.Resources.Log_LoadAssemblyToPluginContext, assemblyName, Name))).Unwrap());
                            })
                    ).Match(assembly => assembly, () => null),
                () => null);
    }

    protected override IntPtr LoadUnmanagedDll(String unmanagedDllName)
    {
        // The first resolver that returns a path wins; returning IntPtr.Zero when none does lets
        // the runtime fall back to its default probing.
        foreach (var resolver in _resolvers)
        {
            var libraryPath = resolver.ResolveUnmanagedDllToPath(unmanagedDllName);

            if (libraryPath != null)
            {
                return LoadUnmanagedDllFromPath(libraryPath);
            }
        }

        return IntPtr.Zero;
    }
}
