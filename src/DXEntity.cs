using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using CyvaNex.Serialization;

namespace CyvaNex {
    /// <summary>
    /// A generic entity that can be an item, NPC, player, or anything else. An entity has a position, size, name, speed, image,
    /// and many other elements.
    /// </summary>
	[TypeConverter(typeof(ExpandableObjectConverter))]
    public class DXEntity : DXInputReceiver, ICloneable, IDisposable, IDXPoolable, IDXSpatialGridElement {
        [Flags]
        public enum DXEntityFlags{
            None = 0,
            PhysicsDisabled = 1,
            Disposed = 2,
            FreeingToPool = 4
        }

        private enum DXEntityVisibilityCheckMode {
            Always = 0,
            Fast = 1,
            Slow = 2,
            Object2D = 3
        }

        public DXEntityFlags Flags { get; set; }

        public static int InstancesInMemory = 0;

        internal static float CameraAreaX = 0, CameraAreaY = 0, CameraAreaRight = 0, CameraAreaBottom = 0;
        private static Dictionary<Type, List<Type>> _DicDefaultComponentsPerType = new Dictionary<Type, List<Type>>();
        private static Dictionary<Type, Type> _DicTemplateConfigurationTypes = new Dictionary<Type, Type>();
        private static ConcurrentDictionary<Type, Type> _DicConfigurationTypes = new ConcurrentDictionary<Type, Type>();

        #region Event Types

        public delegate void DelegateCreateSceneObject(DXObjectState defaultState);
        #endregion

        #region Events

        /// <summary>
        /// Called when the old scene object is destroyed and a new scene object is created
        /// </summary>
        public event DelegateCreateSceneObject EventOnCreateSceneObject;
        /// <summary>
        /// Called when the entity is disposed from memory
        /// </summary>
        public event Action EventOnDispose;
        /// <summary>
        /// Called after loading the entity's configuration and scene object (if the entity has them in memory.)
        /// If a scene object is not already in memory then a scene object will be created automatically in the call
        /// to CreateSceneObject().
        /// </summary>
        public event Action EventOnLoad;
        /// <summary>
        /// Called on every logic update even if the scene object is not visible
        /// </summary>
        public event Action EventOnUpdate;
        /// <summary>
        /// Called on every logic update to update the properties of the scene object
        /// </summary>
        public event Action EventOnUpdateSceneObject;
        /// <summary>
        /// Called on every logic update to update the properties of the child scene objects.
        /// This event is called in paralell with other entities.
        /// </summary>
        public event Action EventOnUpdateSceneObjectParallel;
        /// <summary>
        /// Called for every physics update step to update the object's physics before the physics engine is updated
        /// </summary>
        public event Action EventOnStartUpdatePhysics;
        /// <summary>
        /// Called for frame update call to update the object's physics after entity positions in the physics engine were updated
        /// </summary>
        public event Action EventOnFinishUpdatePhysics;
        /// <summary>
        /// Called when the body has been created for this entity
        /// </summary>
        public event Action EventOnBodyCreated;
        #endregion
        // TEMPLATE

        /// <summary>
        /// Entity template used as a default for all basic values of new created entities. 
        /// </summary>
        [ExcludeFromSerialization()]
        [Browsable(false)]
        public DXEntityTemplate Template { get; set; }

        [Browsable(false)]
        public ulong? IDTemplate {
            get {
                if (Template == null) return null;
                return Template.ID;
            } set {
                if (value == null) Template = null;
                else {
                    if (DXProject.Current == null) return;
                    if (DXProject.Current.EntityTemplates.ContainsKey(value.Value)) Template = DXProject.Current.EntityTemplates[value.Value];
                }
            }
        }

        [Category("Base")]
        [ExcludeFromSerialization()]
        [ReadOnly(true)]
        [Browsable(false)]
        public string TemplateName {
            get {
                if (Template == null) return "(None)";
                else return Template.Name;
            }
        }

        [ExcludeFromSerialization()]
        public Type TemplateConfigurationType {
            get {
                Type t = GetType();
                // The cache is filled lazily and without a lock. Only the first nested
                // DXTemplateConfiguration subclass counts, and a null result is cached too.
                if (!_DicTemplateConfigurationTypes.ContainsKey(t)) _DicTemplateConfigurationTypes[t] = GetType().GetNestedTypes().Where(x => x.IsSubclassOf(typeof(DXTemplateConfiguration))).FirstOrDefault();
                return _DicTemplateConfigurationTypes[t];
            }
        }

        public void NotifyConfigurationChanged() {
            OnConfigurationChanged();
            if (_Components != null) for (int i = 0; i < _Components.Count; i++) _Components[i].OnConfigurationChanged();
        }

        protected virtual void OnConfigurationChanged() {
        }

        // CONFIGURATION
        #region Properties
        /// <summary>
        /// Configuration of this game entity
        /// </summary>
        [Category("Configuration")]
        [DisplayName("Configuration")]
        [DesignerExclusive()]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public DXEntityConfiguration EntityConfiguration { // NO BORRAR, DESERIALIZACION
            get {
                if (this.ConfigurationType == null) return null;
                // A stored configuration of the wrong type is replaced with a fresh default
                // instance, so the getter never returns null when a configuration type exists.
                if (_EntityConfiguration == null || _EntityConfiguration.GetType() != ConfigurationType) _EntityConfiguration = (DXEntityConfiguration)Activator.CreateInstance(ConfigurationType);
                return _EntityConfiguration;
            }
            set {
                if (this.ConfigurationType == null) {
                    _EntityConfiguration = null;
                    return;
                }
                // Assigning null or a mismatched type does not clear the configuration. It
                // installs a new default of the expected type instead.
                if (value == null || value.GetType() != ConfigurationType) _EntityConfiguration = (DXEntityConfiguration)Activator.CreateInstance(ConfigurationType);
                else _EntityConfiguration = value;
            }
        }

        [ExcludeFromSerialization()]
        [ReadOnly(true)]
        [Browsable(false)]
        [Category("Configuration")]
        public Type ConfigurationType {
            get {
                Type t = GetType();
                Type res = null;

                // Walks up the type chain until some type declares a nested DXEntityConfiguration
                // subclass. When the walk reaches DXEntity without finding one, null is cached for
                // DXEntity itself.
                if (!_DicConfigurationTypes.TryGetValue(t, out res)) {

                    while (true) {
                        if (t == typeof(DXEntity)) {
                            _DicConfigurationTypes.TryAdd(t, null);
                            return null;
                        }

                        res = t.GetNestedTypes().Where(x => x.IsSubclassOf(typeof(DXEntityConfiguration))).FirstOrDefault();
                        if (res != null) break;
                        t = t.BaseType;
                    }
                    // The result is stored under the type where the walk stopped, which may be a
                    // base type. A derived type that inherits its configuration from a base
                    // therefore misses the cache and walks the chain again on each read.
                    _DicConfigurationTypes.TryAdd(t, res);
                    return res;

                } else return res;
            }
        }

        #endregion

        // COMPONENTS
        #region Properties

        [ExcludeFromSerialization()]
        [Browsable(false)]
        public bool HasComponents {
            get { return _Components != null && _Components.Count > 0; }
        }

        [Category("Components")]
        [Browsable(false)]
        public IEnumerable<DXComponent> Components {
            get {
                return _Components;
            }
            set {
                _Components = null;
                _DicComponentsPerType = null;
                // Components are re-added in ascending Order, and OnInitInstance is not called for
                // them. The setter then adds any default components that are still missing. A null
                // value throws.
                foreach (DXComponent c in value.OrderBy(c => c.Order)) AddComponent(c, false);
                AddDefaultComponents();
            }
        }

        public DXDesignerClass ComponentsForDesigner {
            get {
                DXDesignerClass obj = new DXDesignerClass();

                if (Components != null) foreach (DXComponent c in Components) obj.Add(new CustomProperty(c.Name, c, false, true));

                return obj;
            }
        }

        #endregion

        public void AddComponent(DXComponent component) {
            AddComponent(component, true);
        }

