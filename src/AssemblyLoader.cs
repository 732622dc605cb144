using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using AgentModel.Contract;
using FunctionalProgramming;
using Ninject;
using Ninject.Extensions.Conventions;
using static FunctionalProgramming.Prelude;

namespace CompositionRoot
{
	/// <summary>
	/// Loads assemblies from a plugin directory and controls plugin binding logic.
	/// Handles dynamic registration of plugin assemblies into the IoC container,
	/// deduplication of UI assemblies, and context isolation for plugin execution.
	/// </summary>
	internal class AssemblyLoader
	{
		/// <summary>
		/// Rules identifying contract assemblies that are shared with the host.
		/// </summary>
		private static readonly FList<(MatchType Type, string Value)> ContractAssemblyRules = FList.CreateRange(
			(MatchType.EndsWith, ".Messages"),
			(MatchType.Equals, "AgentModel.Contract"),
			(MatchType.Equals, "EditorModule.MessageSystem"),
			(MatchType.Equals, "UniformResourceName"),
			(MatchType.Equals, "Alta.Themes")
		);

		/// <summary>
		/// Rule-based configuration used to identify UI assemblies to be deduplicated.
		/// This includes Avalonia, Dock, ReactiveUI, SkiaSharp, and related infrastructure.
		/// </summary>
		private static readonly FList<(MatchType Type, string Value)> UiAssemblyRules = FList.CreateRange(
			(MatchType.StartsWith, "Avalonia"),
			(MatchType.Contains, "Controls"),
			(MatchType.StartsWith, "Dock"),
			(MatchType.StartsWith, "CommunityToolkit"),
			(MatchType.Contains, "Themes"),
			(MatchType.Contains, "TextMate"),
			(MatchType.Contains, "SkiaSharp"),
			(MatchType.Contains, "Svg"),
			(MatchType.StartsWith, "System.Reactive"),
			(MatchType.StartsWith, "MicroCom.Runtime"),
			(MatchType.StartsWith, "ReactiveUI"),
			(MatchType.Contains, "Xaml"),
			(MatchType.Contains, "Css")
		);

		/// <summary>
		/// Cache for plugin load contexts indexed by context name.
		/// Ensures plugin isolation across multiple assembly loads.
		/// </summary>
		private readonly Dictionary<string, PluginLoadContext> _loadedContexts = new();


		/// <summary>
		/// Cache of UI assemblies discovered across all plugins.
		/// Used to detect conflicts and avoid duplicate loading.
		/// Key: assembly name, Value: version and path to the DLL.
		/// </summary>
		private readonly Dictionary<string, (Version Version, string Path)> _uiAssemblies = new();


		/// <summary>
		/// Subscribes for the lifetime of the app domain; every loader instance adds its own
		/// handler.
		/// </summary>
		public AssemblyLoader()
		{
			// Resolve assemblies registered as UI assemblies from their recorded path,
			// so that they are shared instead of being loaded per plugin.
			AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
			{
				// The requested version, culture and key are dropped; only the simple name is used
				// to pick the recorded path.
				var assemblyName = new AssemblyName(args.Name);

				// Only names recorded in _uiAssemblies are resolved here; returning null lets
				// other handlers or the default probing continue. The handler reads the dictionary
				// as it is at resolution time, so entries added after this subscription are still
				// seen.
				if (!_uiAssemblies.TryGetValue(assemblyName.Name, out var existing))
					return null;

				// Loads in the Default context — shared with the host,
				// not isolated in the plugin context
				return Assembly.LoadFrom(existing.Path);
			};
		}

		/// <summary>
		/// Loads plugin assemblies from a directory and binds them into the IoC container.
		/// Processes all DLLs in the directory, identifies plugin assemblies by detecting
		/// a CompositionRoot implementation (explicit, non-abstract, non-generic), optionally
		/// isolates them into a plugin load context, registers all inherited types as singletons,
		/// and deduplicates UI assemblies, preferring those with larger versions.
		/// </summary>
		/// <typeparam name="T">
		/// The plugin contract type used to locate the implementation and bind plugin types.
		/// </typeparam>
		/// <param name="kernel">IoC container used to bind resolved plugin types.</param>
		/// <param name="folderName">Path to the plugin directory.</param>
		/// <param name="logAgent">
		/// Logging agent used for UI duplication diagnostics.
		/// </param>
		internal void BindPlugins<T>(IKernel kernel, string folderName, ISyncAgent<LogMessage> logAgent) =>
			Some(Unit.Default)
				.Where(_ => Directory.Exists(folderName))
				.Map(_ => Directory.EnumerateFiles(folderName, "*.dll", SearchOption.AllDirectories))
				.Tap(dllFiles =>
				{
					// Each file is handled in order, and a plugin that appears before a UI library
					// in the enumeration is loaded before that library is recorded in
					// _uiAssemblies.
					dllFiles.ForEach(dll =>
					{
						Some(Unit.Default)
							.Tap(_ =>
							{
								// The stream stays open only while the metadata is inspected;
								// loading later reopens the file by path.
								using var stream = File.OpenRead(dll);
								using var reader = new PEReader(stream);

								// Load only assemblies
								Some(Unit.Default)
									.Where(_ => reader.HasMetadata)
									.Tap(_ => LoadAssemblyIfRoot<T>(dll, reader, kernel, logAgent));
							});
					});
				});

