/*
 * Names the possible outcomes of deciding what to do with a joining client.
 */
namespace Server
{
	internal enum JoinDecisionKind
	{
		Ignore,
		Dispatcher,
		AiHost,
		Operator,
		VersionRejected,
		Refused
	}
}

namespace Server.Multiplayer
{
	internal partial class Server
	{
	}
}