        internal void AddComponent(DXComponent component, bool callOnInitInstance) {

            // don't add this component
            if (!DXGame.IsInDesigner && component.Availability == DXTypeOfComponentAvailability.OnlyInDesigner) return;
            if (DXGame.IsInDesigner && component.Availability == DXTypeOfComponentAvailability.OnlyInGame) return;

            _LockComponents.Enter();
            if (_Components == null) {
                _Components = new List<DXComponent>();
                _DicComponentsPerType = new Dictionary<Type, DXComponent>();
            }

            // Only one component per concrete type is allowed, so a duplicate is ignored without
            // notice. The lock must be released on this early exit.
            if (_DicComponentsPerType.ContainsKey(component.GetType())) { _LockComponents.Exit(); return; };

            component.Entity = this;
            _Components.Add(component);
            _DicComponentsPerType.Add(component.GetType(), component);
            
            // OnInitInstance runs while the components lock is held, and before the list is
            // re-sorted.
            if (callOnInitInstance) component.OnInitInstance();

            // Sorting by subtracting Order values can overflow when the orders are far apart.
            _Components.Sort((a, b) => a.Order - b.Order);
            _LockComponents.Exit();
        }

        public void RemoveComponent(DXComponent component) {
            if (component == null) return;
            _LockComponents.Enter();
            // This path assumes the list exists. Calling it on an entity that has no components
            // throws.
            _Components.Remove(component);
            component.Entity = null;
            _DicComponentsPerType.Remove(component.GetType());

            // When the last component goes, both collections are released, so null means "no
            // components". Every later reader has to check for null.
            if (HasComponents == false) {
                _DicComponentsPerType = null;
                _Components = null;
            }
            _LockComponents.Exit();
        }

        /// <summary>
        /// Unsubscribes only the handlers whose target is this component instance. Handlers that
        /// other objects registered on the component's behalf stay attached.
        /// </summary>
        internal void RemoveComponentEvents(DXComponent component) {
            Delegate[] invocationList = null;

            if (EventOnDispose != null) {
                invocationList = EventOnDispose.GetInvocationList();
                for(int i = 0; i < invocationList.Length; i++) {
                    if (invocationList[i].Target == component) EventOnDispose -= (Action)invocationList[i];
                }
            }

            if (EventOnLoad != null) {
                invocationList = EventOnLoad.GetInvocationList();
                for (int i = 0; i < invocationList.Length; i++) {
                    if (invocationList[i].Target == component) EventOnLoad -= (Action)invocationList[i];
                }
            }

            if (EventOnBodyCreated != null) {
                invocationList = EventOnBodyCreated.GetInvocationList();
                for (int i = 0; i < invocationList.Length; i++) {
                    if (invocationList[i].Target == component) EventOnBodyCreated -= (Action)invocationList[i];
                }
            }
            
            if (EventOnUpdate != null) {
                invocationList = EventOnUpdate.GetInvocationList();
                for (int i = 0; i < invocationList.Length; i++) {
                    if (invocationList[i].Target == component) EventOnUpdate -= (Action)invocationList[i];
                }
            }

            if (EventOnCreateSceneObject != null) {
                invocationList = EventOnCreateSceneObject.GetInvocationList();
                for (int i = 0; i < invocationList.Length; i++) {
                    if (invocationList[i].Target == component) EventOnCreateSceneObject -= (DelegateCreateSceneObject)invocationList[i];
                }
            }

            if (EventOnUpdateSceneObject != null) {
                invocationList = EventOnUpdateSceneObject.GetInvocationList();
                for (int i = 0; i < invocationList.Length; i++) {
                    if (invocationList[i].Target == component) EventOnUpdateSceneObject -= (Action)invocationList[i];
                }
            }

            if (EventOnUpdateSceneObjectParallel != null) {
                invocationList = EventOnUpdateSceneObjectParallel.GetInvocationList();
                for (int i = 0; i < invocationList.Length; i++) {
                    if (invocationList[i].Target == component) EventOnUpdateSceneObjectParallel -= (Action)invocationList[i];
                }
            }
            
            if (EventOnStartUpdatePhysics != null) {
                invocationList = EventOnStartUpdatePhysics.GetInvocationList();
                for (int i = 0; i < invocationList.Length; i++) {
                    if (invocationList[i].Target == component) EventOnStartUpdatePhysics -= (Action)invocationList[i];
                }
            }

            if (EventOnFinishUpdatePhysics != null) {
                invocationList = EventOnFinishUpdatePhysics.GetInvocationList();
                for (int i = 0; i < invocationList.Length; i++) {
                    if (invocationList[i].Target == component) EventOnFinishUpdatePhysics -= (Action)invocationList[i];
                }
            }
        }

        public T AddComponent<T>() where T : DXComponent, new() {
            // Returns the existing component of type T when there is one, so calling this again
            // never creates a second instance.
            T realComponent = GetComponent<T>();
            if (realComponent != null) return realComponent;

            realComponent = new T();
            AddComponent(realComponent);
            return realComponent;
        }

        public void RemoveComponent<T>() where T : DXComponent, new(){
            RemoveComponent(GetComponent<T>());
        }

        public T GetComponent<T>() where T : DXComponent, new() {
            if (_DicComponentsPerType == null) return null;
            DXComponent c = null;
            // The lookup is by exact runtime type. A subclass of T stored under its own type is
            // not found.
            _DicComponentsPerType.TryGetValue(typeof(T), out c);
            return c as T;
        }

        public DXComponent GetComponent(int idType) {
            if (_Components == null) return null;
            return _Components.FirstOrDefault(c => c.IDType == idType);
        }

        public bool HasComponent<T>() where T : DXComponent {
            return _DicComponentsPerType != null && _DicComponentsPerType.ContainsKey(typeof(T));
        }

        public virtual List<Type> DefaultComponents {
            get { return null; }
        }

        internal void AddDefaultComponents() {
            List<Type> list = null;
            // The virtual DefaultComponents list is read once per concrete type and cached,
            // including a null result. Overrides that return different lists per instance are
            // ignored after the first call.
            if (!_DicDefaultComponentsPerType.TryGetValue(GetType(), out list)) {
                list = this.DefaultComponents;
                _DicDefaultComponentsPerType.Add(GetType(), list);
            }

            if (list != null) {
                foreach (Type type in list) {
                    // Goes through the public AddComponent, so each default component gets
                    // OnInitInstance.
                    if (Components == null || !Components.Any(c => c.GetType() == type)) AddComponent((DXComponent)Activator.CreateInstance(type));
                }
            }
        }

        #region Properties
        private SizeF _Size = new SizeF(1, 1);

        /// <summary>
        /// Id that identifies this entity.
        /// </summary>
        [Category("Base")]
        [ReadOnly(true)]
        public ulong ID {
            get { return _ID; }
            set {
                _ID = value;
                // The hash code is the low 32 bits of the ID, so entities whose IDs differ only
                // above bit 31 share a hash. The staggering helpers below also depend on this
                // value.
                this.HashCode = (int)ID;
            }
        }

        [Category("Base")]
        public string Name {
            get { return _Name; }
            set {
                _Name = value;
            }
        }

        [Browsable(false)]
        [ExcludeFromSerialization()]
        public int HashCode { get; set; }

        [Category("Geometry")]
        public PointF Position {
            get { return _Position; }
            set {
                // When the cell changes, the world grid is told before _Cell is updated, so it can
                // still see the old cell. That notification happens only while the entity is in a
                // scene and caches its position.
                if (value == _Position) return;

                Point newCell = DXWorldGrid.CellFromPoint(value);

                if (CacheWorldPosition) {
                    if (newCell != _Cell) {
                        // notify all pathfinding paths to start to recalculate
                        if (InScene) DXWorldGrid.SetNewCellFor(this, value);
                        _Cell = newCell;
                    }
                } else {
                    // Entities that do not cache their position still track the cell, but the
                    // world grid is never notified.
                    _Cell = newCell;
                }
                _Position = value;
            }
        }

        [Category("Geometry")]
        public float H {
            get { return _H; }
            set {
                _H = value;
            }
        }

        [Category("Geometry")]
        [Browsable(false)]
        public float LastH {
            get;
            set;
        }

        [Category("Geometry")]
        [Browsable(false)]
        [ExcludeFromSerialization()]
        public float HInterpolated {
            get {
                if (LastH == _H) return _H;
                // Blends the previous and current height by the frame interpolation factor. With
                // LastH 2, H 4 and a factor of 0.25 the result is 2.5.
                return LastH + (_H - LastH) * DXGame.CurrentFrameIAFactorF;
            }
        }

        [Category("Geometry")]
        public SizeF Size {
            get { return _Size; }
            set {
                if (_Size != value) {
                    _Size = value;
                    UpdatePhysicSize();
                }
            }
        }

        [Category("Geometry")]
        [Browsable(false)]
        [ExcludeFromSerialization()]
        public float Width {
            get { return _Size.Width; }
            set {
                if (_Size.Width != value) {
                    _Size.Width = value;
                    UpdatePhysicSize();
                }
            }
        }

