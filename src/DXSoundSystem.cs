/*
 * A static sound service runs a background thread and forwards playback to a platform
 * DXSoundPlayer backend. Each playing sound is tracked as a pooled DXSound, keyed by the integer
 * ID the backend returns. Public calls and the background Update both take _Sync, so they can come
 * from the game thread while the loop ticks. Update advances fades, stops sounds that exceed their
 * maximum duration, recomputes volume and pan for 3D sounds, and removes sounds the backend
 * reports as stopped. Initialize must run before anything that touches the dictionaries; PlaySound
 * starts it on demand, and Dispose joins the thread before it clears state.
 */
namespace CyvaNex
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using CyvaNex.Serialization;
    using System.Drawing;



    public static class DXSoundSystem
    {
        /// <summary>
        /// Guards the sound dictionaries and the backend calls. C# lock is reentrant, so public
        /// methods that call each other while holding it do not block themselves.
        /// </summary>
        private static object _Sync = new object();

        #region Sound Parameters

        /// <summary>
        /// The period is read from configuration each time, so a change takes effect on the next
        /// loop iteration.
        /// </summary>
        public static int UpdateTime
        {
            get
            {
                return DXGame.Current.Configuration.SoundUpdatePeriod;
            }
        }
        public static int NUpdatesPerSecond = 100;

        /// <summary>
        /// These defaults apply when PlaySound3D gets no explicit distances.
        /// DefaultMinDistanceFor3DSounds also scales the pan of every 3D sound.
        /// </summary>
        public static float DefaultMinDistanceFor3DSounds = 300;
        public static float DefaultMaxDistanceFor3DSounds = 4000;
        public static float DefaultRollOffFactorFor3DSounds = 1;
        public static float DefaultSpaceFactorFor3DSounds = 1f;

        public static int MinTimeBetweenPlayingTheSameSound = 250; // En milisegundo (si es mas rapido el dejaria de tocar el mismo efecto)
        /// <summary>
        /// This is the largest volume change one Update may make to a 3D sound, so a jump of 0.5 is
        /// spread over five ticks.
        /// </summary>
        public static float DefaultMaxDeltaVolume = 0.1f;

        /// <summary>
        /// This is the backend that does all loading, playback, volume, pan and pause work; it
        /// stays null until Initialize receives a non-null player.
        /// </summary>
        public static DXSoundPlayer _SoundPlayer = null;
        #endregion

        #region Misc Parameters
        private static bool _Initialized = false;
        #endregion

        #region Update
        /// <summary>
        /// Loop timestamps come from DXHelper_Environment.Ticks. The gap between them is compared
        /// with UpdateTime and passed to Thread.Sleep, so it is treated as milliseconds.
        /// </summary>
        private static double _LastUpdateTime = 0;
        private static double _CurrentTime = 0;
        private static Thread _TaskSoundSystem = null;
        /// <summary>
        /// Set by Dispose to end SoundLoop after its current iteration.
        /// </summary>
        private static bool _FinishSoundSystem = false;
        /// <summary>
        /// Queue for work sent to the sound thread; SoundLoop drains it at the start of every
        /// iteration.
        /// </summary>
        static DXPostMethodManager _PostMethods = new DXPostMethodManager();

        /// <summary>
        /// Queues the action instead of running it. It runs later on the DXSoundSystem thread,
        /// which the Async play methods use.
        /// </summary>
        public static void Invoke(Action action)
        {
            _PostMethods.Invoke(action);
        }

        #region Initialize
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Initialize()
        {
            if (_Initialized)
                return;
            Initialize(DXPlatform.Current.GetSoundPlayer());
        }
        /// <summary>
        /// A null player returns without setting _Initialized. PlaySound and PauseAll then call
        /// Initialize again on every use. The backend's Init runs before the loop thread starts, so
        /// the first Update always sees an initialized player.
        /// </summary>
        public static void Initialize(DXSoundPlayer soundPlayer)
        {
            if (_Initialized)
                return;

            if (soundPlayer == null)
                return;
            _SoundPlayer = soundPlayer;
            _SoundsDatePlay = new Dictionary<string, int>();
            _CurrentSounds = new Dictionary<int, DXSound>();
            _SoundPlayer.Init();
            _Initialized = true;
            _CurrentTime = DXHelper_Environment.Ticks;
            _FinishSoundSystem = false;
            _TaskSoundSystem = new Thread(SoundLoop);
            _TaskSoundSystem.Name = "DXSoundSystem";
            _TaskSoundSystem.Start();
        }

        /// <summary>
        /// Each pass first drains posted actions, then runs Update once at least UpdateTime has
        /// elapsed since the last run; otherwise it sleeps the remainder. Example: with a period of
        /// 20 and 7 elapsed, it sleeps 13, and the sleep is clamped to 0..1000. Update receives the
        /// configured period, not the measured gap, so fades advance by a fixed step per tick.
        /// </summary>
        private static void SoundLoop()
        {
            while (!_FinishSoundSystem)
            {
                _PostMethods.ExecuteAll();
                _CurrentTime = DXHelper_Environment.Ticks;
                if (_CurrentTime - _LastUpdateTime >= UpdateTime)
                {
                    _LastUpdateTime = _CurrentTime;
                    Update(UpdateTime);
                }
                else
                {
                    Thread.Sleep(DXMath.Limit(0, (int)(UpdateTime - (_CurrentTime - _LastUpdateTime)), 1000));
                }
            }
        }
        public static bool Initialized
        {
            get
            {
                return _Initialized;
            }
            set
            {
                _Initialized = value;
            }
        }
        #endregion

        #region Finish
        /// <summary>
        /// Joining the thread first means no Update can run while state is cleared. Event
        /// subscribers to SoundStopped are dropped, and the backend is finished only if a loop
        /// thread had been started.
        /// </summary>
        public static void Dispose()
        {
            // The loop is stopped before taking _Sync: its Update takes _Sync as well.
            _FinishSoundSystem = true;
            _TaskSoundSystem?.Join();
            lock (_Sync)
            {
                _Initialized = false;
                _CurrentSounds.Clear();
                _SoundsDatePlayToRemove.Clear();
                _SoundsToStop.Clear();
                _SoundsDatePlay.Clear();
                SoundStopped = null;
                if (_TaskSoundSystem != null)
                {
                    if (_SoundPlayer != null)
                        _SoundPlayer.Finish();
                    _TaskSoundSystem = null;
                }
            }
        }

        /// <summary>
        /// Forgets every tracked sound and the repeat-guard timestamps, and clears the backend,
        /// without stopping the loop thread. SoundStopped subscribers are removed as well.
        /// </summary>
        public static void Clear()
        {
            lock (_Sync)
            {
                _CurrentSounds.Clear();
                _SoundsDatePlayToRemove.Clear();
                _SoundsToStop.Clear();
                _SoundsDatePlay.Clear();
                SoundStopped = null;
                if (_SoundPlayer != null)
                    _SoundPlayer.Clear();
            }
        }
        #endregion

        #endregion

        #region Sound Info

        /// <summary>
        /// Returns a snapshot taken under the lock, so callers can enumerate it freely. Keys are
        /// boxed ints, and Int32.GetHashCode returns the value itself, so each key maps back to its
        /// own ID.
        /// </summary>
        public static Dictionary<int, string> CurrentSounds
        {
            get
            {
                lock (_Sync)
                {
                    return _CurrentSounds.ToDictionary(d => GetIDSoundFromHandle(d.Key), d => d.Value.Name);
                }
            }
        }
        #endregion

        #region Position

        /// <summary>
        /// This is the listener position for 3D sounds. It is written without the lock and read by
        /// Update on the sound thread, so a new position is heard from the next tick.
        /// </summary>
        public static PointF ActorPosition
        {
            get
            {
                return _ActorPosition;
            }
            set
            {
                if (_ActorPosition == value)
                    return;
                _ActorPosition = value;
            }
        }

        /// <summary>
        /// This is the listener height. GetVolumeFor3DSound compares it with each sound's Height.
        /// </summary>
        public static float ActorHeight
        {
            get
            {
                return _ActorHeight;
            }
            set
            {
                if (_ActorHeight == value)
                    return;
                _ActorHeight = value;
            }
        }
        #endregion

        #region Sound Caches

        public static int MaxBytesCached = 20971520; // 20 MB
        /// <summary>
        /// When true, GetRealFileName and LoadFile skip the direct disk probes and look in
        /// ZipFolders first.
        /// </summary>
        public static bool ForceSoundsFromZipFolder = false;

        /// <summary>
        /// Counts the sounds currently registered, not bytes held; it is read without the lock.
        /// </summary>
        public static int NSoundsCached
        {
            get
            {
                return _CurrentSounds.Count;
            }
        }
        #endregion

        #region Cached Channel
        /// <summary>
        /// Searched in list order, and the first folder whose Folder is a prefix of the requested
        /// path wins, so more specific folders must come first.
        /// </summary>
        public static List<ZipFolder> ZipFolders = new List<ZipFolder>();

        #endregion

        #region Play Sound

        /// <summary>
        /// This is the file name of the current music track. PlayMusic sets it, and StopMusic or
        /// StopAllSounds clear it.
        /// </summary>
        public static string MusicFile
        {
            get
            {
                return _MusicFile;
            }
            private set
            {
                _MusicFile = value;
            }
        }
        private static string _MusicFile = null;

        /// <summary>
        /// This is the ID returned when the current track was started. A failed start leaves it at
        /// 0, not null.
        /// </summary>
        public static int? IDMusicSound
        {
            get
            {
                return _IDMusicSound;
            }
        }
        private static int? _IDMusicSound = null;
        private static float _ActorHeight = 0;
        private static PointF _ActorPosition = new PointF(0, 0);

        public static string DefaultPathAudioFiles = "";


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int GetIDSoundFromHandle(object handle)
        {
            lock (_Sync)
            {
                if (handle == null)
                    return -1;
                return handle.GetHashCode();
            }
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int GetIDSoundFromFile(string fileName)
        {

            lock (_Sync)
            {
                var s = _CurrentSounds.Values.FirstOrDefault(p => p.Name == fileName);
                if (s == null)
                    return 0;
                return s.ID;
            }
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object GetHandleFromFile(string fileName)
        {

            lock (_Sync)
            {
                var s = _CurrentSounds.FirstOrDefault(p => p.Value.Name == fileName);
                return s.Key;
            }
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int GetCurrentMusicIDSound()
        {
            lock (_Sync)
            {
                return GetIDSoundFromFile(_MusicFile);
            }
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static DXSound GetSoundFromID(int id)
        {
            lock (_Sync)
            {
                DXSound sound = null;
                _CurrentSounds.TryGetValue(id, out sound);
                return sound;
            }
        }
        #region file

        /// <summary>
        /// Resolves a name to a playable path. Backslashes become the platform separator. Unless
        /// zip is forced, it tries the exact name, then .ogg, .mp3 and .wav, then the name produced
        /// by DXHelper_HashCode.GetFileName. After that it tries a matching zip folder, then the
        /// disk probes again. If nothing is found it returns the normalized name, and PlaySound
        /// then rejects it with a log line.
        /// </summary>
        public static string GetRealFileName(string fileName)
        {
            string legalFileName = fileName.Replace("\\", Path.DirectorySeparatorChar.ToString());
            string legalFileNameOgg;
            string legalFileNameMp3;
            string legalFileNameWav;

            if (!ForceSoundsFromZipFolder)
            {
                if (File.Exists(legalFileName))
                    return legalFileName;

                legalFileNameOgg = Path.ChangeExtension(legalFileName, ".ogg");
                if (File.Exists(legalFileNameOgg))
                    return legalFileNameOgg;

                legalFileNameMp3 = Path.ChangeExtension(legalFileName, ".mp3");
                if (File.Exists(legalFileNameMp3))
                    return legalFileNameMp3;

                legalFileNameWav = Path.ChangeExtension(legalFileName, ".wav");
                if (File.Exists(legalFileNameWav))
                    return legalFileNameWav;

                var dxfile = DXHelper_HashCode.GetFileName(fileName, ".dxsound");

                if (File.Exists(dxfile))
                    return dxfile;
            }


            // Reached directly when ForceSoundsFromZipFolder is set, or after every disk probe has
            // failed. A matching folder's GetFile result is returned without an existence check.
            var zipFile = ZipFolders.FirstOrDefault(z => legalFileName.StartsWith(z.Folder));

            if (zipFile != null)
            {
                var zipedFile = zipFile.GetFile(legalFileName);
                return zipedFile;
            }

            // These probes matter only in forced-zip mode, when no zip folder matched the path.
            if (File.Exists(legalFileName))
                return legalFileName;

            legalFileNameOgg = Path.ChangeExtension(legalFileName, ".ogg");

            if (File.Exists(legalFileNameOgg))
                return legalFileNameOgg;

            legalFileNameMp3 = Path.ChangeExtension(legalFileName, ".mp3");
            if (File.Exists(legalFileNameMp3))
                return legalFileNameMp3;

            legalFileNameWav = Path.ChangeExtension(legalFileName, ".wav");
            if (File.Exists(legalFileNameWav))
                return legalFileNameWav;

            return legalFileName;
        }
        #endregion

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsSoundPlaying(string sound)
        {
            return IsSoundPlaying(GetIDSoundFromFile(sound));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsSoundPlaying(int idSound)
        {
            lock (_Sync)
            {
                return _CurrentSounds.ContainsKey(idSound);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int PlaySound(string fileName, bool loop = false, int msFadeIn = 0, float initialVolume = 1)
        {

            DXSound soundInfo = DXPool.New<DXSound>();
            soundInfo.Name = fileName;
            soundInfo.InitialVolume = initialVolume;
            soundInfo.Loop = loop;
            soundInfo.Is3D = false;
            if (msFadeIn > 0)
                soundInfo.FadeParameters = new DXFadeParameters(true, msFadeIn, 1);
            return PlaySound(soundInfo);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void PlaySoundAsync(string fileName, bool loop = false, int msFadeIn = 0, float initialVolume = 1, Action<int> onPlayed = null)
        {
            Invoke(()=> 
            {
                var sound = PlaySound(fileName, loop, msFadeIn, initialVolume);
                onPlayed?.Invoke(sound);
            });
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int PlaySound3D(string fileName, PointF position, bool loop = false, float? minDistance = null, float? maxDistance = null, float initialVolume = 1)
        {
            DXSound soundInfo = DXPool.New<DXSound>();
            soundInfo.Name = fileName;
            soundInfo.MaxVolume = initialVolume;
            soundInfo.InitialVolume = initialVolume;
            soundInfo.Loop = loop;
            soundInfo.Is3D = true;
            if (soundInfo.Is3D)
            {
                soundInfo.Is3D = true;
                soundInfo.Volume = initialVolume;
                soundInfo.Position = position;
                soundInfo.MinDistance = minDistance.HasValue ? minDistance.Value : DefaultMinDistanceFor3DSounds;
                soundInfo.MaxDistance = maxDistance.HasValue ? maxDistance.Value : DefaultMaxDistanceFor3DSounds;
                soundInfo.Pan = 0;
            }
            return PlaySound(soundInfo);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void PlaySound3DAsync(string fileName, PointF position, bool loop = false, float? minDistance = null, float? maxDistance = null,Action<int> onPlayed=null)
        {
            Invoke(() =>
            {
                var sound =PlaySound3D(fileName, position,loop, minDistance, maxDistance);
                onPlayed?.Invoke(sound);
            });
        }

        /// <summary>
        /// Does the real start under _Sync. Exceptions are swallowed and give 0 only when no
        /// debugger is attached; under a debugger they propagate.
        /// </summary>
        private static int PlaySound(DXSound soundInfo)
        {
            lock (_Sync)
            {
                try
                {
                    if (!_Initialized)
                        Initialize();

                    if (String.IsNullOrEmpty(soundInfo.Name))
                        return 0;

                    var fileName = GetRealFileName(soundInfo.Name);

                    if (!File.Exists(fileName))
                    {
                        Console.WriteLine("DXSoundSystem: PlaySound: file not found: " + fileName);
                        return 0;
                    }


                    // Times the load and start when load diagnostics are on; the result is printed
                    // after the sound is registered.
                    if (DXDebugOptions.LoadSounds)
                    {
                        DXHelper_Environment.BeginTickCounting();
                    }

                    // When the info already carries an ID, a running fade on that registered sound
                    // is turned into a fade-in and that ID is returned instead of starting another
                    // instance. A missing entry throws and ends in the catch.
                    if (soundInfo.ID != 0)
                    {
                        var c = _CurrentSounds[soundInfo.ID];

                        var f = c.FadeParameters;
                        if (f!=null)
                        {
                            if (!f.FadeIn)
                                f.Invert();
                            return c.ID;
                        }
                    }
                    var initialVolume = soundInfo.InitialVolume;
                    // A SoundInitialVolumeAsked handler can override the volume per file name, and
                    // returning null keeps the caller's value.
                    if (SoundInitialVolumeAsked != null)
                    {
                        var ask = SoundInitialVolumeAsked.Invoke(soundInfo.Name);

                        if (ask != null)
                            soundInfo.InitialVolume = initialVolume = ask.Value;
                    }
                    // For a fade-in, playback starts silent and the fade's target becomes the
                    // chosen initial volume.
                    if (soundInfo.FadeParameters != null)
                    {
                        soundInfo.InitialVolume = 0;
                        soundInfo.FadeParameters._MaxVolume = initialVolume;
                    }

                    soundInfo.Volume = soundInfo.InitialVolume;

                    if (soundInfo.Is3D)
                    {
                        // The first 3D volume is computed without smoothing; at 0, meaning beyond
                        // MaxDistance, the sound is not loaded at all.
                        soundInfo.Volume = GetVolumeFor3DSound(soundInfo);
                        if (soundInfo.Volume == 0)
                            return 0;
                    }
                    // This is the repeat guard. A non-looping name still listed in _SoundsDatePlay
                    // is refused. Example: a sound started at 1000 with a window of 250 stays
                    // listed until the first Update where now exceeds 1250. Looping sounds bypass
                    // the check but still record their time.
                    int lastTimeSoundPlay = 0;
                    _SoundsDatePlay.TryGetValue(soundInfo.Name, out lastTimeSoundPlay);
                    if (!soundInfo.Loop && _SoundsDatePlay.ContainsKey(soundInfo.Name))
                        return 0;
                    // The backend's load result becomes the ID and the dictionary key, and volume
                    // is applied before play so the first samples are at the right level.
                    soundInfo.ID = _SoundPlayer.LoadSound(fileName, soundInfo.Loop, soundInfo.Is3D);
                    _SoundPlayer.SetSoundVolume(soundInfo.ID, soundInfo.Volume);

                    if (soundInfo.Is3D)
                    {
                        soundInfo.Pan = GetPanFor3DSound(soundInfo);
                        _SoundPlayer.SetSoundPan(soundInfo.ID, soundInfo.Pan);
                    }
                    // Scene virtual time is used both for the repeat guard and for MaxDurationMs
                    // in Update.
                    soundInfo.StartPlayTime = DXScene.Current.VirtualTimeInt;

                    if (_SoundsDatePlay.ContainsKey(soundInfo.Name))
                        _SoundsDatePlay[soundInfo.Name] = soundInfo.StartPlayTime;
                    else _SoundsDatePlay.Add(soundInfo.Name, soundInfo.StartPlayTime);
                    // The sound is registered before the backend plays it, so Update and the stop
                    // handling can find it from the first tick.
                    _CurrentSounds.Add(soundInfo.ID, soundInfo);
                    if (DXDebugOptions.LoadSounds)
                    {
                        DXHelper_Environment.ShowTickCount("Load Sound: " + fileName, 1d);
                    }
                    
                    _SoundPlayer.PlaySound(soundInfo.ID);

                    // SoundPlayed is raised while _Sync is held, on whatever thread started the
                    // sound.
                    if (SoundPlayed != null)
                        SoundPlayed(soundInfo.ID, soundInfo.Name);

                    return soundInfo.ID;
                }
                catch (Exception)when(!DXGame.IsDebuggerAttached)
                {
                    return 0;
                }
            }
        }

        #endregion

        #region Stop Sound

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void StopSound(int idSound, int msFadeOut = 0)
        {
            lock (_Sync)
            {
                try
                {
                    var sound = GetSoundFromID(idSound);
                    if (sound == null)
                        return;
                    var f = sound.FadeParameters;
                    if (f != null && !f.Finished)
                    {
                        if (f.FadeIn)
                            f.Invert();
                        return;
                    }

                    // With no running fade, a positive msFadeOut installs a fade-out starting from
                    // the current volume, and Update stops the sound once it finishes.
                    if (msFadeOut > 0)
                    {
                        sound.FadeParameters = new DXFadeParameters(false, msFadeOut, sound.Volume);
                        return;
                    }
                    // An immediate stop tells the backend and then unregisters the sound through
                    // OnSoundStopped, which also raises the events.
                    _SoundPlayer.StopSound(idSound);
                    OnSoundStopped(idSound);
                }
                catch (Exception)when(!DXGame.IsDebuggerAttached)
                {
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void StopAllSounds(int msFadeOut)
        {
            lock (_Sync)
            {
                foreach (var c in _CurrentSounds.ToList())
                    StopSound(c.Key, msFadeOut);
                _IDMusicSound = null;
                _MusicFile = null;
            }
        }
        #endregion

        #region Pause and continue sound

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void PauseSound(string fileName)
        {
            lock (_Sync)
            {
                try
                {
                    var sound = GetHandleFromFile(fileName);
                    if (sound == null)
                        return;
                    _SoundPlayer.SetSoundPaused(sound, true);
                }
                catch (Exception)when(!DXGame.IsDebuggerAttached)
                {
                }
            }
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void PauseSound(int idSound)
        {
            lock (_Sync)
            {
                try
                {
                    if (GetSoundFromID(idSound) == null)
                        return;
                    _SoundPlayer.SetSoundPaused(idSound, true);
                }
                catch (Exception)when(!DXGame.IsDebuggerAttached)
                {
                }
            }
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ContinueSound(string fileName)
        {
            lock (_Sync)
            {
                try
                {
                    var sound = GetHandleFromFile(fileName);
                    if (sound == null)
                        return;
                    _SoundPlayer.SetSoundPaused(sound, false);
                }
                catch (Exception)when(!DXGame.IsDebuggerAttached)
                {
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ContinueSound(int idSound)
        {
            lock (_Sync)
            {
                try
                {
                    if (GetSoundFromID(idSound) == null)
                        return;
                    _SoundPlayer.SetSoundPaused(idSound, false);
                }
                catch (Exception)when(!DXGame.IsDebuggerAttached)
                {
                }
            }
        }
        #endregion

        #region Play Music

        public const int DefaultMsMusicFade = 4000; // 4 s

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int PlayMusic(string fileName, int msFadeIn = DefaultMsMusicFade, float initialVolume = 1)
        {
            lock (_Sync)
            {
                if (MusicFile == fileName)
                {
                    if (IsMusicPaused)
                        ContinueMusic();
                    return _IDMusicSound.Value;
                }
                else if (MusicFile != null)
                {
                    StopMusic(msFadeIn);
                }

                MusicFile = fileName;
                _IDMusicSound = PlaySound(fileName, true, msFadeIn, initialVolume);
                return _IDMusicSound.Value;
            }

        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void StopMusic(int msFadeOut = DefaultMsMusicFade)
        {
            lock (_Sync)
            {

                if (MusicFile == null)
                    return;

                StopSound(GetCurrentMusicIDSound(), msFadeOut);
                MusicFile = null;
                _IDMusicSound = null;

            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void PauseMusic()
        {
            lock (_Sync)
            {
                if (MusicFile == null)
                    return;
                PauseSound(MusicFile);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ContinueMusic()
        {
            lock (_Sync)
            {
                if (MusicFile == null)
                    return;
                ContinueSound(MusicFile);
            }
        }

        public static bool IsMusicPaused
        {
            get
            {
                var idSound = GetCurrentMusicIDSound();
                return _SoundPlayer.IsSoundPaused(idSound);
            }
        }
        #endregion

        #region Speed

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetSoundSpeed(int idSound, float speed)
        {
            lock (_Sync)
            {
                try
                {
                    var sound = GetSoundFromID(idSound);
                    sound.Speed = speed;
                    _SoundPlayer.SetSoundSpeed(sound.ID, sound.Speed);
                }
                catch (Exception)when(!DXGame.IsDebuggerAttached)
                {
                }
            }
        }
        #endregion

        #region Volume

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetSoundVolume(int idSound, float volume)
        {
            lock (_Sync)
            {
                try
                {
                    var sound = GetSoundFromID(idSound);
                    if (sound == null)
                        return;
                    var f = sound.FadeParameters;
                    if (f != null)
                    {
                        f._MaxVolume = volume;
                        return;
                    }
                    sound.Volume = volume;
                    _SoundPlayer.SetSoundVolume(sound.ID, sound.Volume);
                }
                catch (Exception)when(!DXGame.IsDebuggerAttached)
                {
                }
            }
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float GetSoundVolume(int idSound)
        {
            lock (_Sync)
            {
                try
                {
                    var sound = GetSoundFromID(idSound);
                    if (sound == null)
                        return 0;

                    return sound.Volume;
                }
                catch (Exception)when(!DXGame.IsDebuggerAttached)
                {
                    return 0;
                }
            }
        }
        #endregion

        #region Pan

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetSoundPan(int idSound, float pan)
        {
            lock (_Sync)
            {
                try
                {
                    var sound = GetSoundFromID(idSound);
                    if (sound == null)
                        return;
                    sound.Pan = pan;
                    _SoundPlayer.SetSoundPan(sound.ID, pan);
                }
                catch (Exception)when(!DXGame.IsDebuggerAttached)
                {
                }
            }
        }
        #endregion

        #region Cache //

        /// <summary>
        /// Preloads a file through the backend without registering a sound. Disk is used unless zip
        /// is forced or the file is absent. A path with no matching zip folder throws, which is
        /// swallowed unless a debugger is attached.
        /// </summary>
        public static void LoadFile(string fileName)
        {
            lock (_Sync)
            {
                try
                {
                    if (ForceSoundsFromZipFolder || !File.Exists(fileName))
                    {
                        var zipFile = ZipFolders.FirstOrDefault(z => fileName.StartsWith(z.Folder));

                        if (zipFile != null)
                        {
                            var zipedFile = zipFile.GetFile(fileName);
                            fileName = zipedFile;
                        }
                        else throw new Exception("DXSoundSystem: LoadSound: The file " + fileName + "not found.");
                    }

                    var d = _SoundPlayer.LoadSound(fileName, false, false);
                }
                catch (Exception)when(!DXGame.IsDebuggerAttached)
                {
                }
            }
        }

        /// <summary>
        /// Unloads through the backend only for registered IDs; the entry in _CurrentSounds is left
        /// as is.
        /// </summary>
        public static void UnLoadSound(int idSound)
        {
            lock (_Sync)
            {
                try
                {
                    var sound = GetSoundFromID(idSound);
                    if (sound == null)
                        return;
                    _SoundPlayer.UnLoadSound(idSound);
                }
                catch (Exception)when(!DXGame.IsDebuggerAttached)
                {
                }
            }
        }

        private static void UnLoadSound(object handle)
        {
            lock (_Sync)
            {
                try
                {
                    _SoundPlayer.UnLoadSound(handle);
                }
                catch (Exception)when(!DXGame.IsDebuggerAttached)
                {
                }
            }
        }

        /// <summary>
        /// Iterates over a copy of the matches. s.Key is an int, so each call binds to the public
        /// int overload with its registration check.
        /// </summary>
        public static void UnLoadSound(string fileName)
        {
            lock (_Sync)
            {
                try
                {
                    foreach (var s in _CurrentSounds.Where(s => s.Value.Name == fileName).ToList())
                        UnLoadSound(s.Key);
                }
                catch (Exception)when(!DXGame.IsDebuggerAttached)
                {
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetSoundPosition(object handle, PointF position)
        {
            lock (_Sync)
            {
                SetSoundPosition(GetIDSoundFromHandle(handle), position);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetSoundPosition(int idSound, PointF position)
        {
            lock (_Sync)
            {
                try
                {
                    var sound = GetSoundFromID(idSound);
                    if (sound == null)
                        return;
                    sound.Position = position;
                    _SoundPlayer.SetSoundPosition(idSound, position, 0);
                }
                catch (Exception)when(!DXGame.IsDebuggerAttached)
                {
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetSoundTime(int idSound, double second)
        {
            lock (_Sync)
            {
                try
                {
                    var sound = GetSoundFromID(idSound);
                    if (sound == null)
                        return;
                    _SoundPlayer.SetSoundTime(idSound, second);
                }
                catch (Exception)when(!DXGame.IsDebuggerAttached)
                {
                }
            }
        }
        public static int GetCacheSize()
        {
            lock (_Sync)
            {
                return 0;
            }
        }
        public static void KeeCacheSize()
        {

        }

        #endregion

        /// <summary>
        /// Both events are raised while _Sync is held, so a handler that waits on another thread
        /// needing _Sync would deadlock.
        /// </summary>
        public static event Action<int, string> SoundPlayed;
        public static event Action<int, string> SoundStopped;
        /// <summary>
        /// Returning null from the handler keeps the caller's initial volume.
        /// </summary>
        public static event Func<string, float?> SoundInitialVolumeAsked;
        /// <summary>
        /// Raises SoundStopped, then the sound's OnFinish, then unregisters it and returns the
        /// DXSound to the pool. Handlers still see a live object, but it must not be used
        /// afterwards.
        /// </summary>
        internal static void OnSoundStopped(int idSound)
        {
            lock (_Sync)
            {
                try
                {
                    var d = GetSoundFromID(idSound);
                    if (d == null)
                        return;

                    if (SoundStopped != null)
                        SoundStopped(d.ID, d.Name);
                    if (d.OnFinish != null)
                        d.OnFinish(d);
                    _CurrentSounds.Remove(idSound);
                    DXPool.Free(d);
                }
                catch (Exception)when(!DXGame.IsDebuggerAttached)
                {
                }
            }
        }
        #region Update // 
        /// <summary>
        /// This list is reused every tick so the sound set can be copied without a new allocation.
        /// The loop iterates the copy because stops remove entries from _CurrentSounds.
        /// </summary>
        static List<DXSound> _CurrentSoundCache = new List<DXSound>();
        /// <summary>
        /// Runs in three steps. First it advances fades, enforces MaxDurationMs and recomputes 3D
        /// volume and pan. Next it expires repeat-guard entries older than
        /// MinTimeBetweenPlayingTheSameSound. Last it unregisters sounds the backend reports as
        /// stopped.
        /// </summary>
        public static void Update(double elapsedTime)
        {
            lock (_Sync)
            {
                try
                {
                    if (!_Initialized)
                        return;


                    _CurrentSoundCache.Clear();
                    _CurrentSoundCache.AddRange(_CurrentSounds.Values);

                    for (int i = 0; i < _CurrentSoundCache.Count; i++)
                    {
                        var s = _CurrentSoundCache[i];

                        var f = s.FadeParameters;
                        if (f != null)
                        {
                            // A finished fade-out stops the sound. A finished fade-in pins the
                            // volume to its target on every tick from then on, because its fade
                            // parameters stay attached.
                            f._CurrentTime += elapsedTime;
                            if (f.Finished)
                            {
                                if (!f.FadeIn)
                                    StopSound(s.ID, 0);
                                else
                                {
                                    s.Volume = f._MaxVolume;
                                    _SoundPlayer.SetSoundVolume(s.ID, s.Volume);
                                }
                            }
                            else
                            {
                                s.Volume = f.Volume;
                                _SoundPlayer.SetSoundVolume(s.ID, s.Volume);
                            }
                        }
                        else if (s.MaxDurationMs > 0 && DXScene.Current.VirtualTimeInt - s.StartPlayTime > s.MaxDurationMs)
                            StopSound(s.ID, s.FadeOutMsWhenMaxDurationReached);

                        // Runs after the fade branch, so for 3D sounds the smoothed distance
                        // volume replaces any volume a fade just set.
                        if (s.Is3D)
                        {
                            var volume = GetVolumeFor3DSound(s, true);
                            s.Volume = volume;
                            _SoundPlayer.SetSoundVolume(s.ID, s.Volume);

                            s.Pan = GetPanFor3DSound(s);
                            _SoundPlayer.SetSoundPan(s.ID, s.Pan);

                        }
                    }

                    var now = DXScene.Current.VirtualTimeInt;

                    // Names are collected first and removed afterwards, because a Dictionary
                    // cannot be modified while it is being enumerated.
                    foreach (var soundDatePlay in _SoundsDatePlay)
                    {
                        if (soundDatePlay.Value + MinTimeBetweenPlayingTheSameSound < now)
                            _SoundsDatePlayToRemove.Add(soundDatePlay.Key);
                    }

                    foreach (var soundNameToDelete in _SoundsDatePlayToRemove)
                        _SoundsDatePlay.Remove(soundNameToDelete);

                    _SoundsDatePlayToRemove.Clear();

                    // The backend's stopped state is checked for every registered ID. Removal
                    // happens in a second pass because OnSoundStopped removes entries from the
                    // dictionary.
                    foreach (var sound in _CurrentSounds.Keys)
                        if (_SoundPlayer.IsSoundStopped(sound))
                            _SoundsToStop.Add(sound);
                    foreach (var id in _SoundsToStop)
                        OnSoundStopped(id);
                    _SoundsToStop.Clear();

                }
                catch (Exception)when(!DXGame.IsDebuggerAttached)
                {
                }
            }
        }
        #endregion

        #region Virtual reality
        /// <summary>
        /// Maps backend IDs to playing sounds. It is created by Initialize, so it is null until
        /// then.
        /// </summary>
        private static Dictionary<int, DXSound> _CurrentSounds = null;
        private static List<string> _SoundsDatePlayToRemove = new List<string>(10);
        private static List<int> _SoundsToStop = new List<int>(10);
        /// <summary>
        /// Maps file names to the scene time of their last start, for the repeat guard.
        /// </summary>
        private static Dictionary<string, int> _SoundsDatePlay = null;

        #endregion

        #region 3D Sound test
        /// <summary>
        /// Uses the larger of the planar distance and the height difference. At or below
        /// MinDistance the factor is 1, past MaxDistance it is 0, and in between it falls linearly.
        /// Example: Min 300, Max 4000 and distance 2150 give 1 − 1850/3700 = 0.5. The factor is
        /// scaled by InitialVolume. With soft set, the change from the current volume is capped at
        /// DefaultMaxDeltaVolume, so 0.2 heading to 0.8 becomes 0.3.
        /// </summary>
        private static float GetVolumeFor3DSound(DXSound sound, bool soft = false)
        {
            var distance = Math.Max(sound.Position.DistanceTo(_ActorPosition), Math.Abs(sound.Height - _ActorHeight));
            float volume = 0;

            if (distance <= sound.MinDistance)
                volume = 1;
            else if (distance <= sound.MaxDistance)
            {
                volume = DXMath.Limit(0, 1 - (distance - sound.MinDistance) / (sound.MaxDistance - sound.MinDistance), 1);
            }

            volume *= sound.InitialVolume;

            if (soft)
            {
                if (volume > sound.Volume)
                    volume = DXMath.Min(1, volume, sound.Volume + DefaultMaxDeltaVolume);
                else if (volume < sound.Volume)
                    volume = DXMath.Max(0, volume, sound.Volume - DefaultMaxDeltaVolume);
            }
            return volume;
        }

        /// <summary>
        /// Pan is the horizontal offset from the listener divided by DefaultMinDistanceFor3DSounds
        /// and clamped to −1..1. With the default of 300, a sound 150 to the right gives 0.5 and
        /// one 600 to the right gives 1.
        /// </summary>
        private static float GetPanFor3DSound(DXSound sound)
        {

            var distanceX = -(_ActorPosition.X - sound.Position.X);

            return DXMath.Limit(-1, distanceX / DefaultMinDistanceFor3DSounds, 1);

        }

        #endregion

        /// <summary>
        /// Starts the system if needed, then pauses or resumes everything in the backend; the
        /// tracked sounds are left unchanged.
        /// </summary>
        public static void PauseAll(bool pause)
        {
            lock (_Sync)
            {
                Initialize();
                if (_SoundPlayer == null)
                    return;
                else _SoundPlayer.PauseAll(pause);
            }
        }
    }
}
