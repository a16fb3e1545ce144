using System.Collections.Generic;
using System.Drawing;

namespace CyvaNex
{
	/// <summary>
	/// A plain stand-in for the platform's sound player, which we don't have: it makes no sound but
	/// keeps what the engine asks of each loaded sound (playing, paused, volume, pan, speed,
	/// position). A sound plays until it is stopped; nothing ends by itself.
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
		}

		/// <summary>Loaded sounds by the handle LoadSound returned.</summary>
		public readonly Dictionary<int, Sound> Sounds = new Dictionary<int, Sound>();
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
			s.Paused = false;
		}

		public override bool IsSoundLoopped(object handle) => Get(handle).Loop;

		public override void StopSound(object handle) => Get(handle).Playing = false;

		public override void SetSoundVolume(object handle, float volume) => Get(handle).Volume = volume;

		public override void SetSoundPan(object handle, float pan) => Get(handle).Pan = pan;

		public override float GetSoundVolume(object handle) => Get(handle).Volume;

		public override bool IsSoundStopped(object handle) => !Get(handle).Playing;

		public override bool IsSoundPaused(object handle) => Get(handle).Paused;

		public override void SetSoundPaused(object handle, bool pause) => Get(handle).Paused = pause;

		public override void SetSoundPosition(object handle, PointF position, float height = 0)
		{
			var s = Get(handle);
			s.Position = position;
			s.Height = height;
		}

		public override int LoadSound(string fileName, bool loop = false, bool is3D = false)
		{
			Sounds[++_LastHandle] = new Sound { FileName = fileName, Loop = loop, Is3D = is3D };
			return _LastHandle;
		}

		public override void UnLoadSound(object handle) => Sounds.Remove((int)handle);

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
				s.Paused = pause;
		}

		public override void SetSoundTime(object handle, double second) => Get(handle).Time = second;
	}
}
