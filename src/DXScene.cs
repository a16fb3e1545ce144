/*
 * Holds a tree of DXObject instances under one root object and turns it into a frame each time
 * RenderScene is called. A frame advances virtual time and scripts first. RenderObject then walks
 * the tree: it animates objects, applies anchors, culls against the camera and builds each
 * object's list of visible children. DrawScene sends those lists to the IDXRenderer in up to four
 * kinds of pass: global lighting into a texture, content below a post-processing object, optional
 * bloom blurs, and a final pass to the screen or to an offscreen image. Removals and AddObjectSafe
 * additions requested during rendering are queued and applied after drawing. The camera is the
 * root object's own scaling and position, read and written through CameraArea, and mouse picking
 * reuses the draw order recorded by the previous draw.
 */
#pragma warning disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;



namespace CyvaNex
{        
	/// <summary>
	/// Most screen, timing and quality settings are static, so every instance shares them,
	/// including the temporary scenes built by RenderObjectToImage.
	/// </summary>
	public class DXScene
	{
		/// <summary>
		/// Managed id of the thread that last ran Init; the constructor does not set it.
		/// </summary>
		public static int MainThreadID;
		/// <summary>
		/// Managed id of the thread that constructed this scene.
		/// </summary>
		internal int _CurrentThreadID;

		/// <summary>
		/// Guards _ObjectsToRemove, which RenderObject can fill from the worker callbacks of
		/// DXHelper_Task.For while root children are processed.
		/// </summary>
		private static DXSimpleLock _LockObjectsToRemove = new DXSimpleLock();
		/// <summary>
		/// Guards _CurrentObjectsAtMousePixel during that same root-children pass.
		/// </summary>
		private static DXSimpleLock _LockObjectsAtPixel = new DXSimpleLock();
		/// <summary>
		/// Guards _DrawEndObjectsList, which collects ForceRenderToEnd objects during the
		/// root-children pass.
		/// </summary>
		private static DXSimpleLock _LockDrawEndObjects = new DXSimpleLock();		

		private TAutoCameraMode _AutoCameraMode;
		public TAutoCameraMode AutoCameraMode { get { return _AutoCameraMode; } set { _AutoCameraMode = value; } }

		/// <summary>
		/// Read by FrameRateLabel in Full mode, which shows their ratio as a percentage and then
		/// zeroes both.
		/// </summary>
		internal static int NDrawCalls = 0;
		internal static int NObjectDrawn = 0;


		/// <summary>
		/// Set by the constructor and by every RenderScene call; RenderObjectToImage points it back
		/// at the game scene when it finishes.
		/// </summary>
		private static DXScene _Current = null;
		public static DXScene Current { get { return _Current; } }		


		/// <summary>
		/// Global random generator.
		/// </summary>
		public static DXRandom GlobalRandom = new DXRandom();     


		public static long DefaultTotalTextureMemory = 250*1024*1024; // 250 MB
		public static bool Option_Multithread = true; // Multithreading in drawing algorithms. 
		public static bool Option_ClearBackground = true;

		/// <summary>
		/// Reset to false at the start of each frame's tree pass in RenderScene.
		/// </summary>
		public static bool UsePreviousFrameForComputing = false;		

		/// <summary>
		/// Screen rectangle of the previous frame. ApplyObjectAnchor compares it with the current
		/// ScreenArea to get the resize delta, so RenderScene fills it before the first
		/// RenderObject call of a frame.
		/// </summary>
		private RectangleF? _LastScreenRect;
		
		private List<DXScript> _Scripts = new List<DXScript>();     

		private bool _Paused = false;          
		private bool _Initialized = false;
		private IDXRenderer _Renderer;		
		/// <summary>
		/// True from the first RenderObject call of a frame until RenderScene clears it after
		/// DrawScene. While it is set, RemoveObject and AddObjectSafe queue their work and
		/// NewObject throws.
		/// </summary>
		private bool _RenderingObjects = false;
		private Color _BackgroundColor = Color.Black;		

		private DXObject _RootObject = null;

		/// <summary>
		/// Every object registered in this scene, root included. Because it is a HashSet, each
		/// object appears once and its enumeration order is not the draw order.
		/// </summary>
		internal HashSet<DXObject> _Objects = new HashSet<DXObject>();

		/// <summary>
		/// The three virtual-space fields change together, and only through the ScreenVirtualSize
		/// setter.
		/// </summary>
		private static SizeF _ScreenVirtualSize = default(SizeF);
		private static float _ScreenVirtualUnit = 1f;
		private static RectangleF _ScreenVirtualArea = default(RectangleF);

		public static SizeF ScreenVirtualSize 
		{
			get { return _ScreenVirtualSize; }
			set
			{
				_ScreenVirtualSize = value;
				// Pixels per virtual unit along X; a 1920-pixel render area with a 1280-unit
				// virtual width gives 1.5.
				_ScreenVirtualUnit = DXScreenParameters.Current.RenderArea.Width / _ScreenVirtualSize.Width;
				_ScreenVirtualArea = new RectangleF(0, 0, _ScreenVirtualSize.Width, _ScreenVirtualSize.Height);
			}
		}
		public static RectangleF ScreenVirtualArea { get { return _ScreenVirtualArea; } }

		public static float Unit { get { return _ScreenVirtualUnit; } }
		public static float ScreenVirtualUnit { get { return _ScreenVirtualUnit; } }
		/// <summary>
		/// Computed from the current screen width on each read, so, unlike Unit, it follows a
		/// resize without the setter being called again.
		/// </summary>
		public static float ScreenVirtualRatio { get { return ScreenArea.Width / _ScreenVirtualSize.Width; } }

		internal static bool _ScreenParametersChanged = false;
		public static bool ScreenParametersChanged
		{
			get { return _ScreenParametersChanged; }
			set
			{
				if (_ScreenParametersChanged != value)
				{
					_ScreenParametersChanged = value;				
				}
			}
		}

		private static bool _VSync = true;

		internal static bool _BlurEnabled = true;
		public static bool BlurEnabled { get { return _BlurEnabled; } set { _BlurEnabled = value; } }

		/// <summary>
		/// Changing VSync raises ScreenParametersChanged, so the next RenderScene calls
		/// DXPlatform.Current.OnScreenParametersChanged; setting the current value again does
		/// nothing.
		/// </summary>
		public static bool VSyncEnabled 
		{
			get { return _VSync; }
			set
			{
				if (value == _VSync) return;
				_VSync = value;
				ScreenParametersChanged = true;
			}
		}	

		/// <summary>
		/// X and Y are always 0 and only the size comes from the render area, so any offset of the
		/// render area is not part of this rectangle.
		/// </summary>
		public static Rectangle ScreenArea 
		{ 
			get 
			{
				var r = DXScreenParameters.Current.RenderArea;
				return new Rectangle(0, 0, r.Width, r.Height);
			} 			
		}

		/// <summary>
		/// Client area in window mode or screen bounds in full screen, refreshed by
		/// UpdateWindowArea at the start of every frame.
		/// </summary>
		public static Rectangle WindowArea;
		public static Size WindowSize { get { return WindowArea.Size; } }
		public static float? FixedAspectRatio { get { return DXScreenParameters.Current.FixedAspectRatio; } }
		
		public bool GlobalLightEnable { get; set; }
		public Color GlobalLightColor { get; set; }
		public int GlobalLightZ { get; set; }
		public bool GlobalLightUseMaxValue { get; set; }
		public int GlobalLightUseMaxDimension { get; set; }

		/// <summary>
		/// Size of the lighting texture. When GlobalLightUseMaxDimension is 0 it is the full screen
		/// size; otherwise the longer side is limited by that value and the shorter side keeps the
		/// screen's ratio.
		/// </summary>
		public Size GlobalLightSize
		{
			get
			{
				var screenSize = ScreenArea.Size;
				if (GlobalLightUseMaxDimension == 0) return screenSize;
				if (screenSize.Width >= screenSize.Height)
				{
					int lw = DXMath.Limit(1, GlobalLightUseMaxDimension, screenSize.Width);
					// A 1920x1080 screen with the width limited to 512 gives a height of
					// 1080*512/1920 = 288; integer division truncates any fraction.
					return new Size(lw, screenSize.Height * lw / screenSize.Width);
				}
				else
				{
					// Portrait screens apply the same rule with width and height swapped.
					int lh = DXMath.Limit(1, GlobalLightUseMaxDimension, screenSize.Height);
					return new Size(screenSize.Width * lh / screenSize.Height, lh);
				}
			}
		}

		internal DXObject.TImageFilter _DefaultImageFilter = DXObject.TImageFilter.Linear;
		public DXObject.TImageFilter DefaultImageFilter { get { return _DefaultImageFilter; } set { _DefaultImageFilter = value; } }
		

		/// <summary>
		/// Multiplies the real time each frame adds to virtual time; 1 runs the scene at real
		/// speed.
		/// </summary>
		private static float _GlobalSpeed = 1.0f;		
		public static float GlobalSpeed { get { return _GlobalSpeed; } set { _GlobalSpeed = value; } }
		internal static double _MinFrameDuration = 0;   // Velocidad máxima de escena. ms mínimos entre frame y frame. Con 0 no se limita.
		internal static double _MaxFrameDuration = 5000;   // Evita saltos grandes. 
		
