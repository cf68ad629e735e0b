/*
 * Holds the one consist system the application works with and moves train sets between it and the
 * TrainSets folder. AssignType must store a system before InitializeSystem or SetActiveSet is
 * called, since both dereference CurrentSystem, which starts null. Saving names each file after
 * the set's ToString text, and loading reads every .tset file and picks the active one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ConsistSystemManager.Helpers;
using ConsistSystemManager.Models;
using System.Windows.Forms;

namespace ConsistSystemManager.Services
{
	public static class ConsistSystemService
	{
		public static ConsistSystem CurrentSystem { get; private set; }

		public static void InitializeSystem()
		{
			CurrentSystem.Initialize();

			MessageBox.Show(string.Format("Consists System Initialized: {0} {1}", CurrentSystem.Division, CurrentSystem.Name));
		}

		public static void AssignType(ConsistSystem system)
		{
			// A null system only shows a message, and any previous CurrentSystem stays in place.
			if (system == null)
			{
				MessageBox.Show("This train does not support a manageable consist system.");

				return;
            }

            CurrentSystem = system;
		}
		
		public static void SaveTrainSet(TrainSet trainSet)
		{
			// This throw sits outside the try, so it reaches the caller. File and encryption
			// errors further down are only shown in a message box.
			if (trainSet is null)
			{
				throw new ArgumentException("Invalid train set.");
			}

			try
			{
				if (!Directory.Exists(PathHelper.GetTrainSetsFolder()))
				{
					Directory.CreateDirectory(PathHelper.GetTrainSetsFolder());
				}

				// Path is set before serializing so it is stored inside the file. Two sets with
				// the same end car numbers get the same name, and the later save replaces the
				// earlier file.
				trainSet.Path = Path.Combine(PathHelper.GetTrainSetsFolder(), $"{trainSet.ToString()}.tset");

				XMLTrainSetService.SaveToFile(trainSet);
			}
			catch (Exception ex)
			{
				MessageBox.Show($"Error saving train set: {ex.Message}");
			}
		}

		public static TrainSet GetTrainSet()
		{
            List<TrainSet> allSets = new List<TrainSet>();

			if (Directory.Exists(PathHelper.GetTrainSetsFolder()))
			{
				foreach (string file in Directory.GetFiles(PathHelper.GetTrainSetsFolder(), "*.tset"))
				{
					TrainSet trainSet;

					try
					{
						trainSet = XMLTrainSetService.LoadFromFile(file);
					}
					catch (Exception)
					{
						// Files that fail to decrypt or deserialize are skipped without any
						// message.
						continue;
					}

					allSets.Add(trainSet);
				}
			}

			if (allSets.Count == 0)
			{
				MessageBox.Show("No train sets found.");

				return null;
			}

			// With no active set, the first loaded file is used. With several, Find returns the
			// first active one in the order Directory.GetFiles listed them.
			if (allSets.Count(s => s.IsActive) == 0)
			{
				MessageBox.Show("No active train set found. A default set will be chosen automatically");

				return allSets.First();
            }
			else
			{
				return allSets.Find(set => set.IsActive);
			}
		}
		
		/// <summary>
		/// This stores null when no set could be loaded.
		/// </summary>
		public static void SetActiveSet() => CurrentSystem.ActiveSet = GetTrainSet();		
	}
}