        [Category("Geometry")]
        [Browsable(false)]
        [ExcludeFromSerialization()]
        public float Height {
            get { return _Size.Height; }
            set {
                if (_Size.Height != value) {
                    _Size.Height = value;
                    UpdatePhysicSize();
                }
            }
        }

        [Category("Geometry")]
        [Browsable(false)]
        [ExcludeFromSerialization()]
        public float MaxDimension {
            get {
                return Math.Max(_Size.Width, _Size.Height);
            }
            set {
                // Scales the longer side to the new value and keeps the aspect ratio. A 2 x 4 size
                // set to 8 becomes 4 x 8. A zero size divides by zero.
                if (_Size.Height >= _Size.Width) Size = new SizeF(value * _Size.Width / _Size.Height, value);
                else Size = new SizeF(value, value * _Size.Height / _Size.Width);
            }
        }

        [Category("Geometry")]
        [Browsable(false)]
        public PointF LastPosition {
            get { return _LastPosition; }
            set { _LastPosition = value; }
        }

        [Category("Geometry")]
        public float Angle {
            get { return _Angle; }
            set {
                if (_Angle == value) return;
                _Angle = value;
            }
        }

        [Category("Geometry")]
        [ExcludeFromSerialization()]
        [Browsable(false)]
        public float Radius {
            get { return Size.Width / 2; }
        }

        [Category("Geometry")]
        [ExcludeFromSerialization()]
        public float X {
            get { return _Position.X; }
            set {
                _Position.X = value;
                // These setters bypass the Position setter. The cell is a plain truncation, and
                // the world grid is not notified.
                _Cell.X = (int)value;
            }
        }

        [Category("Geometry")]
        [ExcludeFromSerialization()]
        public float Y {
            get { return _Position.Y; }
            set {
                _Position.Y = value;
                _Cell.Y = (int)value;
            }
        }

        [Category("Geometry")]
        [ExcludeFromSerialization()]
        [Browsable(false)]
        public RectangleF Area {
            get { return DXHelper_Rectangle.FromCenter(Position, _Size.Width, _Size.Height); }
            set {
                Position = DXHelper_Rectangle.GetCenter(value);
                Size = value.Size;
            }
        }

        [Category("Geometry")]
        [ExcludeFromSerialization()]
        [Browsable(false)]
        public float Top {
            get { return Y - Size.Height / 2; }
            set { Position = new PointF(X, value + Size.Height / 2); }
        }

        [Category("Geometry")]
        [ExcludeFromSerialization()]
        [Browsable(false)]
        public float Bottom {
            get { return Y + Size.Height / 2; }
            set { Position = new PointF(X, value - Size.Height / 2); }
        }

        [Category("Geometry")]
        [ExcludeFromSerialization()]
        [Browsable(false)]
        public float Left {
            get { return X - Size.Width / 2; }
            set { Position = new PointF(value + Size.Width / 2, Y); }
        }

        [Category("Geometry")]
        [ExcludeFromSerialization()]
        [Browsable(false)]
        public float Right {
            get { return X + Size.Width / 2; }
            set { Position = new PointF(value - Size.Width / 2, Y); }
        }

        [Category("Geometry")]
        [ExcludeFromSerialization()]
        [Browsable(false)]
        public PointF TopLeft {
            get { return new PointF(Left, Top); }
            set {
                Left = value.X;
                Top = value.Y;
            }
        }

        [Category("Geometry")]
        [ExcludeFromSerialization()]
        [Browsable(false)]
        public PointF TopRight {
            get { return new PointF(Right, Top); }
            set {
                Right = value.X;
                Top = value.Y;
            }
        }

        [Category("Geometry")]
        [ExcludeFromSerialization()]
        [Browsable(false)]
        public PointF TopCenter {
            get { return new PointF(X, Top); }
            set {
                X = value.X;
                Top = value.Y;
            }
        }

        [Category("Geometry")]
        [ExcludeFromSerialization()]
        [Browsable(false)]
        public PointF BottomLeft {
            get { return new PointF(Left, Bottom); }
            set {
                Left = value.X;
                Bottom = value.Y;
            }
        }

        [Category("Geometry")]
        [ExcludeFromSerialization()]
        [Browsable(false)]
        public PointF BottomRight {
            get { return new PointF(Right, Bottom); }
            set {
                Right = value.X;
                Bottom = value.Y;
            }
        }

        [Category("Geometry")]
        [ExcludeFromSerialization()]
        [Browsable(false)]
        public PointF BottomCenter {
            get { return new PointF(X, Bottom); }
            set {
                X = value.X;
                Bottom = value.Y;
            }
        }

        [Category("Geometry")]
        [ExcludeFromSerialization()]
        [Browsable(false)]
        public PointF MiddleLeft {
            get { return new PointF(Left, _Position.Y); }
            set {
                Left = value.X;
                // Writes the Y field directly, so the cell is not updated.
                _Position.Y = value.Y;
            }
        }

        [Category("Geometry")]
        [ExcludeFromSerialization()]
        [Browsable(false)]
        public PointF MiddleRight {
            get { return new PointF(Right, _Position.Y); }
            set {
                Right = value.X;
                _Position.Y = value.Y;
            }
        }

        [Category("Geometry")]
        [ExcludeFromSerialization()]
        [Browsable(false)]
        public Point Cell {
            get { return _Cell; }
            set {
                Position = DXWorldGrid.PointFromCell_Center(value);
            }
        }

        [Category("Geometry")]
        [ExcludeFromSerialization()]
        public int CellX {
            get { return _Cell.X; }
            set {
                Cell = new Point(value, Cell.Y);
            }
        }

        [Category("Geometry")]
        [ExcludeFromSerialization()]
        public int CellY {
            get { return _Cell.Y; }
            set {
                Cell = new Point(Cell.X, value);
            }
        }

        [Category("Geometry")]
        [ExcludeFromSerialization()]
        [Browsable(false)]
        public Size CellSize {
            get {
                return DXWorldGrid.CellSizeFromSize(_Size);
            }
        }

        [Category("Geometry")]
        [ExcludeFromSerialization()]
        public Rectangle CellArea {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                return DXWorldGrid.CellAreaFromArea(Area);
            }
            set {
                Position = (PointF)DXHelper_Rectangle.GetCenter(value);
                // For an odd cell count, the integer centre lies on a cell edge, so it is moved
                // half a cell to the middle. A width of 3 starting at 0 centres at 1.5.
                if (value.Width % 2 == 1) X += 0.5f;
                if (value.Height % 2 == 1) Y += 0.5f;
                Size = value.Size;
            }
        }

        [Category("Geometry")]
        [ExcludeFromSerialization()]
        public Rectangle MaxCellArea {
            get {
                return DXWorldGrid.MaxCellAreaFromArea(Area);
            }
        }

        [Category("Geometry")]
        [ExcludeFromSerialization()]
        public Rectangle MinCellArea {
            get {
                return DXWorldGrid.MinCellAreaFromArea(Area);
            }
        }

        #endregion

        #region Scene Object

        internal DXObject _SceneObject;
        /// <summary>
        /// Represents the DXObjeto that will represent this entity.
        /// </summary>
        [Category("Scene Object")]
        [ExcludeFromSerialization()]
        [Browsable(false)]
        public DXObject SceneObject {
            get { return _SceneObject; }
            set {
                _SceneObject = value;
            }
        }

        /// <summary>
        /// Represents the state of the DXObject
        /// </summary>
        [Category("Scene Object")]
        [Browsable(true)]
        [ExcludeFromSerialization()]
        public DXObjectState SceneObjectState {
            get {
                if (SceneObject == null) return _SceneObjectState;
                return SceneObject.State;
            }
            set {
                _SceneObjectState = value;
                if (SceneObject != null) SceneObject.State = _SceneObjectState;
            }
        }

        /// <summary>
        /// Tells if this object is currently in the scene and has a parent
        /// </summary>
        [Category("Scene Object")]
        [ExcludeFromSerialization()]
        [Browsable(false)]
        public bool InScene {
            get {
                if (_SceneObject != null && _SceneObject._Scene != null) return true;
                return false;
            }
        }
        #endregion

        #region Physic Body

        /// <summary>
        /// Represents the body of this entity in the physic engine world. It can be null if it the entity has no body.
        /// </summary>
        [Category("Physics")]
        [ExcludeFromSerialization()]
        public DXPhysicBody Body { get; set; }

        /// <summary>
        /// Returns the physical category used to filter collisions in this type of entity
        /// </summary>
        [Category("Physics")]
        [ExcludeFromSerialization()]
        public virtual uint BodyCategoryMask {
            get {
                return 7;
            }
        }