		internal double _Ticks = 0;                    
		internal double _LastTicks = 0;
		internal double _VirtualTime = 0;
		internal int _VirtualTimeInt = 0;
		internal double _LastVirtualTime = 0;
		internal float _FrameRateLabelValue = 0;
		internal double _FrameRate = 0;
		internal long _NRenderedFrames = 0;
		internal long _NFramesLastComputation = 0;
		internal double _LastComputedFrameRateTime = 0;
		/// <summary>
		/// Virtual milliseconds between frame-rate measurements.
		/// </summary>
		internal long _IntervalFrameRateComputing = 3000;
		internal double _TimeProcessingScene = 0;
		internal double _TimeProcessingRenderer = 0;
		private static double _TotalTimeRendering = 0;
		public static TFrameRateLabel FrameRateLabelType = TFrameRateLabel.None;
		public static string ExtraFrameRateText { get; set; }
		private StringBuilder _SBFrameRateLabel = new StringBuilder();
		/// <summary>
		/// Builds a multi-line diagnostics text on every read. In Full mode each read also zeroes
		/// the draw-call counters, so the draw-call figure covers only the time since the previous
		/// read.
		/// </summary>
		public string FrameRateLabel
		{ 
			get 
			{
				// A new builder is made on each read, so text never accumulates between reads.
				_SBFrameRateLabel = new StringBuilder();
				_SBFrameRateLabel.Append(
					string.Format("FPS: {0} ({1})",
					 _FrameRateLabelValue.ToString("F00"),
					 Factor60FPS.ToString("N2")
					 ));
				_SBFrameRateLabel.Append("\n" + "Speed: ");
				_SBFrameRateLabel.Append(DXGame.Current.GameSpeed.ToString("P0") + " " + DXGame.Current.GameTimeInSeconds);
				_SBFrameRateLabel.Append("\n" + "Draw: ");
				_SBFrameRateLabel.Append(DXGame.Current._ThreadRenderUsage.ToString("P0"));
				_SBFrameRateLabel.Append("\n" + "Logic: ");
				_SBFrameRateLabel.Append(DXGame.Current.IALogicUsageFactor.ToString("P0"));
				_SBFrameRateLabel.Append("\n" + "Physics: ");
				_SBFrameRateLabel.Append(DXGame.Current.PhysicsUsageFactor.ToString("P0"));
				_SBFrameRateLabel.Append("  " + DXGame.Current._PhysicsSpeedFactor.ToString("P0"));
				_SBFrameRateLabel.Append("\n" + "PathF: ");
				_SBFrameRateLabel.Append(DXGame.Current._ThreadPathfindingUsage.ToString("P0"));
				_SBFrameRateLabel.Append(" (" + DXWorldGrid.PendingPathfindingCount );
				_SBFrameRateLabel.Append(", " + DXWorldGrid.RecentPaths.Count);
				_SBFrameRateLabel.Append(")");

				_SBFrameRateLabel.Append(" " + ExtraFrameRateText);

				// FPS mode stops after the timing, usage and pathfinding lines; with any other
				// value the remaining counters are appended.
				if (FrameRateLabelType == TFrameRateLabel.FPS) 
					return _SBFrameRateLabel.ToString();
				
				_SBFrameRateLabel.Append("\n" + "TVirtual: " + _LastVirtualTime.ToString("F00"));

				if (NObjectDrawn > 0)
				{
					// NDrawCalls as a share of NObjectDrawn; for example, 30 calls for 120 objects
					// shows 25%.
					_SBFrameRateLabel.Append("\n" + "Draw Calls: " + ((float)NDrawCalls / (float)NObjectDrawn).ToString("P0"));
					NObjectDrawn = 0; NDrawCalls = 0;
				}
				_SBFrameRateLabel.Append("\n" + "Memory: " + (DXHelper_Environment.RAMinUse / 1048576.0f).ToString("F02") + " MB");

				// IMAGES
				_SBFrameRateLabel.Append("\n\n" + "IMAGES: " + DXImage.TotalInstances +
					" (" + (DXImage.TotalBytesInMemory / 1048576.0f).ToString("F02") + " MB)");
				_SBFrameRateLabel.Append("\n" + "In Memory: " + DXImage.NInstancesInMemory);
				_SBFrameRateLabel.Append("\n" + "In GPU: " + DXImage.TotalInstancesInGPU + " (" + (DXImage.TotalBytesInGPU / 1048576.0f).ToString("F02") + " MB)");

				// SOUNDS
				if (DXSoundSystem.Initialized) _SBFrameRateLabel.Append("\n\n" + "SOUNDS: ");
				_SBFrameRateLabel.Append(DXSoundSystem.NSoundsCached + 
					" (" + (DXSoundSystem.GetCacheSize() / 1048576.0f).ToString("F02") + " MB)" + " (Now: " + DXSoundSystem.CurrentSounds.Count + ")");

				// OBJECTS
				_SBFrameRateLabel.Append("\n\n" + "OBJECTS: " + _Objects.Count());
				_SBFrameRateLabel.Append("\n" + "Sce: " + _NObjectsDrawn.ToString() + "  Mem: " + DXObject.InstancesInMemory.ToString());

				// Up to ten concrete object types with the most instances in the scene, largest
				// count first.
				var query = _Objects.GroupBy(o => o.GetType()).OrderByDescending(g => g.Count()).Take(10).ToDictionary(g => g.Key, g => g.Count());
				foreach (var q in query)
				{
					_SBFrameRateLabel.Append("\n" + q.Key.Name.ToString() + ": " + q.Value);
				}


				// ENTITIES
				_SBFrameRateLabel.Append("\n\n" + "ENTITIES: " + DXGame.Current._Entities.Count);
				// Counts only objects whose pixel area is visible and that carry an entity.
				_SBFrameRateLabel.Append("\n" + "Scn: " + _Objects.Where(o => o.IsPixelAreaVisible).Count(o => o.Entity != null) );

				_SBFrameRateLabel.Append("  Mem: " + DXEntity.InstancesInMemory.ToString());
				// The same top-ten grouping, by entity type, over the objects that carry an
				// entity.
				var query2 = _Objects
					.Where(o => o.Entity != null)
					.Select(o => o.Entity)
					.GroupBy(o => o.GetType()).OrderByDescending(g => g.Count()).Take(10).ToDictionary(g => g.Key, g => g.Count());
				foreach (var q in query2)
				{
					_SBFrameRateLabel.Append("\n" + q.Key.Name.ToString() + ": " + q.Value);
				}

				

				if (DXPhysicWorld.Bodies != null)
				{
					_SBFrameRateLabel.Append("\n\n" + "BODIES: " + DXPhysicWorld.Bodies.Count());
				}
				return _SBFrameRateLabel.ToString(); 
			} 
		}
		/// <summary>
		/// Incremented once per RenderScene call that reaches an initialized scene.
		/// </summary>
		public int Render_Iteration { get; private set; }

		internal DXRenderMode RenderMode { get { return _RenderMode; } set { _RenderMode = value; } }
		/// <summary>
		/// Setting true switches to Ilumination mode. Setting false always resets RenderMode to
		/// Normal, even if another mode such as RenderToBitmap was active.
		/// </summary>
		internal bool DrawingIlumination { get { return _RenderMode == DXRenderMode.Ilumination; } set { _RenderMode = value == true ? DXRenderMode.Ilumination : DXRenderMode.Normal; } }

		public int TotalVideoMemoryInUse
		{
			get { return 0; }			
		}

		private DXRenderMode _RenderMode = DXRenderMode.Normal;
		/// <summary>
		/// As with DrawingIlumination, setting false resets RenderMode to Normal whatever mode was
		/// active.
		/// </summary>
		internal bool DrawingToImage { get { return _RenderMode == DXRenderMode.RenderToBitmap; } set { _RenderMode = value == true ? DXRenderMode.RenderToBitmap : DXRenderMode.Normal; } }

		public IDXRenderer Renderer { get { return _Renderer; } }

		
		/// <summary>
		/// List of scripts.
		/// </summary>
		public List<DXScript> Scripts
		{
			get { return _Scripts; }
			set { _Scripts = value; }
		}

		/// <summary>
		/// Indicates if scripts are paused.
		/// </summary>
		public bool Paused
		{
			get { return _Paused; }
			set { _Paused = value; }
		}

		

		/// <summary>
		/// Null until Init receives a root object, and null again after Clear.
		/// </summary>
		public DXObject RootObject 
		{ 
			get { return _RootObject; }
			private set { _RootObject = value; }
		}

		/// <summary>
		/// Color of background used in clear operation.
		/// </summary>
		public Color BackgroundColor 
		{ 
			get { return _BackgroundColor; }
			set { _BackgroundColor = value; }
		}

		/// <summary>
		/// When this object is set and belongs to a scene, RenderScene fits the camera to its inner
		/// area every frame and rotates the root around its center.
		/// </summary>
		public DXObject CameraObject { get; set; }

		/// <summary>
		/// Last frame's elapsed milliseconds relative to a 60 FPS frame: 16.67 ms gives about 1.0
		/// and 33.3 ms gives about 2.0. It is 0 when no time was counted.
		/// </summary>
		public double Factor60FPS { get { return _ElapsedTime == 0 ? 0 : _ElapsedTime * 0.06; } }        

		/// <summary>
		/// Sorted by the draw positions recorded during the last DrawScene, which trail the tree by
		/// one frame.
		/// </summary>
		public IEnumerable<DXObject> ObjectsZOrderedAscending { get { return _Objects.OrderBy(o => o._DrawPosition); } }

		public IEnumerable<DXObject> ObjectsZOrderedDescending { get { return _Objects.OrderByDescending(o => o._DrawPosition); } }

		/// <summary>
		/// Removals requested while rendering; after DrawScene, RenderScene calls RemoveObject on
		/// each entry.
		/// </summary>
		private List<DXObject> _ObjectsToTemoveAfterRendering = new List<DXObject>();
		/// <summary>
		/// Keyed by object, with the requested parent as value. A second AddObjectSafe of the same
		/// object in one frame throws, because Dictionary.Add rejects a duplicate key.
		/// </summary>
		private Dictionary<DXObject, DXObject> _ObjectsToAddAfterRendering = new Dictionary<DXObject, DXObject>();

		public IEnumerable<DXObject> Objects { get { return _Objects; } }          

		/// <summary>
		/// Objects whose handlers PerformEventsRemoving unsubscribes from the four scene events.
		/// </summary>
		public HashSet<DXObject> _ObjectsToRemoveEvents = new HashSet<DXObject>();


		public IEnumerable<DXObject> ObjectsOrderedByID { get { return _Objects.OrderBy((o) => o.ID); } }
		
		/// <summary>
		/// Pre-order walk over every child, whatever its visibility.
		/// </summary>
		private void EnumObjectsRecursive(List<DXObject> objectList, DXObject o)
		{         
			objectList.Add(o);

			if (!o.HasChildren) return;

			foreach (var c in o.ChildrenList)
			{
				EnumObjectsRecursive(objectList, c);
			}
		}

		/// <summary>
		/// Pre-order walk in ascending Z. The starting object is always added, but the walk
		/// descends only into visible children.
		/// </summary>
		private void EnumObjectsOrderedZAscendingRecursive(List<DXObject> objectList, DXObject o)
		{
			objectList.Add(o);

			if (!o.HasChildren) return;

			foreach (var c in o.ChildrenOrderedZAscending)
			{
				if (c.Visible) EnumObjectsOrderedZAscendingRecursive(objectList, c);
			}
		}

		/// <summary>
		/// Post-order walk in descending Z: children come first, so the list ends with the starting
		/// object.
		/// </summary>
		private void EnumObjectsOrderedZDescendingRecursive(List<DXObject> objectList, DXObject o)
		{
			if (o.HasChildren)
			{
				foreach (var c in o.ChildrenOrderedZDescending)
				{
					if (c.Visible) EnumObjectsOrderedZDescendingRecursive(objectList, c);
				}
			}

			objectList.Add(o);
		}

		/// <summary>
		/// Because ScreenArea's X and Y are always 0, the point comes back unchanged.
		/// </summary>
		public Point ApplyAspectRatioOnPixel(Point pPixel)
		{
			return new Point(-ScreenArea.X + pPixel.X, -ScreenArea.Y + pPixel.Y);
		}      
       
		/// <summary>
		/// Creates, links and registers an object in one step. It throws while objects are being
		/// rendered, and parentObject must not be null because its ChildrenList is used directly.
		/// </summary>
		public DXObject NewObject(string id, DXImage image, DXObject parentObject)
		{
			CheckNotRenderingObjects();
			DXObject objTest = new DXObject(id, image);
			objTest.Parent = parentObject;
			objTest.Scene = this;
			parentObject.ChildrenList.Add(objTest);
			_Objects.Add(objTest);
			return objTest;
		}

		/// <summary>
		/// Attaches the new object to the current root, so RootObject must already exist.
		/// </summary>
		public DXObject NewObject(string id, DXImage image)
		{
			return NewObject(id, image, RootObject);
		}

		/// <summary>
		/// Rescales a screen pixel from the ScreenArea rectangle into the virtual rectangle.
		/// </summary>
		public static PointF PixelPointToVirtualPoint(PointF point)
		{
			return point.ChangeCoordinates((RectangleF)ScreenArea, new RectangleF(0, 0, ScreenVirtualSize.Width, ScreenVirtualSize.Height));
		}

		/// <summary>
		/// With no parent given, the object goes under the root. If the scene has no root yet, it
		/// becomes the root through Init, which also clears scripts and resets the clock.
		/// </summary>
		public void AddObject(DXObject o, DXObject objectParent = null)
		{			
			if (objectParent == null)
			{
				if (_RootObject == null) 
					Init(o);
				else 					
					_RootObject.AddObject(o);
			}
			else 
				objectParent.AddObject(o);
		}

        /// <summary>
        /// For callers that may run during rendering: while _RenderingObjects is set, the add is
        /// queued and RenderScene applies it after drawing.
        /// </summary>
        public void AddObjectSafe(DXObject o, DXObject objectParent = null)
        {
            if (_RenderingObjects)
                _ObjectsToAddAfterRendering.Add(o, objectParent);
            else
                AddObject(o, objectParent);
        }

