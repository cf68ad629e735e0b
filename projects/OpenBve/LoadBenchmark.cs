using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LibRender2.Objects;
using LibRender2.Textures;
using LibRender2.Trains;
using LibRender2.Viewports;
using OpenBveApi;
using OpenBveApi.Colors;
using OpenBveApi.Graphics;
using OpenBveApi.Interface;
using OpenBveApi.Math;
using OpenBveApi.Objects;
using OpenBveApi.Routes;
using OpenBveApi.Runtime;
using OpenBveApi.Textures;
using OpenBveApi.Trains;
using OpenTK.Graphics.OpenGL;
using RouteManager2.SignalManager;
using RouteManager2.Stations;
using TrainManager.Car;
using TrainManager.Motor;
using TrainManager.Trains;
using Path = System.IO.Path;

namespace OpenBve
{
    /// <summary>Instruments the load so that a simulation's startup time can be measured and compared, and so that a
    /// change to the loading paths can be shown to leave the rendered scene untouched.</summary>
    /// <remarks>The load profile is only written when OPENBVE_LOAD_PROFILE is set, and the fingerprint is only
    /// computed when OPENBVE_LOAD_FINGERPRINT is set.</remarks>
    internal static class LoadBenchmark
    {
#region State
        private static int framesDrawn;
        private static byte[] firstFramePixels;
        private static byte[] sceneFramePixels;
        private static int frameWidth, frameHeight;
        private static List<Part> fingerprintParts;
        private static Stopwatch fingerprintTime;
#endregion

        /// <summary>Returns the path the load profile should be written to, or null when profiling is off.</summary>
        private static string ProfilePath
        {
            get { return Environment.GetEnvironmentVariable("OPENBVE_LOAD_PROFILE"); }
        }

        /// <summary>Returns the path the load fingerprint should be written to, or null when it is off.</summary>
        private static string FingerprintPath
        {
            get { return Environment.GetEnvironmentVariable("OPENBVE_LOAD_FINGERPRINT"); }
        }

        /// <summary>Whether the application should quit as soon as the first frame has been drawn.</summary>
        private static bool QuitAfterFirstFrame
        {
            get { return Environment.GetEnvironmentVariable("OPENBVE_LOAD_QUIT_AFTER_FIRST_FRAME") == "1"; }
        }

        /// <summary>Renders the frames after the first frame and before the scene frame at a fixed step of a sixtieth
        /// of a second rather than at the elapsed time. The elapsed time is the argument of every level-of-detail test,
        /// of the particle model and of the animated objects, so the scene frame would otherwise depend on the frame
        /// rate. Nothing is changed when the fingerprint is off.</summary>
        internal static void FixFrameTime(ref double realTimeElapsed, ref double timeElapsed, int timeFactor)
        {
            if (framesDrawn == 0 || framesDrawn >= SceneFrame || string.IsNullOrEmpty(FingerprintPath))
            {
                return;
            }
            realTimeElapsed = 1.0 / 60.0;
            timeElapsed = realTimeElapsed * timeFactor;
        }

#region Fingerprint frames

        /// <summary>The number of the frame that is read back after the first frame, once the scene has been drawn a
        /// few times.</summary>
        private const int SceneFrame = 4;

        /// <summary>Runs before Loading.Complete swaps the buffers, while the frame is still in the back buffer, and
        /// reads the first frame and the scene frame back. Nothing is read back when the fingerprint is off, so a normal
        /// run is untouched.</summary>
        internal static void BeforeSwap(int width, int height)
        {
            if (!Loading.SimulationSetup)
            {
                return;
            }
            framesDrawn++;
            if ((framesDrawn == 1 || framesDrawn == SceneFrame) && !string.IsNullOrEmpty(FingerprintPath) && width > 0 && height > 0)
            {
                try
                {
                    byte[] pixels = new byte[width * height * 4];
                    GL.ReadPixels(0, 0, width, height, OpenTK.Graphics.OpenGL.PixelFormat.Bgra, PixelType.UnsignedByte, pixels);
                    frameWidth = width;
                    frameHeight = height;
                    if (framesDrawn == 1)
                    {
                        firstFramePixels = pixels;
                    }
                    else
                    {
                        sceneFramePixels = pixels;
                    }
                }
                catch (Exception ex)
                {
                    Program.FileSystem.AppendToLogFile("load benchmark: could not read frame " + framesDrawn + " back: " + ex.Message, true);
                }
            }
        }