        /// <summary>
        /// Returns the physical masks used to filter collisions in this type of entity
        /// </summary>
        [Category("Physics")]
        [ExcludeFromSerialization()]
        public virtual uint BodyCollisionMask {
            get {
                if (PhysicalType == DXBodyType.Static) return 0;
                if (PhysicalType == DXBodyType.Dynamic) return 7;
                if (PhysicalType == DXBodyType.Kinematic) return 3;
                return 0;
            }
        }

        /// <summary>
        /// Returns if this entity should receive separation and collision detection events
        /// </summary>
        [Category("Physics")]
        [ExcludeFromSerialization()]
        public virtual bool BodyCollisionCallbackActive {
            get {
                return false;
            }
        }

        /// <summary>
        /// Returns the shape of the body of this entity
        /// </summary>
        [Category("Physics")]
        [ExcludeFromSerialization()]
        [Browsable(false)]
        public virtual DXPhysicalShape PhysicalShape {
            get {
                return Template.PhysicalShape;
            }
        }
        /// <summary>
        /// Returns the type of physic body this entity has
        /// </summary>
        [Category("Physics")]
        [ExcludeFromSerialization()]
        [Browsable(false)]
        public virtual DXBodyType PhysicalType {
            get {
                return Template.PhysicalType;
            }
        }

        [Category("Physics")]
        [ExcludeFromSerialization()]
        [Browsable(false)]
        public bool HasPhysics {
            get {
                return Template.PhysicalType != DXBodyType.None;
            }
        }

        [Category("Physics")]
        [ExcludeFromSerialization()]
        [Browsable(false)]
        /// <summary>
        /// Returns if this entity has moved after the last update call (compares the position in the last frame update with the current position)
        /// </summary>
        public bool HasMoved {
            get {
                // Compares the squared distance against 0.0004, so any move shorter than 0.02
                // units counts as not moved.
                return DXHelper_Point.Distance2(LastPosition, this.Position) > 0.0004f;
            }
        }

        [Category("Physics")]
        [ExcludeFromSerialization()]
        public bool PhysicsDisabled {
            get {
                return (Flags & DXEntityFlags.PhysicsDisabled) == DXEntityFlags.PhysicsDisabled;
            } set {
                if (value) Flags |= DXEntityFlags.PhysicsDisabled;
                else Flags &= ~DXEntityFlags.PhysicsDisabled;
            }
        }
        #endregion

        #region Level Z
        [Category("Level Z")]
        public int LevelZ_Offset { get; set; }

        [Category("Level Z")]
        public int Z_Offset { get; set; }
        #endregion

        #region Private fields
        private bool _HasBeenReset;
        internal int _Index = -1;
        private DXObjectState _SceneObjectState;
        private DXEntityVisibilityCheckMode _VisibilityCheckMode = DXEntityVisibilityCheckMode.Fast;
        private int _VisibilityRadiusFactor;
        private ulong _ID;
        private string _Name;
        private PointF _Position;
        private PointF _LastPosition;
        private float _Angle;
        private float _H;
        internal Point _Cell;
        private DXSimpleLock _LockComponents = new DXSimpleLock();
        private DXEntityConfiguration _EntityConfiguration;

        /// <summary>
        /// List of all the attributes of type DXComponent in this entity
        /// </summary>
        private Dictionary<Type, DXComponent> _DicComponentsPerType;
        internal List<DXComponent> _Components;

        [Browsable(false)]
        [ExcludeFromSerialization()]
        public bool Disposed {
            get {
                return (Flags & DXEntityFlags.Disposed) == DXEntityFlags.Disposed;
            }
            private set {
                if (value) Flags |= DXEntityFlags.Disposed;
                else Flags &= ~DXEntityFlags.Disposed;
            }
        }

        [Browsable(false)]
        [ExcludeFromSerialization()]
        internal bool FreeingToPool {
            get {
                return (Flags & DXEntityFlags.FreeingToPool) == DXEntityFlags.FreeingToPool;
            }
            set {
                if (value) Flags |= DXEntityFlags.FreeingToPool;
                else Flags &= ~DXEntityFlags.FreeingToPool;
            }
        }
        #endregion

        #region Pathfinding
        public virtual uint PathfindingBlockMask {
            get {
                return this.Template.BlockCellMask;
            }
        }
        #endregion

        public virtual string HelpDebug {
            get {
                return ToString();
            }
        }

        #region Initialization

        /// <summary>
        ///  Represents an entity in the game world. Such entity has a position, size, etc.
        /// </summary>
        public DXEntity() {
            OnPoolFree();
            _HasBeenReset = false;
            Disposed = false;
            ID = DXGuid.New();
            _Size = new SizeF(1, 1);
            Interlocked.Increment(ref InstancesInMemory);
            // OnPoolFree runs before the template is assigned, so its template-based reset does
            // nothing at construction.
            Template = DXEntityTemplate.Default;
        }

        // deletes all unmanaged resources used by this entity before being disposed
        public void Dispose() {
            Disposed = true;
            DeleteBodySafe();

            if (InScene) {
                // Scene removal is deferred to the start of the next frame. Disposal itself
                // continues right away on the calling thread.
                DXGame.Current.InvokeOnStartFrame( () => {
                    RemoveFromScene();
                });
            }
            OnDispose();
            // Handlers are raised before every event list is cleared below. A handler that
            // subscribes during dispose is dropped as well.
            if (EventOnDispose != null) EventOnDispose();

            EventOnUpdate = null;
            EventOnUpdateSceneObject = null;
            EventOnUpdateSceneObjectParallel = null;
            EventOnStartUpdatePhysics = null;
            EventOnFinishUpdatePhysics = null;
            EventOnBodyCreated = null;
            EventOnLoad = null;
            EventOnDispose = null;
            EventOnCreateSceneObject = null;
        }

        /// <summary>
        /// Called automatically right before destroying the object from memory. Use this method to free unmanaged resources.
        /// Unless you have a very specific resposability with unmanaaged resources, you should override the method OnDispose,
        /// and do your stuff there.
        /// </summary>
        protected virtual void OnDispose() {

        }

        /// <summary>
        /// Disposes the object and raises a flag to indicate it
        /// </summary>
        ~DXEntity() {
            try {
                Dispose();
            } catch {
                if (DXGame.IsDebuggerAttached) throw;
            } finally {
                // The instance counter is decremented even when Dispose throws from the finalizer.
                Interlocked.Decrement(ref InstancesInMemory);
            }
        }

        /// <summary>
        /// Returns a new entity, with the same properties that this one.
        /// </summary>
        /// <returns></returns>
        public object Clone() {
            DXEntity entity = (DXEntity)SharpSerializer.Clone(this);
            // The clone gets a fresh ID. The configurations are copied again below, so the clone
            // does not share them with the source.
            entity.ID = DXGuid.New();
            // Clone configurations too
            if (this.EntityConfiguration != null) entity.EntityConfiguration = EntityConfiguration.Clone() as DXEntityConfiguration;

            if (_Components != null) foreach (DXComponent c in _Components) {
                // Assumes the clone has a component with the same IDType for every source
                // component that has a configuration.
                if (c.ComponentConfiguration != null) entity.GetComponent(c.IDType).ComponentConfiguration = (DXComponentConfiguration)c.ComponentConfiguration.Clone();
            }

            return entity;
        }

        public override string ToString() {
            if (_Name != null) return _Name;
            string s = GetType().Name + "(" + CellX + "," + CellY + ")";

            if (Template != null) s += " - " + TemplateName;
            return s;
        }

        public override int GetHashCode() {
            return HashCode;
        }
        #endregion
        #region Life cycle

        public void InitInstance() {
            // First do the init Instance
            OnInitInstance();

            if (_Components != null) {
                for (int i = 0; i < _Components.Count; i++)   _Components[i].OnInitInstance();
            }
        }

        /// <summary>
        /// Called when the entity is retrieved from the pool, or just after being created.
        /// </summary>
        protected virtual void OnInitInstance() {

        }

        protected void OnInitFromPool() {

        }

        public virtual void OnPoolNew() {
            _HasBeenReset = false;
            Disposed = false;
            
            // First do the init from pool in components
            OnInitFromPool();

            if (_Components != null) {
                for (int i = 0; i < _Components.Count; i++) _Components[i].OnInitFromPool();
            }
            // Pooled entities had their ID zeroed on free, so a new ID is issued on reuse.
            if (ID == 0) ID = DXGuid.New();

        }