		/// <summary>
		/// Attempts to load an assembly and register it as a plugin assembly if it contains the root type.
		/// Detects composition root, loads isolated plugin either within a context or as a regular assembly;
		/// otherwise analyzes the assembly as a UI assembly for deduplication.
		/// </summary>
		/// <typeparam name="T">Plugin contract type to search for as base class or interface.</typeparam>
		/// <param name="dll">Path to the DLL file being evaluated.</param>
		/// <param name="reader">PE reader for extracting metadata without loading the assembly first.</param>
		/// <param name="kernel">IoC container for binding plugins.</param>
		/// <param name="logAgent">
		/// Logging agent used for UI duplication diagnostics.
		/// </param>
		private void LoadAssemblyIfRoot<T>(string dll, PEReader reader, IKernel kernel, ISyncAgent<LogMessage> logAgent) =>
			Some(Unit.Default)
				.Where(_ => IsCompositionRoot<T>(reader))
				.Match(
					_ =>
					{
						// An IsolatedPlugin attribute puts the plugin into a named
						// PluginLoadContext; plugins naming the same context share one instance,
						// created on first use and cached. Without the attribute the plugin is
						// loaded with LoadFrom into the default context.
						GetIsolatedPluginValue(reader)
							.Match(
								contextName => Some(Path.GetFullPath(dll))
									.Bind(fullFileName => _loadedContexts.GetValueOrNone(contextName)
										.OrElse(() => Some(new PluginLoadContext(contextName, (name) => _uiAssemblies.GetValueOrDefault(name).Path, logAgent))
											.Tap(context => _loadedContexts.Add(contextName, context))
										)
										.Tap(context => context.AddAssembly(fullFileName))
										.Map(context => context.LoadFromAssemblyPath(fullFileName))
										.Tap(_ => logAgent.Post(new LogMessage(Properties.Resources.Log_LoadAssemblyToPluginContext, dll, contextName)))
									)
									.Tap(assembly => BindPluginAssembly<T>(assembly, kernel)),
								() => Some(Assembly.LoadFrom(dll))
									.Tap(assembly => BindPluginAssembly<T>(assembly, kernel))
							);
					},
					() =>
					{
						// Only non-plugin libraries reach here. Contract assemblies are excluded
						// first so they are never recorded for shared resolution, even when their
						// names would also match a UI rule (for example a name ending in
						// ".Messages" that contains "Controls").
						ReadAssemblyNameFromFile(reader)
							.Where(assemblyName => !IsContractAssembly(assemblyName.Name!))
							.Where(assemblyName => IsPathContainsUi(dll) || IsUiAssembly(assemblyName))
							.Tap(assemblyName => _uiAssemblies.GetValueOrNone(assemblyName.Name!)	
								.IfNone(() => { _uiAssemblies[assemblyName.Name!] = (assemblyName.Version!, dll); })
								.Where(existing => existing.Version != assemblyName.Version)
								.Tap(existing =>
								{
									// Equal versions are filtered out above, so the first copy
									// found wins ties. Which copy that is depends on file
									// enumeration order. An older copy is logged, not recorded.
									if (existing.Version < assemblyName.Version)
										_uiAssemblies[assemblyName.Name!] = (assemblyName.Version!, dll);
									// A newer copy always replaces the recorded one; the
									// major-version check only selects which log message is
									// written, so a major mismatch is reported but does not block
									// the replacement.
									if (existing.Version.Major != assemblyName.Version!.Major)
										logAgent.Post(new LogMessage(Properties.Resources.Log_DifferentMajorVersionsOfUiAssembly, assemblyName.Name, existing.Version, assemblyName.Version, existing.Path, dll));
									else
										logAgent.Post(new LogMessage(Properties.Resources.Log_DifferentVersionsOfUiAssembly, assemblyName.Name, existing.Version, assemblyName.Version, existing.Path, dll));
								})
							);
					}
				);