		/// <summary>
		/// Removing the root clears the whole scene but keeps GPU images. During rendering the
		/// removal is queued; otherwise the subtree leaves the scene and is unlinked from its
		/// parent.
		/// </summary>
		public void RemoveObject(DXObject o)
		{
			// Objects already outside a scene are ignored, so a second queued removal of the same
			// object does nothing.
			if (o._Scene == null) return;

			if (o == _RootObject)
			{
				Clear(false); return;
			}

			if (_RenderingObjects)
			{
				_ObjectsToTemoveAfterRendering.Add(o); return;
			}

			// Clears the scene reference of the whole subtree before the object is unlinked.
			o.SetSceneToNullRecursive();

			if (o._Parent != null)
			{
				// Looks up the index so RemoveAt can be used; a negative index falls back to
				// removal by value.
				int pos = o._Parent.GetChildIndex(o);
				if (pos < 0)
				{
					o._Parent._Children.Remove(o);
				}
				else
				{
					o._Parent._Children.RemoveAt(pos);
				}
				// The parent is notified before the link is cleared, so the handler still sees
				// o._Parent set.
				o._Parent.OnChildRemoved(o);
				o._Parent = null;
			}
		}      

		/// <summary>
		/// Linear scan in HashSet order; when several objects share the ID, any one of them may be
		/// returned.
		/// </summary>
		public DXObject ObjectByID(string id)
		{
			foreach (var item in this.Objects)
			{
				if (item.ID == id) return item;
			}
			return null;
		}

		/// <summary>
		/// Scratch list reused by VisibleObjectsFromPixel. Callers receive this same instance, so
		/// its contents change on the next call.
		/// </summary>
		List<DXObject> _ObjectsAtPixel = new List<DXObject>(50);
		/// <summary>
		/// Objects under the mouse, filled by RenderObject during the tree pass and sorted topmost
		/// first when the pass ends.
		/// </summary>
		private List<DXObject> _CurrentObjectsAtMousePixel = new List<DXObject>(50);
		
		private Point _CurrentMouse;
		private DXObject _CurrentObjectAtMouse = null;

		/// <summary>
		/// Returns the objects that contain the pixel, topmost first. For the mouse position
		/// recorded this frame with force false, it returns the list built during rendering instead
		/// of rescanning.
		/// </summary>
		public List<DXObject> VisibleObjectsFromPixel(PointF pixel, bool force = false)
		{
			if (pixel == _CurrentMouse && !force) return _CurrentObjectsAtMousePixel;
			_ObjectsAtPixel.Clear();
			foreach (var o in _Objects)
			{
				// Skips objects that are hidden, invisible to picking, or lighting layers;
				// RenderObject applies the same filters when it builds the mouse list.
				if (o != null && o.IsPixelAreaVisible &&
					 o.PixelVisibilityMode != DXObject.TPixelVisibilityMode.Invisible &&
					 o.PreComputedVisible &&
					 o.BlendMode != DXObject.TBlendMode.Light &&
					 o.BlendMode != DXObject.TBlendMode.GlobalIlumination)
				{
					if (o.ContainsPixel(pixel))
					{
						_ObjectsAtPixel.Add(o);
					}
				}
			}
			// Sorting uses the draw positions assigned in the last DrawScene.
			_ObjectsAtPixel.Sort(CompareObjectsVisibility);
			return _ObjectsAtPixel;
		}

		/// <summary>
		/// Subtracting a from b orders descending, so an object drawn later, and therefore on top,
		/// comes first; positions 3 and 8 sort as 8, 3.
		/// </summary>
		int CompareObjectsVisibility(DXObject a, DXObject b)
		{
			return b._DrawPosition - a._DrawPosition;
		}

		public DXObject VisibleObjectFromPixel(PointF pixel)
		{
			// For the recorded mouse position, the prepared list is returned without any rescan.
			if (pixel == _CurrentMouse)
			{
				return _CurrentObjectsAtMousePixel.FirstOrDefault(); 
			}
			return this.VisibleObjectsFromPixel(pixel).FirstOrDefault();
		}

		public DXObject CurrentObjectAtMouse { get { return _CurrentObjectAtMouse; } set { _CurrentObjectAtMouse = value; } }
		public List<DXObject> CurrentObjectsAtMousePixel { get { return _CurrentObjectsAtMousePixel; } }
		
		/// <summary>
		/// Return the last child of better visible object if visible in point.
		/// </summary>
		public DXObject VisibleObjectFromMouse(Point pMouse, bool force = false)
		{
			// Picks the topmost click-enabled object, but returns null if any object drawn above
			// it is not its descendant, so a non-clickable cover blocks the click.
			List<DXObject> visibleObjects = null;
			if (pMouse == _CurrentMouse && !force)
			{
				visibleObjects = _CurrentObjectsAtMousePixel;
			}
			else
			{
				visibleObjects = this.VisibleObjectsFromPixel(pMouse, force);
			}

			if (visibleObjects.Count == 0) return null;

			// Finds the highest draw position among objects with mouse click interaction enabled.
			DXObject oMax = null; int valuemax = int.MinValue;
			foreach (var o in visibleObjects)
			{
				if (o.MouseClickInteractionEnabled && o._DrawPosition > valuemax)
				{
					oMax = o; valuemax = o._DrawPosition;
				}
			}

			if (oMax == null) return null;            
			foreach (var o in visibleObjects)
			{
				// Check if the object is top of all other visible objects.               
				if (oMax != o && o._DrawPosition > oMax._DrawPosition)
				{
					// Walks up from the higher object. Reaching oMax means it is a descendant
					// drawn over its ancestor, which does not block; reaching the top means an
					// unrelated object covers oMax.
					var ascendant = o.Parent;
					while (true)
					{
						if (ascendant == null) return null;
						if (ascendant == oMax) break;
						ascendant = ascendant.Parent;
					}
				}
			}
			return oMax;
		}

		/// <summary>
		/// Scans every scene object and leaves out the object itself.
		/// </summary>
		public IEnumerable<DXObject> ObjectsIntersecting(DXObject o)
		{
			return this.Objects.Where(oScene => oScene.IntersectsAreaWith(o) && oScene != o);
		}

		public double TotalTimeRendering 
		{ 
			get { return _TotalTimeRendering; } 
		}        

		public double VirtualTime { get { return _VirtualTime; } }

		public int VirtualTimeInt { get { return _VirtualTimeInt; } }

		/// <summary>
		/// Returns the current scene second rounded.
		/// </summary>
		public uint VirtualCurrentSecond { get { return (uint)(_VirtualTimeInt / 1000); } }

		/// <summary>
		/// Returns the current scene hundred (1/10 seconds) rounded.
		/// </summary>
		public uint VirtualCurrentHundredth { get { return (uint)(VirtualTime / 100); } }

		/// <summary>
		/// Returns the currect scene frame rounded.
		/// </summary>
		public uint VirtualCurrentFrame { get { return (uint)(60 * (VirtualTime / 1000)); } }

		/// <summary>
		/// MinFrameTime is the minimum number of virtual milliseconds between counted frames, and 0
		/// disables it. MaxFrameTime caps how much real time one frame may add, 5000 ms by default.
		/// </summary>
		public static double MinFrameTime { get { return _MinFrameDuration; } set { _MinFrameDuration = value; } }
		public static double MaxFrameTime { get { return _MaxFrameDuration; } set { _MaxFrameDuration = value; } }
		public float FrameRateLabelValue { get { return _FrameRateLabelValue; } set { _FrameRateLabelValue = value; } }
		/// <summary>
		/// Measured FPS relative to the monitor rate, capped at 1: 45 FPS on a 60 Hz display gives
		/// 0.75. Full-screen parameters supply their refresh rate; otherwise 60 is assumed.
		/// </summary>
		public float FrameSpeed
		{
			get
			{
				float MonitorRate = 60;
				if (DXScreenParameters.Current is DXScreenParameters_FullScreen)
					MonitorRate = (float)(DXScreenParameters.Current as DXScreenParameters_FullScreen).RefreshRate;
				if (_FrameRateLabelValue >= MonitorRate) return 1.0f;
				return (_FrameRateLabelValue / MonitorRate) * 1.0f;
			}
		}  
		  

		/// <summary>
		/// Advances the scene clock and returns how many virtual milliseconds this frame should
		/// simulate, or 0 when the frame comes sooner than MinFrameTime.
		/// </summary>
		private double ComputeSceneAvance()
		{			
			// On the first call after construction or Init both tick values equal now, so the
			// first frame advances by 0.
			if (_Ticks == 0)
			{
				_Ticks = DXHelper_Environment.Ticks;
				_LastTicks = _Ticks;
			}
			else
			{
				_LastTicks = _Ticks;
				_Ticks = DXHelper_Environment.Ticks;
			}			
						
			// Real time is capped and then scaled. A 12-second stall adds only 5000 ms, and at
			// GlobalSpeed 0.5 a 20 ms frame adds 10 virtual ms.
			double ElapsedTimeLimited = Math.Min(_MaxFrameDuration, _Ticks - _LastTicks);

			_VirtualTime += ElapsedTimeLimited * _GlobalSpeed;

			_VirtualTimeInt = (int)_VirtualTime;

			double localElapsedTime = _VirtualTime - _LastVirtualTime;
			
			// When the frame comes too soon, _LastVirtualTime is left alone, so elapsed time keeps
			// building until it reaches the minimum, and the frame is not counted.
			if (localElapsedTime < _MinFrameDuration)
			{
				localElapsedTime = 0;
			}
			else
			{
				// The frame rate is recomputed every 3000 virtual ms; 180 frames in 3000 ms gives
				// 180*1000/3000 = 60.
				if (_VirtualTime - _LastComputedFrameRateTime >= _IntervalFrameRateComputing)
				{
					_FrameRateLabelValue = ((_NRenderedFrames - _NFramesLastComputation) * 1000.0f) / (float)(_VirtualTime - _LastComputedFrameRateTime);
					_NFramesLastComputation = _NRenderedFrames;
					_LastComputedFrameRateTime = _VirtualTime;
				}
								
				_LastVirtualTime = _VirtualTime;
				// Carries the part beyond whole multiples of the minimum into the next frame. With
				// a 16 ms minimum and 20 ms elapsed, 20/16 = 1 and 20 - 16 = 4, so
				// _LastVirtualTime is set 4 ms back.
				if (_MinFrameDuration > 0) _LastVirtualTime -= (localElapsedTime - ((long)localElapsedTime / (long)_MinFrameDuration) * _MinFrameDuration); // mantiene el remainder;

				_NRenderedFrames++;
			}

			// Instantaneous rate capped at 1000; 20 ms gives 1000/20 = 50.
			if (localElapsedTime == 0) _FrameRate = 0;
			else _FrameRate = Math.Min(1000.0, 1.0 / localElapsedTime * 1000.0);

			return localElapsedTime;
		}

		internal double _ElapsedTime = 0;
		/// <summary>
		/// RenderScene sets it from ComputeSceneAvance and passes it to scripts and animations, so
		/// a value written from outside is replaced on the next frame.
		/// </summary>
		public double ElapsedTime 
		{ 
			get { return _ElapsedTime; } 
			set { _ElapsedTime = value; }
		}

