/*
 * Tests the plug-in loader by compiling small assemblies with Roslyn into a temporary folder,
 * running the loader on that folder with a fresh kernel, and checking what comes out. The checks
 * cover the bound singletons, the load context each plug-in type ends up in, and the messages
 * posted to a queue-backed log agent. Build writes each DLL, and Bind repeats the program's setup.
 * Each test instance gets its own folder, which Dispose deletes.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.Loader;
using AgentModel.Contract;
using CompositionRoot.Properties;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Ninject;
using Xunit;

namespace CompositionRoot.Tests
{
	/// <summary>
	/// Runs the loader's jobs on plug-ins that each test compiles into a temporary folder. The
	/// assemblies stay loaded for the whole run, so every test names its own.
	/// </summary>
	public sealed class AssemblyLoaderTests : IDisposable
	{
		/// <summary>
		/// The contract's full name goes into the generated source, so the plug-ins derive from it
		/// without a using directive.
		/// </summary>
		private const string Contract = "AgentModel.Contract.PluginCompositionRoot";

		/// <summary>
		/// The runtime's platform assembly paths are the base references for every compilation, and
		/// Build filters them by file name.
		/// </summary>
		private static readonly string[] Platform = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!).Split(Path.PathSeparator);

		private readonly string _root = Directory.CreateTempSubdirectory().FullName;
		private readonly LogAgent _log = new();

		public void Dispose() => Directory.Delete(_root, true);

		[Fact]
		public void BindsEachClassDerivingDirectlyFromTheContract_AsASingleton()
		{
			// BindLibrary does not derive from the contract, BindAbstract is abstract, and
			// BindIndirect derives only through BindPlugin. That leaves BindPlugin as the only
			// class to bind.
			var plugin = Build("sub", "BindPlugin", $"public class BindPlugin : {Contract} {{ }}");
			Build("", "BindLibrary", "public class BindLibrary { }");
			Build("", "BindAbstract", $"public abstract class BindAbstract : {Contract} {{ }}");
			Build("sub", "BindIndirect", "public class BindIndirect : BindPlugin { }", plugin);

			var kernel = Bind(_root);

			Assert.Equal("BindPlugin", Assert.Single(kernel.GetAll<PluginCompositionRoot>()).GetType().Name);
			Assert.Same(kernel.Get<PluginCompositionRoot>(), kernel.Get<PluginCompositionRoot>());
			// None of the rejected assemblies may be loaded anywhere in the process, so the loader
			// must turn them down without loading them.
			Assert.DoesNotContain(AppDomain.CurrentDomain.GetAssemblies(), assembly => assembly.GetName().Name is "BindLibrary" or "BindAbstract" or "BindIndirect");
			// A folder that does not exist gives an empty kernel, not an exception.
			Assert.Empty(Bind(Path.Combine(_root, "missing")).GetAll<PluginCompositionRoot>());
		}

		[Fact]
		public void LoadsIsolatedPluginsIntoTheContextOfTheirName_SharingWhatTheHostHolds()
		{
			// Generated plug-ins use this ToString prefix to report the name of the load context
			// that holds a given assembly.
			const string ContextOf = "public override string ToString() => System.Runtime.Loader.AssemblyLoadContext.GetLoadContext";
			string Plugin(string folder, string name, string context, string body, params string[] references) => Build(folder, name,
				$"[assembly: AgentModel.Contract.IsolatedPlugin(\"{context}\")] public class {name} : {Contract} {{ {body} }}", references);
			var dependency = Build("a1", "IsoDependency", "public static class IsoDependency { public static System.Reflection.Assembly Assembly => typeof(IsoDependency).Assembly; }");
			// Beside IsoB: an older copy of the contract, and a copy of a library the host has loaded.
			var olderContract = Build("b", "AgentModel.Contract", "[assembly: System.Reflection.AssemblyVersion(\"0.9.0.0\")] namespace AgentModel.Contract { " +
				"public abstract class PluginCompositionRoot { } public class IsolatedPluginAttribute(string name) : System.Attribute { } }");
			// This is a copy of a library the host already holds, placed beside IsoB. IsoB must
			// still get the host's copy.
			File.Copy(typeof(FunctionalProgramming.Unit).Assembly.Location, Path.Combine(_root, "b", "FunctionalProgramming.dll"));
			// These are the expected context names for IsoA1, IsoA2 and IsoB, in the name order
			// produced by the sort below.
			var contextNames = new[] { "a", "a", "b" };
			var dlls = new[]
			{
				Plugin("a1", "IsoA1", "a", $"{ContextOf}(IsoDependency.Assembly)!.Name!;", dependency),
				Plugin("a2", "IsoA2", "a", ""),
				Plugin("b", "IsoB", "b", $"{ContextOf}(typeof(FunctionalProgramming.Unit).Assembly)!.Name!;", olderContract)
			};

			var plugins = Bind(_root).GetAll<PluginCompositionRoot>().OrderBy(plugin => plugin.GetType().Name).ToList();

			var contexts = plugins.Select(plugin => AssemblyLoadContext.GetLoadContext(plugin.GetType().Assembly)).ToList();
			Assert.All(contexts, context => Assert.IsType<PluginLoadContext>(context));
			Assert.Equal(contextNames, contexts.Select(context => context!.Name));
			// The two plug-ins that declare context "a" must share one context instance, even
			// though they sit in different folders.
			Assert.Same(contexts[0], contexts[1]);
			// Each DLL path must show up in a load message, paired with its context name.
			Assert.All(dlls.Zip(contextNames), loaded => Assert.Contains(_log, message =>
				message.Format == Resources.Log_LoadAssemblyToPluginContext && Equals(message.Args[0], loaded.First) && Equals(message.Args[1], loaded.Second)));

			// IsoA1's dependency, found beside it, loads into context "a".
			Assert.Equal("a", plugins[0].ToString());
			// IsoB's copy of FunctionalProgramming resolves to the host's assembly, in the Default
			// context.
			Assert.Equal("Default", plugins[2].ToString());
			Assert.Contains(_log, message => message.Args[0] is AssemblyName { Name: "IsoDependency" } && Equals(message.Args[1], "a"));
		}

		/// <summary>
		/// The two cases are a minor difference with a shared plug-in and a major difference with
		/// an isolated plug-in that carries an older copy.
		/// </summary>
		[Theory]
		[InlineData("UiMinor", "1.0.0.0", "1.5.0.0", false)]
		[InlineData("UiMajor", "2.0.0.0", "1.0.0.0", true)]
		public void ServesTheNewestUiLibraryToEveryPlugin_AndLogsTheVersionDifference(string name, string firstFound, string foundLater, bool isolated)
		{
			string Library(string folder, string version) =>
				Build(folder, name, $"[assembly: System.Reflection.AssemblyVersion(\"{version}\")] public class {name}Library {{ }}");
			Library("uilibs", firstFound);
			Library("uilibs/later", foundLater);
			var (older, newer) = new Version(firstFound) < new Version(foundLater) ? (firstFound, foundLater) : (foundLater, firstFound);
			// An isolated plug-in carries its own older copy; the other finds none beside it.
			var ownCopy = isolated ? Library("plugin", older) : Path.Combine(_root, "uilibs", name + ".dll");
			Build("plugin", name + "Plugin", (isolated ? $"[assembly: AgentModel.Contract.IsolatedPlugin(\"{name}\")] " : "") +
				$"public class {name}Plugin : {Contract} {{ public override string ToString() => typeof({name}Library).Assembly.GetName().Version!.ToString(); }}", ownCopy);

			var plugin = Bind(_root).Get<PluginCompositionRoot>();

			// The plug-in reports the version of the library its own type resolved, which must be
			// the newer one even for the isolated copy.
			Assert.Equal(newer, plugin.ToString());
			Assert.Equal(newer, AssemblyLoadContext.Default.LoadFromAssemblyName(new AssemblyName(name)).GetName().Version!.ToString());
			// Equal majors pick the plain-difference message: for UiMinor, 1 equals 1. UiMajor's 1
			// and 2 pick the major-difference message.
			var format = new Version(older).Major == new Version(newer).Major ? Resources.Log_DifferentVersionsOfUiAssembly : Resources.Log_DifferentMajorVersionsOfUiAssembly;
			Assert.Contains(_log, message => message.Format == format && Equals(message.Args[0], name));
		}

		/// <summary>
		/// The cases expect a match for a ".Messages" suffix or the exact contract name. A plural
		/// suffix and lowercase letters do not match.
		/// </summary>
		[Theory]
		[InlineData("Editor.Messages", true)]
		[InlineData("AgentModel.Contract", true)]
		[InlineData("AgentModel.Contracts", false)]
		[InlineData("agentmodel.contract", false)]
		public void IsContractAssembly_FollowsTheContractRules(string name, bool expected) =>
			Assert.Equal(expected, AssemblyLoader.IsContractAssembly(name));

		[Fact]
		public void DoesNotRecordAContractAssemblyUnderUilibs()
		{
			Build("uilibs", "RuleControls.Messages", "public class RuleControls { }");

			Bind(_root);

			// A contract-named assembly under uilibs is not registered with the default context,
			// so loading it by name fails.
			Assert.Throws<FileNotFoundException>(() => AssemblyLoadContext.Default.LoadFromAssemblyName(new AssemblyName("RuleControls.Messages")));
		}

		/// <summary>Binds the folder's plug-ins as the program does: the loader first, then the kernel.</summary>
		private StandardKernel Bind(string folder)
		{
			var loader = new AssemblyLoader();
			var kernel = new StandardKernel();
			loader.BindPlugins<PluginCompositionRoot>(kernel, folder, _log);
			return kernel;
		}

		/// <summary>Compiles the code into the folder as an assembly of that name; returns the DLL's path.</summary>
		private string Build(string folder, string name, string code, params string[] references)
		{
			// An empty folder argument puts the DLL directly in the root.
			var path = Path.Combine(_root, folder, name + ".dll");
			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			// A reference, or the assembly itself, takes the place of the platform's assembly of that name.
			var result = CSharpCompilation.Create(name, [CSharpSyntaxTree.ParseText(code)],
					Platform.ExceptBy(references.Append(path).Select(Path.GetFileName), Path.GetFileName)
						.Concat(references)
						.Select(reference => MetadataReference.CreateFromFile(reference)),
					new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary))
				.Emit(path);
			// On failure, the assertion message lists every compiler diagnostic.
			Assert.True(result.Success, string.Join(Environment.NewLine, result.Diagnostics));
			return path;
		}

		/// <summary>Collects the messages that the loader posts.</summary>
		private sealed class LogAgent : ConcurrentQueue<LogMessage>, ISyncAgent<LogMessage>
		{
			/// <summary>
			/// Enqueue keeps the posting order, and the tests search the queue directly with
			/// Assert.Contains.
			/// </summary>
			public void Post(LogMessage message) => Enqueue(message);
		}
	}
}
