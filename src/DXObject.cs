/*
 * Implements the scene-graph node: each object holds a DXObjectState for geometry and image
 * attributes, a Z-sorted child list, input events, an optional entity, a sound, and pool and clone
 * support. Once per frame PreComputeMatrixes turns the state into a world matrix chosen by the
 * area style, an integer pixel box, accumulated blur, a color matrix and a material ID, and caches
 * them in fields. Hit tests and coordinate conversions either read those caches or recompute
 * through the parent chain. Blur reads the parent's cached fields, so a parent should be
 * precomputed before its children. All instances share a locked ID counter and a per-thread
 * scratch buffer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using CyvaNex;
using CyvaNex.Serialization;

namespace CyvaNex
{
    /// <summary>
    /// Basic unit to create CyvaNex applications.
    /// Each object belongs to a scene or to another object (the parent).
    /// The root object for a scene is the DXScene.RootObject.
    /// </summary>
    public class DXObject : DXInputReceiver, ICloneable, IDisposable, IDXPoolable, IComparable, IDXSpatialGridElement
    {
        /// <summary>
        /// Returns false when the flags hold two or more members of one group in
        /// IncompatibleEffects. For each group the effect is masked with the group, and the flags
        /// that GetFlagsActivated reports for the masked value are counted. Example: Effect_Border
        /// | Effect_Bloom leaves two flags from the first group and fails, while Effect_Border |
        /// Effect_GaussianBlurr leaves one flag per group and passes. Flags outside both groups are
        /// masked away and play no part.
        /// </summary>
        public static bool IsEffectValid(TEffect effect)
        {
            if (IncompatibleEffects.Any(ef => (effect & ef).GetFlagsActivated().Count > 1))
                return false;

            return true;
        }
        /// <summary>
        /// Two groups of effects that exclude one another within their group. The first holds eight
        /// shader effects (border, color key, water, replace color, bloom, vanish, one-pass blur
        /// and full-screen bloom); the second holds the Gaussian and motion blurs. A flag may be
        /// combined with flags of the other group but not with another of its own. The list is
        /// public and mutable, so groups added at run time are honored by IsEffectValid.
        /// </summary>
        public static List<TEffect> IncompatibleEffects = new List<TEffect> { TEffect.Effect_Border | TEffect.Effect_ColorKey |
                                               TEffect.Effect_Water | TEffect.Effect_ReplaceColor |
                                               TEffect.Effect_Bloom | TEffect.Effect_Vanish |
                                               TEffect.Effect_BlurOnePass | TEffect.Effect_BloomFullScreen,

                                               TEffect.Effect_GaussianBlurr | TEffect.Effect_MotionBlurr };

        /// <summary>
        /// Serializes GetNewID, so two threads creating objects at the same time cannot read the
        /// same counter value.
        /// </summary>
        private static DXSimpleLock _LockGetNewID = new DXSimpleLock();
        /// <summary>
        /// Live-instance counter. It is raised with Interlocked in the parameterless constructor,
        /// which every constructor reaches, and in Clone. It is lowered in the finalizer. Being
        /// static, it counts objects across all threads.
        /// </summary>
        public static int InstancesInMemory = 0;

        /// <summary>
        /// Last ID handed out. Because it starts at 0, the first object gets ID 1.
        /// </summary>
        private static int ObjectCounter = 0;
        /// <summary>
        /// IDs wrap from int.MaxValue to int.MinValue instead of overflowing. The counter is read
        /// while the lock is held, so each call returns its own value.
        /// </summary>
        private static int GetNewID()
        {
            _LockGetNewID.Enter();
            if (ObjectCounter == int.MaxValue)
                ObjectCounter = int.MinValue;
            else
                ObjectCounter++;
            int newID = ObjectCounter;
            _LockGetNewID.Exit();
            return newID;
        }
        /// <summary>
        /// Culling policy read by the precompute step. With None, the color matrix, material ID and
        /// inverse world matrix are computed every frame. With any other value they are skipped
        /// while the pixel area lies outside the window.
        /// </summary>
        public enum TOptimization : byte
        {
            None,
            NoRenderOrAnimateIfNotInScreen,
            NoRenderNorUpdateSceneObject
        }
        /// <summary>
        /// Sampling filter, stored separately for the image and for the mask. Only the mask filter
        /// enters the material ID, weighted by 99, so Anisotropic (2) adds 198.
        /// </summary>
        public enum TImageFilter : byte
        {
            Point,
            Linear,
            Anisotropic,
            Default
        }
        /// <summary>
        /// Soft-border width. Its underlying byte enters the material ID multiplied by 10000; for
        /// example, FiveteenPixels adds 150000.
        /// </summary>
        public enum TSoftBorderFilter : byte
        {
            None = 0,
            OnePixel = 1,
            TwoPixels = 2,
            ThreePixels = 3,
            FourPixels = 4,
            FivePixels = 5,
            SevenPixels = 8,
            TenPixels = 10,
            FiveteenPixels = 15
        }
        /// <summary>
        /// Blend modes stored as bytes. The value is multiplied by 1000 in the material ID, so
        /// MixAddNormal30 adds 30000 and None adds 255000. Children whose mode is Light or
        /// GlobalIlumination are skipped by pixel hit tests.
        /// </summary>
        public enum TBlendMode : byte
        {
            Normal = 0,
            Add = 1,
            Shadow = 2,
            Darkness = 3,
            Light = 4, // Same than global luminosity
            GlobalIlumination = 5, // Same than light
            LightAndBright = 6,
            MixAddNormal10 = 10,
            MixAddNormal20 = 20,
            MixAddNormal30 = 30,
            MixAddNormal40 = 40,
            MixAddNormal50 = 50,
            MixAddNormal60 = 60,
            MixAddNormal70 = 70,
            MixAddNormal80 = 80,
            MixAddNormal90 = 90,
            None = 255
        }
        /// <summary>
        /// Hit-test rule used by ContainsPixel. ObjectArea tests the inner rectangle, or a mask
        /// when the image is tiled. PixelImage tests opaque pixels of the mask, or of the image and
        /// the visible children. Invisible never hits.
        /// </summary>
        public enum TPixelVisibilityMode : byte
        {
            ObjectArea,
            PixelImage,
            Invisible
        }
        /// <summary>
        /// Bit set packed into _Flags. Each boolean property below reads and writes one bit through
        /// GetFlag and SetFlag.
        /// </summary>
        [Flags]
        private enum TFlags
        {
            None = 0,
            IsWorldMatrixInitialized = 1 << 0,
            SoundLoop = 1 << 2,
            Sound3D = 1 << 3,
            MouseClickInteractionEnabled = 1 << 4,
            MouseWheelInteractionEnabled = 1 << 5,
            KeyboardInteractionEnabled = 1 << 6,
            MouseDragEnabled = 1 << 7,
            AcceptDroppedObjects = 1 << 8,
            Editable = 1 << 9,
            PixelAligned = 1 << 10,
            ForceRenderToEnd = 1 << 11,
            DrawBeforeParent = 1 << 12,
            DrawChildrenFirst = 1 << 13,
            DisposeImageWhenDestroyed = 1 << 14,
            Clip = 1 << 15,
            CanBeCliped = 1 << 16,
            InheritImageAttributes = 1 << 17,
            IsPixelAreaVisible = 1 << 18,
            PreComputingWorldMatrix = 1 << 19,
            GamepadInteractionEnabled = 1 << 22,
            SaveInThePoolWhenRemovedFromScene = 1 << 23,
            HasAnyChildToDrawBeforeParent = 1 << 24,
            DisableEditionInDesigner = 1 << 25,
            TileAligned = 1 << 26
        }
        /// <summary>
        /// Holds the same bits as the initializer of _Flags. OnPoolFree writes it back, so a pooled
        /// object restarts with the constructor's flags.
        /// </summary>
        private const DXObject.TFlags DefaultFlags = TFlags.CanBeCliped |
                                                     TFlags.InheritImageAttributes |
                                                     TFlags.IsPixelAreaVisible
                                                     | TFlags.TileAligned;



        #region Events
        /// <summary>
        /// While any handler is attached, the Tag getter returns the handler's result instead of
        /// the stored value.
        /// </summary>
        public event Func<DXObject, object> TagNeeded;
        public event Action<DXObject> MouseEnter;
        public event Action<DXObject> MouseLeave;
        public event Action<DXObject> MouseLeftDown;
        public event Action<DXObject> MouseLeftUp;
        public event Action<DXObject> MouseMove;
        public event Action<DXObject> MouseRightDown;
        public event Action<DXObject> MouseRightUp;
        public event Action<DXObject> MouseDoubleClick;
        public event Action<DXObject, float> MouseWheel;
        public event Action<DXObject, Point, Point> MouseDrag;
        public event Action<DXObject, Point> MouseDragFinish;
        public event Action<DXObject, Point> MouseDragBegin;
        public event Action<DXObject, DXObject> MouseDragObjectDropped;
        /// <summary>
        /// Keyboard handlers return true when they have consumed the key. A true result stops the
        /// entity from receiving the key.
        /// </summary>
        public event Func<DXObject, DXKeys, bool> KeyDown;
        public event Func<DXObject, DXKeys, bool> KeyPressed;
        public event Func<DXObject, DXKeys, bool> KeyUp;
        /// <summary>
        /// Returning false stops the character here, before it reaches the entity.
        /// </summary>
        public event Func<DXObject, char, bool> InputCharPressed;
        public event Action<DXObject, int, DXGamepadState.TButton> GamepadButtonDown;
        public event Action<DXObject, int, DXGamepadState.TButton> GamepadButtonUp;
        /// <summary>
        /// Raised from OnSceneAdded after _Scene has been set, so handlers can already read Scene.
        /// </summary>
        public event Action<DXObject> SceneAdded;
        public event Action<DXObject> SceneRemoved;
        /// <summary>
        /// Raised from Render immediately after OnRender.
        /// </summary>
        public event Action<DXObject> Rendered;
        #endregion

        #region Variables
        /// <summary>
        /// Object-to-pixel transform, rebuilt by UpdateWorldMatrix. The precompute step and the
        /// usePreComputedMatrix paths read this field directly instead of the recomputing getter.
        /// </summary>
        internal DXMatrix3 _WorldMatrix = DXMatrix3.M3_Identity;
        /// <summary>
        /// Pixel-to-object transform, kept in step with _WorldMatrix by the precompute step. It is
        /// reinverted only when the object is on screen or the optimization is None.
        /// </summary>
        internal DXMatrix3 _InvertedWorldMatrix = DXMatrix3.M3_Identity;

        /// <summary>
        /// Refilled from all children whenever a scene is assigned, cleared when a frame is
        /// skipped, and walked by ContainsPixel for child hit tests.
        /// </summary>
        internal List<DXObject> _VisibleChildren; // List of the currently visible children

        /// <summary>
        /// Sort key of the parent's _Children list, which CompareTo compares. Change it only
        /// through the Z setter, which keeps that list sorted.
        /// </summary>
        internal int _Z;

        /// <summary>
        /// Descendant of the DXObjectState class that stores all the geometric
        /// information of the object: Area, angle, scaling, opacity, etc.
        /// </summary>
        internal DXObjectState _State = new DXObjectState();

        /// <summary>
        /// GUID of the object
        /// </summary>
        private int _GUIDHashCode;

        /// <summary>
        /// Scene in which the object is
        /// </summary>
        internal DXScene _Scene;

        /// <summary>
        /// Stays null until Animation is read. Animate does nothing while it is null.
        /// </summary>
        internal DXAnimation _Animation;

        /// <summary>
        /// List of objects
        /// </summary>
        internal List<DXObject> _Children;

        /// <summary>
        /// Optional behavior object. It receives input after this object's own handlers and is told
        /// when the scene changes.
        /// </summary>
        private DXEntity _Entity;

        /// <summary>
        /// Result of the last window-intersection test in the precompute step. When an optimization
        /// is on, it gates the color matrix, material ID and inverse work. Pixel hit tests also
        /// skip children for which it is false.
        /// </summary>
        public bool IsPixelAreaVisible = true;
        /// <summary>
        /// Cached color matrix. For an inheriting child it is the product with the parent's matrix,
        /// reused while the parent's ID and this object's own attributes stay unchanged.
        /// </summary>
        internal float[][] _ColorMatrix;

        /// <summary>
        /// Pixel area occupied on the screen
        /// </summary>
        public Rectangle _PixelArea;

        /// <summary>
        /// One-frame skip request, consumed by CheckSkipRenderingInNextFrame.
        /// DefaultValueForSkipRenderingInNextFrame decides whether the request is re-armed.
        /// </summary>
        public bool SkipRenderingInNextFrame;
        public bool DefaultValueForSkipRenderingInNextFrame;

        internal DXObject.TOptimization _Optimization;
        /// <summary>
        /// True only during the geometry part of PreComputeMatrixes. While it is set, the
        /// WorldMatrix and ColorMatrix getters return their cached fields instead of recomputing.
        /// </summary>
        internal bool PreComputingWorldMatrix;
        /// <summary>
        /// Visibility decided at the last precompute. Visible returns it while
        /// DXScene.UsePreviousFrameForComputing is set, and hit tests rely on it.
        /// </summary>
        public bool PreComputedVisible;

        /// <summary>
        /// This is the last area of the object last rendered. Used to perform rendering optimization.
        /// </summary>
        private RectangleF _LastAreaRendered;

        /// <summary>
        /// This value is for use any propose of the programmer
        /// </summary>
        private object _Tag;

        internal DXObject _Parent;
        internal int _DrawPosition;
        internal DXImage _MaskImage;

        private object _Cursor;
        /// <summary>
        /// Sum of render-relevant settings, built by UpdateIDMaterial after the precompute step
        /// zeroes it. Equal settings give equal values.
        /// </summary>
        internal int _IDMaterial;

        internal DXObject.TImageFilter _ImageFilter = DXObject.TImageFilter.Default;
        internal DXObject.TImageFilter _MaskImageFilter = DXObject.TImageFilter.Default;

        private DXObject.TFlags _Flags = DXObject.TFlags.CanBeCliped |
                                                     DXObject.TFlags.InheritImageAttributes |
                                                     DXObject.TFlags.IsPixelAreaVisible
                                                     | DXObject.TFlags.TileAligned;

        /// <summary>
        /// Hash of the combined color matrix and image attributes. Children compare it with their
        /// _IDParentColorMatrix to decide whether their cached product is stale.
        /// </summary>
        internal int _IDColorMatrix;
        /// <summary>
        /// The parent's _IDColorMatrix as it was when this object's color matrix was last
        /// multiplied.
        /// </summary>
        private int _IDParentColorMatrix;

        /// <summary>
        /// This object's own blur plus the parent's accumulated blur when attributes are inherited.
        /// Written by the precompute step.
        /// </summary>
        internal float _BlurComputedWithParent;
        internal SizeF _BlurOffsetComputedWithParent;

        /// <summary>
        /// Handle of the playing sound, or null. PlaySound starts a sound only while this is null.
        /// </summary>
        protected int? _SoundID;

        /// <summary>
        /// Null means the mode is inherited from the parent; see PixelVisibilityMode.
        /// </summary>
        private DXObject.TPixelVisibilityMode? _PixelVisibilityMode;

        /// <summary>
        /// Per-thread scratch buffer for PixelAreaToObjectArea. It is created on first use in each
        /// thread, so concurrent threads do not share it, but all objects on one thread do.
        /// </summary>
        [ThreadStatic]
        private static PointF[] _PointsForPixelAreaToObjectArea = null;
        /// <summary>
        /// Per-object corner buffer shared by PreComputeGeometryMatrixes and ObjectAreaToPixelArea.
        /// A conversion call overwrites the corners left by the precompute step. Clone gives each
        /// copy its own array.
        /// </summary>
        internal PointF[] _InternalPointsObjectAreaToPixelArea4 = new PointF[4];

        private string _Sound;
        private DXObject.TSoftBorderFilter _SoftBorderFilter;
        internal DXObject.TBlendMode _BlendMode;
        internal DXShaderEffect _ShaderEffect;
        private string _ID;
        #endregion

        #region Flags
        /// <summary>
        /// True only when every bit of flag is set; for a single-bit flag that is simply the bit's
        /// value.
        /// </summary>
        private bool GetFlag(TFlags flag)
        {
            return (_Flags & flag) == flag;
        }
        private void SetFlag(TFlags flag, bool value)
        {
            if (value)
                _Flags |= flag;
            else
                _Flags &= ~flag;
        }

        /// <summary>
        /// Set at the end of PreComputeMatrixes and cleared by RemoveFromScene and
        /// RemoveFromParent. While it is false, the usePreComputedMatrix conversions refresh the
        /// cached matrix before using it.
        /// </summary>
        private bool IsWorldMatrixInitialized
        {
            get { return GetFlag(TFlags.IsWorldMatrixInitialized); }
            set { SetFlag(TFlags.IsWorldMatrixInitialized, value); }
        }
        public bool DrawBeforeParent
        {
            get { return GetFlag(TFlags.DrawBeforeParent); }
            set { SetFlag(TFlags.DrawBeforeParent, value); }
        }
        public bool Sound3D
        {
            get { return GetFlag(TFlags.Sound3D); }
            set { SetFlag(TFlags.Sound3D, value); }
        }
        public bool SoundLoop
        {
            get { return GetFlag(TFlags.SoundLoop); }
            set { SetFlag(TFlags.SoundLoop, value); }
        }
        public bool DrawChildrenFirst
        {
            get { return GetFlag(TFlags.DrawChildrenFirst); }
            set { SetFlag(TFlags.DrawChildrenFirst, value); }
        }
        /// <summary>
        /// Read by Dispose, which disposes the image when this flag is set and an image exists.
        /// </summary>
        public bool DisposeImageWhenDestroyed
        {
            get { return GetFlag(TFlags.DisposeImageWhenDestroyed); }
            set { SetFlag(TFlags.DisposeImageWhenDestroyed, value); }
        }
        /// <summary>
        /// Makes this object clip its children. IsCliped, CurrentClipping, ClippingObjectParent and
        /// ContainsPixelInObjectArea look for ancestors that have this set.
        /// </summary>
        public bool Clip
        {
            get { return GetFlag(TFlags.Clip); }
            set { SetFlag(TFlags.Clip, value); }
        }
        public bool Editable
        {
            get { return GetFlag(TFlags.Editable); }
            set { SetFlag(TFlags.Editable, value); }
        }
        public bool DisableEditionInDesigner
        {
            get { return GetFlag(TFlags.DisableEditionInDesigner); }
            set { SetFlag(TFlags.DisableEditionInDesigner, value); }
        }
        public bool TileAligned
        {
            get { return GetFlag(TFlags.TileAligned); }
            set { SetFlag(TFlags.TileAligned, value); }
        }
        [Category("Visuals")]
        public bool PixelAligned
        {
            get { return GetFlag(TFlags.PixelAligned); }
            set { SetFlag(TFlags.PixelAligned, value); }
        }
        [Category("Interaction")]
        public bool MouseClickInteractionEnabled
        {
            get { return GetFlag(TFlags.MouseClickInteractionEnabled); }
            set { SetFlag(TFlags.MouseClickInteractionEnabled, value); }
        }
        [Category("Interaction")]
        public bool KeyboardInteractionEnabled
        {
            get { return GetFlag(TFlags.KeyboardInteractionEnabled); }
            set { SetFlag(TFlags.KeyboardInteractionEnabled, value); }
        }
        [Category("Interaction")]
        public bool MouseDragEnabled
        {
            get { return GetFlag(TFlags.MouseDragEnabled); }
            set { SetFlag(TFlags.MouseDragEnabled, value); }
        }
        [Category("Interaction")]
        public bool AcceptDroppedObjects
        {
            get { return GetFlag(TFlags.AcceptDroppedObjects); }
            set { SetFlag(TFlags.AcceptDroppedObjects, value); }
        }
        [Category("Interaction")]
        public bool ForceRenderToEnd { get; set; }
        [Category("Interaction")]
        public bool MouseWheelInteractionEnabled
        {
            get { return GetFlag(TFlags.MouseWheelInteractionEnabled); }
            set { SetFlag(TFlags.MouseWheelInteractionEnabled, value); }
        }
        [Category("Interaction")]
        public bool GamepadInteractionEnabled
        {
            get { return GetFlag(TFlags.GamepadInteractionEnabled); }
            set { SetFlag(TFlags.GamepadInteractionEnabled, value); }
        }
        /// <summary>
        /// Read by the Scene setter. When the object leaves its scene with this set, it is handed
        /// back to DXPool after the removal callbacks have run.
        /// </summary>
        [Category("Pool")]
        public bool SaveInThePoolWhenRemovedFromScene
        {
            get { return GetFlag(TFlags.SaveInThePoolWhenRemovedFromScene); }
            set { SetFlag(TFlags.SaveInThePoolWhenRemovedFromScene, value); }
        }
        [Browsable(false)]
        internal bool HasAnyChildToDrawBeforeParent
        {
            get { return GetFlag(TFlags.HasAnyChildToDrawBeforeParent); }
            set { SetFlag(TFlags.HasAnyChildToDrawBeforeParent, value); }
        }
        /// <summary>
        /// When set, opacity, brightness, contrast, saturation, hue, blur and the color matrix are
        /// combined with the parent's values. When clear, the object uses only its own values.
        /// </summary>
        [Category("Image")]
        public bool InheritImageAttributes
        {
            get { return GetFlag(TFlags.InheritImageAttributes); }
            set { SetFlag(TFlags.InheritImageAttributes, value); }
        }
        /// <summary>
        /// When clear, IsCliped returns false for this object, and this object's children are
        /// tested against the grandparent's size instead.
        /// </summary>
        public bool CanBeCliped
        {
            get { return GetFlag(TFlags.CanBeCliped); }
            set { SetFlag(TFlags.CanBeCliped, value); }
        }
        #endregion

        #region Properties
        public object TagInternal { get; internal set; }

        public DXShaderEffect ShaderEffect
        {
            get { return _ShaderEffect; }
            set
            {
                if (_ShaderEffect != value)
                    _ShaderEffect = value;
            }
        }
        /// <summary>
        /// View of ShaderEffect typed as a border effect. It returns null when the current effect
        /// is of another type, and setting it replaces whatever effect was there.
        /// </summary>
        public DXShaderEffect_Border Border
        {
            get { return _ShaderEffect as DXShaderEffect_Border; }
            set { ShaderEffect = value; }
        }
        /// <summary>
        /// Alpha mask used by hit tests and by GetImageColor.
        /// </summary>
        public DXImage MaskImage
        {
            get { return _MaskImage; }
            set
            {
                if (_MaskImage != value)
                {
                    _MaskImage = value;
                    // A newly assigned mask is switched to 8-bit alpha GPU storage if it is not
                    // already using it. Reassigning the same mask skips this step.
                    if (_MaskImage != null && _MaskImage.GPUOptimization != DXGPUOptimizationType.To8BitsAlpha)
                        _MaskImage.GPUOptimization = DXGPUOptimizationType.To8BitsAlpha;
                }
            }
        }
        public string Sound
        {
            get { return _Sound; }
            set
            {
                // Empty strings are stored as null, so PlaySound's null check covers both cases.
                _Sound = value;
                if (string.IsNullOrEmpty(_Sound))
                    _Sound = null;
            }
        }
        public DXObject.TBlendMode BlendMode
        {
            get { return _BlendMode; }
            set { _BlendMode = value; }
        }
        [Category("Base")]
        public int GUID
        {
            get { return _GUIDHashCode; }
            set { _GUIDHashCode = value; }
        }
        [Category("Base")]
        public DXObject.TOptimization Optimization
        {
            get { return _Optimization; }
            set { _Optimization = value; }
        }
        /// <summary>
        /// False both when the list was never created and when it is empty.
        /// </summary>
        public bool HasChildren
        {
            get { return _Children != null && _Children.Count > 0; }
        }

        /// <summary>
        /// Adds to the field rather than assigning it, so the caller must zero _IDMaterial first,
        /// as PreComputeMatrixes does. Each setting has its own weight: the mask hash plus 99 per
        /// mask-filter step, 1000 per blend value, 10000 per soft-border value, 100000 per blur
        /// unit, the blur offset as width*1000+height, and whatever the shader effect returns.
        /// Example: no mask, Add blend, TwoPixels border, blur 0.5 and offset (2,3) give 1000 +
        /// 20000 + 50000 + 2003 = 73003.
        /// </summary>
        internal void UpdateIDMaterial()
        {
            if (_MaskImage != null)
            {
                _IDMaterial += _MaskImage._HashCode;
                _IDMaterial += 99 * (byte)_MaskImageFilter;
            }
            _IDMaterial += 1000 * (byte)_BlendMode;
            _IDMaterial += 10000 * (byte)_SoftBorderFilter;
            _IDMaterial += (int)(100000f * _BlurComputedWithParent);

            var blurOffset = _BlurOffsetComputedWithParent;
            _IDMaterial += (int)(blurOffset.Width * 1000f + blurOffset.Height);

            // Read once into a local, so the null check and the call use the same instance.
            var shaderEffect = _ShaderEffect;
            if (shaderEffect != null)
                _IDMaterial += shaderEffect.UpdateIDMaterial(this);
        }
        /// <summary>
        /// Builds a key from the matrix hash plus weighted attributes; for example, opacity 0.5
        /// adds 5000000 and contrast 1 adds 1000. Children compare the result to decide whether to
        /// recompute their product.
        /// </summary>
        private void UpdateIDColorMatrix()
        {
            _IDColorMatrix = DXHelper_Matrix.GetHashValue(_ColorMatrix);
            _IDColorMatrix += (int)(_State._Opacity * 10000000f) + _State._ColorHue.ToArgb() +
                              (int)(100f * _State._Brightness) + (int)_State._HueRotation +
                              (int)(1000f * _State._Contrast) + (int)(10000f * _State._Saturation);
        }

        [ExcludeFromSerialization]
        internal float[][] ColorMatrix
        {
            get
            {
                // During the precompute's geometry step the cached matrix is returned unchanged.
                if (PreComputingWorldMatrix)
                    return _ColorMatrix;

                // Without inheritance, the state's own matrix is used and no ID is recorded.
                if (!InheritImageAttributes)
                {
                    _ColorMatrix = _State.ColorMatrix;
                    return _ColorMatrix;
                }

                if (_Parent != null)
                {
                    // The cached product is reused while three things hold: the parent's color ID
                    // still matches the one seen at the last multiply, this object's own
                    // attributes are unmodified, and a product exists.
                    if (_Parent._IDColorMatrix == _IDParentColorMatrix && !_State.ImageAttributesModified && _ColorMatrix != null)
                        return _ColorMatrix;

                    // Reading _Parent.ColorMatrix refreshes the parent's cache first. A change
                    // anywhere up the chain therefore alters the parent's ID and reaches this
                    // child.
                    _ColorMatrix = DXHelper_Matrix.MatrixProduct(_Parent.ColorMatrix, _State.ColorMatrix, _ColorMatrix, true);
                    UpdateIDColorMatrix();
                    _IDParentColorMatrix = _Parent._IDColorMatrix;
                    return _ColorMatrix;
                }

                // An object without a parent refreshes its matrix only when its attributes changed
                // or nothing is cached yet.
                if (_State.ImageAttributesModified || _ColorMatrix == null)
                {
                    _ColorMatrix = _State.ColorMatrix;
                    UpdateIDColorMatrix();
                }
                return _ColorMatrix;
            }
        }

        [ExcludeFromSerialization]
        [Browsable(false)]
        public DXEntity Entity
        {
            get { return _Entity; }
            set { _Entity = value; }
        }
        /// <summary>
        /// Returns this object's entity or, failing that, the entity of the nearest ancestor that
        /// has one. Returns null when no object in the chain has an entity.
        /// </summary>
        [ExcludeFromSerialization]
        [Browsable(false)]
        public DXEntity EntityOwner
        {
            get
            {
                if (_Entity != null)
                    return _Entity;

                for (var ancestor = _Parent; ancestor != null; ancestor = ancestor._Parent)
                {
                    if (ancestor._Entity != null)
                        return ancestor._Entity;
                }
                return null;
            }
        }
        /// <summary>
        /// Returns the object that carries the entity returned by EntityOwner: this object, or the
        /// nearest ancestor with an entity.
        /// </summary>
        [ExcludeFromSerialization]
        [Browsable(false)]
        public DXObject EntityOwnerMainObject
        {
            get
            {
                if (_Entity != null)
                    return this;

                for (var ancestor = _Parent; ancestor != null; ancestor = ancestor._Parent)
                {
                    if (ancestor._Entity != null)
                        return ancestor;
                }
                return null;
            }
        }

        /// <summary>
        /// Builds a new three-element list on each read, holding the world, inverted-world and
        /// state matrices.
        /// </summary>
        internal List<DXMatrix3> ListOfMatrixes
        {
            get { return new List<DXMatrix3> { _WorldMatrix, _InvertedWorldMatrix, _State._Matrix }; }
        }

        internal void DebugCheckMatrixes()
        {
        }

        /// <summary>
        /// Per-frame cache step. It snapshots the area, decides visibility and rebuilds the world
        /// matrix. It then accumulates blur, derives the pixel bounding box and inverse, and
        /// finally the color matrix and material ID. The resulting fields serve hit tests and
        /// conversions that use precomputed matrices.
        /// </summary>
        internal void PreComputeMatrixes()
        {
            // Taken first for two reasons: HasAreaChanged and Displacement then measure against
            // this frame, and the geometry step uses this snapshot's size even if the area changes
            // in the meantime.
            _LastAreaRendered = _State._Area;
            // An object hidden in its own state stops here, and IsWorldMatrixInitialized and the
            // other caches keep their earlier values.
            if (!_State.Visible)
            {
                PreComputedVisible = false;
                return;
            }

            // Zeroed here because UpdateIDMaterial only adds to it.
            _IDMaterial = 0;
            // Visible also checks the parent chain and clipping, so an object that is visible in
            // its state can still stop here.
            PreComputedVisible = Visible;
            if (!PreComputedVisible)
                return;

            UpdateWorldMatrix();

            // Blur accumulates down the tree. The parent's fields are read directly, so they hold
            // whatever the parent's last precompute left. Example: a parent total of 2 plus an own
            // blur of 1.5 gives 3.5.
            if (_Parent == null || !InheritImageAttributes)
            {
                _BlurComputedWithParent = Blur;
                _BlurOffsetComputedWithParent = BlurOffset;
            }
            else
            {
                _BlurComputedWithParent = _Parent._BlurComputedWithParent + Blur;
                _BlurOffsetComputedWithParent = DXExtensions_Size.Add(_Parent._BlurOffsetComputedWithParent, BlurOffset);
            }

            // Raised around the geometry step, so the WorldMatrix and ColorMatrix getters return
            // their caches instead of recomputing.
            PreComputingWorldMatrix = true;
            PreComputeGeometryMatrixes();
            PreComputingWorldMatrix = false;

            // Off-screen objects under an optimization keep their previous color matrix and
            // material ID.
            if (IsPixelAreaVisible || _Optimization == TOptimization.None)
            {
                _ColorMatrix = ColorMatrix;
                UpdateIDMaterial();
            }

            // Marks the cached matrices as usable by the usePreComputedMatrix conversion paths.
            IsWorldMatrixInitialized = true;
        }

        /// <summary>
        /// Maps a rectangle of the snapshot's size through the world matrix into four screen
        /// corners, optionally snaps or narrows them, and stores their integer bounding box in
        /// _PixelArea. The image-factor code treats the corners as top-left, top-right, bottom-left
        /// and bottom-right.
        /// </summary>
        internal void PreComputeGeometryMatrixes()
        {
            try
            {
                var corners = _InternalPointsObjectAreaToPixelArea4;
                DXMatrix3.M3_TransformRectAtOrigin(_WorldMatrix, _LastAreaRendered.Size, corners);

                // With pixel alignment, each corner is rounded to whole pixels before the bounds
                // are taken.
                if (PixelAligned)
                {
                    for (int i = 0; i < 4; i++)
                        corners[i] = Point.Round(corners[i]);
                }

                // Narrows the quad to the sub-rectangle given by the factor. Corner 0 moves
                // factor.X along the top edge and factor.Y along the side. The other corners are
                // laid out from it using factor.Width and factor.Height of the edge lengths,
                // following the edges' directions.
                if (_State._ImageAreaFactor.HasValue)
                {
                    var factor = _State._ImageAreaFactor.Value;
                    var sideLengths = new PointF(DXExtensions_Point.Distance2To(corners[0], corners[1]),
                                                 DXExtensions_Point.Distance2To(corners[0], corners[2]));
                    var directionX = DXExtensions_Point.Divide(DXExtensions_Point.Minus(corners[1], corners[0]), sideLengths.X);
                    var directionY = DXExtensions_Point.Divide(DXExtensions_Point.Minus(corners[3], corners[1]), sideLengths.Y);

                    corners[0] = DXExtensions_Point.Add(DXExtensions_Point.Add(corners[0], DXExtensions_Point.Multiply(directionX, factor.X * sideLengths.X)),
                                                        DXExtensions_Point.Multiply(directionY, factor.Y * sideLengths.Y));
                    corners[1] = DXExtensions_Point.Add(corners[0], DXExtensions_Point.Multiply(directionX, sideLengths.X * factor.Width));
                    corners[2] = DXExtensions_Point.Add(corners[0], DXExtensions_Point.Multiply(directionY, sideLengths.Y * factor.Height));
                    corners[3] = DXExtensions_Point.Add(corners[2], DXExtensions_Point.Multiply(directionX, sideLengths.X * factor.Width));
                }

                // Axis-aligned bounds of the four corners. For a rotated object these bounds are
                // larger than the object itself.
                float minX = float.MaxValue;
                float minY = float.MaxValue;
                float maxX = float.MinValue;
                float maxY = float.MinValue;
                for (int i = 0; i < 4; i++)
                {
                    var corner = corners[i];
                    if (corner.X < minX) minX = corner.X;
                    if (corner.Y < minY) minY = corner.Y;
                    if (corner.X > maxX) maxX = corner.X;
                    if (corner.Y > maxY) maxY = corner.Y;
                }

                // The casts truncate toward zero: corners spanning x from 10.7 to 50.2 give X 10
                // and Width 39.
                _PixelArea.X = (int)minX;
                _PixelArea.Y = (int)minY;
                _PixelArea.Width = (int)(maxX - minX);
                _PixelArea.Height = (int)(maxY - minY);

                // Compared against the window area, not the screen area.
                IsPixelAreaVisible = DXScene.WindowArea.IntersectsWith(_PixelArea);
                // With an optimization active, an off-screen object keeps its previous inverse.
                if (IsPixelAreaVisible || _Optimization == TOptimization.None)
                    DXMatrix3.M3_Invert(_WorldMatrix, _InvertedWorldMatrix);
            }
            catch (Exception) when (!DXGame.IsDebuggerAttached)
            {
                // Without a debugger, any failure here just marks the object as off screen. With a
                // debugger attached, the exception propagates.
                IsPixelAreaVisible = false;
            }
        }

        /// <summary>
        /// Falls back to the parent's mode, recursively, and to PixelImage at the root.
        /// </summary>
        [Category("Interaction")]
        public DXObject.TPixelVisibilityMode PixelVisibilityMode
        {
            get
            {
                if (_PixelVisibilityMode.HasValue)
                    return _PixelVisibilityMode.Value;
                if (_Parent != null)
                    return _Parent.PixelVisibilityMode;
                return TPixelVisibilityMode.PixelImage;
            }
            set { _PixelVisibilityMode = value; }
        }

        /// <summary>
        /// Creates the list on first read, so reading it leaves an empty list behind while
        /// HasChildren stays false.
        /// </summary>
        internal List<DXObject> ChildrenList
        {
            get
            {
                if (_Children == null)
                    _Children = new List<DXObject>();
                return _Children;
            }
            set { _Children = value; }
        }

        /// <summary>
        /// Writes _WorldMatrix according to the state's area style. Parent-relative styles start
        /// from the parent's WorldMatrix getter. Outside precompute and previous-frame mode that
        /// getter recomputes the whole chain, so each call costs one rebuild per ancestor.
        /// </summary>
        private void UpdateWorldMatrix()
        {
            // A root copies its state matrix, and only when the geometry has changed; the area
            // style is ignored.
            if (_Parent == null)
            {
                if (_State.ModifiedGeometry)
                    DXMatrix3.M3_Copy(_WorldMatrix, _State.Matrix);
                return;
            }

            switch (_State.AreaStyle)
            {
                // Full nesting: the parent's transform, including rotation, scaling and shear, is
                // combined with the state's matrix.
                case DXObjectState.TAreaStyle.AreaInParentCoordinates:
                    DXMatrix3.M3_MultiplPrepend(_Parent.WorldMatrix, _State.Matrix, _WorldMatrix);
                    return;

                case DXObjectState.TAreaStyle.CenterInParentCoordinates_SizeInPixels:
                    {
                        // Keeps only the parent's mapping of the center point. After translating
                        // to the center, C1 and C2 are read and used below as the center's screen
                        // offset. The matrix is then rebuilt from scratch, so the parent's
                        // rotation and scaling do not reach the child.
                        DXMatrix3.M3_Copy(_WorldMatrix, Parent.WorldMatrix);
                        DXMatrix3.M3_Translate(_WorldMatrix, CenterX, CenterY);
                        float offsetX = _WorldMatrix.C1;
                        float offsetY = _WorldMatrix.C2;
                        DXMatrix3.M3_Reset(_WorldMatrix);
                        DXMatrix3.M3_Scale(_WorldMatrix, ScalingX, ScalingY);
                        // Dividing by the scaling cancels the scale that is later applied to this
                        // translation. Example: center lands at (400,300), scaling 2, size 100x50.
                        // The translation is (150,125); scaled by 2, it puts the top-left at
                        // (300,250) and the center at (400,300).
                        DXMatrix3.M3_Translate(_WorldMatrix, offsetX / ScalingX - Width / 2f, offsetY / ScalingY - Height / 2f);
                        return;
                    }

                // Same as the center variant, except the parent maps the top-left corner and no
                // half-size offset is subtracted.
                case DXObjectState.TAreaStyle.LocationInParentCoordinates_SizeInPixels:
                    {
                        DXMatrix3.M3_Copy(_WorldMatrix, Parent.WorldMatrix);
                        DXMatrix3.M3_Translate(_WorldMatrix, X, Y);
                        float offsetX = _WorldMatrix.C1;
                        float offsetY = _WorldMatrix.C2;
                        DXMatrix3.M3_Reset(_WorldMatrix);
                        DXMatrix3.M3_Scale(_WorldMatrix, ScalingX, ScalingY);
                        DXMatrix3.M3_Translate(_WorldMatrix, offsetX / ScalingX, offsetY / ScalingY);
                        return;
                    }

                // Ignores the parent. X, Y, Width and Height are fractions of
                // DXScene.ScreenVirtualSize laid over DXScene.ScreenArea. The scale is the
                // on-screen size over the object size, times the state scaling, and the
                // translations around it center that scale on the object.
                case DXObjectState.TAreaStyle.AreaInVirtualScreenUnits:
                    {
                        var screenArea = DXHelper_Rectangle.FromTopLeft(DXScene.ScreenArea,
                                                                        X / DXScene.ScreenVirtualSize.Width,
                                                                        Y / DXScene.ScreenVirtualSize.Height,
                                                                        Width / DXScene.ScreenVirtualSize.Width,
                                                                        Height / DXScene.ScreenVirtualSize.Height);
                        // Example: a screen area half the virtual size gives a base scale of 0.5
                        // per axis before the state scaling is applied.
                        var scale = new SizeF(screenArea.Width / Width, screenArea.Height / Height);
                        scale.Width *= _State.ScalingX;
                        scale.Height *= _State.ScalingY;
                        DXMatrix3.M3_Reset(_WorldMatrix);
                        DXMatrix3.M3_Translate(_WorldMatrix, -Width / 2f, -Height / 2f);
                        DXMatrix3.M3_Scale(_WorldMatrix, scale.Width, scale.Height);
                        DXMatrix3.M3_Translate(_WorldMatrix, (X + Width / 2f) / _State.ScalingX, (Y + Height / 2f) / _State.ScalingY);
                        float correctionX = (Width - Width * scale.Width) / 2f / scale.Width;
                        float correctionY = (Height - Height * scale.Height) / 2f / scale.Height;
                        DXMatrix3.M3_Translate(_WorldMatrix, correctionX, correctionY);
                        return;
                    }

                case DXObjectState.TAreaStyle.CenterInParentCoordinates_SizeInVirtualScreenUnits:
                    {
                        DXMatrix3.M3_Copy(_WorldMatrix, Parent.WorldMatrix);
                        DXMatrix3.M3_Translate(_WorldMatrix, CenterX, CenterY);
                        float offsetX = _WorldMatrix.C1;
                        float offsetY = _WorldMatrix.C2;
                        DXMatrix3.M3_Reset(_WorldMatrix);
                        // Virtual-to-screen ratio times the state scaling. For example, a
                        // 1280-pixel-wide screen area over a 1920 virtual width with scaling 1
                        // gives 0.667.
                        float scaleX = ScalingX * DXScene.ScreenArea.Width / DXScene.ScreenVirtualSize.Width;
                        float scaleY = ScalingY * DXScene.ScreenArea.Height / DXScene.ScreenVirtualSize.Height;
                        DXMatrix3.M3_Scale(_WorldMatrix, scaleX, scaleY);
                        DXMatrix3.M3_Translate(_WorldMatrix, offsetX / scaleX - Width / 2f, offsetY / scaleY - Height / 2f);
                        return;
                    }

                case DXObjectState.TAreaStyle.LocationInParentCoordinates_SizeInVirtualScreenUnits:
                    {
                        DXMatrix3.M3_Copy(_WorldMatrix, Parent.WorldMatrix);
                        DXMatrix3.M3_Translate(_WorldMatrix, X, Y);
                        float offsetX = _WorldMatrix.C1;
                        float offsetY = _WorldMatrix.C2;
                        DXMatrix3.M3_Reset(_WorldMatrix);
                        float scaleX = ScalingX * DXScene.ScreenArea.Width / DXScene.ScreenVirtualSize.Width;
                        float scaleY = ScalingY * DXScene.ScreenArea.Height / DXScene.ScreenVirtualSize.Height;
                        DXMatrix3.M3_Scale(_WorldMatrix, scaleX, scaleY);
                        DXMatrix3.M3_Translate(_WorldMatrix, offsetX / scaleX, offsetY / scaleY);
                        return;
                    }

                // Like the virtual-units case, but with per-mille coordinates: 1000 spans the
                // whole screen area, so X 500 starts halfway across. The state scaling is not
                // applied in this case.
                case DXObjectState.TAreaStyle.AreaInScreenPercentaje:
                    {
                        var screenArea = DXHelper_Rectangle.FromTopLeft(DXScene.ScreenArea, X / 1000f, Y / 1000f, Width / 1000f, Height / 1000f);
                        var scale = new SizeF(screenArea.Width / Width, screenArea.Height / Height);
                        DXMatrix3.M3_Reset(_WorldMatrix);
                        DXMatrix3.M3_Translate(_WorldMatrix, -Width / 2f, -Height / 2f);
                        DXMatrix3.M3_Scale(_WorldMatrix, scale.Width, scale.Height);
                        DXMatrix3.M3_Translate(_WorldMatrix, X + Width / 2f, Y + Height / 2f);
                        float correctionX = (Width - Width * scale.Width) / 2f / scale.Width;
                        float correctionY = (Height - Height * scale.Height) / 2f / scale.Height;
                        DXMatrix3.M3_Translate(_WorldMatrix, correctionX, correctionY);
                        return;
                    }

                // Pixel placement that ignores the parent. The object is scaled about its center,
                // then the center is moved to (X + Width/2, Y + Height/2). Example: area
                // (10,20,100,50) with scaling 2 spans x from -40 to 160 and y from -5 to 95.
                case DXObjectState.TAreaStyle.AreaInPixels:
                    DXMatrix3.M3_Reset(_WorldMatrix);
                    DXMatrix3.M3_Translate(_WorldMatrix, -Width / 2f, -Height / 2f);
                    DXMatrix3.M3_Scale(_WorldMatrix, ScalingX, ScalingY);
                    DXMatrix3.M3_Translate(_WorldMatrix, X + Width / 2f, Y + Height / 2f);
                    return;

                // Unknown styles leave _WorldMatrix as it was.
                default:
                    return;
            }
        }

        /// <summary>
        /// Recomputes through UpdateWorldMatrix on every read, except while the precompute step is
        /// running or the scene is in previous-frame mode; then the cached field is returned.
        /// </summary>
        [ExcludeFromSerialization]
        public DXMatrix3 WorldMatrix
        {
            get
            {
                if (!PreComputingWorldMatrix && !DXScene.UsePreviousFrameForComputing)
                    UpdateWorldMatrix();
                return _WorldMatrix;
            }
        }
        /// <summary>
        /// In previous-frame mode, returns the cached inverse. Otherwise it inverts a freshly
        /// recomputed world matrix into the cached field, refreshing the cache as a side effect.
        /// </summary>
        [ExcludeFromSerialization]
        public DXMatrix3 InvertedWorldMatrix
        {
            get
            {
                if (DXScene.UsePreviousFrameForComputing)
                    return _InvertedWorldMatrix;

                DXMatrix3.M3_Invert(WorldMatrix, _InvertedWorldMatrix);
                return _InvertedWorldMatrix;
            }
        }
        [Category("Base")]
        public string ID
        {
            get { return _ID; }
            set { _ID = value; }
        }
        [ExcludeFromSerialization]
        public DXObject Parent
        {
            get { return _Parent; }
            internal set { _Parent = value; }
        }
        /// <summary>
        /// Setting a scene fires the add and remove callbacks for this object only;
        /// SetSceneRecursive and SetSceneToNullRecursive walk the children.
        /// </summary>
        [ExcludeFromSerialization]
        public DXScene Scene
        {
            get { return _Scene; }
            internal set
            {
                if (_Scene == value)
                    return;

                // Removal order matters. The callbacks and the sound stop run while Scene still
                // returns the old scene. The scene then drops its event links, and only after that
                // is the field cleared and the entity told.
                if (value == null)
                {
                    OnSceneRemoved();
                    Scene.RemoveObjectEvents(this);
                    _Scene = null;
                    if (Entity != null)
                        Entity.SceneChanged(_Scene);

                    // Returned to the pool last, after every notification has seen the object.
                    if (SaveInThePoolWhenRemovedFromScene)
                        DXPool.Free(this);
                }
                else
                {
                    // Assigned before OnSceneAdded so that a 3D sound can read the scene's root
                    // object.
                    _Scene = value;
                    OnSceneAdded();

                    // Every child is treated as visible again until the next frame decides
                    // otherwise.
                    if (_VisibleChildren != null)
                        _VisibleChildren.Clear();

                    if (_Children != null && _Children.Count > 0)
                    {
                        if (_VisibleChildren == null)
                            _VisibleChildren = new List<DXObject>(_Children.Count);
                        _VisibleChildren.AddRange(_Children);
                    }

                    if (Entity != null)
                        Entity.SceneChanged(_Scene);
                }
            }
        }
        /// <summary>
        /// Handlers attached to TagNeeded take precedence over the stored value. With several
        /// handlers, the last one's result is returned, as with any multicast delegate.
        /// </summary>
        public virtual object Tag
        {
            get
            {
                if (TagNeeded != null)
                    return TagNeeded(this);
                return _Tag;
            }
            set { _Tag = value; }
        }

        /// <summary>
        /// Removes this object and its descendants from the scene's object list, parent first,
        /// firing scene-removed callbacks on each.
        /// </summary>
        internal void SetSceneToNullRecursive()
        {
            var scene = _Scene;
            if (scene == null)
                return;

            scene.CheckNotRenderingObjects();
            scene._Objects.Remove(this);
            Scene = null;

            if (_Children != null)
            {
                foreach (var child in _Children)
                {
                    if (child != null)
                        child.SetSceneToNullRecursive();
                }
            }
        }

        /// <summary>
        /// Replacing the state marks both geometry and image attributes as modified, so the next
        /// precompute rebuilds the matrix and the color matrix from it.
        /// </summary>
        public DXObjectState State
        {
            get { return _State; }
            set
            {
                if (_State == value)
                    return;

                _State = value;
                _State.ModifiedGeometry = true;
                _State.ImageAttributesModified = true;
            }
        }
        /// <summary>
        /// Tests for a running animation without creating one, unlike reading Animation.
        /// </summary>
        public bool IsAnimating
        {
            get { return _Animation != null && _Animation.Animating; }
        }
        /// <summary>
        /// Reading this rents a DXAnimation from DXPool when none is set. OnPoolFree returns it to
        /// the pool.
        /// </summary>
        public DXAnimation Animation
        {
            get
            {
                if (_Animation == null)
                    _Animation = DXPool.New<DXAnimation>();
                return _Animation;
            }
            set { _Animation = value; }
        }
        /// <summary>
        /// A null cursor inherits the nearest ancestor's cursor.
        /// </summary>
        [ExcludeFromSerialization]
        public virtual object Cursor
        {
            get
            {
                if (_Cursor == null && _Parent != null)
                    return _Parent.Cursor;
                return _Cursor;
            }
            set { _Cursor = value; }
        }

        /// <summary>
        /// Returns the live child list when there is one, otherwise a new empty list. The list is
        /// kept sorted by Z, so it enumerates in that order; do not add or remove children while
        /// enumerating it.
        /// </summary>
        public IEnumerable<DXObject> Children
        {
            get
            {
                if (HasChildren)
                    return _Children;
                return new List<DXObject>();
            }
        }
        public IEnumerable<DXObject> ChildrenOrderedZAscending
        {
            get { return ChildrenList; }
        }
        /// <summary>
        /// Returns a reversed copy, so it may be enumerated while children change. Reading it
        /// creates the child list if none exists.
        /// </summary>
        public IEnumerable<DXObject> ChildrenOrderedZDescending
        {
            get
            {
                var list = ChildrenList.ToList();
                list.Reverse();
                return list;
            }
        }
        /// <summary>
        /// Deferred Union chain: all direct children come first, then each child's descendants in
        /// turn, with duplicates dropped. Example: A with children B (child C) and D (child E)
        /// yields B, D, C, E.
        /// </summary>
        public IEnumerable<DXObject> DescendantsZAscending
        {
            get
            {
                IEnumerable<DXObject> result = Children;
                foreach (var child in result)
                    result = result.Union(child.DescendantsZAscending);
                return result;
            }
        }
        /// <summary>
        /// Walks the same tree in the other direction, placing each child's descendants ahead of
        /// the reversed direct children. For A above it yields C, E, D, B.
        /// </summary>
        public IEnumerable<DXObject> DescendantsZDescending
        {
            get
            {
                IEnumerable<DXObject> result = Children.Reverse();
                foreach (var child in result)
                    result = child.DescendantsZDescending.Union(result);
                return result;
            }
        }
        /// <summary>
        /// Nearest parent first, root last; empty for a root.
        /// </summary>
        public IEnumerable<DXObject> Ascendants
        {
            get
            {
                var result = new List<DXObject>();
                var current = this;
                while (current._Parent != null)
                {
                    result.Add(current._Parent);
                    current = current._Parent;
                }
                return result;
            }
        }
        /// <summary>
        /// Screen rectangle this object is drawn into, built from the cached pixel areas of
        /// ancestors that have Clip set. Null when no ancestor clips.
        /// </summary>
        public Rectangle? CurrentClipping
        {
            get
            {
                if (_Parent == null)
                    return null;

                // A non-clipping parent passes its own clipping through unchanged.
                if (!_Parent.Clip)
                    return _Parent.CurrentClipping;

                var area = DXHelper_Rectangle.Round(_Parent._PixelArea);
                // The area is shifted by the screen area's origin, then any part left of or above
                // 0 is cut off. Example: a parent pixel area of (-20,10,100,50) at origin (0,0)
                // becomes (0,10,80,50).
                area.X += DXScene.ScreenArea.X;
                area.Y += DXScene.ScreenArea.Y;
                if (area.X < 0)
                {
                    area.Width += area.X;
                    area.X = 0;
                }
                if (area.Y < 0)
                {
                    area.Height += area.Y;
                    area.Y = 0;
                }
                // A rectangle cut down to nothing falls back to the ancestors' clipping.
                if (area.Width <= 0 || area.Height <= 0)
                    return _Parent.CurrentClipping;

                // Nested clips intersect. Rectangle.Intersect leaves an empty rectangle when they
                // do not overlap.
                var parentClipping = _Parent.CurrentClipping;
                if (!parentClipping.HasValue)
                    return area;

                var clipping = parentClipping.Value;
                clipping.Intersect(area);
                return clipping;
            }
        }
        [ExcludeFromSerialization]
        public RectangleF LastAreaRendered
        {
            get { return _LastAreaRendered; }
            set { _LastAreaRendered = value; }
        }
        /// <summary>
        /// Compares the current area with the snapshot taken at the last precompute.
        /// </summary>
        [ExcludeFromSerialization]
        public bool HasAreaChanged
        {
            get { return _LastAreaRendered != _State._Area; }
        }
        [ExcludeFromSerialization]
        public bool HasSizeChanged
        {
            get { return _LastAreaRendered.Size != _State._Area.Size; }
        }
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public RectangleF Area
        {
            get { return _State.Area; }
            set { _State.Area = value; }
        }
        /// <summary>
        /// The object's own coordinate frame: origin at its top-left corner, size taken from the
        /// state.
        /// </summary>
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public RectangleF InnerArea
        {
            get { return new RectangleF(0f, 0f, _State.Width, _State.Height); }
        }
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public PointF InnerCenter
        {
            get
            {
                var area = InnerArea;
                return new PointF(area.Width / 2f, area.Height / 2f);
            }
        }
        /// <summary>
        /// Keeps the parent's _Children sorted by Z by moving only this object. It finds its own
        /// slot; if a neighbor would then be out of order, it shifts the siblings between the old
        /// and new positions by one and drops itself into the gap.
        /// </summary>
        [Category("Base")]
        public int Z
        {
            get { return _Z; }
            set
            {
                if (_Z == value)
                    return;

                // Values are capped at int.MaxValue - 10.
                value = Math.Min(value, int.MaxValue - 10);
                if (_Parent == null)
                {
                    _Z = value;
                    return;
                }

                var siblings = _Parent._Children;
                int count = siblings.Count;
                // BinarySearch compares the old Z (CompareTo compares _Z), so it lands somewhere
                // in the run of equal-Z siblings. Its result, passed through DXMath.Limit with 0
                // and count - 1, is only a starting guess. The loop below then widens outward one
                // index per step until it meets this object.
                int index = DXMath.Limit(0, siblings.BinarySearch(this), count - 1);
                if (siblings[index] != this)
                {
                    int offset = 1;
                    while (true)
                    {
                        if (index + offset < count && siblings[index + offset] == this)
                        {
                            index += offset;
                            break;
                        }
                        if (index - offset >= 0 && siblings[index - offset] == this)
                        {
                            index -= offset;
                            break;
                        }
                        offset++;
                    }
                }

                // If the neighbors still bracket the new value, the order holds and no move is
                // needed.
                if ((index == 0 || siblings[index - 1]._Z <= value) &&
                    (index == count - 1 || siblings[index + 1]._Z >= value))
                {
                    _Z = value;
                    return;
                }

                int oldZ = _Z;
                _Z = value;
                // Moving up, the siblings after this one shift left until one with a larger Z
                // appears. Example: with Zs [1,3,5,7], raising the 3 to 6 shifts the 5 into slot 1
                // and puts the object in slot 2, giving [1,5,6,7]. If no sibling is larger, the
                // object lands in the last slot.
                if (value > oldZ)
                {
                    for (int i = index + 1; i < count; i++)
                    {
                        if (siblings[i]._Z > value)
                        {
                            siblings[i - 1] = this;
                            return;
                        }
                        siblings[i - 1] = siblings[i];
                        if (i == count - 1)
                            siblings[i] = this;
                    }
                    return;
                }

                // Moving down mirrors this. Earlier siblings shift right until one with a smaller
                // Z appears, and the object takes the slot after it, or slot 0.
                for (int i = index - 1; i >= 0; i--)
                {
                    if (siblings[i]._Z < value)
                    {
                        siblings[i + 1] = this;
                        return;
                    }
                    siblings[i + 1] = siblings[i];
                    if (i == 0)
                        siblings[i] = this;
                }
            }
        }
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public float Angle
        {
            get { return _State.Angle; }
            set { _State.Angle = value; }
        }
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public SizeF Shear
        {
            get { return _State.Shear; }
            set { _State.Shear = value; }
        }
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public SizeF Scaling
        {
            get { return _State.Scaling; }
            set { _State.Scaling = value; }
        }
        /// <summary>
        /// Walks up the parents: a hidden state, a hidden ancestor or being clipped makes it false.
        /// In previous-frame mode the precomputed answer is returned instead.
        /// </summary>
        [ExcludeFromSerialization]
        [Category("Base")]
        public bool Visible
        {
            get
            {
                if (DXScene.UsePreviousFrameForComputing)
                    return PreComputedVisible;
                if (!_State.Visible)
                    return false;
                if (_Parent == null)
                    return true;
                if (!_Parent.Visible)
                    return false;
                if (IsCliped)
                    return false;
                return true;
            }
            set { _State.Visible = value; }
        }
        /// <summary>
        /// True when any ancestor has Clip set.
        /// </summary>
        [ExcludeFromSerialization]
        public bool HasParentClip
        {
            get
            {
                if (_Parent == null)
                    return false;
                return _Parent.Clip || _Parent.HasParentClip;
            }
        }
        /// <summary>
        /// Checks only against the direct parent, or against the grandparent through a
        /// non-clippable parent, in their coordinates.
        /// </summary>
        [ExcludeFromSerialization]
        public bool IsCliped
        {
            get
            {
                if (!CanBeCliped)
                    return false;

                if (_Parent != null && _Parent.Clip)
                {
                    // When scaled, the scaled area must intersect the parent's inner rectangle.
                    if (_State.ScalingXY != 1f)
                        return !_Parent.InnerArea.IntersectsWith(DXExtensions_Rectangle.Scale(_State._Area, _State.ScalingX, _State.ScalingY, true));

                    // When unscaled, the object is clipped only when it lies wholly outside the
                    // parent's bounds. With a parent height of 100, a child with Y 120 is clipped
                    // and one with Y 90 is not.
                    return _State.Bottom < 0f || _State.Y > _Parent.State.Height ||
                           _State.Right < 0f || _State.X > _Parent.State.Width;
                }

                // When the parent is not clippable, the child is offset by the parent's position
                // and tested against the grandparent's size, whether or not the grandparent clips.
                return _Parent != null && !_Parent.CanBeCliped && _Parent._Parent != null &&
                       (_State.Bottom + _Parent.Y < 0f || _State.Y + _Parent.Y > _Parent._Parent.State.Height ||
                        _State.Right + _Parent.X < 0f || _State.X + _Parent.X > _Parent._Parent.State.Width);
            }
        }
        /// <summary>
        /// The inner area intersected with the nearest clipping ancestor's inner area, mapped into
        /// this object's frame. The whole inner area when no ancestor clips.
        /// </summary>
        [ExcludeFromSerialization]
        public RectangleF NonClippedInnerArea
        {
            get
            {
                var clippingParent = ClippingObjectParent;
                if (clippingParent == null)
                    return InnerArea;

                var area = InnerArea;
                area.Intersect(ObjectAreaToObjectArea(clippingParent, clippingParent.InnerArea, false));
                return area;
            }
        }
        [ExcludeFromSerialization]
        public DXObject ClippingObjectParent
        {
            get { return Ascendants.FirstOrDefault(o => o.Clip); }
        }
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public float X
        {
            get { return _State.Area.X; }
            set { _State.X = value; }
        }
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public float Y
        {
            get { return _State.Y; }
            set { _State.Y = value; }
        }
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public float Width
        {
            get { return _State.Width; }
            set { _State.Width = value; }
        }
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public float Height
        {
            get { return _State.Height; }
            set { _State.Height = value; }
        }
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public float Left
        {
            get { return _State.X; }
            set { _State.X = value; }
        }
        /// <summary>
        /// Setting Right keeps the width and moves X: Right 300 with width 100 sets X to 200.
        /// </summary>
        [Category("Geometry")]
        public float Right
        {
            get { return _State.Area.Right; }
            set { _State.X = value - _State.Area.Width; }
        }
        [Category("Geometry")]
        public float Top
        {
            get { return _State.Area.Y; }
            set { _State.Y = value; }
        }
        /// <summary>
        /// Likewise, setting Bottom moves Y: Bottom 300 with height 50 sets Y to 250.
        /// </summary>
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public float Bottom
        {
            get { return _State.Area.Bottom; }
            set { _State.Y = value - _State.Area.Height; }
        }
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public PointF TopLeft
        {
            get { return new PointF(_State.X, _State.Y); }
            set
            {
                _State.X = value.X;
                _State.Y = value.Y;
            }
        }
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public PointF TopCenter
        {
            get { return new PointF(CenterX, _State.Y); }
            set
            {
                CenterX = value.X;
                _State.Y = value.Y;
            }
        }
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public PointF TopRight
        {
            get { return new PointF(Right, _State.Y); }
            set
            {
                Right = value.X;
                _State.Y = value.Y;
            }
        }
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public PointF MiddleLeft
        {
            get { return new PointF(_State.X, CenterY); }
            set
            {
                _State.X = value.X;
                CenterY = value.Y;
            }
        }
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public PointF MiddleCenter
        {
            get { return Center; }
            set { Center = value; }
        }
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public PointF MiddleRight
        {
            get { return new PointF(Right, CenterY); }
            set
            {
                Right = value.X;
                CenterY = value.Y;
            }
        }
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public PointF BottomLeft
        {
            get { return new PointF(_State._Area.X, Bottom); }
            set
            {
                _State.X = value.X;
                _State.Y = value.Y - _State._Area.Height;
            }
        }
        /// <summary>
        /// Places the midpoint of the bottom edge: (100,200) with size 40x30 sets X to 80 and Y to
        /// 170.
        /// </summary>
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public PointF BottomCenter
        {
            get { return new PointF(CenterX, Bottom); }
            set
            {
                _State.X = value.X - _State._Area.Width / 2f;
                _State.Y = value.Y - _State._Area.Height;
            }
        }
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public PointF BottomRight
        {
            get { return new PointF(Right, Bottom); }
            set
            {
                _State.X = value.X - _State._Area.Width;
                _State.Y = value.Y - _State._Area.Height;
            }
        }
        [ExcludeFromSerialization]
        [Browsable(false)]
        [Category("Geometry")]
        public PointF InnerTopLeft
        {
            get { return new PointF(0f, 0f); }
        }
        [ExcludeFromSerialization]
        [Browsable(false)]
        [Category("Geometry")]
        public PointF InnerTopCenter
        {
            get { return new PointF(Width / 2f, 0f); }
        }
        [ExcludeFromSerialization]
        [Browsable(false)]
        [Category("Geometry")]
        public PointF InnerTopRight
        {
            get { return new PointF(Width, 0f); }
        }
        [ExcludeFromSerialization]
        [Browsable(false)]
        [Category("Geometry")]
        public PointF InnerMiddleLeft
        {
            get { return new PointF(0f, Height / 2f); }
        }
        [ExcludeFromSerialization]
        [Browsable(false)]
        [Category("Geometry")]
        public PointF InnerMiddleCenter
        {
            get { return new PointF(Width / 2f, Height / 2f); }
        }
        [ExcludeFromSerialization]
        [Browsable(false)]
        [Category("Geometry")]
        public PointF InnerMiddleRight
        {
            get { return new PointF(Width, Height / 2f); }
        }
        [ExcludeFromSerialization]
        [Browsable(false)]
        [Category("Geometry")]
        public PointF InnerBottomLeft
        {
            get { return new PointF(0f, Height); }
        }
        [ExcludeFromSerialization]
        [Browsable(false)]
        [Category("Geometry")]
        public PointF InnerBottomCenter
        {
            get { return new PointF(Width / 2f, Height); }
        }
        [ExcludeFromSerialization]
        [Browsable(false)]
        [Category("Geometry")]
        public PointF InnerBottomRight
        {
            get { return new PointF(Width, Height); }
        }
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public PointF Location
        {
            get { return _State.Location; }
            set { _State.Location = value; }
        }
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public SizeF Size
        {
            get { return _State.Size; }
            set { _State.Size = value; }
        }
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public PointF Center
        {
            get { return _State.Center; }
            set { _State.Center = value; }
        }
        /// <summary>
        /// Each center setter builds a new center from the other coordinate, so the object moves
        /// while its width and height are kept.
        /// </summary>
        [ExcludeFromSerialization]
        [Browsable(false)]
        [Category("Geometry")]
        public float CenterX
        {
            get { return _State.Center.X; }
            set { _State.Center = new PointF(value, CenterY); }
        }
        [ExcludeFromSerialization]
        [Browsable(false)]
        [Category("Geometry")]
        public float CenterY
        {
            get { return _State.Center.Y; }
            set { _State.Center = new PointF(CenterX, value); }
        }
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public float ScalingXY
        {
            get { return _State.ScalingXY; }
            set { _State.ScalingXY = value; }
        }
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public float ScalingX
        {
            get { return _State.ScalingX; }
            set { _State.ScalingX = value; }
        }
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public float ScalingY
        {
            get { return _State.ScalingY; }
            set { _State.ScalingY = value; }
        }
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public float ShearX
        {
            get { return _State.ShearX; }
            set { _State.ShearX = value; }
        }
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public float ShearY
        {
            get { return _State.ShearY; }
            set { _State.ShearY = value; }
        }
        /// <summary>
        /// Setting this scales both sides while keeping the aspect ratio. The height is rescaled
        /// first, using the old width. Example: 200x100 set to 50 becomes 50x25. If either side is
        /// zero, the object becomes a square of the given value.
        /// </summary>
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public float MaxDimension
        {
            get { return Math.Max(Width, Height); }
            set
            {
                if (Width == 0f || Height == 0f)
                {
                    Height = value;
                    Width = value;
                    return;
                }
                if (Width > Height)
                {
                    Height *= value / Width;
                    Width = value;
                    return;
                }
                Width *= value / Height;
                Height = value;
            }
        }
        /// <summary>
        /// Sets the shorter side, keeping the ratio: 200x100 set to 50 becomes 100x50. Equal sides
        /// take the second branch and become value x value.
        /// </summary>
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public float MinDimension
        {
            get { return Math.Min(Width, Height); }
            set
            {
                if (Width == 0f || Height == 0f)
                {
                    Height = value;
                    Width = value;
                    return;
                }
                if (Width < Height)
                {
                    Height *= value / Width;
                    Width = value;
                    return;
                }
                Width *= value / Height;
                Height = value;
            }
        }
        /// <summary>
        /// Total horizontal scale. A root uses its own scaling. Virtual-unit styles multiply their
        /// own scaling by DXScene.ScreenVirtualRatio, and pixel styles use their own scaling alone.
        /// Any other style multiplies by the parent's world scaling. Example: scaling 2 under a
        /// parent at 1.5 with AreaInParentCoordinates gives 3.
        /// </summary>
        [Category("Geometry")]
        public float WorldScalingX
        {
            get
            {
                if (_Parent == null)
                    return _State.ScalingX;

                var areaStyle = _State._AreaStyle;
                if (areaStyle == DXObjectState.TAreaStyle.AreaInVirtualScreenUnits ||
                    areaStyle == DXObjectState.TAreaStyle.CenterInParentCoordinates_SizeInVirtualScreenUnits ||
                    areaStyle == DXObjectState.TAreaStyle.LocationInParentCoordinates_SizeInVirtualScreenUnits)
                    return _State.ScalingX * DXScene.ScreenVirtualRatio;

                if (areaStyle == DXObjectState.TAreaStyle.AreaInPixels ||
                    areaStyle == DXObjectState.TAreaStyle.CenterInParentCoordinates_SizeInPixels ||
                    areaStyle == DXObjectState.TAreaStyle.LocationInParentCoordinates_SizeInPixels)
                    return _State.ScalingX;

                return _State.ScalingX * _Parent.WorldScalingX;
            }
        }
        /// <summary>
        /// Same rules, applied to the vertical axis.
        /// </summary>
        [Category("Geometry")]
        public float WorldScalingY
        {
            get
            {
                if (_Parent == null)
                    return _State.ScalingY;

                var areaStyle = _State._AreaStyle;
                if (areaStyle == DXObjectState.TAreaStyle.AreaInVirtualScreenUnits ||
                    areaStyle == DXObjectState.TAreaStyle.CenterInParentCoordinates_SizeInVirtualScreenUnits ||
                    areaStyle == DXObjectState.TAreaStyle.LocationInParentCoordinates_SizeInVirtualScreenUnits)
                    return _State.ScalingY * DXScene.ScreenVirtualRatio;

                if (areaStyle == DXObjectState.TAreaStyle.AreaInPixels ||
                    areaStyle == DXObjectState.TAreaStyle.CenterInParentCoordinates_SizeInPixels ||
                    areaStyle == DXObjectState.TAreaStyle.LocationInParentCoordinates_SizeInPixels)
                    return _State.ScalingY;

                return _State.ScalingY * _Parent.WorldScalingY;
            }
        }
        /// <summary>
        /// Inclination from the center recorded at the last precompute to the current center.
        /// </summary>
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public SizeF Direction
        {
            get
            {
                var previousCenter = DXHelper_Rectangle.GetCenter(_LastAreaRendered);
                var currentCenter = Center;
                return DXHelper_Point.Inclination(previousCenter, currentCenter);
            }
        }
        /// <summary>
        /// Movement of the center since the last precompute: moving from (100,100) to (110,95)
        /// gives (10,-5).
        /// </summary>
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public SizeF Displacement
        {
            get
            {
                var previousCenter = DXHelper_Rectangle.GetCenter(_LastAreaRendered);
                var currentCenter = Center;
                return new SizeF(currentCenter.X - previousCenter.X, currentCenter.Y - previousCenter.Y);
            }
        }
        /// <summary>
        /// Displacement divided by the current size: a 10-unit move of a 50-wide object gives 0.2.
        /// </summary>
        [ExcludeFromSerialization]
        [Category("Geometry")]
        public SizeF DisplacementRelative
        {
            get
            {
                var previousCenter = DXHelper_Rectangle.GetCenter(_LastAreaRendered);
                var currentCenter = Center;
                return new SizeF((currentCenter.X - previousCenter.X) / Width, (currentCenter.Y - previousCenter.Y) / Height);
            }
        }
        /// <summary>
        /// Mouse position in this object's frame, computed through a freshly recomputed inverse
        /// matrix.
        /// </summary>
        public PointF MousePosition
        {
            get { return PixelPointToObjectPoint(DXMouseState.Current.Position, false); }
        }
        public bool IsMouseOverOwnArea
        {
            get { return InnerArea.Contains(MousePosition); }
        }
        /// <summary>
        /// Orders by Z first and by GUID magnitude second: Z 2 with GUID -5 gives 2 * 2147483647 +
        /// 5 = 4294967299.
        /// </summary>
        [ExcludeFromSerialization]
        [Category("Base")]
        public long ZKey
        {
            get { return _Z * 2147483647L + Math.Abs(_GUIDHashCode); }
        }
        /// <summary>
        /// Union, in this object's inner frame, of its own inner rectangle and every child's total
        /// area, recursively. Example: an inner 100x200 plus a child mapped to (-10,20,50,200)
        /// gives LTRB (-10,0,100,220).
        /// </summary>
        public RectangleF TotalInnerAreaWithChilds
        {
            get
            {
                float left = 0f;
                float right = Width;
                float top = 0f;
                float bottom = Height;

                // The flip flags are turned off while the children are mapped and restored before
                // returning.
                bool flipX = _State.FlipX;
                bool flipY = _State.FlipY;
                _State.FlipX = false;
                _State.FlipY = false;

                foreach (var child in Children)
                {
                    var childArea = ObjectAreaToObjectArea(child, child.TotalInnerAreaWithChilds, false);
                    left = Math.Min(left, childArea.X);
                    top = Math.Min(top, childArea.Y);
                    right = Math.Max(right, childArea.Right);
                    bottom = Math.Max(bottom, childArea.Bottom);
                }

                _State.FlipX = flipX;
                _State.FlipY = flipY;
                return RectangleF.FromLTRB(left, top, right, bottom);
            }
        }
        /// <summary>
        /// The total area including children, expressed in the parent's frame, or in pixels for a
        /// root. Flips are suspended in the same way.
        /// </summary>
        public RectangleF TotalVisibleArea
        {
            get
            {
                bool flipX = _State.FlipX;
                bool flipY = _State.FlipY;
                _State.FlipX = false;
                _State.FlipY = false;

                RectangleF result;
                if (_Parent != null)
                    result = _Parent.ObjectAreaToObjectArea(this, TotalInnerAreaWithChilds, false);
                else
                    result = ObjectAreaToPixelArea(TotalInnerAreaWithChilds, false);

                _State.FlipX = flipX;
                _State.FlipY = flipY;
                return result;
            }
        }
        /// <summary>
        /// Multiplies opacity down the chain while inheritance is on: a parent at 0.5 times an own
        /// value of 0.8 gives 0.4. A child with inheritance off restarts from its own value, and
        /// ancestors above it are ignored.
        /// </summary>
        internal float OpacityComputedWithParent
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if (!InheritImageAttributes || _Parent == null)
                    return _State._Opacity;
                return _Parent.OpacityComputedWithParent * _State._Opacity;
            }
        }
        /// <summary>
        /// Brightness, contrast and saturation follow the same multiplying rule.
        /// </summary>
        internal float BrightnessComputedWithParent
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if (!InheritImageAttributes || _Parent == null)
                    return _State._Brightness;
                return _Parent.BrightnessComputedWithParent * _State._Brightness;
            }
        }
        internal float ContrastComputedWithParent
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if (!InheritImageAttributes || _Parent == null)
                    return _State._Contrast;
                return _Parent.ContrastComputedWithParent * _State._Contrast;
            }
        }
        internal float SaturationComputedWithParent
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if (!InheritImageAttributes || _Parent == null)
                    return _State._Saturation;
                return _Parent.SaturationComputedWithParent * _State._Saturation;
            }
        }
        /// <summary>
        /// Hue rotation adds instead of multiplying: 30 on the parent plus 15 of its own gives 45.
        /// </summary>
        internal float HueRotationComputedWithParent
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if (!InheritImageAttributes || _Parent == null)
                    return _State._HueRotation;
                return _Parent.HueRotationComputedWithParent + _State._HueRotation;
            }
        }
        /// <summary>
        /// Channels multiply and divide by 255 with integer math: parent R 200 with own R 128 gives
        /// 25600 / 255 = 100. The result is opaque, since FromArgb(r, g, b) sets alpha to 255.
        /// </summary>
        internal Color ColorHueComputedWithParent
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if (!InheritImageAttributes || _Parent == null)
                    return _State._ColorHue;

                var parentHue = _Parent.ColorHueComputedWithParent;
                return Color.FromArgb(parentHue.R * _State._ColorHue.R / 255,
                                      parentHue.G * _State._ColorHue.G / 255,
                                      parentHue.B * _State._ColorHue.B / 255);
            }
        }
        /// <summary>
        /// Bakes the effective attributes of o, including inherited ones, into this object's own
        /// state. The blur values come from o's last precompute.
        /// </summary>
        public void CopyImageAttributesWithParent(DXObject o)
        {
            Opacity = o.OpacityComputedWithParent;
            Brightness = o.BrightnessComputedWithParent;
            Contrast = o.ContrastComputedWithParent;
            Blur = o._BlurComputedWithParent;
            BlurOffset = o._BlurOffsetComputedWithParent;
            Saturation = o.SaturationComputedWithParent;
            HueRotation = o.HueRotationComputedWithParent;
            ColorHue = o.ColorHueComputedWithParent;
        }
        [ExcludeFromSerialization]
        [Category("Image")]
        public DXImage Image
        {
            get { return _State.Image; }
            set
            {
                if (_State.Image == value)
                    return;
                _State.Image = value;
            }
        }
        [ExcludeFromSerialization]
        [Category("Image")]
        public int ImageWidth
        {
            get { return _State.ImageWidth; }
        }
        [ExcludeFromSerialization]
        [Category("Image")]
        public int ImageHeight
        {
            get { return _State.ImageHeight; }
        }
        [Category("Image")]
        public DXObject.TImageFilter ImageFilter
        {
            get { return _ImageFilter; }
            set { _ImageFilter = value; }
        }
        [Category("Image")]
        public DXObject.TImageFilter MaskImageFilter
        {
            get { return _MaskImageFilter; }
            set { _MaskImageFilter = value; }
        }
        [ExcludeFromSerialization]
        [Category("Image")]
        public float Opacity
        {
            get { return _State.Opacity; }
            set { _State.Opacity = value; }
        }
        [ExcludeFromSerialization]
        [Category("Image")]
        public float Brightness
        {
            get { return _State.Brightness; }
            set { _State.Brightness = value; }
        }
        [ExcludeFromSerialization]
        [Category("Image")]
        public float Contrast
        {
            get { return _State.Contrast; }
            set { _State.Contrast = value; }
        }
        [ExcludeFromSerialization]
        [Category("Image")]
        public Color ColorHue
        {
            get { return _State.ColorHue; }
            set { _State.ColorHue = value; }
        }
        [ExcludeFromSerialization]
        [Category("Image")]
        public float HueRotation
        {
            get { return _State.HueRotation; }
            set { _State.HueRotation = value; }
        }
        [ExcludeFromSerialization]
        [Category("Image")]
        public DXObjectState.TImageStyle ImageStyle
        {
            get { return _State.ImageStyle; }
            set { _State.ImageStyle = value; }
        }
        [ExcludeFromSerialization]
        [Category("Image")]
        public SizeF TileSize
        {
            get { return _State.TileSize; }
            set { _State.TileSize = value; }
        }
        [Category("Image")]
        public PointF TileOffset
        {
            get { return _State.TileOffset; }
            set { _State.TileOffset = value; }
        }
        public float TileOffsetX
        {
            get { return _State.TileOffsetX; }
            set { _State.TileOffsetX = value; }
        }
        public float TileOffsetY
        {
            get { return _State.TileOffsetY; }
            set { _State.TileOffsetY = value; }
        }
        [ExcludeFromSerialization]
        [Category("Image")]
        public float Saturation
        {
            get { return _State.Saturation; }
            set { _State.Saturation = value; }
        }
        [ExcludeFromSerialization]
        [Category("Blur")]
        public float Blur
        {
            get { return _State.Blur; }
            set { _State.Blur = value; }
        }
        [ExcludeFromSerialization]
        [Category("Blur")]
        public SizeF BlurOffset
        {
            get { return _State.BlurOffset; }
            set { _State.BlurOffset = value; }
        }
        [Category("Soft Border")]
        public DXObject.TSoftBorderFilter SoftBorderFilter
        {
            get { return _SoftBorderFilter; }
            set { _SoftBorderFilter = value; }
        }
        [ExcludeFromSerialization]
        [Category("Image")]
        public bool FlipX
        {
            get { return _State.FlipX; }
            set { _State.FlipX = value; }
        }
        [ExcludeFromSerialization]
        [Category("Image")]
        public bool FlipY
        {
            get { return _State.FlipY; }
            set { _State.FlipY = value; }
        }
        [ExcludeFromSerialization]
        [Category("Image")]
        public RectangleF? ImageArea
        {
            get { return _State.ImageArea; }
            set { _State.ImageArea = value; }
        }
        [ExcludeFromSerialization]
        [Category("Image")]
        public RectangleF? ImageAreaFactor
        {
            get { return _State.ImageAreaFactor; }
            set { _State.ImageAreaFactor = value; }
        }
        #endregion

        #region Constructor and Destructor
        /// <summary>
        /// Every constructor passes through here, so each new object is counted and gets a fresh
        /// ID.
        /// </summary>
        public DXObject()
        {
            Interlocked.Increment(ref InstancesInMemory);

            _GUIDHashCode = GetNewID();
            _Optimization = TOptimization.None;
        }
        public DXObject(string id) : this()
        {
            this._ID = id;
        }
        public DXObject(DXImage image) : this(null, image)
        {
        }
        /// <summary>
        /// An image sets both the size and the tile size to the image's pixel dimensions.
        /// </summary>
        public DXObject(string id, DXImage image) : this()
        {
            this._ID = id;

            if (image != null)
            {
                this.Image = image;
                var size = new Size(_State.ImageWidth, _State.ImageHeight);
                _State.TileSize = size;
                this.Size = size;
            }
        }
        /// <summary>
        /// Lets the project image apply itself. Unlike the overload without an ID, this one does
        /// not assign Size.
        /// </summary>
        public DXObject(string id, DXProjectImage image)
            : this(id)
        {
            image.SetImageFor(this);
        }
        public DXObject(DXProjectImage image)
            : this()
        {
            image.SetImageFor(this);
            this.Size = image.Size;
        }
        /// <summary>
        /// Runs Dispose, which may dispose the image, before lowering the instance count.
        /// </summary>
        ~DXObject()
        {
            Dispose();

            Interlocked.Decrement(ref InstancesInMemory);
        }

        #region IDisposable members

        /// <summary>
        /// Disposes the image only when DisposeImageWhenDestroyed is set, then calls the OnDispose
        /// hook for subclasses.
        /// </summary>
        public void Dispose()
        {
            if (DisposeImageWhenDestroyed && Image != null)
                Image.Dispose();

            OnDispose();
        }
        protected virtual void OnDispose()
        { }
        #endregion

        #endregion

        #region Methods
        #region ToString
        /// <summary>
        /// Uses the entity's text when there is one, otherwise the ID; for example: DXObject
        /// ID='hero' Area={X:10 Y:20 W:100 H:50}.
        /// </summary>
        public override string ToString()
        {
            if (Entity != null)
                return string.Format("{0} Entity='{1}' Area={{X:{2} Y:{3} W:{4} H:{5}}}",
                                GetType().Name, Entity.ToString(),
                                X, Y, Width, Height);
            else
                return string.Format("{0} ID='{1}' Area={{X:{2} Y:{3} W:{4} H:{5}}}",
                                GetType().Name, ID,
                                X, Y, Width, Height);
        }
        #endregion

        /// <summary>
        /// Stops the playing sound, if any, and clears the handle so PlaySound can start again.
        /// </summary>
        public void StopSound()
        {
            if (_SoundID != null)
                DXSoundSystem.StopSound(_SoundID.Value);

            _SoundID = null;
        }
        /// <summary>
        /// Starts the sound once; a second call while a handle is held does nothing. A 3D sound is
        /// placed at this object's inner center in the root object's frame, which requires a scene.
        /// </summary>
        public void PlaySound()
        {
            if (_Sound != null && _SoundID == null)
            {
                if (Sound3D == true)
                    _SoundID = DXSoundSystem.PlaySound3D(_Sound, Scene.RootObject.ObjectPointToObjectPoint(this, InnerCenter), SoundLoop);
                else
                    _SoundID = DXSoundSystem.PlaySound(_Sound, SoundLoop);
            }
        }
        /// <summary>
        /// Positions the 3D sound at the camera center when that center passes the circle test on
        /// the object's enlarged area, or at the nearest point of that circle otherwise.
        /// </summary>
        private void UpdateSound3DPosition()
        {
            if (_Scene == null)
                return;

            if (Sound3D == true && _SoundID != null)
            {
                var pCenter = Scene.CameraCenter;
                // The object's inner area in the root object's frame, scaled by 1.5.
                var rMax = Scene.RootObject.ObjectAreaToObjectArea(this, this.InnerArea).Scale(1.5f);

                if (DXHelper_Point.IsPointInCircle(rMax, pCenter) == false)
                    pCenter = DXHelper_Point.NearestPointInCircleToPoint(rMax, pCenter);

                DXSoundSystem.SetSoundPosition(_SoundID.Value, pCenter);
            }
        }
        #region Methods for render child: Pre and Post draw, Disposal and preventive event handling
        /// <summary>
        /// Runs subclass drawing first, then the Rendered event, then the 3D sound position update.
        /// </summary>
        internal void Render()
        {
            OnRender();

            if (Rendered != null)
                Rendered(this);

            if (Sound3D == true && _SoundID != null)
            {
                UpdateSound3DPosition();
            }
        }
        /// <summary>
        /// Called from the Scene setter after the scene is assigned; starts the object's sound.
        /// </summary>
        protected virtual void OnSceneAdded()
        {
            if (SceneAdded != null)
                SceneAdded(this);

            PlaySound();
            UpdateSound3DPosition();
        }
        /// <summary>
        /// Called while Scene still refers to the old scene; stops the sound.
        /// </summary>
        protected virtual void OnSceneRemoved()
        {
            if (SceneRemoved != null)
                SceneRemoved(this);

            StopSound();
        }
        protected virtual void OnChildAdded(DXObject o)
        { }
        public virtual void OnChildRemoved(DXObject o)
        { }

        protected virtual void OnRender()
        { }
        #endregion

        #region Methods for event handling

        protected internal override void OnMouseEnter()
        {
            if (MouseEnter != null)
                MouseEnter(this);

            if (Entity != null)
                Entity.OnMouseEnter();
        }
        protected internal override void OnMouseLeave()
        {
            if (MouseLeave != null)
                MouseLeave(this);

            if (Entity != null)
                Entity.OnMouseLeave();
        }
        /// <summary>
        /// Runs this object's own handler first, then the entity's; a false result from either
        /// stops the chain and is returned. The base left and right handlers return true, so the
        /// entity runs unless a subclass override returns false.
        /// </summary>
        protected internal override bool OnMouseDown(DXMouseState.TButton button)
        {
            if (button == DXMouseState.TButton.Left)
            {
                if (!OnMouseLeftDown())
                    return false;
            }
            if (button == DXMouseState.TButton.Right)
            {
                if (!OnMouseRightDown())
                    return false;
            }
            if (Entity != null)
            {
                if (!Entity.OnMouseDown(button))
                    return false;
            }

            return true;
        }
        /// <summary>
        /// The double-click event always fires; only the entity's answer can make this return
        /// false.
        /// </summary>
        protected internal override bool OnMouseDoubleClick()
        {
            Invoke_DobleClick();
            if (Entity != null)
            {
                if (!Entity.OnMouseDoubleClick())
                    return false;
            }

            return true;
        }
        /// <summary>
        /// Mirrors OnMouseDown for button release.
        /// </summary>
        protected internal override bool OnMouseUp(DXMouseState.TButton button)
        {
            if (button == DXMouseState.TButton.Left)
            {
                if (!OnMouseLeftUp())
                    return false;
            }
            if (button == DXMouseState.TButton.Right)
            {
                if (!OnMouseRightUp())
                    return false;
            }

            if (Entity != null)
            {
                if (!Entity.OnMouseUp(button))
                    return false;
            }
            return true;
        }
        /// <summary>
        /// The wheel event cannot stop the chain; only the entity's result can.
        /// </summary>
        protected internal override bool OnMouseWheel(float delta)
        {
            if (MouseWheel != null)
                MouseWheel(this, delta);

            if (Entity != null)
            {
                if (!Entity.OnMouseWheel(delta))
                    return false;
            }
            return true;
        }
        protected internal override bool OnMouseMove()
        {
            if (MouseMove != null)
                MouseMove(this);

            if (Entity != null)
            {
                if (!Entity.OnMouseMove())
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Uses the opposite sense to the mouse handlers: true means handled. The first handler
        /// that returns true wins, so the entity sees the key only when the event is unset or
        /// returns false.
        /// </summary>
        protected internal override bool OnKeyDown(DXKeys key)
        {
            if (KeyDown != null)
            {
                if (KeyDown(this, key))
                    return true;
            }
            if (Entity != null)
            {
                if (Entity.OnKeyDown(key))
                    return true;
            }

            return false;
        }
        protected internal override bool OnKeyPressed(DXKeys key)
        {
            if (KeyPressed != null)
            {
                if (KeyPressed(this, key))
                    return true;
            }
            if (Entity != null)
            {
                if (Entity.OnKeyPressed(key))
                    return true;
            }

            return false;
        }
        protected internal override bool OnKeyUp(DXKeys key)
        {
            if (KeyUp != null)
            {
                if (KeyUp(this, key))
                    return true;
            }
            if (Entity != null)
            {
                if (Entity.OnKeyUp(key))
                    return true;
            }

            return false;
        }
        /// <summary>
        /// Follows the mouse-style chain: false from the event or from the entity stops the chain
        /// and is returned.
        /// </summary>
        protected internal override bool OnInputChar(char character)
        {
            if (InputCharPressed != null)
            {
                if (!InputCharPressed(this, character))
                    return false;
            }
            if (Entity != null)
            {
                if (!Entity.OnInputChar(character))
                    return false;
            }
            return true;
        }

        protected internal override void OnGamepadConnectionChanged(int nGamePad, bool connected)
        { }
        /// <summary>
        /// Gamepad buttons only raise the events; the entity is not consulted.
        /// </summary>
        protected internal override void OnGamepadButtonDown(int nGamePad, DXGamepadState.TButton button)
        {
            if (GamepadButtonDown != null)
                GamepadButtonDown(this, nGamePad, button);
        }
        protected internal override void OnGamepadButtonUp(int nGamePad, DXGamepadState.TButton button)
        {
            if (GamepadButtonUp != null)
                GamepadButtonUp(this, nGamePad, button);
        }

        protected internal override void OnGamepadAnalogPositionChanged(int nGamePad, bool left, PointF position)
        { }
        protected internal override void OnGamepadTriggerPositionChanged(int nGamePad, bool left, float value)
        { }
        /// <summary>
        /// Override to intercept; returning false makes OnMouseDown return false before the entity
        /// is reached.
        /// </summary>
        protected virtual bool OnMouseLeftDown()
        {
            if (MouseLeftDown != null)
                MouseLeftDown(this);
            return true;
        }
        protected virtual bool OnMouseRightDown()
        {
            if (MouseRightDown != null)
                MouseRightDown(this);
            return true;
        }
        protected virtual bool OnMouseLeftUp()
        {
            if (MouseLeftUp != null)
                MouseLeftUp(this);

            return true;
        }
        protected virtual bool OnMouseRightUp()
        {
            if (MouseRightUp != null)
                MouseRightUp(this);

            // The right-button release returns true, so in OnMouseUp the entity handler is also
            // reached for the right button.
            return true;

        }
        /// <summary>
        /// Drag callbacks receive screen points: the drag origin and the current position.
        /// </summary>
        protected internal virtual void OnMouseDrag(Point pMouseOrigin, Point pMouseDestiny)
        {
            if (MouseDrag != null)
                MouseDrag(this, pMouseOrigin, pMouseDestiny);
        }
        protected internal virtual void OnMouseDragBegin(Point pMouseOrigin)
        {
            if (MouseDragBegin != null)
                MouseDragBegin(this, pMouseOrigin);
        }
        protected internal virtual void OnMouseDragFinish(Point pMouseDestiny)
        {
            if (MouseDragFinish != null)
                MouseDragFinish(this, pMouseDestiny);
        }
        protected internal virtual void OnMouseDragObjectDropped(DXObject o)
        {
            if (MouseDragObjectDropped != null)
                MouseDragObjectDropped(this, o);
        }

        /// <summary>
        /// Raises MouseDoubleClick directly, without involving the entity; OnMouseDoubleClick also
        /// goes through here.
        /// </summary>
        public void Invoke_DobleClick()
        {
            if (MouseDoubleClick != null)
                MouseDoubleClick(this);
        }

        #endregion

        #region Methods for animation
        /// <summary>
        /// Advances the animation by time and adopts the state it returns. Nothing happens without
        /// an animation.
        /// </summary>
        internal void Animate(double time)
        {
            if (_Animation == null) return;

            // An animation records the object it drives, so one instance cannot drive two objects;
            // sharing one throws.
            if (_Animation.CurrentObject != null && _Animation.CurrentObject != this)
                throw new Exception("The animation is assigned to more than one object.");

            _Animation.CurrentObject = this;
            if (Animation.Animating)
            {
                // The animation returns the state to use, which replaces _State wholesale.
                _State = _Animation.Advance(this, _State, time);
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Screen pixels per object unit horizontally, taken from the cached pixel area: 200 pixels
        /// for a 100-wide area gives 2.
        /// </summary>
        public float PixelLength
        {
            get
            {
                return (float)_PixelArea.Width / _State._Area.Width;
            }
        }

        /// <summary>
        /// Snaps a length to whole screen pixels: 10.3 units at 2 pixels per unit rounds 20.6 to
        /// 21, giving 10.5.
        /// </summary>
        public float GetNearestPixelLength(float value)
        {
            var pixelLength = PixelLength;
            return (int)Math.Round(value * pixelLength) / pixelLength;
        }


        /// <summary>
        /// Pixel area occupied on the screen relative to the virtual screen size
        /// </summary>
        [ExcludeFromSerialization]
        public RectangleF AreaInVirtualScreenUnits
        {
            get
            {
                // The pixel area rescaled from screen size to virtual size, with both origins at
                // 0.
                return DXHelper_Rectangle.ChangeCoordinates(PixelArea, new RectangleF(new PointF(0, 0), DXScene.ScreenArea.Size), new RectangleF(new PointF(0, 0), DXScene.ScreenVirtualSize));
            }
        }

        /// <summary>
        /// Pixel area occupied on the screen
        /// </summary>
        [ExcludeFromSerialization]
        public RectangleF PixelArea
        {
            get
            {
                // Normally recomputed live; in previous-frame mode, the cached integer area is
                // returned instead.
                return DXScene.UsePreviousFrameForComputing == false ? ObjectAreaToPixelArea(InnerArea) : _PixelArea;
            }
            set
            {
                // The requested screen rectangle is mapped into this object's frame. Its origin is
                // added to X and Y, and its size becomes the new size.
                var objectArea = this.PixelAreaToObjectArea(value);
                Area = new RectangleF(X + objectArea.X, Y + objectArea.Y, objectArea.Width, objectArea.Height);

                // The cache is updated immediately, so previous-frame readers see the new area.
                _PixelArea = value.Round();
            }
        }

        /// <summary>
        /// Center of the area in pixels on the screen
        /// </summary>
        [ExcludeFromSerialization]
        public PointF PixelAreaCenter
        {
            get
            {
                var area = PixelArea;
                return new PointF(area.X + area.Width / 2.0f, area.Y + area.Height / 2.0f);
            }
            set
            {
                // Keeps the current size and moves the area so that its center lands on the value.
                var c = value;
                var area = PixelArea;
                area.X = c.X - area.Width / 2.0f;
                area.Y = c.Y - area.Height / 2.0f;
                PixelArea = area;
            }
        }
        #endregion
        #region Coordinate system conversors
        /// <summary>
        /// Converts a vector(point) in screen space to a vector (point) in object space
        /// </summary>
        /// <returns></returns>
        public PointF PixelPointToObjectPoint(PointF pPixel, bool usePreComputedMatrix = false)
        {
            // The precomputed path uses the cached inverse from the last frame; the other path
            // recomputes it.
            if (usePreComputedMatrix == true)
                return DXMatrix3.M3_TransformPoint(this._InvertedWorldMatrix, pPixel);
            else
                return DXMatrix3.M3_TransformPoint(this.InvertedWorldMatrix, pPixel);
        }

        /// <summary>
        /// Convert an area in screen space to an area in object space
        /// </summary>
        /// <returns></returns>
        public RectangleF PixelAreaToObjectArea(RectangleF pixelArea, bool usePreComputedMatrix = false)
        {
            // Per-thread buffer; only slots 0 and 1 are filled here.
            if (_PointsForPixelAreaToObjectArea == null)
                _PointsForPixelAreaToObjectArea = new PointF[4];

            _PointsForPixelAreaToObjectArea[0] = pixelArea.Location;
            // Only the top-left and bottom-right corners are mapped, and the result spans just
            // those two mapped points.
            _PointsForPixelAreaToObjectArea[1] = new PointF(pixelArea.Right, pixelArea.Bottom);

            if (usePreComputedMatrix == true)
            {
                // Before the first precompute, the cached inverse is filled by the recomputing
                // getter.
                if (IsWorldMatrixInitialized == false)
                    _InvertedWorldMatrix = InvertedWorldMatrix;

                DXMatrix3.M3_TransformPoints(this._InvertedWorldMatrix, _PointsForPixelAreaToObjectArea);
            }
            else
                DXMatrix3.M3_TransformPoints(this.InvertedWorldMatrix, _PointsForPixelAreaToObjectArea);

            return RectangleF.FromLTRB(_PointsForPixelAreaToObjectArea[0].X, _PointsForPixelAreaToObjectArea[0].Y, _PointsForPixelAreaToObjectArea[1].X, _PointsForPixelAreaToObjectArea[1].Y);
        }
        /// <summary>
        /// Converts an area in object space to an area in screen space
        /// </summary>
        /// <returns></returns>
        public RectangleF ObjectAreaToPixelArea(RectangleF objectArea, bool usePreComputedMatrix = false)
        {
            // Maps all four corners and returns their bounding rectangle, so rotated areas grow.
            // The per-object buffer also holds the precompute's corners, which this call
            // overwrites.
            this._InternalPointsObjectAreaToPixelArea4[0].X = objectArea.X; this._InternalPointsObjectAreaToPixelArea4[0].Y = objectArea.Y;
            this._InternalPointsObjectAreaToPixelArea4[1].X = objectArea.Right; this._InternalPointsObjectAreaToPixelArea4[1].Y = objectArea.Y;
            this._InternalPointsObjectAreaToPixelArea4[2].X = objectArea.X; this._InternalPointsObjectAreaToPixelArea4[2].Y = objectArea.Bottom;
            this._InternalPointsObjectAreaToPixelArea4[3].X = objectArea.Right; this._InternalPointsObjectAreaToPixelArea4[3].Y = objectArea.Bottom;

            if (usePreComputedMatrix == true)
            {
                // Before the first precompute, the cached matrix is refreshed from the recomputing
                // getter.
                if (IsWorldMatrixInitialized == false)
                    DXMatrix3.M3_Copy(this._WorldMatrix, this.WorldMatrix);

                DXMatrix3.M3_TransformPoints(this._WorldMatrix, _InternalPointsObjectAreaToPixelArea4);
            }
            else
                DXMatrix3.M3_TransformPoints(this.WorldMatrix, _InternalPointsObjectAreaToPixelArea4);

            return DXHelper_Rectangle.RectContaining(_InternalPointsObjectAreaToPixelArea4);
        }

        /// <summary>
        /// Converts from the coordinate space of this object to the coordinate space of anotherone
        /// </summary>
        /// <returns></returns>
        public PointF ObjectPointToPixelPoint(PointF pObjeto, bool usePreComputedMatrix = false)
        {
            // Allocates a one-element array on each call for the matrix helper.
            var points = new[] { pObjeto };

            if (usePreComputedMatrix == true)
            {
                if (IsWorldMatrixInitialized == false)
                    DXMatrix3.M3_Copy(this._WorldMatrix, this.WorldMatrix);

                DXMatrix3.M3_TransformPoints(this._WorldMatrix, points);
            }
            else
                DXMatrix3.M3_TransformPoints(this.WorldMatrix, points);

            return points[0];
        }

        public PointF ObjectPointToVirtualPoint(PointF pObject, bool usePreComputedMatrix = false)
        {
            // Maps the object point to pixels, then to virtual screen units through the scene.
            return DXScene.PixelPointToVirtualPoint(ObjectPointToPixelPoint(pObject, usePreComputedMatrix));
        }
        /// <summary>
        /// Convert a point in the area of one object to a point in the coordinate space of the current object
        /// </summary>
        /// <returns></returns>
        public PointF ObjectPointToObjectPoint(DXObject objeto, PointF pObjeto)
        {
            // Goes through screen pixels: first objeto's world matrix, then this object's inverse,
            // both recomputed.
            return PixelPointToObjectPoint(objeto.ObjectPointToPixelPoint(pObjeto));
        }
        /// <summary>
        /// Converts an area in the coordinate space of one object to an area in the coordinate space of this object
        /// </summary>
        /// <returns></returns>
        public RectangleF ObjectAreaToObjectArea(DXObject objeto, RectangleF aObjeto, bool usePrecomputedMatrix = false)
        {
            // The other object's area becomes a pixel bounding box, which is mapped back using its
            // top-left and bottom-right corners. The same precomputed flag applies to both steps.
            return PixelAreaToObjectArea(objeto.ObjectAreaToPixelArea(aObjeto, usePrecomputedMatrix), usePrecomputedMatrix);
        }
        #endregion

        #region Contains, Intersection and Collision

        /// <summary>
        /// Determines whether the pixel of the screen belong to the area of this object.
        /// </summary>
        public bool ContainsPixel(PointF pPixel, bool includeChildren = true, bool checkVisibility = true,
                                  TPixelVisibilityMode? pixelVisibility = null,
                                  bool excludeMouseInteractiveChildren = false)
        {
            // Hit test for a screen pixel. With checkVisibility, an object that was not visible at
            // the last precompute never hits.
            if (checkVisibility && PreComputedVisible == false)
                return false;

            // With no explicit mode, this object's own, possibly inherited, mode is used.
            if (pixelVisibility.HasValue == false)
                pixelVisibility = PixelVisibilityMode;

            if (pixelVisibility == TPixelVisibilityMode.ObjectArea)
            {
                // In object-area mode, tiled images that have a mask are tested against the mask
                // instead of the rectangle.
                if (ImageStyle == DXObjectState.TImageStyle.TileXY ||
                    ImageStyle == DXObjectState.TImageStyle.TileXY_INV ||
                    ImageStyle == DXObjectState.TImageStyle.Tile_INVX_Y ||
                    ImageStyle == DXObjectState.TImageStyle.Tile_X_INVY)
                {
                    if (_MaskImage != null)
                    {
                        var iW = _MaskImage.Width;
                        var iH = _MaskImage.Height;
                        PointF pObject = PixelPointToObjectPoint(pPixel, true);
                        Point pImage = new Point();
                        // The object point is scaled to mask pixels: a 64x64 mask on a 128x32
                        // object maps (64,16) to (32,32).
                        pImage.X = (int)Math.Round(iW * pObject.X / this.Width);
                        pImage.Y = (int)Math.Round(iH * pObject.Y / this.Height);

                        return _MaskImage.IsOpaque(pImage.X, pImage.Y);
                    }
                }

                return ContainsPixelInObjectArea(pPixel);
            }
            else if (pixelVisibility == TPixelVisibilityMode.PixelImage)
            {
                // A mask decides alone; children and the image are not consulted.
                if (_MaskImage != null)
                {
                    var iW = _MaskImage.Width;
                    var iH = _MaskImage.Height;
                    PointF pObject = PixelPointToObjectPoint(pPixel, true);
                    Point pImage = new Point();
                    pImage.X = (int)Math.Round(iW * pObject.X / Width);
                    pImage.Y = (int)Math.Round(iH * pObject.Y / Height);

                    return _MaskImage.IsOpaque(pImage.X, pImage.Y);
                }
                else
                {
                    // With a child list, the object's own image is tried first, then each visible
                    // child recursively in list order, which is ascending Z. The first hit wins.
                    if (includeChildren && _VisibleChildren != null)
                    {
                        if (ContainsPixelInObjectImage(pPixel))
                            return true;

                        for (int i = 0; i < _VisibleChildren.Count; i++)
                        {
                            var child = _VisibleChildren[i];
                            if (child.IsPixelAreaVisible == true)
                            {
                                if (child.PixelVisibilityMode != TPixelVisibilityMode.Invisible)
                                {
                                    if (child.PreComputedVisible == true)
                                    {
                                        // Children in Light or GlobalIlumination blend mode never
                                        // take hits.
                                        if (child._BlendMode != TBlendMode.Light &&
                                            child._BlendMode != TBlendMode.GlobalIlumination)
                                        {
                                            // When excluding interactive children, those with
                                            // click interaction enabled are skipped.
                                            if (!excludeMouseInteractiveChildren ||
                                                 (excludeMouseInteractiveChildren && !child.MouseClickInteractionEnabled))
                                            {
                                                // Visibility was already checked above, so it is not
                                                // rechecked. The caller's mode is passed down and
                                                // overrides the child's own mode.
                                                if (child.ContainsPixel(pPixel, true, false, pixelVisibility, excludeMouseInteractiveChildren))
                                                    return true;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        return false;
                    }
                    else
                        return ContainsPixelInObjectImage(pPixel);
                }


            }
            else
                return false;
        }

        /// <summary>
        /// Determines whether the pixel of the screen belong to the area of this object.
        /// </summary>
        public bool ContainsPixelInObjectArea(PointF pPixel)
        {
            // A pixel outside the nearest clipping ancestor's live pixel area never counts.
            if (HasParentClip == true)
            {
                if (ClippingObjectParent.PixelArea.Contains(pPixel) == false)
                {
                    return false;
                }
            }

            // With an image-area factor, only that fraction of the inner area counts: factor
            // (0.1,0.2,0.5,0.5) on a 200x100 object tests (20,20,100,50).
            if (_State.ImageAreaFactor != null)
            {
                var r = _State.ImageAreaFactor.Value;
                return (new RectangleF(Width * r.X, Height * r.Y, Width * r.Width, Height * r.Height)).Contains(PixelPointToObjectPoint(pPixel, true));
            }
            else
                return InnerArea.Contains(PixelPointToObjectPoint(pPixel, true));
        }

        /// <summary>
        /// Tests for a pixel hit on the object's own image. The pixel must be inside the area, an
        /// image must be present and opacity must be above 0. The spot must then be opaque in the
        /// mask if there is one, otherwise in the image.
        /// </summary>
        public bool ContainsPixelInObjectImage(PointF pPixel)
        {
            if (ContainsPixelInObjectArea(pPixel) == false) return false;

            if (_State._Image == null)
                return false;

            if (_State.Opacity <= 0)
                return false;

            if (_MaskImage != null)
            {
                var iW = _MaskImage.Width;
                var iH = _MaskImage.Height;
                PointF pObject = PixelPointToObjectPoint(pPixel, true);
                Point pImage = new Point();
                pImage.X = (int)Math.Round(iW * pObject.X / Width);
                pImage.Y = (int)Math.Round(iH * pObject.Y / Height);

                return _MaskImage.IsOpaque(pImage.X, pImage.Y);
            }

            // The image lookup returns null outside the image, which counts as a miss.
            PointF pPoint = PixelPointToObjectPoint(pPixel, true);
            var pImage2 = ObjectPointToImagePoint(pPoint);
            if (pImage2 == null) return false;

            return Image.IsOpaque((int)pImage2.Value.X, (int)pImage2.Value.Y);

        }
        /// <summary>
        /// Color of the image pixel under an object point, or Color.Empty outside the image.
        /// </summary>
        public Color ImageColorFromObjectPoint(PointF pObjeto)
        {
            var pImagen = ObjectPointToImagePoint(pObjeto);
            return GetImageColor(pImagen);
        }
        /// <summary>
        /// Bounds-checked image read. A failing read yields black when no debugger is attached and
        /// rethrows when one is.
        /// </summary>
        public Color GetImageColor(PointF? pImagen)
        {
            if (pImagen == null)
                return Color.Empty;

            if (pImagen.Value.X < 0 || pImagen.Value.X >= _State.ImageWidth ||
                pImagen.Value.Y < 0 || pImagen.Value.Y >= _State.ImageHeight)
                return Color.Empty;

            var result = Color.Black;
            try
            {
                result = Image.GetPixel((int)pImagen.Value.X, (int)pImagen.Value.Y);
            }
            catch
            {
                if (DXGame.IsDebuggerAttached == true)
                {
                    throw;
                }
            }

            // The mask's red channel caps the alpha: mask R 128 over an image alpha of 255 gives
            // alpha 128. Image coordinates are scaled to mask size, so (50,50) on a 100x100 image
            // reads (10,10) of a 20x20 mask.
            if (_MaskImage != null)
            {
                var iW = _MaskImage.Width;
                var iH = _MaskImage.Height;
                Point pImage = new Point();
                pImage.X = (int)Math.Round(iW * pImagen.Value.X / _State.ImageWidth);
                pImage.Y = (int)Math.Round(iH * pImagen.Value.Y / _State.ImageHeight);

                var maskColor = GetAlphaImageColor(pImage);
                return Color.FromArgb((int)Math.Min(maskColor.R, result.A), result);
            }

            return result;
        }
        /// <summary>
        /// Raw mask pixel at mask coordinates. Returns Color.Empty when there is no mask, no point,
        /// or a point out of range.
        /// </summary>
        public Color GetAlphaImageColor(PointF? pImagen)
        {
            if (_MaskImage == null)
                return Color.Empty;

            if (pImagen == null)
                return Color.Empty;

            if (pImagen.Value.X < 0 || pImagen.Value.X >= _MaskImage.Width ||
                pImagen.Value.Y < 0 || pImagen.Value.Y >= _MaskImage.Height)
                return Color.Empty;

            var result = Color.Black;
            try
            {
                result = _MaskImage.GetPixel((int)pImagen.Value.X, (int)pImagen.Value.Y);
            }
            catch
            {
                if (DXGame.IsDebuggerAttached == true)
                {
                    throw;
                }
            }

            return result;
        }
        public Color ImageColorFromPixelPoint(PointF pPixel)
        {
            return ImageColorFromObjectPoint(PixelPointToObjectPoint(pPixel, true));
        }

        /// <summary>
        /// Maps an object point to image pixel coordinates. Returns null when there is no image or
        /// the point falls outside it.
        /// </summary>
        public PointF? ObjectPointToImagePoint(PointF pObjeto)
        {
            if (Image == null) return null;
            // With an image-area factor, points outside the sub-rectangle miss, and the
            // sub-rectangle is first stretched to cover the whole inner area.
            if (_State.ImageAreaFactor != null)
            {
                var bounds = InnerArea.Scale(_State.ImageAreaFactor.Value);
                if (bounds.Contains(pObjeto) == false)
                    return null;

                pObjeto = pObjeto.ChangeCoordinates(bounds, InnerArea);
            }

            // Scaled by image size over object size: x 150 on a 200-wide object with a 100-pixel
            // image gives 75.
            if (_State._ImageArea == null)
            {
                var x = pObjeto.X * ImageWidth / Width;
                var y = pObjeto.Y * ImageHeight / Height;
                if (x < 0 || x >= ImageWidth || y < 0 || y >= ImageHeight)
                    return null;

                var result = new PointF(x, y);
                return result;
            }
            else
            {
                var iArea = _State._ImageArea.Value;

                // With an image area, only that region is addressed and its offset is added: x 150
                // on a 200-wide object with region (10,10,50,50) gives 37.5 + 10 = 47.5.
                var x = pObjeto.X * iArea.Width / Width;
                var y = pObjeto.Y * iArea.Height / Height;
                if (x < 0 || x >= iArea.Width || y < 0 || y >= iArea.Height)
                    return null;

                return new PointF(iArea.X + x, iArea.Y + y);
            }
        }

        /// <summary>
        /// Determines whether the areas of two objects intersects
        /// </summary>
        public bool IntersectsAreaWith(DXObject o)
        {
            // Compares live pixel areas, which are screen bounding boxes.
            return o.PixelArea.IntersectsWith(this.PixelArea);
        }
        /// <summary>
        /// Determines whether the image of an object intersects with the area of another
        /// </summary>
        public bool IntersectsImageWith(DXObject o)
        {
            // Requires the areas to overlap, both images to exist, and the other object to be
            // visible with nonzero opacity. No pixel comparison is made.
            if (this.IntersectsAreaWith(o) == false) return false;
            if (o.Image == null || this.Image == null || o.Visible == false || o.Opacity == 0)
                return false;

            return true;
        }

        /// <summary>
        /// Screen center of the pixel area, rescaled to virtual screen units.
        /// </summary>
        public PointF InnerCenterInVirtualScreenUnits
        {
            get
            {
                return PixelAreaCenter.ChangeCoordinates(DXScene.ScreenArea, new RectangleF(new PointF(0, 0), DXScene.ScreenVirtualSize));
            }
        }

        /// <summary>
        /// Add the object to the current scene
        /// </summary>
        public void AddToScene()
        {
            // Uses the static current scene, not the scene of any parent.
            DXScene.Current.AddObject(this, null);
        }
        #endregion

        #region Methods to work with children objects
        /// <summary>
        /// True when there is no scene or the caller runs on the scene's recorded thread.
        /// </summary>
        private bool CheckSceneThread()
        {
            return Scene == null || Scene._CurrentThreadID == Thread.CurrentThread.ManagedThreadId;
        }


        /// <summary>
        /// Keeps _Children sorted by Z using BinarySearch, since CompareTo compares _Z. A missing Z
        /// is inserted at the complement ~index; an equal Z is inserted at whichever equal element
        /// was found. Example: Zs [1,3,3,5] get a 4 inserted at index 3.
        /// </summary>
        private void AddObjectToChildrenList(DXObject o)
        {
            var index = _Children.BinarySearch(o);
            if (index < 0)
                _Children.Insert(~index, o);
            else
                _Children.Insert(index, o);
        }

        /// <summary>
        /// Add a new object (children) to the current object. The object is added to the current
        /// scene where this object (the father) is.
        /// </summary>
        public virtual void AddObject(DXObject objeto)
        {
            // Rejects the object itself, an object that already has a parent, and one already in a
            // scene. The last check means an object must leave its scene before it can be nested.
            if (objeto == this)
                throw new ArgumentException("A object " + objeto.ID.ToString() + " can't be added to itself");

            if (objeto.Parent != null)
                throw new ArgumentException("The object " + objeto.ID.ToString() + " has already a parent");

            if (objeto._Scene != null)
                throw new ArgumentException("The object " + objeto.ID.ToString() + " is already in the scene");

            // The parent is linked before insertion and the scene is attached afterwards, so scene
            // callbacks already see the parent.
            objeto._Parent = this;

            if (_Children == null)
                _Children = new List<DXObject>();

            // Created empty here; it is filled when a scene is assigned.
            if (this._VisibleChildren == null)
                _VisibleChildren = new List<DXObject>();

            AddObjectToChildrenList(objeto);

            // The new subtree joins a scene only when this object is in one.
            if (_Scene != null)
                objeto.SetSceneRecursive(_Scene);

            OnChildAdded(objeto);
        }
        /// <summary>
        /// Joins a scene depth-first: children and grandchildren come first, then this object is
        /// added to the scene's list and its Scene is set. As a result, child SceneAdded events
        /// fire before the parent's.
        /// </summary>
        private void SetSceneRecursive(DXScene scene)
        {
            // Stops at an object already in this scene, skipping its whole subtree.
            if (_Scene == scene)
                return;

            if (HasChildren)
            {
                // Iterates a copy, so callbacks that change the children do not break the loop.
                var childrenList = _Children.ToList();
                foreach (var child in childrenList)
                    child.SetSceneRecursive(scene);
            }

            scene._Objects.Add(this);

            Scene = scene;
        }

        /// <summary>
        /// Finds the position of oChild in the sorted list. BinarySearch finds some sibling with
        /// the same Z, and the loops scan left and right through that equal-Z run for the exact
        /// object. Returns the negative search result when no sibling has that Z. Returns -1 when
        /// the run lacks the object, or throws instead when a debugger is attached.
        /// </summary>
        internal int GetChildIndex(DXObject oChild)
        {
            var index = _Children.BinarySearch(oChild);
            if (index < 0) return index;

            if (_Children[index] == oChild)
                return index; // Normal case. Very common.

            var z = oChild.Z;

            for (int i = index - 1; i >= 0; i--)
            {
                var child = _Children[i];

                if (child == oChild) return i;

                if (child.Z != z) break;
            }

            var n = _Children.Count;
            for (int i = index + 1; i < n; i++)
            {
                var child = _Children[i];

                if (child == oChild) return i;

                if (child.Z != z) break;
            }
            if (DXGame.IsDebuggerAttached == true)
            {
                throw new Exception("Child not found!");
            }

            return -1;

        }
        /// <summary>
        /// Remove an object from the list of children.
        /// </summary>
        public virtual void RemoveObject(DXObject obj)
        {
            // When both objects are in scenes, the scene's own RemoveObject takes over entirely
            // and this method does nothing more.
            if (_Scene != null && obj._Scene != null)
            {
                _Scene.RemoveObject(obj);
                return;
            }

            if (HasChildren == false) return;

            var index = GetChildIndex(obj);
            if (index < 0) return;

            // The object is unlinked before the Scene setter runs, so removal callbacks see no
            // parent.
            _Children.RemoveAt(index);
            obj._Parent = null;
            obj.Scene = null;

            if (_Scene != null)
            {
                _Scene._Objects.Remove(obj);
            }
            OnChildRemoved(obj);

            // An emptied list is dropped, so HasChildren and null checks agree.
            if (HasChildren == false)
                _Children = null;
        }
        /// <summary>
        /// Takes every descendant out of this object's scene, deepest first, while keeping the
        /// parent links.
        /// </summary>
        private void RemoveAllDescendantsFromScene()
        {
            if (this.Scene == null) return;
            this.Scene.CheckNotRenderingObjects();

            if (this._Children == null)
                return;

            // The child list is detached while the children are processed, so any code reached
            // from their removal callbacks sees this object as having no children. The list is
            // restored afterwards.
            var storedChildren = this._Children;
            this._Children = null;

            foreach (var child in storedChildren)
            {
                child.RemoveAllDescendantsFromScene();

                child.Scene = null;
                child._VisibleChildren = null;

                this.Scene._Objects.Remove(child);
            }

            this._Children = storedChildren;
        }

        /// <summary>
        /// Removes all children with their descendants from the actual scene
        /// </summary>
        public virtual void RemoveAllChildren()
        {
            // Removes the children from the scene first, then cuts the parent links and drops both
            // lists. OnChildRemoved is not raised here.
            if (_Children == null) return;
            if (this.Scene != null)
                RemoveAllDescendantsFromScene();

            if (_Children != null)
            {
                foreach (var child in _Children)
                {
                    child._Parent = null;
                }
            }
            _Children = null;
            _VisibleChildren = null;
        }

        /// <summary>
        /// Searches and returns an object in the list of children of this object. The search is made by ID of the object.
        /// The search binds the nearest object thus if you want a list of objects with same ID you should use search in the list of children of the scene.
        /// </summary>
        public DXObject ObjectByID(string id)
        {
            // Returns the first direct child with that ID in Z order; grandchildren are not
            // searched.
            if (HasChildren == false) return null;

            return _Children.FirstOrDefault(o => o._ID == id);
        }
        /// <summary>
        /// Searches and returns an object in the list of children of this object. The search is made by ID of the object.
        /// The search binds the nearest object thus if you want a list of objects with same ID you should use search in the list of children of the scene.
        /// </summary>
        public DXObject this[string id]
        {
            get { return ObjectByID(id); }
        }
        /// <summary>
        /// Indexes into the Z-sorted child list; returns null when there are no children.
        /// </summary>
        public DXObject this[int nObject]
        {
            get
            {
                if (!HasChildren) return null;
                return _Children[nObject];
            }
        }
        #endregion

        #region IDXPoolable

        /// <summary>
        /// Each reuse from the pool gets a fresh ID, as a new object would.
        /// </summary>
        public void OnPoolNew()
        {
            _GUIDHashCode = GetNewID();
        }
        /// <summary>
        /// Resets a pooled object to constructor defaults. It first detaches the object from its
        /// parent and children while those links are intact. It then resets the state, returns the
        /// animation to the pool, clears fields and every event subscription, and finally calls
        /// OnReset for subclasses.
        /// </summary>
        public void OnPoolFree()
        {
            RemoveFromParent();
            RemoveAllChildren();

            _State.OnPoolFree();

            if (_Animation != null)
            {
                DXPool.Free(_Animation);
                _Animation = null;
            }

            _BlendMode = TBlendMode.Normal;
            _ColorMatrix = null;
            _Cursor = null;
            _DrawPosition = -1;
            _Entity = null;
            _Flags = DefaultFlags;
            _IDParentColorMatrix = 0;
            _ID = null;
            _IDColorMatrix = 0;
            _IDMaterial = 0;
            _ImageFilter = TImageFilter.Default;
            _MaskImageFilter = TImageFilter.Default;
            _InvertedWorldMatrix.MakeIdentity();
            _LastAreaRendered = default(RectangleF);
            _MaskImage = null;
            _Optimization = DXObject.TOptimization.None;
            _PixelArea = default(Rectangle);
            _PixelVisibilityMode = null;
            _ShaderEffect = null;
            _SoftBorderFilter = TSoftBorderFilter.None;
            _Sound = null;
            _SoundID = null;
            _Tag = null;
            _WorldMatrix.MakeIdentity();
            _Z = 0;

            DefaultValueForSkipRenderingInNextFrame = false;
            IsPixelAreaVisible = false;
            PreComputedVisible = false;
            PreComputingWorldMatrix = false;

            // Handlers are dropped so that a reused object does not call its previous owner's
            // code.
            TagNeeded = null;
            MouseEnter = null;
            MouseLeave = null;
            MouseLeftDown = null;
            MouseLeftUp = null;
            MouseMove = null;
            MouseRightDown = null;
            MouseRightUp = null;
            MouseDoubleClick = null;
            MouseDoubleClick = null;
            MouseWheel = null;
            MouseDrag = null;
            MouseDragFinish = null;
            MouseDragBegin = null;
            MouseDragObjectDropped = null;
            KeyDown = null;
            KeyPressed = null;
            KeyUp = null;
            InputCharPressed = null;
            GamepadButtonDown = null;
            GamepadButtonUp = null;
            SceneAdded = null;
            SceneRemoved = null;
            Rendered = null;

            // Runs last, after all base fields have been reset.
            OnReset();
        }

        protected virtual void OnReset()
        { }
        #endregion

        #region ICloneable
        /// <summary>
        /// Creates a copy of the object, including copies of all its children.
        /// The copy gets a new identifier, has no parent and is not added to any scene.
        /// </summary>
        public virtual object Clone()
        {
            // MemberwiseClone shares every reference field and copies the event handlers, so each
            // part that must be independent is replaced below.
            var result = (DXObject)MemberwiseClone();
            Interlocked.Increment(ref InstancesInMemory);

            result._GUIDHashCode = GetNewID();

            // The state and the animation are cloned, and the animation is rebound to the copy so
            // that Animate does not throw for a shared owner.
            result._State = (DXObjectState)_State.Clone();

            if (this._Animation != null)
            {
                result._Animation = (DXAnimation)_Animation.Clone();
                result._Animation.CurrentObject = result;
            }

            result._Parent = null;
            result._Scene = null;

            // The scratch buffer and the matrices are duplicated, so conversions on the copy do
            // not write into the original's.
            result._InternalPointsObjectAreaToPixelArea4 = this._InternalPointsObjectAreaToPixelArea4.ToArray();
            result._WorldMatrix = DXMatrix3.M3_Clone(_WorldMatrix);

            result._InvertedWorldMatrix = DXMatrix3.M3_Clone(_InvertedWorldMatrix);

            // Copied row by row, since cloning only the outer array would share the rows.
            if (_ColorMatrix != null)
                result._ColorMatrix = _ColorMatrix.Select(row => (float[])row.Clone()).ToArray();

            // Goes through the Tag getter, so a TagNeeded handler's current result is stored in
            // the copy.
            result.Tag = Tag;
            result.TagInternal = TagInternal;

            if (this.HasChildren)
            {
                // A new list is needed before AddObject runs; otherwise AddObject would insert
                // into the list shared with the original. Each child clone gets the copy as its
                // parent.
                result._Children = new List<DXObject>();
                foreach (var child in this._Children)
                {
                    var childClone = (DXObject)child.Clone();
                    result.AddObject(childClone);
                }
            }

            // Replaced after the children are added, dropping the list shared with the original.
            result._VisibleChildren = new List<DXObject>();
            result._IDParentColorMatrix = 0;

            // The entity is not carried over to the copy.
            result._Entity = null;

            return result;
        }

        /// <summary>
        /// Compares the Z paths from the root down. Example: [0,2,5] against [0,2,3] is true at the
        /// third step. When one path is a prefix of the other, the longer (deeper) one counts as
        /// more visible; equal paths give false.
        /// </summary>
        public bool IsMoreVisibleThan(DXObject obj)
        {
            if (obj == this) return false;

            var listOfZThis = Ascendants.Reverse().Select(o => o.Z).ToList();
            var listOfZOther = obj.Ascendants.Reverse().Select(o => o.Z).ToList();

            listOfZThis.Add(this.Z);
            listOfZOther.Add(obj.Z);

            for (int i = 0; i < listOfZThis.Count; i++)
            {
                if (i >= listOfZOther.Count)
                    return true;

                if (listOfZThis[i] > listOfZOther[i])
                    return true;
                else if (listOfZThis[i] < listOfZOther[i])
                    return false;
            }

            return false;
        }
        #endregion

        #region Geometric options
        /// <summary>
        /// True when this object or any ancestor is of type T or a subclass of T.
        /// </summary>
        public bool DescendsFromObjectOfType<T>()
        {
            if (GetType() == typeof(T) || GetType().IsSubclassOf(typeof(T)))
                return true;

            if (_Parent == null)
                return false;

            return _Parent.DescendsFromObjectOfType<T>();
        }
        /// <summary>
        /// Scales this object to the given size and its whole subtree by the same factors. This
        /// object keeps its position, while children also have their positions scaled. Example:
        /// 100x50 to 200x100 is a factor of 2 on each axis, so a child at (10,10,20,20) becomes
        /// (20,20,40,40).
        /// </summary>
        public void SetSizeReScalingChildren(SizeF size)
        {
            var factorX = size.Width / Width;
            var factorY = size.Height / Height;
            SetSizeRescalingChildren(factorX, factorY, false);
        }
        private void SetSizeRescalingChildren(float fX, float fY, bool rescaleXY)
        {
            if (rescaleXY == true)
            {
                X *= fX;
                Y *= fY;
            }
            Width *= fX;
            Height *= fY;

            // The anchor reference area is scaled too, so later anchor changes start from the new
            // size.
            if (_State._PreviousAnchorArea != null)
                _State._PreviousAnchorArea = _State._PreviousAnchorArea.Value.Scale(fX, fY, false);

            if (_State.ImageStyle != DXObjectState.TImageStyle.Stretch)
            {
                // Non-stretched images have their tiles scaled, unless the parent is a
                // DXObject_ProjectClip with ResizeTileParameters turned off.
                if (!(_Parent is DXObject_ProjectClip) || (_Parent as DXObject_ProjectClip).ResizeTileParameters)
                {
                    TileSize = new SizeF(TileSize.Width * fX, TileSize.Height * fY);
                    TileOffsetX *= fX;
                    TileOffsetY *= fY;
                }
            }

            if (HasChildren)
            {
                foreach (var child in _Children)
                {
                    child.SetSizeRescalingChildren(fX, fY, true);
                }
            }
        }
        /// <summary>
        /// Sets the size, then moves or stretches the children according to their anchors, using
        /// the size change.
        /// </summary>
        public void SetSizeApplyingAnchors(SizeF size)
        {
            var difW = size.Width - Width;
            var difH = size.Height - Height;

            Size = size;

            ApplyAnchorsChangeToChildrenRecursive(difW, difH);
        }
        /// <summary>
        /// Each child's own resulting size change becomes the delta for its children. The anchor
        /// reference area is recorded after all children have been adjusted.
        /// </summary>
        private void ApplyAnchorsChangeToChildrenRecursive(float dw, float dh)
        {
            if (_Children == null) return;

            foreach (var child in _Children)
            {
                var oldChildSize = child.Size;
                child.AppyAnchors(dw, dh);
                child.ApplyAnchorsChangeToChildrenRecursive(child.Width - oldChildSize.Width, child.Height - oldChildSize.Height);
            }

            this.State.SetCurrentAreaForAnchorChilds();
        }
        /// <summary>
        /// Applied per axis. With both anchors set, the side grows by the delta. With only the far
        /// anchor (bottom or right), the object moves by the delta. With neither, it moves by half
        /// the delta; with only the near anchor, nothing changes. Example: dh 40 with no vertical
        /// anchor moves Y by 20.
        /// </summary>
        public void AppyAnchors(float dw, float dh)
        {
            if (dw == 0 && dh == 0) return;

            var anchors = State.Anchors;
            if (dh != 0)
            {
                if (((byte)anchors & (byte)DXObjectState.TAnchor.Top) == (byte)DXObjectState.TAnchor.Top &&
                    ((byte)anchors & (byte)DXObjectState.TAnchor.Bottom) == (byte)DXObjectState.TAnchor.Bottom)
                    Height += dh;

                if (((byte)anchors & (byte)DXObjectState.TAnchor.Top) != (byte)DXObjectState.TAnchor.Top &&
                    ((byte)anchors & (byte)DXObjectState.TAnchor.Bottom) == (byte)DXObjectState.TAnchor.Bottom)
                    Y += dh;

                if (((byte)anchors & (byte)DXObjectState.TAnchor.Top) != (byte)DXObjectState.TAnchor.Top &&
                    ((byte)anchors & (byte)DXObjectState.TAnchor.Bottom) != (byte)DXObjectState.TAnchor.Bottom)
                    Y += dh / 2;
            }

            if (dw != 0)
            {
                if (((byte)anchors & (byte)DXObjectState.TAnchor.Left) == (byte)DXObjectState.TAnchor.Left &&
                    ((byte)anchors & (byte)DXObjectState.TAnchor.Right) == (byte)DXObjectState.TAnchor.Right)
                    Width += dw;

                if (((byte)anchors & (byte)DXObjectState.TAnchor.Left) != (byte)DXObjectState.TAnchor.Left &&
                    ((byte)anchors & (byte)DXObjectState.TAnchor.Right) == (byte)DXObjectState.TAnchor.Right)
                    X += dw;

                if (((byte)anchors & (byte)DXObjectState.TAnchor.Left) != (byte)DXObjectState.TAnchor.Left &&
                    ((byte)anchors & (byte)DXObjectState.TAnchor.Right) != (byte)DXObjectState.TAnchor.Right)
                    X += dw / 2;
            }
        }
        /// <summary>
        /// Perform a shear transformation on the X axis, keeping the bottom side fixed.
        /// </summary>
        public void ApplyShearXFromBottom(float shearX)
        {
            ShearX = shearX;
            // Shifts X by half the shear times the height: shear 0.2 with height 100 moves X left
            // by 10.
            X -= (shearX * 0.5f) * Height;
        }
        /// <summary>
        /// Perform a shear transformation on the X axis, keeping the top side fixed.
        /// </summary>
        public void ApplyShearXFromTop(float shearX)
        {
            ShearX = shearX;
            // Shifts X the opposite way: shear 0.2 with height 100 moves X right by 10.
            X += (shearX * 0.5f) * Height;
        }
        /// <summary>
        /// Perform a shear transformation on the Y axis, keeping the right side fixed.
        /// </summary>
        public void ApplyShearYFromRight(float shearY)
        {
            ShearY = shearY;
            // Shifts Y by half the shear times the width: shear 0.2 with width 100 moves Y up by
            // 10.
            Y -= (shearY * 0.5f) * Width;
        }
        /// <summary>
        /// Perform a shear transformation on the Y axis, keeping the left side fixed.
        /// </summary>
        public void ApplyShearYFromLeft(float shearY)
        {
            ShearY = shearY;
            // Shifts Y the opposite way: shear 0.2 with width 100 moves Y down by 10.
            Y += (shearY * 0.5f) * Width;
        }
        /// <summary>
        /// Perform a rotation transformation on the object honoring a particular point of rotation.
        /// </summary>
        public void RotateAt(float angle, PointF rotOrigin)
        {
            // Sets the absolute angle and rotates the current center around rotOrigin by that same
            // angle. Example: center (10,0), origin (0,0) and angle 90 give cos 0 and sin 1,
            // moving the center to (0,10). The center turns by the full angle on every call.
            this.Angle = angle;

            var cos = (float)Math.Cos(DXHelper_Angle.ToRadians(angle));
            var sin = (float)Math.Sin(DXHelper_Angle.ToRadians(angle));

            var pTemp = DXExtensions_Point.Minus(Center, rotOrigin);

            Center = new PointF(cos * pTemp.X - sin * pTemp.Y + rotOrigin.X,
                                sin * pTemp.X + cos * pTemp.Y + rotOrigin.Y);
        }

        /// <summary>
        /// True only while the game's edit object is this one and the left button is held.
        /// </summary>
        public bool IsBeingEdited
        {
            get
            {

                return (DXGame.Current.EditObject == this && DXMouseState.Current.LeftButtonPressed);
            }
        }
        #endregion

        #region Methods to manage the hierarchy of objects
        /// <summary>
        /// Clears the precomputed flag, so the precomputed conversion paths refresh their matrices
        /// until the next precompute.
        /// </summary>
        public void RemoveFromScene()
        {
            if (_Scene != null)
                _Scene.RemoveObject(this);
            IsWorldMatrixInitialized = false;
        }
        public void RemoveFromParent()
        {
            if (_Parent != null)
                _Parent.RemoveObject(this);
            IsWorldMatrixInitialized = false;
        }

        /// <summary>
        /// Takes one of three paths. With no current parent, it uses AddObject, which rejects an
        /// object already in a scene. When the two parents are in different scenes, it removes and
        /// re-adds the object, firing scene events. Within one scene, only the child lists change
        /// and no scene callbacks run.
        /// </summary>
        public void ChangeParent(DXObject parent)
        {

            if (parent == _Parent) return;

            var oldParent = _Parent;
            if (oldParent == null)
            {
                parent.AddObject(this);
            }
            else if (_Parent.Scene != parent.Scene)
            {
                RemoveFromParent();
                parent.AddObject(this);
            }
            else
            {
                // The object is moved by hand; unlike RemoveObject and AddObject, this fires
                // neither OnChildRemoved nor OnChildAdded.
                var childIndex = oldParent.GetChildIndex(this);
                if (childIndex >= 0)
                    oldParent._Children.RemoveAt(childIndex);

                if (oldParent._VisibleChildren != null)
                    oldParent._VisibleChildren.Remove(this);

                _Parent = parent;

                if (_Parent._Children == null)
                    _Parent._Children = new List<DXObject>();

                // Inserted in Z order into the new parent's list; the new parent's
                // _VisibleChildren is left unchanged.
                _Parent.AddObjectToChildrenList(this);
            }
        }
        #endregion

        #region  Check If Object Doesn't Render

        /// <summary>
        /// Invoke it in the beginiing of OnRender Always
        /// if the result is false finish the OnRender method
        /// </summary>
        /// <returns></returns>
        internal bool CheckSkipRenderingInNextFrame()
        {
            // With a pending skip, the request is cleared unless the default is set, the visible
            // children are emptied, and false tells the caller not to draw. Without one, the
            // request is re-armed when the default is set. So with the default false, setting the
            // flag skips exactly one frame; with the default true, the first call draws and later
            // calls skip.
            if (SkipRenderingInNextFrame == true)
            {
                if (DefaultValueForSkipRenderingInNextFrame == false)
                    SkipRenderingInNextFrame = false;

                if (_VisibleChildren != null)
                    _VisibleChildren.Clear();

                return false; // don't render
            }

            if (DefaultValueForSkipRenderingInNextFrame)
                SkipRenderingInNextFrame = true;

            return true; //render
        }

        #endregion

        #region Helper Methods
        /// <summary>
        /// Diagnostic text listing the reasons this object may not appear, or All OK! when none
        /// apply.
        /// </summary>
        [ExcludeFromSerialization]
        public string WhyIsNotVisible
        {
            get
            {
                string retorno = "";
                if (_Scene == null)
                    retorno += "\n" + "- Scene = null (It is not in the scene)";

                if (Image == null)
                    retorno += "\n" + "- Image = null";
                else if (Image.Size.IsEmpty)
                    retorno += "\n" + "- Image Size is Empty";

                if (Width == 0)
                    retorno += "\n" + "- Width = 0";
                if (Height == 0)
                    retorno += "\n" + "- Height = 0";

                if (Visible == false)
                    retorno += "\n" + "- Visible = false";

                if (Opacity == 0)
                    retorno += "\n" + "- Opacity = 0";
                if (OpacityComputedWithParent == 0)
                    retorno += "\n" + "- OpacityComputedWithParent = 0";

                if (IsCliped == true)
                    retorno += "Is Cliped";

                // Tests the cached pixel area from the last precompute against the screen area.
                if (_Scene != null)
                {
                    if (DXScene.ScreenArea.IntersectsWith(_PixelArea) == false)
                        retorno += "Pixel Area does not intersect Screen Area.";
                }

                if (this is DXTextObject && string.IsNullOrWhiteSpace((this as DXTextObject).Text))
                    retorno += "Text is empty.";

                if (retorno == "")
                    return "All OK!";
                else
                    return retorno;
            }
        }
        #endregion
        #endregion

        #region IDXSpatialGridElement

        /// <summary>
        /// Spatial grid cell: the center truncated toward zero, so (12.7,-3.2) gives (12,-3).
        /// </summary>
        Point IDXSpatialGridElement.Cell
        {
            get
            {
                return Point.Truncate(this.Center);
            }
        }
        #endregion

        /// <summary>
        /// Orders by _Z alone, which BinarySearch on the child lists relies on. Objects with equal
        /// Z compare as equal whatever their identity.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            return _Z.CompareTo((obj as DXObject)._Z);
        }
    }
}