		/// <summary>
		/// Runs one frame in this order: window update, clock, scripts, events, tree pass, camera,
		/// draw, then queued removals, queued additions and finished scripts.
		/// </summary>
		public void RenderScene()
		{						
			if (DXDebugOptions.DrawFrames)
				DXHelper_Console.Debug_WriteLine("RENDER FRAME " + Render_Iteration);

			// Update Window Parameters
			UpdateWindowArea();

			// Paired with DXImage.FinishFrame at the end of a full frame.
			DXImage.StartFrame();
		
			// The flag is cleared before the platform is notified, so a change raised inside the
			// callback carries over to the next frame.
			if (_ScreenParametersChanged)
			{
				_ScreenParametersChanged = false;
				DXPlatform.Current.OnScreenParametersChanged();
			}			
						
			_Current = this;

			var screenArea = DXScene.ScreenArea;
			// An empty render area ends the frame before time advances.
			if (screenArea.IsEmpty)
			{
				// Renderer does not have parameters Ready, so it cannot render
				return;
			}
			
			// Before Init has a root, only a frame cleared to the background color is presented,
			// and neither Render_Iteration nor time advances.
			if (!_Initialized)
			{
				_Renderer.StartScene(this, BackgroundColor, null);
				_Renderer.FinishScene();
				return;
			}		
						
			Render_Iteration++;				
						
			var screenVirtualSize = DXScene.ScreenVirtualSize;
			// If no virtual size was set, virtual units equal screen pixels from here on.
			if (screenVirtualSize.IsEmpty) 
			{
				var s = DXScene.ScreenArea;
				DXScene.ScreenVirtualSize = s.Size;
			}
          			
			// Must run before scripts and animations, which read _ElapsedTime.
			_ElapsedTime = ComputeSceneAvance();
            
			var tIniTime = DXHelper_Environment.Ticks;

			// Sound positions follow the camera center, which at this point still holds the
			// previous frame's camera.
			DXSoundSystem.ActorPosition = CameraCenter;

			if (!Paused)
			{
				// Iterates a copy so a script may add or remove scripts during Advance. A paused
				// scene skips scripts but still renders.
				foreach (var script in _Scripts.ToList())                    
					script.Advance(_ElapsedTime);
            }

            if (EventPreRender != null) EventPreRender();

            // Seeded on the first frame so that ApplyObjectAnchor sees a zero resize delta.
            if (_LastScreenRect == null)
                _LastScreenRect = DXScene.ScreenArea;

            if (EventRender != null) EventRender();


            // Refilled during the tree pass below.
            _DrawEndObjectsList.Clear();

            // Renderiza la escena en forma de árbol y carga una lista de objetos visibles en el orden de pintado.
            UsePreviousFrameForComputing = false;
            // Walks the whole tree from the root for animation, anchors, culling, visible-child
            // lists and mouse picking; this call also sets _RenderingObjects.
            RenderObject(RootObject);

            // Objects whose animation asked for removal are removed only after the walk has
            // finished.
            foreach (var o in _ObjectsToRemove)
                o.RemoveFromScene();

            _ObjectsToRemove.Clear();            

            // Runs after the tree pass, so the adjusted camera is drawn this frame, but
            // root-children culling used the camera snapshot taken at the start of the pass.
            ApplyAutoCameraMode();

            // Fits CameraArea to the camera object's inner area with rotation zeroed. It then
            // applies the camera angle to the root and shifts the root so the camera center stays
            // on the same pixel.
            if (CameraObject != null && CameraObject.Scene != null)
            {
                var angle = CameraObject.Angle;
                CameraObject.Angle = 0;
                CameraObject.Scene.RootObject.Angle = 0;
                var r = CameraObject.Scene.RootObject.ObjectAreaToObjectArea(CameraObject, CameraObject.InnerArea, false);
                CameraObject.Scene.CameraArea = r;
                var p = CameraObject.Scene.RootObject.ObjectPointToObjectPoint(CameraObject, CameraObject.InnerCenter);
                // Pixel position of the camera center while the root is unrotated.
                var posInScene = Current.RootObject.ObjectPointToPixelPoint(p);
                Current.RootObject.Angle = angle;
                var posInScene2 = Current.RootObject.ObjectPointToPixelPoint(p);
                // If rotating moves the center from (400,300) to (420,290), the root moves by
                // (-20,+10) to bring it back.
                Current.RootObject.X -= (posInScene2.X - posInScene.X);
                Current.RootObject.Y -= (posInScene2.Y - posInScene.Y);
                CameraObject.Angle = angle;
            }

            // The renderer time covers EventPreDraw and DrawScene.
            var tBeforeRenderer = DXHelper_Environment.Ticks;
            
            if (EventPreDraw != null) EventPreDraw();
			DrawScene();

			var tfinalTime = DXHelper_Environment.Ticks;
			
			_TimeProcessingRenderer = (tfinalTime - tBeforeRenderer);

            if (EventPostRender != null) EventPostRender();

			// Rendering is over, so RemoveObject and AddObject act immediately from here and the
			// queued requests can be applied.
			_RenderingObjects = false;
            
			// Removals run before additions, so an object both removed and re-added in the same
			// frame ends up attached.
			foreach (var o in _ObjectsToTemoveAfterRendering)
			{
				RemoveObject(o);
			}
			_ObjectsToTemoveAfterRendering.Clear();

			foreach (var p in _ObjectsToAddAfterRendering)
			{
				AddObject(p.Key, p.Value);
			}
			_ObjectsToAddAfterRendering.Clear();

			// Finished scripts are finalized and dropped after drawing, so they still ran this
			// frame.
			foreach (var script in _Scripts.ToList())
			{
				if (script.Finished)
				{
					script.PerformFinalization();
					_Scripts.Remove(script);
				}
			}

			// Kept for the next frame's anchor delta.
			_LastScreenRect = DXScene.ScreenArea;
			
			var tEndTime = DXHelper_Environment.Ticks;
			// Scene time spans from after the clock update to here, and it is added to the static
			// total.
			_TimeProcessingScene = (tEndTime - tIniTime);
			_TotalTimeRendering += _TimeProcessingScene;

			DXImage.FinishFrame();            
		}

		public static Bitmap RenderObjectToBitmap(DXObject o, int maxDimension)
		{
			return RenderObjectToBitmap(o, maxDimension, o.InnerArea);
		}

		/// <summary>
		/// Draws the object offscreen and converts the resulting texture into a Bitmap through the
		/// current scene's renderer.
		/// </summary>
		public static Bitmap RenderObjectToBitmap(DXObject o, int maxDimension, RectangleF cameraArea)
		{
            var result = RenderObjectToImage(o, maxDimension, cameraArea);            
            return Current._Renderer.BitmapFromTexture(result);            
		}

		internal Bitmap DrawToBitmapResult = null;

        public static DXImageNativeTexture RenderObjectToImage(DXObject o, int maxDimension)
        {
            return RenderObjectToImage(o, maxDimension, o.InnerArea);
        }

        /// <summary>
        /// Renders a detached object alone in a temporary scene into a texture whose longer side is
        /// maxDimension, then restores the object's parent, scaling and area.
        /// </summary>
        public static DXImageNativeTexture RenderObjectToImage(DXObject o, int maxDimension, RectangleF cameraArea)
        {
            // Returns null when the renderer cannot be enabled.
            if (!DXPlatform.Current.GetRenderer().Enabled)
            {
                DXPlatform.Current.GetRenderer().InitRenderer(null);
                if (!DXPlatform.Current.GetRenderer().Enabled)                 
                    return null;
            }

            // Only objects that are outside every scene are accepted.
            if (o.Scene != null) throw new Exception("RenderObjectToBitmap: The object cannot be rendered to bitmap if is already in the main scene.");

            // The constructor makes the temporary scene Current until it is set back below.
            DXScene scene = new DXScene();
            var parent = o.Parent;
            o.RemoveFromParent();
            // Init and the CameraArea setter change the root's scaling and position, so the
            // original values are saved here.
            var scaling = o.Scaling;
            var area = o.Area;
            scene.Init(o);
            scene.CameraArea = cameraArea;
            scene._Renderer = DXPlatform.Current.GetRenderer();

            // Draw to Bitmap mode
            scene.DrawingToImage = true;
            // Transparent Background
            scene.BackgroundColor = Color.Transparent;
            // Set Bitmap size.
            Size sz = new Size(maxDimension, maxDimension);
            // The longer camera side gets maxDimension; a 400x100 camera area with 200 gives
            // 200x50.
            if (cameraArea.Width > cameraArea.Height)
            {
                sz.Height = (int)((maxDimension * cameraArea.Height) / cameraArea.Width);
            }
            else
            {
                sz.Width = (int)((maxDimension * cameraArea.Width) / cameraArea.Height);
            }
            scene.DrawToBitmapSize = sz;
            scene._FrameImageRenderToImage = new DXImageNativeTexture("_FrameImageRenderToImage");
            scene._FrameImageRenderToImage.Size = sz;
            // Rendered twice; the first frame starts the new scene's clock with zero elapsed time.
            scene.RenderScene();
            scene.RenderScene();
            // Restores the game scene as Current.
            _Current = DXGame.Current.Scene;
            DXGame.Current.ClearEntities();
            o.RemoveFromScene();
            // Reattaches the object before restoring scaling and area, which the temporary scene's
            // camera setup had changed.
            if (parent != null)
                parent.AddObject(o);
            o.Scaling = scaling;
            o.Area = area;
            return scene._FrameImageRenderToImage;
        }

        /// <summary>
        /// Use to draw to image the scene.
        /// </summary>
        internal Size DrawToBitmapSize = new Size(100, 100);

		/// <summary>
		/// Ensures the state image and the mask are in GPU memory before the renderer draws the
		/// object.
		/// </summary>
		public void LoadObjectImages(DXObject o)
		{
			if (o.State._Image != null) 
				o.State._Image.LoadInGPU();
			if (o._MaskImage != null) 
				o._MaskImage.LoadInGPU();
		}

		/// <summary>
		/// Stack of active clip rectangles in render-area pixels; the scissor set on the renderer
		/// is the intersection of the rectangles on the stack.
		/// </summary>
		List<Rectangle> _ScissorRectangles = new List<Rectangle>();
		/// <summary>
		/// Counter that gives each drawn object its _DrawPosition. It is reset before the offscreen
		/// pass and before the content passes.
		/// </summary>
		public int _NObjectsDrawn;
		List<DXObject> _DrawEndObjectsList = new List<DXObject>(100);

		/// <summary>
		/// True while DrawEndObjects runs, so ForceRenderToEnd objects are not skipped.
		/// </summary>
		bool _DrawingEndObjects = false;
		/// <summary>
		/// True once the end objects were drawn in the current pass; it is reset before each pass
		/// that draws the tree.
		/// </summary>
		bool _DrawnEndObjects = false;

		/// <summary>
		/// The first root child with Z at or above this value triggers drawing the end objects
		/// before it; with int.MinValue that is the first root child drawn.
		/// </summary>
		public static int ZForDrawToEndObjects = int.MinValue;
		public static DXQuality4Type ShaderQuality = DXQuality4Type.High;
		
		private DXImageNativeTexture _FrameImageIlumination;
		private DXImageNativeTexture _FrameImageRenderToImage;
		private DXImageNativeTexture _FrameImagePostprocessing;
		private DXImageNativeTexture _FrameImagePostprocessingAux;
		private DXImageNativeTexture _FrameImagePostprocessingAux2;


		/// <summary>
		/// DXObject to draw all the global ilumination.
		/// </summary>
		internal DXObject _OIlumination;
        /// <summary>
        /// Post-processing object. In the first pass the content below it is drawn into its
        /// texture; in the second it is drawn with that texture and its effect, followed by the
        /// content above it.
        /// </summary>
        internal DXObject _OPostProcessing;
        internal DXObject _OPostProcessingAux;

        /// <summary>
        /// Setting it enables post-processing. It is called each frame with the post-processing
        /// object, so that object can be configured before drawing.
        /// </summary>
        public Action<DXObject> OnPostProcessing;

        /// <summary>
        /// Z given to the post-processing objects; root children sorted after them are drawn after
        /// the effect.
        /// </summary>
        public int PostProcessingMaxZ = 2147483637;
        /// <summary>
        /// Index of _OPostProcessing in the root's visible children, which separates the first pass
        /// from the second.
        /// </summary>
        int _OPostProcessingIndexInVisibleChildren = -1;