        public void OnPoolFree() {
            _HasBeenReset = true;

            // The grid cell must be cleared while the old position is still set, before the
            // position fields are reset below.
            if (this.CacheWorldPosition) DXWorldGrid.ClearCellFor(this);

            _Angle = 0;

            _Position = new PointF();
            _Cell = new Point();
            _Index = -1;
            _LastPosition = new PointF();
            _Size = new SizeF();
            LevelZ_Offset = 0;
            Z_Offset = 0;

            Disposed = true;
            PhysicsDisabled = false;
            // Re-applies the template's defaults, which can overwrite the fields that were just
            // reset.
            if (Template != null) Template.InitEntityInstance(this, null);
            DeleteBodySafe();
            OnDisposedFromPool();

            if (_Components != null) {
                for (int i = 0; i < _Components.Count; i++) _Components[i].OnReset();
            }
            ID = 0;
        }

        protected virtual void OnDisposedFromPool() {
        }
        #endregion

        #region Drawing Frame
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void Update() {
            OnUpdate();
            if (EventOnUpdate != null) EventOnUpdate();
            // The current height is recorded after the update, so interpolation blends from this
            // frame's value.
            LastH = _H;
        }

        protected virtual void OnUpdate() {

        }

        /// <summary>
        /// Calls OnLoad and then raises EventOnLoad.
        /// </summary>
        protected void Load() {
            OnLoad();
            if (EventOnLoad != null) EventOnLoad();
        }

        protected virtual void OnLoad() {
            
        }
        #endregion

