/*
 * Watches the default program folder and all its subfolders for .pdat and .animated changes, and
 * calls the supplied callback after each one. Two FileSystemWatchers send created, changed,
 * deleted and renamed events to Trigger. Trigger waits 500 ms on a one-shot timer and then posts
 * the callback to the SynchronizationContext captured at construction, so a watcher built on a
 * WinForms UI thread runs the callback on that thread. Dispose stops and releases both watchers.
 */
using GalriRo.Helpers;
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace RouteSystemManager.Tools
{
    public class ProgramFileWatcher
    {
        private FileSystemWatcher watcherPdat;
        private FileSystemWatcher watcherAnim;
        private readonly Action onFilesChanged;
        /// <summary>
        /// This field is set by its initializer on the constructing thread; when that thread has no
        /// context, a default context posts to the thread pool.
        /// </summary>
        private readonly SynchronizationContext context = SynchronizationContext.Current ?? new SynchronizationContext();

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

        /// <summary>
        /// Each event starts its own timer, so a burst of three events gives three callbacks, each
        /// about 500 ms after its own event.
        /// </summary>
        private void Trigger ()
        {
            // Notify after a short delay
            var timer = new System.Timers.Timer { Interval = 500, AutoReset = false };
            timer.Elapsed += (s, e) =>
            {
                timer.Stop();
                timer.Dispose();
                // Posting moves the callback from the timer's thread-pool thread to the captured
                // context.
                context.Post(_ => onFilesChanged?.Invoke(), null);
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
