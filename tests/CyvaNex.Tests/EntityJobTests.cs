/*
 * Tests entities built from templates, their components and messages, the entity pool, visual
 * components, behaviour trees over Guard data, and the world grid's paths, visibility and cell
 * lists. The constructor makes a new temporary folder the process's current directory and builds
 * an IdleGame. Dispose clears the static project and game state, returns to the old directory and
 * deletes the folder. Tree nodes are lambdas that record their runs in Guard's counters. Grid
 * facts start with DXWorldGrid.Create, mostly through WallWithGap, and check paths with Walk,
 * which steps through each leg cell by cell.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using CyvaNex;
using Xunit;
using BT = CyvaNex.DXBehaviour<CyvaNex.Tests.EntityJobTests.Guard>;

namespace CyvaNex.Tests
{
	/// <summary>
	/// Jobs 12 (entities and components), 14 (behaviour trees) and 15 (world grid and path finding),
	/// in a temp folder made the current directory, with a game constructed but not run.
	/// </summary>
	public class EntityJobTests : IDisposable
	{
		/// <summary>
		/// Per-agent data of the behaviour trees below.
		/// </summary>
		public class Guard : DXBehaviourData
		{
			/// <summary>
			/// Flags the trees read, and counters the node lambdas increment to show how often each
			/// node ran.
			/// </summary>
			public bool SeesEnemy, Tired;
			public int Steps, Attacks, Gates, Works;
			/// <summary>
			/// The result the Flee node returns. It starts at Fail.
			/// </summary>
			public IARes Alarm = IARes.Fail;
			/// <summary>
			/// Open and close callbacks of a node append here, in call order.
			/// </summary>
			public List<string> Log = new List<string>();
		}

		/// <summary>
		/// Attacks a seen enemy, else walks three ticks; fails when tired.
		/// </summary>
		public class GuardAI : BT
		{
			/// <summary>
			/// Walk fails when tired. Otherwise it counts a step and succeeds on every third step,
			/// returning Running on the others.
			/// </summary>
			static readonly DXNode<Guard> SeesEnemy = New("SeesEnemy", d => d.SeesEnemy ? IARes.Success : IARes.Fail);
			static readonly DXNode<Guard> Attack = New("Attack", d => { d.Attacks++; return IARes.Success; });
			static readonly DXNode<Guard> Walk = New("Walk", d => d.Tired ? IARes.Fail : ++d.Steps % 3 != 0 ? IARes.Running : IARes.Success);
			/// <summary>
			/// &amp; binds tighter than | in C#, so this is (SeesEnemy &amp; Attack) | (!SeesEnemy
			/// &amp; Walk).
			/// </summary>
			static readonly DXNode<Guard> Tree = SeesEnemy & Attack | !SeesEnemy & Walk;
			public override DXNode<Guard> Root => Tree;
		}

		public class Ping : DXMessage { }

		/// <summary>
		/// A component that records the messages it gets; its configuration is per instance, its template
		/// configuration per template.
		/// </summary>
		public class Ear : DXComponent
		{
			/// <summary>
			/// Config is copied for each instance, while Tune is shared by all instances of a
			/// template, as the first fact checks.
			/// </summary>
			public class Config : DXComponentConfiguration { public int Volume { get; set; } }
			public class Tune : DXTemplateConfiguration { public string Song { get; set; } }
			internal readonly List<DXMessage> Heard = new List<DXMessage>();
			internal int Created;
			/// <summary>
			/// The handler is subscribed on attach and counts scene-object creations of the entity
			/// it belongs to.
			/// </summary>
			protected override void OnEntityAttached() { Entity.EventOnCreateSceneObject += s => Created++; }
			protected override void OnMessage(DXMessage message) { Heard.Add(message); }
		}

		public class Eye : DXComponent
		{
			/// <summary>
			/// Order -5 puts Eye ahead of Ear in an entity's component list.
			/// </summary>
			public override int Order => -5;
		}

		public class DesignerOnly : DXComponent
		{
			/// <summary>
			/// With OnlyInDesigner, AddComponent at runtime leaves this component out.
			/// </summary>
			public override DXTypeOfComponentAvailability Availability => DXTypeOfComponentAvailability.OnlyInDesigner;
		}

		public class Talker : DXEntity
		{
			internal readonly List<DXMessage> Heard = new List<DXMessage>();
			protected override void OnMessage(DXMessage message) { Heard.Add(message); }
		}

		/// <summary>
		/// The current directory when the instance was built, restored before the temporary folder
		/// is deleted.
		/// </summary>
		readonly string _OldDir = Directory.GetCurrentDirectory();
		readonly string _Dir = Path.Combine(Path.GetTempPath(), "cyvanex-" + Guid.NewGuid().ToString("N"));

		public EntityJobTests()
		{
			Directory.CreateDirectory(_Dir);
			Directory.SetCurrentDirectory(_Dir);
			new IdleGame();
		}

		public void Dispose()
		{
			// Statics are cleared so the next fact starts with no loaded projects and no current
			// game.
			DXProject.LoadedProjects.Clear();
			DXProject.Current = null;
			DXGame.Current = null;
			// Leaving the folder first, since Windows will not delete the process's current
			// directory.
			Directory.SetCurrentDirectory(_OldDir);
			Directory.Delete(_Dir, true);
		}

		/// <summary>
		/// Adds a project image of the given size to the gallery. The temporary bitmap is disposed
		/// right after it is assigned.
		/// </summary>
		static DXProjectImage AddImage(DXProject p, string name, int width, int height, DXProjectCategory category = null)
		{
			var img = new DXProjectImage { Project = p, Name = name, Category = category };
			using (var bitmap = new Bitmap(width, height))
				img.Bitmap = bitmap;
			p.ImageGallery.Add(img.ID, img);
			return img;
		}

		/// <summary>
		/// Compares two points per axis to three decimals.
		/// </summary>
		static void AssertNear(PointF expected, PointF actual)
		{
			Assert.Equal(expected.X, actual.X, 3);
			Assert.Equal(expected.Y, actual.Y, 3);
		}

		#region Job 12: entities and components

		[Fact]
		public void InstanceOfATemplate_CarriesClonedComponents_ShowsItsImage_AndMessagesReachComponents()
		{
			var project = new DXProject { Name = "Game" };
			var img = AddImage(project, "Tree", 8, 4);
			// A template made from an image carries a DXComponentImage, so Ear comes second in the
			// list.
			var template = DXEntityTemplate.CreateFromProjectElement(img);
			project.EntityTemplates.Add(template.ID, template);
			template.Size = new SizeF(2, 2);
			// Volume goes to Ear's per-instance configuration and Song to the per-template one.
			var ear = (Ear)template.AddComponent(new Ear());
			((Ear.Config)ear.ComponentConfiguration).Volume = 7;
			((Ear.Tune)ear.TemplateConfiguration).Song = "la";

			// The instance gets clones of the template's components. Their configuration copies
			// keep Volume 7, while the template configuration object stays shared.
			var tree = template.CreateInstance();
			tree.Cell = new Point(3, 4);

			var ear2 = tree.GetComponent<Ear>();
			Assert.Equal(new[] { typeof(DXComponentImage), typeof(Ear) }, tree.Components.Select(c => c.GetType()));
			Assert.NotSame(ear, ear2);
			Assert.Same(tree, ear2.Entity);
			Assert.Same(template, tree.Template);
			Assert.NotSame(ear.ComponentConfiguration, ear2.ComponentConfiguration);
			Assert.Equal(7, ((Ear.Config)ear2.ComponentConfiguration).Volume);
			Assert.Same(ear.TemplateConfiguration, ear2.TemplateConfiguration);

			// Creating the scene object shows the image, links the object back to the entity and
			// fires Ear's creation counter once.
			tree.CreateSceneObject();
			var o = tree.SceneObject;
			Assert.Same(img.Image, o.Image);
			Assert.Same(tree, o.Entity);
			Assert.Equal(1, ear2.Created);
			// An isometric sprite: √2 entity widths wide, as tall as the image's aspect gives, standing
			// on the scene point of the entity's bottom-right corner.
			Assert.Equal(2 * Math.Sqrt(2), o.Width, 3);
			// Size 2 gives a width of 2√2 ≈ 2.828, and the 8×4 image makes the height half of
			// that. Cell (3,4) plus 1.5 on each axis gives the point (4.5,5.5).
			Assert.Equal(o.Width / 2, o.Height, 3);
			AssertNear(DXWorldGrid.ScenePointFromWorldPoint(new PointF(4.5f, 5.5f)), o.BottomCenter);

			var ping = new Ping();
			// Only the instance's Ear hears the message; the template's Ear gets nothing.
			tree.SendMessage(ping);
			Assert.Same(ping, Assert.Single(ear2.Heard));
			Assert.Empty(ear.Heard);
		}

		[Fact]
		public void Components_OnePerTypeInOrder_DesignerOnlySkipped_MessagesBothWays_AndRemovalDetaches()
		{
			var talker = new Talker();
			// One component per type: a second AddComponent<Ear> returns the first one, and
			// AddComponent(new Ear()) is not added.
			var ear = talker.AddComponent<Ear>();
			Assert.Same(ear, talker.AddComponent<Ear>());
			talker.AddComponent(new Ear());
			var eye = talker.AddComponent<Eye>();
			talker.AddComponent(new DesignerOnly());
			// Eye's Order -5 puts it first, and DesignerOnly is absent.
			Assert.Equal(new DXComponent[] { eye, ear }, talker.Components);

			// The entity sends to its components only; a component sends to its entity and every component.
			var a = new Ping();
			talker.SendMessage(a);
			Assert.Empty(talker.Heard);
			var b = new Ping();
			// When ear sends b, the entity hears only b, while ear hears a from the entity and b
			// from itself.
			ear.SendMessage(b);
			Assert.Equal(new[] { b }, talker.Heard);
			Assert.Equal(new[] { a, b }, ear.Heard);

			// After removal the component has no entity and no longer counts scene-object
			// creations.
			talker.RemoveComponent(ear);
			Assert.Null(ear.Entity);
			talker.CreateSceneObject();
			Assert.Equal(0, ear.Created);
			// Removing the last component leaves Components null, not empty, and SendMessage must
			// still work with none.
			talker.RemoveComponent<Eye>();
			Assert.False(talker.HasComponents);
			Assert.Null(talker.Components);
			talker.SendMessage(new Ping());
		}

		[Fact]
		public void Pool_ReusesAFreedInstanceOnce_WithAFreshIDAndTheTemplateSize_AndIsBypassedWhenDisabled()
		{
			// DXPool.Enabled is static and is restored in finally.
			var enabled = DXPool.Enabled;
			try
			{
				DXPool.Enabled = true;
				var template = new DXEntityTemplate("Coin") { Size = new SizeF(2, 1) };
				template.AddComponent(new Ear());
				// The pool is primed with one Coin instance.
				DXEntityPool.Initialize(template, 1);
				var coin = DXEntityPool.New(template);
				Assert.False(coin.Disposed);
				Assert.NotEqual(0ul, coin.ID);
				Assert.NotNull(coin.GetComponent<Ear>());
				// A second New with nothing freed gives a different object.
				Assert.NotSame(coin, DXEntityPool.New(template));

				coin.Position = new PointF(5, 5);
				coin.Size = new SizeF(9, 9);
				// Freeing twice must store the coin only once. It is disposed and its ID zeroed.
				// The next New returns it with a new ID, a reset position and the template's 2×1
				// size, and the New after that returns a different object.
				DXEntityPool.Free(coin);
				DXEntityPool.Free(coin);
				Assert.True(coin.Disposed);
				Assert.Equal(0ul, coin.ID);
				Assert.Same(coin, DXEntityPool.New(template));
				Assert.NotEqual(0ul, coin.ID);
				Assert.Equal(PointF.Empty, coin.Position);
				Assert.Equal(new SizeF(2, 1), coin.Size);
				Assert.NotSame(coin, DXEntityPool.New(template));

				// With the pool off, Free leaves the coin undisposed and New makes a new instance.
				DXPool.Enabled = false;
				DXEntityPool.Free(coin);
				Assert.False(coin.Disposed);
				Assert.NotSame(coin, DXEntityPool.New(template));
			}
			finally
			{
				DXPool.Enabled = enabled;
			}
		}

		[Fact]
		public void VisualComponents_ClipShowsItsClip_RandomImagePerCellBlock_VisualStateStable_AtlasClipTiming()
		{
			var project = new DXProject { Name = "Game" };
			// The project is registered in LoadedProjects, which Dispose clears.
			DXProject.LoadedProjects.Add(project.ID, project);
			var grass = new DXProjectCategory("Grass");
			project.Categories.Add(grass);

			// Clip: the entity shows the clip as its scene object.
			var pic = AddImage(project, "Pic", 8, 8);
			var clip = new DXProjectClip { Project = project, Name = "Wave" };
			project.Clips.Add(clip.ID, clip);
			var po = new DXProjectObject_Image { Project = project, IDImage = pic.ID, Name = "Pic" };
			clip.Objects.Add(po.ID, po);
						// One instance of the image object, filling 100×100 in frame 0.
						clip.Frames[0].ObjectInstances.Add(po.ID, new DXProjectObjectInstance { State = { Area = new RectangleF(0, 0, 100, 100) } });
			var waving = DXEntityTemplate.CreateFromProjectElement(clip).CreateInstance();
			waving.CreateSceneObject();
			// A clip template gives a DXObject_ProjectClip scene object whose single child shows
			// the picture.
			var oclip = Assert.IsType<DXObject_ProjectClip>(waving.SceneObject);
			Assert.Same(waving, oclip.Entity);
			Assert.Same(pic.Image, Assert.Single(oclip.Children).Image);

			// Random image: cells of one 2×2 block share an image picked among the category's
			// images whose names start with ImageName.
			for (int i = 0; i < 4; i++)
				AddImage(project, "Grass" + i, 4, 4, grass);
			// Rock is in the category but does not start with Grass, so four images remain to pick
			// from.
			AddImage(project, "Rock", 4, 4, grass);
			var field = new DXEntityTemplate("Field") { Category = grass };
			var random = (DXComponentRandomImage)field.AddComponent(new DXComponentRandomImage());
			random.TemplateConfiguration.ImageName = "Grass";
			random.TemplateConfiguration.Mode = DXComponentRandomImage.TMode.GridTwoCells;
			// Each call builds a new instance at a cell, creates its scene object and notifies a
			// configuration change before reading the image.
			Func<int, int, DXImage> imageAt = (x, y) =>
			{
				var e = field.CreateInstance();
				e.Cell = new Point(x, y);
				e.CreateSceneObject();
				e.NotifyConfigurationChanged();
				return e.SceneObject.Image;
			};
			var images = random.Images.Select(i => i.Image).ToList();
			Assert.Equal(4, images.Count);
			// (3,5) and (2,4) both fall in the block at x 2–3, y 4–5, so they get the same image.
			// (1,0) and (4,0) fall in the blocks at x 0–1 and x 4–5.
			Assert.Same(images[1], imageAt(3, 5));
			Assert.Same(images[1], imageAt(2, 4));
			Assert.Same(images[0], imageAt(1, 0));
			Assert.Same(images[2], imageAt(4, 0));
			// With no name set yet, no image matches.
			random.TemplateConfiguration.ImageName = null;
			// With the name null no image matches, so the scene object has no image.
			Assert.Null(imageAt(0, 0));

			// Default visual state: configured values plus a random spread seeded by the entity ID,
			// so restyling does not drift.
			var tinted = new DXEntityTemplate("Tinted");
			var style = (DXComponentDefaultVisualState)tinted.AddComponent(new DXComponentDefaultVisualState());
			style.TemplateConfiguration.Opacity = 0.5f;
			style.TemplateConfiguration.RandomContrast = 0.2f;
			var t = tinted.CreateInstance();
			t.CreateSceneObject();
			// RandomContrast 0.2 keeps contrast within 1 ± 0.2, while opacity is set exactly.
			var contrast = t.SceneObject.Contrast;
			Assert.Equal(0.5f, t.SceneObject.Opacity);
			Assert.InRange(contrast, 0.8f, 1.2f);
			// Applying the style again must reproduce the same contrast value exactly.
			t.GetComponent<DXComponentDefaultVisualState>().ApplyStyle(t.SceneObject);
			Assert.Equal(contrast, t.SceneObject.Contrast);

			// Atlas clip timing: a loop wraps, a reversed clip runs backwards, a one-shot holds its
			// last frame and then finishes.
			var timing = new DXComponentAtlasClip.TTemplateConfiguration { Duration = 1000 };
			// A looping 1000 ms clip: 2250 wraps to 250, which is factor 0.25. A loop is not
			// finished even at 5000.
			Assert.Equal(0.25f, timing.GetFactorFrame(2250));
			Assert.False(timing.IsFinished(5000));
			timing.Reverse = true;
			// Reversed, 250 ms gives 1 − 0.25 = 0.75.
			Assert.Equal(0.75f, timing.GetFactorFrame(250));
			timing.Reverse = false;
			timing.Loop = false;
			// One-shot: 1500 ms clamps to the last frame, 1. It counts as finished at 1000 but not
			// at 999.
			Assert.Equal(1f, timing.GetFactorFrame(1500));
			Assert.False(timing.IsFinished(999));
			Assert.True(timing.IsFinished(1000));
		}

		[Fact]
		public void InARunningGame_EntitiesAreOpaqueFromTheFirstFrame_AndAClipEntityOfTheNextLevelIsDrawnInsideItsArea()
		{
			var project = new DXProject { Name = "Game" };
			DXProject.LoadedProjects.Add(project.ID, project);
			var pic = AddImage(project, "Pic", 8, 8);
			// A 400×200 scene clip whose image object covers (100,50,200,100), the middle half.
			var clip = new DXProjectClip { Project = project, Name = "Wave", TypeOfClip = DXProjectClip.TTypeOfClip.Scene, Size = new Size(400, 200) };
			project.Clips.Add(clip.ID, clip);
			var po = new DXProjectObject_Image { Project = project, IDImage = pic.ID, Name = "Pic" };
			clip.Objects.Add(po.ID, po);
			clip.Frames[0].ObjectInstances.Add(po.ID, new DXProjectObjectInstance { State = { Area = new RectangleF(100, 50, 200, 100) } });
			DXEntity rock = null, wave = null, late = null, still = null;
			DXLevel next = null;
			DXObject first = null, half = null;
			DXScript started = null, restarted = null, stillScript = null;
			// quiet is the same clip with AutoStart turned off.
			var quiet = DXEntityTemplate.CreateFromProjectElement(clip);
			((DXComponentClip.TTemplateConfiguration)quiet.GetComponentTemplateConfiguration<DXComponentClip>()).AutoStart = false;
			float opacity = 0, lateOpacity = 0;
			RectangleF area = default, child = default;
			try
			{
				GuiJobTests.Run(g =>
				{
					// A 16-cell level with a rock at (8,8). Its scene object and a half-size clip
					// object go under the root.
					var level = new DXLevel { NCells = 16 };
					rock = level.CreateEntity(new DXEntityTemplate("Rock"), new Point(8, 8));
					g.Root.AddObject(first = level.CreateSceneObject());
					g.Root.AddObject(half = project.GetDXObjectFromClip(clip, 0.5f));
				}, GuiJobTests.Wait, p =>
				{
					// Rock's opacity on the first frame after setup.
					opacity = rock.SceneObject.Opacity;
					// The next level, under the same camera.
					next = new DXLevel { NCells = 16 };
					wave = next.CreateEntity(DXEntityTemplate.CreateFromProjectElement(clip), new Point(3, 4));
					still = next.CreateEntity(quiet, new Point(8, 8));
					var root = first.Parent;
					// The first level's object is replaced by the next level's object under the
					// same parent.
					first.RemoveFromParent();
					root.AddObject(next.CreateSceneObject());
				}, GuiJobTests.Wait, GuiJobTests.Wait, p => { area = wave.SceneObject.PixelArea; child = wave.SceneObject.Children.Single().PixelArea; },
				// A new setting restarts a started clip; one that doesn't start by itself stays still.
				p =>
				{
					// The script running before ClipSpeed changes. After the notification and a
					// wait, a different script must be running, while still has none.
					started = ((DXObject_ProjectClip)wave.SceneObject).CurrentScript;
					wave.GetComponent<DXComponentClip>().ClipSpeed = 2;
					wave.NotifyConfigurationChanged();
				}, GuiJobTests.Wait, p => { restarted = ((DXObject_ProjectClip)wave.SceneObject).CurrentScript; stillScript = ((DXObject_ProjectClip)still.SceneObject).CurrentScript; },
				// An entity added while the others are semi-transparent is opaque again with them.
				p => DXGame.Current.ViewObjects = DXGame.TViewObjects.Semi, GuiJobTests.Wait, p => late = next.CreateEntity(new DXEntityTemplate("Rock"), new Point(5, 5)),
				p => DXGame.Current.ViewObjects = DXGame.TViewObjects.Full, GuiJobTests.Wait, p => lateOpacity = late.SceneObject.Opacity);
			}
			finally
			{
				// The static level and grid object are cleared even when a step throws.
				DXLevel.Current = null;
				DXIsometricGridObject.Current = null;
			}
			Assert.Equal(1f, opacity);
			Assert.Equal(1f, lateOpacity);
			Assert.NotNull(started);
			Assert.NotNull(restarted);
			Assert.NotSame(started, restarted);
			Assert.Null(stillScript);
			// The clip's image covers the middle half of the clip, as designed.
			AssertNear(new PointF(area.X + area.Width / 2, area.Y + area.Height / 2), new PointF(child.X + child.Width / 2, child.Y + child.Height / 2));
			// The centres match and the width halves, 200 of the clip's 400. At factor 0.5,
			// (100,50,200,100) becomes (50,25,100,50).
			Assert.Equal(area.Width / 2, child.Width, 3);
			// A scene clip made at half its size has its children halved too.
			Assert.Equal(new RectangleF(50, 25, 100, 50), half.Children.Single().Area);
		}

		[Fact]
		public void AComponentMovedToAnotherEntityInOneFrame_StaysThere()
		{
			DXEntity a = null, b = null, after = null;
			var ear = new Ear();
			try
			{
				GuiJobTests.Run(g =>
				{
					var level = new DXLevel { NCells = 16 };
					a = level.CreateEntity(new DXEntityTemplate("A"), new Point(3, 4));
					b = level.CreateEntity(new DXEntityTemplate("B"), new Point(6, 4));
					// ear is moved from a to b within one frame step. Several frames later it must
					// still belong to b.
					a.AddComponent(ear);
					g.Root.AddObject(level.CreateSceneObject());
				}, GuiJobTests.Wait, p => { a.RemoveComponent(ear); b.AddComponent(ear); }, GuiJobTests.Wait, GuiJobTests.Wait, p => after = ear.Entity);
			}
			finally
			{
				DXLevel.Current = null;
				DXIsometricGridObject.Current = null;
			}
			Assert.Same(b, after);
		}

		#endregion

		#region Job 14: behaviour trees

		/// <summary>
		/// Runs n ticks of root on the same data, calling before(i) first so a fact can change
		/// flags or the clock on each tick.
		/// </summary>
		static IARes[] Ticks(DXNode<Guard> root, Guard data, int n, Action<int> before = null)
		{
			var results = new IARes[n];
			for (int i = 0; i < n; i++)
			{
				before?.Invoke(i);
				results[i] = BT.Run(root, data);
			}
			return results;
		}

		[Fact]
		public void BehaviourTree_ReturnsRunningSuccessOrFail_AsItsNodesDecide()
		{
			var ai = new GuardAI();
			// Steps 1 and 2 run and step 3 succeeds. Seeing an enemy attacks. Tired and not seeing
			// makes Walk, and so the tree, fail without counting a step.
			var results = new List<IARes> { ai.Run(), ai.Run(), ai.Run() };
			ai.Data.SeesEnemy = true;
			results.Add(ai.Run());
			ai.Data.SeesEnemy = false;
			ai.Data.Tired = true;
			results.Add(ai.Run());

			Assert.Equal(new[] { IARes.Running, IARes.Running, IARes.Success, IARes.Success, IARes.Fail }, results.ToArray());
			Assert.Equal(3, ai.Data.Steps);
			Assert.Equal(1, ai.Data.Attacks);
		}

		[Fact]
		public void Composites_MemResumesAtTheRunningChild_FullStartsOver_AndRunClosesNodesNoLongerRunning()
		{
			var check = BT.New("Check", d => { d.Gates++; return IARes.Success; });
			var work = BT.New("Work", d => ++d.Works % 3 == 0 ? IARes.Success : IARes.Running);
			var mem = new Guard();
			// Mem sequence: check runs on the first tick only, then work is resumed until its
			// third call succeeds.
			Assert.Equal(new[] { IARes.Running, IARes.Running, IARes.Success }, Ticks(BT.MemSequence(check, work), mem, 3));
			Assert.Equal(1, mem.Gates);
			var full = new Guard();
			// The full sequence reruns check every tick, so Gates reaches 3.
			Assert.Equal(new[] { IARes.Running, IARes.Running, IARes.Success }, Ticks(BT.FullSequence(check, work), full, 3));
			Assert.Equal(3, full.Gates);

			// A higher child that succeeds again takes over a full selector: the running patrol is closed
			// by Run although nobody evaluated it. A mem selector keeps the patrol until it ends.
			var alarm = BT.New("Alarm", d => d.SeesEnemy ? IARes.Success : IARes.Fail);
			var patrol = BT.New("Patrol", d => IARes.Running, d => d.Log.Add("open"), d => d.Log.Add("close"));
			var g = new Guard();
			// SeesEnemy is true on tick 1 only. Patrol runs, is closed when alarm succeeds, and
			// opens again on tick 2.
			Assert.Equal(new[] { IARes.Running, IARes.Success, IARes.Running }, Ticks(BT.FullSelector(alarm, patrol), g, 3, i => g.SeesEnemy = i == 1));
			Assert.Equal(new[] { "open", "close", "open" }, g.Log);
			var m = new Guard();
			// The mem selector stays in patrol on tick 1 despite the alarm, so patrol opens once
			// and is not closed.
			Assert.Equal(new[] { IARes.Running, IARes.Running }, Ticks(BT.MemSelector(alarm, patrol), m, 2, i => m.SeesEnemy = i == 1));
			Assert.Equal(new[] { "open" }, m.Log);
		}

		[Fact]
		public void Operators_ChainIntoOneComposite_NotSwapsOnlySuccessAndFail_ParallelAndDecoratorsFollowTheirRules()
		{
			var ok = BT.New("ok", d => IARes.Success);
			var no = BT.New("no", d => IARes.Fail);
			var busy = BT.New("busy", d => IARes.Running);
			var seq = ok & busy & no;
			// & chains flatten into one MemSequence of three instead of nesting.
			Assert.Equal("MemSequence (ok, busy, no)", seq.Name);
			Assert.Equal(3, seq.Children.Count());
			Assert.Equal(3, (no | busy | ok).Children.Count());
			// ! swaps Success and Fail and passes Running through.
			Assert.Equal(IARes.Fail, BT.Run(!ok, new Guard()));
			Assert.Equal(IARes.Success, BT.Run(!no, new Guard()));
			Assert.Equal(IARes.Running, BT.Run(!busy, new Guard()));

			// A parallel sequence does not rerun children that already succeeded; one failure fails it.
			var once = BT.New("once", d => ++d.Steps == 1 ? IARes.Success : IARes.Fail);
			var twice = BT.New("twice", d => ++d.Works < 2 ? IARes.Running : IARes.Success);
			var g = new Guard();
			// On tick 1, once succeeds and twice runs. Called again, once would fail, so Success
			// on tick 2 shows it was skipped.
			Assert.Equal(new[] { IARes.Running, IARes.Success }, Ticks(BT.ParallelSequence(once, twice), g, 2));
			// A failing child fails the parallel sequence even though busy is still running.
			Assert.Equal(IARes.Fail, BT.Run(BT.ParallelSequence(ok, no, busy), new Guard()));

			var count = new Guard();
			// Repeat runs the child 5 times and succeeds even though every run fails.
			Assert.Equal(IARes.Success, BT.Run(BT.Repeat(BT.New("n", d => { d.Steps++; return IARes.Fail; }), 5), count));
			Assert.Equal(5, count.Steps);
			// UntilFail keeps running on success and succeeds on failure. UntilSuccess keeps
			// running on failure.
			Assert.Equal(IARes.Running, BT.Run(BT.UntilFail(ok), new Guard()));
			Assert.Equal(IARes.Success, BT.Run(BT.UntilFail(no), new Guard()));
			Assert.Equal(IARes.Running, BT.Run(BT.UntilSuccess(no), new Guard()));
			Assert.Equal(IARes.Fail, BT.Run(BT.AlwaysFail(ok), new Guard()));
			Assert.Equal(IARes.Success, BT.Run(BT.AlwaysSuccessOrRunning(no), new Guard()));
			Assert.Equal(IARes.Running, BT.Run(BT.AlwaysFailOrRunning(busy), new Guard()));
			// Weight 0 on no leaves only ok to be picked.
			Assert.Equal(IARes.Success, BT.Run(BT.RandomWithWeights(0, no, 1, ok), new Guard()));

			// A concurrency cap of one lets the first agent run the child and fails the second.
			var capped = BT.MaxConcurrent("capped", 1, busy);
			// The cap is shared across agents: the first Guard takes the only slot and the second
			// fails.
			Assert.Equal(new[] { IARes.Running, IARes.Fail }, new[] { BT.Run(capped, new Guard()), BT.Run(capped, new Guard()) });
		}

		[Fact]
		public void TimedNodes_WaitAndMaxTime_FollowTheGameClock()
		{
			// The clock is the current game's, built in the constructor. Each tick sets GameTime
			// before running.
			var game = DXGame.Current;
			var attack = BT.New("Attack", d => { d.Attacks++; return IARes.Success; });
			var g = new Guard();
			var times = new[] { 0, 99, 100 };
			// Wait(100) runs at 0 and 99 ms and succeeds at 100, so attack runs once.
			Assert.Equal(new[] { IARes.Running, IARes.Running, IARes.Success }, Ticks(BT.Wait(100) & attack, g, 3, i => game.GameTime = times[i]));
			Assert.Equal(1, g.Attacks);

			var chase = BT.MaxTime(100, BT.New("Chase", d => IARes.Running));
			times = new[] { 0, 100, 150, 200 };
			// MaxTime(100) lets the running chase continue at 0 and 100, fails it at 150, and at
			// 200 it runs again.
			Assert.Equal(new[] { IARes.Running, IARes.Running, IARes.Fail, IARes.Running }, Ticks(chase, new Guard(), 4, i => game.GameTime = times[i]));
		}

		[Fact]
		public void FixedNodes_RunWithoutEnteringTheRoot_AndAHigherFixedNodeTakesOver()
		{
			var gate = BT.New("Gate", d => { d.Gates++; return IARes.Success; });
			var flee = BT.New("Flee", d => d.Alarm);
			var work = BT.New("Work", d => { d.Works++; return IARes.Running; });
			// gate, then a full selector of two fixed nodes with flee ahead of work.
			var root = BT.FullSequence(gate, BT.FullSelector(BT.Fixed(flee), BT.Fixed(work)));

			var g = new Guard();
			var alarms = new[] { IARes.Fail, IARes.Fail, IARes.Running, IARes.Running, IARes.Success, IARes.Success };
			// Tick 0 enters the root: gate runs, flee fails, work runs. Tick 1 runs the fixed work
			// alone. On ticks 2–4 flee takes over from its fixed place and succeeds on tick 4.
			// Tick 5 starts from the root again. Gates 2 and Works 2 count these runs.
			Assert.Equal(new[] { IARes.Running, IARes.Running, IARes.Running, IARes.Running, IARes.Success, IARes.Success }, Ticks(root, g, 6, i => g.Alarm = alarms[i]));
			Assert.Equal(2, g.Gates);
			Assert.Equal(2, g.Works);

			var h = new Guard();
			alarms = new[] { IARes.Fail, IARes.Success, IARes.Fail };
			// Flee's success on tick 1 ends the tree without passing gate. Tick 2 enters the root
			// again, so Gates is 2.
			Assert.Equal(new[] { IARes.Running, IARes.Success, IARes.Running }, Ticks(root, h, 3, i => h.Alarm = alarms[i]));
			Assert.Equal(2, h.Gates);
		}

		#endregion

		#region Job 15: world grid and path finding

		/// <summary>
		/// A world (16 cells by default) with a wall at x = 5 (mask 1) open only at y = 12.
		/// </summary>
		static void WallWithGap(int size = 16)
		{
			// Blocks mask bit 1 on every row of column 5 except 12. SetCell's false marks the cell
			// unavailable for that bit.
			DXWorldGrid.Create(size);
			for (int y = 0; y < size; y++)
				if (y != 12)
					DXWorldGrid.SetCell(5, y, 1, false);
		}

		/// <summary>
		/// Walks the path's straight 8-direction runs from the start and returns the cells stepped on,
		/// each free for the mask.
		/// </summary>
		static List<Point> Walk(Point from, List<Point> path, uint mask)
		{
			// Point is a struct, so Offset moves only this local cursor.
			var cells = new List<Point>();
			foreach (var p in path)
			{
				int dx = p.X - from.X, dy = p.Y - from.Y;
				// Each leg must be horizontal, vertical or a 45° diagonal.
				Assert.True(dx == 0 || dy == 0 || Math.Abs(dx) == Math.Abs(dy), $"{from} to {p} is not a straight run");
				while (from != p)
				{
					from.Offset(Math.Sign(dx), Math.Sign(dy));
					Assert.True(DXWorldGrid.IsCellAvailable(from, mask), $"{from} is blocked");
					cells.Add(from);
				}
			}
			return cells;
		}

		[Fact]
		public void Path_GoesRoundAWallThroughItsGap_OtherMasksIgnoreTheWall_AndTheConcurrentRequestCallsBack_CachedOnlyForOriginsThatSeeIt()
		{
			WallWithGap();
			Point start = new Point(2, 2), end = new Point(10, 2);

			// Arguments are unit size 1, start, end and mask 1. The wall forces a detour through
			// (5,12).
			var path = DXWorldGrid.FindPath(1, start, end, 1);
			Assert.Equal(end, path.Last());
			Assert.Contains(new Point(5, 12), Walk(start, path, 1));
			// The wall does not block mask 2, so the path is the end point alone, a straight run.
			Assert.Equal(new[] { end }, DXWorldGrid.FindPath(1, start, end, 2));

			int thread = 0;
			// Makes a concurrent request and waits up to 10 s for the callback, keeping its result
			// and its thread.
			Func<Point, Point, List<Point>> concurrent = (from, to) =>
			{
				List<Point> found = null;
				using (var done = new ManualResetEventSlim())
				{
					DXWorldGrid.FindPathConcurrent(1, from, to, 1, false, (o, d, p) =>
					{
						found = p;
						thread = Thread.CurrentThread.ManagedThreadId;
						done.Set();
					}, this);
					Assert.True(done.Wait(10000));
				}
				return found;
			};
			Assert.Equal(path, concurrent(start, end));
			// The callback ran on another thread, not the test's.
			Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, thread);

			// A long request accepts a cached path from an origin up to 3 cells away, only if that
			// origin sees the path's first waypoint; across the wall it gets its own straight path.
			WallWithGap(64);
			// A 64-cell world with the target far to the right.
			Point far = new Point(40, 2);
			var cached = concurrent(new Point(4, 2), far);
			// (3,2) is one cell from (4,2) and sees its first waypoint, so it gets the very same
			// list instance.
			Assert.Same(cached, concurrent(new Point(3, 2), far));
			// (6,2) is within 3 cells but on the other side of the wall, so it gets its own direct
			// path.
			Assert.Equal(new[] { far }, concurrent(new Point(6, 2), far));

			// Disposing ends the path workers; the next world starts new ones.
			DXWorldGrid.Dispose();
			// A new world after Dispose must serve concurrent requests again and give the first
			// path.
			WallWithGap();
			Assert.Equal(path, concurrent(start, end));
		}

		[Fact]
		public void Grid_BigUnitsDoNotFitTheGapEvenAtTheEdge_NearPathStopsShort_LimitsHold_AndWallsHideCells()
		{
			WallWithGap();
			Point start = new Point(2, 2), end = new Point(10, 2);

			// Size 3 needs the 3×3 block around each cell free, at every edge alike.
			Assert.False(DXWorldGrid.IsCellAvailable(3, 5, 0));
			// Size 3 at (4,12) needs x 3–5 and y 11–13. The gap row is open, but (5,11) and (5,13)
			// are wall.
			Assert.False(DXWorldGrid.IsCellAvailable(3, 4, 12));
			// At (3,0) the block is x 2–4, clear of the wall. Lying on the edge row does not count
			// against it.
			Assert.True(DXWorldGrid.IsCellAvailable(3, 3, 0));
			// No size-3 path exists. Asking for a near path stops at (3,2), the last cell whose
			// block stays clear of the wall.
			Assert.Null(DXWorldGrid.FindPath(3, start, end, 1));
			Assert.Equal(new[] { new Point(3, 2) }, DXWorldGrid.FindPath(3, start, end, 1, true));
			// With a last argument of 5 the detour is not found, and null comes back.
			Assert.Null(DXWorldGrid.FindPath(1, start, end, 1, false, 5));
			// A start equal to the end gives a one-point path.
			Assert.Equal(new[] { start }, DXWorldGrid.FindPath(1, start, start, 1));

			// Blockers share cells bit by bit.
			DXWorldGrid.SetCell(8, 8, 2, false);
			// Bits 2 and 4 are set on (8,8), then 2 is cleared, so bit 4 still blocks.
			DXWorldGrid.SetCell(8, 8, 4, false);
			DXWorldGrid.SetCell(8, 8, 2, true);
			Assert.True(DXWorldGrid.IsCellAvailable(8, 8, 2u));
			Assert.False(DXWorldGrid.IsCellAvailable(8, 8, 4u));

			// Row 8 crosses the wall for mask 1 and row 12 passes through the gap. Mask 2 sees
			// through the wall.
			Assert.False(DXWorldGrid.IsCellVisibleFrom(new Point(2, 8), new Point(10, 8), 1));
			Assert.True(DXWorldGrid.IsCellVisibleFrom(new Point(2, 12), new Point(10, 12), 1));
			Assert.True(DXWorldGrid.IsCellVisibleFrom(new Point(2, 8), new Point(10, 8), 2));

			// Entities behind the wall are hidden from the circle's centre.
			var template = new DXEntityTemplate("Scout");
			// Scouts at (3.5,8.5) and (10.5,8.5), on either side of the wall.
			DXEntity near = template.CreateInstance(), behind = template.CreateInstance();
			near.Position = new PointF(3.5f, 8.5f);
			behind.Position = new PointF(10.5f, 8.5f);
			DXWorldGrid.SetNewCellFor(near);
			DXWorldGrid.SetNewCellFor(behind);
			// Radius 9 around (2,8) reaches both scouts, but only the near one is visible for mask
			// 1.
			Assert.Equal(new[] { near }, DXWorldGrid.GetVisibleEntitiesInCircle(new Point(2, 8), 9, 0, 1));

			// With no level the nearest-visible query finds nothing, and lets go of its column lock.
			var level = DXLevel.Current;
			DXLevel.Current = null;
			Assert.Null(DXWorldGrid.GetNearestVisibleEntityAtPoint(new PointF(5.5f, 8.5f), 2, 0, 1));
			DXLevel.Current = level;
			// ClearCellFor on another thread must finish within 5 s.
			Assert.True(System.Threading.Tasks.Task.Run(() => DXWorldGrid.ClearCellFor(near)).Wait(5000));

			// A size 3 unit next to the wall is placed by the size 3 grid, the largest there is.
			var placed = DXWorldGrid.GetNearestAvailablePosition(3, start, new PointF(5.5f, 8.5f), 4);
			Assert.True(DXWorldGrid.IsCellAvailable(Point.Truncate(placed.Value), 1u));
		}

		[Fact]
		public void StaticEntity_BlocksItsCellsWithItsTemplateMask_AndIsListedInEachOfThem()
		{
			DXWorldGrid.Create(16);
			// A static 2×2 rock that blocks mask bit 4.
			var template = new DXEntityTemplate("Rock") { PhysicalType = DXBodyType.Static, PhysicalShape = DXPhysicalShape.Rectangle, BlockCellMask = 4, Size = new SizeF(2, 2) };
			var rock = template.CreateInstance();
			rock.CellArea = new Rectangle(6, 6, 2, 2);

			// Marking covers (6,6)–(7,7) for mask 4 only. (8,7) and mask 1 stay free.
			rock.UpdateWorldGrid(true);
			Assert.False(DXWorldGrid.IsCellAreaAvailable(new Rectangle(6, 6, 1, 1), 4u));
			Assert.False(DXWorldGrid.IsCellAvailable(7, 7, 4u));
			Assert.True(DXWorldGrid.IsCellAvailable(8, 7, 4u));
			Assert.True(DXWorldGrid.IsCellAreaAvailable(new Rectangle(6, 6, 2, 2), 1u));
			Point start = new Point(6, 3), end = new Point(6, 10);
			// The mask 4 path walks around the rock, while with mask 1 it goes straight to the
			// end.
			Assert.DoesNotContain(new Point(6, 7), Walk(start, DXWorldGrid.FindPath(1, start, end, 4), 4));
			Assert.Equal(new[] { end }, DXWorldGrid.FindPath(1, start, end, 1));

			// The rock is listed in each of its four cells but not in (8,7). A third argument of 8
			// returns none.
			DXWorldGrid.SetNewCellFor(rock);
			Assert.Same(rock, Assert.Single(DXWorldGrid.EntitiesAtCell(7, 6)));
			Assert.Same(rock, Assert.Single(DXWorldGrid.EntitiesAtCell(6, 7)));
			Assert.Empty(DXWorldGrid.EntitiesAtCell(8, 7));
			Assert.Empty(DXWorldGrid.EntitiesAtCell(7, 7, 8));
			// ClearCellFor removes it from its cells.
			DXWorldGrid.ClearCellFor(rock);
			Assert.Empty(DXWorldGrid.EntitiesAtCell(7, 7));

			// Unmarking frees the cells for mask 4.
			rock.UpdateWorldGrid(false);
			Assert.True(DXWorldGrid.IsCellAreaAvailable(new Rectangle(6, 6, 2, 2), 4u));

			// In the grid's corner it is listed in the last row and column too.
			rock.CellArea = new Rectangle(14, 14, 2, 2);
			// At (14,14) the rock covers the grid's last row and column, 15.
			DXWorldGrid.SetNewCellFor(rock);
			Assert.Same(rock, Assert.Single(DXWorldGrid.EntitiesAtCell(15, 15)));
		}

		#endregion
	}
}