		/// <summary>
		/// Determines if a given assembly name is a contract assembly that must be shared with the host.
		/// </summary>
		/// <param name="assemblyName">The name of the assembly to evaluate.</param>
		/// <returns>True if the assembly is a shared contract, otherwise false.</returns>
		internal static bool IsContractAssembly(string assemblyName) =>
			CheckAssemblyName(assemblyName, ContractAssemblyRules);

		/// <summary>
		/// Registers T-derived types found in a plugin assembly as singletons.
		/// Uses conventions to bind all classes assignable to T as their base classes.
		/// </summary>
		private static void BindPluginAssembly<T>(Assembly asm, IKernel kernel) =>
			kernel.Bind(x => x
				.From(asm)
				.SelectAllClasses()
				.InheritedFrom<T>()
				.BindAllBaseClasses()
				.Configure(s => s.InSingletonScope())
			);

		/// <summary>
		/// Reads assembly metadata from a PE file, extracting the assembly name, version, culture and public key.
		/// </summary>
		private static Option<AssemblyName> ReadAssemblyNameFromFile(PEReader peReader) =>
			peReader.GetMetadataReader().AsOption()
			.Bind(reader =>
				Some(reader.GetAssemblyDefinition())
				.Map(def => (def, name: reader.GetString(def.Name), version: def.Version, culture: def.Culture.IsNil ? null : reader.GetString(def.Culture)))
				.Map(tuple => (tuple.def, tuple.name, tuple.version, tuple.culture, asmName: new AssemblyName(tuple.name) { Version = tuple.version, CultureName = tuple.culture }))
				.If(tuple => !tuple.def.PublicKey.IsNil, tuple =>
				{
					// Only the public key is copied when present; a public key token is not read.
					reader.GetBlobBytes(tuple.def.PublicKey).AsOption().Tap(tuple.asmName.SetPublicKey);
				})
			)
			.Map(tuple => tuple.asmName);

		/// <summary>
		/// Determines whether an assembly is considered a composition root for plugin type T.
		/// A composition root is an explicit type that derives from T, is non-abstract, and is non-generic.
		/// </summary>
		/// <typeparam name="T">The base contract type for plugin implementations.</typeparam>
		private static bool IsCompositionRoot<T>(PEReader peReader)
		{
			// Only metadata is inspected, so the candidate assembly is not loaded unless it
			// qualifies.
			var reader = peReader.GetMetadataReader();
			// Compared case-insensitively by namespace and name only, so a same-named type from
			// another assembly also matches. A nested T cannot match, because GetFullTypeName
			// omits the declaring type.
			var target = typeof(T).FullName!;

			// True when any top-level, non-abstract, non-generic class derives directly from T.
			// Deeper inheritance chains are not detected because only the immediate base type name
			// is compared.
			return reader.TypeDefinitions
				.Select(reader.GetTypeDefinition)
				.Any(td =>
					// Must not be abstract
					!td.Attributes.HasFlag(TypeAttributes.Abstract) &&
					// Required to distinguish from non-class types, e.g. interface
					(td.Attributes & TypeAttributes.ClassSemanticsMask) != TypeAttributes.ClassSemanticsMask &&
					// Nested classes cannot participate in plugin discovery
					!td.IsNested &&
					// Generic types are not allowed, since DI cannot construct them directly
					td.GetGenericParameters().Count == 0 &&
					// Must declare a base type
					!td.BaseType.IsNil &&
					// Base type must exactly match the contract type name
					string.Equals(GetFullTypeName(reader, td.BaseType), target, StringComparison.OrdinalIgnoreCase)
				);
		}

		/// <summary>
		/// Resolves a fully-qualified type name from an EntityHandle in MetadataReader.
		/// Handles TypeReference and TypeDefinition handles, returning namespace.name format.
		/// </summary>
		private static string GetFullTypeName(MetadataReader reader, EntityHandle handle) =>
		handle.Kind switch
		{
			HandleKind.TypeReference =>
				$"{reader.GetString(reader.GetTypeReference((TypeReferenceHandle)handle).Namespace)}.{reader.GetString(reader.GetTypeReference((TypeReferenceHandle)handle).Name)}",
			HandleKind.TypeDefinition =>
				$"{reader.GetString(reader.GetTypeDefinition((TypeDefinitionHandle)handle).Namespace)}.{reader.GetString(reader.GetTypeDefinition((TypeDefinitionHandle)handle).Name)}",
			HandleKind.TypeSpecification =>
				"<generic/type spec>",
			_ =>
				"<unknown>"
		};

