using System.Runtime.Loader;
using AgentModel.Contract;
using CompositionRoot;
using Ninject;

// The loader comes before the kernel: new StandardKernel() loads the Ninject extensions with
// LoadFrom, and the runtime's LoadFrom resolve handler, once subscribed ahead of the loader's
// AssemblyResolve handler, would serve a plug-in's own copy of a UI library instead of the newest.
var loader = new AssemblyLoader();
var kernel = new StandardKernel();
var folder = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "plugins");

loader.BindPlugins<PluginCompositionRoot>(kernel, folder, new ConsoleLogAgent());

foreach (var plugin in kernel.GetAll<PluginCompositionRoot>())
    Console.WriteLine($"{plugin.GetType().FullName} {AssemblyLoadContext.GetLoadContext(plugin.GetType().Assembly)?.Name}");
