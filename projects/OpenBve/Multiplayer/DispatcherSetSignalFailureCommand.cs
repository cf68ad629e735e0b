using Multiplayer;
using Multiplayer.Data;

namespace OpenBve.Multiplayer
{
	/// <summary>The broadcast that a dispatcher failed or restored a signal face.</summary>
	internal class DispatcherSetSignalFailureCommand : ClientCommand
	{
		public DispatcherSetSignalFailureCommand(Connection connection) : base(connection)
		{
		}

		public override void Invoke(Packet packet)
		{
			SignalFailureData data = PacketParser.Init(packet).GetData<SignalFailureData>();
			if (data == null)
			{
				return;
			}
			if (Program.CurrentRoute == null || Program.CurrentRoute.Sections == null)
			{
				return;
			}
			// a section index of -1 with effect None clears every signal failure on the route
			if (data.SectionIndex == -1 && data.Effect == SignalFailureEffect.None)
			{
				Program.CurrentRoute.ClearSignalFailures();
				return;
			}
			// Any other negative index, or -1 with a real effect, is ignored, as is an index past
			// the last section.
			if (data.SectionIndex < 0 || data.SectionIndex >= Program.CurrentRoute.Sections.Length)
			{
				return;
			}
			RouteManager2.SignalManager.Section section = Program.CurrentRoute.Sections[data.SectionIndex];
			if (section == null || section.Aspects == null || section.Aspects.Length == 0)
			{
				return;
			}
			// the reset was started on the dispatcher's clock, so convert it through the shared lamp clock.
			double localResetStart = data.ResetStartedUnixMs > 0 ? RouteManager2.SignalManager.SignalLampClock.SharedAtUnixMs(data.ResetStartedUnixMs) : double.NaN;
			// The reset duration arrives in milliseconds and is passed in seconds, so 2500 becomes
			// 2.5.
			section.ApplyFailure((int)data.Effect, data.DelaySeconds, (int)data.FlickerSeverity, data.BlankTrips, localResetStart, data.ResetDurationMs / 1000.0, Program.CurrentRoute.SecondsSinceMidnight);
			// The local false aspect is cleared only when the seed changes, so repeated packets
			// keep it.
			if (section.FalseAspectSeed != data.FalseAspectSeed)
			{
				section.FalseAspectSeed = data.FalseAspectSeed;
				section.LocalFalseAspect = -1;
			}
			Program.CurrentRoute.UpdateSection(data.SectionIndex);
		}
	}
}
