using System;
using System.Windows.Forms;
using ConsistSystemManager.Services;
using GalriRo.Models;

namespace ConsistSystemManager
{
	// Start: ConsistSystemManager.exe [train type, e.g. R142]; picks the consist system and opens its ConsistsManager
	internal static class Program
	{
		[STAThread]
		private static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			ConsistSystemService.AssignType(CreateSystem(args.Length > 0 ? args[0] : nameof(TrainType.R142)));
			if (ConsistSystemService.CurrentSystem == null) return;

			ConsistSystemService.InitializeSystem();
			Application.Run(new ApplicationContext(Application.OpenForms[0]));
		}

		// The class named like the train type, in its division; null when the train has no consist system
		internal static ConsistSystem CreateSystem(string name)
		{
			Type type = Type.GetType("ConsistSystemManager." + name);
			if (type == null || !Enum.TryParse(name, out TrainType train)) return null;

			DivisionType division = train == TrainType.R110A || train == TrainType.R142 || train == TrainType.R142A || train == TrainType.R188 ? DivisionType.A : DivisionType.B;
			return (ConsistSystem)Activator.CreateInstance(type, train, division);
		}
	}
}
