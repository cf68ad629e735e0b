using System;
using Multiplayer;
using Multiplayer.Data;
using OpenBveApi;

namespace OpenBve.Multiplayer
{
	/// <summary>
	/// Reports this operator's lifecycle state and colour to the host: the state is sent whenever it changes, and the colour whenever it changes.
	/// </summary>
	internal static class MultiplayerLifecycle
	{
		/// <summary>The default operator colour — #2ECC71.</summary>
		internal const uint DefaultColour = 0x2ECC71;

		/// <summary>The smallest progress change worth its own message while the state stays the same; the end message is always sent.</summary>
		private const int ProgressReportStep = 2;

		private static readonly object Sync = new object();
		private static OperatorLifecycleState reportedState = OperatorLifecycleState.Unknown;
		private static byte reportedProgress;
		private static uint colour = DefaultColour;

		/// <summary>Fires when the host announces a reclaim, with the notice text.</summary>
		internal static event Action<string> ReclaimNotice;

		/// <summary>Fires when the host approves the launch, with the countdown in seconds.</summary>
		internal static event Action<int> LaunchApproved;

		/// <summary>This operator's colour; setting it re-announces a state already reported, so the host sees the new colour without waiting for the next state change.</summary>
		internal static uint Colour
		{
			get
			{
				lock (Sync)
				{
					return colour;
				}
			}
			set
			{
				OperatorLifecycleState state;
				byte progress;
				lock (Sync)
				{
					if (colour == value)
					{
						return;
					}

					colour = value;
					state = reportedState;
					progress = reportedProgress;
				}

				if (state != OperatorLifecycleState.Unknown)
				{
					Send(state, progress, null);
				}
			}
		}

		/// <summary>The state this session most recently reported.</summary>
		internal static OperatorLifecycleState State
		{
			get
			{
				lock (Sync)
				{
					return reportedState;
				}
			}
		}

		/// <summary>Reports the current lifecycle state to the host; sends only when it differs from the last report, the progress has moved a whole <see cref="ProgressReportStep"/>, or the progress is complete.</summary>
		internal static void Report(OperatorLifecycleState state, byte progress = 0, string detail = null)
		{
			lock (Sync)
			{
				bool sameState = state == reportedState;
				bool sameProgress = Math.Abs(progress - reportedProgress) < ProgressReportStep;

				if (sameState && sameProgress && progress != 100)
				{
					return;
				}

				reportedState = state;
				reportedProgress = progress;
			}

			Send(state, progress, detail);
		}

		/// <summary>Resets reporting state on a fresh connection; the colour is kept.</summary>
		internal static void Reset()
		{
			lock (Sync)
			{
				reportedState = OperatorLifecycleState.Unknown;
				reportedProgress = 0;
			}
		}

		/// <summary>Handler invoked when a reclaim notice arrives.</summary>
		/// <param name="text">The notice text.</param>
		internal static void OnReclaimNotice(string text)
		{
			ReclaimNotice?.Invoke(text);
		}

		/// <summary>Handler invoked when the host approves the launch: reports readiness and passes on the countdown.</summary>
		/// <param name="countdownSeconds">Remaining seconds advertised by the approval.</param>
		internal static void OnLaunchApproved(int countdownSeconds)
		{
			Report(OperatorLifecycleState.Ready);
			LaunchApproved?.Invoke(countdownSeconds);
		}

		private static void Send(OperatorLifecycleState state, byte progress, string detail)
		{
			Connection connection = Program.Connection;

			if (connection == null)
			{
				return;
			}

			try
			{
				connection.SendData(PacketBuilder.Init()
					.SetType(PacketType.OPERATOR_LIFECYCLE)
					.AddData(new OperatorLifecycleData
					{
						ClientId = 0,
						State = state,
						Progress = progress,
						Detail = detail,
						Colour = Colour
					})
					.Build());
			}
			catch (Exception ex)
			{
				Program.FileSystem.AppendToLogFile("multiplayer: lifecycle report failed (" + ex.Message + ")", true);
			}
		}
	}
}
