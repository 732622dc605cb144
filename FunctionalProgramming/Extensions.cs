using static FunctionalProgramming.Prelude;

namespace FunctionalProgramming;

/// <summary>
/// Extension methods bridging collections and nullable references to options.
/// </summary>
public static class Extensions
{
    /// <summary>Runs the action on each item, in order.</summary>
    public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
    {
        foreach (var item in source)
            action(item);
    }

    /// <summary>The value under the key, or an empty option.</summary>
    public static Option<V> GetValueOrNone<K, V>(this Dictionary<K, V> dictionary, K key) where K : notnull =>
        dictionary.TryGetValue(key, out var value) ? Some(value) : None;

    /// <summary>The reference as an option; null gives an empty option.</summary>
    public static Option<T> AsOption<T>(this T? value) where T : class => value;
}
