/*
 * Resolves the folders the program works in, all under the application's base directory: a
 * Programs folder, one subfolder per consist named by its display description, and a TrainSets
 * folder. The Programs getters create their folders on demand, while the TrainSets path is only
 * computed and is created by ConsistSystemService.SaveTrainSet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GalriRo.Helpers;
using GalriRo.Models;

namespace ConsistSystemManager.Helpers
{
	public static class PathHelper
	{
		public static string TrainDirectory { get; set; }

		public static string GetAppDirectory() => AppDomain.CurrentDomain.BaseDirectory;

		public static string GetDefaultProgramFolder()
		{
			string path = Path.Combine(GetAppDirectory(), "Programs");

			if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}

			return path;
		}

		/// <summary>
		/// A consist whose description is blank maps to the Programs folder itself. Otherwise the
		/// trimmed description becomes a subfolder name.
		/// </summary>
		public static string GetFolderForConsist(ConsistType consist)
		{
			if (string.IsNullOrWhiteSpace(EnumDisplayHelper.GetEnumDescription(consist.GetType(), consist)))
			{
				return GetDefaultProgramFolder();
            }

            string path = Path.Combine(GetDefaultProgramFolder(), EnumDisplayHelper.GetEnumDescription(consist.GetType(), consist).Trim());

			if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}

			return path;
		}

		/// <summary>
		/// This runs lazily, so the Programs folder is created only when enumeration starts. Only
		/// direct subfolders are listed, not nested ones.
		/// </summary>
		public static IEnumerable<string> GetAllConsistFolders()
		{
			string programFolder = GetDefaultProgramFolder();

			if (!Directory.Exists(programFolder))
			{
				yield break;
			}
			else
			{
				foreach (var dir in Directory.GetDirectories(programFolder))
				{
					yield return dir;
				}
			}
		}

		public static string GetTrainSetsFolder()
		{
			return Path.Combine(GetAppDirectory(), "TrainSets");
        }
	}
}
