// Stand-in for openBVE's TrainManager library, as the multiplayer game carries it: the cab-switching part of TrainBase (the cabs a
// train has, fitting another car's cab, moving the driver into it), written from the client's callers. No plugin host is run:
// a cab's safety plugin is the one its folder's ats.cfg names, recorded but not loaded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using OpenBveApi.Runtime;
using TrainManager.Car;
using TrainManager.Handles;

namespace TrainManager.Trains
{
	public partial class TrainBase
	{
		/// <summary>The driver's cabs of the train: the cars with a cab, which way each faces, which lead.</summary>
		public List<CabSeat> CabSeats()
		{
			List<CabSeat> seats = new List<CabSeat>();
			for (int i = 0; i < Cars.Length; i++)
			{
				CarBase car = Cars[i];
				if (car.Cab == null && !car.HasInteriorView && i != DriverCar) continue;
				bool facesDown = (car.Cab != null && car.Cab.Facing == CabFacing.Rear) != car.Reversed;
				seats.Add(new CabSeat
				{
					CarIndex = i, CarKey = car.CarKey, TrainFolder = car.FolderOfCar, FacesDown = facesDown,
					Leading = facesDown ? i == Cars.Length - 1 : i == 0, Active = i == DriverCar
				});
			}
			return seats;
		}

		/// <summary>Why the driver may not move into a car's cab, or null if they may.</summary>
		public string CabSwitchRefusal(int carIndex, string label)
		{
			if (carIndex < 0 || carIndex >= Cars.Length) return label + " is not in the train.";
			if (carIndex == DriverCar) return "The train is already driven from " + label + ".";
			return CabSeats().Any(s => s.CarIndex == carIndex) ? null : label + " has no driver's cab.";
		}

		/// <summary>Whether the train stands still and secured (emergency brake, or the brake full on); what stops it if not.</summary>
		public bool StandsSecuredForCabSwitch(out string blocker)
		{
			blocker = null;
			if (Math.Abs(CurrentSpeed) > 0.01) blocker = "the train is moving";
			else if (!Handles.EmergencyBrake.Driver && Handles.Brake.Driver < Handles.Brake.MaximumNotch) blocker = "the brakes are not applied";
			else if (Handles.Power.Driver != 0) blocker = "power is applied";
			return blocker == null;
		}

		/// <summary>The leading cab that faces the way the train runs, or -1.</summary>
		public int FollowRunningDirectionCab(bool down)
		{
			CabSeat seat = CabSeats().FirstOrDefault(s => s.Leading && s.FacesDown == down);
			return seat == null ? -1 : seat.CarIndex;
		}

		/// <summary>The handles and interior a car's cab brings, as the train plugin loaded them into a pending train; null without handles.</summary>
		public CabFitting FitCab(TrainBase loaded, int carIndex)
		{
			if (loaded?.Handles == null || carIndex < 0 || carIndex >= Cars.Length) return null;
			Cars[carIndex].CarSections.TryGetValue(LibRender2.Trains.CarSectionType.Interior, out LibRender2.Trains.CarSection interior);
			return new CabFitting { Handles = loaded.Handles, Interior = interior ?? loaded.Cars.FirstOrDefault()?.CarSections.Values.FirstOrDefault() };
		}

		public VehicleSpecs CabVehicleSpecs(CabHandles handles, CarBase car, int cars)
		{
			return new VehicleSpecs(handles.Power.MaximumNotch, handles.Brake.MaximumNotch, false, cars);
		}

		public VehicleSpecs GetVehicleSpecs()
		{
			return CabVehicleSpecs(Handles, Cars[Math.Max(0, DriverCar)], Cars.Length);
		}

		/// <summary>The plugin file a folder's ats.cfg names, or null.</summary>
		private static string PluginFileOf(string folder, Encoding encoding)
		{
			string config = OpenBveApi.Path.CombineFile(folder ?? string.Empty, "ats.cfg");
			if (!File.Exists(config)) return null;
			string name = File.ReadAllLines(config, encoding ?? Encoding.UTF8).Select(l => l.Trim()).FirstOrDefault(l => l.Length != 0);
			return name == null ? null : OpenBveApi.Path.CombineFile(Path.GetDirectoryName(config), name);
		}

		/// <summary>Whether the plugin a folder names is a 32-bit Windows DLL (its PE header's machine is i386).</summary>
		public static bool CabPluginIsWin32(string folder, Encoding encoding, out string file)
		{
			file = PluginFileOf(folder, encoding);
			if (file == null || !File.Exists(file)) return false;
			try
			{
				using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
				{
					reader.BaseStream.Position = 0x3C;
					reader.BaseStream.Position = reader.ReadInt32() + 4;
					return reader.ReadUInt16() == 0x14C;
				}
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>The safety plugin of a cab's folder: the one its ats.cfg names, or none.</summary>
		public SafetySystems.Plugin CreateCabPlugin(string folder, Encoding encoding, VehicleSpecs specs, out string file, out string error)
		{
			file = PluginFileOf(folder, encoding);
			error = null;
			if (file != null && !File.Exists(file))
			{
				error = "the plugin " + file + " does not exist";
				return null;
			}
			return new SafetySystems.Plugin { PluginTitle = file == null ? "none" : Path.GetFileName(file), PluginValid = file != null };
		}

		/// <summary>Moves the driver into a car's cab with what it brings; the plugin given up.</summary>
		public SafetySystems.Plugin PutInCab(int carIndex, CabFitting fitting, bool secure)
		{
			SafetySystems.Plugin old = Plugin;
			DriverCar = CameraCar = carIndex;
			if (fitting != null)
			{
				if (fitting.Handles != null) Handles = fitting.Handles;
				if (fitting.Plugin != null) Plugin = fitting.Plugin;
				if (!string.IsNullOrEmpty(fitting.TrainFolder)) PluginFolder = fitting.TrainFolder;
				Cars[carIndex].Driver = fitting.Driver;
			}
			if (secure) Handles.EmergencyBrake.Apply();
			return old;
		}

		/// <summary>Moves the driver into a cab of another train's cars: this train takes those cars, the other is left the cars given up.</summary>
		public SafetySystems.Plugin TakeSection(TrainBase section, int carIndex, CabFitting fitting)
		{
			CarBase[] given = Cars;
			Cars = section.Cars;
			section.Cars = given;
			foreach (CarBase car in Cars) car.baseTrain = this;
			foreach (CarBase car in section.Cars) car.baseTrain = section;
			section.DriverCar = section.CameraCar = 0;
			section.Handles.EmergencyBrake.Apply();
			MultiplayerConsistChanged?.Invoke(this, null);
			return PutInCab(carIndex, fitting, true);
		}
	}
}
