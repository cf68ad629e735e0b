/*
 * Resolves folders under the application's base directory: a "Programs" folder holds one subfolder
 * per consist, named by that consist's enum description, and the program getters create any
 * missing folder each time they are called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GalriRo.Models;

namespace GalriRo.Helpers
{
    public static class PathHelper
    {
        public static string TrainDirectory { get; set; }

        public static string GetAppDirectory()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        public static string GetDefaultProgramFolder()
        {
            // CreateDirectory runs only when the folder is absent, so later calls reuse the
            // existing folder.
            string folder = Path.Combine(GetAppDirectory(), "Programs");
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            return folder;
        }

        public static string GetFolderForConsist(ConsistType consist)
        {
            // A consist whose description is empty or whitespace shares the root Programs folder
            // instead of getting its own subfolder.
            if (String.IsNullOrWhiteSpace(EnumDisplayHelper.GetEnumDescription(consist.GetType(), consist)))
            {
                return GetDefaultProgramFolder();
            }
            string folder = Path.Combine(GetDefaultProgramFolder(), EnumDisplayHelper.GetEnumDescription(consist.GetType(), consist).Trim());

            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            return folder;
        }

        public static IEnumerable<string> GetAllConsistFolders()
        {
            string baseFolder = GetDefaultProgramFolder();
            if (!Directory.Exists(baseFolder))
                yield break;

            // This is a lazy iterator: it yields the full paths of immediate subfolders only when
            // enumerated.
            foreach (var folder in Directory.GetDirectories(baseFolder))
                yield return folder;
        }

        public static string GetTrainSetsFolder()
        {
            return Path.Combine(GetAppDirectory(), "TrainSets");
        }
    }
}
