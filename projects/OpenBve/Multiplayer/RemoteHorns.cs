using System;
using System.Collections.Generic;
using System.Linq;
using Multiplayer;
using Multiplayer.Data;
using Multiplayer.Diagnostics;
using OpenBveApi.Sounds;
using SoundManager;
using TrainManager;
using TrainManager.Car;
using TrainManager.Trains;

namespace OpenBve.Multiplayer
{
	/// <summary>
	/// Keeps another operator's horn as sound: while one of his trains is copied into what this client can see, the horn of the copy's driving car
	/// is started, held and stopped as his reports of the horn keying say.
	/// </summary>
	internal static class RemoteHorns
	{
		private static readonly Dictionary<int, Copy> Copies = new Dictionary<int, Copy>();

		private sealed class Copy
		{
			internal TrainBase Train;
			internal readonly RemoteHornKeying Keying = new RemoteHornKeying();

			public Copy()
			{
			}
		}

		/// <summary>Reads one train copy's keying, starting a horn on a press, stopping it on a release, and moving a held horn between slots.</summary>
		/// <param name="clientId">The operator it is made from.</param>
		/// <param name="copy">The local copy of the operator's train.</param>
		/// <param name="report">The keying it arrived with; may name no slot, which stops anything that was sounding.</param>
		internal static void Sample(int clientId, TrainBase copy, TrainData report)
		{
			if (copy == null || report == null)
			{
				return;
			}

			bool audible = RemoteHornKeying.SoundsOnCopy(copy == TrainManagerBase.PlayerTrain);
			int slot = audible ? RemoteHornKeying.SlotOf(report.Horn) : -1;

			if (!Copies.TryGetValue(clientId, out Copy keyed))
			{
				if (slot < 0)
				{
					return;
				}

				keyed = new Copy { Train = copy };
				Copies[clientId] = keyed;
			}
			else if (keyed.Train != copy)
			{
				Lift(keyed.Train, keyed.Keying.Slot);
				keyed = new Copy { Train = copy };
				Copies[clientId] = keyed;
			}

			Act(clientId, keyed, keyed.Keying.Report(slot));
		}

		/// <summary>Carries each held horn forward one frame by the time that has passed, and forgets a copy that has gone.</summary>
		internal static void Update(double elapsed)
		{
			foreach (KeyValuePair<int, Copy> entry in Copies.ToList())
			{
				Copy keyed = entry.Value;

				if (keyed.Train == null || keyed.Train.State == OpenBveApi.Trains.TrainState.DisposePending || keyed.Train.State == OpenBveApi.Trains.TrainState.Bogus)
				{
					Copies.Remove(entry.Key);
					continue;
				}

				Act(entry.Key, keyed, keyed.Keying.Tick(elapsed));

				int slot = keyed.Keying.Slot;

				if (slot < 0)
				{
					Copies.Remove(entry.Key);
					continue;
				}

				Horn sounding = Reach(keyed.Train, slot);

				// A horn that is not toggled is kept sounding by playing it each frame it is held.
				if (sounding != null && !Toggles(sounding))
				{
					sounding.Play();
				}
			}
		}

		/// <summary>Starts or stops a horn as one report of its keying sets it, and counts a change to a slot already sounding as the two reports it stands for.</summary>
		private static void Act(int clientId, Copy keyed, RemoteHornAction action)
		{
			switch (action)
			{
				case RemoteHornAction.Press:
					Press(clientId, keyed);
					break;

				case RemoteHornAction.Switch:
					Lift(keyed.Train, keyed.Keying.Previous);
					Press(clientId, keyed);
					break;

				case RemoteHornAction.Release:
					Lift(keyed.Train, keyed.Keying.Previous);
					MultiplayerTestMetrics.Emit("remote_horn_released", ("operatorId", clientId), ("slot", keyed.Keying.Previous));
					break;
			}
		}

		private static void Press(int clientId, Copy keyed)
		{
			Horn horn = Reach(keyed.Train, keyed.Keying.Slot);
			horn?.Play();

			TrainBase player = TrainManagerBase.PlayerTrain;
			double fromPlayer = player != null ? System.Math.Abs(player.FrontCarTrackPosition - keyed.Train.FrontCarTrackPosition) : double.NaN;
			int drivingCar = keyed.Train.DriverCar;
			bool drivingCarKnown = keyed.Train.Cars != null && drivingCar >= 0 && drivingCar < keyed.Train.Cars.Length;

			MultiplayerTestMetrics.Emit("remote_horn_played",
				("operatorId", clientId),
				("slot", keyed.Keying.Slot),
				("hasHorn", horn != null),
				("playing", horn?.Source != null && Program.Sounds != null && Program.Sounds.IsPlaying(horn.Source)),
				("trackPosition", keyed.Train.FrontCarTrackPosition),
				("distanceFromPlayer", fromPlayer),
				("driverCar", drivingCar),
				("driverCarPosition", drivingCarKnown ? keyed.Train.Cars[drivingCar].FrontAxle.Follower.TrackPosition : double.NaN),
				("held", HeldTrains.IsHeld(clientId)));
		}

		/// <summary>Stops a copied train's horn in the slot; a toggled horn that is still playing is toggled once more and stopped again.</summary>
		private static void Lift(TrainBase train, int slot)
		{
			Horn horn = Reach(train, slot);

			if (horn == null)
			{
				return;
			}

			horn.Stop();

			if (!Toggles(horn))
			{
				return;
			}

			if (Program.Sounds != null && Program.Sounds.IsPlaying(horn.Source))
			{
				horn.Play();
			}

			horn.Stop();
		}

		/// <summary>Takes one copied train's horn in one slot.</summary>
		/// <param name="train">The train as this client has it.</param>
		/// <param name="slot">The horn slot.</param>
		/// <returns>The horn, or null if the car or the slot is not there.</returns>
		private static Horn Reach(TrainBase train, int slot)
		{
			if (train?.Cars == null || slot < 0)
			{
				return null;
			}

			int drivingCar = train.DriverCar;

			if (drivingCar < 0 || drivingCar >= train.Cars.Length)
			{
				return null;
			}

			CarBase car = train.Cars[drivingCar];

			return car?.Horns == null || slot >= car.Horns.Length ? null : car.Horns[slot];
		}

		/// <summary>Whether the horn is a looped one without start and end sounds, which playing toggles.</summary>
		private static bool Toggles(Horn horn)
		{
			return horn.Loop && !horn.StartEndSounds;
		}

		/// <summary>Drops every remote train's horn as session teardown hands over the copied trains.</summary>
		internal static void Reset()
		{
			foreach (Copy keyed in Copies.Values)
			{
				Lift(keyed.Train, keyed.Keying.Slot);
			}

			Copies.Clear();
		}
	}
}
