using System;
using System.Drawing;
using System.Linq;

namespace CyvaNex
{
	/// <summary>
	/// Masked objects have a View property, and one or more child objects.<para/>
	/// The Masked Object's functionality works like this:
	/// The child objects dimensions are used to calculate the inner area, which will be usually bigger than the visible area (masked)
	/// ClipObject tells which child objects are not inside the masked area
	/// </summary>
	public class DXMaskObject : DXObject
	{
		/// <summary>
		/// Children added through AddObject live inside _OContent; scrolling moves that one object
		/// instead of every child.
		/// </summary>
		PointF _MaskLocation;

		// Object used to contain all the children objects, which will be clipped if they are out of the visible area
		DXObject _OContent;

		public event Action<DXMaskObject> MaskLocationChanged;

		/// <summary>Level 1 objects bounds</summary>
		public RectangleF InnerBounds
		{
			get
			{
				// Mins and maxes start at zero, so the bounds always include the origin. A single
				// child at (10,20) sized 30x40 gives (0,0)-(40,60).
				float min_x = 0, min_y = 0, max_x = 0, max_y = 0;
				if (_OContent.HasChildren)
				{
					min_x = Math.Min(min_x, _OContent.Children.Min(o => o.Area.X));
					min_y = Math.Min(min_y, _OContent.Children.Min(o => o.Area.Y));
					// max_x holds the largest Bottom and max_y the largest Right; FromLTRB below
					// takes them in that crossed order.
					max_x = Math.Max(max_x, _OContent.Children.Max(o => o.Area.Bottom));
					max_y = Math.Max(max_y, _OContent.Children.Max(o => o.Area.Right));
				}
				return RectangleF.FromLTRB(min_x, min_y, max_y, max_x);
			}
		}

		/// <summary>
		/// Offset of the content object.<para/>
		/// Gets or sets the displacement associated with the mask.
		/// </summary>
		public PointF MaskLocation
		{
			get { return _MaskLocation; }
			set
			{
				// The event fires only on a real change; equal values return early.
				if (value == _MaskLocation) return;
				_MaskLocation = value;
				if (MaskLocationChanged != null) MaskLocationChanged(this);
			}
		}
		public float MaskLocationX
		{
			get { return _MaskLocation.X; }
			set
			{
				// Writes the struct field in place, so the X and Y setters raise the event without
				// rebuilding the point.
				if (value == _MaskLocation.X) return;
				_MaskLocation.X = value;
				if (MaskLocationChanged != null) MaskLocationChanged(this);
			}
		}
		public float MaskLocationY
		{
			get { return _MaskLocation.Y; }
			set
			{
				if (value == _MaskLocation.Y) return;
				_MaskLocation.Y = value;
				if (MaskLocationChanged != null) MaskLocationChanged(this);
			}
		}

		protected override void OnSceneAdded()
		{
			// Subscribed only while in a scene and removed in OnSceneRemoved, so a detached mask
			// holds no scene handler.
			Scene.EventPreRender += OnPreRender;
		}

		protected override void OnSceneRemoved()
		{
			Scene.EventPreRender -= OnPreRender;
		}

		protected void OnPreRender()
		{
			// Move the content object to the X,Y
			_OContent.Area = InnerArea; // This makes it keep the size
			// Content moves opposite to the mask location. Scrolling down by 50 puts the content
			// at Y = -50. X and Y are set after Area because assigning Area also sets the
			// position.
			_OContent.X = -_MaskLocation.X;
			_OContent.Y = -_MaskLocation.Y;
		}

		/// <summary>
		/// Resulting scroll range of the child objects considering the mask viewport size ([inner-bounds] - [view])
		/// </summary>
		public float ScrollRange
		{
			// Only vertical, and never negative. Children reaching 500 in a mask 200 high give
			// 300; content shorter than the mask gives 0.
			get { return Math.Max(0, InnerBounds.Height - Height); }
		}

		public DXMaskObject()
			: this("") { }
		public DXMaskObject(string id)
			: this(id, null) { }
		public DXMaskObject(string id, System.Drawing.Bitmap image)
			: base(id, (DXImage)image)
		{
			// Set up the Object rendering pipeline
			Clip = true;
			_OContent = new DXObject("MASK_CONTENT");

			// base.AddObject is used because the override forwards to _OContent and would add the
			// content object to itself.
			base.AddObject(_OContent); // Also add it to the main container
		}

		// Add objects to the children container to have them masked
		public override void AddObject(DXObject objeto)
		{
			_OContent.AddObject(objeto);
		}
		public override void RemoveObject(DXObject obj)
		{
			_OContent.RemoveObject(obj);
		}
		public override void RemoveAllChildren()
		{
			_OContent.RemoveAllChildren();
		}

		/// <summary>
		/// Returns true if the object is out of the mask area.
		/// </summary>
		public bool ClipObject(DXObject item)
		{
			// Clipped child has to be a different  rect that one obtained using mask's area X/Y.
			// Because OnRender is called before than OnPreRender, and layout is updated in OnPreRender.
			var ClippedChild = new RectangleF(item.X + _OContent.X, item.Y + _OContent.Y, item.Width, item.Height);
			// True means no overlap with InnerArea, so the child can be skipped.
			return !InnerArea.IntersectsWith(ClippedChild);
		}
		
		/// <summary>
		/// Gets or sets the first (in the Y axis) visible object. This property is used to set the view up, in order to have 
		/// the first visible object (in the Y axis) as the first object in the view (actually depends on what you need)
		/// </summary>
		public DXObject FirstVisibleObjectY
		{
			// Picks the child whose Y is closest at or below MaskLocation.Y. With children at 0,
			// 120 and 240 and MaskLocation.Y = 100, it returns the one at 120. Ties go to the
			// first in Children order. Returns null when nothing qualifies.
			get
			{
				if (_OContent.Children.Count() == 0) return null; // No children objects
				if (_OContent.Children.Where(o => o.Y >= MaskLocation.Y).Count() == 0) return null;
				var minD = _OContent.Children.Where(o => o.Y >= MaskLocation.Y).Min(o => o.Y - MaskLocation.Y);
				return _OContent.Children.FirstOrDefault(o => (o.Y - MaskLocation.Y) == minD);
			}
			set
			{
				// Scrolls so the object's top meets the top of the view. A null value throws.
				MaskLocation = new PointF(MaskLocation.X, value.Y);
			}
		}

		/// <summary>
		/// Gets or sets the last (in the Y axis) visible object. This property is used to set the view up, in order to have 
		/// the last visible object (in the Y axis) as the last object in the view (actually depends on what you need)
		/// </summary>
		public DXObject LastVisibleObjectY
		{
			// Picks the child whose bottom is closest at or below the view's bottom edge,
			// MaskLocation.Y + Height.
			get
			{
				if (_OContent.Children.Count() == 0) return null; // No children objects
				if (_OContent.Children.Where(o => o.Area.Bottom >= (MaskLocation.Y + Height)).Count() == 0) return null;
				var minD = _OContent.Children.Where(o => o.Area.Bottom >= (MaskLocation.Y + Height)).Min(o => o.Area.Bottom - (MaskLocation.Y + Height));
				return _OContent.Children.FirstOrDefault(o => o.Area.Bottom - (MaskLocation.Y + Height) == minD);
			}
			set
			{
				// Aligns the object's bottom with the view's bottom. A bottom of 500 in a mask 200
				// high sets MaskLocation.Y to 300.
				MaskLocation = new PointF(MaskLocation.X, value.Area.Bottom - Height);
			}
		}
	}
}