        /// <summary>Runs after the buffers have been swapped. After the first frame it writes the load profile and
        /// fingerprints everything the load produced; after the scene frame it adds both frames to the fingerprint and
        /// writes it out.</summary>
        internal static void AfterSwap()
        {
            if (!Loading.SimulationSetup || (framesDrawn != 1 && framesDrawn != SceneFrame))
            {
                return;
            }
            string path = FingerprintPath;
            if (framesDrawn == 1)
            {
                LoadProfiler.Mark("firstFrame");
                Program.FileSystem.AppendToLogFile(LoadProfiler.Summary(), true);
                WriteProfile();
                if (!string.IsNullOrEmpty(path))
                {
                    try
                    {
                        /* The fingerprint walks the whole loaded scene, so the time it takes is recorded as well. */
                        fingerprintTime = Stopwatch.StartNew();
                        fingerprintParts = FingerprintParts();
                    }
                    catch (Exception ex)
                    {
                        Program.FileSystem.AppendToLogFile("load benchmark: could not take the load fingerprint: " + ex, true);
                    }
                    return;
                }
            }
            else if (!string.IsNullOrEmpty(path) && fingerprintParts != null)
            {
                try
                {
                    fingerprintParts.Add(Try("firstFrame", () => FramePart(firstFramePixels, path + ".frame1.png")));
                    fingerprintParts.Add(Try("sceneFrame", () => FramePart(sceneFramePixels, path + ".frame" + SceneFrame + ".png")));
                    WriteFingerprint(path, fingerprintParts);
                }
                catch (Exception ex)
                {
                    Program.FileSystem.AppendToLogFile("load benchmark: could not write the load fingerprint: " + ex, true);
                }
            }
            else
            {
                return;
            }
            if (QuitAfterFirstFrame)
            {
                Program.FileSystem.AppendToLogFile("load benchmark: quitting after the first frame", true);
                MainLoop.Quit = QuitMode.QuitProgram;
            }
        }

        /// <summary>Writes the load profile as JSON.</summary>
        private static void WriteProfile()
        {
            string path = ProfilePath;
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            try
            {
                var fields = new Dictionary<string, string>
                {
                    ["route"] = Quote(Path.GetFileName(MainLoop.currentResult.RouteFile)),
                    ["train"] = Quote(Path.GetFileName(MainLoop.currentResult.TrainFolder)),
#if DEBUG
                    ["configuration"] = Quote("Debug"),
#else
                    ["configuration"] = Quote("Release"),
#endif
                    ["processors"] = Environment.ProcessorCount.ToString(CultureInfo.InvariantCulture),
                    ["multiplayer"] = Program.Connection == null ? "false" : "true",
                    ["remoteTrains"] = Program.TrainManager.Trains.Count(t => t.Type == TrainType.RemotePlayerTrain).ToString(CultureInfo.InvariantCulture),
                    ["staticObjects"] = Program.Renderer.StaticObjectStates.Count.ToString(CultureInfo.InvariantCulture),
                    ["registeredTextures"] = Program.Renderer.TextureManager.GetNumberOfRegisteredTextures().ToString(CultureInfo.InvariantCulture),
                    ["gpuTextureUploads"] = TextureManager.GpuTextureUploads.ToString(CultureInfo.InvariantCulture),
                    ["firstFrameMs"] = LoadProfiler.StageStartMs("firstFrame").ToString("0.###", CultureInfo.InvariantCulture),
                };
                WriteText(path, LoadProfiler.Json(fields));
            }
            catch (Exception ex)
            {
                Program.FileSystem.AppendToLogFile("load benchmark: could not write the load profile: " + ex.Message, true);
            }
        }

        private static void WriteText(string path, string text)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllText(path, text, new UTF8Encoding(false));
        }

        /// <summary>Quotes a string as a JSON string value.</summary>
        private static string Quote(string text)
        {
            return "\"" + LoadProfiler.Escape(text ?? string.Empty) + "\"";
        }
#endregion

#region Fingerprint

        /// <summary>Fingerprints everything the load produced, one part at a time. Each part is hashed on its own, so
        /// that two runs whose totals agree but which differ internally can be told apart rather than both being
        /// reported as failing.</summary>
        private static List<Part> FingerprintParts()
        {
            var meshes = new MeshDigests();
            var parts = new List<Part>
            {
                Try("messages", MessagesPart),
                Try("decodeMessages", DecodeMessagesPart),
                Try("staticObjects", () => StaticObjectsPart(meshes)),
                Try("dynamicObjects", () => DynamicObjectsPart(meshes)),
                Try("animatedWorldObjects", () => AnimatedWorldObjectsPart(meshes)),
                Try("tracks", TracksPart),
                Try("sections", SectionsPart),
                Try("stations", StationsPart),
                Try("trains", () => TrainsPart(meshes)),
                Try("tfos", TfosPart),
                Try("visibleFaces", () => VisibleFacesPart(meshes)),
                Try("textures", TexturesPart),
                Try("texturesInOrder", TexturesInOrderPart),
                Try("uploadedTextures", UploadedTexturesPart),
                Try("sounds", SoundsPart),
                Try("texturePixels", TexturePixelsPart),
            };
            return parts;
        }

