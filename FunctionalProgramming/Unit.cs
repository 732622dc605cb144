namespace FunctionalProgramming;

/// <summary>
/// The type with a single value, used where a value is needed but none carries information.
/// </summary>
public readonly struct Unit
{
    /// <summary>The only value of <see cref="Unit"/>.</summary>
    public static readonly Unit Default = default;
}
