using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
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

		public class Recorder : DXSystem
		{
			public static List<string> Log = new List<string>();
			protected virtual string Name => "R";
			public override void OnLoad() => Log.Add(Name + " load " + Enabled);
			public override void OnStartFrame() => Log.Add(Name + " start");
			public override void OnFinishFrame() => Log.Add(Name + " finish");
			public override void OnDispose() => Log.Add(Name + " dispose");
		}
		public class Early : Recorder { protected override string Name => "E"; public override int Order => -3; }
		public class Late : Recorder { protected override string Name => "L"; public override int Order => 2; }
		public class Off : Recorder { protected override string Name => "O"; }

		readonly string _OldDir = Directory.GetCurrentDirectory();
		readonly string _Dir = Path.Combine(Path.GetTempPath(), "cyvanex-" + Guid.NewGuid().ToString("N"));

		public LoopJobTests()
		{
			Directory.CreateDirectory(_Dir);
			Directory.SetCurrentDirectory(_Dir);
			DXGame.LastGameTimeIAUpdate = 0; // static: a game's logic clock starts from its own GameTime
		}

		public void Dispose()
		{
			DXGame.LastGameTimeIAUpdate = 0;
			DXGame.Current = null;
			Directory.SetCurrentDirectory(_OldDir);
			Directory.Delete(_Dir, true);
		}

		/// <summary>Runs a game for some frames; load makes the scene's root. Stops its threads after.</summary>
		static LoopGame Run(int frames, Action<LoopGame> load, Action<LoopGame, int> beforeFrame = null)
		{
			var platform = new DXPlatform_Desktop { StopAfterFrames = frames };
			var game = new LoopGame { Loaded = load };
			platform.BeforeFrame = n => beforeFrame?.Invoke(game, n);
			try
			{
				game.Run(platform, new DXScreenParameters_Window(new Rectangle(0, 0, 320, 240)));
				game.Paused = true; // waits for the last frame's logic update
			}
			finally
			{
				game.UnloadPhysics();
				DXSoundSystem.Dispose();
				DXImage.ClearGPU();
			}
			return game;
		}

		static void PlainRoot(LoopGame g) => g.Scene.AddObject(new DXObject("ROOT", DXImage.FromColor(Color.Black)) { Area = new RectangleF(0, 0, 320, 240) });

		static void IsometricRoot(LoopGame g)
		{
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
			Assert.InRange(updates, 3, 1 + (int)(game.GameTime / DXGame.IAInterval));
			Assert.Equal(updates, game.IAIteration);
			Assert.Equal(updates, auto.StartUpdates);
			Assert.Equal(updates, auto.FinishUpdates);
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
						g.InvokeOnStartFrame(() => posted.Add("start " + g.Scene.Render_Iteration));
						g.InvokeOnFinishFrame(() => posted.Add("finish " + g.Scene.Render_Iteration));
					}).Wait();
			});

			Assert.Equal(new[] { "L load True", "E load True", "O load True" }, Recorder.Log.Take(3));
			Assert.Equal(new[] { "frame 3", "E start", "L start", "E finish", "L finish" }, Recorder.Log.Skip(Recorder.Log.Count - 5));
			Assert.Equal(3 + 4 * 5, Recorder.Log.Count);
			Assert.Same(game.Systems.OfType<Off>().Single(), DXSystem.Get<Off>());
			Assert.False(DXSystem.Get<Off>().Enabled);
			Assert.Equal(new[] { "start 1", "finish 2" }, posted); // posted before frame 1: run at its start (1 frame drawn) and finish
			Assert.Equal(0, game.GameTime);
			Assert.Equal(0, game.IAIteration);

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

		/// <summary>
		/// The sound system's thread ends for good at its first Dispose (Initialize leaves its stop flag
		/// set), so tests stop it, re-initialize the system on a silent player and run its Update as that
		/// thread would, every SoundUpdatePeriod (100) ms.
		/// </summary>
		static DXSoundPlayer_Silent RestartSoundSystem(DXSoundPlayer_Silent player)
		{
			DXSoundSystem.Initialize(player); // starts the thread if nothing did yet
			DXSoundSystem.Dispose();
			DXSoundSystem.Initialized = false;
			DXSoundSystem.Initialize(player);
			return player;
		}

		/// <summary>A game and a scene made, not run: the sound system reads the scene's clock.</summary>
		static DXSoundPlayer_Silent QuietGame()
		{
			new LoopGame();
			new DXScene();
			return RestartSoundSystem(new DXSoundPlayer_Silent());
		}

		string SoundFile(string name)
		{
			var file = Path.Combine(_Dir, name);
			File.WriteAllBytes(file, new byte[1]);
			return file;
		}

		static void Updates(int n)
		{
			for (int i = 0; i < n; i++)
				DXSoundSystem.Update(100);
		}

		[Fact]
		public void Sound_PlaysAndStopsWithItsEvents_3DVolumeAndPanFollowPositions()
		{
			var player = QuietGame();
			var events = new List<string>();
			Action<int, string> played = (id, name) => events.Add("played " + Path.GetFileName(name));
			DXSoundSystem.SoundPlayed += played;
			DXSoundSystem.SoundStopped += (id, name) => events.Add("stopped " + Path.GetFileName(name));
			try
			{
				var shot = DXSoundSystem.PlaySound(SoundFile("shot.wav"));
				Assert.True(player.Sounds[shot].Playing);
				Assert.True(DXSoundSystem.IsSoundPlaying(shot));
				DXSoundSystem.StopSound(shot);
				Assert.False(player.Sounds[shot].Playing);
				Assert.False(DXSoundSystem.IsSoundPlaying(shot));
				Assert.Equal(new[] { "played shot.wav", "stopped shot.wav" }, events);

				DXSoundSystem.ActorPosition = PointF.Empty;
				var step = DXSoundSystem.PlaySound3D(SoundFile("step.wav"), new PointF(2150, 0));
				Assert.Equal(0.5f, player.Sounds[step].Volume, 3);
				Assert.Equal(1f, player.Sounds[step].Pan);
				DXSoundSystem.ActorPosition = new PointF(2300, 0); // the sound now 150 to the left, within full volume
				Updates(1);
				Assert.Equal(0.6f, player.Sounds[step].Volume, 3); // at most 0.1 per update
				Assert.Equal(-0.5f, player.Sounds[step].Pan, 3);
				Updates(4);
				Assert.Equal(1f, player.Sounds[step].Volume, 3);
			}
			finally
			{
				DXSoundSystem.SoundPlayed -= played;
				DXSoundSystem.Dispose();
			}
		}

		[Fact]
		public void Music_FadesInOverUpdates_ANewTrackCrossfades_AStopDuringAFadeInTurnsItBack_PausedMusicResumes()
		{
			var player = QuietGame();
			var stopped = new List<int>();
			DXSoundSystem.SoundStopped += (id, name) => stopped.Add(id);
			try
			{
				string a = SoundFile("a.ogg"), b = SoundFile("b.ogg");
				var ida = DXSoundSystem.PlayMusic(a, 400);
				Assert.True(player.Sounds[ida].Loop);
				Assert.Equal(0f, player.Sounds[ida].Volume);
				Updates(2);
				Assert.Equal(0.5f, player.Sounds[ida].Volume, 3);

				DXSoundSystem.PauseMusic();
				Assert.True(DXSoundSystem.IsMusicPaused);
				Assert.Equal(ida, DXSoundSystem.PlayMusic(a));
				Assert.False(player.Sounds[ida].Paused);

				var idb = DXSoundSystem.PlayMusic(b, 400); // a turns back from 0.5 at the same pace
				Updates(1);
				Assert.Equal(0.25f, player.Sounds[ida].Volume, 3);
				Assert.Equal(0.25f, player.Sounds[idb].Volume, 3);
				Updates(1);
				Assert.Equal(new[] { ida }, stopped);
				Assert.False(player.Sounds[ida].Playing);
				Assert.Equal(b, DXSoundSystem.MusicFile);

				DXSoundSystem.StopMusic(1000); // b, half faded in, fades out from 0.5 in 200 ms, not 1000
				Updates(2);
				Assert.Equal(new[] { ida, idb }, stopped);
				Assert.Empty(DXSoundSystem.CurrentSounds);
			}
			finally
			{
				DXSoundSystem.Dispose();
			}
		}

		[Fact]
		public void ASoundIsRefused_WhenMissing_OutOfRange_OrRepeatedAtOnce_ALoopMayRepeat_AndOneThatEndsOnThePlayerIsDropped()
		{
			var player = QuietGame();
			var stopped = new List<string>();
			DXSoundSystem.SoundStopped += (id, name) => stopped.Add(Path.GetFileName(name));
			try
			{
				Assert.Equal(0, DXSoundSystem.PlaySound(Path.Combine(_Dir, "none.wav")));
				DXSoundSystem.ActorPosition = PointF.Empty;
				Assert.Equal(0, DXSoundSystem.PlaySound3D(SoundFile("far.wav"), new PointF(4001, 0)));
				Assert.Empty(player.Sounds);

				var wind = SoundFile("wind.wav");
				Assert.NotEqual(0, DXSoundSystem.PlaySound(wind, true));
				Assert.NotEqual(0, DXSoundSystem.PlaySound(wind, true));
				var shot = SoundFile("shot.wav");
				var id = DXSoundSystem.PlaySound(shot);
				Assert.Equal(0, DXSoundSystem.PlaySound(shot)); // a one-shot again at once

				player.Sounds[id].Playing = false; // the one-shot ends on the device
				Updates(1);
				Assert.Equal(new[] { "shot.wav" }, stopped);
				Assert.False(DXSoundSystem.IsSoundPlaying(id));
				Assert.Equal(2, DXSoundSystem.CurrentSounds.Count);
			}
			finally
			{
				DXSoundSystem.Dispose();
			}
		}

		[Fact]
		public void OnTheLoop_TheSameSoundPlaysAgainOnlyAfter250msOfSceneTime_AndTheListenerIsTheCamera()
		{
			var shot = SoundFile("shot.wav");
			var tries = new List<Tuple<int, bool>>();
			var game = Run(40, g => { PlainRoot(g); RestartSoundSystem(((DXPlatform_Desktop)g.Platform).SoundPlayer); }, (g, n) =>
			{
				DXSoundSystem.Update(16);
				tries.Add(Tuple.Create(g.Scene.VirtualTimeInt, DXSoundSystem.PlaySound(shot) != 0));
			});

			Assert.True(tries.Count(t => t.Item2) >= 2, "plays again within 40 frames");
			int last = int.MinValue / 2;
			foreach (var t in tries)
			{
				Assert.Equal(t.Item1 - last > DXSoundSystem.MinTimeBetweenPlayingTheSameSound, t.Item2);
				if (t.Item2)
					last = t.Item1;
			}
			Assert.Equal(game.Scene.CameraCenter, DXSoundSystem.ActorPosition);
		}

		#endregion

		#region Job 21: video

		static readonly Color R = Color.FromArgb(255, 0, 0), G = Color.FromArgb(0, 255, 0), B = Color.FromArgb(0, 0, 255);

		/// <summary>A zip of one PNG per frame, in name order.</summary>
		string VideoFile(string name, params Color[] frames)
		{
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
			return b == null ? Color.Empty : Color.FromArgb(b.GetPixel(b.Width / 2, b.Height / 2).ToArgb());
		}

		/// <summary>The colours shown, each once per run of equal frames.</summary>
		static List<Color> Changes(IEnumerable<Color> shown)
		{
			var changes = new List<Color>();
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
			DXVideoZipObject zip = null;
			var shown = new List<Color>();
			var shownZip = new List<Color>();
			LoopGame game;
			try
			{
				game = Run(50, g =>
				{
					PlainRoot(g);
					g.Scene.AddObject(video = new DXVideoObject("V", file, new Size(40, 30)));
					g.Scene.AddObject(zip = new DXVideoZipObject(file) { Area = new RectangleF(100, 0, 40, 30) });
				}, (g, n) =>
				{
					if (n == 2) // once the loop runs steadily
					{
						video.Play();
						zip.Play();
					}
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
			Assert.Equal(new[] { R, G, B, R }, Changes(shownZip)); // back to the first frame at the end
			Assert.Equal(DXVideoZipObject.TVideoState.Stopped, zip.VideoState);
			var frame = game.CaptureScreen();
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
			Assert.Equal(new Size(200, 200), video.FrameSize);
			Assert.Equal(new[] { R, G, B, R }, Changes(shown).Take(4));
			Assert.False(video.IsPlaying);
			Assert.Single(Changes(afterStop));
		}

		[Fact]
		public void ZipVideo_PausedHoldsItsFrameAndSound_ResumesWhereItWas_ItsMp3PlaysAlong_AndTheEndShowsTheFirstFrameAgain()
		{
			var file = VideoFile("clip.zip", Frames);
			var mp3 = SoundFile("clip.mp3");
			DXVideoZipObject zip = null;
			DXSoundPlayer_Silent player = null;
			var shown = new List<Color>();
			var events = new List<string>();
			int pausedAt = -1;
			bool soundPaused = false;
			Action<int, string> played = (id, name) => events.Add("played " + Path.GetFileName(name));
			DXSoundSystem.SoundPlayed += played;
			try
			{
				Run(70, g =>
				{
					PlainRoot(g);
					player = RestartSoundSystem(((DXPlatform_Desktop)g.Platform).SoundPlayer);
					DXSoundSystem.SoundStopped += (id, name) => events.Add("stopped " + Path.GetFileName(name));
					g.Scene.AddObject(zip = new DXVideoZipObject(file));
				}, (g, n) =>
				{
					if (n == 2)
						zip.Play();
					var c = Shown(zip);
					shown.Add(c);
					if (pausedAt < 0 && c == G)
					{
						zip.Pause();
						pausedAt = n;
						GC.Collect(); // images no longer referenced must not take frames still in use with them
						GC.WaitForPendingFinalizers();
					}
					if (n == pausedAt + 10)
					{
						soundPaused = player.Sounds.Values.Single().Paused;
						zip.Play();
					}
				});
			}
			finally
			{
				DXSoundSystem.SoundPlayed -= played;
			}

			Assert.True(shown.Skip(pausedAt).Take(10).All(c => c == G));
			Assert.True(soundPaused);
			Assert.Equal(new[] { R, G, B, R }, Changes(shown));
			Assert.Equal(new[] { "played clip.mp3", "stopped clip.mp3" }, events);
		}

		#endregion
	}
}