        #region InputHandlers
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsIAFrameModule(int iteration) {
            // Staggers work across entities by adding the hash code to the iteration counter.
            // Iteration is halved first, so 1 makes the modulus zero and throws, and 4 means every
            // 2nd iteration. Example: counter 10, hash 2, iteration 8 gives (12 % 4) == 0, which
            // is true.
            return (DXGame.Current.IAIterationInt + HashCode) % (iteration >> 1) == 0;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsDrawingFrameModule(int iteration) {
            // Same staggering over render iterations, but the modulus is not halved here.
            // Iteration must be non-zero.
            return (DXScene.Current.Render_Iteration + HashCode) % iteration == 0;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void StartUpdatePhysics() {
            // Sensor bodies follow the entity rather than the simulation. Body must be non-null
            // here.
            if (PhysicalType == DXBodyType.Sensor) Body.PhysicPosition = _Position;

            OnStartUpdatePhysics();
            if (EventOnStartUpdatePhysics != null) EventOnStartUpdatePhysics();
        }

        protected virtual void OnStartUpdatePhysics() {

        }

        /// <summary>
        /// This event is raised every time the entity has a collision with a non-static entity
        /// </summary>
        /// <param name="entity">Collided entity</param>
        protected internal virtual bool OnCollisionWith(DXEntity entity) {
            return true;
        }

        protected internal virtual void OnSeparationWith(DXEntity entity) {

        }
        #endregion

        #region Physic methods
        public void DeleteBodySafe() {
            try {
                if (Body == null) return;
                DXPhysicBody body = Body;
                // The body is disposed on the physics thread, but Body is cleared right away. Any
                // error is discarded, and Body ends up null on every path.
                DXPhysicWorld.Invoke(delegate() {
                    try {
                        body?.Dispose();
                    } catch {
                    }
                });
            } catch {

            } finally {
                Body = null;
            }
        }

        public void CreateBody() {
            // The whole creation runs on the physics thread, so every check below sees the state
            // as it is when the physics thread runs it.
            DXPhysicWorld.Invoke(delegate () {
                // Clear previous body
                Body?.Dispose();
                Body = null;

                // Not any kind of physical body
                if (this.PhysicalType == DXBodyType.None) return;

                // Unspecified size
                if (_Size.IsEmpty) return;

                // Physics disabled
                if (PhysicsDisabled) return;

                // Not in scene, no need for bodies
                if ( !InScene ) return;
                if (Disposed) return;

                // Depending on the dimensions of the area, create a body
                // rectangle of ellypse
                if (PhysicalShape == DXPhysicalShape.Circle) Body = DXPhysicBody.CreateCircle(Template.PhysicalMass, this.Position, _Size.Width / 2, PhysicalType, this);
                else if (PhysicalShape == DXPhysicalShape.Rectangle) Body = DXPhysicBody.CreateRectangle(Template.PhysicalMass, this.Area, PhysicalType, this);
                else if (PhysicalShape == DXPhysicalShape.Automatic) Body = DXPhysicBody.Create(Template.PhysicalMass, this.Position, _Size.Width / 2, PhysicalType, this);

            });
        }

        internal void BodyCreated() {
            OnBodyCreated();
            EventOnBodyCreated?.Invoke();
        }

        protected virtual void OnBodyCreated() {
        }

        protected void UpdatePhysicSize() {
            if (Body != null) CreateBody();
        }

        public bool IsFreePhysicPath(PointF destiny, uint mask) {
            // Hay que sumarle y restarle el offset al origen y al destino de las l neas, para tener en cuenta que el entityo no es
            // un punto.
            float thickness = _Size.Width / 4;
            return DXPhysicWorld.IsFreePath(this._Position, destiny, thickness , mask);
        }

        public bool CanSeePhysicallyAt(PointF destiny, uint mask) {
            return DXPhysicWorld.GetEntityInPath(_Position, destiny, 0, mask) == null;
        }
        #endregion

        // Scene Object
        #region Scene Object

        /// <summary>
        /// Called automatically when the scene object needs to be supplied. It creates new scene objects and stores the results in
        /// the reference SceneObjeto. If the configurations are not loaded, it calls Load to load the appropriate configuration,
        /// and then it calls CreateSceneObject to ensure the scene object has been created.
        /// </summary>
        /// <param name="state">Optional DXObjectState parameter to be passed to the created scene object. If it is null (default value when called from other methods),
        /// then the state in SceneObjectState is used.</param>
        public void CreateSceneObject(DXObjectState state = null) {
            // Ensure configuration is loaded
            Load();

            // If there is already a scene object, do not create a new one
            if (this.SceneObject != null) return;

            // If state is null, use the one from SceneObjectState
            if (state == null) state = _SceneObjectState;

            // If an object already exists, destroy it
            if (this.SceneObject != null) RemoveFromScene();

            // Delegate scene object creation to subclasses
            SceneObject = OnCreateSceneObject(state);

            // Configure scene object
            if (SceneObject == null) {
                SceneObject = new DXObject();
                if (state != null) SceneObject.State = state;
                SceneObject.Image = null;
                SceneObject.Area = this.Area;
            }

            // Delegate further creation to components
            if (_Components != null) {
                for (int i = 0; i < _Components.Count; i++) _Components[i].OnCreateSceneObject(state);
            }

            if (EventOnCreateSceneObject != null) EventOnCreateSceneObject(state);

            SceneObject.Optimization = Template.Optimization;
            if (DXGame.IsInDesigner) // in designer
                SceneObject.PixelVisibilityMode = DXObject.TPixelVisibilityMode.PixelImage;
            else  // game
                SceneObject.PixelVisibilityMode = Template.MouseVisibilityMode;


            SceneObject.Entity = this;


            // Set the drawing layer
            SceneObject.Z = GetZ();

            // Prepare visibility
            _VisibilityRadiusFactor = Template.SceneObjectVisibilityRadiusFactor;
            // A factor of zero turns culling off entirely. Free2D templates compare screen
            // rectangles, factors above 2 use the radius test, and everything else uses the
            // per-cell lookup.
            if (_VisibilityRadiusFactor == 0) _VisibilityCheckMode = DXEntityVisibilityCheckMode.Always;
            else if (Template.PerspectiveType == DXEntityTemplate.TypeOfPerspective.Free2D) _VisibilityCheckMode = DXEntityVisibilityCheckMode.Object2D;
            else if (_VisibilityRadiusFactor > 2) _VisibilityCheckMode = DXEntityVisibilityCheckMode.Slow;
            else _VisibilityCheckMode = DXEntityVisibilityCheckMode.Fast;
        }

        protected virtual DXObject OnCreateSceneObject(DXObjectState state = null) {
            this.SceneObject = DXPool.New<DXObject>();
            if (state != null) SceneObject.State = state;
            SceneObject.Image = null;
            SceneObject.Area = Area;
            return SceneObject;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void UpdateSceneObject() {
            OnUpdateSceneObject();
            if (EventOnUpdateSceneObject != null) EventOnUpdateSceneObject();
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void UpdateSceneObjectParallel() {
            // Dynamic bodies drive the entity position from the interpolated physics result at
            // runtime only.
            if (PhysicalType == DXBodyType.Dynamic && !DXGame.IsInDesigner && Body != null) {
                this.Position = Body.InterpolatedPosition;
            } 

            OnUpdateSceneObjectParallel();
            if (EventOnUpdateSceneObjectParallel != null) EventOnUpdateSceneObjectParallel();

            if (DXGame.IsInDesigner) {
                // In the designer the area snaps to whole units, except while the object is being
                // edited.
                if (Template.ForceAlignToGrid && !SceneObject.IsBeingEdited ) Area = Rectangle.Round(Area);
            }
        }

        /// <summary>
        /// Called automatically on every frame update call, only if the object is still alive, visible and on the current scene. override this method to 
        /// do stuff to the entity every frame update call, before it being drawed, touch, collided, etc. this.SceneObject.Area will be updated to the entity Area after 
        /// this call.
        /// </summary>
        protected virtual void OnUpdateSceneObjectParallel() {
        }

        /// <summary>
        /// Called automatically on every frame update call, only if the object is still alive, visible and on the current scene. override this method to 
        /// do stuff to the entity every frame update call, before it being drawed, touch, collided, etc. this.SceneObject.Area will be updated to the entity Area after 
        /// this call.
        /// </summary>
        protected virtual void OnUpdateSceneObject() {
            // The Z order is recomputed only for objects whose pixels are on screen.
            if (SceneObject.IsPixelAreaVisible) SceneObject.Z = GetZ();
        }

        public DXObject GetDefaultSceneParentObject() {
            switch (this.Template.DrawingLayer) {
                case DXEntityTemplate.TypeOfDrawingLayer.Object:
                    return DXIsometricGridObject.Current;
                case DXEntityTemplate.TypeOfDrawingLayer.IsometricBottom:
                    return DXIsometricGridObject.Current.IsometricBottom;
                case DXEntityTemplate.TypeOfDrawingLayer.IsometricTop:
                    return DXIsometricGridObject.Current.IsometricAbove;
                case DXEntityTemplate.TypeOfDrawingLayer.IsometricMiddle:
                    // The middle layer shares the top parent object.
                    return DXIsometricGridObject.Current.IsometricAbove;
                default:
                    return DXIsometricGridObject.Current;
            }
        }

        /// <summary>
        /// Invokes AddToScene(DXObjeto) in the drawing thread.
        /// </summary>
        /// <param name="parent">Parent to add the object to. If null, the default layer for th entity
        /// is used</param>
        public void InvokeAddToScene(DXObject parent = null) {
            if (parent == null) parent = GetDefaultSceneParentObject();
            // Scene changes must happen on the drawing thread, so calls from other threads are
            // queued to the start of a frame.
            if (!DXGame.Current.IsDrawingThread) DXGame.Current.InvokeOnStartFrame(() => {
                this.AddToScene(parent);
            });
            else AddToScene(parent);
        }

        public void AddToScene(DXObject parent = null) {
            if (parent == null) parent = GetDefaultSceneParentObject();
            if ( SceneObject == null) CreateSceneObject();
            // Re-adding to the same parent does nothing. A different parent detaches the object
            // first.
            if (SceneObject.Parent == parent) return;
            if (SceneObject.Parent != null) SceneObject.RemoveFromParent();
            parent.AddObject(SceneObject);
        }

        internal void SceneChanged(DXScene scene) {
            if (scene != null) {
                DXGame.Current.AddEntityToList(this);
                if (CacheWorldPosition) DXWorldGrid.SetNewCellFor(this);
                if (PhysicalType == DXBodyType.Dynamic) this.CreateBody();
                else if (PhysicalType == DXBodyType.Static) {
                    this.CreateBody();
                    // Only static bodies with a non-zero block mask mark pathfinding cells.
                    if (this.PathfindingBlockMask > 0) UpdateWorldGrid(true);
                } else if (PhysicalType == DXBodyType.Sensor) this.CreateBody();

                OnSceneAdded();

                // Do this for components too
                if (HasComponents) {
                    for (int i = 0; i < _Components.Count; i++) _Components[i].SceneChanged(scene);
                }
                // Runs the update once straight away so the position and Z are right before the
                // first frame.
                this.UpdateSceneObjectParallel();
                this.UpdateSceneObject();

            } else {
                DXGame.Current.RemoveEntityFromList(this);

                if (CacheWorldPosition) DXWorldGrid.ClearCellFor(this);
                OnSceneRemoved();

                // Do this for components too
                if (HasComponents) {
                    for (int i = 0; i < _Components.Count; i++) _Components[i].SceneChanged(scene);
                }
                // Cells are released after the components have been notified and before the body
                // is deleted.
                if (this.PathfindingBlockMask > 0) {
                    this.UpdateWorldGrid(false);
                }
                DeleteBodySafe();
            }
        }

        protected virtual void OnSceneAdded() {

        }

        /// <summary>
        /// If this object is currently on the scene, it removes it.
        /// </summary>
        public void InvokeRemoveFromScene() {

            if (!DXGame.Current.IsDrawingThread) DXGame.Current.InvokeOnStartFrame(RemoveFromScene);
            else RemoveFromScene();
        }

        public void RemoveFromScene() {
            if ( SceneObject != null && SceneObject.Scene != null) {
                SceneObject.RemoveFromScene();
            }
        }

        protected virtual void OnSceneRemoved() {

        }
        #endregion

        #region Visibility, position and size in scene object
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected bool CheckFastObjectVisibility() {
            try {
                // The cell indexes the grid's visibility table directly. A cell outside the table
                // throws, and the catch below handles that case.
                if (DXWorldGrid.VisibleCells[_Cell.X, _Cell.Y]) {
                    _SceneObject.SkipRenderingInNextFrame = false;
                    return true;
                } else {
                    _SceneObject.SkipRenderingInNextFrame = true;
                    return false;
                }
            } catch  {
                if (DXGame.IsDebuggerAttached) throw;
                _VisibilityCheckMode = DXEntityVisibilityCheckMode.Always;
                _SceneObject.SkipRenderingInNextFrame = true;
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected bool CheckSlowObjectVisibility() {

            // Projects the world position into the rotated isometric frame the camera bounds use:
            // wx is (X - Y) scaled by 0.70710677 and shifted by half the grid size, wy is (X + Y)
            // halved. For X = 10, Y = 4 that gives wx = 6 * 0.70710677 + NCellsDiv2F, about 4.24
            // plus the shift, and wy = 7.
            float wx = ((_Position.X - _Position.Y) * 0.70710677f) + DXWorldGrid.NCellsDiv2F;
            float wy = ((_Position.X + _Position.Y) * 0.5f);
            // The test box grows with the entity's size times the template factor, so large
            // sprites whose centre is off camera still count as visible. A 2 x 1 entity with
            // factor 3 gets radii of 6 and 3.
            float radiusX = _Size.Width * _VisibilityRadiusFactor;
            float radiusY = _Size.Height * _VisibilityRadiusFactor;

            // The entity is culled only when its centre lies beyond the camera rectangle widened
            // by the radii on that side.
            if (CameraAreaX - radiusX > wx || CameraAreaRight + radiusX < wx || CameraAreaY - radiusY > wy || CameraAreaBottom + radiusY < wy) {
                _SceneObject.SkipRenderingInNextFrame = true;
                return false;
            } else  _SceneObject.SkipRenderingInNextFrame = false;
            
            return true;
        }

        /// <summary>
        /// If the scene is isometric, then calculates if the entity is in the screen. If the entity is not visible, then 
        /// SceneObject.Visible is set to false. You should call this method on the event OnUpdateSceneObject events, to indicate
        /// that the object should be visible or not, and avoid being drawn.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected internal virtual bool CheckSceneObjectVisibility() {
            try {
                if (_VisibilityCheckMode == DXEntityVisibilityCheckMode.Fast) return CheckFastObjectVisibility();
                else if (_VisibilityCheckMode == DXEntityVisibilityCheckMode.Slow) return CheckSlowObjectVisibility();
                else if (_VisibilityCheckMode == DXEntityVisibilityCheckMode.Object2D) return  DXScene.Current._CameraArea.IntersectsWith( SceneObject.Area );
                else return true;
            } catch {
                if (DXGame.IsDebuggerAttached) throw;
            }
            return false;
        }
        #endregion

        #region Path finding
        public virtual void UpdateWorldGrid(bool add) {
            if (this.PhysicalType != DXBodyType.Static) return;
            // Update the references to this object in the world grid
            DXWorldGrid.ResetPathsCached();
            Rectangle r = new Rectangle();
            // The cell rectangle is clipped to the grid bounds, so edges that reach outside the
            // map never write out of range.
            if (Template == null || Template.CellAreaMode == DXTypeOfCellAreaMode.MaxArea) r = DXHelper_Rectangle.RectConstrainedTo(this.MaxCellArea, new Rectangle(0, 0, DXWorldGrid.NCells, DXWorldGrid.NCells));
            else if (Template.CellAreaMode == DXTypeOfCellAreaMode.MinArea) r = DXHelper_Rectangle.RectConstrainedTo(this.MinCellArea, new Rectangle(0, 0, DXWorldGrid.NCells, DXWorldGrid.NCells));
            else r = DXHelper_Rectangle.RectConstrainedTo(this.CellArea, new Rectangle(0, 0, DXWorldGrid.NCells, DXWorldGrid.NCells));
            if (PhysicalShape == DXPhysicalShape.Circle) {
                // Sizes within 0.2 of each other are treated as circles. Others use the ellipse
                // test.
                bool isCircle = Math.Abs(_Size.Width - _Size.Height) < 0.2f;
                RectangleF entityArea = this.Area;
                RectangleF cellArea = new RectangleF(0, 0, 1, 1);
                for (int i = r.Left; i < r.Right; i++) {
                    cellArea.X = i;
                    for (int j = r.Top; j < r.Bottom; j++) {
                        cellArea.Y = j;
                        if (isCircle) {
                            if (!DXHelper_Circle.IntersectWithRectangle(entityArea, cellArea)) continue;
                        } else {
                            if (!DXHelper_Ellypse.IntersectWithRectangle(entityArea, cellArea)) continue;
                        }
                        // The last argument is the inverse of add: true clears the mask bits and
                        // false sets them.
                        DXWorldGrid.SetCell(i, j, PathfindingBlockMask, !add);
                    }
                }
            } else
                for (int i = r.Left; i < r.Right; i++) {
                    for (int j = r.Top; j < r.Bottom; j++) {
                        DXWorldGrid.SetCell(i, j, PathfindingBlockMask, !add);
                    }
                }
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Indicates the drawing layer for the current entity.
        /// </summary>
        /// <returns>The drawing layer of the entity</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public virtual int GetZ() {
            return DXWorldGrid.GetZ(Template.LevelZ, _Position, H, this.Template.LevelZ_Offset + LevelZ_Offset, Template.Z_Offset + Z_Offset);
        }

        public virtual bool CacheWorldPosition {
            get {
                return Template == null || Template.CacheWorldPosition;
            }
        }

        /// <summary>
        /// Indicates if the cell at the given coordinates (game position)corresponds to an opaque area in the current scene object, considering the relative
        /// position of the scene object with respect to the entity area. The current scene object is evaluated with three points, at the center of the cell, and other
        /// at the top-right, and a third at the bottom-left.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public bool IsOpaqueAtCell(int x, int y) {
            Rectangle cellArea = CellArea;

            // A rect of zero width or height would divide by zero in the scale computation below,
            // so it returns false first.
            if (cellArea.Width == 0 || cellArea.Height == 0) return false;
            if (!cellArea.Contains(x, y)) return false;
            if (this.SceneObject == null) return false;

            DXImage img = this.SceneObject.Image;
            if (img == null) return false;
            RectangleF scArea = this.SceneObject.ImageArea ?? new Rectangle(0, 0, img.Width, img.Height);

            float scale_w = scArea.Width / cellArea.Width;
            float scale_h = scArea.Height / cellArea.Height;
            // Maps the cell's centre into image pixels. With a 64-pixel image over 2 cells, scale
            // is 32 and cell 1 samples pixel 48.
            int px = (int)Math.Round((double)(scArea.X + (x - cellArea.X + 0.5f) * scale_w));
            int py = (int)Math.Round((double)(scArea.Y + (y - cellArea.Y + 0.5f) * scale_h));
            // The four corner samples sit a quarter cell from the centre.
            int incw = (int)Math.Round((double)(scale_w * 0.25f));
            int inch = (int)Math.Round((double)(scale_h * 0.25f));

            int nopaque = 0;
            if (img.IsOpaque(px, py)) nopaque += 2;
            if (img.IsOpaque(px + incw, py + inch)) nopaque++;
            if (img.IsOpaque(px + incw, py - inch)) nopaque++;
            if (img.IsOpaque(px - incw, py + inch)) nopaque++;
            if (img.IsOpaque(px - incw, py - inch)) nopaque++;

            // The centre counts double, so the result is opaque when the centre plus one corner,
            // or three corners, are opaque.
            return nopaque >= 3;
        }

        public bool CollidesWith(DXEntity o, PointF? position = null) {
            if (this == o) return false;
            // A given position is taken as this entity's centre.
            PointF center = position ?? Position;
            RectangleF area = DXHelper_Rectangle.FromCenter(center, _Size.Width, _Size.Height);
            if (PhysicalShape == DXPhysicalShape.Circle && o.PhysicalShape == DXPhysicalShape.Circle) {
                float r = (_Size.Width + o._Size.Width) * 0.5f;
                return DXHelper_Point.Distance2(center, o.Position) < r * r;
            } else if (PhysicalShape == DXPhysicalShape.Circle && o.PhysicalShape == DXPhysicalShape.Rectangle) return DXHelper_Circle.IntersectWithRectangle(area, o.Area);
            else if (PhysicalShape == DXPhysicalShape.Rectangle && o.PhysicalShape == DXPhysicalShape.Circle) return DXHelper_Circle.IntersectWithRectangle(o.Area, area);
            else return area.IntersectsWith(o.Area);
        }

        public float DistanceExternalTo(DXEntity o) {
            if (this == o) return 0;
            if (PhysicalShape == DXPhysicalShape.Circle && o.PhysicalShape == DXPhysicalShape.Circle) return DXHelper_Circle.Distance(Area, o.Area);
            else if (PhysicalShape == DXPhysicalShape.Circle && o.PhysicalShape == DXPhysicalShape.Rectangle) return DXHelper_Circle.DistanceToRectangle(Area, o.Area);
            else if (PhysicalShape == DXPhysicalShape.Rectangle && o.PhysicalShape == DXPhysicalShape.Circle) return DXHelper_Circle.DistanceToRectangle(o.Area, Area);
            else return DXHelper_Rectangle.Distance(Area, o.Area);
        }

        public float DistanceTo(DXEntity o) {
            return DXHelper_Point.Distance(Position, o.Position);
        }

        public float DistanceTo(PointF p) {
            return DXHelper_Point.Distance(Position, p);
        }

        public float Distance2To(DXEntity o) {
            return DXHelper_Point.Distance2(Position, o.Position);
        }

        public float Distance2To(PointF p) {
            return DXHelper_Point.Distance2(Position, p);
        }

        public bool IsNearTo(DXEntity entity, float range) {
            if (PhysicalShape == DXPhysicalShape.Circle && entity.PhysicalShape == DXPhysicalShape.Circle) {
                // The range is widened by both radii, so it measures the gap between the edges.
                float nRange = range + (_Size.Width + entity._Size.Width) * 0.5f; // se ajusta el rango de acuerdo a tama os
                return DXHelper_Point.Distance2(Position, entity.Position) <= nRange * nRange;
            } else return DistanceExternalTo(entity) <= range;
        }

        public bool IsNearTo(PointF point, float range) {
            if (PhysicalShape == DXPhysicalShape.Circle) {
                float nRange = range + (_Size.Width * 0.5f); // se ajusta el rango de acuerdo a tama os
                return DXHelper_Point.Distance2(Position, point) <= nRange * nRange;
            } else return DXHelper_Point.Distance(NearestPointTo(point), point) <= range;
        }

        public PointF NearestPointTo(PointF p) {
            if (PhysicalShape == DXPhysicalShape.Rectangle) {
                return DXHelper_Rectangle.GetNearestPointTo(Area, p);
            } else {
                return DXHelper_Circle.GetNearestPointTo(Area, p);
            }
        }

        public IEnumerable<T> GetEntitiesInRadius<T>(int radius) where T:DXEntity {
            float left = (float)(X - radius);
            float top = (float)(Y - radius);
            // The bounding filter adds the radius to the right and bottom edges but only to the
            // centre for left and top.
            float right = (float)(Right + radius);
            float bottom = (float)(Bottom + radius);
            return DXGame.Current.EntitiesOfType<T>().Where(e =>
              e.X >= left && e.Y >= top &&
              e.Right <= right && e.Bottom <= bottom &&
                e._Position.InRange(_Position, radius));
        }


        /// <summary>
        /// Invokes AngleToLookAt and sets this entity's angle to the resulting direction
        /// </summary>
        /// <param name="o"></param>
        public void LookAt(DXEntity o) {
            LookAt(o.Position);
        }

        /// <summary>
        /// Invokes AngleToLookAt and sets this entity's angle to the resulting direction
        /// </summary>
        /// <param name="point"></param>
        public void LookAt(PointF point) {
            this.Angle = DXHelper_Point.AngleToLookAt(this.Position, point, 0);
        }

        /// <summary>
        /// Returns the angle, in degrees, needed to look at the given entity from the position of this entity.
        /// Positve angles measured counter-clockwise with 0 degrees to the right, as seen on screen.
        /// If you then set this entity's angle to the returned value, the resulting direction now.
        /// </summary>
        /// <param name="o"></param>
        /// <returns>angle</returns>
        public float AngleToLookAt(DXEntity o) {
            return AngleToLookAt(o.Position);
        }

        public float AngleToLookAt(PointF point) {
            return DXHelper_Point.AngleToLookAt(this.Position, point, 0);
        }

        /// <summary>
        /// Returns the angle, in degrees, needed to look orthogonally at the given entity from the position of this entity.
        /// Positve angles measured counter-clockwise with 0 degrees to the right, as seen on screen.
        /// If you then set this entity's angle to the returned value, the resulting direction now.
        /// </summary>
        /// <param name="o"></param>
        /// <returns>angle</returns>
        public float AngleToLookOrthogonalAt(DXEntity o) {
            return AngleToLookOrthogonalAt(o.Position);
        }

        public float AngleToLookOrthogonalAt(PointF point) {
            float a = DXHelper_Point.AngleToLookAt(this.Position, point, 0);
            // Normalises the angle to 0–360. Angles under 45 or at 315 and above map to 360, not
            // 0.
            a = (a + 360) % 360;

            if (a < 45) return 360;
            if (a < 135) return 90;
            if (a < 225) return 180;
            if (a < 315) return 270;
            return 360;
        }

        /// <summary>
        /// Copies de physical properties (except for the ID)
        /// </summary>
        /// <param name="entity"></param>
        public virtual void CopyValuesFrom(DXEntity entity) {
            this.Position = entity.Position;
            this.Size = entity.Size;
            this.Template = entity.Template;
            if (entity.EntityConfiguration != null) this.EntityConfiguration = (DXEntityConfiguration)entity.EntityConfiguration.Clone();
        }

        public PointF GetNearestPositionTo(DXEntity entity) {
            if (entity.PhysicalShape == DXPhysicalShape.Rectangle) {
                float dx = Math.Abs(entity.X - X);
                float dy = Math.Abs(entity.Y - Y);
                if (dx * dy <= 0.01 ) return  entity._Position.Add(( _Position.Minus(entity._Position)).Normalize().Multiply( entity.Radius + this.Radius ));
                // For rectangles, the offset grows toward the diagonal by up to a factor of
                // 1.41421354, so a target at 45 degrees is pushed out to the corner.
                if (dx >= dy) return entity._Position.Add((_Position.Minus(entity._Position)).Normalize().Multiply(entity.Radius * (1f + 0.41421354f * dy / dx) + this.Radius));
                return entity._Position.Add((_Position.Minus(entity._Position)).Normalize().Multiply(entity.Radius * (1f + 0.41421354f * dx / dy) + this.Radius));
            } else {
                return entity._Position.Add((_Position.Minus(entity._Position)).Normalize().Multiply(entity.Radius + this.Radius));
            }
        }

        public PointF GetNearestPositionTo(PointF externalPoint, float margin) {
            if (PhysicalShape == DXPhysicalShape.Rectangle) {
                // The margin is measured from the cell centre: a margin of 0.1 moves the point 0.4
                // toward the rect.
                margin = 0.5f - margin;
                Rectangle area = CellArea;
                Point cell = area.GetNearestAdjacentCellTo(DXWorldGrid.CellFromPoint(externalPoint), true);
                PointF res = DXWorldGrid.PointFromCell_Center(cell);
                if (cell.X < area.X) res.X += margin;
                else res.X -= margin;

                if (cell.Y < area.Y) res.Y += margin;
                else res.Y -= margin;

                return res;
            } else return _Position.Add((externalPoint.Minus(_Position)).Normalize().Multiply(Radius + margin));
        }


        #endregion

        #region Messages
        protected virtual void OnMessage(DXMessage message) { }

        /// <summary>
        /// Used for all general comunication with components. Invokes OnMessage.
        /// </summary>
        /// <param name="message"></param>
        public virtual void SendMessage(DXMessage message) {
            // A local copy guards against the list being set to null during the loop.
            List<DXComponent> components = _Components;
            if (components == null || components.Count == 0) return;
            for (int i = 0; i < components.Count; i++) components[i].OnMessage(message);
        }

        internal void NotifyMessage(DXMessage message) {
            OnMessage(message);
            SendMessage(message);
        }
        #endregion

        #region Input handling
        protected internal override void OnMouseEnter() {
            // The input handlers assume _Components is non-null. An entity with no components
            // throws here.
            for (int i = 0; i < _Components.Count; i++) _Components[i].OnMouseEnter();
        }

        protected internal override void OnMouseLeave() {
            for (int i = 0; i < _Components.Count; i++) _Components[i].OnMouseLeave();
        }

        protected internal override bool OnMouseDown(DXMouseState.TButton button) {
            for (int i = 0; i < _Components.Count; i++) {
                // The first component that returns false stops propagation and the result is
                // false.
                if (!_Components[i].OnMouseDown(button)) return false;
            }
            return true;
        }

        protected internal override bool OnMouseDoubleClick() {
            for (int i = 0; i < _Components.Count; i++) {
                if (!_Components[i].OnMouseDoubleClick()) return false;
            }
            return true;
        }

        protected internal override bool OnMouseUp(DXMouseState.TButton button) {
            for (int i = 0; i < _Components.Count; i++) {
                if (!_Components[i].OnMouseUp(button)) return false;
            }
            return true;
        }

        protected internal override bool OnMouseWheel(float delta) {
            for (int i = 0; i < _Components.Count; i++) {
                if (!_Components[i].OnMouseWheel(delta)) return false;
            }
            return true;
        }

        protected internal override bool OnMouseMove() {
            for (int i = 0; i < _Components.Count; i++) {
                if (!_Components[i].OnMouseMove()) return false;
            }
            return true;
        }

        protected internal override bool OnKeyDown(DXKeys key) {
            for (int i = 0; i < _Components.Count; i++) {
                if (!_Components[i].OnKeyDown(key)) return false;
            }
            return true;
        }

        protected internal override bool OnKeyPressed(DXKeys key) {
            for (int i = 0; i < _Components.Count; i++) {
                if (!_Components[i].OnKeyPressed(key)) return false;
            }
            return true;
        }

        protected internal override bool OnKeyUp(DXKeys key) {
            for (int i = 0; i < _Components.Count; i++) {
                if (!_Components[i].OnKeyUp(key)) return false;
            }
            return true;
        }

        protected internal override bool OnInputChar(char character) {
            for (int i = 0; i < _Components.Count; i++) {
                if (!_Components[i].OnInputChar(character)) return false;
            }
            return true;
        }

        protected internal override void OnGamepadConnectionChanged(int nGamePad, bool connected) {
            for (int i = 0; i < _Components.Count; i++) _Components[i].OnGamepadConnectionChanged(nGamePad, connected);
        }

        protected internal override void OnGamepadButtonDown(int nGamePad, DXGamepadState.TButton button) {
            for (int i = 0; i < _Components.Count; i++) _Components[i].OnGamepadButtonDown(nGamePad, button);
        }

        protected internal override void OnGamepadButtonUp(int nGamePad, DXGamepadState.TButton button) {
            for (int i = 0; i < _Components.Count; i++) _Components[i].OnGamepadButtonUp(nGamePad, button);
        }

        protected internal override void OnGamepadAnalogPositionChanged(int nGamePad, bool left, PointF position) {
            for (int i = 0; i < _Components.Count; i++) _Components[i].OnGamepadAnalogPositionChanged(nGamePad, left, position);
        }

        protected internal override void OnGamepadTriggerPositionChanged(int nGamePad, bool left, float value) {
            for (int i = 0; i < _Components.Count; i++) _Components[i].OnGamepadTriggerPositionChanged(nGamePad, left, value);
        }
        #endregion
    }
}