        private static void WriteFingerprint(string path, List<Part> parts)
        {
            var json = new StringBuilder("{\n");
            var details = new StringBuilder();
            for (int i = 0; i < parts.Count; i++)
            {
                json.Append("  \"").Append(parts[i].Name).Append("\": {\"count\": ").Append(parts[i].Count.ToString(CultureInfo.InvariantCulture)).Append(", \"sha256\": \"").Append(parts[i].Digest).Append("\"}").Append(",\n");
                details.Append("== ").Append(parts[i].Name).Append(' ').Append(parts[i].Count.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(parts[i].Digest).Append('\n');
                if (parts[i].Lines != null)
                {
                    foreach (string line in parts[i].Lines)
                    {
                        details.Append(line).Append('\n');
                    }
                }
            }
            json.Append("  \"fingerprintMs\": ").Append(fingerprintTime.Elapsed.TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture)).Append("\n}\n");
            WriteText(path, json.ToString());
            WriteText(path + ".details.txt", details.ToString());
            Program.FileSystem.AppendToLogFile("load benchmark: fingerprint written in " + fingerprintTime.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s to " + path, true);
        }

        private static Part Try(string name, Func<List<string>> lines)
        {
            var part = new Part { Name = name };
            try
            {
                part.Lines = lines() ?? new List<string>();
            }
            catch (Exception ex)
            {
                part.Lines = new List<string> { "FAILED: " + ex.GetType().Name + ": " + ex.Message };
            }
            part.Count = part.Lines.Count;
            part.Digest = Digest(part.Lines);
            return part;
        }

        private static string Digest(IEnumerable<string> lines)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", lines)));
                return Hex(hash);
            }
        }

        private static string Hex(byte[] bytes)
        {
            var builder = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                builder.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }

        /// <summary>The folder openBVE is in, with a separator, so that it can be taken off any path it is in.</summary>
        private static readonly string AppFolder = (Path.GetDirectoryName(typeof(LoadBenchmark).Assembly.Location) ?? string.Empty).TrimEnd('\\') + @"\";

        /// <summary>Takes out what depends on where openBVE was installed.</summary>
        private static string Normalize(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            while (true)
            {
                int index = text.IndexOf(AppFolder, StringComparison.OrdinalIgnoreCase);
                if (index < 0)
                {
                    break;
                }
                text = text.Substring(0, index) + @"<app>\" + text.Substring(index + AppFolder.Length);
            }
            /* The loading screen's background is drawn at random and so cannot be fingerprinted. */
            return Regex.Replace(text, @"loadingbkg_\d+", "loadingbkg_N", RegexOptions.IgnoreCase);
        }

        private static bool RandomBackground(string name)
        {
            return name.IndexOf("loadingbkg_N", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Formats a double so that the same value is always the same string.</summary>
        private static string R(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private static string V(Vector3 v)
        {
            return R(v.X) + "," + R(v.Y) + "," + R(v.Z);
        }

        private static string M(Matrix4D m)
        {
            return R(m.Row0.X) + "," + R(m.Row0.Y) + "," + R(m.Row0.Z) + "," + R(m.Row0.W) + ";" + R(m.Row1.X) + "," + R(m.Row1.Y) + "," + R(m.Row1.Z) + "," + R(m.Row1.W) + ";" + R(m.Row2.X) + "," + R(m.Row2.Y) + "," + R(m.Row2.Z) + "," + R(m.Row2.W) + ";" + R(m.Row3.X) + "," + R(m.Row3.Y) + "," + R(m.Row3.Z) + "," + R(m.Row3.W);
        }

        private static string TextureName(Texture texture)
        {
            if (texture == null)
            {
                return "none";
            }
            if (texture.Origin is PathOrigin origin)
            {
                return "path:" + Normalize(origin.Path).ToLowerInvariant() + Parameters(origin.Parameters);
            }
            return texture.Origin == null ? "no-origin" : texture.Origin.GetType().Name;
        }

        private static string Parameters(TextureParameters parameters)
        {
            if (parameters == null)
            {
                return "|params:null";
            }
            string clip = parameters.ClipRegion == null ? "-" : parameters.ClipRegion.Left + "," + parameters.ClipRegion.Top + "," + parameters.ClipRegion.Width + "," + parameters.ClipRegion.Height;
            string color = parameters.TransparentColor == null ? "-" : parameters.TransparentColor.Value.R + "," + parameters.TransparentColor.Value.G + "," + parameters.TransparentColor.Value.B;
            return "|clip:" + clip + "|transparent:" + color + "|alphaTexture:" + (parameters.TransparencyTexture == null ? "-" : "yes");
        }
#endregion

#region Fingerprint - the messages that were logged during the load
        private static List<string> MessagesPart()
        {
            return Interface.LogMessageSnapshot().Select(m => m.Type + "|" + m.FileNotFound + "|" + Normalize(m.Text)).OrderBy(x => x, StringComparer.Ordinal).ToList();
        }

        private static List<string> DecodeMessagesPart()
        {
            var lines = Interface.DecodeMessageSnapshot().Select(Normalize).ToList();
            lines.Sort(StringComparer.Ordinal);
            return lines;
        }

        private static List<string> StaticObjectsPart(MeshDigests meshes)
        {
            var lines = new List<string>();
            var states = Program.Renderer.StaticObjectStates;
            for (int i = 0; i < states.Count; i++)
            {
                ObjectState state = states[i];
                lines.Add(i + " " + (state == null ? "null" : meshes.Of(state.Prototype) + " T=" + M(state.Translation) + " R=" + M(state.Rotate) + " d=" + R(state.StartingDistance) + "," + R(state.EndingDistance) + " p=" + V(state.WorldPosition) + " shadow=" + state.DisableShadowCasting));
            }
            return lines;
        }

        private static List<string> DynamicObjectsPart(MeshDigests meshes)
        {
            /* The dynamic objects are raced by the loader threads, so their position in the list is not reproducible and
             * they are written as a multiset instead. */
            return Program.Renderer.DynamicObjectStates.ToArray().Select(delegate(ObjectState state)
            {
                return state == null ? "null" : meshes.Of(state.Prototype);
            }).OrderBy(x => x, StringComparer.Ordinal).ToList();
        }

        private static List<string> AnimatedWorldObjectsPart(MeshDigests meshes)
        {
            var lines = new List<string>();
            for (int i = 0; i < ObjectManager.AnimatedWorldObjectsUsed; i++)
            {
                WorldObject obj = ObjectManager.AnimatedWorldObjects[i];
                if (obj == null)
                {
                    lines.Add(i + " null");
                    continue;
                }
                var builder = new StringBuilder();
                builder.Append(i).Append(' ').Append(obj.GetType().Name).Append(" p=").Append(V(obj.Position)).Append(" tp=").Append(R(obj.TrackPosition)).Append(" d=").Append(V(obj.Direction)).Append(" r=").Append(R(obj.Radius)).Append(" visible=").Append(obj.Visible);
                if (obj.Object != null && obj.Object.States != null)
                {
                    builder.Append(" state=").Append(obj.Object.CurrentState).Append(" states=");
                    foreach (ObjectState state in obj.Object.States)
                    {
                        builder.Append(state == null ? "null" : meshes.Of(state.Prototype)).Append(',');
                    }
                }
                lines.Add(builder.ToString());
            }
            return lines;
        }

        private static List<string> TracksPart()
        {
            var lines = new List<string>();
            foreach (KeyValuePair<int, Track> pair in Program.CurrentRoute.Tracks.OrderBy(t => t.Key))
            {
                var builder = new StringBuilder();
                builder.Append(pair.Key).Append(' ').Append(pair.Value.Name).Append(' ').Append(pair.Value.Direction).Append(' ').Append(R(pair.Value.RailGauge)).Append(' ').Append(pair.Value.Elements == null ? 0 : pair.Value.Elements.Length);
                lines.Add(builder.ToString());
                /* Every track element, in one digest: each element's position, curvature, cant, pitch and world geometry,
                 * plus the types of the events on it. */
                if (pair.Value.Elements != null)
                {
                    using (SHA256 sha = SHA256.Create())
                    {
                        var elements = new StringBuilder();
                        foreach (TrackElement element in pair.Value.Elements)
                        {
                            elements.Append(R(element.StartingTrackPosition)).Append(',').Append(R(element.CurveRadius)).Append(',').Append(R(element.CurveCant)).Append(',').Append(R(element.CurveCantTangent)).Append(',').Append(R(element.AdhesionMultiplier)).Append(',').Append(R(element.Pitch)).Append(',').Append(V(element.WorldPosition)).Append(',').Append(V(element.WorldDirection)).Append(',').Append(V(element.WorldUp)).Append(',').Append(V(element.WorldSide)).Append(',').Append(element.IsDriveable).Append(',').Append(element.ContainsSwitch).Append(',').Append(element.InvalidElement).Append(",ev=").Append(element.Events == null ? "-" : string.Join("+", element.Events.Select(e => e == null ? "null" : e.GetType().Name)));
                            elements.Append('\n');
                        }
                        lines.Add("  elements " + Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(elements.ToString()))));
                    }
                }
            }
            return lines;
        }

        private static List<string> SectionsPart()
        {
            var lines = new List<string>();
            Section[] sections = Program.CurrentRoute.Sections;
            for (int i = 0; i < sections.Length; i++)
            {
                Section section = sections[i];
                lines.Add(i + " " + (section == null ? "null" : R(section.TrackPosition) + " " + section.Type + " st=" + section.StationIndex + " inv=" + section.Invisible + " aspect=" + section.CurrentAspect + " aspects=" + string.Join(";", (section.Aspects ?? new SectionAspect[0]).Select(a => a.Number + "@" + R(a.Speed))) + " prev=" + (section.PreviousSection != null) + " next=" + (section.NextSection != null) + " trains=" + (section.Trains == null ? 0 : section.Trains.Length)));
            }
            return lines;
        }

        private static List<string> StationsPart()
        {
            var lines = new List<string>();
            RouteStation[] stations = Program.CurrentRoute.Stations;
            for (int i = 0; i < stations.Length; i++)
            {
                RouteStation station = stations[i];
                lines.Add(i + " " + station.Name + " a=" + R(station.ArrivalTime) + " d=" + R(station.DepartureTime) + " stop=" + R(station.StopTime) + " jump=" + R(station.JumpTime) + "/" + station.JumpIndex + " fss=" + station.ForceStopSignal + " doors=" + station.OpenLeftDoors + "," + station.OpenRightDoors + " pos=" + R(station.DefaultTrackPosition) + "," + R(station.StopPosition) + " tol=" + R(station.ForwardTolerance) + "," + R(station.BackwardTolerance) + " mode=" + station.StopMode + " type=" + station.Type + " reopen=" + R(station.ReopenDoor) + "/" + station.ReopenStationLimit + " ratio=" + R(station.PassengerRatio) + " dummy=" + station.Dummy + " timetable=" + TextureName(station.TimetableDaytimeTexture) + "," + TextureName(station.TimetableNighttimeTexture) + " stops=" + string.Join(";", (station.Stops ?? new StationStop[0]).Select(s => R(s.TrackPosition) + "/" + R(s.ForwardTolerance) + "/" + R(s.BackwardTolerance) + "/" + s.Cars)));
            }
            return lines;
        }

        private static List<string> TrainsPart(MeshDigests meshes)
        {
            var lines = new List<string>();
            TrainBase[] trains;
            lock (Program.TrainManager.TrainsLock)
            {
                /* The order of the remote players' trains is not reproducible, so they are collected apart and written
                 * sorted after the others. */
                trains = Program.TrainManager.Trains.ToArray();
            }
            var remote = new List<string>();
            foreach (TrainBase train in trains)
            {
                List<string> target = train.Type == TrainType.RemotePlayerTrain ? remote : lines;
                target.Add("train " + train.Type + " " + train.State + " folder=" + Path.GetFileName(train.TrainFolder ?? string.Empty) + " cars=" + (train.Cars == null ? 0 : train.Cars.Length) + " driver=" + train.DriverCar + " camera=" + train.CameraCar + " section=" + train.CurrentSectionIndex + " plugin=" + (train.Plugin == null ? "-" : train.Plugin.PluginTitle + "/" + train.Plugin.PluginValid));
                if (train.Cars != null)
                {
                    for (int car = 0; car < train.Cars.Length; car++)
                    {
                        CarBase baseCar = train.Cars[car];
                        if (baseCar == null)
                        {
                            target.Add(" car " + car + " null");
                            continue;
                        }
                        var builder = new StringBuilder();
                        builder.Append(" car ").Append(car).Append(" l=").Append(R(baseCar.Length)).Append(" w=").Append(R(baseCar.Width)).Append(" h=").Append(R(baseCar.Height)).Append(" tp=").Append(R(baseCar.TrackPosition)).Append(" traction=").Append(baseCar.TractionModel == null ? "-" : baseCar.TractionModel.GetType().Name).Append(" motor=").Append(MotorSoundDigest(baseCar.TractionModel == null ? null : baseCar.TractionModel.MotorSounds)).Append(" brake=").Append(baseCar.CarBrake == null ? "-" : baseCar.CarBrake.GetType().Name).Append(" doors=").Append(baseCar.Doors == null ? 0 : baseCar.Doors.Length).Append(" section=").Append(baseCar.CurrentCarSection);
                        if (baseCar.CarSections != null)
                        {
                            foreach (KeyValuePair<CarSectionType, CarSection> pair in baseCar.CarSections.OrderBy(s => s.Key))
                            {
                                builder.Append(' ').Append(pair.Key).Append('[').Append(SectionDigest(pair.Value, meshes)).Append(']');
                            }
                        }
                        builder.Append(" bogies=").Append(BogieDigest(baseCar.FrontBogie, meshes)).Append(',').Append(BogieDigest(baseCar.RearBogie, meshes));
                        target.Add(builder.ToString());
                    }
                }
            }
            lines.AddRange(remote.OrderBy(x => x, StringComparer.Ordinal));
            return lines;
        }

        private static string MotorSoundDigest(AbstractMotorSound motor)
        {
            if (!(motor is BVEMotorSound bve))
            {
                return motor == null ? "-" : motor.GetType().Name;
            }
            var builder = new StringBuilder();
            foreach (BVEMotorSoundTable table in bve.Tables ?? new BVEMotorSoundTable[0])
            {
                foreach (BVEMotorSoundTableEntry entry in table.Entries ?? new BVEMotorSoundTableEntry[0])
                {
                    builder.Append(entry.SoundIndex).Append('/').Append(R(entry.Pitch)).Append('/').Append(R(entry.Gain)).Append(';');
                }
                builder.Append('|');
            }
            using (SHA256 sha = SHA256.Create())
            {
                return "bve:" + Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString()))).Substring(0, 16);
            }
        }

        private static string SectionDigest(CarSection section, MeshDigests meshes)
        {
            if (section == null || section.Groups == null)
            {
                return "-";
            }
            var builder = new StringBuilder();
            foreach (ElementsGroup group in section.Groups)
            {
                builder.Append('g');
                foreach (AnimatedObject element in group?.Elements ?? new AnimatedObject[0])
                {
                    foreach (ObjectState state in element?.States ?? new ObjectState[0])
                    {
                        builder.Append(state == null ? "null" : meshes.Of(state.Prototype)).Append(',');
                    }
                    builder.Append(';');
                }
                /* A section can hold no elements at all but only keyframes, and then the geometry is reached at run time
                 * and is as much a part of what has been loaded as the elements are. */
                if (group?.Keyframes?.Objects != null)
                {
                    builder.Append('k');
                    foreach (ObjectState state in group.Keyframes.Objects)
                    {
                        builder.Append(state == null ? "null" : meshes.Of(state.Prototype)).Append(',');
                    }
                }
            }
            using (SHA256 sha = SHA256.Create())
            {
                return section.Groups.Length + ":" + Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString()))).Substring(0, 16);
            }
        }

        private static string BogieDigest(Bogie bogie, MeshDigests meshes)
        {
            if (bogie == null || bogie.CarSections == null)
            {
                return "-";
            }
            return string.Join("+", bogie.CarSections.Select(s => SectionDigest(s, meshes)));
        }

        private static List<string> TfosPart()
        {
            return Program.TrainManager.TFOs.Select(t => t.GetType().Name + " " + t.State + " cars=" + (t as TrainBase == null ? -1 : (t as TrainBase).Cars == null ? 0 : (t as TrainBase).Cars.Length)).ToList();
        }

        private static List<string> VisibleFacesPart(MeshDigests meshes)
        {
            var lines = new List<string>();
            VisibleObjectLibrary library = Program.Renderer.VisibleObjects;
            lock (library.LockObject)
            {
                AddFaces(lines, "opaque", library.OpaqueFaces, meshes);
                AddFaces(lines, "alpha", library.AlphaFaces, meshes);
                AddFaces(lines, "overlayOpaque", library.OverlayOpaqueFaces, meshes);
                AddFaces(lines, "overlayAlpha", library.OverlayAlphaFaces, meshes);
            }
            return lines;
        }

        private static void AddFaces(List<string> lines, string list, IEnumerable<FaceState> faces, MeshDigests meshes)
        {
            var contents = new List<string>();
            foreach (FaceState face in faces)
            {
                contents.Add(list + " " + (face == null || face.Object == null ? "null" : meshes.Of(face.Object.Prototype) + " m=" + face.Face.Material + " v=" + (face.Face.Vertices == null ? 0 : face.Face.Vertices.Length) + " p=" + V(face.Object.WorldPosition)));
            }
            lines.Add(list + " count=" + contents.Count);
            /* Sorted, because the order of the faces is the order in which the loader threads finished and is nothing
             * but scheduling noise. */
            lines.AddRange(contents.OrderBy(x => x, StringComparer.Ordinal));
        }
