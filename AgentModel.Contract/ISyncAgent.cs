namespace AgentModel.Contract;

/// <summary>
/// An agent that takes messages posted to it.
/// </summary>
/// <typeparam name="T">The type of the messages.</typeparam>
public interface ISyncAgent<in T>
{
    /// <summary>Hands a message to the agent.</summary>
    void Post(T message);
}
