/*
 * Runs games through the desktop platform's real loop for a fixed number of frames, to check
 * systems' frame and logic hooks, game time and pausing, the sound system's playing, fading, 3D
 * volume and refusal rules, and how video objects show their frames. Each test instance makes a
 * fresh temp folder the current directory and resets the static logic clock, and Dispose puts both
 * back and clears DXGame.Current. Run is the shared driver: its load action builds the scene in
 * OnLoad, its beforeFrame action gets the frame number before each frame, and its finally unloads
 * physics, the sound system and GPU images so the next test starts clean. Sound and video inputs
 * are generated on the fly as silent WAV bytes and zips of solid-colour PNGs, so assertions can
 * read back a volume, a pan or the colour shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyvaNex;
using Xunit;

namespace CyvaNex.Tests
{
	/// <summary>
	/// Jobs 13 (systems and game time), 20 (sound) and 21 (video). Games run through the real loop of
	/// the desktop platform stand-in, in a temp folder made the current directory.
	/// </summary>
	public class LoopJobTests : IDisposable
	{
		/// <summary>
		/// Each test supplies its own OnLoad through Loaded, which OnLoad invokes without a null
		/// check, so Loaded must be set before the game runs.
		/// </summary>
		public class LoopGame : DXGame
		{
			public Action<LoopGame> Loaded;
			protected override void OnLoad() => Loaded(this);
			protected override void OnStartFrame() { }
			protected override void OnFinishFrame() { }
		}

		/// <summary>
		/// An auto system: each game's Show makes one of every IDXSystem type in the loaded assemblies.
		/// </summary>
		public class FrameCounter : IDXSystem
		{
			/// <summary>
			/// Holds the most recently constructed instance, so after a run the test reads the
			/// counters of the instance made for that game; being static, it survives across tests
			/// and can be reset from outside.
			/// </summary>
			public static FrameCounter Last;
			public int Loads, StartFrames, FinishFrames, StartUpdates, FinishUpdates;
			public FrameCounter() { Last = this; }
			public void System_OnLoad() => Loads++;
			public void System_OnStartFrame() => StartFrames++;
			public void System_OnFinishFrame() => FinishFrames++;
			public void System_OnStartUpdate() => StartUpdates++;
			public void System_OnFinishUpdate() => FinishUpdates++;
			public void System_OnDispose() { }
			public void System_OnSetCamera() { }
			public void System_OnWorldCreated() { }
			public void System_OnWorldAddedToScene() { }
			public void System_OnWorldRemovedFromScene() { }
		}

		/// <summary>
		/// Every subclass appends "Name event" to one static list, so a single log records the
		/// order in which the game calls each loaded system; tests clear it first because it
		/// outlives each test.
		/// </summary>
		public class Recorder : DXSystem
		{
			public static List<string> Log = new List<string>();
			protected virtual string Name => "R";
			/// <summary>
			/// Enabled is logged as it stands when OnLoad runs; the expected "O load True" shows
			/// that a system loaded with false still sees true here.
			/// </summary>
			public override void OnLoad() => Log.Add(Name + " load " + Enabled);
			public override void OnStartFrame() => Log.Add(Name + " start");
			public override void OnFinishFrame() => Log.Add(Name + " finish");
			public override void OnDispose() => Log.Add(Name + " dispose");
		}
		/// <summary>
		/// Early (-3) and Late (2) differ only in name and order; the plain-scene test expects
		/// Early's hooks before Late's even though Late is loaded first.
		/// </summary>
		public class Early : Recorder { protected override string Name => "E"; public override int Order => -3; }
		public class Late : Recorder { protected override string Name => "L"; public override int Order => 2; }
		public class Off : Recorder { protected override string Name => "O"; }

		/// <summary>
		/// Captured when the instance is built, before the constructor changes the current
		/// directory.
		/// </summary>
		readonly string _OldDir = Directory.GetCurrentDirectory();
		/// <summary>
		/// A unique folder per instance; xUnit creates a new instance for each test, so tests never
		/// share files.
		/// </summary>
		readonly string _Dir = Path.Combine(Path.GetTempPath(), "cyvanex-" + Guid.NewGuid().ToString("N"));

		public LoopJobTests()
		{
			// The folder must exist before it can become the current directory.
			Directory.CreateDirectory(_Dir);
			Directory.SetCurrentDirectory(_Dir);
			DXGame.LastGameTimeIAUpdate = 0; // static: a game's logic clock starts from its own GameTime
		}

		public void Dispose()
		{
			// The static clock and Current are reset so a later test sees neither this game nor
			// its time.
			DXGame.LastGameTimeIAUpdate = 0;
			DXGame.Current = null;
			// The old directory is restored first, so the temp folder is no longer the process's
			// current directory when it is deleted recursively.
			Directory.SetCurrentDirectory(_OldDir);
			Directory.Delete(_Dir, true);
		}

		/// <summary>Runs a game for some frames; load makes the scene's root. Stops its threads after.</summary>
		internal static LoopGame Run(int frames, Action<LoopGame> load, Action<LoopGame, int> beforeFrame = null)
		{
			// StopAfterFrames makes game.Run return after that many frames.
			var platform = new DXPlatform_Desktop { StopAfterFrames = frames };
			var game = new LoopGame { Loaded = load };
			// The lambda captures game so the platform's callback, which only gets the frame
			// number, can hand the game to the test; a null beforeFrame does nothing.
			platform.BeforeFrame = n => beforeFrame?.Invoke(game, n);
			try
			{
				game.Run(platform, new DXScreenParameters_Window(new Rectangle(0, 0, 320, 240)));
				game.Paused = true; // waits for the last frame's logic update
			}
			finally
			{
				// Cleanup sits in finally so a failing run still leaves no physics, sound thread
				// or GPU images behind.
				game.UnloadPhysics();
				DXSoundSystem.Dispose();
				DXImage.ClearGPU();
			}
			return game;
		}

		/// <summary>
		/// A black root the size of the 320x240 window; the plain-scene test shows game time and
		/// logic updates stay at zero on such a root.
		/// </summary>
		static void PlainRoot(LoopGame g) => g.Scene.AddObject(new DXObject("ROOT", DXImage.FromColor(Color.Black)) { Area = new RectangleF(0, 0, 320, 240) });

		static void IsometricRoot(LoopGame g)
		{
			// A DXProject is constructed and not kept before the level is made; the level's
			// 16-cell scene object becomes the root, and on it game time advances and logic
			// updates tick.
			new DXProject();
			g.Scene.AddObject(new DXProjectLevel { NCells = 16 }.CreateSceneObject());
		}

		#region Job 13: systems and game time

		[Fact]
		public void Systems_RunTheirFrameHooksEachFrame_AndLogicUpdatesTickOnAnIsometricLevel()
		{
			int updates = 0;
			var game = Run(30, g => { IsometricRoot(g); g.EventOnUpdate += () => updates++; });

			var auto = FrameCounter.Last;
			Assert.Equal(1, auto.Loads);
			Assert.Equal(30, auto.StartFrames);
			Assert.Equal(30, auto.FinishFrames);
			// The upper bound allows one update per IAInterval of game time plus one, e.g. a game
			// time of 5.5 intervals allows at most 6 updates; the lower bound of 3 proves updates
			// did run.
			Assert.InRange(updates, 3, 1 + (int)(game.GameTime / DXGame.IAInterval));
			Assert.Equal(updates, game.IAIteration);
			Assert.Equal(updates, auto.StartUpdates);
			Assert.Equal(updates, auto.FinishUpdates);
			Assert.True(game.IsFrameIAModule(1));
		}

		[Fact]
		public void OnAPlainScene_TimeAndLogicStandStill_SystemsRunByOrder_DisabledSkipped_PostedActionsRunAtTheNextFrame()
		{
			Recorder.Log.Clear();
			var posted = new List<string>();
			var game = Run(4, g =>
			{
				PlainRoot(g);
				DXSystem.Load<Late>();
				DXSystem.Load<Early>();
				DXSystem.Load<Off>(false);
				g.EventOnUpdate += () => posted.Add("update");
			}, (g, n) =>
			{
				Recorder.Log.Add("frame " + n);
				if (n == 1)
					Task.Run(() =>
					{
						// Posting runs on a pool thread and Wait blocks frame 1 until both actions
						// are queued, so they run inside that frame and not at some later one.
						g.InvokeOnStartFrame(() => posted.Add("start " + g.Scene.Render_Iteration));
						g.InvokeOnFinishFrame(() => posted.Add("finish " + g.Scene.Render_Iteration));
					}).Wait();
			});

			Assert.Equal(new[] { "L load True", "E load True", "O load True" }, Recorder.Log.Take(3));
			Assert.Equal(new[] { "frame 3", "E start", "L start", "E finish", "L finish" }, Recorder.Log.Skip(Recorder.Log.Count - 5));
			// Three load entries, then four frames of five entries each: the frame marker and E
			// and L start and finish; the disabled Off writes nothing per frame.
			Assert.Equal(3 + 4 * 5, Recorder.Log.Count);
			Assert.Same(game.Systems.OfType<Off>().Single(), DXSystem.Get<Off>());
			Assert.False(DXSystem.Get<Off>().Enabled);
			Assert.Equal(new[] { "start 1", "finish 2" }, posted); // posted before frame 1: run at its start (1 frame drawn) and finish
			Assert.Equal(0, game.GameTime);
			Assert.Equal(0, game.IAIteration);

			// Disposing a system removes it, so Get returns null, and its OnDispose is the last
			// entry logged.
			DXSystem.Dispose<Early>();
			Assert.Null(DXSystem.Get<Early>());
			Assert.Equal("E dispose", Recorder.Log.Last());
		}

		[Fact]
		public void Pausing_StopsGameTimeAndLogic_SpeedNeverNegative_ResumingGoesOn_SetGameTimeKeepsTheSpeed()
		{
			double atPause = 0, inPause = 0, speed = 0;
			long updatesAtPause = 0, updatesInPause = 0;
			bool paused = false;
			var game = Run(40, IsometricRoot, (g, n) =>
			{
				if (n == 10)
					g.GameSpeed = -2;
				if (n == 12)
				{
					paused = g.Paused && g.GameSpeed == 0;
					g.Paused = true; // also waits for a logic update still running
					atPause = g.GameTime;
					updatesAtPause = g.IAIteration;
				}
				if (n == 25)
				{
					inPause = g.GameTime;
					updatesInPause = g.IAIteration;
					g.Paused = false;
				}
				if (n == 30)
				{
					g.GameSpeed = 3;
					// Moving the clock must leave the speed set just before untouched, and time
					// keeps running past 10000 for the remaining frames.
					g.SetGameTime(10000);
					speed = g.GameSpeed;
				}
			});

			Assert.True(paused);
			Assert.True(atPause > 0);
			Assert.Equal(atPause, inPause);
			Assert.Equal(updatesAtPause, updatesInPause);
			Assert.True(game.GameTime > 10000);
			Assert.True(game.IAIteration > updatesInPause);
			Assert.Equal(3, speed);
		}

		#endregion

		#region Job 20: sound

		/// <summary>A silent WAV file (1000 bytes a second) of the given length, read by the silent player.</summary>
		string SoundFile(string name, double seconds = 10)
		{
			// The file is written into the test folder and its full path returned, the key the
			// sound system reports in its events and looks sounds up by.
			var file = Path.Combine(_Dir, name);
			// At 1000 bytes a second, 0.2 s gives 200 data bytes; the same WAV bytes are written
			// whatever the extension.
			int n = (int)(seconds * 1000);
			using (var w = new BinaryWriter(File.Create(file)))
			{
				w.Write(Encoding.ASCII.GetBytes("RIFF"));
				// The RIFF size is the file's length minus the 8 bytes of "RIFF" and this field:
				// 44 header bytes plus n, less 8.
				w.Write(36 + n);
				w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
				// Each int writes two little-endian 16-bit fields, low half first, so 1 | 1 << 16
				// writes format 1 then one channel, and 1 | 8 << 16 writes a block of 1 byte then
				// 8 bits.
				foreach (var v in new[] { 16, 1 | 1 << 16, 1000, 1000, 1 | 8 << 16 }) // PCM, mono, 1000 Hz, 1000 B/s, 8 bits
					w.Write(v);
				w.Write(Encoding.ASCII.GetBytes("data"));
				w.Write(n);
				w.Write(new byte[n]);
			}
			return file;
		}

		/// <summary>Waits (up to 3 s) for the sound system's own thread, which updates every 100 ms.</summary>
		static bool Until(Func<bool> condition) => SpinWait.SpinUntil(condition, 3000);

		/// <summary>
		/// The platform is cast to reach its sound player, whose Sounds dictionary, keyed by sound
		/// id, exposes the pan, loop and pause state that tests read.
		/// </summary>
		static DXSoundPlayer_Silent Player(LoopGame g) => ((DXPlatform_Desktop)g.Platform).SoundPlayer;

		[Fact]
		public void Sound_PlaysFadesAndStopsOnTheSoundThread_WithItsEvents_3DVolumeAndPanFollowTheSoundAndItsObject()
		{
			string shotFile = SoundFile("shot.wav", 0.2), windFile = SoundFile("wind.wav"), farFile = SoundFile("far.wav"), birdFile = SoundFile("bird.wav");
			DXSoundPlayer_Silent player = null;
			DXObject birdObject = null;
			var events = new List<string>();
			int shot = 0, wind = 0, far = 0, bird = 0;
			float shotVolume = -1, windAtStart = -1, farVolume = -1, birdVolume = -1, birdPan = -1, birdPanAway = -1;
			bool shotPlaying = false, shotEnded = false, windFadedIn = false, windFadingOut = false, windStopped = false, birdAway = false;
			Action<int, string> played = (id, name) => events.Add("played " + Path.GetFileName(name));
			// Only the shot file gets an answer, 0.4, which the test then reads back as its
			// volume.
			Func<string, float?> asked = name => name == shotFile ? 0.4f : (float?)null;
			DXSoundSystem.SoundPlayed += played;
			DXSoundSystem.SoundInitialVolumeAsked += asked;
			try
			{
				Run(4, g =>
				{
					PlainRoot(g);
					player = Player(g);
					DXSoundSystem.SoundStopped += (id, name) => events.Add("stopped " + Path.GetFileName(name));
				}, (g, n) =>
				{
					if (n == 1) // the listener is at the camera's centre, (160, 120)
					{
						shot = DXSoundSystem.PlaySound(shotFile);
						shotPlaying = DXSoundSystem.IsSoundPlaying(shot);
						shotVolume = DXSoundSystem.GetSoundVolume(shot); // as the handler asks
						wind = DXSoundSystem.PlaySound(windFile, true, 300);
						windAtStart = DXSoundSystem.GetSoundVolume(wind);
						far = DXSoundSystem.PlaySound3D(farFile, new PointF(160 + 2400, 120), true, initialVolume: 0.5f);
						// The bird's area is centred on (160, 120), the listener, so its looping
						// 3D sound starts at volume 1 and pan 0.
						g.Scene.AddObject(birdObject = new DXObject("BIRD", Color.White) { Area = new RectangleF(150, 110, 20, 20), Sound = birdFile, Sound3D = true, SoundLoop = true });
					}
					if (n == 2)
					{
						shotEnded = Until(() => !DXSoundSystem.IsSoundPlaying(shot)); // a 0.2 s one-shot ends by itself
						// Waiting here lets the sound thread run while the frame is held, so fades
						// and ends are seen between two frames.
						windFadedIn = Until(() => DXSoundSystem.GetSoundVolume(wind) == 1); // three updates
						DXSoundSystem.StopSound(wind, 300);
						windFadingOut = DXSoundSystem.IsSoundPlaying(wind);
						farVolume = DXSoundSystem.GetSoundVolume(far);
						bird = DXSoundSystem.GetIDSoundFromFile(birdFile);
						birdVolume = DXSoundSystem.GetSoundVolume(bird);
						birdPan = player.Sounds[bird].Pan;
						birdObject.X = 4050; // its sound follows it at the next render
					}
					if (n == 3)
					{
						windStopped = Until(() => !DXSoundSystem.IsSoundPlaying(wind));
						birdAway = Until(() => DXSoundSystem.GetSoundVolume(bird) <= 0.5f);
						birdPanAway = player.Sounds[bird].Pan;
					}
				});
			}
			finally
			{
				DXSoundSystem.SoundPlayed -= played;
				DXSoundSystem.SoundInitialVolumeAsked -= asked;
			}

			Assert.True(shotPlaying);
			Assert.Equal(0.4f, shotVolume);
			Assert.True(shotEnded);
			Assert.Equal(0, windAtStart);
			Assert.True(windFadedIn);
			Assert.True(windFadingOut);
			Assert.True(windStopped);
			// No stop is expected for far.wav and bird.wav, which still loop when Run's cleanup
			// disposes the sound system.
			Assert.Equal(new[] { "played shot.wav", "played wind.wav", "played far.wav", "played bird.wav", "stopped shot.wav", "stopped wind.wav" }, events);
			// Traced: 0.5 × (1 − 2100/3700) ≈ 0.5 × 0.432 ≈ 0.216, checked to 3 decimals.
			Assert.Equal(0.5f * (1 - 2100 / 3700f), farVolume, 3); // 2400 away: the formula's volume, scaled by the initial 0.5
			Assert.Equal(new[] { 1f, 0f }, new[] { birdVolume, birdPan }); // at the listener
			Assert.True(birdAway); // 3900 away to the right: the volume sinks 0.1 an update, the pan is full right
			Assert.Equal(1f, birdPanAway);
		}

		[Fact]
		public void Music_FadesInOnTheSoundThread_ANewTrackCrossfades_AStopDuringAFadeInTurnsItBack_PausedMusicResumes()
		{
			string a = SoundFile("a.ogg"), b = SoundFile("b.ogg");
			DXSoundPlayer_Silent player = null;
			var stopped = new List<int>();
			int ida = 0, idb = 0;
			float atStart = -1, bStopping = -1;
			bool loop = false, half = false, paused = false, resumed = false, crossed = false, aStopped = false, bStopped = false;
			Run(3, g =>
			{
				PlainRoot(g);
				player = Player(g);
				DXSoundSystem.SoundStopped += (id, name) => stopped.Add(id);
			}, (g, n) =>
			{
				if (n != 1)
					return;
				// A 400 ms fade in steps of 100 ms raises the volume 0.25 an update: 0, 0.25, 0.5,
				// 0.75, 1.
				ida = DXSoundSystem.PlayMusic(a, 400);
				loop = player.Sounds[ida].Loop;
				atStart = DXSoundSystem.GetSoundVolume(ida);
				half = Until(() => DXSoundSystem.GetSoundVolume(ida) == 0.5f); // each update fades by its 100 ms

				DXSoundSystem.PauseMusic();
				paused = DXSoundSystem.IsMusicPaused;
				// Playing the paused track again must return its existing id and unpause it, not
				// start a second copy.
				resumed = DXSoundSystem.PlayMusic(a) == ida && !player.Sounds[ida].Paused;

				idb = DXSoundSystem.PlayMusic(b, 400); // a turns back from 0.5 at the same pace
				// Over one update b rises 0 → 0.25 while a falls 0.5 → 0.25; a reaches 0 and stops
				// as b reaches 0.5.
				crossed = Until(() => DXSoundSystem.GetSoundVolume(idb) == 0.25f) && DXSoundSystem.GetSoundVolume(ida) == 0.25f;
				aStopped = Until(() => stopped.Contains(ida)) && DXSoundSystem.GetSoundVolume(idb) == 0.5f && DXSoundSystem.MusicFile == b;

				DXSoundSystem.StopMusic(1000); // b, half faded in, fades out from 0.5 in 200 ms, not 1000
				Until(() => DXSoundSystem.GetSoundVolume(idb) != 0.5f);
				bStopping = DXSoundSystem.GetSoundVolume(idb);
				bStopped = Until(() => stopped.Contains(idb)) && DXSoundSystem.CurrentSounds.Count == 0;
			});

			Assert.True(loop);
			Assert.Equal(0f, atStart);
			Assert.True(half);
			Assert.True(paused);
			Assert.True(resumed);
			Assert.True(crossed);
			Assert.True(aStopped);
			Assert.Equal(0.25f, bStopping);
			Assert.True(bStopped);
			// Exactly two stops, a's before b's: the pause, resume and crossfade raised no extra
			// stop.
			Assert.Equal(new[] { ida, idb }, stopped);
		}

		[Fact]
		public void ASoundIsRefused_WhenMissing_OutOfRange_OrPlayedAgainWithin250msOfSceneTime_ALoopMayRepeat_AndTheListenerIsTheCamera()
		{
			string shot = SoundFile("shot.wav"), wind = SoundFile("wind.wav"), far = SoundFile("far.wav");
			DXSoundPlayer_Silent player = null;
			int missing = -1, outOfRange = -1, loaded = -1;
			bool loops = false;
			var tries = new List<Tuple<int, bool>>();
			var game = Run(40, g => { PlainRoot(g); player = Player(g); }, (g, n) =>
			{
				if (n == 1)
				{
					var before = player.Sounds.Count;
					missing = DXSoundSystem.PlaySound(Path.Combine(_Dir, "none.wav"));
					// 4001 away from the listener at the camera centre is refused, as the missing
					// file is, both returning id 0.
					outOfRange = DXSoundSystem.PlaySound3D(far, new PointF(160 + 4001, 120));
					loaded = player.Sounds.Count - before; // nothing is loaded for them
					// Both calls must return a non-zero id, so a looping sound may start again
					// while it still plays.
					loops = DXSoundSystem.PlaySound(wind, true) != 0 && DXSoundSystem.PlaySound(wind, true) != 0;
				}
				// The one-shot is tried every frame and each try is paired with the scene time it
				// was made at.
				tries.Add(Tuple.Create(g.Scene.VirtualTimeInt, DXSoundSystem.PlaySound(shot) != 0));
			});

			Assert.Equal(new[] { 0, 0, 0 }, new[] { missing, outOfRange, loaded });
			Assert.True(loops);
			Assert.True(tries.Count(t => t.Item2) >= 2, "plays again within 40 frames");
			// Starting at int.MinValue / 2 makes the first gap huge without overflowing, so the
			// first try must be accepted.
			int last = int.MinValue / 2;
			foreach (var t in tries) // the sound thread frees the name at its first update after the 250 ms
			{
				// An accepted play must come more than MinTimeBetweenPlayingTheSameSound after the
				// last accepted one, a refusal at most 200 ms past it; with 250, a gap of 251 may
				// play and one of 450 may still be refused.
				Assert.InRange(t.Item1 - last, t.Item2 ? DXSoundSystem.MinTimeBetweenPlayingTheSameSound + 1 : 0, t.Item2 ? int.MaxValue : DXSoundSystem.MinTimeBetweenPlayingTheSameSound + 200);
				if (t.Item2)
					last = t.Item1;
			}
			// After the run the sound system's listener stands at the scene's camera centre.
			Assert.Equal(game.Scene.CameraCenter, DXSoundSystem.ActorPosition);
		}

		#endregion

		#region Job 21: video

		static readonly Color R = Color.FromArgb(255, 0, 0), G = Color.FromArgb(0, 255, 0), B = Color.FromArgb(0, 0, 255);

		/// <summary>A zip of one PNG per frame, in name order.</summary>
		string VideoFile(string name, params Color[] frames)
		{
			// Frames are written as f000, f001, …; the zero padding keeps name order equal to
			// frame order, and the zip holds the files at its root.
			var folder = Directory.CreateDirectory(Path.Combine(_Dir, name + "-frames")).FullName;
			for (int i = 0; i < frames.Length; i++)
				using (var b = new Bitmap(8, 6))
				{
					using (var g = Graphics.FromImage(b))
						g.Clear(frames[i]);
					b.Save(Path.Combine(folder, "f" + i.ToString("D3") + ".png"), ImageFormat.Png);
				}
			var file = Path.Combine(_Dir, name);
			ZipFile.CreateFromDirectory(folder, file);
			return file;
		}

		/// <summary>Five frames (1/6 s) of each colour.</summary>
		static readonly Color[] Frames = new[] { R, G, B }.SelectMany(c => Enumerable.Repeat(c, 5)).ToArray();

		static Color Shown(DXObject o)
		{
			var b = o.Image?.GetBitmap();
			// The centre pixel is rebuilt from its ARGB value so it compares equal to colours made
			// by FromArgb; no image gives Color.Empty.
			return b == null ? Color.Empty : Color.FromArgb(b.GetPixel(b.Width / 2, b.Height / 2).ToArgb());
		}

		/// <summary>The colours shown, each once per run of equal frames.</summary>
		static List<Color> Changes(IEnumerable<Color> shown)
		{
			var changes = new List<Color>();
			// Empty readings are dropped and runs collapsed, e.g. R, R, Empty, G, G, B gives R, G,
			// B, so skipped or repeated frames don't change the result.
			foreach (var c in shown.Where(c => c != Color.Empty))
				if (changes.Count == 0 || changes.Last() != c)
					changes.Add(c);
			return changes;
		}

		[Fact]
		public void Video_FramesReachTheObjectsImage_FromThePlatformDecoder_AndFromAZipOfFrames()
		{
			var file = VideoFile("clip.zip", Frames);
			DXVideoObject video = null;
			DXVideoZipObject zip = null, idle = null;
			var shown = new List<Color>();
			var shownZip = new List<Color>();
			LoopGame game;
			try
			{
				game = Run(50, g =>
				{
					PlainRoot(g);
					g.Scene.AddObject(video = new DXVideoObject("V", file, new Size(40, 30)));
					// Both zip objects read the same file; idle is never played, only paused and
					// stopped.
					g.Scene.AddObject(zip = new DXVideoZipObject(file) { Area = new RectangleF(100, 0, 40, 30) });
					g.Scene.AddObject(idle = new DXVideoZipObject(file) { Area = new RectangleF(200, 0, 40, 30) });
				}, (g, n) =>
				{
					if (n == 2) // once the loop runs steadily
					{
						video.Play();
						zip.Play();
						idle.Pause(); // paused before it ever played, then stopped
					}
					if (n == 3)
						idle.Stop();
					shown.Add(Shown(video));
					shownZip.Add(Shown(zip));
				});
			}
			finally
			{
				video?.Stop(); // else the decoder would go on pushing frames to no game
			}

			Assert.Equal(new[] { R, G, B }, Changes(shown));
			Assert.Equal(new Size(40, 30), video.Image.GetBitmap().Size);
			// A zip video that ends stops and shows its first frame again, while the
			// platform-decoded one keeps its last frame, blue.
			Assert.Equal(new[] { R, G, B, R }, Changes(shownZip)); // back to the first frame at the end
			Assert.Equal(new[] { DXVideoZipObject.TVideoState.Stopped, DXVideoZipObject.TVideoState.Stopped }, new[] { zip.VideoState, idle.VideoState });
			var frame = game.CaptureScreen();
			// Screen pixels inside each object's area: (20, 15) on the decoded video, (120, 15) on
			// the zip one at x 100.
			Assert.Equal(B.ToArgb(), frame.GetPixel(20, 15).ToArgb());
			Assert.Equal(R.ToArgb(), frame.GetPixel(120, 15).ToArgb());
		}

		[Fact]
		public void VideoObject_LengthComesFromThePlayer_ALoopStartsOver_StopEndsTheFrames()
		{
			DXVideoObject video = null;
			var shown = new List<Color>();
			var afterStop = new List<Color>();
			try
			{
				Run(60, g =>
				{
					PlainRoot(g);
					g.Scene.AddObject(video = new DXVideoObject("V", VideoFile("clip.zip", Frames)));
				}, (g, n) =>
				{
					if (n == 2)
						video.Play(0, true);
					if (n == 50)
						video.Stop();
					(n > 50 ? afterStop : shown).Add(Shown(video));
				});
			}
			finally
			{
				video?.Stop();
			}

			Assert.Equal(15, video.NFrames);
			Assert.Equal(500, video.TotalDuration);
			// The player reports this frame size although the PNGs are 8x6.
			Assert.Equal(new Size(200, 200), video.FrameSize);
			Assert.Equal(new[] { R, G, B, R }, Changes(shown).Take(4));
			Assert.False(video.IsPlaying);
			// After Stop the object keeps one image, so every later reading gives a single colour.
			Assert.Single(Changes(afterStop));
		}

		/// <summary>The frame of a video made by Steps shown on an object, or -1.</summary>
		static int ShownStep(DXObject o)
		{
			var c = Shown(o);
			// Steps frames all have full blue, so red / 10 gives back the frame number, e.g. red
			// 70 gives 7; black, Empty or any other colour gives -1.
			return c.B == 255 ? c.R / 10 : -1;
		}

		/// <summary>Fifteen frames (half a second), frame k in red 10k, so that each differs from the one before.</summary>
		static readonly Color[] Steps = Enumerable.Range(0, 15).Select(k => Color.FromArgb(10 * k, 0, 255)).ToArray();

		[Fact]
		public void ZipVideo_PausedHoldsItsFrameAndSound_ResumesOnTheFrameShown_ItsMp3PlaysAlong_ALoopShowsEveryFrameEachRound()
		{
			var file = VideoFile("clip.zip", Steps);
			// An mp3 with the zip's base name is written beside it; the test expects it to play
			// along with that video, once.
			SoundFile("clip.mp3");
			// The echo sound lasts 0.3 s of the 0.5 s video, so it ends within each round and must
			// start again in the next.
			SoundFile("echo.mp3", 0.3);
			DXVideoZipObject zip = null, loop = null, echo = null;
			int echoStep = 0, echoRounds = 0;
			bool echoPaused = false, echoSoundPaused = false;
			DXSoundPlayer_Silent player = null;
			var shown = new List<int>();
			var shownLoop = new List<int>();
			var events = new List<string>();
			bool soundPaused = false, passedDisposed = false;
			DXImage leftBehind = null;
			int leftStep = -1;
			Func<string, DXSoundPlayer_Silent.Sound[]> sounds = name => player.Sounds.Values.Where(s => Path.GetFileName(s.FileName) == name).ToArray();
			Action<int, string> played = (id, name) => events.Add("played " + Path.GetFileName(name));
			DXSoundSystem.SoundPlayed += played;
			try
			{
				Run(80, g =>
				{
					PlainRoot(g);
					player = Player(g);
					DXSoundSystem.SoundStopped += (id, name) => events.Add("stopped " + Path.GetFileName(name));
					g.Scene.AddObject(zip = new DXVideoZipObject(file));
					g.Scene.AddObject(loop = new DXVideoZipObject(VideoFile("loop.zip", Steps.Take(6).ToArray())) { X = 100 });
					g.Scene.AddObject(echo = new DXVideoZipObject(VideoFile("echo.zip", Steps)) { X = 200 });
				}, (g, n) =>
				{
					GC.Collect(); // an image no longer referenced must not take a frame still in use with it
					GC.WaitForPendingFinalizers();
					// shown and shownLoop are filled once a frame from frame 0, so index n is
					// frame n.
					shown.Add(ShownStep(zip));
					shownLoop.Add(ShownStep(loop));
					// A frame left behind is disposed when the loader lets it go; the first one shown
					// is watched, as a busy machine may skip frames.
					if (leftStep < 0 && ShownStep(zip) >= 1)
					{
						leftBehind = zip.Image;
						leftStep = ShownStep(zip);
					}
					if (ShownStep(zip) >= leftStep + 4 && leftBehind != null)
					{
						// Up to 1 s is given for the image shown four steps earlier to leave
						// memory once the loader lets it go.
						passedDisposed = SpinWait.SpinUntil(() => !leftBehind.InMemory, 1000);
						leftBehind = null;
					}
					if (n == 2)
					{
						zip.Play();
						loop.Play(true);
						echo.Play(true);
					}
					// The looping video with a sound is paused in a later round, once its sound has started again.
					echoRounds += ShownStep(echo) < echoStep ? 1 : 0;
					echoStep = ShownStep(echo);
					if (echoRounds >= 1 && echoStep >= 4 && !echoPaused && sounds("echo.mp3").Any())
					{
						echo.Pause();
						echoPaused = true;
					}
					if (n == 75)
						echoSoundPaused = sounds("echo.mp3").Any(s => s.Paused);
					// Pausing after frame 10's reading, so shown[10] is the frame held by the
					// pause.
					if (n == 10)
						zip.Pause();
					if (n == 20)
					{
						soundPaused = sounds("clip.mp3").Single().Paused;
						zip.Play();
					}
					if (n >= 24 && n % 6 == 0) // the loop paused for two frames, then played four
						loop.Pause();
					if (n >= 24 && n % 6 == 2)
						loop.Play(true);
				});
			}
			finally
			{
				DXSoundSystem.SoundPlayed -= played;
			}

			// Indices 11 to 21 must all equal shown[10]: ten paused frames, then frame 21, the
			// first after Play at frame 20, still on the frame that was shown.
			Assert.All(shown.Skip(11).Take(11), f => Assert.Equal(shown[10], f)); // held in the pause, and on resuming
			Assert.True(soundPaused);
			Assert.True(passedDisposed);
			Assert.Equal(new[] { "played clip.mp3", "stopped clip.mp3" }, events.Where(e => e.EndsWith("clip.mp3")));
			Assert.True(echoPaused);
			Assert.True(echoSoundPaused);
			// The loop must show a Steps frame at every reading, even before Play at frame 2, so
			// it shows its first frame from the start.
			Assert.DoesNotContain(-1, shownLoop); // each frame's image kept: none lost to a collected one
			Assert.True(shownLoop.Zip(shownLoop.Skip(1), (a, b) => b < a).Count(wrap => wrap) >= 2, "two rounds");
			for (int n = 25; n < 78; n += 6)
				Assert.Equal(new[] { shownLoop[n], shownLoop[n] }, new[] { shownLoop[n + 1], shownLoop[n + 2] });
		}

		#endregion
	}
}
