using GalriRo.Helpers;
using System;
using System.IO;
using System.Windows.Forms;

namespace RouteSystemManager.Tools
{
    public class ProgramFileWatcher
    {
        private FileSystemWatcher watcherPdat;
        private FileSystemWatcher watcherAnim;
        private readonly Action onFilesChanged;

        public ProgramFileWatcher (Action onFilesChanged)
        {
            this.onFilesChanged = onFilesChanged;

            string basePath = PathHelper.GetDefaultProgramFolder();

            watcherPdat = new FileSystemWatcher(basePath)
            {
                IncludeSubdirectories = true,
                Filter = "*.pdat",
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName
            };

            watcherAnim = new FileSystemWatcher(basePath)
            {
                IncludeSubdirectories = true,
                Filter = "*.animated",
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName
            };

            watcherPdat.Created += OnChanged;
            watcherPdat.Changed += OnChanged;
            watcherPdat.Deleted += OnChanged;
            watcherPdat.Renamed += OnRenamed;

            watcherAnim.Created += OnChanged;
            watcherAnim.Changed += OnChanged;
            watcherAnim.Deleted += OnChanged;
            watcherAnim.Renamed += OnRenamed;

            watcherPdat.EnableRaisingEvents = true;
            watcherAnim.EnableRaisingEvents = true;
        }

        private void OnChanged (object sender, FileSystemEventArgs e) => Trigger();
        private void OnRenamed (object sender, RenamedEventArgs e) => Trigger();

        private void Trigger ()
        {
            // Notify after a short delay
            var timer = new Timer { Interval = 500 };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                onFilesChanged?.Invoke();
            };
            timer.Start();
        }
        
        public void Dispose ()
        {
            watcherPdat.EnableRaisingEvents = false;
            watcherAnim.EnableRaisingEvents = false;
            watcherPdat.Dispose();
            watcherAnim.Dispose();
        }
    }
}
