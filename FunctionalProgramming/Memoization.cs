using System.Collections.Concurrent;

namespace FunctionalProgramming;

/// <summary>
/// Caching of function results.
/// </summary>
public static class Memoization
{
    /// <summary>
    /// Returns a function that computes each argument's result once and then serves it from a cache;
    /// safe to call from several threads.
    /// </summary>
    public static Func<A, R> Memoize<A, R>(Func<A, R> function) where A : notnull
    {
        var cache = new ConcurrentDictionary<A, Lazy<R>>();
        return argument => cache.GetOrAdd(argument, key => new Lazy<R>(() => function(key))).Value;
    }
}