		/// <summary>
		/// Draws the visible-child lists prepared by the tree pass. It holds DXGame.SyncDrawing
		/// throughout, checks the renderer before each start and finish, and returns false when the
		/// renderer is disabled or when an exception occurs outside a debugger.
		/// </summary>
		private bool DrawScene()
		{
			try
			{
				if (!_Renderer.Enabled)
				{
					_Renderer.InitRenderer(null);
					if (!_Renderer.Enabled)
						return false;
				}

				lock (DXGame.SyncDrawing)
				{
					_ScissorRectangles.Clear();

					// DrawingToBitmap					
					if (DrawingToImage)
					{
						// Offscreen mode uses one pass into _FrameImageRenderToImage, with no
						// lighting and no post-processing.
						if (_FrameImageRenderToImage == null)
							_FrameImageRenderToImage = new DXImageNativeTexture("_FrameImageRenderToImage");

						_FrameImageRenderToImage.Size = DrawToBitmapSize;
						if (!_Renderer.Enabled) return false;
						_Renderer.StartScene(this, BackgroundColor, _FrameImageRenderToImage);
						_DrawnEndObjects = false;
						_NObjectsDrawn = 0;
						DrawObject(RootObject);
						if (!_DrawnEndObjects) DrawEndObjects();
						if (!_Renderer.Enabled) return false;
						_Renderer.FinishScene();
						return true;
					}


					// Lighting pass: only Light and LightAndBright objects are drawn, over
					// GlobalLightColor, into a texture of GlobalLightSize.
					if (GlobalLightEnable)
					{
						DrawingIlumination = true;
                        _OIlumination.Area = DXScene.WindowArea;
						if (_FrameImageIlumination == null)
						{
							_FrameImageIlumination = new DXImageNativeTexture("_FrameImageIlumination");
							_FrameImageIlumination.EnableMipmaps = false;
						}
						_FrameImageIlumination.Size = GlobalLightSize;
						if (!_Renderer.Enabled) return false;
						_Renderer.StartScene(this, GlobalLightColor, _FrameImageIlumination);
						_DrawnEndObjects = false;
						DrawObject(RootObject);
						if (!_DrawnEndObjects) DrawEndObjects();
						if (!_Renderer.Enabled) return false;
						_Renderer.FinishScene();
						// The lighting texture becomes a root child at GlobalLightZ, inserted into
						// the visible list for the later passes. The finally block removes it
						// again, so this repeats every frame.
						_OIlumination.Z = this.GlobalLightZ;
						AddObjectToRootAndUpdateVisibleChildren(_OIlumination);
						_OIlumination.Image = this._FrameImageIlumination;
					}
					

					DrawingIlumination = false;

					//  DrawingToBitmap == false
					_NObjectsDrawn = 0;

					// OnPostProcessing
					if (OnPostProcessing != null)
					{
						// The first pass draws the root children below the post-processing object
						// into a full-screen texture.
						RenderMode = DXRenderMode.PostProcessingFirstPass;
						if (_FrameImagePostprocessing == null)							
							_FrameImagePostprocessing = new DXImageNativeTexture("_FrameImagePostprocessing");							
						_FrameImagePostprocessing.Size = DXScene.ScreenArea.Size.Scale(1.0f);
						if (_OPostProcessing == null)
						{
							_OPostProcessing = new DXObject("PostProcessingFrame");
							_OPostProcessing.Image = _FrameImagePostprocessing;
							_OPostProcessing.State.AreaStyle = DXObjectState.TAreaStyle.AreaInPixels;
							_OPostProcessing.PixelVisibilityMode = DXObject.TPixelVisibilityMode.Invisible;
						}

						_OPostProcessing.Size = DXScene.ScreenArea.Size;
						_OPostProcessing.Z = PostProcessingMaxZ;
						// The callback may change the object's shader, image settings or Z before
						// the object is placed.
						OnPostProcessing(_OPostProcessing);

						// The object is inserted only after the callback, because the insert
						// position depends on its Z.
						AddObjectToRootAndUpdateVisibleChildren(_OPostProcessing);

                        // locate the postprocessing object in the root children list and draw first part of the array.
                        var rootChildren = _RootObject._VisibleChildren;
                        _OPostProcessingIndexInVisibleChildren = rootChildren.BinarySearch(_OPostProcessing);
                        var rootChildrenCount = rootChildren.Count;
                        if (rootChildren[_OPostProcessingIndexInVisibleChildren] != _OPostProcessing)
                        {
                            // The binary search may return another object with the same order, so search around it.
                            for (int p = 1; p < rootChildrenCount; p++)
                            {
                                // Checks alternately p places after and p places before the hit; a
                                // hit at 5 tries 6, 4, 7 and 3 until the object is found.
                                if ((_OPostProcessingIndexInVisibleChildren + p) < rootChildrenCount)
                                    if (rootChildren[_OPostProcessingIndexInVisibleChildren + p] == _OPostProcessing)
                                    { _OPostProcessingIndexInVisibleChildren += p;  break; }
                                if ((_OPostProcessingIndexInVisibleChildren - p) >= 0)
                                    if (rootChildren[_OPostProcessingIndexInVisibleChildren - p] == _OPostProcessing)
                                    { _OPostProcessingIndexInVisibleChildren -= p; break; }
                            }
                        }

                        if (!_Renderer.Enabled) return false;
						_Renderer.StartScene(this, BackgroundColor, _FrameImagePostprocessing);
						// In this mode DrawObject stops the root's child loop at the stored index.
						DrawObject(RootObject);
						if (!_Renderer.Enabled) return false;
						_Renderer.FinishScene();

						// Optional Bloom Second Pass 
						if (_OPostProcessing._ShaderEffect is DXShaderEffect_Bloom)
						{
							if (_OPostProcessingAux == null)
							{
								_OPostProcessingAux = new DXObject("PostProcessingFrameAux");
								_OPostProcessingAux.State.AreaStyle = DXObjectState.TAreaStyle.AreaInPixels;
								_OPostProcessingAux.PixelVisibilityMode = DXObject.TPixelVisibilityMode.Invisible;
								_OPostProcessingAux._IDMaterial = -1; // disable material.
								_OPostProcessingAux._ImageFilter = DXObject.TImageFilter.Linear;
							}
							_OPostProcessingAux.Size = DXScene.ScreenArea.Size;
							_OPostProcessingAux.Z = PostProcessingMaxZ;
                            // Blur textures are scaled by quality: 0.8 for High, 0.6 for Medium
                            // and 0.3 for Low.
                            float quality = 0.8f;
                            if (ShaderQuality == DXQuality4Type.Medium) quality = 0.6f;
                            if (ShaderQuality == DXQuality4Type.Low) quality = 0.3f;

                            if (_FrameImagePostprocessingAux == null)                                
                                _FrameImagePostprocessingAux = new DXImageNativeTexture("_FrameImagePostprocessingAux");
                            _FrameImagePostprocessingAux.Size = DXScene.ScreenArea.Size.Scale(quality);
                            
							if (_FrameImagePostprocessingAux2 == null)                                
                                _FrameImagePostprocessingAux2 = new DXImageNativeTexture("_FrameImagePostprocessingAux2");
                            _FrameImagePostprocessingAux2.Size = DXScene.ScreenArea.Size.Scale(quality);

							var shaderBloom = (_OPostProcessing._ShaderEffect as DXShaderEffect_Bloom);
							_OPostProcessingAux.ShaderEffect = shaderBloom;
							// Matrices are computed here because this object is drawn directly and
							// never goes through the tree pass.
							_OPostProcessingAux.PreComputeMatrixes();

							shaderBloom.Stage = DXShaderEffect_Bloom.TBloomStage.BlurHorizontal;
							_OPostProcessingAux.Image = _FrameImagePostprocessing;

							if (!_Renderer.Enabled) return false;
							_Renderer.StartScene(this, BackgroundColor, _FrameImagePostprocessingAux);
							DrawObject(_OPostProcessingAux);
							if (!_Renderer.Enabled) return false;
							_Renderer.FinishScene();
							
							shaderBloom.Stage = DXShaderEffect_Bloom.TBloomStage.BlurVertical;
							_OPostProcessingAux.Image = _FrameImagePostprocessingAux;
							if (!_Renderer.Enabled) return false;
							_Renderer.StartScene(this, BackgroundColor, _FrameImagePostprocessingAux2);
							DrawObject(_OPostProcessingAux);
							if (!_Renderer.Enabled) return false;
							_Renderer.FinishScene();

							shaderBloom.Stage = DXShaderEffect_Bloom.TBloomStage.Bloom;
							_OPostProcessing.Image = _FrameImagePostprocessing;
							_OPostProcessing._MaskImage = _FrameImagePostprocessingAux2;
						}

						// The second pass draws from the post-processing object upward onto the
						// screen, without drawing the root itself.
						RenderMode = DXRenderMode.PostProcessingSecondPass;                        
					}

					if (!_Renderer.Enabled) return false;
					// A null target draws to the screen.
					_Renderer.StartScene(this, BackgroundColor, null);
					_DrawnEndObjects = false;
					
					DrawObject(RootObject);
					if (!_DrawnEndObjects) DrawEndObjects();
					if (!_Renderer.Enabled) return false;
					_Renderer.FinishScene();

					RenderMode = DXRenderMode.Normal;

					return true;
				}
			}
			catch (Exception e)
			{
				// Under a debugger the exception propagates; otherwise it is logged and the frame
				// is reported as failed.
				if (DXGame.IsDebuggerAttached) throw e; //No estorba aquí en Debug.
				DXLog.Write("DXScene:DrawScene: Draw Scene Exception: " + e.Message + "\n" + e.StackTrace);
				DXHelper_Console.Debug_WriteLine("DXScene:DrawScene: Draw Scene Exception: " + e.Message + "\n" + e.StackTrace);
				return false;
			}
			finally
			{
				// Runs on every exit path, so the helper objects never stay in the tree between
				// frames.
				_OIlumination.RemoveFromScene();
				RootObject._VisibleChildren.Remove(_OIlumination);
                if (_OPostProcessing != null)
                {
                    _OPostProcessing.RemoveFromScene();
                    RootObject._VisibleChildren.Remove(_OPostProcessing);
                }
			}
			
		}

		/// <summary>
		/// Adds o to the root and inserts it into the already-built visible list right after the
		/// last child with a smaller Z, which keeps ascending Z without rebuilding the list.
		/// </summary>
		void AddObjectToRootAndUpdateVisibleChildren(DXObject o)
		{
			RootObject.AddObject(o);
			bool posfound = false;
			// Z values [0,5,10] with o.Z 7 stop at 5 and insert at index 2, giving [0,5,7,10].
			// With [5,5] and o.Z 5 nothing is smaller, so o goes to index 0, ahead of the equal Z
			// values.
			for (int i = RootObject._VisibleChildren.Count - 1; i >= 0; i--)
			{
				if (RootObject._VisibleChildren[i].Z < o.Z)
				{
					if (i == RootObject._VisibleChildren.Count - 1)
					{
						RootObject._VisibleChildren.Add(o);
					}
					else
					{
						RootObject._VisibleChildren.Insert(i + 1, o);
					}
					posfound = true;
					break;
				}
			}
			if (!posfound) 
				RootObject._VisibleChildren.Insert(0, o);

            // Needed because the tree pass that normally computes matrices has already finished.
            o.PreComputeMatrixes();
        }
		/// <summary>
		/// Draws the queued ForceRenderToEnd objects and marks them done for the current pass.
		/// </summary>
		private void DrawEndObjects()
		{
			_DrawingEndObjects = true;
			foreach (var i in _DrawEndObjectsList)
				DrawObject(i);
			_DrawingEndObjects = false;
			_DrawnEndObjects = true;
		}
        
