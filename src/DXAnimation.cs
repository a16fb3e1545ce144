/*
 * Runs a pooled, cloneable animation made of clips and combines their output into an object state
 * on each tick. Advance does the per-tick work in this order: it scales or zeroes the step, waits
 * out Delay, fires OnStarted once, then shows the object and plays the sound. It then runs the
 * clips in list order, frees finished clips back to DXPool, and fires OnFinished once none remain.
 * Clips come from DXPool through NewClip. Clear returns them to the pool and restores the initial
 * flags so the instance can be reused from the pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaNex.Serialization;

namespace CyvaNex
{
	public sealed class DXAnimation : ICloneable, IDXPoolable
	{
		/// <summary>
		/// Bitfield behind the bool properties. The initial value and Clear both leave only
		/// FirstAdvance set.
		/// </summary>
		[Flags]
		private enum TFlags
		{
			None = 0,
			RemoveObject = 1,
			MakeObjectVisible = 4,
			FirstAdvance = 8,
			SoundLoop = 0x10,
			Paused = 0x20,
			Started = 0x40,
			FollowGameSpeed = 0x80
		}

		public delegate void Delegate_OnAnimationFinished(DXAnimation animation);

		public Action<DXObject, DXObjectState, double> OnAdvance { get; set; }

		public Delegate_OnAnimationFinished OnFinished;

		public Action<DXAnimation> OnStarted;

		private DXAnimation.TFlags _Flags = DXAnimation.TFlags.FirstAdvance;

		private List<DXClip> _Clips = new List<DXClip>();

		private DXObject _CurrentObject;

		private int _Delay;

		private double _CurrentTime;

		private string _Sound;

		private int? _MaxDuration;

		/// <summary>
		/// Positional access to the clip list. An out-of-range index throws like any List indexer.
		/// </summary>
		public DXClip this[int nClip]
		{
			get
			{
				return this.Clips[nClip];
			}
			set
			{
				this.Clips[nClip] = value;
			}
		}

		public bool RemoveObject
		{
			get
			{
				return (this._Flags & DXAnimation.TFlags.RemoveObject) == DXAnimation.TFlags.RemoveObject;
			}
			// Advance sets this when any clip flagged RemoveObjectWhenFinished ends or is cut off
			// by MaxDuration. Clear resets it.
			internal set
			{
				if (value)
				{
					this._Flags |= DXAnimation.TFlags.RemoveObject;
				}
				else
				{
					this._Flags &= ~DXAnimation.TFlags.RemoveObject;
				}
			}
		}

		public bool MakeObjectVisible
		{
			get
			{
				return (this._Flags & DXAnimation.TFlags.MakeObjectVisible) == DXAnimation.TFlags.MakeObjectVisible;
			}
			set
			{
				if (value)
				{
					this._Flags |= DXAnimation.TFlags.MakeObjectVisible;
				}
				else
				{
					this._Flags &= ~DXAnimation.TFlags.MakeObjectVisible;
				}
			}
		}

		public bool FirstAdvance
		{
			get
			{
				return (this._Flags & DXAnimation.TFlags.FirstAdvance) == DXAnimation.TFlags.FirstAdvance;
			}
			set
			{
				if (value)
				{
					this._Flags |= DXAnimation.TFlags.FirstAdvance;
				}
				else
				{
					this._Flags &= ~DXAnimation.TFlags.FirstAdvance;
				}
			}
		}

		public bool SoundLoop
		{
			get
			{
				return (this._Flags & DXAnimation.TFlags.SoundLoop) == DXAnimation.TFlags.SoundLoop;
			}
			set
			{
				if (value)
				{
					this._Flags |= DXAnimation.TFlags.SoundLoop;
				}
				else
				{
					this._Flags &= ~DXAnimation.TFlags.SoundLoop;
				}
			}
		}

		public bool Paused
		{
			get
			{
				return (this._Flags & DXAnimation.TFlags.Paused) == DXAnimation.TFlags.Paused;
			}
			set
			{
				if (value)
				{
					this._Flags |= DXAnimation.TFlags.Paused;
				}
				else
				{
					this._Flags &= ~DXAnimation.TFlags.Paused;
				}
			}
		}

		public bool Started
		{
			get
			{
				return (this._Flags & DXAnimation.TFlags.Started) == DXAnimation.TFlags.Started;
			}
			set
			{
				if (value)
				{
					this._Flags |= DXAnimation.TFlags.Started;
				}
				else
				{
					this._Flags &= ~DXAnimation.TFlags.Started;
				}
			}
		}

		public bool FollowGameSpeed
		{
			get
			{
				return (this._Flags & DXAnimation.TFlags.FollowGameSpeed) == DXAnimation.TFlags.FollowGameSpeed;
			}
			set
			{
				if (value)
				{
					this._Flags |= DXAnimation.TFlags.FollowGameSpeed;
				}
				else
				{
					this._Flags &= ~DXAnimation.TFlags.FollowGameSpeed;
				}
			}
		}

		public double CurrentTime
		{
			get
			{
				return this._CurrentTime;
			}
			set
			{
				this._CurrentTime = value;
			}
		}

		public int? MaxDuration
		{
			get
			{
				return this._MaxDuration;
			}
			set
			{
				this._MaxDuration = value;
			}
		}

		public string Sound
		{
			get
			{
				return this._Sound;
			}
			set
			{
				this._Sound = value;
			}
		}

		public List<DXClip> Clips
		{
			get
			{
				return this._Clips;
			}
			set
			{
				this._Clips = value;
			}
		}

		public bool Animating
		{
			get
			{
				return !this.Finished;
			}
		}

		/// <summary>
		/// True as soon as the clip list is empty, including an animation that never had clips.
		/// Advance then returns the incoming state unchanged.
		/// </summary>
		public bool Finished
		{
			get
			{
				return this._Clips.Count == 0;
			}
		}

		/// <summary>
		/// The longest clip plus the delay, optionally capped. For example, clips of 300 and 500
		/// with Delay 100 give 600, or 400 if MaxDuration is 400.
		/// </summary>
		public int TotalDuration
		{
			get
			{
				int num = 0;
				foreach (DXClip current in this._Clips)
				{
					num = Math.Max(num, current.TotalDuration);
				}
				num += this._Delay;
				if (this._MaxDuration.HasValue)
				{
					return Math.Min(this._MaxDuration.Value, num);
				}
				return num;
			}
		}

		public int Delay
		{
			get
			{
				return this._Delay;
			}
			set
			{
				this._Delay = value;
			}
		}

		[ExcludeFromSerialization]
		public DXObject CurrentObject
		{
			get
			{
				return this._CurrentObject;
			}
			internal set
			{
				this._CurrentObject = value;
			}
		}

		/// <summary>
		/// For example, a clip at 200 of 500 leaves 300. With Delay 100 already passed at
		/// CurrentTime 250 nothing is added, and MaxDuration 400 caps the result at 150.
		/// </summary>
		public double RemainingTime
		{
			get
			{
				double num = 0.0;
				foreach (DXClip current in this._Clips)
				{
					num = Math.Max(num, (double)(current.TotalDuration - current.CurrentTime));
				}
				num += Math.Max(0.0, this._Delay - this._CurrentTime);
				if (this._MaxDuration.HasValue)
				{
					return Math.Min(num, this._MaxDuration.Value - this._CurrentTime);
				}
				return num;
			}
		}

		public DXAnimation()
		{
		}

		/// <summary>
		/// Frees each clip to the pool before emptying the list, so callers must not keep using
		/// clips obtained from this animation afterwards.
		/// </summary>
		public void Clear()
		{
			this.OnAdvance = null;
			foreach (DXClip current in this._Clips)
			{
				DXPool.Free(current);
			}
			this._Clips.Clear();
			this._CurrentTime = 0.0;
			this._CurrentObject = null;
			this._Delay = 0;
			this._Sound = null;
			this._MaxDuration = null;
			this._Flags = DXAnimation.TFlags.FirstAdvance;
			this.OnFinished = null;
			this.OnStarted = null;
		}

		public void OnPoolFree()
		{
			this.Clear();
		}

		public void OnPoolNew()
		{
		}

		/// <summary>
		/// Returns the first clip whose ID matches and skips null entries. Returns null when
		/// nothing matches.
		/// </summary>
		public DXClip ClipByID(string id)
		{
			foreach (DXClip current in this._Clips)
			{
				if (current != null && current.ID == id)
				{
					return current;
				}
			}
			return null;
		}

		public DXClip NewClip(bool loop = false, bool removeObjectWhenFinished = false)
		{
			DXClip dXClip = DXPool.New<DXClip>();
			dXClip.Loop = loop;
			dXClip.RemoveObjectWhenFinished = removeObjectWhenFinished;
			this._Clips.Add(dXClip);
			return dXClip;
		}

		/// <summary>
		/// The parameter order differs from the other overload: removeObjectWhenFinished comes
		/// before loop here.
		/// </summary>
		public DXClip NewClip(string id, bool removeObjectWhenFinished = false, bool loop = false)
		{
			DXClip dXClip = DXPool.New<DXClip>();
			dXClip.ID = id;
			dXClip.RemoveObjectWhenFinished = removeObjectWhenFinished;
			this._Clips.Add(dXClip);
			dXClip.Loop = loop;
			return dXClip;
		}

		public void RemoveClips(string id)
		{
			// Walks backward so that RemoveAt does not shift the indices still to be visited.
			// Every clip with the ID is removed and freed.
			for (int i = this._Clips.Count - 1; i >= 0; i--)
			{
				if (this._Clips[i].ID == id)
				{
					DXClip item = this._Clips[i];
					this._Clips.RemoveAt(i);
					DXPool.Free(item);
				}
			}
		}

		public DXObjectState Advance(DXObject owner, DXObjectState eOriginal, double advance)
		{
			// FollowGameSpeed is checked first, so a paused animation that follows game speed
			// still advances, scaled by GameSpeed.
			if (this.FollowGameSpeed)
			{
				advance *= DXGame.Current.GameSpeed;
			}
			else if (this.Paused)
			{
				advance = 0.0;
			}
			// Once elapsed time reaches MaxDuration the remaining clips are returned to the pool
			// and OnFinished fires, so Finished becomes true and the animation stops on this or any
			// later call.
			if (this._MaxDuration.HasValue && (double)this._MaxDuration.Value <= this._CurrentTime && !this.Finished)
			{
				foreach (DXClip current in this._Clips)
				{
					if (current.RemoveObjectWhenFinished)
					{
						this.RemoveObject = true;
					}
					DXPool.Free(current);
				}
				this.Clips.Clear();
				if (this.OnFinished != null)
				{
					this.OnFinished(this);
				}
				return eOriginal;
			}
			if (this.Finished)
			{
				return eOriginal;
			}
			// CurrentTime counts from the start, delay included. With Delay 100 and steps of 40,
			// the first two calls (40, 80) return early. At 120 the clips receive the whole 40
			// step.
			this._CurrentTime += advance;
			if (this._CurrentTime <= (double)this._Delay)
			{
				return eOriginal;
			}
			if (!this.Started)
			{
				this.Started = true;
				if (this.OnStarted != null)
				{
					this.OnStarted(this);
				}
			}
			// One-shot: the flag clears itself after making the owner visible.
			if (this.MakeObjectVisible)
			{
				owner.Visible = true;
				this.MakeObjectVisible = false;
			}
			// Plays the sound only on the first step past the delay, not on each tick.
			if (this.FirstAdvance)
			{
				this.FirstAdvance = false;
				if (this.Sound != null)
				{
					DXSoundSystem.PlaySound(this._Sound, this.SoundLoop, 0, 1f);
				}
			}
			// Each clip receives the state produced by the previous one, so list order decides how
			// clip effects layer.
			DXObjectState dXObjectState = eOriginal;
			for (int i = 0; i < this._Clips.Count; i++)
			{
				DXClip dXClip = null;
				// Without a debugger attached, a failed index read (for example, after a callback
				// shrank the list) skips the clip. With a debugger attached, the exception
				// propagates.
				try
				{
					dXClip = this._Clips[i];
				}
				catch when (!DXGame.IsDebuggerAttached)
				{
					continue;
				}
				dXObjectState = dXClip.Advance(dXObjectState, advance);
			}
			// Backward walk for the same index-safe removal as RemoveClips.
			for (int j = this._Clips.Count - 1; j >= 0; j--)
			{
				DXClip dXClip2 = null;
				try
				{
					dXClip2 = this._Clips[j];
				}
				catch when (!DXGame.IsDebuggerAttached)
				{
					continue;
				}
				if (dXClip2.Finished)
				{
					if (dXClip2.RemoveObjectWhenFinished)
					{
						this.RemoveObject = true;
					}
					DXPool.Free(dXClip2);
					this._Clips.RemoveAt(j);
				}
			}
			// The callback gets the original state, not the combined result, and the already
			// scaled step.
			if (this.OnAdvance != null)
			{
				this.OnAdvance(owner, eOriginal, advance);
			}
			// Fires on the call that removes the last clip. Later calls stop at the Finished
			// check, so it fires once unless clips are added again.
			if (this.Finished && this.OnFinished != null)
			{
				this.OnFinished(this);
			}
			return dXObjectState;
		}

		/// <summary>
		/// Clones the animation and then replaces its clip list with each clip's Inverse, keeping
		/// the order.
		/// </summary>
		public DXAnimation Inverse()
		{
			DXAnimation dXAnimation = (DXAnimation)this.Clone();
			dXAnimation.Clips = dXAnimation.Clips.Select((DXClip c) => c.Inverse()).ToList<DXClip>();
			return dXAnimation;
		}

		/// <summary>
		/// MemberwiseClone copies flags, times and delegate references, so OnFinished and OnStarted
		/// handlers are shared with the original. Clips are cloned into a new list, and
		/// CurrentObject is cleared.
		/// </summary>
		public object Clone()
		{
			DXAnimation dXAnimation = (DXAnimation)base.MemberwiseClone();
			dXAnimation._Clips = new List<DXClip>(this._Clips.Count);
			for (int i = 0; i < this._Clips.Count; i++)
			{
				dXAnimation._Clips.Add((DXClip)this._Clips[i].Clone());
			}
			dXAnimation._CurrentObject = null;
			dXAnimation.OnAdvance = this.OnAdvance;
			return dXAnimation;
		}

		public void ChangeSpeed(float factor)
		{
			// Divides durations by the factor and rounds up. For example, factor 3 turns Delay 100
			// into 34, and factor 0.5 turns it into 200.
			this.Delay = (int)Math.Ceiling((double)((float)this.Delay / factor));
			if (this._MaxDuration.HasValue)
			{
				this._MaxDuration = new int?((int)Math.Ceiling((double)((float)this._MaxDuration.Value / factor)));
			}
			foreach (DXClip current in this._Clips)
			{
				current.ChangeSpeed(factor);
			}
		}

		public DXClip this[string index]
		{
			get
			{
				return this.ClipByID(index);
			}
			// A null value removes every clip with that ID. The same instance is a no-op. With no
			// match the value is appended; otherwise it replaces the first matching clip in place.
			set
			{
				if (value == null)
				{
					this.RemoveClips(index);
					return;
				}
				DXClip dXClip = this.ClipByID(index);
				if (dXClip == value)
				{
					return;
				}
				if (dXClip == null)
				{
					this.Clips.Add(value);
					return;
				}
				this.Clips[this.Clips.IndexOf(dXClip)] = value;
			}
		}
	}
}
