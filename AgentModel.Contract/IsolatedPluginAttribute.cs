namespace AgentModel.Contract;

/// <summary>
/// Puts the plug-in assembly into the plug-in load context of the given name. The host reads the
/// name from the assembly's metadata, without loading the assembly first.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class IsolatedPluginAttribute : Attribute
{
    /// <param name="name">The name of the plug-in load context.</param>
    public IsolatedPluginAttribute(string name)
    {
    }
}
