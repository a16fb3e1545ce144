/*
 * DXProject holds one game project's assets (images, clips, text templates, GIFs, sprites, AVIs,
 * entity templates, levels, embedded fonts and categories) and a static registry of loaded
 * projects keyed by project ID. LoadFromFile finds the game assembly and its entity and component
 * types, reads a project from a zip file, registers it and reattaches each asset's Project
 * reference. It then restores embedded fonts and applies font remapping. SaveToFile reverses this:
 * it prunes and re-embeds fonts, writes the project and its image archive, saves loaded levels and
 * generates a C# file of static accessor classes. The generated accessors call FromID and the ID
 * and name lookups below at run time. The constructor, LoadFromFile and the type queries share the
 * static fields Current, LastLoaded, GameTypes and GameType, so the type queries give nothing
 * useful until a load has run.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Drawing;
using CyvaNex;
using CyvaNex.Serialization;
using System.Drawing.Text;
using System.Diagnostics;
using System.IO;
using System.Drawing.Drawing2D;
using System.Globalization;
namespace CyvaNex
{
    /// <summary>
    /// A project is both the serialized document and the runtime asset store. Members marked
    /// ExcludeFromSerialization, and the private fields, are rebuilt by LoadFromFile rather than
    /// read from the file.
    /// </summary>
    public class DXProject
    {
        /// <summary>
        /// Every constructor call assigns the new instance here, so this is the most recently
        /// constructed project, which is not necessarily the one in LastLoaded or the one held in
        /// the registry. SoundListPerFolder reads its folder from this field.
        /// </summary>
        public static DXProject Current = null;

        /// <summary>
        /// Used with string.Replace to derive the image archive path, so every occurrence of the
        /// extension text anywhere in the path is replaced, not just the suffix.
        /// </summary>
        public const string ProjectExtension = "dxprj";

        /// <summary>
        /// When true, LoadFromFile loads every category's atlas right after reading the project.
        /// </summary>
        public static bool DeploymentMode = false;
        /// <summary>
        /// Registry of loaded projects keyed by ID. LoadFromFile adds a project only when its ID is
        /// absent, and UnLoad removes by ID. Being a SortedList, its first value is the project
        /// with the smallest ID.
        /// </summary>
        private static SortedList<ulong, DXProject> _LoadedProjects = new SortedList<ulong, DXProject>();
        /// <summary>
        /// Holds the families built from the embedded font bytes. It lives on the instance so the
        /// families stay available to the Font objects created from them in LoadFromFile.
        /// </summary>
        private PrivateFontCollection _FontCollection;
        /// <summary>
        /// Resolved by LoadFromFile, either from an already loaded assembly or by loading the game
        /// executable's bytes.
        /// </summary>
        private static Assembly GameAssembly = null;

        /// <summary>
        /// The first type in the game assembly that derives from DXGame, found during LoadFromFile.
        /// </summary>
        public static Type GameType = null;
        /// <summary>
        /// Entity and component types from this library and the game assembly. It stays null until
        /// LoadFromFile runs, and EntityTypes and ComponentTypes depend on it.
        /// </summary>
        private static List<Type> GameTypes = null;

        /// <summary>
        /// Remap rules applied at load. Entries are separated by newline or ';', and fields by '|':
        /// original family, size scale, new family and an optional FontStyle name, for example
        /// "OldFamily|1.5|NewFamily|Bold". Entries with fewer than three fields are ignored.
        /// </summary>
        public static string FontMapping = null;

        public static bool IsInDesigner
        {
            get
            {
                return DXGame.IsInDesigner;
            }
        }

        [Browsable(false)]
        public Dictionary<string, Color> PencilColors { get; set; }

        public static SortedList<ulong, DXProject> LoadedProjects
        {
            get
            {
                return _LoadedProjects;
            }
        }

        /// <summary>
        /// Returns the registered project for the ID. For an unknown ID it returns the first
        /// registered project in ascending ID order, or null when none is loaded. Generated code
        /// passes its baked-in project ID, so with a single loaded project that code resolves even
        /// if the IDs differ.
        /// </summary>
        public static DXProject FromID(ulong idProject)
        {
            if (_LoadedProjects.ContainsKey(idProject))
                return _LoadedProjects[idProject];
            else
                return _LoadedProjects.Values.FirstOrDefault();
        }

        /// <summary>
        /// Set on every LoadFromFile call to the newly read instance, even when an older instance
        /// with the same ID stays in the registry.
        /// </summary>
        public static DXProject LastLoaded
        {
            get;
            set;
        }

        /// <summary>
        /// Clears the image manager of every registered project but leaves the registry itself
        /// intact. LoadFromFile always assigns a manager before registering a project, so
        /// registered projects have one.
        /// </summary>
        public static void ClearAll()
        {
            foreach (KeyValuePair<ulong, DXProject> Pair in _LoadedProjects)
            {
                Pair.Value.ZipImageManager.Clear();
            }
        }

        /// <summary>
        /// Zip archive of bitmaps stored beside the project file. It is not serialized:
        /// LoadFromFile creates it, SaveToFile creates it when it is absent, and UnLoad disposes
        /// it.
        /// </summary>
        [Browsable(false)]
        [ExcludeFromSerialization]
        public ZipResourceManager ZipImageManager
        {
            get;
            set;
        }

        /// <summary>
        /// Starts as DXGuid.New() in the constructor. It is the registry key and is written as a
        /// numeric literal into every generated accessor, so changing it breaks previously
        /// generated code unless FromID falls back to the only loaded project.
        /// </summary>
        [Category("Base")]
        [ReadOnly(true)]
        public ulong ID
        {
            get;
            set;
        }

        /// <summary>
        /// Defaults to the ID's decimal text. The data folder names are derived from it.
        /// </summary>
        [Category("Base")]
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Iterates a copy of the registry, because each UnLoad removes its entry and changing a
        /// SortedList during enumeration would throw.
        /// </summary>
        public static void UnLoadAll()
        {
            foreach (KeyValuePair<ulong, DXProject> Pair in _LoadedProjects.ToList())
            {
                Pair.Value.UnLoad();
            }
        }

        /// <summary>
        /// A relative path, resolved against the current working directory. For example, Name
        /// "Game" gives "Game_Data", and ImagesFolderName gives "Game_Data\Images" on Windows.
        /// </summary>
        [Category("Base")]
        public string DataFolderName
        {
            get
            {
                return Name + "_Data";
            }
        }
        [Category("Base")]
        public string ImagesFolderName
        {
            get
            {
                return Path.Combine(DataFolderName, "Images");
            }
        }
        [Category("Base")]
        public string SpritesFolderName
        {
            get
            {
                return Path.Combine(DataFolderName, "Sprites");
            }
        }
        [Category("Base")]
        public string SoundsFolderName
        {
            get
            {
                return Path.Combine(DataFolderName, "Sounds");
            }
        }

        /// <summary>
        /// Maps a category to (file name without extension → relative path). It stays null until
        /// LoadFromFile or SaveToFile fills it from disk, and SoundByName dereferences it.
        /// </summary>
        [Browsable(false)]
        [ExcludeFromSerialization]
        public Dictionary<string, Dictionary<string, string>> SoundList
        {
            get;
            set;
        }

        /// <summary>
        /// Groups file names, with extensions, by immediate subfolder of the Sounds folder. Files
        /// placed directly in the Sounds folder are not listed. It reads the folder of
        /// DXProject.Current rather than this instance, and Directory.GetDirectories throws when
        /// that folder does not exist.
        /// </summary>
        public Dictionary<string, List<string>> SoundListPerFolder
        {
            get
            {
                Dictionary<string, List<string>> folders = new Dictionary<string, List<string>>();

                foreach (string folder in Directory.GetDirectories(Current.SoundsFolderName))
                {
                    string folderAux = Path.GetFileName(folder);
                    var names = Directory.GetFiles(folder).Select(f => Path.GetFileName(f)).ToList();
                    if (!folders.ContainsKey(folderAux))
                    {
                        folders.Add(folderAux, names);
                    }
                }

                return folders;
            }
        }

        /// <summary>
        /// Path of the generated definitions file. The three Aux paths receive the same text, and
        /// empty ones are skipped.
        /// </summary>
        [Category("Source Code")]
        public string CSFile { get; set; }

        [Category("Source Code")]
        public string CSFileAux1 { get; set; }
        [Category("Source Code")]
        public string CSFileAux2 { get; set; }
        [Category("Source Code")]
        public string CSFileAux3 { get; set; }

        /// <summary>
        /// Namespace written into the generated file. The constructor sets it to "DXDefinitions".
        /// </summary>
        [Category("Source Code")]
        public string NameSpace { get; set; }

        [Category("Grid Properties")]
        public Size GridSize { get; set; }
        [Category("Grid Properties")]
        public bool GridEnable { get; set; }
        [Category("Grid Properties")]
        public bool ShowCanvasLimit { get; set; }

        [Category("Playing Clips")]
        public bool HideNoVisibleAreaWhenPlaying { get; set; }

        /// <summary>
        /// The generated code emits one nested class per category in this list's order, after a
        /// leading group for assets with no category.
        /// </summary>
        [Category("Base")]
        public List<DXProjectCategory> Categories { get; set; }

        [Browsable(false)]
        public SortedList<ulong, DXProjectImage> ImageGallery { get; set; }
        [Browsable(false)]
        public SortedList<ulong, DXProjectClip> Clips { get; set; }
        [Browsable(false)]
        public SortedList<ulong, DXProjectTextTemplate> TextTemplates { get; set; }

        /// <summary>
        /// Maps a font family name to the bytes of a .ttf file. SaveToFile rebuilds it from
        /// installed fonts, and LoadFromFile loads it into _FontCollection.
        /// </summary>
        [Browsable(false)]
        public SortedList<string, byte[]> Fonts { get; set; }

        /// <summary>
        /// Recorded by GetDXObjectFromClip only while running in the designer.
        /// </summary>
        [Browsable(false)]
        public ulong? IDLastClipSelected { get; set; }

        /// <summary>
        /// With no recorded ID, returns the clip with the smallest ID, or null if there are no
        /// clips. A recorded ID that no longer exists yields null through ClipFromID.
        /// </summary>
        [Browsable(false)]
        public DXProjectClip LastClipSelected
        {
            get
            {
                if (IDLastClipSelected == null)
                    return Clips.Values.FirstOrDefault();
                else
                    return ClipFromID(IDLastClipSelected.Value);
            }
        }

        [Browsable(false)]
        public SortedList<ulong, DXProjectGIF> GIFs { get; set; }
        [Browsable(false)]
        public SortedList<ulong, DXProjectSprite> Sprites { get; set; }
        [Browsable(false)]
        public SortedList<ulong, DXProjectAVI> AVIs { get; set; }
        /// <summary>
        /// Backed by _EntityTemplates. The generated EntityTemplates class reads this collection by
        /// its indexer.
        /// </summary>
        [Browsable(false)]
        public SortedList<ulong, DXEntityTemplate> EntityTemplates
        {
            get
            {
                return _EntityTemplates;
            }
            set
            {
                _EntityTemplates = value;
            }
        }


        [Browsable(false)]
        public SortedList<ulong, DXProjectLevel> Levels
        {
            get;
            set;
        }

        [Browsable(false)]
        public ulong? IDLastLevelSelected { get; set; }
        /// <summary>
        /// With no recorded ID, returns the first level in ascending ID order. Otherwise it returns
        /// LevelFromID's result, which is null for an unknown ID.
        /// </summary>
        [Browsable(false)]
        public DXLevel LastLevelSelected
        {
            get
            {
                if (IDLastLevelSelected == null)
                    return Levels.Values.FirstOrDefault();
                else
                    return LevelFromID(IDLastLevelSelected.Value);
            }
        }

        private SortedList<ulong, DXEntityTemplate> _EntityTemplates;

        public string AnimFolder
        {
            get
            {
                return Path.Combine(DataFolderName, "Animations");
            }
        }

        /// <summary>
        /// Steps run in a fixed order: reparse atlases, rebuild the font set, drop unused object
        /// instances, reattach back-references, ensure the image archive exists, refresh GIFs,
        /// serialize, prune and save the archive, update atlases, save loaded levels, and finally
        /// regenerate the C# file. If serialization throws, none of the later steps run.
        /// </summary>
        public void SaveToFile(string name)
        {
            DXAtlas.ReparseAllAtlas();


            // Distinct family names of the fonts currently used by the text templates. Only these
            // families can end up embedded.
            var fontNames = TextTemplates.Select(t => t.Value.TextRenderer.Font.FontFamily.Name).Distinct().ToList();
            foreach (var pair in Fonts.ToList())
            {
                if (!fontNames.Contains(pair.Key))
                {
                    this.Fonts.Remove(pair.Key);
                }
            }

            PrivateFontCollection fonts = new PrivateFontCollection();

            SortedList<string, string> fontFileNames = new SortedList<string, string>();

            // Each system font file is added to one shared collection, and the first family not
            // yet recorded is mapped to that file. A file whose family is already known adds no
            // entry, so a family keeps the first file that introduced it.
            // A missing font folder (no Windows) is not listed.
            string fontsFolder = Environment.GetEnvironmentVariable("windir") + @"\Fonts";
            foreach (string filename in Directory.Exists(fontsFolder) ? Directory.GetFiles(fontsFolder, "*.ttf") : new string[0])
            {
                try
                {
                    if (File.Exists(filename))
                    {
                        fonts.AddFontFile(filename);

                        // Families lists every family added to the shared collection so far, so
                        // this picks one not yet recorded. It yields null when the file only added
                        // another style of a known family.
                        var fontFamily = fonts.Families.FirstOrDefault(ff => !fontFileNames.Keys.Contains(ff.Name));
                        if (fontFamily != null)
                            fontFileNames.Add(fontFamily.Name, filename);
                    }
                }
#pragma warning disable CC0004 // Catch block cannot be empty
                catch when (!DXGame.IsDebuggerAttached)
                {
                    // Ignore files and folders that can't be enumerated.
                }
#pragma warning restore CC0004 // Catch block cannot be empty

            }


            // Fonts is rebuilt from scratch here, so only families used by some text template are
            // embedded, and only those that a system .ttf file supplied.
            this.Fonts.Clear();
            foreach (var fontName in fontNames)
            {
                // The Keys check prevents a second Add of the same family, which would throw
                // ArgumentException. A used family that has no matching system file is not
                // embedded.
                if (Fonts.Keys.FirstOrDefault(p => p == fontName) == null && fontFileNames.ContainsKey(fontName))
                {
                    this.Fonts.Add(fontName, File.ReadAllBytes(fontFileNames[fontName]));
                }
            }

            // Unused object instances are removed before serialization so they are not written
            // into the project file.
            foreach (var kv in this.Clips)
            {
                kv.Value.RemoveObjectInstancesNotUsed();
            }

            // Update Project and Clips
            foreach (var kv in this.ImageGallery)
            {
                // Back-references are set on every gallery image, clip, clip object and text
                // template before writing. Each gallery image also gets its transparency data
                // checked and its GPU optimization reset to None.
                kv.Value.Project = this;
                kv.Value.CheckTransparencyData();
                kv.Value.Image.GPUOptimization = DXGPUOptimizationType.None;
            }
            foreach (var kv in this.Clips)
            {
                kv.Value.Project = this;
                foreach (var o in kv.Value.Objects)
                {
                    o.Value.Project = this;
                }
            }
            foreach (var kv in this.TextTemplates)
            {
                kv.Value.Project = this;
            }

            // The image archive sits beside the project file, with "dxprj" replaced by "dxgal"
            // anywhere in the path. The archive is seeded with every gallery bitmap only when no
            // manager exists yet, which happens for a project that was never loaded from disk.
            // It is made before the GIFs, whose previews are written to it.
            if (ZipImageManager == null)
            {
                ZipImageManager = new ZipResourceManager(name.Replace(DXProject.ProjectExtension, "dxgal"));

                // All project images.
                foreach (var image_kv in this.ImageGallery.Values)
                {
                    ZipImageManager.SetImage(image_kv.ID.ToString(), image_kv.Bitmap);
                }
            }

            // Each GIF is converted and its preview image updated before serialization. An empty
            // ImageSize is filled from the preview image, for example a 0x0 size becomes 64x48
            // when the preview is 64x48.
            foreach (var pair in this.GIFs)
            {
                pair.Value.ConvertToDXAnim();
                pair.Value.UpdateImage();
                var size = pair.Value.ImageSize;
                if (size.IsEmpty)
                {
                    pair.Value.ImageSize = pair.Value.Image.Size;
                }
            }

            // Serialize project

            try
            {
                // Exceptions from the writer are rethrown, so a failed write leaves the archive,
                // levels and generated code as they were.
                ZipSerializer.Write(name, this);
            }
            catch (Exception e)
            {
                throw e;
            }

            // Archive keys are image or GIF IDs in decimal text. Any key that matches neither
            // collection is passed to SetImage with null. The list is copied first so the archive
            // can change during the loop, and a non-numeric key makes ulong.Parse throw
            // FormatException.
            foreach (var key in ZipImageManager.AllImageKeys.Where(k => { return !ImageGallery.ContainsKey(ulong.Parse(k)) && !this.GIFs.ContainsKey(ulong.Parse(k)); }).ToList())
            {
                ZipImageManager.SetImage(key, null);
            }

            // Written only after the stale keys are handled, so the saved archive reflects the
            // pruned set.
            ZipImageManager.Save();

            UpdateAtlas(false);

            // Only levels whose data is in memory are saved. Each one except DXLevel.Current is
            // unloaded after saving, so memory is freed without unloading the level in use.
            foreach (var level_kv in Levels.Values)
            {
                if (level_kv.IsDataLoaded)
                {
                    var str = level_kv.Extension;
                    level_kv.SaveData();
                    if (level_kv != DXLevel.Current)
                    {
                        level_kv.UnLoadData();
                    }
                }
            }

            // Update CS file
            if (!string.IsNullOrEmpty(CSFile))
            {
                StringBuilder csContent = new StringBuilder();
                csContent.AppendLine("using System;");
                csContent.AppendLine("using System.Collections.Generic;");
                csContent.AppendLine("using System.Drawing;");
                csContent.AppendLine("using CyvaNex;");
                csContent.AppendLine("namespace " + NameSpace);
                csContent.AppendLine("{");

                #region Level definitions

                // This class has no access modifier, so it is internal in the generated file, and
                // its properties use the Levels indexer, which throws KeyNotFoundException for a
                // removed level.
                csContent.AppendLine("\tstatic class Levels");
                csContent.AppendLine("\t{");
                foreach (var level in this.Levels.Values)
                {
                    csContent.AppendLine("\t\tstatic public DXLevel " + StringToIdentifier(level.Name));
                    csContent.AppendLine("\t\t{");
                    csContent.AppendLine("\t\t\t\tget");
                    csContent.AppendLine("\t\t\t\t{");
                    // Levels resolve through DXProject.FromID like the other asset classes.
                    csContent.AppendLine("\t\t\t\t\treturn DXProject.FromID(" + this.ID.ToString() + "L).Levels[" + level.ID.ToString() + "L];");
                    csContent.AppendLine("\t\t\t\t}");
                    csContent.AppendLine("\t\t");
                    csContent.AppendLine("\t\t}");
                }
                csContent.AppendLine("\t}");

                #endregion Level definitions

                #region Image definitions

                // Null stands for "no category" and comes first. Union keeps the first occurrence
                // of each entry, so each category appears once. The no-category group is named
                // "Default" under Images and "Misc" under every other kind.
                var cats = new List<DXProjectCategory>() { (DXProjectCategory)null }.Union(this.Categories).ToList();
                csContent.AppendLine("\tpublic static class Images");
                csContent.AppendLine("\t{");
                csContent.AppendLine("\t\tpublic static DXProject Project");
                csContent.AppendLine("\t\t{");
                csContent.AppendLine("\t\t\t\tget");
                csContent.AppendLine("\t\t\t\t{");
                csContent.AppendLine("\t\t\t\t\treturn DXProject.FromID(" + this.ID.ToString() + "L);");
                csContent.AppendLine("\t\t\t\t}");
                csContent.AppendLine("\t\t}");

                foreach (var cat in cats)
                {
                    string catName = "Default";
                    if (cat != null) catName = cat.Name;

                    csContent.AppendLine("\t\tpublic static class " + StringToIdentifier(catName));
                    csContent.AppendLine("\t\t{");
                    // Assets are matched to a category with ==, and they are sorted by name so the
                    // generated text stays the same between saves when nothing changed.
                    foreach (var entry in this.ImageGallery.Values.Where(o => o.Category == cat).OrderBy(i => i.Name))
                    {
                        string atlasName = entry.Name;
                        string atlasIdentifier = StringToIdentifier(atlasName);
                        csContent.AppendLine("\t\t\tpublic static DXImage " + atlasIdentifier);
                        csContent.AppendLine("\t\t\t{");
                        csContent.AppendLine("\t\t\t\tget");
                        csContent.AppendLine("\t\t\t\t{");
                        csContent.AppendLine("\t\t\t\t\treturn Images.Project.ImageFromID(" + entry.ID.ToString() + "L);");
                        csContent.AppendLine("\t\t\t\t}");
                        csContent.AppendLine("\t\t\t}");
                        // Each image yields three members. For example, an image named "Hero 2"
                        // with ID 42 gives Hero_2 (the DXImage), IDHero_2 (returning 42) and
                        // _Hero_2 (the DXProjectImage).
                        csContent.AppendLine("\t\t\tpublic static ulong ID" + atlasIdentifier);
                        csContent.AppendLine("\t\t\t{");
                        csContent.AppendLine("\t\t\t\tget");
                        csContent.AppendLine("\t\t\t\t{");
                        csContent.AppendLine("\t\t\t\t\treturn " + entry.ID.ToString() + "L;");
                        csContent.AppendLine("\t\t\t\t}");
                        csContent.AppendLine("\t\t\t}");
                        csContent.AppendLine("\t\t\tpublic static DXProjectImage _" + atlasIdentifier);
                        csContent.AppendLine("\t\t\t{");
                        csContent.AppendLine("\t\t\t\tget");
                        csContent.AppendLine("\t\t\t\t{");
                        csContent.AppendLine("\t\t\t\t\treturn Images.Project.ImageGalleryFromID(" + entry.ID.ToString() + "L);");
                        csContent.AppendLine("\t\t\t\t}");
                        csContent.AppendLine("\t\t\t}");
                    }
                    csContent.AppendLine("\t\t}");
                }

                csContent.AppendLine("\t}");

                #endregion Image definitions

                #region Sprite definitions

                // Sprites, GIFs and Clips each yield two members per asset: the object through its
                // FromID lookup and an ID property with the numeric ID.
                csContent.AppendLine("\tpublic static class Sprites");
                csContent.AppendLine("\t{");
                csContent.AppendLine("\t\tpublic static DXProject Project");
                csContent.AppendLine("\t\t{");
                csContent.AppendLine("\t\t\t\tget");
                csContent.AppendLine("\t\t\t\t{");
                csContent.AppendLine("\t\t\t\t\treturn DXProject.FromID(" + this.ID.ToString() + "L);");
                csContent.AppendLine("\t\t\t\t}");
                csContent.AppendLine("\t\t}");
                foreach (var cat in cats)
                {
                    string catName = "Misc";
                    if (cat != null) catName = cat.Name;

                    csContent.AppendLine("\t\tpublic static class " + StringToIdentifier(catName));
                    csContent.AppendLine("\t\t{");
                    foreach (var entry in this.Sprites.Values.Where(o => o.Category == cat).OrderBy(i => i.Name))
                    {
                        string atlasName = entry.Name;
                        string atlasIdentifier = StringToIdentifier(atlasName);
                        csContent.AppendLine("\t\t\tpublic static DXProjectSprite " + atlasIdentifier);
                        csContent.AppendLine("\t\t\t{");
                        csContent.AppendLine("\t\t\t\tget");
                        csContent.AppendLine("\t\t\t\t{");
                        csContent.AppendLine("\t\t\t\t\treturn Sprites.Project.SpriteFromID(" + entry.ID.ToString() + "L);");
                        csContent.AppendLine("\t\t\t\t}");
                        csContent.AppendLine("\t\t\t}");
                        csContent.AppendLine("\t\t\tpublic static ulong ID" + atlasIdentifier);
                        csContent.AppendLine("\t\t\t{");
                        csContent.AppendLine("\t\t\t\tget");
                        csContent.AppendLine("\t\t\t\t{");
                        csContent.AppendLine("\t\t\t\t\treturn " + entry.ID.ToString() + "L;");
                        csContent.AppendLine("\t\t\t\t}");
                        csContent.AppendLine("\t\t\t}");
                    }
                    csContent.AppendLine("\t\t}");
                }
                csContent.AppendLine("\t}");

                #endregion Sprite definitions


                csContent.AppendLine("\tpublic static class GIFs");
                csContent.AppendLine("\t{");
                csContent.AppendLine("\t\tpublic static DXProject Project");
                csContent.AppendLine("\t\t{");
                csContent.AppendLine("\t\t\t\tget");
                csContent.AppendLine("\t\t\t\t{");
                csContent.AppendLine("\t\t\t\t\treturn DXProject.FromID(" + this.ID.ToString() + "L);");
                csContent.AppendLine("\t\t\t\t}");
                csContent.AppendLine("\t\t}");
                foreach (var cat in cats)
                {
                    string catName = "Misc";
                    if (cat != null) catName = cat.Name;

                    csContent.AppendLine("\t\tpublic static class " + StringToIdentifier(catName));
                    csContent.AppendLine("\t\t{");
                    foreach (var entry in this.GIFs.Values.Where(o => o.Category == cat).OrderBy(i => i.Name))
                    {
                        string atlasName = entry.Name;
                        string atlasIdentifier = StringToIdentifier(atlasName);
                        csContent.AppendLine("\t\t\tpublic static DXProjectGIF " + atlasIdentifier);
                        csContent.AppendLine("\t\t\t{");
                        csContent.AppendLine("\t\t\t\tget");
                        csContent.AppendLine("\t\t\t\t{");
                        csContent.AppendLine("\t\t\t\t\treturn GIFs.Project.GIFFromID(" + entry.ID.ToString() + "L);");
                        csContent.AppendLine("\t\t\t\t}");
                        csContent.AppendLine("\t\t\t}");
                        csContent.AppendLine("\t\t\tpublic static ulong ID" + atlasIdentifier);
                        csContent.AppendLine("\t\t\t{");
                        csContent.AppendLine("\t\t\t\tget");
                        csContent.AppendLine("\t\t\t\t{");
                        csContent.AppendLine("\t\t\t\t\treturn " + entry.ID.ToString() + "L;");
                        csContent.AppendLine("\t\t\t\t}");
                        csContent.AppendLine("\t\t\t}");
                    }
                    csContent.AppendLine("\t\t}");
                }
                csContent.AppendLine("\t}");

                #region Clip definitions

                csContent.AppendLine("\tpublic static class Clips");
                csContent.AppendLine("\t{");
                csContent.AppendLine("\t\tpublic static DXProject Project");
                csContent.AppendLine("\t\t{");
                csContent.AppendLine("\t\t\t\tget");
                csContent.AppendLine("\t\t\t\t{");
                csContent.AppendLine("\t\t\t\t\treturn DXProject.FromID(" + this.ID.ToString() + "L);");
                csContent.AppendLine("\t\t\t\t}");
                csContent.AppendLine("\t\t}");
                foreach (var cat in cats)
                {
                    string catName = "Misc";
                    if (cat != null) catName = cat.Name;

                    csContent.AppendLine("\t\tpublic static class " + StringToIdentifier(catName));
                    csContent.AppendLine("\t\t{");
                    foreach (var entry in this.Clips.Values.Where(o => o.Category == cat).OrderBy(i => i.Name))
                    {
                        string atlasName = entry.Name;
                        string atlasIdentifier = StringToIdentifier(atlasName);
                        csContent.AppendLine("\t\t\tpublic static DXProjectClip " + atlasIdentifier);
                        csContent.AppendLine("\t\t\t{");
                        csContent.AppendLine("\t\t\t\tget");
                        csContent.AppendLine("\t\t\t\t{");
                        csContent.AppendLine("\t\t\t\t\treturn Clips.Project.ClipFromID(" + entry.ID.ToString() + "L);");
                        csContent.AppendLine("\t\t\t\t}");
                        csContent.AppendLine("\t\t\t}");
                        csContent.AppendLine("\t\t\tpublic static ulong ID" + atlasIdentifier);
                        csContent.AppendLine("\t\t\t{");
                        csContent.AppendLine("\t\t\t\tget");
                        csContent.AppendLine("\t\t\t\t{");
                        csContent.AppendLine("\t\t\t\t\treturn " + entry.ID.ToString() + "L;");
                        csContent.AppendLine("\t\t\t\t}");
                        csContent.AppendLine("\t\t\t}");
                    }
                    csContent.AppendLine("\t\t}");
                }
                csContent.AppendLine("\t}");

                #endregion Clip definitions

                #region Entity Template definitions


                // Entity templates get one member each, read through the EntityTemplates indexer,
                // so a removed ID throws KeyNotFoundException at run time.
                csContent.AppendLine("\tpublic static class EntityTemplates");
                csContent.AppendLine("\t{");
                csContent.AppendLine("\t\tpublic static DXProject Project");
                csContent.AppendLine("\t\t{");
                csContent.AppendLine("\t\t\t\tget");
                csContent.AppendLine("\t\t\t\t{");
                csContent.AppendLine("\t\t\t\t\treturn DXProject.FromID(" + this.ID.ToString() + "L);");
                csContent.AppendLine("\t\t\t\t}");
                csContent.AppendLine("\t\t}");
                foreach (var cat in cats)
                {
                    string catName = "Misc";
                    if (cat != null) catName = cat.Name;

                    csContent.AppendLine("\t\tpublic static class " + StringToIdentifier(catName));
                    csContent.AppendLine("\t\t{");
                    foreach (var entry in this.EntityTemplates.Values.Where(o => o.Category == cat).OrderBy(i => i.Name))
                    {
                        string atlasName = entry.Name;
                        string atlasIdentifier = StringToIdentifier(atlasName);
                        csContent.AppendLine("\t\t\tpublic static DXEntityTemplate " + StringToIdentifier(entry.Name));
                        csContent.AppendLine("\t\t\t{");
                        csContent.AppendLine("\t\t\t\tget");
                        csContent.AppendLine("\t\t\t\t{");
                        csContent.AppendLine("\t\t\t\t\treturn EntityTemplates.Project.EntityTemplates[" + entry.ID.ToString() + "L];");
                        csContent.AppendLine("\t\t\t\t}");
                        csContent.AppendLine("\t\t\t}");
                    }
                    csContent.AppendLine("\t\t}");
                }
                csContent.AppendLine("\t}");

                #endregion Entity Template definitions


                #region TextTemplate definitions
                // Text templates expose their DXTextRenderer through TextRendererFromID, which
                // throws for an unknown ID.
                csContent.AppendLine("\tpublic static class TextTemplates");
                csContent.AppendLine("\t{");
                csContent.AppendLine("\t\tpublic static DXProject Project");
                csContent.AppendLine("\t\t{");
                csContent.AppendLine("\t\t\t\tget");
                csContent.AppendLine("\t\t\t\t{");
                csContent.AppendLine("\t\t\t\t\treturn DXProject.FromID(" + this.ID.ToString() + "L);");
                csContent.AppendLine("\t\t\t\t}");
                csContent.AppendLine("\t\t}");
                foreach (var cat in cats)
                {
                    string catName = "Misc";
                    if (cat != null) catName = cat.Name;

                    csContent.AppendLine("\t\tpublic static class " + StringToIdentifier(catName));
                    csContent.AppendLine("\t\t{");
                    foreach (var entry in this.TextTemplates.Values.Where(o => o.Category == cat).OrderBy(i => i.Name))
                    {
                        string atlasName = entry.Name;
                        string atlasIdentifier = StringToIdentifier(atlasName);
                        csContent.AppendLine("\t\t\tpublic static DXTextRenderer " + atlasIdentifier);
                        csContent.AppendLine("\t\t\t{");
                        csContent.AppendLine("\t\t\t\tget");
                        csContent.AppendLine("\t\t\t\t{");
                        csContent.AppendLine("\t\t\t\t\treturn TextTemplates.Project.TextRendererFromID(" + entry.ID.ToString() + "L);");
                        csContent.AppendLine("\t\t\t\t}");
                        csContent.AppendLine("\t\t\t}");
                    }
                    csContent.AppendLine("\t\t}");
                }
                csContent.AppendLine("\t}");
                #endregion
                // Rescanned from disk here, so the generated Sounds class matches the current
                // folder contents rather than the list captured at load. A missing Sounds folder
                // gives an empty list and a Sounds class with no members.
                SoundList = GetSoundList();

                if (SoundList != null)
                {
                    var dataCategories = SoundList.Keys;
                    csContent.AppendLine("\tpublic static class Sounds");
                    csContent.AppendLine("\t{");
                    foreach (var cat in dataCategories)
                    {
                        csContent.AppendLine("\t\tpublic static class " + StringToIdentifier(cat));
                        csContent.AppendLine("\t\t{");
                        // Builds a list initializer, appending a comma after each path and
                        // trimming the last one. For sounds a.wav and b.wav in the root folder
                        // this gives new List<string>(){@"…\a.wav",@"…\b.wav"}, and for an empty
                        // category it gives new List<string>(){}. Paths are emitted as verbatim
                        // strings, so their backslashes need no escaping.
                        string allFileNames = "new List<string>(){";
                        foreach (var c in SoundList[cat].OrderBy(i => i.Key))
                        {
                            string atlasName = c.Key;
                            string atlasIdentifier = StringToIdentifier(atlasName);
                            csContent.AppendLine("\t\t\tpublic static string " + atlasIdentifier);
                            csContent.AppendLine("\t\t\t{");
                            csContent.AppendLine("\t\t\t\tget");
                            csContent.AppendLine("\t\t\t\t{");
                            csContent.AppendLine("\t\t\t\t\treturn @\"" + c.Value + "\";");
                            csContent.AppendLine("\t\t\t\t}");
                            csContent.AppendLine("\t\t\t}");
                            allFileNames += "@\"" + c.Value + "\",";
                        }
                        allFileNames = allFileNames.Trim(',');
                        allFileNames += "}";

                        csContent.AppendLine("\t\t\tpublic static IEnumerable<string> All");
                        csContent.AppendLine("\t\t\t{");
                        csContent.AppendLine("\t\t\t\tget");
                        csContent.AppendLine("\t\t\t\t{");
                        csContent.AppendLine("\t\t\t\t\treturn " + allFileNames + ";");
                        csContent.AppendLine("\t\t\t\t}");
                        csContent.AppendLine("\t\t\t}");


                        csContent.AppendLine("\t\t}");
                    }
                    csContent.AppendLine("\t}");
                }

                csContent.AppendLine("}");

                // Each non-empty target path is written only when the file is missing or its text
                // differs, so an unchanged file is left untouched.
                string value = csContent.ToString();

                var list = new List<string>();
                list.Add(CSFile);
                list.Add(CSFileAux1);
                list.Add(CSFileAux2);
                list.Add(CSFileAux3);

                foreach (var name2 in list)
                {
                    if (!string.IsNullOrEmpty(name2))
                    {
                        if (!File.Exists(name2) || File.ReadAllText(name2) != value)
                        {
                            File.WriteAllText(name2, value);
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Does nothing for factors of 1 or more. Otherwise each gallery image's MaxDimension is
        /// scaled and rounded, for example 1000 × 0.75 = 750, and each GIF gets
        /// ReduceQuality(0.5f).
        /// </summary>
        public void ReduceQuality(float factor)
        {
            if (factor >= 1)
                return;

            int i = 0;
            int count = this.ImageGallery.Count;
            foreach (var kv in this.ImageGallery)
            {
                i++;
                DXHelper_Console.Debug_WriteLine(i.ToString() + " / " + count.ToString() + " - Reducing image " + kv.Value.Name + " - " + kv.Value.MaxDimension, new object[0]);
                kv.Value.MaxDimension = (int)Math.Round(kv.Value.MaxDimension * factor);
            }
            foreach (var gif in this.GIFs)
            {
                gif.Value.ReduceQuality(0.5f);
            }
        }

        /// <summary>
        /// Set only by LoadFromFile. It is null for a project built in memory, and SaveToFile does
        /// not change it.
        /// </summary>
        public string FileName
        {
            get
            {
                return _FileName;
            }
        }

        /// <summary>
        /// A leading digit gets an underscore prefix. Space . : ; , - and ' become underscores and
        /// parentheses are dropped. For example, "3D Model (v2).png" becomes "_3D_Model_v2_png".
        /// Any other character passes through unchanged, and an empty string throws
        /// IndexOutOfRangeException at s[0].
        /// </summary>
        public string StringToIdentifier(string s)
        {
            if ((s[0] >= '0') && (s[0] <= '9'))
            {
                s = "_" + s;
            }

            return s.Replace(" ", "_").Replace("(", "").Replace(")", "").Replace(".", "_").Replace(":", "_").Replace(";", "_").Replace(",", "_").Replace("-", "_").Replace("'", "_");
        }
        private string _FileName;

        /// <summary>
        /// Without exeFileName, the game executable is taken as the project path with its extension
        /// changed to exe.
        /// </summary>
        public static DXProject LoadFromFile(string name, string exeFileName = null)
        {
            DXHelper_Console.Debug_WriteLine("DXProject.LoadFromFile(" + name + ")", new object[0]);

            DXHelper_Environment.BeginTickCounting();

            string gameFileName = exeFileName == null ? Path.ChangeExtension(name, "exe") : exeFileName;


            // If that executable is missing, a fixed file name relative to the working directory
            // is used instead.
            if (!File.Exists(gameFileName))
            {
                gameFileName = "DXTest_Game.exe";
            }


            // Looks for a non-dynamic loaded assembly whose CodeBase contains the executable path,
            // comparing case-insensitively and turning backslashes into slashes, since CodeBase is
            // a URI. If none matches, the file's bytes are loaded into the current domain.
            GameAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(asm => !asm.IsDynamic && asm.CodeBase.ToUpper().Contains(gameFileName.Replace('\\', '/').ToUpper()));
            if (GameAssembly == null)
            {
                GameAssembly = AppDomain.CurrentDomain.Load(File.ReadAllBytes(gameFileName));
            }

            GameTypes = new List<Type>();
            // Collects, from this library and the game assembly, every type for which Is reports
            // DXEntity or DXComponent. EntityTypes and ComponentTypes filter this list further.
            GameTypes.AddRange(Assembly.GetExecutingAssembly().GetTypes().Where(t => t.Is(typeof(DXEntity)) || t.Is(typeof(DXComponent))));
            GameTypes.AddRange(GameAssembly.GetTypes().Where(t => t.Is(typeof(DXEntity)) || t.Is(typeof(DXComponent))));

            // First throws InvalidOperationException when the game assembly has no DXGame
            // subclass, which aborts the load before the project file is read.
            GameType = GameAssembly.GetTypes().First(t => t.IsSubclassOf(typeof(DXGame)));


            DXProject game_data;
            try
            {
                // A read failure is logged with its message and rethrown, so nothing is
                // registered.
                game_data = (DXProject)ZipSerializer.Read(name);
                DXHelper_Console.Debug_WriteLine("DXProject.LoadFromFile(" + name + ") 1!", new object[0]);
            }
            catch (Exception e)
            {
                DXHelper_Console.Debug_WriteLine("DXProject.LoadFromFile(" + name + ") " + e.Message, new object[0]);

                throw e;
            }

            game_data._FileName = name;

            // A fresh archive manager is created on every load, with its path derived from the
            // project path by the same Replace rule SaveToFile uses.
            game_data.ZipImageManager = new ZipResourceManager(name.Replace(DXProject.ProjectExtension, "dxgal"));


            // When a project with this ID is already registered, the older instance stays in the
            // registry, so FromID returns the older one while LastLoaded and the return value are
            // the new one.
            if (!_LoadedProjects.ContainsKey(game_data.ID))
            {
                _LoadedProjects.Add(game_data.ID, game_data);
            }

            LastLoaded = game_data;

            foreach (var pair in game_data.GIFs)
            {
                pair.Value.Project = game_data;
            }

            foreach (var pair in game_data.ImageGallery)
            {
                pair.Value.Project = game_data;
                // Images without a source file name have their transparency data recomputed at
                // load.
                if (pair.Value.FileName == null)
                    pair.Value.UpdateTransparencyData();
            }
            foreach (var pair in game_data.Clips)
            {
                pair.Value.Project = game_data;
            }
            DXHelper_Console.Debug_WriteLine("DXProject.LoadFromFile(" + name + ") 2!", new object[0]);

            // Embedded fonts are restored only when IsMicrosoftNET reports true. Otherwise
            // templates keep the fonts they were read with.
            if (DXHelper_Environment.IsMicrosoftNET)
            {

                game_data._FontCollection = new PrivateFontCollection();

                foreach (var kv in game_data.Fonts)
                {
                    DXHelper_Font.LoadFontFromMemory(game_data._FontCollection, kv.Value);
                }


                foreach (var kv in game_data.TextTemplates)
                {
                    kv.Value.Project = game_data;

                    // Templates are matched to embedded families by OriginalFontName. A match
                    // recreates the font in pixel units with the same size and style. If that
                    // constructor throws, the catch retries with Bold.
                    string fontName = kv.Value.TextRenderer.Font.OriginalFontName;
                    var family = game_data._FontCollection.Families.FirstOrDefault(f => f.Name == fontName);
                    try
                    {
                        if (family != null)
                        {
                            kv.Value.TextRenderer.Font = new System.Drawing.Font(family, kv.Value.TextRenderer.Font.Size, kv.Value.TextRenderer.Font.Style, GraphicsUnit.Pixel);
                        }
                    }
#pragma warning disable CC0004 // Catch block cannot be empty
                    catch
                    {
                        kv.Value.TextRenderer.Font = new System.Drawing.Font(family, kv.Value.TextRenderer.Font.Size, FontStyle.Bold, GraphicsUnit.Pixel);
                    }
#pragma warning restore CC0004 // Catch block cannot be empty
                }
            }
            DXAtlas.ReparseAllAtlas();
            // Remapping is skipped whenever the process name contains "Designer", so the designer
            // shows the fonts stored in the project.
            if (FontMapping != null)
            {
                if (!Process.GetCurrentProcess().ProcessName.Contains("Designer"))
                {
                    foreach (var m1 in FontMapping.Split(new char[] { '\n', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {

                        var midFontMapping = m1.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                        if (midFontMapping.Count() >= 3)
                        {
                            string originaFont = midFontMapping[0].Trim();

                            string decimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator.ToString();
                            // Both '.' and ',' are replaced by the current culture's decimal
                            // separator, so "1.5" and "1,5" both read as 1.5 in any culture. Text
                            // that is not a number makes float.Parse throw, which aborts the load.
                            float newScale = float.Parse(midFontMapping[1].Trim().Replace(".", decimalSeparator).Replace(",", decimalSeparator));
                            string newFont = midFontMapping[2].Trim();

                            FontStyle? newStyle = null;
                            if (midFontMapping.Count() > 3)
                                newStyle = (FontStyle)(Enum.Parse(typeof(FontStyle), midFontMapping[3].Trim()));
                            // A template matches when either its original font name or its current
                            // font name equals the rule's first field.
                            foreach (var textTemplate_kv in game_data.TextTemplates.Where(t => t.Value.TextRenderer.Font.OriginalFontName == originaFont || t.Value.TextRenderer.Font.Name == originaFont))
                            {
                                // The replacement family is looked up among installed system
                                // families, not the embedded collection. When it is missing, the
                                // template keeps its font and only a message is logged.
                                var family = FontFamily.Families.FirstOrDefault(fm => fm.Name == newFont);
                                if (family == null)
                                    DXHelper_Console.Debug_WriteLine("New Font not found: " + newFont);
                                else
                                {
                                    // Falls back through the template's style, then Regular, Bold
                                    // and Italic, keeping the first that the family supports. For
                                    // example, an Italic template moved to a Bold-only family ends
                                    // with Bold. Italic is used after the last check without
                                    // testing it.
                                    var styleAux = textTemplate_kv.Value.TextRenderer.Font.Style;
                                    if (!family.IsStyleAvailable(styleAux))
                                    {
                                        styleAux = FontStyle.Regular;
                                    }
                                    if (!family.IsStyleAvailable(styleAux))
                                    {
                                        styleAux = FontStyle.Bold;
                                    }
                                    if (!family.IsStyleAvailable(styleAux))
                                    {
                                        styleAux = FontStyle.Italic;
                                    }

                                    // The size is multiplied by the rule's scale, for example 20
                                    // px × 1.5 = 30 px. A style given in the rule is used as-is,
                                    // without an availability check.
                                    textTemplate_kv.Value.TextRenderer.Font = new System.Drawing.Font(newFont
                                    , textTemplate_kv.Value.TextRenderer.Font.Size * newScale
                                    , newStyle == null ? styleAux : newStyle.Value
                                    , GraphicsUnit.Pixel);

                                    DXHelper_Console.Debug_WriteLine("Changed: " + originaFont + " by " + newFont);
                                    // The new font's style equals styleAux unless the rule
                                    // supplied its own style, so this message is logged only when
                                    // the rule's style replaced the computed one.
                                    if (styleAux != textTemplate_kv.Value.TextRenderer.Font.Style)
                                        DXHelper_Console.Debug_WriteLine("Style changed for " + newFont + " from " + textTemplate_kv.Value.TextRenderer.Font.Style.ToString() + " by " + styleAux.ToString());
                                }
                            }
                        }
                    }
                }
            }

            game_data.SoundList = game_data.GetSoundList();

            DXHelper_Environment.ShowTickCount("LOAD DXPROJECT", 1);

            // Three hard-coded family names are swapped for three other hard-coded names with the
            // same size, two of them forced to Bold. This runs after FontMapping, so it tests the
            // names left by any remapping.
            foreach (var kv in game_data.TextTemplates)
            {
                string replacedFont = null;
                var styleAux = kv.Value.TextRenderer.Font.Style;
                if (kv.Value.TextRenderer.Font.Name == "Belwe Lt BT")
                {
                    replacedFont = "LOX Lt BT";
                    styleAux = FontStyle.Bold;
                }
                if (kv.Value.TextRenderer.Font.Name == "Belwe Cn BT")
                {
                    replacedFont = "LOX Cn BT";
                }
                if (kv.Value.TextRenderer.Font.Name == "Belwe Bd BT")
                {
                    replacedFont = "LOX Bd BT"; styleAux = FontStyle.Bold;
                }

                if (replacedFont != null)
                {
                    kv.Value.TextRenderer.Font = new System.Drawing.Font(replacedFont, kv.Value.TextRenderer.Font.Size, styleAux, GraphicsUnit.Pixel);
                }

            }

            // In deployment mode every category's atlas is loaded at once.
            if (DeploymentMode)
            {
                foreach (var c in game_data.Categories)
                {
                    c.LoadAtlas();
                }
            }

            DXProjectCategory.UpdateAllSpritesAutoAdded();

            DXHelper_Console.Debug_WriteLine("DXProject.LoadFromFile(" + name + ") DONE!", new object[0]);

            return game_data;
        }

        /// <summary>
        /// Removes whatever is registered under this ID, unloads the GIFs, disposes the archive
        /// manager without clearing the property, and clears categories, clips, text templates and
        /// the gallery. Sprites, AVIs, levels, entity templates and fonts are left in place. The
        /// GPU image cache is cleared only while a scene exists.
        /// </summary>
        public void UnLoad()
        {
            if (_LoadedProjects.ContainsKey(this.ID))
            {
                _LoadedProjects.Remove(this.ID);
            }

            this.UnLoadGIFs();
            this.Categories.Clear();

            if (ZipImageManager != null)
                ZipImageManager.Dispose();

            this.Clips.Clear();
            this.TextTemplates.Clear();
            this.ImageGallery.Clear();

            if (DXScene.Current != null)
                DXImage.ClearGPU();

        }

        public void UnLoadGIFs()
        {
            foreach (var gif in this.GIFs)
            {
                gif.Value.UnLoad();
            }
        }

        /// <summary>
        /// Name lookups scan in ascending ID order and return the first match, so with duplicate
        /// names the asset with the smaller ID wins. Each returns null when nothing matches.
        /// </summary>
        public DXProjectTextTemplate TextTemplateFromName(string name)
        {
            var val = TextTemplates.Values.FirstOrDefault(i => i.Name == name);
            if (val != null) return val;

            return null;
        }

        public DXImage ImageFromName(string name)
        {
            var val = ImageGallery.Values.FirstOrDefault(i => i.Name == name);
            if (val != null) return val.Image;

            return null;
        }

        public DXProjectImage ProjectImageFromName(string name)
        {
            return ImageGallery.Values.FirstOrDefault(i => i.Name == name);
        }

        /// <summary>
        /// ID 0 returns null without a lookup. An unknown ID makes the indexer throw
        /// KeyNotFoundException, which is swallowed and turned into null unless a debugger is
        /// attached, in which case it propagates. The other lookups guarded by the same catch
        /// filter behave alike.
        /// </summary>
        public DXImage ImageFromID(ulong id)
        {
            try
            {
                if (id == 0)
                    return null;

                return ImageGallery[id].Image;
            }
#pragma warning disable CC0004 // Catch block cannot be empty
            catch when (!DXGame.IsDebuggerAttached)
            {

            }
#pragma warning restore CC0004 // Catch block cannot be empty

            return null;
        }

        /// <summary>
        /// Uses TryGetValue, so an unknown ID returns null without raising an exception, even under
        /// a debugger.
        /// </summary>
        public DXProjectImage ImageGalleryFromID(ulong id)
        {
            try
            {
                if (id == 0)
                    return null;

                DXProjectImage val = null;
                if (ImageGallery.TryGetValue(id, out val))
                {
                    return val;
                }
            }
#pragma warning disable CC0004 // Catch block cannot be empty
            catch when (!DXGame.IsDebuggerAttached)
            {

            }
#pragma warning restore CC0004 // Catch block cannot be empty

            return null;
        }

        /// <summary>
        /// An unknown name makes ClipFromName return null, and the DXProjectClip overload then
        /// throws NullReferenceException when it reads the clip's Size.
        /// </summary>
        public DXObject_ProjectClip GetDXObjectFromClip(string clipName, SizeF? size = null, int time = 0)
        {
            return GetDXObjectFromClip(ClipFromName(clipName), size, time);
        }
        public DXObject_ProjectClip GetDXObjectFromClip(ulong idClip, SizeF? size = null, int time = 0)
        {
            return GetDXObjectFromClip(ClipFromID(idClip), size, time);
        }
        /// <summary>
        /// Without a size, the clip's own Size is used. In the designer the clip's ID is also
        /// recorded for LastClipSelected.
        /// </summary>
        public DXObject_ProjectClip GetDXObjectFromClip(DXProjectClip clip, SizeF? size = null, int time = 0)
        {
            DXObject_ProjectClip val = new DXObject_ProjectClip(this, clip, time, size == null ? clip.Size : size.Value);
            if (IsInDesigner)
                this.IDLastClipSelected = clip.ID;

            return val;
        }

        /// <summary>
        /// Scales both dimensions. For example, a 200×100 clip at scale 0.5 gives a 100×50 object.
        /// </summary>
        public DXObject_ProjectClip GetDXObjectFromClip(DXProjectClip clip, float scale, int time = 0)
        {
            return GetDXObjectFromClip(clip, new SizeF(clip.Size.Width * scale, clip.Size.Height * scale), time);
        }

        public DXProjectClip ClipFromName(string name)
        {
            try
            {
                return Clips.Values.FirstOrDefault(c => c.Name == name);
            }
#pragma warning disable CC0004 // Catch block cannot be empty
            catch when (!DXGame.IsDebuggerAttached)
            {

            }
#pragma warning restore CC0004 // Catch block cannot be empty

            return null;
        }

        /// <summary>
        /// Returns null for an unknown ID without throwing.
        /// </summary>
        public DXProjectLevel LevelFromID(ulong id)
        {
            DXProjectLevel val = null;
            Levels.TryGetValue(id, out val);
            return val;
        }

        public DXProjectClip ClipFromID(ulong id)
        {
            DXProjectClip val = null;
            Clips.TryGetValue(id, out val);

            return val;
        }
        /// <summary>
        /// The text must be a decimal unsigned number. ulong.Parse throws FormatException for other
        /// text and OverflowException for negative or too-large values.
        /// </summary>
        public DXProjectClip ClipFromID(string id)
        {
            return ClipFromID((ulong.Parse(id)));
        }

        /// <summary>
        /// Returns the first clip, in ascending ID order, whose Objects dictionary has the object's
        /// ID as a key, or null if none does.
        /// </summary>
        public DXProjectClip ClipFromObject(DXProjectObject o)
        {
            return Clips.Values.FirstOrDefault(c => c.Objects.ContainsKey(o.ID));
        }

        public DXProjectGIF GIFFromID(ulong id)
        {
            try
            {
                return GIFs[id];
            }
#pragma warning disable CC0004 // Catch block cannot be empty
            catch when (!DXGame.IsDebuggerAttached)
            {

            }
#pragma warning restore CC0004 // Catch block cannot be empty

            return null;
        }

        public DXProjectGIF GIFFromName(string name)
        {
            try
            {
                return GIFs.Values.FirstOrDefault(c => c.Name == name);
            }
#pragma warning disable CC0004 // Catch block cannot be empty
            catch when (!DXGame.IsDebuggerAttached)
            {

            }
#pragma warning restore CC0004 // Catch block cannot be empty

            return null;
        }

        public DXProjectSprite SpriteFromID(ulong id)
        {
            try
            {
                return Sprites[id];
            }
#pragma warning disable CC0004 // Catch block cannot be empty
            catch when (!DXGame.IsDebuggerAttached)
            {

            }
#pragma warning restore CC0004 // Catch block cannot be empty

            return null;
        }

        public DXProjectSprite SpriteFromName(string name)
        {
            try
            {
                return Sprites.Values.FirstOrDefault(c => c.Name == name);
            }
#pragma warning disable CC0004 // Catch block cannot be empty
            catch when (!DXGame.IsDebuggerAttached)
            {

            }
#pragma warning restore CC0004 // Catch block cannot be empty

            return null;
        }

        public DXProjectAVI AVIFromID(ulong id)
        {
            try
            {
                return AVIs[id];
            }
#pragma warning disable CC0004 // Catch block cannot be empty
            catch when (!DXGame.IsDebuggerAttached)
            {

            }
#pragma warning restore CC0004 // Catch block cannot be empty

            return null;
        }

        public DXProjectAVI AVIFromName(string name)
        {
            try
            {
                return AVIs.Values.FirstOrDefault(c => c.Name == name);
            }
#pragma warning disable CC0004 // Catch block cannot be empty
            catch when (!DXGame.IsDebuggerAttached)
            {

            }
#pragma warning restore CC0004 // Catch block cannot be empty

            return null;
        }

        /// <summary>
        /// Unlike the guarded lookups, this and EntityTemplateFromID use the indexer directly and
        /// throw KeyNotFoundException for an unknown ID.
        /// </summary>
        public DXTextRenderer TextRendererFromID(ulong id)
        {
            return TextTemplates[id].TextRenderer;
        }


        public DXEntityTemplate EntityTemplateFromName(string name)
        {
            return EntityTemplates.Values.FirstOrDefault(e => e.Name == name);
        }

        public DXEntityTemplate EntityTemplateFromID(ulong id)
        {
            return EntityTemplates[id];
        }

        /// <summary>
        /// Assigns itself to Current, takes a new ID, uses that ID's text as Name and starts with
        /// empty collections, a 5×5 grid with snapping off, and hiding of non-visible areas during
        /// playback on.
        /// </summary>
        public DXProject()
        {
            DXProject.Current = this;
            this.ID = DXGuid.New();
            this.Name = this.ID.ToString();
            this.PencilColors = new Dictionary<string, Color>();
            this.ImageGallery = new SortedList<ulong, DXProjectImage>();
            this.Clips = new SortedList<ulong, DXProjectClip>();
            this.TextTemplates = new SortedList<ulong, DXProjectTextTemplate>();
            this.GIFs = new SortedList<ulong, DXProjectGIF>();
            this.Sprites = new SortedList<ulong, DXProjectSprite>();
            this.Fonts = new SortedList<string, byte[]>();
            this.AVIs = new SortedList<ulong, DXProjectAVI>();
            this.EntityTemplates = new SortedList<ulong, DXEntityTemplate>();
            this.Levels = new SortedList<ulong, DXProjectLevel>();

            this.NameSpace = "DXDefinitions";
            this.Categories = new List<DXProjectCategory>();
            this.GridSize = new Size(5, 5);
            this.GridEnable = false;

            this.HideNoVisibleAreaWhenPlaying = true;
        }

        /// <summary>
        /// Trailing digits are stripped first. The base is returned when no clip, image or text
        /// template uses it; otherwise 1, 2, … is appended until the name is free. For example,
        /// "Clip12" becomes "Clip", and if "Clip" and "Clip1" are taken the result is "Clip2". GIF
        /// and sprite names are not checked.
        /// </summary>
        public string GenerateNameForObject(string baseName)
        {
            int i = 0;
            baseName = baseName.TrimEnd(new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' });
            if ((ClipFromName(baseName) == null) && (ImageFromName(baseName) == null) && (TextTemplateFromName(baseName) == null))
                return baseName;

            string val;
            do
            {
                i++;
                val = baseName + i.ToString();
            }
            while ((ClipFromName(val) != null) || (ImageFromName(val) != null) || (TextTemplateFromName(val) != null));

            return val;
        }

        /// <summary>
        /// Deep-clones the clip through SharpSerializer, then reassigns the original Category
        /// object so the copy belongs to the project's existing category. It gives the copy a
        /// unique name and a new ID before adding it.
        /// </summary>
        public DXProjectClip DuplicateClip(DXProjectClip clip)
        {
            DXProjectClip newClip = (DXProjectClip)SharpSerializer.Clone(clip);
            newClip.Category = clip.Category;
            newClip.Name = GenerateNameForObject(clip.Name);
            newClip.ID = DXGuid.New();
            this.Clips.Add(newClip.ID, newClip);

            return newClip;
        }
        /// <summary>
        /// Category lookups scan the list in order and return the first match or null.
        /// </summary>
        public DXProjectCategory CategoryFromID(ulong guid)
        {
            foreach (var cat in this.Categories)
            {
                if (cat.ID == guid)
                {
                    return cat;
                }
            }

            return null;
        }

        public DXProjectCategory CategoryFromName(string name)
        {
            foreach (var cat in this.Categories)
            {
                if (cat.Name == name)
                {
                    return cat;
                }
            }

            return null;
        }


        /// <summary>
        /// Returns an empty map when the Sounds folder is absent or cannot be checked. Otherwise,
        /// files directly in the folder go under "Misc" and each subfolder gets its own key. Within
        /// a group, files sharing a name without extension keep the first one returned by
        /// Directory.GetFiles. Paths are built as folder, separator and file name, for example
        /// "Game_Data\Sounds\Hit\hit.wav".
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> GetSoundList()
        {
            Dictionary<string, Dictionary<string, string>> list = new Dictionary<string, Dictionary<string, string>>();
            var folder = SoundsFolderName;
            try
            {
                if (!Directory.Exists(folder))
                {
                    return list;
                }
            }
#pragma warning disable CC0004 // Catch block cannot be empty
            catch when (!DXGame.IsDebuggerAttached)
            {
                return list;
            }
#pragma warning restore CC0004 // Catch block cannot be empty


            var misc = new Dictionary<string, string>();
            list.Add("Misc", misc);


            foreach (var file in Directory.GetFiles(folder))
            {
                string fileAux = Path.GetFileNameWithoutExtension(file);
                if (!misc.ContainsKey(fileAux))
                {
                    misc.Add(fileAux, folder + Path.DirectorySeparatorChar + Path.GetFileName(file));
                }
            }

            foreach (var dir in Directory.GetDirectories(folder))
            {
                misc = new Dictionary<string, string>();
                var dirName = Path.GetFileName(dir);
                list.Add(dirName, misc);

                foreach (var file in Directory.GetFiles(dir))
                {
                    var filenameAux = Path.GetFileNameWithoutExtension(file);
                    if (!misc.ContainsKey(filenameAux))
                    {
                        misc.Add(filenameAux, folder + Path.DirectorySeparatorChar + dirName + Path.DirectorySeparatorChar + Path.GetFileName(file));
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Deep-clones the template and gives the copy a unique name and a new ID before adding it.
        /// </summary>
        public DXProjectTextTemplate DuplicateTextTemplate(DXProjectTextTemplate textTemplate)
        {
            DXProjectTextTemplate newClip = (DXProjectTextTemplate)SharpSerializer.Clone(textTemplate);
            newClip.Name = GenerateNameForObject(textTemplate.Name);
            newClip.ID = DXGuid.New();
            this.TextTemplates.Add(newClip.ID, newClip);

            return newClip;
        }

        /// <summary>
        /// The path is taken relative to DataFolderName. A missing file gives null; otherwise the
        /// caller owns the returned read-only stream and must dispose it.
        /// </summary>
        public Stream LoadFile(string file)
        {
            file = Path.Combine(this.DataFolderName, file);
            if (!File.Exists(file))
                return null;

            return File.Open(file, FileMode.Open, FileAccess.Read);
        }
        public Stream LoadFile(string folder, string file)
        {
            return LoadFile(Path.Combine(folder, file));

        }
        public Stream LoadFile(string folder, string subFolder, string file)
        {
            return LoadFile(Path.Combine(folder, subFolder, file));
        }

        /// <summary>
        /// Returns null before LoadFromFile has filled GameTypes. Otherwise it yields the
        /// non-abstract entity types sorted by name, including DXEntity itself when it is not
        /// abstract.
        /// </summary>
        public static IEnumerable<Type> EntityTypes
        {
            get
            {
                var list = GameTypes;
                if (list == null)
                    return null;

                var entityTypes = list.Where(t => !t.IsAbstract && (t == typeof(DXEntity) || t.IsSubclassOf(typeof(DXEntity))))
                        .OrderBy(t => t.Name);

                return entityTypes;
            }
        }

        /// <summary>
        /// Excludes DXComponent itself. Before LoadFromFile, GameTypes is null and Where throws
        /// ArgumentNullException.
        /// </summary>
        public static IEnumerable<Type> ComponentTypes
        {
            get
            {
                var entityTypes = GameTypes.Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(DXComponent)))
                        .OrderBy(t => t.Name);

                return entityTypes;
            }
        }

        /// <summary>
        /// Empty or null names give null. An unknown name, or any name asked before a load, falls
        /// back to typeof(DXEntity).
        /// </summary>
        public static Type EntityTypeFromString(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            var e = EntityTypes?.FirstOrDefault(t => t.Name == name);
            if (e != null)
                return e;

            return typeof(DXEntity);
        }

        public static Type ComponentTypeFromString(string name)
        {
            return ComponentTypes.FirstOrDefault(t => t.Name == name);
        }

        /// <summary>
        /// Searches every category and returns the path of the first entry whose key equals p. When
        /// nothing matches, the default pair's null Value is returned, and a null SoundList throws.
        /// </summary>
        public string SoundByName(string p)
        {
            return SoundList.SelectMany(l => l.Value).FirstOrDefault(pair => pair.Key == p).Value;
        }

        /// <summary>
        /// Calls Scale on every text renderer with the same factor.
        /// </summary>
        public void ScaleFonts(float factor)
        {
            foreach (var pair in TextTemplates.Values)
            {
                pair.TextRenderer.Scale(factor);
            }
        }

        /// <summary>
        /// Images whose category is no longer in Categories lose their category. A folder is
        /// created for each category whose name is absent from allCategories. The folder is deleted
        /// for each name in allCategories that no category has; Directory.Delete is non-recursive,
        /// so a non-empty folder throws IOException.
        /// </summary>
        public void UpdateCategoryFolders(List<String> allCategories)
        {
            foreach (var image in this.ImageGallery.Values.Where(i => i.Category != null && !Categories.Contains(i.Category)))
            {
                image.Category = null;
            }
            foreach (var category in this.Categories.Where(c => !allCategories.Contains(c.Name)))
            {
                Directory.CreateDirectory(Path.Combine(ImagesFolderName, category.Name));
            }

            foreach (var categoryName in allCategories.Where(name => !this.Categories.Select(c => c.Name).Contains(name)))
            {
                if (Directory.Exists(Path.Combine(ImagesFolderName, categoryName)))
                    Directory.Delete(Path.Combine(ImagesFolderName, categoryName));
            }
        }

        /// <summary>
        /// Images whose CategoryName already reads newName are unloaded before the folder move and
        /// notified after it. The move happens only when the old folder exists, and Directory.Move
        /// throws if the target folder already exists.
        /// </summary>
        internal void OnCategoryNameChanged(string oldName, string newName)
        {
            foreach (var image in this.ImageGallery.Values.Where(i => i.CategoryName == newName))
            {
                image.UnloadImage();
            }
            var oldFolder = Path.GetFullPath(Path.Combine(ImagesFolderName, oldName));
            if (Directory.Exists(oldFolder))
            {
                Directory.Move(oldFolder, Path.GetFullPath(Path.Combine(ImagesFolderName, newName)));
            }

            foreach (var image in this.ImageGallery.Values.Where(i => i.CategoryName == newName))
            {
                image.OnCategoryNameChanged();
            }
        }

        /// <summary>
        /// Asks every gallery image to check whether its file changed on disk.
        /// </summary>
        public void RefreshImages()
        {
            foreach (var image in this.ImageGallery.Values)
            {
                image.CheckIfFileWasModified();
            }
        }

        /// <summary>
        /// Updates each category's atlas. SaveToFile calls this with force false after writing the
        /// archive.
        /// </summary>
        public void UpdateAtlas(bool force = false)
        {
            foreach (var c in this.Categories)
            {
                c.UpdateAtlas(force);
            }
        }
    }
}
