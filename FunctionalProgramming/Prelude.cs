namespace FunctionalProgramming;

/// <summary>
/// Constructors of options, meant for <c>using static</c>.
/// </summary>
public static class Prelude
{
    /// <summary>An option holding the value (empty for null).</summary>
    public static Option<T> Some<T>(T value) => new(value);

    /// <summary>An empty option of any type.</summary>
    public static OptionNone None => default;
}
