// Stand-in for Ninject.Extensions.Conventions, which NuGet does not serve: only what
// CompositionRoot.AssemblyLoader calls, written from that caller and doing the binding through
// Ninject's own API.
using System.Reflection;
using Ninject.Syntax;

namespace Ninject.Extensions.Conventions;

/// <summary>
/// Binds the classes of an assembly by convention.
/// </summary>
public static class ConventionBindingExtensions
{
    /// <summary>Binds the classes that <paramref name="convention"/> selects.</summary>
    public static void Bind(this IBindingRoot root, Action<ConventionSyntax> convention) =>
        convention(new ConventionSyntax(root));
}

/// <summary>
/// The steps of a convention: the assembly, the classes it selects, and how they are bound.
/// </summary>
public sealed class ConventionSyntax
{
    private readonly IBindingRoot _root;
    private IEnumerable<Type> _types = [];
    private IReadOnlyList<IBindingWhenInNamedWithOrOnSyntax<object>> _bindings = [];

    internal ConventionSyntax(IBindingRoot root) => _root = root;

    /// <summary>Takes the types of the assembly.</summary>
    public ConventionSyntax From(Assembly assembly)
    {
        _types = assembly.GetTypes();
        return this;
    }

    /// <summary>Keeps the non-abstract classes.</summary>
    public ConventionSyntax SelectAllClasses()
    {
        _types = _types.Where(type => type.IsClass && !type.IsAbstract);
        return this;
    }

    /// <summary>Keeps the classes assignable to <typeparamref name="T"/>.</summary>
    public ConventionSyntax InheritedFrom<T>()
    {
        _types = _types.Where(type => type != typeof(T) && typeof(T).IsAssignableFrom(type));
        return this;
    }

    /// <summary>Binds each class under each of its base classes, <see cref="object"/> aside.</summary>
    public ConventionSyntax BindAllBaseClasses()
    {
        _bindings = _types
            .Select(type => _root.Bind(BaseClasses(type).ToArray()).To(type))
            .ToList();
        return this;
    }

    /// <summary>Applies the configuration to each binding.</summary>
    public void Configure(Action<IBindingWhenInNamedWithOrOnSyntax<object>> configure)
    {
        foreach (var binding in _bindings)
            configure(binding);
    }

    private static IEnumerable<Type> BaseClasses(Type type)
    {
        for (var baseType = type.BaseType; baseType != null && baseType != typeof(object); baseType = baseType.BaseType)
            yield return baseType;
    }
}
