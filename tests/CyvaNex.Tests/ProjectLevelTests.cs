/*
 * Tests for saving and loading levels and whole projects, each run in a fresh temp folder made the
 * current directory, because the engine writes its data folders relative to it. The constructor
 * makes and enters that folder and constructs an IdleGame. Dispose clears the engine's static
 * state (designer flag, loaded projects and the current project, level and game), returns to the
 * old directory and deletes the folder. The helpers build projects in code, and Reload unregisters
 * a project before reading its file back.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using CyvaNex;
using CyvaNex.Serialization;
using Xunit;

namespace CyvaNex.Tests
{
	/// <summary>
	/// Jobs 17 (levels) and 18 (project files), run in a temp folder made the current directory,
	/// where the engine keeps its data folders. A game is constructed, never run.
	/// </summary>
	public class ProjectLevelTests : IDisposable
	{
		/// <summary>
		/// An entity that counts its OnInitInstance calls, with a configuration carrying Apples to
		/// check that configuration survives a save.
		/// </summary>
		public class Tree : DXEntity
		{
			public class Config : DXEntityConfiguration { public int Apples { get; set; } }
			internal int Inits;
			protected override void OnInitInstance() => Inits++;
		}

		readonly string _OldDir = Directory.GetCurrentDirectory();
		/// <summary>
		/// A GUID in "N" format gives 32 hex digits without hyphens, so each test class instance
		/// gets its own folder.
		/// </summary>
		readonly string _Dir = Path.Combine(Path.GetTempPath(), "cyvanex-" + Guid.NewGuid().ToString("N"));

		public ProjectLevelTests()
		{
			Directory.CreateDirectory(_Dir);
			Directory.SetCurrentDirectory(_Dir);
			// The game is only constructed, not kept or run; Dispose sets DXGame.Current to null
			// afterwards.
			new IdleGame();
		}

		public void Dispose()
		{
			// These are static, so without this reset one test's projects, level or designer flag
			// would leak into the next.
			DXGame.IsInDesigner = false;
			DXProject.LoadedProjects.Clear();
			DXProject.Current = null;
			DXLevel.Current = null;
			DXGame.Current = null;
			// The current directory must be left before the folder can be deleted; the recursive
			// delete also removes the saved data folders.
			Directory.SetCurrentDirectory(_OldDir);
			Directory.Delete(_Dir, true);
		}

		/// <summary>
		/// A project built in code, registered as its caller must.
		/// </summary>
		static DXProject NewProject(string name)
		{
			var p = new DXProject { Name = name };
			// Registering under the ID lets DXProject.FromID find it; Reload removes this entry so
			// the loaded copy can take the same ID.
			DXProject.LoadedProjects.Add(p.ID, p);
			return p;
		}

		static DXProjectImage AddImage(DXProject p, string name, Color color, DXProjectCategory category = null)
		{
			var img = new DXProjectImage { Project = p, Name = name, Category = category };
			// The bitmap is disposed when this method returns, so tests read pixels from the
			// reloaded image, never from this one.
			using (var bitmap = new Bitmap(8, 8))
			{
				using (var g = Graphics.FromImage(bitmap))
					g.Clear(color);
				img.Bitmap = bitmap;
			}
			p.ImageGallery.Add(img.ID, img);
			return img;
		}

		static DXProjectObject_Image AddImageObject(DXProjectClip clip, DXProjectImage img, params float[] xAtEachSecond)
		{
			var po = new DXProjectObject_Image { Project = clip.Project, IDImage = img.ID, Name = "Pic" };
			clip.Objects.Add(po.ID, po);
			// Each value becomes a key at i seconds: {0, 200} gives key 0 with X 0 and key 1000
			// with X 200.
			for (int i = 0; i < xAtEachSecond.Length; i++)
			{
				// Several objects can share one key time, so the frame is created only once.
				if (!clip.Frames.ContainsKey(i * 1000))
					clip.Frames.Add(i * 1000, new DXProjectFrame());
				clip.Frames[i * 1000].ObjectInstances.Add(po.ID, new DXProjectObjectInstance { State = { Area = new RectangleF(xAtEachSecond[i], 0, 100, 100) } });
			}
			return po;
		}

		static DXProject Reload(DXProject p, string file)
		{
			DXProject.LoadedProjects.Remove(p.ID);
			// The game class is looked up in the given assembly; the last test shows an assembly
			// without one throws.
			return DXProject.LoadFromFile(Path.GetFullPath(file), typeof(IdleGame).Assembly.Location);
		}

		#region Job 17: levels

		[Fact]
		public void Level_SavedAndLoadedBack_KeepsItsEntities()
		{
			var project = new DXProject { Name = "Game" };
			var template = new DXEntityTemplate("Rock");
			project.EntityTemplates.Add(template.ID, template);
			var level = new DXProjectLevel { NCells = 16 };
			project.Levels.Add(level.ID, level);
			var rock = level.CreateEntity(template, new Point(3, 4));

			// The file goes to Game_Data/Levels, named after the project. After UnLoadData,
			// reading Entities gives back the rock from the file.
			level.SaveData();
			level.UnLoadData();

			Assert.True(File.Exists(Path.Combine("Game_Data", "Levels", level.FileName + ".dxlevel")));
			var loaded = Assert.Single(level.Entities);
			Assert.Equal(rock.ID, loaded.ID);
			Assert.Equal(new Point(3, 4), loaded.Cell);
			Assert.Same(template, loaded.Template);

			// A clone's entities are set up as the clone's own.
			level.AddEntity(new Tree());
			// The clone's copy of the tree must have been initialised exactly once.
			Assert.Equal(1, ((Tree)level.Clone().Entities.Last()).Inits);
		}

		[Theory, InlineData(true), InlineData(false)]
		public void Level_EntityConfigurationIsSavedOnlyInTheDesigner_AndTheEntityClassComesBack(bool inDesigner)
		{
			new DXProject();
			var level = new DXProjectLevel { NCells = 16 };
			var tree = new Tree();
			((Tree.Config)tree.EntityConfiguration).Apples = 3;
			level.AddEntity(tree);

			// The flag is set only while saving. Loading always runs outside the designer, so
			// Apples reads 3 only if the save happened in the designer, and 0 otherwise.
			DXGame.IsInDesigner = inDesigner;
			level.SaveData();
			DXGame.IsInDesigner = false;
			level.UnLoadData();

			var loaded = Assert.IsType<Tree>(Assert.Single(level.Entities));
			Assert.Equal(inDesigner ? 3 : 0, ((Tree.Config)loaded.EntityConfiguration).Apples);
		}

		[Fact]
		public void Level_ResizeKeepsEntitiesCentred_AndThePlayableAreaFollowsItsFactor()
		{
			new DXProject();
			// With 64 cells and a factor of 0.5, the playable area is a centred region: cell (32,
			// 32) is inside, and the corners (0, 0) and (64, 64) are outside.
			var level = new DXProjectLevel { NCells = 64, FactorPlayableArea = 0.5f };
			var entity = new DXEntity { Cell = new Point(10, 20) };
			level.AddEntity(entity);
			Assert.True(level.IsCellInPlayableArea(32, 32));
			Assert.False(level.IsCellInPlayableArea(0, 0));
			Assert.False(level.IsCellInPlayableArea(64, 64));

			// Growing from 64 to 128 cells shifts every entity by (128 - 64) / 2 = 32, so (10, 20)
			// becomes (42, 52). The playable area grows with it and no longer holds (32, 32).
			level.NCells = 128;

			Assert.Equal(new Point(42, 52), entity.Cell);
			Assert.True(level.IsCellInPlayableArea(64, 64));
			Assert.False(level.IsCellInPlayableArea(32, 32));

			// A new level shows its default map size of 64, and choosing 64 builds its cells.
			var fresh = new DXProjectLevel();
			Assert.Equal(DXLevel.TMapSize.C64, fresh.MapSizeType);
			fresh.MapSizeType = DXLevel.TMapSize.C64;
			Assert.True(fresh.IsCellInPlayableArea(32, 32));
		}

		#endregion

		#region Job 18: project files

		[Fact]
		public void Project_SavedAndLoadedBack_HasTheSameClipsImagesKeyframesAndLevels_AndAClipPlaysAsAnObject()
		{
			var p = NewProject("Tiny");
			var fruit = new DXProjectCategory("Fruit");
			p.Categories.Add(fruit);
			var img = AddImage(p, "Red", Color.Red, fruit);
			var clip = new DXProjectClip { Project = p, Name = "Intro" };
			p.Clips.Add(clip.ID, clip);
			// Gives keys 0 and 1000, with X moving from 0 to 200.
			AddImageObject(clip, img, 0, 200);
			var template = DXEntityTemplate.CreateFromProjectElement(img);
			p.EntityTemplates.Add(template.ID, template);
			var level = new DXProjectLevel { NCells = 32, Name = "One" };
			p.Levels.Add(level.ID, level);
			level.CreateEntity(template, new Point(5, 6));
			var text = new DXProjectTextTemplate { Project = p, Name = "Title" };
			p.TextTemplates.Add(text.ID, text);
			var gif = new DXProjectGIF { Project = p, Name = "Spin", FileName = Path.Combine(p.AnimFolder, "Spin.gif") };
			p.GIFs.Add(gif.ID, gif);
			Directory.CreateDirectory(p.AnimFolder); // the user puts the GIF there
			using (var bitmap = new Bitmap(6, 4))
				bitmap.Save(gif.FileName, ImageFormat.Gif);

			// The levels must land under Tiny_Data/Levels, not in a bare Levels folder. Image and
			// GIF previews go into Tiny.dxgal.
			p.SaveToFile("Tiny.dxprj");
			Assert.True(File.Exists(Path.Combine("Tiny_Data", "Levels", level.FileName + ".dxlevel")));
			Assert.False(Directory.Exists("Levels"));
			var q = Reload(p, "Tiny.dxprj");

			Assert.NotSame(p, q);
			Assert.Same(q, DXProject.FromID(p.ID));
			var clip2 = q.ClipFromName("Intro");
			Assert.Equal(new[] { 0, 1000 }, clip2.Frames.Keys);
			// At 500 ms, halfway between the keys, X is (0 + 200) / 2 = 100.
			Assert.Equal(100f, clip2.GetObjectInstance(clip2.ObjectByName("Pic"), 500).State.X);
			// The step between keys is drawn there too, also once a key's own matrix was computed.
			var key = clip2.Frames[0].ObjectInstances[clip2.ObjectByName("Pic").ID].State;
			Assert.Equal(0f, key.Matrix.C1);
			Assert.Equal(100f, clip2.GetObjectInstance(clip2.ObjectByName("Pic"), 500).State.Matrix.C1);
			var img2 = q.ImageGallery[img.ID];
			Assert.Equal("Fruit", img2.Category.Name);
			// The image file sits in a subfolder named after its category.
			Assert.Equal(Path.Combine("Tiny_Data", "Images", "Fruit", "Red.png"), img2.FileName);
			Assert.Equal(Color.Red.ToArgb(), img2.Bitmap.GetPixel(4, 4).ToArgb());
			// OrderBy on a bool puts false first, so the image's key comes before the GIF's; this
			// checks that the gallery holds exactly these two previews.
			Assert.Equal(new[] { img.ID.ToString(), gif.ID.ToString() }, new ZipResourceManager("Tiny.dxgal").AllImageKeys.OrderBy(k => k != img.ID.ToString()));
			Assert.Equal("Title", q.TextTemplates[text.ID].Name);
			Assert.Equal(new Size(6, 4), q.GIFs[gif.ID].Image.Size);
			var level2 = q.LevelFromID(level.ID);
			Assert.Equal(32, level2.NCells);
			Assert.Equal(new Point(5, 6), Assert.Single(level2.Entities).Cell);
			Assert.Same(q.EntityTemplates[template.ID], level2.Entities[0].Template);
			// A template made from an image keeps that image's ID in its image component.
			Assert.Equal(img.ID, level2.Entities[0].GetComponent<DXComponentImage>().TemplateConfiguration.IDImage);
			level2.CreateSceneObject();
			Assert.Same(img2.Image, level2.Entities[0].SceneObject.Image);

			// The clip turned into an object has one child for its one object.
			var o = q.GetDXObjectFromClip(clip2);
			var child = Assert.Single(o.Children);
			Assert.Same(img2.Image, child.Image);
			var script = o.GetScript();
			script.Start();
			script.Advance(0, true); // the first advance binds the script's animation to the object
			// Once bound, advancing to 500 ms moves the child to the interpolated X of 100.
			script.Advance(500, true);
			Assert.Equal(100f, child.X);

			// A replaced object is the one found by its ID, also for a second swap.
			var swapped = new DXObject();
			// The first swap changes what "Pic" refers to, so the second swap checks that the
			// lookup follows the replacement and not the original object.
			o.ChangeObjectBy("Pic", new DXObject());
			o.ChangeObjectBy("Pic", swapped);
			Assert.Same(swapped, o.GetObjectFromID("Pic"));

			// Before its first key an object is as at that key.
			var late = new DXProjectObject_Image { Project = q, IDImage = img.ID, Name = "Late" };
			clip2.Objects.Add(late.ID, late);
			// Late's only key is at 1000 with X 40, so at 500 ms it is already at 40.
			clip2.Frames[1000].ObjectInstances.Add(late.ID, new DXProjectObjectInstance { State = { Area = new RectangleF(40, 0, 100, 100) } });
			Assert.Equal(40f, clip2.GetObjectInstance(late, 500).State.X);
		}

		[Fact]
		public void Project_SavedAgain_DropsThePreviewsOfRemovedImagesFromTheGallery()
		{
			var p = NewProject("Tiny");
			var red = AddImage(p, "Red", Color.Red);
			var blue = AddImage(p, "Blue", Color.Blue);
			p.SaveToFile("Tiny.dxprj");

			p.ImageGallery.Remove(red.ID);
			// The second save rewrites the gallery from the current images only.
			p.SaveToFile("Tiny.dxprj");

			Assert.Equal(new[] { blue.ID.ToString() }, new ZipResourceManager("Tiny.dxgal").AllImageKeys);
			Assert.Equal(new[] { blue.ID }, Reload(p, "Tiny.dxprj").ImageGallery.Keys);
		}

		[Fact]
		public void DuplicateClip_KeepsObjectTypesEffectsAndColours_AndATextObjectWithoutText()
		{
			var p = NewProject("Tiny");
			// An alpha of 128 checks that the whole ARGB value is copied, not just RGB.
			var clip = new DXProjectClip { Project = p, Name = "Menu", BackgroundColor = Color.FromArgb(128, 1, 2, 3) };
			p.Clips.Add(clip.ID, clip);
			var pic = new DXProjectObject_Image { HasBorder = true };
			pic.Border.Color = Color.Gold;
			var label = new DXProjectObject_Text { IDParent = pic.ID };
			clip.Objects.Add(pic.ID, pic);
			clip.Objects.Add(label.ID, label);

			// The copy gets the name with 1 appended and a new clip ID, but its objects keep their
			// IDs, so copy.Objects can be indexed with the originals' keys and IDParent links
			// still match.
			var copy = p.DuplicateClip(clip);

			Assert.Equal("Menu1", copy.Name);
			Assert.NotEqual(clip.ID, copy.ID);
			Assert.Equal(clip.BackgroundColor, copy.BackgroundColor);
			var pic2 = Assert.IsType<DXProjectObject_Image>(copy.Objects[pic.ID]);
			Assert.Equal(Color.Gold, pic2.Border.Color);
			var label2 = Assert.IsType<DXProjectObject_Text>(copy.Objects[label.ID]);
			Assert.Null(label2.Text);
			Assert.Equal(pic.ID, label2.IDParent);
		}

		[Fact]
		public void LoadFromFile_WithoutAGameClassInTheAssembly_Throws()
		{
			// The file doesn't exist either; expecting InvalidOperationException rather than a
			// missing-file exception ties the failure to the game class not being in the assembly.
			Assert.Throws<InvalidOperationException>(() => DXProject.LoadFromFile("None.dxprj", typeof(DXProject).Assembly.Location));
		}

		#endregion
	}
}