		/// <summary>
		/// Recursive draw in list order over each object's _VisibleChildren. Children flagged
		/// DrawBeforeParent are drawn before the object and the rest after it, unless
		/// DrawChildrenFirst puts them all before it.
		/// </summary>
		private void DrawObject(DXObject o)
		{
			// ForceRenderToEnd objects are drawn only through DrawEndObjects.
			if (!_DrawingEndObjects && o.ForceRenderToEnd) return;

			if (!_DrawnEndObjects && o._Parent == _RootObject && o._Z >= ZForDrawToEndObjects)
			{
				if (! _DrawingEndObjects) DrawEndObjects();
			}

			// A hidden object skips its whole subtree.
			if (!o.PreComputedVisible) return;

			var children = o._VisibleChildren;
            int firstChildrenIndex = 0;
            int childrenCount = children == null ? 0 : children.Count;
            bool drawSelf = true;
            // Post-processing splits the root's children: the first pass draws indices from 0 up
            // to the split, and the second draws from the split to the end, without the root's own
            // image.
            if (o == RootObject && children != null)
            {
                if (RenderMode == DXRenderMode.PostProcessingFirstPass)
                {
                    childrenCount = _OPostProcessingIndexInVisibleChildren;
                }
                else if (RenderMode == DXRenderMode.PostProcessingSecondPass)
                {
                    firstChildrenIndex = _OPostProcessingIndexInVisibleChildren;
                    drawSelf = false;
                }
            }
		
			if (drawSelf && childrenCount > 0)
			{
					
                // DrawChildrenFirst draws every visible child before the object and none after it.
                if (o.DrawChildrenFirst)
                {
                    for (int i = firstChildrenIndex; i < childrenCount; i++)
                        DrawObject(children[i]);
                }
                else
                {
                    if (o.HasAnyChildToDrawBeforeParent)
                    { 
					    for (int i = firstChildrenIndex; i < childrenCount; i++)
					    {
                            var child = children[i];
                            if (child.DrawBeforeParent)
						        DrawObject(child);
					    }
					}
				}
			}

			if (drawSelf)
			{
				// Draw-order number later used for picking; a larger number means drawn later, and
				// so on top.
				o._DrawPosition = _NObjectsDrawn;
				_NObjectsDrawn++;
			}

			// The lighting object is drawn without needing its own image and whatever its pixel
			// visibility.
			if (drawSelf && (o._State._Image != null || o == _OIlumination))
			{
				if (o.IsPixelAreaVisible || o == _OIlumination)
				{
					// In the lighting pass only Light and LightAndBright objects pass. In other
					// passes Light objects are skipped, while LightAndBright objects are drawn in
					// both.
					if (!DrawingIlumination || (o._BlendMode == DXObject.TBlendMode.Light || o._BlendMode == DXObject.TBlendMode.LightAndBright))
					{
						if (DrawingIlumination || o._BlendMode != DXObject.TBlendMode.Light)
						{
							LoadObjectImages(o);
							
							try
							{
								if (o._State._Opacity > 0)
								{									
									var mixRatio = (byte)o._BlendMode;
									// Blend values of 10 or more act as a percentage mix p. The
									// object is drawn twice, additively at opacity times (1 -
									// p/100) and normally at opacity times p/100, so p 30 with
									// opacity 1 gives 0.7 and then 0.3; blend mode and opacity are
									// restored afterwards.
									if (mixRatio >= 10)
									{
										var opacityOld = o._State._Opacity;
										o._BlendMode = DXObject.TBlendMode.Add;
										o._State.Opacity = opacityOld * (1 - mixRatio / 100f);
										o._ColorMatrix = o.ColorMatrix;
										_Renderer.DrawObject(o);										
										o._BlendMode = DXObject.TBlendMode.Normal;
										o._State.Opacity = opacityOld * (mixRatio / 100f);
										o._ColorMatrix = o.ColorMatrix;
										_Renderer.DrawObject(o);
										o._BlendMode = (DXObject.TBlendMode)(byte)mixRatio;
										o._State._Opacity = opacityOld;
									}
									else
									{
										_Renderer.DrawObject(o);
									}
								}
							}
							catch (Exception ex)
							{
								// Outside a debugger the failure is logged, and the object is
								// drawn once more with whatever state it holds at that point.
								if (DXGame.IsDebuggerAttached) throw ex;
								DXHelper_Console.Debug_WriteLine("DXScene:DrawObject: [" + o.ID + "] Exception:" + ex.Message);
								_Renderer.DrawObject(o);
							}
						}
					}					
				}
			}
			
			// Clipping pushes the object's pixel area, shifted by the render-area offset and cut
			// at 0, onto the scissor stack for its children.
			if (o.Clip)
			{
				var area = o._PixelArea;
				area.X += DXScreenParameters.Current.RenderArea.X;
				area.Y += DXScreenParameters.Current.RenderArea.Y;
				
				// An area at X -20 with width 100 becomes X 0 with width 80.
				if (area.X < 0) { area.Width += area.X; area.X = 0; }
				if (area.Y < 0) { area.Height += area.Y; area.Y = 0; }
				
				// For an area with no size, the scissor is reset from the current stack and the
				// method returns before drawing children; nothing is pushed, and the pop at the
				// end is skipped as well.
				if (area.Width <= 0 || area.Height <= 0)
				{
					if (_ScissorRectangles.Count == 0) { _Renderer.SetScissorRect(null); return; }
					Rectangle r = _ScissorRectangles.Last();
					foreach (var rr in _ScissorRectangles) r.Intersect(rr);
					_Renderer.SetScissorRect(r);
					return;
				}
				else
				{
					// NaN coordinates push no rectangle.
					if (!float.IsNaN(area.X) && !float.IsNaN(area.Y))
					{
						// The new rectangle is intersected with every outer one, so nested clips
						// can only shrink.
						Rectangle r = ((RectangleF)area).Round();
						foreach (var rr in _ScissorRectangles)
						{
							r.Intersect(rr);
						}
						_Renderer.SetScissorRect(r);
						_ScissorRectangles.Add(r);
					}
				}
			}
			
			// Children not drawn before the object are drawn now; when no child has
			// DrawBeforeParent, the per-child flag check is skipped.
			if (childrenCount > 0 && !o.DrawChildrenFirst)
			{
                if (o.HasAnyChildToDrawBeforeParent)
                {
				    for (int i = firstChildrenIndex; i < childrenCount; i++)
				    {
                        var child = children[i];
                        if (!child.DrawBeforeParent)
					    DrawObject(child);
                    }
				}
                else
                {
                    for (int i = firstChildrenIndex; i < childrenCount; i++)
                    { 
                        DrawObject(children[i]);
                    }
                }
			}
			
			// Pops this object's rectangle and restores the intersection of the remaining ones, or
			// no scissor when the stack is empty.
			if (o.Clip && _ScissorRectangles.Count > 0)
			{
				Rectangle r = _ScissorRectangles.Last();
				_ScissorRectangles.Remove(r);
				if (_ScissorRectangles.Count == 0) { _Renderer.SetScissorRect(null); return; }
				r = _ScissorRectangles.Last();
				foreach (var rr in _ScissorRectangles) r.Intersect(rr);
				_Renderer.SetScissorRect(r);
			}
		}
		
		/// <summary>
		/// Applies anchors from how much the reference area changed since the last frame: the
		/// screen for pixel-style or parentless objects, otherwise the parent's area. A window
		/// widened from 1280 to 1920 gives a width delta of 640.
		/// </summary>
		internal void ApplyObjectAnchor(DXObject o)
		{
			var anchors = o.State._Anchors;            
			RectangleF parentAreaNew, parentAreaOld;            
			if (o._State._AreaStyle == DXObjectState.TAreaStyle.AreaInPixels || o._Parent == null)
			{
				// Pixel Unit
				parentAreaNew = ScreenArea;
				// RenderScene sets _LastScreenRect before the tree pass, so it has a value here.
				parentAreaOld = _LastScreenRect.Value;
			}
			else
			{
				if (o._Parent == null) return;
				parentAreaNew = o._Parent._State._Area;
				// The parent's previous area is recorded in the parent's RenderObject before its
				// children run.
				parentAreaOld = o._Parent.State._PreviousAnchorArea.Value;
			} 

			var deltaParentWidth = parentAreaNew.Width - parentAreaOld.Width;
			var deltaParentHeight = parentAreaNew.Height - parentAreaOld.Height;
			o.AppyAnchors(deltaParentWidth, deltaParentHeight);
		}

        /// <summary>
        /// One list per core for visible root children. RenderRootChildren fills the list chosen by
        /// its third argument, and RenderObject joins the lists in index order.
        /// </summary>
        List<DXObject>[] _VisibleObjectsArray = new List<DXObject>[DXHelper_Task.NCores];
		/// <summary>
		/// Processes root children a to b-1 for DXHelper_Task.For, culling optimized pixel-area
		/// objects against the camera snapshot before rendering them.
		/// </summary>
		void RenderRootChildren(int a, int b, int n)
        {
			var children = _RootObject._Children; if (children == null) return;
            var toAdd = _VisibleObjectsArray[n];
			DXObject child = null;			
            for (int i = a; i < b; i++)
			{
				child = children[i];
				if (child != null)
				{
					// A child flagged to skip is left out this frame, its visible list is emptied
					// so stale children are not drawn, and its flag is set back to its default.
					if (child.SkipRenderingInNextFrame)
					{
						child.SkipRenderingInNextFrame = child.DefaultValueForSkipRenderingInNextFrame;
						if (child._VisibleChildren != null)
							child._VisibleChildren.Clear();
						continue;
					}
					child.SkipRenderingInNextFrame = child.DefaultValueForSkipRenderingInNextFrame;

					var state = child._State;
					// Only optimized objects with pixel areas are culled here, before their
					// RenderObject call runs.
					if (child._Optimization != DXObject.TOptimization.None && state._AreaStyle == DXObjectState.TAreaStyle.AreaInPixels)
					{
						var o = child;
						if (state._Angle == 0)
						{
							if (!_CameraArea.IntersectsWith(state._Area))
							{
								child.IsPixelAreaVisible = false;
								continue;
							}
						}
						else
						{
							// The rotated case tests a square of side √2 times the larger
							// dimension around the center, which contains the object at any angle;
							// for 100x60 the side is about 141.
							if (!_CameraArea.IntersectsWith(DXHelper_Rectangle.FromCenter(state.Center, 1.4142135f * Math.Max(state.Width, state.Height))))
							{
								child.IsPixelAreaVisible = false;
								continue;
							}
						}
					}

                    RenderObject(child);
					if (child.PreComputedVisible)
					{
						// Optimized children are kept only if RenderObject left them
						// pixel-visible.
						if (child._Optimization == DXObject.TOptimization.None || child.IsPixelAreaVisible)
							toAdd.Add(child);
					}
				}
			}
        }

