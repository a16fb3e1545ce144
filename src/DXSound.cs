using System;
using System.Drawing;
using System.Linq;

namespace CyvaNex
{
    /// <summary>
    /// Represents a sound.
    /// </summary>
    public class DXSound : IDXPoolable
    {
        /// <summary>
        /// Gets the id representing the sound currently playing.
        /// </summary>
        public int ID { get; set; }
        /// <summary>
        /// The name of the sound.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Indicates if the sounds must be looping.
        /// </summary>
        public bool Loop { get; set; }

        /// <summary>
        /// Gets the speed of the sound. The normal value is 1.
        /// </summary>
        public float Speed { get; set; }
        /// <summary>
        /// The time in milliseconds that the sound play will start from.
        /// </summary>
        public int StartPlayTime { get; set; }

        /// <summary>
        /// Indicates if the sound is 3d. If so, the position in the scene will be calculated depending on the camera position and its distance.
        /// </summary>
        public bool Is3D { get; set; }
        /// <summary>
        /// The position of the sound in the scene, in case it is 3D and it must be calculated with the distance.
        /// </summary>
        public PointF Position { get; set; }
        /// <summary>
        /// The minimum distance to have the sound in full volume. The lower value, the less sound we will hear.
        /// </summary>
        public float MinDistance { get; set; }
        /// <summary>
        /// The max distance is the maximum distance beyond which the sound will not be heard. The value is specified in meters like the minDistance. 
        /// </summary>
        public float MaxDistance { get; set; }
        /// <summary>
        /// The height to calculate the minDistance and maxDistance in 3D sounds. CyvaNex scene heights are calculated as 0. Use this value to compensate it.
        /// </summary>
        public float Height { get; set; }

        /// <summary>
        /// Max volume that will be used when playing the sound. 0 means silenced, 1 means full volume.
        /// </summary>
        public float MaxVolume { get; set; }
        /// <summary>
        /// The initial volume with which the sound plays before it starts fading.
        /// </summary>
        public float InitialVolume { get; set; }
        /// <summary>
        /// The volume that will be used when playing the sound. 0 means silenced, 1 means full volume.
        /// </summary>
        public float Volume { get; set; }

        /// <summary>
        /// The pan that sets the sound across the stereo speakers and therefore to the character/camera position.
        /// Range from -1 at left to +1 at right. 0 means stereo.
        /// </summary>
        public float Pan { get; set; }
        /// <summary>
        /// Specifies how the sound should fade to the play.
        /// </summary>
        public DXFadeParameters FadeParameters { get; set; }

        /// <summary>
        /// The maximum duration the sound must last. If the time is over, the sound will be stopped with the fade out time specified from the FadeOutMsWhenMaxDurationReached property,
        /// or just the manager default time if it has not been specified.
        /// </summary>
        public int MaxDurationMs { get; set; }
        /// <summary>
        /// The number of ms use to fade out the sound when the sound has reached the maximum duration specified by MaxDurationMs property.
        /// </summary>
        public int FadeOutMsWhenMaxDurationReached { get; set; }

        /// <summary>
        /// An action to execute when the song is finished to release
        /// any resource from it.
        /// </summary>
        public Action<DXSound> OnFinish { get; set; }

        /// <summary>
        /// A sound built with this constructor starts at full volume and normal speed, with no fade
        /// and no limit on duration.
        /// </summary>
        public DXSound()
        {
            this.MaxVolume = 1;
            this.Volume = 1;
            this.Speed = 1;
        }
        public DXSound(string name): this()
        {
            this.Name = name;
        }

        /// <summary>
        /// Resets a pooled instance to the defaults, but MaxDistance becomes float.MaxValue, which
        /// the constructor leaves at 0. Speed, Pan, InitialVolume and StartPlayTime keep their
        /// previous values.
        /// </summary>
        public void OnPoolFree()
        {
            // An ID of 0 marks the sound as no longer tied to a playing instance.
            this.ID = 0;
            this.Loop = false;
            this.Name = null;
            Is3D = false;
            Position = new PointF();
            MinDistance = 0;
            MaxDistance = float.MaxValue;
            MaxVolume = 1;
            Volume = 1;
            Height = 0;
            FadeParameters = null;
            MaxDurationMs = 0;
            FadeOutMsWhenMaxDurationReached = 0;
            // Cleared so that a reused instance cannot call the previous owner's callback.
            OnFinish = null;
        }

        /// <summary>
        /// Nothing to prepare when taking from the pool, because OnPoolFree already reset the
        /// fields.
        /// </summary>
        public void OnPoolNew()
        {
           
        }
    }
}
