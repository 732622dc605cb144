namespace AgentModel.Contract;

/// <summary>
/// A log entry: a composite format string and the arguments that fill it.
/// </summary>
/// <param name="Format">The format, usually a resource string.</param>
/// <param name="Args">The arguments of the format.</param>
public sealed record LogMessage(string Format, params object?[] Args);