		/// <summary>
		/// Per-frame update of one object and, recursively, of its children: anchors, animation,
		/// mouse and keyboard collection, Render, matrices, and the visible-child list that
		/// DrawObject later follows.
		/// </summary>
		private void RenderObject(DXObject o)
		{			
			var state = o._State;

			// Top|Left is the default anchoring and needs no adjustment.
			if (state._Anchors != (DXObjectState.TAnchor.Top | DXObjectState.TAnchor.Left))
			{
				ApplyObjectAnchor(o);
			}
			// The first visit records the current area, so the first anchor delta for the children
			// is zero.
			if (state._PreviousAnchorArea == null) state._PreviousAnchorArea = state._Area;
			
			// A ProjectClip parent changes the child's coordinates only around the animation step
			// and restores them afterwards.
			if (o._Parent is DXObject_ProjectClip) (o._Parent as DXObject_ProjectClip).ChangeCoordinates(o);

			// Animations run only for visible or non-optimized objects, so off-screen optimized
			// objects do not advance.
			if (o.IsPixelAreaVisible || o._Optimization == DXObject.TOptimization.None)
			{
				DXAnimation anim = o._Animation;
				if (anim != null)
				{
					if (!_Paused)
					{
						o.Animate(_ElapsedTime);
						// The removal is queued until the pass ends; the object's children are not
						// processed this frame.
						if (anim.RemoveObject)
						{
							anim.RemoveObject = false;
							_LockObjectsToRemove.Enter();
							_ObjectsToRemove.Add(o);
							_LockObjectsToRemove.Exit();
							return;
						}
					}
				}
			}

			if (o._Parent is DXObject_ProjectClip) (o._Parent as DXObject_ProjectClip).RestoreCoordinates(o);


			// Cleared here and set again by any child with DrawBeforeParent during the child loop
			// below.
			o.HasAnyChildToDrawBeforeParent = false;
			// Root only: per-frame setup before any child runs.
			if (o._Parent == null)
			{
				// This is fast and must be done each frame for each root in case the user changes the transformation with SetCamera function.
				if (DXGame.Current != null) DXGame.Current.SetCamera();

				// Root-children culling uses this camera snapshot.
				_CameraArea = CameraArea;
				_CurrentObjectsAtMousePixel.Clear();
				// Mouse position for this frame; later picking calls for the same point reuse the
				// list built here.
				_CurrentMouse = DXMouseState.Current.Position;
				for (int i = 0; i < _VisibleObjectsArray.Length; i++)
				{
					_VisibleObjectsArray[i].Clear();
				}
				DXGame.Current._ObjectsKeyboardInteractive.Clear();
			}
			else
			{
				if (o.DrawBeforeParent) // Propagate status.
					o._Parent.HasAnyChildToDrawBeforeParent = true;
			}

			// Collects objects for sending Kyboard events.
			if (o.KeyboardInteractionEnabled && o.Visible)
			{
				// Each new object is inserted at the front, so the list ends up in reverse render
				// order. A DrawBeforeParent child goes right after its parent, or to the front if
				// the parent is not in the list.
				lock (DXGame.Current._ObjectsKeyboardInteractive)
				{
					if (o.DrawBeforeParent && o._Parent != null)
						DXGame.Current._ObjectsKeyboardInteractive.Insert(DXGame.Current._ObjectsKeyboardInteractive.IndexOf(o._Parent) + 1, o);
					else
						DXGame.Current._ObjectsKeyboardInteractive.Insert(0, o);
				}
			}

			// Set on every visit; RenderScene clears it after drawing.
			_RenderingObjects = true;
			o.Render();
			o.PreComputeMatrixes();
			// An optimized object outside the screen skips its subtree, and its visible list is
			// emptied so DrawObject draws none of it.
			if (!o.IsPixelAreaVisible && o._Optimization != DXObject.TOptimization.None)
			{
				if (o._VisibleChildren != null) o._VisibleChildren.Clear();
				state._PreviousAnchorArea = state._Area;
				return;
			}

			var pixelVisibilityMode = o.PixelVisibilityMode;
			if (o.IsPixelAreaVisible && 
				o.PreComputedVisible && pixelVisibilityMode != DXObject.TPixelVisibilityMode.Invisible &&
				o.BlendMode != DXObject.TBlendMode.GlobalIlumination && o.BlendMode != DXObject.TBlendMode.Light)
			{
				// Mouse hit test using the same filters as VisibleObjectsFromPixel.
				if (o.ContainsPixel(_CurrentMouse, false, false, pixelVisibilityMode))
				{
					_LockObjectsAtPixel.Enter();
					_CurrentObjectsAtMousePixel.Add(o);
					_LockObjectsAtPixel.Exit();
				}
			}

			if (o.ForceRenderToEnd)
			{
				_LockDrawEndObjects.Enter();
				_DrawEndObjectsList.Add(o);
				_LockDrawEndObjects.Exit();
			}

			var children = o._Children;
			if (children != null && children.Count > 0)
			{
				if (o._VisibleChildren == null) o._VisibleChildren = new List<DXObject>();
                var toAdd = o._VisibleChildren;
				toAdd.Clear();

                if (o._Parent == null)
                {
                    // Root children are handed to DXHelper_Task.For, with 200 as its last
                    // argument, and land in the per-core lists, which are then appended in
                    // list-index order.
                    DXHelper_Task.For(0, children.Count, RenderRootChildren, 200);
                    for (int i = 0; i < _VisibleObjectsArray.Length; i++)
                    {
                        var ch = _VisibleObjectsArray[i];
                        if (ch != null)
                            for (int j = 0; j < ch.Count; j++)
                                o._VisibleChildren.Add(ch[j]);
                    }
                }
                else
                {
				    for (int i = 0; i < children.Count; i++)
				    {
					    var child = children[i];
					    if (child != null)
					    {
						    // A flagged child is skipped this frame, and its flag is cleared only
						    // when its default is false. A rendered child whose default is true
						    // gets the flag set again.
						    if (child.SkipRenderingInNextFrame)
						    {
							    if (!child.DefaultValueForSkipRenderingInNextFrame)
								    child.SkipRenderingInNextFrame = false;
							    if (child._VisibleChildren != null)
								    child._VisibleChildren.Clear();
							    continue;
						    }
						    if (child.DefaultValueForSkipRenderingInNextFrame)
							    child.SkipRenderingInNextFrame = true;

						    RenderObject(child);
						    if (child.PreComputedVisible)
						    {
							    if (child._Optimization == DXObject.TOptimization.None || child.IsPixelAreaVisible)
								    toAdd.Add(child);
						    }
					    }
				    }
                }
			}
			else
			{
				if (o._VisibleChildren != null) o._VisibleChildren.Clear();
			}

			// Recorded after the children ran, so they compared against the old area.
			state._PreviousAnchorArea = state._Area;
			if (o._Parent == null)
			{
				// The draw positions used for this sort come from the previous DrawScene.
				_CurrentObjectsAtMousePixel.Sort(CompareObjectsVisibility);
				_CurrentObjectAtMouse = VisibleObjectFromMouse(_CurrentMouse);
			}
		}

		public DXObject OIlumination { get { return _OIlumination; } }


		/// <summary>
		/// Reads the window client area or the full-screen bounds. Zero sizes are ignored, and the
		/// first non-empty value is stored without raising ScreenParametersChanged.
		/// </summary>
		void UpdateWindowArea()
		{
			Rectangle r = new Rectangle();
			if (DXScreenParameters.Current is DXScreenParameters_Window)
			{
				r = (DXScreenParameters.Current as DXScreenParameters_Window).ClientArea;
			}
			else
			{
				r = (DXScreenParameters.Current as DXScreenParameters_FullScreen).ScreenBounds;
			}
			if (r.Width == 0 || r.Height == 0) return;
			if (r != WindowArea)
			{
				if (WindowArea.Width > 0)
				{
					ScreenParametersChanged = true;
				}
				WindowArea = r; // necesario para que funcione AreaInPixels de main window.
			}
		}
		
		/// <summary>
		/// Creates the lighting object and the per-core lists; the scene stays uninitialized until
		/// Init receives a root.
		/// </summary>
		public DXScene()
		{
			_CurrentThreadID = System.Threading.Thread.CurrentThread.ManagedThreadId;
			_Current = this;
			GlobalLightEnable = false;
			GlobalLightColor = Color.White;
			GlobalLightZ = 1073741823;
			_OIlumination = new DXObject("OILUMINATION");
			_OIlumination.State.AreaStyle = DXObjectState.TAreaStyle.AreaInPixels;
			_OIlumination.BlendMode = DXObject.TBlendMode.GlobalIlumination; 
			_OIlumination.ImageFilter = DXObject.TImageFilter.Linear;
			for (int i = 0; i < _VisibleObjectsArray.Length; i++) 
            {
                _VisibleObjectsArray[i] = new List<DXObject>(1000);
            }
		}       
				
		
		/// <summary>
		/// Initialize scene without root object.
		/// </summary>
		public void Init()
		{
			Init((DXObject)null);
		}
		/// <summary>
		/// Initialize scene with object as root object.
		/// </summary>
		/// <param name="rootObject"></param>
		public void Init(DXObject rootObject)
		{
			Init(_Renderer, rootObject);
		}
		/// <summary>
		/// Initialize scene with DXImage as root object.
		/// </summary>
		/// <param name="image"></param>
		public void Init(DXImage image)
		{			
			Init(_Renderer, image);
		}

		/// <summary>
		/// Wraps the image in a new root sized to the render area.
		/// </summary>
		public void Init(IDXRenderer renderer, DXImage parentObjectImage)
		{	
			DXObject o = new DXObject("OBJETO_FONDO", parentObjectImage);
			o.Size = DXScreenParameters.Current.RenderArea.Size;
			Init(renderer, o);
		}


		/// <summary>
		/// Resets the scene around rootObject. A null rootObject only clears scripts and resets the
		/// clock, and leaves the scene uninitialized.
		/// </summary>
		public void Init(IDXRenderer renderer, DXObject rootObject)
		{
			// An existing scene is cleared first, keeping GPU images.
			if (_RootObject != null)
			{
				Clear(false);
			}

			UpdateWindowArea(); // Protection.

			MainThreadID = System.Threading.Thread.CurrentThread.ManagedThreadId;

			DXHelper_Console.Debug_WriteLine("DXScene:Init...");

			DXSoundSystem.Initialize();

			this._Scripts.Clear();
			
			// Read Time Control			
			_Ticks = 0;                    
			_LastTicks = 0;
			_VirtualTime = 0;
			_VirtualTimeInt = 0;
			_LastVirtualTime = 0;
			_FrameRateLabelValue = 0;			
			_NRenderedFrames = 0;
			_NFramesLastComputation = 0;
			_LastComputedFrameRateTime = 0;			
			_TimeProcessingScene = 0;
			_TimeProcessingRenderer = 0;

			// A null renderer keeps the current one, which is what the Init overloads without a
			// renderer rely on.
			if(renderer!=null) _Renderer = renderer;
			
			if (rootObject == null) return;

			// Children are detached and re-added through AddObject after the root is registered,
			// so they join this scene.
			var list = rootObject.Children.ToList();
			rootObject.RemoveAllChildren();
			
			_RootObject = rootObject;
			_RootObject.Parent = null;
			_RootObject.Scene = this;
			// A root with no size takes the screen size.
			if (_RootObject.Size.IsEmpty) _RootObject.Size = DXScene.ScreenArea.Size;
						
			_Objects.Add(_RootObject);
			_Initialized = true;

			foreach (var child in list)			
				_RootObject.AddObject(child);

            if (RootObject._VisibleChildren == null)
                RootObject._VisibleChildren = new List<DXObject>();
			RootObject._VisibleChildren.Clear();
			RootObject._VisibleChildren.AddRange(list);

			// Refresh Root Object Position
			var pos = RootObject.Location;
			// Setting CameraArea sets scaling and position; the location saved above is then put
			// back, so only the scaling derived from the view area remains.
			CameraArea = DXScreenParameters.Current.ViewArea;
			RootObject.Location = pos;

			DXHelper_Console.Debug_WriteLine("DXScene:Init OK");
		}

		/// <summary>
		/// Detaches every object and empties the scene, and does nothing before Init. Passing
		/// clearGPU false keeps loaded images.
		/// </summary>
		public void Clear(bool clearGPU = true)
		{
            DXHelper_Console.Debug_WriteLine("DXScene:Clear");

            if (!_Initialized) return;

			// Iterates a copy while clearing scene references.
			foreach (var o in _Objects.ToList())
			{
                o.Scene = null;
                o._VisibleChildren = null;
			}
			_Objects.Clear();
			_RootObject = null;
			_DrawEndObjectsList.Clear();
			_Scripts.Clear();

			if (clearGPU) DXImage.ClearGPU(); // Delete GPU instances

			_Initialized = false;
		}

