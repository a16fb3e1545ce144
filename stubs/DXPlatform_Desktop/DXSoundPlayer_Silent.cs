using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;

namespace CyvaNex
{
	/// <summary>
	/// A plain stand-in for the platform's sound player, which we don't have: it makes no sound but
	/// keeps what the engine asks of each loaded sound (playing, paused, volume, pan, speed,
	/// position). A one-shot ends once the length in its WAV header has played (paused time not
	/// counted); a loop, or a file with no WAV header, plays until it is stopped. A sound that has
	/// stopped is freed.
	/// </summary>
	public class DXSoundPlayer_Silent : DXSoundPlayer
	{
		public class Sound
		{
			public string FileName;
			public bool Loop, Is3D, Playing, Paused;
			public float Volume = 1, Pan, Speed = 1, Height, MinDistance, MaxDistance;
			public PointF Position;
			public double Time;
			public double Length = double.PositiveInfinity; // seconds
			public readonly Stopwatch Played = new Stopwatch(); // time played, pauses left out
		}

		/// <summary>Loaded sounds by the handle LoadSound returned (the engine calls from two threads).</summary>
		public readonly ConcurrentDictionary<int, Sound> Sounds = new ConcurrentDictionary<int, Sound>();
		public PointF ActorPosition;
		public float ActorHeight;
		int _LastHandle;

		Sound Get(object handle)
		{
			Sounds.TryGetValue((int)handle, out var sound);
			return sound ?? new Sound();
		}

		public override void Init()
		{
		}

		public override void Finish()
		{
			Sounds.Clear();
		}

		public override void Clear()
		{
			Sounds.Clear();
		}

		public override void PlaySound(object handle)
		{
			var s = Get(handle);
			s.Playing = true;
			Pause(s, false);
		}

		static void Pause(Sound s, bool pause)
		{
			s.Paused = pause;
			if (pause)
				s.Played.Stop();
			else if (s.Playing)
				s.Played.Start();
		}

		public override bool IsSoundLoopped(object handle) => Get(handle).Loop;

		public override void StopSound(object handle)
		{
			Get(handle).Playing = false;
			UnLoadSound(handle);
		}

		public override void SetSoundVolume(object handle, float volume) => Get(handle).Volume = volume;

		public override void SetSoundPan(object handle, float pan) => Get(handle).Pan = pan;

		public override float GetSoundVolume(object handle) => Get(handle).Volume;

		public override bool IsSoundStopped(object handle)
		{
			var s = Get(handle);
			if (s.Playing && (s.Loop || s.Played.Elapsed.TotalSeconds < s.Length))
				return false;
			StopSound(handle);
			return true;
		}

		public override bool IsSoundPaused(object handle) => Get(handle).Paused;

		public override void SetSoundPaused(object handle, bool pause) => Pause(Get(handle), pause);

		public override void SetSoundPosition(object handle, PointF position, float height = 0)
		{
			var s = Get(handle);
			s.Position = position;
			s.Height = height;
		}

		public override int LoadSound(string fileName, bool loop = false, bool is3D = false)
		{
			Sounds[++_LastHandle] = new Sound { FileName = fileName, Loop = loop, Is3D = is3D, Length = WavLength(fileName) };
			return _LastHandle;
		}

		/// <summary>Seconds of sound in a WAV file: its data chunk's size over the byte rate in its fmt chunk.</summary>
		static double WavLength(string fileName)
		{
			try
			{
				using (var r = new BinaryReader(File.OpenRead(fileName)))
				{
					var head = Encoding.ASCII.GetString(r.ReadBytes(12));
					if (!head.StartsWith("RIFF") || !head.EndsWith("WAVE"))
						return double.PositiveInfinity;
					int byteRate = 0;
					while (true)
					{
						var chunk = Encoding.ASCII.GetString(r.ReadBytes(4));
						int size = r.ReadInt32();
						if (chunk == "data")
							return (double)size / byteRate;
						var body = r.ReadBytes(size);
						if (chunk == "fmt ")
							byteRate = BitConverter.ToInt32(body, 8);
					}
				}
			}
			catch (EndOfStreamException)
			{
				return double.PositiveInfinity;
			}
		}

		public override void UnLoadSound(object handle) => Sounds.TryRemove((int)handle, out _);

		public override void SetActorPosition(PointF value, float height = 0)
		{
			ActorPosition = value;
			ActorHeight = height;
		}

		public override void SetSoundDistances(object handle, float minDistante, float maxDistance)
		{
			var s = Get(handle);
			s.MinDistance = minDistante;
			s.MaxDistance = maxDistance;
		}

		public override void SetSoundSpeed(object handle, float speed) => Get(handle).Speed = speed;

		public override float GetSoundSpeed(object handle) => Get(handle).Speed;

		public override void PauseAll(bool pause)
		{
			foreach (var s in Sounds.Values)
				Pause(s, pause);
		}

		public override void SetSoundTime(object handle, double second) => Get(handle).Time = second;
	}
}
