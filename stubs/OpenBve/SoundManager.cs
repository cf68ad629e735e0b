// Stand-in for openBVE's SoundManager library: only the types and members the client calls, written from its callers.
// No audio device is opened: a source plays for its buffer's length (read from a WAVE file's header) and then stands stopped.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using OpenBveApi.Math;
using OpenBveApi.Sounds;

namespace SoundManager
{
	/// <summary>A sound file, registered once.</summary>
	public class SoundBuffer
	{
		public readonly string Origin;
		public readonly double Radius;
		/// <summary>Seconds the sound lasts.</summary>
		public readonly double Duration;

		internal SoundBuffer(string origin, double radius)
		{
			Origin = origin;
			Radius = radius;
			try
			{
				using (NAudio.Wave.WaveFileReader reader = new NAudio.Wave.WaveFileReader(origin)) Duration = reader.TotalTime.TotalSeconds;
			}
			catch (Exception)
			{
				Duration = 0.0;
			}
		}
	}

	/// <summary>A buffer playing at a place.</summary>
	public class SoundSource
	{
		public readonly SoundBuffer Buffer;
		public readonly bool Looped;
		public Vector3 Position;
		private readonly Stopwatch playing = Stopwatch.StartNew();
		private bool stopped;

		internal SoundSource(SoundBuffer buffer, Vector3 position, bool looped)
		{
			Buffer = buffer;
			Position = position;
			Looped = looped;
		}

		public SoundSourceState State => stopped || !Looped && playing.Elapsed.TotalSeconds >= Buffer.Duration ? SoundSourceState.Stopped : SoundSourceState.Playing;

		public void Stop()
		{
			stopped = true;
		}
	}

	/// <summary>The game's sounds (Program.Sounds).</summary>
	public class SoundsBase
	{
		private readonly List<SoundBuffer> buffers = new List<SoundBuffer>();
		[ThreadStatic]
		private static int suppressed;

		public SoundBuffer RegisterBuffer(string path, double radius)
		{
			lock (buffers)
			{
				SoundBuffer buffer = buffers.Find(b => string.Equals(b.Origin, path, StringComparison.OrdinalIgnoreCase));
				if (buffer == null) buffers.Add(buffer = new SoundBuffer(path, radius));
				return buffer;
			}
		}

		public int GetNumberOfRegisteredBuffers()
		{
			lock (buffers) return buffers.Count;
		}

		/// <summary>Plays a buffer; null while sound events are suppressed.</summary>
		public SoundSource PlaySound(SoundBuffer buffer, double pitch, double volume, Vector3 position, bool looped)
		{
			return buffer == null || suppressed > 0 ? null : new SoundSource(buffer, position, looped);
		}

		public bool IsPlaying(SoundSource source)
		{
			return source != null && source.State == SoundSourceState.Playing;
		}

		/// <summary>Holds back the sounds that events would play until the scope is disposed (as when a train is placed).</summary>
		public static IDisposable SuppressSoundEventsScope()
		{
			suppressed++;
			return new Scope();
		}

		private sealed class Scope : IDisposable
		{
			private bool done;

			public void Dispose()
			{
				if (done) return;
				done = true;
				suppressed--;
			}
		}
	}
}