		/// <summary>
		/// Snapshot that root-children culling also reads; the CameraArea getter rewrites it on
		/// every read.
		/// </summary>
		public RectangleF _CameraArea;

		/// <summary>
		/// Area of the scene seen by the camera.
		/// </summary>
		public RectangleF CameraArea
		{
            // Derived from the root's scaling and position, with scaling applied around the root's
            // center. With render width 1920, root width 1920, X 0 and ScalingX 2, the width is
            // 960 and X is -(0 + (1920-3840)/2)/2 = 480, so the camera shows 480 to 1440.
            get
            {
                // Returns an empty rectangle when there is no root.
                if (_RootObject == null)
                    return RectangleF.Empty;                
				_CameraArea.Width = DXScreenParameters.Current.RenderArea.Width / _RootObject.ScalingX;
				_CameraArea.Height = DXScreenParameters.Current.RenderArea.Height / _RootObject.ScalingY;
                _CameraArea.X = -(_RootObject.X + (_RootObject.Width  - (_RootObject.Width  * _RootObject.ScalingX)) / 2) / _RootObject.ScalingX; 
                _CameraArea.Y = -(_RootObject.Y + (_RootObject.Height - (_RootObject.Height * _RootObject.ScalingY)) / 2) / _RootObject.ScalingY; 

                return _CameraArea;
            }
            set
            {
                if (_RootObject == null) return;
                
				// Inverse of the getter: the scaling makes the requested area fill the render
				// area.
				_RootObject.ScalingX = DXScreenParameters.Current.RenderArea.Width / value.Width;
                _RootObject.ScalingY = DXScreenParameters.Current.RenderArea.Height / value.Height;

                // Position (igual)
                _RootObject.X = -value.X * _RootObject.ScalingX;
                _RootObject.Y = -value.Y * _RootObject.ScalingY;


                // Position Centered
                _RootObject.X = -value.X * _RootObject.ScalingX - (_RootObject.Width - (_RootObject.Width * _RootObject.ScalingX)) / 2;
                _RootObject.Y = -value.Y * _RootObject.ScalingY - (_RootObject.Height - (_RootObject.Height * _RootObject.ScalingY)) / 2;
            }
		}
		/// <summary>
		/// Moving the center keeps the camera size.
		/// </summary>
		public PointF CameraCenter
		{
            get
            {
	            return DXExtensions_Rectangle.GetCenter(CameraArea);
            }
            set
            {
                CameraArea = DXExtensions_Rectangle.SetCenter(CameraArea, value);
            }
        }
        
        /// <summary>
        /// Edge setters move the camera and keep its size; setting CameraRight to 1000 with width
        /// 960 sets X to 40.
        /// </summary>
        public float CameraRight
        {
            get
            {
                return CameraArea.Right;
            }
            set
            {
                var r = CameraArea;
                r.X = value - r.Width;
                CameraArea = r;
            }
        }
		public float CameraLeft
		{
			get
            {
                return CameraArea.Left;
            }
            set
            {
                var r = CameraArea;
                r.X = value;
                CameraArea = r;
			}
		}
        /// <summary>
        /// Moves the camera so that its bottom edge sits at the given value.
        /// </summary>
        public float CameraBottom
        {
            get
            {
                return CameraArea.Bottom;
            }
            set
            {
                var r = CameraArea;
                r.Y = value - r.Height;
                CameraArea = r;
            }
        }
		public float CameraTop
		{
            get
            {
                return CameraArea.Top;
            }
            set
            {
                var r = CameraArea;
                r.Y = value;
                CameraArea = r;
			}
		}


		public enum TAutoCameraMode { None, Center, Stretch, Zoom, ConstrainedToScreen }

		public enum TFrameRateLabel { None, FPS, Full }

		/// <summary>
		/// Applied once per frame after the tree pass; does nothing without a root, in None mode,
		/// or before the screen has a size.
		/// </summary>
		void ApplyAutoCameraMode()
		{
			if (_RootObject == null) return;
			if (_AutoCameraMode == TAutoCameraMode.None) return;
			if (DXScene.ScreenArea.IsEmpty) return;

			if (_AutoCameraMode == TAutoCameraMode.Stretch)
			{
				// Stretch shows the whole root inner area, and X and Y are scaled separately to do
				// so.
				this.CameraArea = _RootObject.InnerArea.Round();
			}
			// Zoom fits the root area into the screen keeping its ratio, then maps the result back
			// into a camera area.
			if (_AutoCameraMode == TAutoCameraMode.Zoom)
			{
				// Zoom
				var r1 = DXHelper_Rectangle.FitWithoutDeformation(_RootObject.InnerArea, ScreenArea);
				this.CameraArea = DXHelper_Rectangle.ChangeCoordinates(ScreenArea, r1, _RootObject.InnerArea).Round();
			}
			// Center resets scaling to 1 and centers the camera on the root.
			if (_AutoCameraMode == TAutoCameraMode.Center)
			{
				this._RootObject.ScalingXY = 1.0f;
				this.CameraCenter = new PointF(_RootObject.Width / 2f, _RootObject.Height / 2f);
			}
			if (_AutoCameraMode == TAutoCameraMode.ConstrainedToScreen)
			{
				// Land always fits in screen.
				var area = _RootObject.PixelArea;
				// Scales up by the larger ratio so both sides cover the screen; an 800x600 area on
				// a 1600x900 screen gives ratios 2 and 1.5, so it is scaled by 2 to 1600x1200.
				if (area.Width < ScreenArea.Width || area.Height < ScreenArea.Height)
				{
					float zoomh = ScreenArea.Width / area.Width;
					float zoomv = ScreenArea.Height / area.Height;
					float zoom = Math.Max(zoomh, zoomv);
					_RootObject.ScalingXY *= zoom;
				}
				area = _RootObject.PixelArea;
				// Then any uncovered edge is pulled back; a right edge at 1500 on a 1600-wide
				// screen moves the area 100 to the right.
				if (!area.Contains(ScreenArea))
				{
					float hel = 0, vel = 0;
					if (area.Right < ScreenArea.Right)
					{
						hel += ScreenArea.Right - area.Right;
					}
					if (area.Bottom < ScreenArea.Bottom)
					{
						vel += ScreenArea.Bottom - area.Bottom;
					}
					if (area.Left > ScreenArea.Left)
					{
						hel += ScreenArea.Left - area.Left;
					}
					if (area.Top > ScreenArea.Top)
					{
						vel += ScreenArea.Top - area.Top;
					}
					area.X += hel;
					area.Y += vel;
					_RootObject.PixelArea = area.Round();
				}
			}
		}

		/// <summary>
		/// Searches top-level scripts first; with includeChilds, it then searches each script's
		/// NextScript chain and children depth first.
		/// </summary>
		public DXScript ScriptFromID(string id, bool includeChilds = false)
		{
			var result = Scripts.FirstOrDefault(scr => scr.ID == id);
			if (result != null) return result;
			if (includeChilds)
			{
				foreach (var ss in Scripts)
				{
					result = ScriptFromIDWithChilds(ss, id);
					if (result != null) return result;
				}
			}
			return null;
		}
		/// <summary>
		/// Depth first: the NextScript chain first, then direct children, then each child's
		/// subtree.
		/// </summary>
		private DXScript ScriptFromIDWithChilds(DXScript parent, string id)
		{
			DXScript result = null;
			if (parent.NextScript != null)
			{
				if (parent.NextScript.ID == id) return parent.NextScript;
				result = ScriptFromIDWithChilds(parent.NextScript, id);
				if (result != null) return result;
			}
			result = parent.Children.FirstOrDefault(s => s.ID == id);
			if (result != null) return result;
			foreach (var ss in parent.Children)
			{
				result = ScriptFromIDWithChilds(ss, id);
				if (result != null) return result;
			}
			return result;
		}

		/// <summary>
		/// Start script and add it to the list.
		/// </summary>
		/// <param name="scr"></param>
		public void StartScript(DXScript scr)
		{
			// A script that has already started is ignored; otherwise it is added once and
			// started.
			if (scr.Started) return;
			if (!Scripts.Contains(scr)) Scripts.Add(scr);
			scr.Start();
		}
        /// <summary>
        /// Sets the camera temporarily, reads the resulting root center and restores the camera.
        /// </summary>
        public PointF RootObjectCenterFromCameraCenter(PointF pCameraCenter)
        {
            var center = this.CameraCenter;
            this.CameraCenter = pCameraCenter;
			var result = _RootObject.Center;
			this.CameraCenter = center;
			return result;
        }
		

		// To check after monitor resolution changed.
		public static void CheckFullScreenResolution(IDXRenderer renderer)
		{
		}

        /// <summary>
        /// Keeps the current camera ratio; a 1920x1080 camera given width 960 gets height 540.
        /// </summary>
        public void SetCamera(PointF position, float width)
        {
            this.CameraArea = new RectangleF(position.X, position.Y, width, width * CameraArea.Height / CameraArea.Width);
        }

        /// <summary>
        /// Same size rule, with the position taken as the center.
        /// </summary>
        public void SetCameraCenter(PointF position, float width)
        {
			var height = width * CameraArea.Height / CameraArea.Width;
            this.CameraArea = new RectangleF(position.X - width / 2, position.Y - height / 2, width, height);
        }

		/// <summary>
		/// Filled from animation removal requests during the tree pass and emptied right after the
		/// pass.
		/// </summary>
		List<DXObject> _ObjectsToRemove = new List<DXObject>();

		/// <summary>
		/// Guard used by NewObject.
		/// </summary>
		internal void CheckNotRenderingObjects()
		{
			if (_RenderingObjects)
				throw new Exception("_Objects collection modified while rendering objects.");
		}
		/// <summary>
		/// Event thrown before rendering.
		/// </summary>
		public event Action EventPreRender;
		/// <summary>
		/// Event thrown during rendering.
		/// </summary>
		public event Action EventRender;
		/// <summary>
		/// Event thrown after rendering.
		/// </summary>
		public event Action EventPostRender;
		/// <summary>
		/// Event thrown pre-renderin steps.
		/// </summary>
		public event Action EventPreDraw;

		internal void RemoveObjectEvents(DXObject o)
		{
		}

		/// <summary>
		/// Unsubscribes every handler whose target is in _ObjectsToRemoveEvents from the four
		/// events, then empties the set. Each invocation list is read before the event changes, so
		/// unsubscribing inside the loop does not affect the iteration.
		/// </summary>
		internal void PerformEventsRemoving()
		{
			Delegate[] invocations = null;
			if (EventPreRender != null)
			{
				invocations = EventPreRender.GetInvocationList();
				for (int i = 0; i < invocations.Length; i++)
				{
					if (_ObjectsToRemoveEvents.Contains(invocations[i].Target))
						EventPreRender -= invocations[i] as Action;
				}
			}
			if (EventRender != null)
			{
				invocations = EventRender.GetInvocationList();
				for (int i = 0; i < invocations.Length; i++)
				{
					if (_ObjectsToRemoveEvents.Contains(invocations[i].Target))
						EventRender -= invocations[i] as Action;
				}
			}

			if (EventPostRender != null)
			{
				invocations = EventPostRender.GetInvocationList();
				for (int i = 0; i < invocations.Length; i++)
				{
					if (_ObjectsToRemoveEvents.Contains(invocations[i].Target))
						EventPostRender -= invocations[i] as Action;
				}
			}
			
			if (EventPreDraw != null)
			{
				invocations = EventPreDraw.GetInvocationList();
				for (int i = 0; i < invocations.Length; i++)
				{
					if (_ObjectsToRemoveEvents.Contains(invocations[i].Target))
						EventPreDraw -= invocations[i] as Action;
				}
			}
			_ObjectsToRemoveEvents.Clear();
		}

    }
}
