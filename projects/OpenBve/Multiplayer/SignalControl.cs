using System.Globalization;
using Multiplayer;
using Multiplayer.Data;

namespace OpenBve.Multiplayer
{
	/// <summary>Policy applied by a reporter client when a dispatcher's signal command arrives.</summary>
	internal static class SignalControl
	{
		/// <summary>The aspect index at which a section shows the commanded colour.</summary>
		internal static int AspectIndexFor(RouteManager2.SignalManager.Section section, SignalColour colour)
		{
			return section.AspectIndexForColour((int)colour);
		}

		/// <summary>
		/// The reason a player is given when their signal is held at red by an Extended Red section ahead.
		/// </summary>
		internal static string HeldReason(RouteManager2.SignalManager.Section holder)
		{
			string ahead = holder == null
				? "The signal ahead"
				: "The signal at " + holder.TrackPosition.ToString("0", CultureInfo.InvariantCulture) + " m ahead";
			return ahead + " is at Extended Red, which holds this signal at danger. Release it "
				+ "there, or set this signal to danger, turn it off, or return it to automatic.";
		}

		/// <summary>The reason a player is given when their signal is being held for a TFO's crossover protection.</summary>
		internal static string ProtectionReason(RouteManager2.SignalManager.Section section)
		{
			string requester = section?.ProtectionHeldBy;
			return "This signal is held at " + ((section != null && section.ProtectionHoldsRed) ? "danger" : "caution") +
				" for " + (string.IsNullOrEmpty(requester) ? "a TFO's crossover protection" : requester) +
				". It is given back once the TFO has cleared, or when a dispatcher releases the protection; "
				+ "until then set it to danger, turn it off, or return it to automatic.";
		}

		/// <summary>
		/// Tells a player their dispatcher command was refused by TFO protection, and sends the reason
		/// back to the dispatcher's client through the server.
		/// </summary>
		internal static void RefuseForProtection(SignalCommandData command, RouteManager2.SignalManager.Section section)
		{
			string reason = ProtectionReason(section);
			MultiplayerMessages.Show("A dispatcher's " + (command.Colour == SignalColour.Clear ? "clear" : "caution") +
				" was refused: the signal is held for crossover protection", OpenBveApi.Colors.MessageColor.Orange);
			Program.FileSystem.AppendToLogFile("multiplayer: signal section " + command.SectionIndex + " refused " +
				command.Colour + " from '" + command.DispatcherName + "': held for crossover protection (" +
				section?.ProtectionHeldBy + ")", true);
			Connection connection = Program.Connection;
			if (connection == null || connection.Data == null || !SignalAspectSender.IsReporter())
			{
				return;
			}
			connection.SendData(PacketBuilder.Init()
				.SetType(PacketType.CLIENT_SIGNAL_COMMAND_REFUSED)
				.AddData(new SignalCommandRefusedData()
				{
					SectionIndex = command.SectionIndex,
					DispatcherName = command.DispatcherName,
					Colour = command.Colour,
					Reason = reason
				}).Build());
		}

		/// <summary>
		/// The reason a player is given when a train in the approach block holds a clear or a
		/// caution off them. It is not an Extended Red, so they must not be told to release one.
		/// </summary>
		internal static string RefusalReason(SignalColour colour)
		{
			return "A train is in the block at this signal, so block protection will not let it show " +
				(colour == SignalColour.Clear ? "clear" : "caution") +
				". Set it to danger, turn it off, or return it to automatic.";
		}

		/// <summary>
		/// Tells a player their dispatcher colour was refused, and why.
		/// <paramref name="heldBy"/> is set only when the cause is an Extended Red section ahead.
		/// </summary>
		internal static void Refuse(SignalCommandData command, RouteManager2.SignalManager.Section heldBy = null)
		{
			bool heldForward = heldBy != null;
			string reason = heldForward ? HeldReason(heldBy) : RefusalReason(command.Colour);
			MultiplayerMessages.Show("A dispatcher's " + (command.Colour == SignalColour.Clear ? "clear" : "caution") +
				" was refused: " + (heldForward ? "the signal ahead is at Extended Red" : "a train is in the block"),
				OpenBveApi.Colors.MessageColor.Orange);
			Program.FileSystem.AppendToLogFile("multiplayer: signal section " + command.SectionIndex + " refused " +
				command.Colour + " from '" + command.DispatcherName + "': " + (heldForward ? "held at red by an Extended Red ahead" : "block occupied"), true);
			Connection connection = Program.Connection;
			if (connection == null || connection.Data == null || !SignalAspectSender.IsReporter())
			{
				return;
			}
			connection.SendData(PacketBuilder.Init()
				.SetType(PacketType.CLIENT_SIGNAL_COMMAND_REFUSED)
				.AddData(new SignalCommandRefusedData()
				{
					SectionIndex = command.SectionIndex,
					DispatcherName = command.DispatcherName,
					Colour = command.Colour,
					Reason = reason
				}).Build());
		}
	}
}