#endregion

#region Fingerprint - the textures that were loaded

        /// <summary>Returns the textures that were actually registered. The registry array is larger than the count and
        /// its tail is left over from whatever was there before.</summary>
        private static Texture[] RegisteredTextures()
        {
            Texture[] all = TextureManager.RegisteredTextures;
            int count = Math.Min(Program.Renderer.TextureManager.GetNumberOfRegisteredTextures(), all.Length);
            var copy = new Texture[count];
            Array.Copy(all, copy, count);
            return copy;
        }

        private static List<string> TexturesPart()
        {
            return RegisteredTextures().Select(t => t == null ? "null" : TextureName(t) + " format=" + t.PixelFormat + " frames=" + t.MultipleFrames).OrderBy(x => x, StringComparer.Ordinal).ToList();
        }

        private static List<string> TexturesInOrderPart()
        {
            return RegisteredTextures().Select(t => t == null ? "null" : TextureName(t)).ToList();
        }

        private static List<string> UploadedTexturesPart()
        {
            var lines = new List<string>();
            foreach (Texture texture in RegisteredTextures())
            {
                if (texture == null || texture.OpenGlTextures == null)
                {
                    continue;
                }
                int wraps = 0;
                for (int i = 0; i < texture.OpenGlTextures.Length; i++)
                {
                    if (texture.OpenGlTextures[i] != null && texture.OpenGlTextures[i].Valid)
                    {
                        wraps |= 1 << i;
                    }
                }
                if (wraps != 0)
                {
                    lines.Add(TextureName(texture) + " wraps=" + wraps + " transparency=" + texture.Transparency + " size=" + texture.Width + "x" + texture.Height);
                }
            }
            lines.Sort(StringComparer.Ordinal);
            return lines;
        }

        /// <summary>Loads every path texture again and digests its pixels, so that a texture whose content differs shows
        /// up even when its name, size and format agree.</summary>
        private static List<string> TexturePixelsPart()
        {
            Texture[] textures = RegisteredTextures().Where(t => t != null && t.Origin is PathOrigin).ToArray();
            var lines = new string[textures.Length];
            Parallel.For(0, textures.Length, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 2) }, delegate (int i)
            {
                string name = TextureName(textures[i]);
                try
                {
                    Texture loaded;
                    if (!textures[i].Origin.GetTexture(out loaded) || loaded == null)
                    {
                        lines[i] = name + " failed";
                        return;
                    }
                    string content;
                    using (SHA256 sha = SHA256.Create())
                    {
                        content = loaded.MultipleFrames ? "frames=" + loaded.TotalFrames : Hex(sha.ComputeHash(loaded.Bytes)).Substring(0, 24);
                    }
                    lines[i] = name + " " + loaded.Width + "x" + loaded.Height + " " + loaded.PixelFormat + " " + (loaded.MultipleFrames ? "-" : loaded.GetTransparencyType().ToString()) + " " + (RandomBackground(name) ? "random" : content);
                }
                catch (Exception ex)
                {
                    lines[i] = name + " threw " + ex.GetType().Name;
                }
            });
            return lines.OrderBy(x => x, StringComparer.Ordinal).ToList();
        }
