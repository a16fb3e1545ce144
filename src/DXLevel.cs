/*
 * Represents one level: its map size, playable area, color and shader settings, and entities plus
 * an extension held in a data block that is loaded on first access. Reading `Data`, `Entities` or
 * `Extension` calls `LoadData`, which takes the block from `OnLoadData`; `DXProjectLevel`
 * overrides that hook and `SaveData` to read and write the block as a zip file under the project's
 * data folder. Resizing through `NCells` or `MapSizeType` shifts entities according to
 * `MapSizeChangeType` and rebuilds the per-cell playable-area table. `CreateSceneObject` builds
 * the isometric scene, and later `AddEntity` calls attach new entities to it as well.
 */
using CyvaNex.Serialization;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;

namespace CyvaNex
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class DXLevel
    {
        #region Static

        /// <summary>
        /// Set by `CreateSceneObject` to the level whose scene was built last.
        /// </summary>
        static public DXLevel Current { get; set; }

        #endregion

        #region Types

        public enum TMapSize
        {
            C8 = 8,
            C16 = 16,
            C32 = 32,
            C64 = 64,
            C128 = 128,
            C256 = 256,
            C512 = 512,
            C1024 = 1024,
            C2048 = 2048,
            C4096 = 4096
        }

        public enum TypeOfMapSizeChange { KeepCenter, KeepTopLeft, KeepBottomRight }
        public enum TypeOfPerspective { Isometric }

        #endregion

        #region Data

        /// <summary>
        /// Data kept apart from the level's own properties, so it can be loaded, saved and unloaded
        /// on its own.
        /// </summary>
        public class DXLevelData
        {
            public List<DXEntity> Entities { get; set; }
            public DXLevelExtension Extension { get; set; }

            /// <summary>
            /// Leaves `Entities` and `Extension` null.
            /// </summary>
            public DXLevelData() { }
            /// <summary>
            /// Starts with an empty entity list and an extension created by the current game for
            /// this level.
            /// </summary>
            public DXLevelData(DXLevel level)
            {
                Entities = new List<DXEntity>();
                Extension = DXGame.Current.Editor_CreateLevelExtension(level);
            }
        }
        protected DXLevelData _Data;

        #endregion

        #region Constructor

        /// <summary>
        /// `_NCells` is set directly, so `UpdatePlayableArea` is not run here and the playable-area
        /// table stays null until the first size change. `FactorPlayableArea` already holds 1, so
        /// its setter makes no change either.
        /// </summary>
        public DXLevel()
        {
            ID = DXGuid.New();
            Name = "(New Level)";
            Pespective = TypeOfPerspective.Isometric;
            _NCells = 0;
            MapSizeChangeType = TypeOfMapSizeChange.KeepCenter;
            Contrast = 1f;
            Brightness = 1f;
            ColorHue = Color.White;
            HueRotation = 0;
            Gamma = 1f;
            Saturation = 1f;
            FactorPlayableArea = 1f;
        }

        #endregion

        #region Values

        [Category("Base")]
        [ReadOnly(true)]
        public ulong ID { get; set; }

        [Category("Base")]
        [ReadOnly(true)]
        public ulong Order { get; set; }

        [Category("Base")]
        public string Name { get; set; }

        [Category("Base")]
        [TypeConverter(typeof(MultilineStringConverter))]
        public string Description { get; set; }

        [Category("Base")]
        [Browsable(false)]
        [ExcludeFromSerialization]
        public virtual bool IsInProject { get { return DXProject.Current.LevelFromID(ID) != null; } }

        [Category("Base")]
        [Browsable(false)]
        public DXRandom Random { get; set; } = new DXRandom();

        //------------

        [Category("Map")]
        public TypeOfPerspective Pespective { get; set; }

        /// <summary>
        /// Setting a different value goes through `ChangeSize`, which moves entities and rebuilds
        /// the playable area. Setting the current value does nothing.
        /// </summary>
        [Category("Map")]
        [Browsable(false)]
        public int NCells
        {
            get { return _NCells; }
            set
            {
                if (_NCells != value)
                {
                    ChangeSize(value);
                }
            }
        }
        private int _NCells;

        [Category("Map")]
        [DisplayName("Cell Size")]
        [DefaultValue(TMapSize.C64)]
        [ExcludeFromSerialization]
        public TMapSize MapSizeType { get { if (_NCells == 0) NCells = 64; return (TMapSize)_NCells; } set { NCells = (int)value; } }

        [Category("Map")]
        public RectangleF PlayableArea { get; private set; }

        [Category("Map")]
        public float FactorPlayableArea
        {
            get { return _FactorPlayableArea; }
            set
            {
                // The playable area is recomputed only on a real change.
                if (_FactorPlayableArea != value)
                {
                    _FactorPlayableArea = value;
                    UpdatePlayableArea();
                }
            }
        }
        private float _FactorPlayableArea = 1;

        /// <summary>
        /// `PlayableArea` is the scene square for the current size scaled by the factor. Each cell
        /// is then marked by whether its scene point lies inside that square. The table is
        /// reallocated only when its size no longer matches `NCells`, and every entry is rewritten
        /// on each call.
        /// </summary>
        private void UpdatePlayableArea()
        {
            PlayableArea = DXWorldGrid.GetSceneSquareArea(NCells, _FactorPlayableArea);
            if (_PlayableAreaCells == null || _PlayableAreaCells.GetLength(0) != NCells)
            {
                _PlayableAreaCells = new bool[NCells, NCells];
            }
            for (int i = 0; i < NCells; i++)
            {
                for (int j = 0; j < NCells; j++)
                {
                    if (PlayableArea.Contains(DXWorldGrid.ScenePointFromWorldCell(i, j, NCells)))
                    {
                        _PlayableAreaCells[i, j] = true;
                    }
                    else
                    {
                        _PlayableAreaCells[i, j] = false;
                    }
                }
            }
        }
        private bool[,] _PlayableAreaCells;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsCellInPlayableArea(Point cell)
        {
            return IsCellInPlayableArea(cell.X, cell.Y);
        }

        /// <summary>
        /// Returns false for any index outside the table, and also while the table has not been
        /// built yet, because the catch takes the exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsCellInPlayableArea(int x, int y)
        {
            try
            {
                return _PlayableAreaCells[x, y];
            }
            catch
            {
                return false;
            }
        }

        [Category("Map")]
        public TypeOfMapSizeChange MapSizeChangeType { get; set; }

        [Category("Map")]
        [ReadOnly(true)]
        public Size GridSize { get { return new Size(NCells, NCells); } }

        [Category("Map Color Attributes")]
        public float Contrast { get; set; }

        [Category("Map Color Attributes")]
        public float Brightness { get; set; }

        [Category("Map Color Attributes")]
        public Color ColorHue { get; set; }

        [Category("Map Color Attributes")]
        public float Saturation { get; set; }

        [Category("Map Color Attributes")]
        public int HueRotation { get; set; }

        [Category("Map Color Attributes")]
        public float Gamma { get; set; }

        /// <summary>
        /// `RefreshProperties.All` makes a property grid reload every property after a change, so
        /// `ShaderEffect` shows the new object.
        /// </summary>
        [Category("Shader Effect")]
        [RefreshProperties(RefreshProperties.All)]
        public DXTypeOfShaderEffect TypeOfShaderEffect
        {
            get { return _TypeOfShaderEffect; }
            set
            {
                // Selecting `None` drops the effect. Selecting another type makes a new effect
                // only when none exists or the existing one is of a different type, so reselecting
                // the same type keeps its settings.
                if (_TypeOfShaderEffect != value)
                {
                    _TypeOfShaderEffect = value;
                    if (_TypeOfShaderEffect == DXTypeOfShaderEffect.None)
                    {
                        _ShaderEffect = null;
                        return;
                    }

                    if (_ShaderEffect == null || _ShaderEffect.TypeOfShaderEffect != _TypeOfShaderEffect)
                    {
                        _ShaderEffect = DXShaderEffect.New(_TypeOfShaderEffect);
                    }
                }
            }
        }
        private DXTypeOfShaderEffect _TypeOfShaderEffect;
        private DXShaderEffect _ShaderEffect;


        [Category("Shader Effect")]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public DXShaderEffect ShaderEffect { get { return _ShaderEffect; } set { _ShaderEffect = value; } }


        [Category("Extension")]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        [ExcludeFromSerialization]
        public DXLevelExtension Extension
        {
            // Reading this loads the data if needed. Each read also points the extension back at
            // this level.
            get
            {
                var data = Data;
                if (data.Extension != null)
                {
                    data.Extension.Level = this;
                }
                return data.Extension;
            }
            set
            {
                var data = Data;
                data.Extension = value;
            }
        }

        [Browsable(false)]
        [ExcludeFromSerialization]
        public List<DXEntity> Entities { get => Data.Entities; set => Data.Entities = value; }

        #endregion

        #region Level

        [Browsable(false)]
        public virtual DXLevelData Data
        {
            get
            {
                if (_Data == null)
                {
                    LoadData();
                }
                return _Data;
            }
            // Assigning data links the extension back to this level and calls `InitInstance` on
            // every entity. Assigning null only clears the field.
            set
            {
                _Data = value;
                if (_Data != null)
                {
                    if(_Data.Extension != null)
                    {
                        _Data.Extension.Level = this;
                    }
                    foreach (var entity in _Data.Entities)
                    {
                        entity.InitInstance();
                    }
                }
            }
        }

        public bool IsDataLoaded { get { return _Data != null; } }

        public void LoadData()
        {
            Data = OnLoadData();
        }

        protected virtual DXLevelData OnLoadData()
        {
            return new DXLevelData(this);
        }

        /// <summary>
        /// Does nothing here. `DXProjectLevel` overrides it to write the data to a file.
        /// </summary>
        public virtual void SaveData()
        {

        }

        public virtual void UnLoadData()
        {
            _Data = null;
        }

        /// <summary>
        /// Entities are checked against a copy of the list, because `CheckEntity` may replace
        /// entries. Only those that fail are deleted, which disposes them.
        /// </summary>
        public void CheckData()
        {
            var rem = new List<DXEntity>(from ins in Entities.ToList() where !CheckEntity(ins) select ins);
            foreach (var ins in rem)
            {
                DeleteEntity(ins);
            }
        }

        /// <summary>
        /// Returns false when the entity has no template or the project no longer holds that
        /// template. If the entity's class differs from the template's, a new instance of the
        /// template class takes its values, ID and cloned components and replaces the old one at
        /// the end of the list. Components whose type the template entity lacks are then removed,
        /// and the template's missing components are added as clones.
        /// </summary>
        public bool CheckEntity(DXEntity entity)
        {
            if (entity.Template == null || !DXProject.Current.EntityTemplates.ContainsKey(entity.Template.ID))
            {
                return false;
            }
            var template = entity.Template;
            if (entity.GetType() != template.ClassType)
            {
                var old = entity;
                entity = (DXEntity)Activator.CreateInstance(template.ClassType);
                entity.CopyValuesFrom(old);
                entity.ID = old.ID;

                foreach (var com in old.Components)
                {
                    entity.AddComponent((DXComponent)com.Clone());
                }

                Entities.Remove(old);
                Entities.Add(entity);
            }


            if (entity._Components != null)
            {
                foreach (var com in entity._Components.ToList())
                {
                    if (template.Entity.GetComponent(com.IDType) == null)
                    {
                        entity.RemoveComponent(com);
                    }
                }
            }

            if (template.Entity._Components != null)
            {
                foreach (var com in template.Entity._Components)
                {
                    if (entity.GetComponent(com.IDType) == null)
                    {
                        entity.AddComponent((DXComponent)com.Clone());
                    }
                }
            }

            entity.AddDefaultComponents();
            return true;
        }

        public void ReadEntitySceneStates()
        {
        }

        /// <summary>
        /// Clears any built scene first. When entities are present and the old size is above zero,
        /// they are shifted by the size difference. For 64 to 128 cells, KeepBottomRight moves each
        /// entity by +64 and KeepCenter by +32. For 128 to 64 cells, KeepCenter moves each by -32.
        /// KeepTopLeft leaves positions unchanged. Entities that have a body get a new body at the
        /// new position.
        /// </summary>
        public void ChangeSize(int value)
        {
            if (_CurrentSceneObject != null && _CurrentSceneObject.Scene != null)
            {
                _CurrentSceneObject.Scene.Clear();
            }
            int dif = value - _NCells;

            // Reading `Entities` here loads the level data if it is not loaded.
            if (_NCells > 0 && Entities.Count() > 0)
            {
                if (MapSizeChangeType == TypeOfMapSizeChange.KeepBottomRight)
                {
                    foreach (var entity in Entities)
                    {
                        entity.X += dif;
                        entity.Y += dif;
                        if (entity.Body != null)
                        {
                            entity.CreateBody();
                        }
                    }
                }
                else
                if (MapSizeChangeType == TypeOfMapSizeChange.KeepCenter)
                {
                    foreach (var entity in Entities)
                    {
                        // Integer division truncates toward zero, so a difference of -3 moves
                        // entities by -1.
                        entity.X += dif / 2;
                        entity.Y += dif / 2;
                        if (entity.Body != null)
                        {
                            entity.CreateBody();
                        }
                    }
                }
            }

            _NCells = value;
            UpdatePlayableArea();
        }

        #endregion

        #region CurrentSceneObject

        private DXIsometricGridObject _CurrentSceneObject;

        public DXIsometricGridObject CurrentSceneObject { get { return _CurrentSceneObject; } }

        public DXIsometricGridObject CreateSceneObject()
        {
            // A failing entity is logged and collected, then removed after the loop, because
            // removing it inside the `foreach` would break the enumeration.
            _CurrentSceneObject = new DXIsometricGridObject(this);
            var entitiesToRemove = new HashSet<DXEntity>();
            foreach (var ins in Entities)
            {
                try
                {
                    CreateEntitySceneObject(ins);
                }
                catch (Exception ex)
                {
                    DXLog.Write("Entity CreateSceneObject Exception:", ex);
                    entitiesToRemove.Add(ins);
                }
            }
            Entities.RemoveAll(e => entitiesToRemove.Contains(e));
            // Setting `Current` makes this the level whose scene was built last.
            Current = this;
            return _CurrentSceneObject;
        }

        public void ClearScene()
        {
            if (_CurrentSceneObject != null)
            {
                _CurrentSceneObject.RemoveFromScene();
            }

            foreach (var ins in Entities)
            {
                ins.RemoveFromScene();
            }
        }

        #endregion

        #region Entity

        public DXEntity CreateEntity(DXEntityTemplate template, Point cell)
        {
            var ins = template.CreateInstance();
            ins.Cell = cell;
            AddEntity(ins);
            return ins;
        }
        public DXEntity CreateEntity(DXEntityTemplate template, PointF position)
        {
            var ins = template.CreateInstance();
            ins.Position = position;
            AddEntity(ins);
            return ins;
        }
        public DXEntity CreateEntity(DXEntityTemplate template, RectangleF area)
        {
            var ins = template.CreateInstance();
            ins.Area = area;
            AddEntity(ins);
            return ins;
        }
        public DXEntity CreateEntity(DXEntityTemplate template, Rectangle cellArea)
        {
            var ins = template.CreateInstance();
            ins.CellArea = cellArea;
            AddEntity(ins);
            return ins;
        }

        public void AddEntity(DXEntity ins)
        {
            Entities.Add(ins);
            // An entity added before any scene exists is only stored. It joins the scene when
            // `CreateSceneObject` runs.
            if (_CurrentSceneObject != null)
            {
                CreateEntitySceneObject(ins);
            }
        }

        /// <summary>
        /// Needs `_CurrentSceneObject` to be set. The template's drawing layer picks the parent:
        /// the grid object itself for `Object`, or its bottom, middle or above sub-layer. A layer
        /// that matches none of these leaves the entity out of the scene, but still sets its
        /// `Editable` flag.
        /// </summary>
        public void CreateEntitySceneObject(DXEntity ins)
        {
            var template = ins.Template;
            ins.CreateSceneObject();
            if (template.DrawingLayer == DXEntityTemplate.TypeOfDrawingLayer.Object)
            {
                ins.AddToScene(_CurrentSceneObject);
            }
            else if (template.DrawingLayer == DXEntityTemplate.TypeOfDrawingLayer.IsometricBottom)
            {
                ins.AddToScene(_CurrentSceneObject.IsometricBottom);
            }
            else if (template.DrawingLayer == DXEntityTemplate.TypeOfDrawingLayer.IsometricMiddle)
            {
                ins.AddToScene(_CurrentSceneObject.IsometricMiddle);
            }
            else if (template.DrawingLayer == DXEntityTemplate.TypeOfDrawingLayer.IsometricTop)
            {
                ins.AddToScene(_CurrentSceneObject.IsometricAbove);
            }
            ins.SceneObject.Editable = DXGame.Current.Editable;
        }

        public void DeleteEntity(DXEntity entity)
        {
            // In the designer, the editor's selection is cleared if it points at this entity,
            // before the entity is disposed.
            if (DXProject.IsInDesigner)
            {
                if (entity.SceneObject == DXGame.Current.EditObject)
                {
                    DXGame.Current.EditObject = null;
                }
            }
            entity.Dispose();
            Entities.Remove(entity);
        }

        public void DeleteEntitiesOfTemplate(DXEntityTemplate template)
        {
            // Entities are disposed during the enumeration and removed only after it, because
            // `RemoveAll` cannot run while the list is being enumerated.
            foreach (var entity in Entities.Where(e => e.Template == template))
            {
                entity.Dispose();
            }
            Entities.RemoveAll(e => e.Template == template);
        }

        #endregion

        /// <summary>
        /// Both the level and its data are deep-copied by the serializer. The copy gets a new ID
        /// and takes that ID as its name. Reading `Data` here loads the source's data if it is not
        /// loaded. Assigning the copy through the `Data` setter links its extension to the new
        /// level and initializes its entities.
        /// </summary>
        public virtual DXLevel Clone()
        {
            var result = (DXLevel)SharpSerializer.Clone(this);
            result.ID = DXGuid.New();
            result.Data = (DXLevelData)SharpSerializer.Clone(Data);
            result.Name = result.ID.ToString();
            return result;
        }
    }

    public class DXProjectLevel : DXLevel
    {
        string _FileName;

        [Category("File")]
        public string FileName
        {
            // With no name set, the ID's string form is stored and kept from then on.
            get
            {
                if (string.IsNullOrWhiteSpace(_FileName))
                {
                    _FileName = DXGuid.ToString(ID);
                }
                return _FileName;
            }
            set
            {
                // The old path is read before the name changes, so an existing data file can be
                // moved to the path built from the new name.
                if (FileName != value)
                {
                    var path = DataFilePath;
                    _FileName = value;
                    if (System.IO.File.Exists(path))
                    {
                        System.IO.File.Move(path, DataFilePath);
                    }
                }
            }
        }

        /// <summary>
        /// Excluded from serialization, so the level's properties and its data block are stored
        /// separately, with the data in its own file.
        /// </summary>
        [Browsable(false)]
        [ExcludeFromSerialization]
        public override DXLevelData Data { get => base.Data; set => base.Data = value; }

        [Category("File")]
        public string DataFilePath { get { return System.IO.Path.Combine(DXProject.Current.DataFolderName, "Levels", FileName + ".dxlevel"); } }

        protected override DXLevelData OnLoadData()
        {
            // A level whose file does not exist yet starts with empty data instead of failing.
            if (!System.IO.File.Exists(DataFilePath))
            {
                return new DXLevelData(this);
            }

            return (DXLevelData)ZipSerializer.Read(DataFilePath);
        }

        public override void SaveData()
        {
            // Checks `_Data` rather than `Data`, so saving a level that was never loaded does not
            // load it and write it back.
            if (_Data == null)
            {
                return;
            }
            // The level's folder inside the project's data folder, where the file is written.
            if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(DataFilePath)))
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(DataFilePath));
            }

            ReadEntitySceneStates();

            ZipSerializer.Write(DataFilePath, Data);
        }

        public override void UnLoadData()
        {
            if (Data == null)
            {
                return;
            }
            foreach (var ins in Entities)
            {
                ins.Dispose();
            }
            Data = null;
        }

        /// <summary>
        /// Clearing the name makes the clone derive its file name from its own new ID, so saving it
        /// does not overwrite the source's file.
        /// </summary>
        public override DXLevel Clone()
        {
            var result = (DXProjectLevel)base.Clone();
            result._FileName = null;
            return result;
        }
    }
}
