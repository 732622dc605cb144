using AgentModel.Contract;

namespace CompositionRoot
{
	/// <summary>
	/// The program's log agent: writes each message, formatted with its arguments, as one line to
	/// standard output.
	/// </summary>
	internal class ConsoleLogAgent : ISyncAgent<LogMessage>
	{
		/// <inheritdoc />
		public void Post(LogMessage message) => Console.WriteLine(message.Format, message.Args);
	}
}
