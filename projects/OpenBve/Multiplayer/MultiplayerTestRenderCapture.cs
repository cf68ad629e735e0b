using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Multiplayer.Diagnostics;
using OpenTK.Graphics.OpenGL;

namespace OpenBve.Multiplayer
{
    /// <summary>
    /// On request, copies the finished back buffer and writes it as a PNG beside the run's
    /// other test artifacts. Does nothing unless frames were requested in test mode.
    /// </summary>
    internal static class MultiplayerTestRenderCapture
    {

        internal static string ArtifactDir;

        /// <summary>
        /// One entry per pending frame; the value says whether that frame should be cropped.
        /// </summary>
        private static readonly Queue<bool> Requests = new Queue<bool>();

        /// <summary>The crop rectangle, read once: an environment lookup per captured frame
        /// is exactly the per-frame work this diagnostic exists to avoid measuring.</summary>
        private static bool cropRead;
        private static Rectangle cropRect;
        private static bool cropMissingNoted;

        private static Rectangle CropRect
        {
            get
            {
                if (!cropRead)
                {
                    // The flag is set before parsing, so a malformed value is neither re-read nor
                    // logged twice.
                    cropRead = true;
                    string value = Environment.GetEnvironmentVariable(MultiplayerTestCaptureArea.RectVariable);
                    if (!MultiplayerTestCaptureArea.TryParseRect(value, out cropRect))
                    {
                        cropRect = Rectangle.Empty;
                        // Say it once, so a malformed rectangle shows up in the log.
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            MultiplayerHitchLog.WriteAlways(
                                "OPENBVE_MP_TEST: " + MultiplayerTestCaptureArea.RectVariable +
                                " '" + value + "' is not x,y,w,h; cropped frames are captured whole");
                        }
                    }
                }
                return cropRect;
            }
        }

        internal static int PendingFrames => Requests.Count;

        internal static void RequestFrames(int count, bool crop = false)
        {
            if (!Program.MultiplayerTestMode || count <= 0) return;
            for (int i = 0; i < count; i++) Requests.Enqueue(crop);
        }

        /// <summary>
        /// Called with the finished backbuffer size. Captures one pending frame per call,
        /// and only when frames were requested: never in a normal run.
        /// </summary>
        internal static void TryCaptureFrame(int width, int height)
        {
            if (!Program.MultiplayerTestMode || Requests.Count == 0 || width <= 0 || height <= 0) return;

            // A crop request is honoured against the window it arrives on; when no part of the
            // rectangle is on the window the whole frame is captured instead.
            bool crop = Requests.Peek();
            Rectangle area = new Rectangle(0, 0, width, height);
            bool cropped = false;
            if (crop)
            {
                Rectangle clipped = MultiplayerTestCaptureArea.Clip(CropRect, width, height);
                if (clipped != Rectangle.Empty)
                {
                    area = clipped;
                    cropped = true;
                }
                else if (!cropMissingNoted)
                {
                    cropMissingNoted = true;
                    MultiplayerHitchLog.WriteAlways(
                        "OPENBVE_MP_TEST: a cropped frame was asked for with no rectangle on the window; captured whole");
                }
            }

            string dir = ArtifactDir;
            // Fall back to the logs folder when no artifact directory was given.
            if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Program.FileSystem.LogsFolder, "MpTestArtifacts");

            try
            {
                Directory.CreateDirectory(dir);
                int frame = (int)MultiplayerHitchLog.CurrentFrame();
                // Files are named by frame number, so captures sharing a frame number overwrite
                // one another.
                string path = Path.Combine(dir, "frame-" + frame.ToString(CultureInfo.InvariantCulture) + ".png");
                CapturePng(area, height, path);
                Requests.Dequeue();
                MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: captured frame " + frame + " -> " + path);

                // The shared clock of the last pass, in 100 ns ticks (-1 when unknown), so a
                // capture can be paired with the metrics of the same frame.
                double sharedSeconds = ObjectManager.LastPassSharedClock;
                // Example: 1.5 s becomes 15,000,000 ticks; NaN becomes -1.
                long sharedTicks = double.IsNaN(sharedSeconds)
                    ? -1L
                    : (long)Math.Round(sharedSeconds * (double)TimeSpan.TicksPerSecond);

                MultiplayerTestMetrics.Emit("frame_capture",
                    ("path", path),
                    ("remaining", PendingFrames),
                    ("sharedTicks", sharedTicks),
                    ("x0", area.X), ("y0", area.Y), ("width", area.Width), ("height", area.Height),
                    ("crop", cropped), ("windowWidth", width), ("windowHeight", height));
            }
            catch (Exception ex)
            {
                MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: frame capture failed: " + ex.Message);
            }
        }

        private static void CapturePng(Rectangle area, int windowHeight, string path)
        {
            int width = area.Width;
            int height = area.Height;
            // Four bytes per pixel: a 1280×720 area takes 3,686,400 bytes.
            byte[] pixels = new byte[width * height * 4];
            // ReadRow turns the top-left area into GL's bottom-left row. BGRA bytes match
            // Format32bppArgb's little-endian memory layout, so no channel swap is needed.
            GL.ReadPixels(area.X, MultiplayerTestCaptureArea.ReadRow(area, windowHeight), width, height,
                OpenTK.Graphics.OpenGL.PixelFormat.Bgra, PixelType.UnsignedByte, pixels);

            // Stored bottom-to-top; flipping while copying into the managed bitmap costs
            // nothing extra and the result matches what the screen shows.
            using (Bitmap bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                BitmapData data = bmp.LockBits(new Rectangle(0, 0, width, height),
                    ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    for (int row = 0; row < height; row++)
                    {
                        // Bitmap row 0 takes the last GL row. Rows are copied one at a time
                        // because Stride can exceed width×4.
                        int source = (height - 1 - row) * width * 4;
                        Marshal.Copy(pixels, source, data.Scan0 + row * data.Stride, width * 4);
                    }
                }
                finally
                {
                    // Unlocking in finally keeps the bitmap usable if a copy throws.
                    bmp.UnlockBits(data);
                }
                bmp.Save(path, ImageFormat.Png);
            }
        }
    }
}
