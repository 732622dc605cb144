namespace AgentModel.Contract;

/// <summary>
/// The plug-in contract: a plug-in's composition root derives directly from this class, and the host
/// binds it into its container as a singleton.
/// </summary>
public abstract class PluginCompositionRoot;