#endregion

#region Fingerprint - sounds
        private static List<string> SoundsPart()
        {
            return new List<string>
            {
                "buffers=" + Program.Sounds.GetNumberOfRegisteredBuffers()
            };
        }
#endregion

#region Fingerprint - the frames
        /// <summary>Writes a frame that has been read back to a PNG and reports its size and a digest of its bytes.</summary>
        private static List<string> FramePart(byte[] pixels, string png)
        {
            if (pixels == null)
            {
                return new List<string> { "not read" };
            }
            /* The digest is of the bytes in the order they were read back. */
            string digest;
            using (SHA256 sha = SHA256.Create())
            {
                digest = Hex(sha.ComputeHash(pixels));
            }
            try
            {
                using (var bitmap = new System.Drawing.Bitmap(frameWidth, frameHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, frameWidth, frameHeight), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    try
                    {
                        /* OpenGL hands the rows back bottom row first, so they are written in reverse to give the picture
                         * the right way up. */
                        for (int y = 0; y < frameHeight; y++)
                        {
                            System.Runtime.InteropServices.Marshal.Copy(pixels, (frameHeight - 1 - y) * frameWidth * 4, data.Scan0 + y * data.Stride, frameWidth * 4);
                        }
                    }
                    finally
                    {
                        bitmap.UnlockBits(data);
                    }
                    bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            catch (Exception ex)
            {
                Program.FileSystem.AppendToLogFile("load benchmark: could not save " + png + ": " + ex.Message, true);
            }
            return new List<string>
            {
                frameWidth + "x" + frameHeight + " " + digest
            };
        }

#endregion

        /// <summary>Identity-based comparer, so that dictionaries of the prototype objects behave.</summary>
        private sealed class IdentityComparer : IEqualityComparer<object>
        {
            public new bool Equals(object x, object y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(object obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }
        }

        /// <summary>One fingerprinted part of the load.</summary>
        private sealed class Part
        {
            internal string Name;
            internal int Count;
            internal string Digest;
            internal List<string> Lines;
        }

        /// <summary>Digests a static mesh once, so that the object itself can be told apart from its position. Each
        /// prototype's digest covers its mesh, its materials and its track distances.</summary>
        private sealed class MeshDigests
        {
            private readonly Dictionary<object, string> digests = new Dictionary<object, string>(new IdentityComparer());

            internal string Of(StaticObject prototype)
            {
                if (prototype == null || prototype.Mesh == null)
                {
                    return "null";
                }
                string digest;
                if (digests.TryGetValue(prototype, out digest))
                {
                    return digest;
                }
                digest = Compute(prototype);
                digests[prototype] = digest;
                return digest;
            }

            private static string Compute(StaticObject prototype)
            {
                StaticObject proto = prototype;
                Mesh mesh = proto.Mesh;
                var builder = new StringBuilder();
                builder.Append("dynamic=").Append(proto.Dynamic).Append(";start=").Append(R(proto.StartingTrackDistance)).Append(";end=").Append(R(proto.EndingTrackDistance)).Append('\n');
                foreach (VertexTemplate vertex in mesh.Vertices ?? new VertexTemplate[0])
                {
                    /* The concrete type is written first, because a ColoredVertex and a VertexTemplate draw differently. */
                    builder.Append(vertex?.GetType().Name).Append(':').Append(vertex == null ? "-" : V(vertex.Coordinates) + "," + R(vertex.TextureCoordinates.X) + "," + R(vertex.TextureCoordinates.Y));
                    if (vertex is ColoredVertex colored)
                    {
                        builder.Append(",c=").Append(R(colored.Color.R)).Append(',').Append(R(colored.Color.G)).Append(',').Append(R(colored.Color.B)).Append(',').Append(R(colored.Color.A));
                    }
                    else if (vertex is AnimatedVertex animated)
                    {
                        builder.Append(",m=").Append(animated.MatrixChain == null ? "-" : string.Join(",", animated.MatrixChain));
                    }
                    else if (vertex is LightMappedVertex lightMapped)
                    {
                        builder.Append(",l=").Append(R(lightMapped.LightMapCoordinates.X)).Append(',').Append(R(lightMapped.LightMapCoordinates.Y));
                    }
                    builder.Append('\n');
                }
                foreach (MeshFace face in mesh.Faces ?? new MeshFace[0])
                {
                    builder.Append("f").Append(face.Material).Append(',').Append((int)face.Flags).Append(':');
                    foreach (MeshFaceVertex faceVertex in face.Vertices ?? new MeshFaceVertex[0])
                    {
                        builder.Append(faceVertex.Index).Append('/').Append(V(faceVertex.Normal)).Append(' ');
                    }
                    builder.Append('\n');
                }
                foreach (MeshMaterial material in mesh.Materials ?? new MeshMaterial[0])
                {
                    var m = material;
                    builder.Append("m").Append((int)m.Flags).Append(',').Append(m.Color.R).Append(',').Append(m.Color.G).Append(',').Append(m.Color.B).Append(',').Append(m.Color.A).Append("|t=").Append(m.TransparentColor.R).Append(',').Append(m.TransparentColor.G).Append(',').Append(m.TransparentColor.B).Append("|e=").Append(m.EmissiveColor.R).Append(',').Append(m.EmissiveColor.G).Append(',').Append(m.EmissiveColor.B).Append(',').Append(m.EmissiveColor.A).Append("|s=").Append(m.SpecularColor.R).Append(',').Append(m.SpecularColor.G).Append(',').Append(m.SpecularColor.B).Append("|day=").Append(TextureName(m.DaytimeTexture)).Append("|night=").Append(TextureName(m.NighttimeTexture)).Append("|light=").Append(TextureName(m.LightMapTexture)).Append("|blend=").Append((int)m.BlendMode).Append("|glow=").Append(m.GlowAttenuationData).Append("|wrap=").Append(m.WrapMode.HasValue ? ((int)m.WrapMode.Value).ToString(CultureInfo.InvariantCulture) : "-").Append('\n');
                }
                using (SHA256 sha = SHA256.Create())
                {
                    return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString()))).Substring(0, 24);
                }
            }
        }
    }
}
