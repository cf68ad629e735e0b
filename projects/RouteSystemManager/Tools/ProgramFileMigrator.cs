/*
 * Moves .pdat program files, along with any matching .animated files, from the top level of the
 * default program folder into per-consist subfolders. RunOnceAtStartup guards this with a
 * .migrated marker file in that folder: it returns at once if the marker exists, and otherwise
 * migrates and then writes the marker with a timestamp.
 */
using GalriRo.Helpers;
using GalriRo.Models;
using RouteSystemManager.Models;
using RouteSystemManager.Services;
using System;
using System.IO;

namespace RouteSystemManager.Tools
{
    public static class ProgramFileMigrator
    {
        public static void RunOnceAtStartup ()
        {
            string basePath = PathHelper.GetDefaultProgramFolder();

            // Skip if the .pdat files have already been moved
            string migrationFile = Path.Combine(basePath, ".migrated");

            if (File.Exists(migrationFile)) return;

            MigrateToConsistFolders();

            // The marker is written even when some files failed, because MigrateToConsistFolders
            // catches errors per file, so those files are not retried on later starts.
            File.WriteAllText(migrationFile, $"Migration completed on {DateTime.Now}");
        }
        
        public static void MigrateToConsistFolders ()
        {
            string sourcePath = PathHelper.GetDefaultProgramFolder();

            // TopDirectoryOnly keeps files already in consist subfolders out of the scan.
            foreach (var file in Directory.GetFiles(sourcePath, "*.pdat", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    ProgramData data = XmlProgramService.LoadFromFile(file);

                    // A file whose consist is not a defined enum value is logged and stays in the
                    // top folder.
                    if (!Enum.IsDefined(typeof(ConsistType), data.Consist))
                    {
                        Console.WriteLine($"Skipping: {Path.GetFileName(file)} (Invalid consist)");
                        continue;
                    }

                    string consistFolder = PathHelper.GetFolderForConsist(data.Consist);
                    string baseName = Path.GetFileNameWithoutExtension(file);
                    string newPDataFile = Path.Combine(consistFolder, baseName + ".pdat");
                    string animatedFileName = Path.Combine(sourcePath, baseName + ".animated");
                    string animatedDest = Path.Combine(consistFolder, baseName + ".animated");

                    // Move .pdat
                    if (File.Exists(newPDataFile))
                        File.Delete(newPDataFile);

                    // Any file already at the destination was deleted just before this, because
                    // File.Move throws when the target exists, so the top-level copy replaces it.
                    File.Move(file, newPDataFile);

                    // Move .animated
                    if (File.Exists(animatedFileName))
                    {
                        // The .animated move is optional, so a .pdat with no companion file still
                        // migrates.
                        if (File.Exists(animatedDest))
                            File.Delete(animatedDest);

                        File.Move(animatedFileName, animatedDest);
                    }

                    Console.WriteLine($"Moved: {baseName} → {data.Consist}/");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Failed to migrate {Path.GetFileName(file)}: {ex.Message}");
                    continue;
                }
            }
        }
    }
}
