/*
 * Declares what a sound backend must supply: setup and teardown (Init, Finish, Clear), loading and
 * unloading files, and per-sound control of playback, volume, pan, speed, time and 3D placement.
 * LoadSound returns an int, but every per-sound member takes its handle as object, so each backend
 * decides what a handle holds. SetActorPosition and PauseAll take no handle and so act on the
 * player as a whole.
 */
using System.Drawing;

namespace CyvaNex
{
    public abstract class DXSoundPlayer {

        #region Abstract

        public abstract void Init();

        public abstract void Finish();

        public abstract void Clear();

        public abstract void PlaySound(object handle);

        public abstract bool IsSoundLoopped(object handle);

        public abstract void StopSound(object handle);

        public abstract void SetSoundVolume(object handle, float volume);

        public abstract void SetSoundPan(object handle, float pan);

        public abstract float GetSoundVolume(object handle);

        public abstract bool IsSoundStopped(object handle);

        public abstract bool IsSoundPaused(object handle);

        public abstract void SetSoundPaused(object handle, bool pause);

        public abstract void SetSoundPosition(object handle, PointF position, float height = 0);

        public abstract int LoadSound(string fileName, bool loop = false, bool is3D = false);

        public abstract void UnLoadSound(object handle);

        public abstract void SetActorPosition(PointF value, float height = 0);

        public abstract void SetSoundDistances(object handle, float minDistante, float maxDistance);

        public abstract void SetSoundSpeed(object handle, float speed);

        public abstract float GetSoundSpeed(object handle);

        public abstract void PauseAll(bool pause);

        public abstract void SetSoundTime(object handle, double second);

        #endregion

    }

}