		/// <summary>
		/// Extracts an IsolatedPluginAttribute context name from an assembly's custom attributes, if present.
		/// </summary>
		private static Option<string> GetIsolatedPluginValue(PEReader peReader)
		{
			// GetAssemblyDefinition requires an assembly manifest; a module without one is not
			// handled here.
			var reader = peReader.GetMetadataReader();
			var assemblyDefinition = reader.GetAssemblyDefinition();
			foreach (var cattrHandle in assemblyDefinition.GetCustomAttributes())
			{
				var cattr = reader.GetCustomAttribute(cattrHandle);

				// Resolve attribute type name from AttributeConstructor -> MethodDefinition -> TypeDefinition
				var attrTypeName = cattr.Constructor.Kind switch
				{
					HandleKind.MethodDefinition =>
						reader.GetString(
							reader.GetTypeDefinition(
								reader.GetMethodDefinition((MethodDefinitionHandle)cattr.Constructor)
								  .GetDeclaringType()).Name),
					HandleKind.MemberReference =>
						reader.GetString(
							reader.GetTypeReference(
								(TypeReferenceHandle)reader.GetMemberReference((MemberReferenceHandle)cattr.Constructor)
									.Parent).Name),
					_ => null
				};

				// The attribute is matched by simple type name only, ignoring namespace, and both
				// the short and the suffixed spelling are accepted. Only the first matching
				// attribute is decoded; later ones are never read.
				if (attrTypeName is not ("IsolatedPluginAttribute" or "IsolatedPluginAttributeAttribute"))
					continue;

				// Decode the string argument: prolog, string
				var blobReader = reader.GetBlobReader(cattr.Value);
				return DecodeStringConstructorArgument(ref blobReader);
			}

			// No matching attribute means the plugin is loaded without a separate context.
			return None;
		}

		/// <summary>
		/// Decodes the string constructor argument from CustomAttribute blob.
		/// First argument is IsolatedPlugin("mytag").
		/// </summary>
		private static Option<string> DecodeStringConstructorArgument(ref BlobReader blobReader)
		{
			// Fewer than two bytes cannot even hold the prolog, so there is no argument to read.
			if (blobReader.Length < 2)
				return None;

			// A custom attribute blob starts with a two-byte prolog before the fixed arguments, so
			// it is skipped here; the first fixed argument is then read as a serialized string,
			// which can be null.
			_ = blobReader.ReadUInt16();

			return blobReader.ReadSerializedString();
		}

		/// <summary>
		/// Determines if an assembly name matches known UI plugin assemblies.
		/// </summary>
		/// <param name="assemblyName">Assembly name to evaluate.</param>
		private static bool IsUiAssembly(AssemblyName assemblyName) =>
			CheckAssemblyName(assemblyName.Name!, UiAssemblyRules);

		/// <summary>
		/// Determines whether the given file path contains the "uilibs" folder (case-insensitive),
		/// indicating it belongs to the host application's bundled UI library set rather than
		/// a specific plugin folder.
		/// </summary>
		private static bool IsPathContainsUi(string path) =>
			path.Contains("uilibs", StringComparison.OrdinalIgnoreCase);

		/// <summary>
		/// Evaluates an assembly name against a set of match rules.
		/// Supports exact match, prefix match, suffix match, and substring containment.
		/// </summary>
		/// <param name="assemblyName">The name of the assembly to evaluate.</param>
		/// <param name="rules">The list of match rules to evaluate against.</param>
		/// <returns>True if the assembly name matches at least one rule in the list; otherwise, false.</returns>
		private static bool CheckAssemblyName(string assemblyName, FList<(MatchType Type, string Value)> rules)
		{
			// Rules are checked in order and the first match wins. With Contains rules such as
			// "Controls", any name holding that substring counts, for example "My.Controls.Extra".
			// Matching is case-sensitive.
			return rules.Any(tuple =>
				tuple.Type switch
				{
					MatchType.StartsWith => assemblyName.StartsWith(tuple.Value, StringComparison.Ordinal),
					MatchType.Contains => assemblyName.Contains(tuple.Value, StringComparison.Ordinal),
					MatchType.Equals => string.Equals(assemblyName, tuple.Value, StringComparison.Ordinal),
					MatchType.EndsWith => assemblyName.EndsWith(tuple.Value, StringComparison.Ordinal),
					_ => throw new NotSupportedException()
				}
			);
		}

		/// <summary>
		/// Defines the supported string matching strategies for assembly name evaluation.
		/// </summary>
		private enum MatchType
		{
			/// <summary>
			/// Each value needs a case in CheckAssemblyName; an unhandled value throws
			/// NotSupportedException there.
			/// </summary>
			StartsWith,
			Contains,
			Equals,
			EndsWith
		}
	}
}
