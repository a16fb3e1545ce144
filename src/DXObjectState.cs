using System;
using System.Drawing;
using System.ComponentModel;
using CyvaNex.Serialization;

namespace CyvaNex
{
	/// <summary>
	/// Specifies the state of an <see cref="DXObject"/> object.
	/// </summary>
	/// <remarks>
	///<para>Every instance of DXObject has two states: current (<see cref="DXObject.CurrentState"/> property) and 
	///destination (<see cref="DXObject.DestinationState"/> property).
	///</para>
	///Program changes to the object produce alterations in its current state.
	///Destination state is used for smoothing animations and will be reached after <see cref="DXObject.TimeLapse"/> miliseconds.
	///Changes to current state will be automatically added to destination state.
	///</remarks>
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class DXObjectState : ICloneable, IDXPoolable
	{
		/// <summary>
		/// A set of predifined options that indicate how a state of an
		/// <see cref="DXObject"/> object is to be interpreted.
		/// </summary>
		/// <remarks>
		///All values except <b>CenterInParentCoordinates_SizeInPixels</b> values remain constant during interpolations and
		///<see cref="DXObject.TimeLapse"/> specified in milliseconds will be used to reach destination values.
		///<b>CenterInParentCoordinates_SizeInPixels</b> is also interpolated with TimeLapse time, but notice that destination size may vary 
		///depending on parent sizing if it has handlers to getCurrentState or getDestinationState events.
		///This option is useful for displaying ToolTips at mouse cursor locations.
		///<br/>
		///All these values remain unchanged during object life.
		///</remarks>
		public enum TAreaStyle : byte
		{
			/// <summary>
			/// Area format in object's parent coordinates units.
			/// </summary>
			AreaInParentCoordinates,

			/// <summary>
			/// Area format in pixels. Affected by parent's scaling.
			/// </summary>
			AreaInPixels,

			/// <summary>
			/// Location is relative to parent's coordinates units. Size is relative to pixels.
			/// Affected by parent's scaling.
			/// </summary>
			CenterInParentCoordinates_SizeInPixels,

			/// <summary>
			/// Location is relative to parent's coordinates units.
			/// Size is relative to pixels but doesn't depend on parent sizing.
			/// </summary>
			LocationInParentCoordinates_SizeInPixels,

			/// <summary>
			/// Area is relative to parent's coordinates. All calculations are performed on parent's
			/// size. Affected by parent's scaling and sizing but width and height of current state 
			/// or destination state are interpolated until <see cref="DXObject.TimeLapse"/> achieves it.
			/// Affects all objects (parent and childs).
			/// </summary>
			AreaInScreenPercentaje,

			/// <summary>
			///Area are relative to screen 800x600 units and it always encases to parent's area.
			///Width and height are interpolated.
			///All childs are scaled with this factor.
			///Value affects all objects (parent and childs).
			/// </summary>
			AreaInVirtualScreenUnits,

			/// <summary>
			/// Location is relative to object's coordinates but it doesn't depend on parent's one.
			/// Location will be translated to point.
			/// Size is interpolated until <see cref="DXObject.TimeLapse"/> achieve it.
			/// It only affects to current object and not to its childs ones (except if their anchors are set).
			/// </summary>
			CenterInParentCoordinates_SizeInVirtualScreenUnits,

			/// <summary>
			/// Location is relative to parent's coordinates units and is fixed.
			/// Location will be translated to point.
			/// Size is relative to screen's units and it is interpolated during <see cref="DXObject.TimeLapse"/>.
			/// It only affects to current object and not to its childs ones (except if their anchors are set).
			/// </summary>
			LocationInParentCoordinates_SizeInVirtualScreenUnits
		}

		/// <summary>
		/// Values for determining the methods of clipping a the image of a <see cref="DXObject"/> object.
		/// </summary>
		/// <remarks>
		/// <b>Stretch</b> is valid for all kind of objects.
		/// <b>Zoom</b> needs non-zero <see cref="DXObject.TileSize"/> values and just for <see cref="DXObject"/>s and <see cref="DXBackgroundObject"/>s.
		/// <b>TileXY</b>, <b>TileXY_INV</b>, <b>Tile_INVX_Y</b> and <b>Tile_X_INVY</b> are just valid for <see cref="DXImageObject"/>s.
		/// </remarks>
		public enum TImageStyle : byte
		{
			None = 255,

			/// <summary>
			/// The image will be stretched over the entire client area. No clipping will occur.
			/// Deformations of the image possible.
			/// </summary>
			Stretch = 0,

			/// <summary>
			/// The entire image will be displayed with its original proportions.
			/// Bars will be displayed at left/right or top/bottom.
			/// Bars color can be configured with <see cref="DXObject.BackColor"/>.
			/// </summary>
			Zoom = 1,

			/// <summary>
			/// Tile image downwards and rightwards from TopLeft corner avoiding image deformation.
			/// Can be used to show big images that don't fit into a object area.
			/// <see cref="DXObject.TileSize"/> cannot be empty. Allow to use <see cref="DXObject.TileOffset"/>.
			/// </summary>
			TileXY = 2,

			/// <summary>
			///Tile image downwards and leftwards from TopRight corner avoiding image deformation.
			///<see cref="DXObject.TileSize"/> cannot be empty. Allow to use <see cref="DXObject.TileOffset"/>.
			/// </summary>
			TileXY_INV = 3,

			/// <summary>
			///Tile image upwards and rightwards from BottomLeft corner avoiding image deformation.
			///<see cref="DXObject.TileSize"/> cannot be empty. Allow to use <see cref="DXObject.TileOffset"/>.
			/// </summary>
			Tile_INVX_Y = 4,

			/// <summary>
			///Tile image upwards and leftwards from BottomRight corner avoiding image deformation.
			///<see cref="DXObject.TileSize"/> cannot be empty. Allow to use <see cref="DXObject.TileOffset"/>.
			/// </summary>
			Tile_X_INVY = 5
		}

		/// <summary>
		/// Specifies the edges of the container to which a DXObject is bound
		/// and that determine how an object is resized with its parent.
		/// </summary>
		/// <remarks>
		/// Possible values of TAnchor are combinations of TAnchor flags.
		/// TAnchor flags aren't valid if <see cref="DXObject.AreaStyle"/> style is 
		/// <b>AreaInScreenPercentaje</b>, <b>AreaInVirtualScreenUnits</b> or 
		/// <b>CenterInParentCoordinates_SizeInVirtualScreenUnits</b>.
		/// <br/>
		/// It isn't valid to set TAnchor.Left, TAnchor.Top, TAnchor.Right and TAnchor.Bottom together.
		/// It is equivalent to TAnchor.None.
		/// Allowed values are:
		/// <br/>- TAnchor.None
		/// <br/>- TAnchor.Left
		/// <br/>- TAnchor.Top
		/// <br/>- TAnchor.Right
		/// <br/>- TAnchor.Bottom
		/// <br/>- TAnchor.Left | TAnchor.Top
		/// <br/>- TAnchor.Left | TAnchor.Bottom
		/// <br/>- TAnchor.Right | TAnchor.Top
		/// <br/>- TAnchor.Right | TAnchor.Bottom
		/// <br/>- TAnchor.Left | TAnchor.Right
		/// <br/>- TAnchor.Top | TAnchor.Bottom
		/// <br/>- TAnchor.All
		/// </remarks>
		[Flags]
		public enum TAnchor : byte
		{
			None = 0,

			/// <summary>Anchor the object to the top edge of the container.</summary>
			Top = 0x1,

			/// <summary>Anchor the object to the bottom edge of the container.</summary>
			Bottom = 0x2,

			/// <summary>Anchor the object to the left edge of the container.</summary>
			Left = 0x4,

			/// <summary>Anchor the object to the right edge of the container.</summary>
			Right = 0x8,

			/// <summary>Anchor the object to all four edges of the container.</summary>
			All = 0xF
		}

		/// <summary>
		/// Flags for identifying internal states.
		/// </summary>
		[Flags]
		public enum TFlags : byte
		{
			None = 0,

			/// <summary>Determines if object must be drawn or not.</summary>
			Visible = 0x1,

			/// <summary>Determines if image has to be flipped on the X axis.</summary>
			FlipX = 0x4,

			/// <summary>Determines if image has to be flipped on the Y axis.</summary>
			FlipY = 0x8,

			/// <summary>Marks the color matrix as needing recalculation.</summary>
			ImageAttributesModified = 0x10,

			/// <summary>Marks the geometry matrix as needing recalculation.</summary>
			ModifiedGeometry = 0x20
		}

		private const TFlags DefaultFlags = TFlags.Visible;

		/// <summary>
		/// Current flags. Bits can be combined.
		/// You haven't to mess with this proprerty in program but designers sometimes need
		/// to edit this in property windows.
		/// </summary>
		private TFlags _Flags = TFlags.Visible;

		/// <summary>Area style for this state.</summary>
		internal TAreaStyle _AreaStyle = TAreaStyle.AreaInParentCoordinates;

		/// <summary>Current anchors flags.</summary>
		internal TAnchor _Anchors = TAnchor.Top | TAnchor.Left;

		/// <summary>Current angle for images in clockwok positive degrees. Range 0 - 360 .</summary>
		internal float _Angle;

		/// <summary>Horizontal, vertical and area location and size</summary>
		internal RectangleF _Area = new RectangleF(0, 0, 0, 0);

		internal RectangleF? _PreviousAnchorArea = null;

		private SizeF _Scaling = new SizeF(1.0f, 1.0f);

		private SizeF _Shear = new SizeF(0.0f, 0.0f);
		internal DXMatrix3 _Matrix = DXMatrix3.M3_Identity;


		/// <summary>Opacity for the background and images. Range [0.0, 1.0].</summary>
		internal float _Opacity = 1.0f;

		/// <summary>Current color matrix for this state.</summary>
		internal float[][] _ColorMatrix;

		/// <summary>Current image for this state.</summary>
		internal DXImage _Image;

		/// <summary>Blur parameter for image and/or background. 0 to cancel blur.</summary>
		internal float _Blur = 0.0f;
		internal SizeF _BlurOffset = (SizeF)new Size(0, 0);

		/// <summary>
		/// Current hue color for images. Color.White doesn't change original images.
		/// </summary>
		internal Color _ColorHue = Color.White;

		/// <summary>Current brightness for images. 1.0f doesn't vary original image.</summary>
		internal float _Brightness = 1.0f;

		/// <summary>
		/// Current hue rotation value in degrees for images. Range [-360, 360].
		/// This field is useful for drawing color predominance changes on images.
		/// </summary>
		internal float _HueRotation = 0.0f;

		/// <summary>Current contrast for images. 1.0f doesn't vary original image.</summary>
		internal float _Contrast = 1.0f;

		/// <summary>Current saturation for images. 1.0f doesn't vary original image.</summary>
		internal float _Saturation = 1.0f;

		/// <summary>
		/// When images are clipped with TImageStyle.TileXY, TImageStyle.TileXY_INV,
		/// TImageStyle.Tile_INVX_Y or TImageStyle.Tile_X_INVY
		/// this variable specifies the size for a tile image.
		/// </summary>
		internal SizeF _TileSize = new SizeF(0.0f, 0.0f);
		internal PointF _TileOffset = new PointF(0.0f, 0.0f);

		/// <summary>
		/// Current area inside image that will be shown. If nothing is set the whole image will be displayed.
		/// </summary>
		internal RectangleF? _ImageArea;

		/// <summary>
		/// Indicates clipping factor (scaling) between _ImageArea and real image width and height. Is a way
		/// to revert normal factor.
		/// </summary>
		internal RectangleF? _ImageAreaFactor;

		/// <summary>Current draw style for images.</summary>
		internal TImageStyle _ImageStyle = TImageStyle.Stretch;

		/// <summary>
		/// Intializes a new instance of the DXObjectState class.
		/// </summary>
		public DXObjectState()
		{
			_ColorMatrix = DXHelper_Matrix.IdentityMatrix(4);
		}

		/// <summary>
		/// Creates a system object state with specified color matrix
		/// </summary>
		/// <param name="colorMatrix">Color matrix for this state.</param>
		public DXObjectState(float[][] colorMatrix)
		{
			// The given array is used directly rather than copied, and the colour matrix code
			// indexes it as 4x4.
			_ColorMatrix = colorMatrix;
		}

		/// <summary>
		/// Current flags. Bits can be combined.
		/// You haven't to mess with this proprerty in program but designers sometimes need
		/// to edit this in property windows.
		/// </summary>
		/// <value>Combination of TFlags.Visible, TFlags.FlipX, TFlags.FlipY,
		///TFlags.ImageAttributesModified, TFlags.ModifiedGeometry...</value>
		public TFlags Flags
		{
			get
			{
				return _Flags;
			}
			set
			{
				_Flags = value;
			}
		}

		/// <summary>
		/// Location and size of the object, interpreted according to <see cref="AreaStyle"/>.
		/// </summary>
		/// <value>Area rectangle of this state.</value>
		[Category("Geometry")]
		public RectangleF Area
		{
			get
			{
				return _Area;
			}
			set
			{
				if (value == _Area)
				{
					return;
				}

				_Area = value;
				ModifiedGeometry = true;
			}
		}

		/// <summary>
		/// Angle for images in clockwok positive degrees.
		/// If value is oustide range, it is projected within.
		/// </summary>
		/// <value>Any float from 0 to 360</value>
		[Category("Geometry")]
		public float Angle
		{
			get
			{
				return _Angle;
			}
			set
			{
				// This maps the value into [0,360) only for inputs above -360. -90 gives 270, but
				// -450 gives -90, because C# % keeps the sign of the dividend.
				float normalized = (value >= 0 ? value : 360 + value) % 360;
				if (normalized == _Angle)
				{
					return;
				}

				_Angle = normalized;
				ModifiedGeometry = true;
			}
		}

		/// <summary>
		/// Shear for BMP in degrees.
		/// </summary>
		/// <value>Any float.</value>
		[Category("Geometry")]
		public SizeF Shear
		{
			get
			{
				return _Shear;
			}
			set
			{
				if (_Shear == value)
				{
					return;
				}

				_Shear = value;
				ModifiedGeometry = true;
			}
		}

		/// <summary>
		/// Scaling for axis.
		/// </summary>
		/// <value>Any float.</value>
		[Category("Geometry")]
		public SizeF Scaling
		{
			get
			{
				return _Scaling;
			}
			set
			{
				if (value == _Scaling)
				{
					return;
				}

				_Scaling = value;
				ModifiedGeometry = true;
			}
		}

		/// <summary>
		/// Marks geometry as modified. This causes geometry matrix recalculation.
		/// </summary>
		/// <value>
		/// <b>true</b>, geometry recalculation is supposed to be needed; otherwise, <b>false</b>.</value>
		[Category("Geometry"), ExcludeFromSerialization]
		public bool ModifiedGeometry
		{
			get
			{
				return (_Flags & TFlags.ModifiedGeometry) == TFlags.ModifiedGeometry;
			}
			set
			{
				if (value)
				{
					_Flags |= TFlags.ModifiedGeometry;
				}
				else
				{
					_Flags = (TFlags)(_Flags & (~TFlags.ModifiedGeometry));
				}
			}
		}

		#region areas

		/// <summary>
		/// Gets or sets horizontal position value depending on <see cref="TAreaStyle"/> value.
		/// </summary>
		/// <value>Any float value.</value>
		/// Implemented with <see cref="Area"/> structure. Flag value affected by Area property.
		[Category("Geometry"), Browsable(true)]
		public float X
		{
			get
			{
				return _Area.X;
			}
			set
			{
				if (value == _Area.X)
				{
					return;
				}

				_Area.X = value;
				ModifiedGeometry = true;
			}
		}

		/// <summary>
		/// Gets or sets vertical position value depending on <see cref="TAreaStyle"/> value.
		/// </summary>
		/// <value>Any float value.</value>
		/// Implemented with <see cref="Area"/> structure. Flag value affected by Area property.
		[Category("Geometry"), Browsable(true)]
		public float Y
		{
			get
			{
				return _Area.Y;
			}
			set
			{
				if (value == _Area.Y)
				{
					return;
				}

				_Area.Y = value;
				ModifiedGeometry = true;
			}
		}

		/// <summary>
		/// Bottom vertical value calculated as <b>Y + Height</b>.
		/// </summary>
		/// <value>Any <b>float</b> value.</value>
		[Category("Geometry"), Browsable(false)]
		public float Bottom
		{
			get
			{
				return Y + Height;
			}
		}

		/// <summary>
		/// Right horizontal value calculated as <b>X + Width</b>.
		/// </summary>
		/// <value>Any <b>float</b> value.</value>
		[Category("Geometry"), Browsable(false)]
		public float Right
		{
			get
			{
				return X + Width;
			}
		}

		/// <summary>
		/// Horizontal size.
		/// </summary>
		/// <value>Any float.</value>
		[Category("Geometry"), Browsable(true)]
		public float Width
		{
			get
			{
				return _Area.Width;
			}
			set
			{
				if (value == _Area.Width)
				{
					return;
				}

				_Area.Width = value;
				ModifiedGeometry = true;
			}
		}

		/// <summary>
		/// Vertical size.
		/// </summary>
		/// <value>Any float.</value>
		[Category("Geometry"), Browsable(true)]
		public float Height
		{
			get
			{
				return _Area.Height;
			}
			set
			{
				if (value == _Area.Height)
				{
					return;
				}

				_Area.Height = value;
				ModifiedGeometry = true;
			}
		}

		/// <summary>
		/// The coordinates of the upper-left corner of the rectangle.
		/// </summary>
		/// <value>A <see cref="PointF"/> that represents the upper-left corner of the rectangle.</value>
		[Category("Geometry"), Browsable(false)]
		public PointF Location
		{
			get
			{
				return _Area.Location;
			}
			set
			{
				if (_Area.Location == value)
				{
					return;
				}

				_Area.Location = value;
				ModifiedGeometry = true;
			}
		}

		/// <summary>
		/// The size of the rectangle.
		/// </summary>
		/// <value>A <see cref="SizeF"/> that represents the width and height of the rectangle.</value>
		[Category("Geometry"), Browsable(false)]
		public SizeF Size
		{
			get
			{
				return _Area.Size;
			}
			set
			{
				if (_Area.Size == value)
				{
					return;
				}

				_Area.Size = value;
				ModifiedGeometry = true;
			}
		}

		/// <summary>
		/// Center point of <see cref="Area"/> rectangle.
		/// </summary>
		/// <value>A <see cref="PointF"/> that represents the center point of <see cref="Area"/> rectangle.</value>
		[Category("Geometry"), Browsable(false)]
		public PointF Center
		{
			get
			{
				return new PointF(_Area.X + _Area.Width / 2, _Area.Y + _Area.Height / 2);
			}
			set
			{
				// Center is written through X and Y at the current size. Changing Width afterwards
				// keeps X, not the centre.
				X = value.X - _Area.Width / 2;
				Y = value.Y - _Area.Height / 2;
			}
		}

		/// <summary>
		/// X coordinate of <see cref="Center"/> point.
		/// </summary>
		/// <value>Any float.</value>
		[Category("Geometry"), Browsable(false)]
		public float CenterX
		{
			get
			{
				return _Area.X + _Area.Width / 2;
			}
			set
			{
				X = value - _Area.Width / 2;
			}
		}

		/// <summary>
		/// Y  coordinate of <see cref="Center"/> point.
		/// </summary>
		/// <value>Any float.</value>
		[Category("Geometry"), Browsable(false)]
		public float CenterY
		{
			get
			{
				return _Area.Y + _Area.Height / 2;
			}
			set
			{
				Y = value - _Area.Height / 2;
			}
		}

		/// <summary>
		/// <b>Scaling</b> property. But X and Y axis are equally scaled.
		/// </summary>
		/// <value>Any float value.</value>
		[Category("Geometry"), Browsable(false)]
		public float ScalingXY
		{
			get
			{
				return (_Scaling.Width + _Scaling.Height) / 2f;
			}
			set
			{
				// Sets both axes to the same value. The getter returns their mean, so after
				// ScalingX=1 and ScalingY=3 it reads 2.
				if (_Scaling.Width != value)
				{
					_Scaling.Width = value;
					ModifiedGeometry = true;
				}
				if (_Scaling.Height != value)
				{
					_Scaling.Height = value;
					ModifiedGeometry = true;
				}
			}
		}

		/// <summary>
		/// Horizontal value of <see cref="Scaling"/> point for current state.
		/// </summary>
		/// <value>Any float value.</value>
		[Category("Geometry"), Browsable(false)]
		public float ScalingX
		{
			get
			{
				return _Scaling.Width;
			}
			set
			{
				if (_Scaling.Width != value)
				{
					_Scaling.Width = value;
					ModifiedGeometry = true;
				}
			}
		}

		/// <summary>
		/// Vertical value of <see cref="Scaling"/> point for current state.
		/// </summary>
		/// <value>Any float value.</value>
		[Category("Geometry"), Browsable(false)]
		public float ScalingY
		{
			get
			{
				return _Scaling.Height;
			}
			set
			{
				if (_Scaling.Height != value)
				{
					_Scaling.Height = value;
					ModifiedGeometry = true;
				}
			}
		}

		/// <summary>
		/// Horizontal value of <see cref="Shear"/> point for current state.
		/// </summary>
		/// <value>Any float value.</value>
		[Category("Geometry"), Browsable(false)]
		public float ShearX
		{
			get
			{
				return _Shear.Width;
			}
			set
			{
				if (_Shear.Width == value)
				{
					return;
				}

				_Shear.Width = value;
				ModifiedGeometry = true;
			}
		}

		/// <summary>
		/// Vertical value of <see cref="Shear"/> point for current state.
		/// </summary>
		/// <value>Any float value.</value>
		[Category("Geometry"), Browsable(false)]
		public float ShearY
		{
			get
			{
				return _Shear.Height;
			}
			set
			{
				if (_Shear.Height == value)
				{
					return;
				}

				_Shear.Height = value;
				ModifiedGeometry = true;
			}
		}

		/// <summary>
		/// Area style for current state.
		/// </summary>
		/// <value>Any value of <see cref="TAreaStyle"/> enumeration.</value>
		[Category("Geometry"), Browsable(false)]
		public TAreaStyle AreaStyle
		{
			get
			{
				return _AreaStyle;
			}
			set
			{
				if (_AreaStyle == value)
				{
					return;
				}

				_AreaStyle = value;
				ModifiedGeometry = true;
			}
		}

		/// <summary>
		/// Anchors of this object.
		/// </summary>
		[Category("Geometry"), Browsable(false)]
		public TAnchor Anchors
		{
			get
			{
				return _Anchors;
			}
			set
			{
				// Anchor changes do not raise ModifiedGeometry because the matrix does not depend
				// on them.
				_Anchors = value;
			}
		}

		/// <summary>
		/// Gets or sets the left anchor flag.
		/// </summary>
		[Category("Geometry"), Browsable(true)]
		[ExcludeFromSerialization]
		public bool AnchorLeft
		{
			get
			{
				return (_Anchors & TAnchor.Left) == TAnchor.Left;
			}
			set
			{
				if (value)
				{
					_Anchors |= TAnchor.Left;
				}
				else
				{
					_Anchors = (TAnchor)(_Anchors & (~TAnchor.Left));
				}
			}
		}

		/// <summary>
		/// Gets or sets the top anchor flag.
		/// </summary>
		[Category("Geometry"), Browsable(true)]
		[ExcludeFromSerialization]
		public bool AnchorTop
		{
			get
			{
				return (_Anchors & TAnchor.Top) == TAnchor.Top;
			}
			set
			{
				if (value)
				{
					_Anchors |= TAnchor.Top;
				}
				else
				{
					_Anchors = (TAnchor)(_Anchors & (~TAnchor.Top));
				}
			}
		}

		/// <summary>
		/// Gets or sets the right anchor flag.
		/// </summary>
		[Category("Geometry"), Browsable(true)]
		[ExcludeFromSerialization]
		public bool AnchorRight
		{
			get
			{
				return (_Anchors & TAnchor.Right) == TAnchor.Right;
			}
			set
			{
				if (value)
				{
					_Anchors |= TAnchor.Right;
				}
				else
				{
					_Anchors = (TAnchor)(_Anchors & (~TAnchor.Right));
				}
			}
		}

		/// <summary>
		/// Gets or sets the bottom anchor flag.
		/// </summary>
		[Category("Geometry"), Browsable(true)]
		[ExcludeFromSerialization]
		public bool AnchorBottom
		{
			get
			{
				return (_Anchors & TAnchor.Bottom) == TAnchor.Bottom;
			}
			set
			{
				if (value)
				{
					_Anchors |= TAnchor.Bottom;
				}
				else
				{
					_Anchors = (TAnchor)(_Anchors & (~TAnchor.Bottom));
				}
			}
		}

		/// <summary>
		/// Rebuilds _Matrix from area, shear, angle, flips and scaling, then clears
		/// ModifiedGeometry. The order of steps matters because each DXMatrix3 operation composes
		/// with the previous ones. Translation comes last and uses a position that has been
		/// corrected for the earlier transforms.
		/// </summary>
		private void UpdateGeometryMatrix()
		{
			DXMatrix3.M3_Reset(_Matrix);

			float currentX = _Area.X;
			float currentY = _Area.Y;

			if (!_Shear.IsEmpty)
			{
				DXMatrix3.M3_Shear(_Matrix, _Shear.Width, _Shear.Height);
				// The position correction for shear applies only when there is no rotation. When
				// an angle is set, the rotation about Center is applied without first shifting the
				// origin for shear.
				if (!this.Shear.IsEmpty && _Angle == 0.0f)
				{
					// This shifts X back by the shear-induced offset at this Y and at half the
					// height, so the sheared shape stays centred. The Y correction on the next
					// line uses the X value already corrected here, not the original X.
					currentX = currentX - (_Shear.Width * currentY + 0.5f * _Shear.Width * _Area.Height);
					currentY = currentY - (_Shear.Height * currentX + 0.5f * _Shear.Height * _Area.Width);
				}
			}

			if (_Angle != 0.0f)
			{
				// Rotation is about the centre of the unscaled area. Center is computed from
				// _Area, not from the corrected position.
				DXMatrix3.M3_RotateAt(_Matrix, _Angle, Center);
			}

			if (FlipX)
			{
				DXMatrix3.M3_FlipX(_Matrix);
			}

			if (FlipY)
			{
				DXMatrix3.M3_FlipY(_Matrix);
			}

			// Scaling is applied only for AreaInParentCoordinates. In every other area style
			// Scaling does not reach the matrix.
			if (_AreaStyle == TAreaStyle.AreaInParentCoordinates)
			{
				if (_Scaling.Width != 1.0f || _Scaling.Height != 1.0f)
				{
					DXMatrix3.M3_Scale(_Matrix, _Scaling.Width, _Scaling.Height);
					// The position is divided by the scale because the translation that follows is
					// in scaled space. Width 100, scale 0.5 and X 0 give (0+25)/0.5 = 50, which
					// keeps the scaled image centred in its area. A zero scale skips the
					// correction to avoid dividing by zero.
					if (_Scaling.Width != 0.0f) currentX = (currentX + 0.0f + (_Area.Width - (_Area.Width * _Scaling.Width)) / 2.0f) / _Scaling.Width;
					if (_Scaling.Height != 0.0f) currentY = (currentY + 0.0f + (_Area.Height - (_Area.Height * _Scaling.Height)) / 2.0f) / _Scaling.Height;
				}
			}

			if (FlipX)
			{
				// After a flip the axis points the other way, so the translation becomes
				// -(X+Width). For example X=10 and Width=40 give -50.
				currentX = currentX - (2 * currentX + _Area.Width);
			}

			if (FlipY)
			{
				currentY = currentY - (2 * currentY + _Area.Height);
			}


			// The translation is skipped when it is zero, so it adds nothing to the matrix.
			if (currentX != 0.0f || currentY != 0.0f) DXMatrix3.M3_Translate(_Matrix, currentX, currentY);

			ModifiedGeometry = false;
		}

		/// <summary>
		/// Transform matrix for this state. If <see cref="ModifiedGeometry"/> is activated
		/// Matrix is recalculated.
		/// </summary>
		/// <value>New matrix for currentState.</value>
		[Category("Geometry"), Browsable(false)]
		public DXMatrix3 Matrix
		{
			get
			{
				// Recalculated lazily. Any setter that raises ModifiedGeometry causes a rebuild on
				// the next read. Setters that write the fields directly, such as Interpolate or
				// OnPoolFree, do not raise the flag.
				if (ModifiedGeometry)
				{
					UpdateGeometryMatrix();
				}

				// Returns the internal instance, not a copy. Changes made by the caller alter this
				// state's matrix until the next rebuild.
				return _Matrix;
			}
		}

		/// <summary>
		/// Visible flag.
		/// </summary>
		/// <value>
		/// <b>true</b> to specify this object is visible; otherwise, <b>false</b>.
		/// </value>
		[Category("Image"), Browsable(false)]
		public bool Visible
		{
			get
			{
				return (_Flags & TFlags.Visible) == TFlags.Visible;
			}
			set
			{
				if (value)
				{
					_Flags |= TFlags.Visible;
				}
				else
				{
					_Flags = (TFlags)(_Flags & (~TFlags.Visible));
				}
			}
		}

		#endregion


		#region DXImage

		/// <summary>
		/// Gets or sets the image to be displayed. It can be null to avoid displaying it.
		/// </summary>
		/// <value>
		/// If image equals to null or an instance of <see cref="DXImage"/>.
		/// </value>
		[ExcludeFromSerialization, Category("Image"), Browsable(false)]
		public DXImage Image
		{
			get
			{
				return _Image;
			}
			set
			{
				// This is a reference comparison, so an overloaded equality on DXImage is
				// bypassed. Changing the image does not mark geometry or colour as modified.
				if ((object)value == (object)_Image)
				{
					return;
				}

				_Image = value;
			}
		}

		/// <summary>
		/// Original image width.
		/// </summary>
		/// <value>Any Int.</value>
		[ExcludeFromSerialization, Category("Image")]
		public int ImageWidth
		{
			get
			{
				if (_Image == null) return 0;
				return _Image.Width;
			}
		}

		/// <summary>
		/// Original image height.
		/// </summary>
		/// <value>Any Int.</value>
		[ExcludeFromSerialization, Category("Image")]
		public int ImageHeight
		{
			get
			{
				if (_Image == null) return 0;
				return _Image.Height;
			}
		}

		#endregion

		#region image attributes

		/// <summary>Opacity for images. Range [0.0, 1.0].</summary>
		/// <value>Any float from 0.0 to 1.0.</value>
		[Category("Image Attributes")]
		public float Opacity
		{
			get
			{
				return _Opacity;
			}
			set
			{
				if (_Opacity == value)
				{
					return;
				}

				_Opacity = value;
				// Colour setters only raise the flag; the matrix is rebuilt on the next
				// ColorMatrix read.
				ImageAttributesModified = true;
			}
		}

		/// <summary>Brightness for images. 1.0f doesn't vary original image.</summary>
		/// <value>Any float from 0.0 to 2.0.</value>
		[Category("Image Attributes")]
		public float Brightness
		{
			get
			{
				return _Brightness;
			}
			set
			{
				if (_Brightness == value) return;

				_Brightness = value;
				ImageAttributesModified = true;
			}
		}

		/// <summary>Contrast for images. 1.0f doesn't vary original image.</summary>
		/// <value>Any float from 0.0 to 2.0.</value>
		[Category("Image Attributes")]
		public float Contrast
		{
			get
			{
				return _Contrast;
			}
			set
			{
				if (_Contrast == value)
				{
					return;
				}

				_Contrast = value;
				ImageAttributesModified = true;
			}
		}

		/// <summary>Saturation for images. 1.0f doesn't vary original image.</summary>
		/// <value>Any float from 0.0 to 1.0.</value>
		[Category("Image Attributes")]
		public float Saturation
		{
			get
			{
				return _Saturation;
			}
			set
			{
				if (_Saturation == value)
				{
					return;
				}

				_Saturation = value;
				ImageAttributesModified = true;
			}
		}

		/// <summary>
		/// Color hue for image. Color.White color doesn't change original images.
		/// </summary>
		/// <value>Any <see cref="Color"/> value from Color structure.</value>
		[Category("Image Attributes")]
		public Color ColorHue
		{
			get
			{
				return _ColorHue;
			}
			set
			{
				if (_ColorHue == value)
				{
					return;
				}

				_ColorHue = value;
				ImageAttributesModified = true;
			}
		}

		/// <summary>
		/// Hue rotation value in degrees for images. Range [-360, 360].
		/// This field is useful for drawing color predominance changes on images.
		/// Angles are clockwise.
		/// </summary>
		/// <value>Any float.</value>
		[Category("Image Attributes")]
		public float HueRotation
		{
			get
			{
				return _HueRotation;
			}
			set
			{
				if (_HueRotation == value) return;

				_HueRotation = value;
				ImageAttributesModified = true;
			}
		}

		/// <summary>
		/// Applies blur effect to image and/or background.
		/// </summary>
		/// <value>
		///If equals to 0 no blur is applied.
		/// </value>
		[Category("Image Attributes")]
		public float Blur
		{
			get
			{
				return _Blur;
			}
			set
			{
				// Blur, blur offset, image style and tiling setters raise no modification flag,
				// since neither matrix depends on them.
				_Blur = value;
			}
		}

		/// <summary>
		/// Gets or sets the offset of blurred image regarding to original image.
		/// </summary>
		/// <value>Visual component offset of blurred image.</value>
		[Category("Image Attributes")]
		public SizeF BlurOffset
		{
			get
			{
				return _BlurOffset;
			}
			set
			{
				_BlurOffset = value;
			}
		}

		#endregion

		#region images draw style

		/// <summary>
		/// Values for determining the methods of clipping a the image of a <see cref="DXObject"/> object.
		/// </summary>
		/// <remarks>
		/// <b>Stretch</b> is valid for all kind of objects.
		/// <b>Zoom</b> needs non-zero <see cref="TileSize"/> values fo <see cref="DXObject"/>s and <see cref="DXBackgroundObject"/>s.
		/// <b>TileXY</b>, <b>TileXY_INV</b>, <b>Tile_INVX_Y</b> and <b>Tile_X_INVY</b> are just valid for
		/// <see cref="DXImageObject"/>s.
		/// </remarks>
		[Category("Image")]
		public TImageStyle ImageStyle
		{
			get
			{
				return _ImageStyle;
			}
			set
			{
				_ImageStyle = value;
			}
		}

		/// <summary>
		/// When images are clipped with TImageStyle.TileXY, TImageStyle.TileXY_INV,
		/// TImageStyle.Tile_INVX_Y or TImageStyle.Tile_X_INVY
		/// this variable specifies the size for a tile image.
		/// </summary>
		/// <value>Any SizeF value.</value>
		[Category("Image")]
		public SizeF TileSize
		{
			get
			{
				return _TileSize;
			}
			set
			{
				_TileSize = value;
			}
		}

		/// <summary>
		/// Scales tile size by the given factor and shifts tile offset accordingly.
		/// Always reads as 1.
		/// </summary>
		[Category("Image")]
		[ExcludeFromSerialization]
		public float TileScale
		{
			get
			{
				return 1.0f;
			}
			set
			{
				// Offsets shift by half of the size change, so a zoom stays centred. Value 2 with
				// Width 100 moves TileOffsetX by +50 and doubles TileSize. The offset is updated
				// before the size.
				this.TileOffsetX += (value - 1.0f) * this.Width / 2.0f;
				this.TileOffsetY += (value - 1.0f) * this.Height / 2.0f;
				this.TileSize = DXHelper_Size.Scale(this.TileSize, value);
			}
		}

		/// <summary>
		/// When images are clipped with ClipFormatStyle TImageStyle.TileXY or
		/// TImageStyle.TileXY_INV this variable specifies tile image left/top destination coords.
		/// </summary>
		[Category("Image")]
		public PointF TileOffset
		{
			get
			{
				return _TileOffset;
			}
			set
			{
				_TileOffset = value;
			}
		}


		/// <summary>
		/// When images are clipped with ClipFormatStyle TImageStyle.TileXY or
		/// TImageStyle.TileXY_INV this variable specifies tile image left/top destination coords.
		/// </summary>
		public float TileOffsetX
		{
			get
			{
				return _TileOffset.X;
			}
			set
			{
				_TileOffset.X = value;
			}
		}

		/// <summary>
		/// When images are clipped with ClipFormatStyle TImageStyle.TileXY or
		/// TImageStyle.TileXY_INV this variable specifies tile image left/top destination coords.
		/// </summary>
		public float TileOffsetY
		{
			get
			{
				return _TileOffset.Y;
			}
			set
			{
				_TileOffset.Y = value;
			}
		}

		/// <summary>
		/// Determines if image has to be flipped on X axis.
		/// </summary>
		/// <value>
		/// If <b>true</b> image is reflected around X axis.
		/// </value>
		[Category("Image"), Browsable(true)]
		[ExcludeFromSerialization]
		public bool FlipX
		{
			get
			{
				return (_Flags & TFlags.FlipX) == TFlags.FlipX;
			}
			set
			{
				if (value != this.FlipX)
				{
					if (value)
					{
						_Flags |= TFlags.FlipX;
					}
					else
					{
						_Flags = (TFlags)(_Flags & (~TFlags.FlipX));
					}

					ModifiedGeometry = true;
				}
			}
		}

		/// <summary>
		/// Determines if image has to be flipped on Y axis.
		/// </summary>
		/// <value>If <b>true</b> image is reflected around Y axis.</value>
		[Category("Image"), Browsable(true)]
		[ExcludeFromSerialization]
		public bool FlipY
		{
			get
			{
				return (_Flags & TFlags.FlipY) == TFlags.FlipY;
			}
			set
			{
				if (value != this.FlipY)
				{
					if (value)
					{
						_Flags |= TFlags.FlipY;
					}
					else
					{
						_Flags = (TFlags)(_Flags & (~TFlags.FlipY));
					}

					ModifiedGeometry = true;
				}
			}
		}

		/// <summary>
		/// Marks image attributes as modified. This causes color matrix recalculation.
		/// </summary>
		/// <value>
		/// <b>true</b>, when the color matrix is supposed to be recalculated; otherwise, <b>false</b>.
		/// </value>
		[Category("Image"), Browsable(true)]
		[ExcludeFromSerialization]
		internal bool ImageAttributesModified
		{
			get
			{
				return (_Flags & TFlags.ImageAttributesModified) == TFlags.ImageAttributesModified;
			}
			set
			{
				if (value)
				{
					_Flags |= TFlags.ImageAttributesModified;
				}
				else
				{
					_Flags = (TFlags)(_Flags & (~TFlags.ImageAttributesModified));
				}
			}
		}

		/// <summary>
		/// Returns the area from source image to be displayed (if nothing is set whole image
		/// is supposed to be displayed).
		/// </summary>
		[Category("Image"), Browsable(false)]
		public RectangleF? ImageArea
		{
			get
			{
				return _ImageArea;
			}
			set
			{
				_ImageArea = value;
			}
		}

		/// <summary>
		/// Indicates clipping factor (scaling) between _ImageArea and real image width and height. Is a way
		/// to revert normal factor.
		/// </summary>
		[Category("Image"), Browsable(false)]
		public RectangleF? ImageAreaFactor
		{
			get
			{
				return _ImageAreaFactor;
			}
			set
			{
				_ImageAreaFactor = value;
			}
		}

		/// <summary>
		/// Gets or sets if <see cref="ImageArea"/> should be used or not.
		/// </summary>
		[Category("Image"), Browsable(true)]
		[ExcludeFromSerialization]
		public bool ImageAreaEnabled
		{
			get
			{
				return ImageArea.HasValue;
			}

			set
			{
				if (value == ImageAreaEnabled)
					return;

				if (value == false)
				{
					ImageArea = null;
					return;
				}

				// Enabling the image area starts it at the full image size. With no image set this
				// gives a 0x0 rectangle.
				ImageArea = new RectangleF(0, 0, ImageWidth, ImageHeight);
			}
		}

		/// <summary>
		/// Gets or sets the X value of image area used for display images.
		/// </summary>
		[Category("Image"), Browsable(true)]
		[ExcludeFromSerialization]
		public float ImageAreaX
		{
			get
			{
				// -1 is returned when no image area is set. Setters do nothing until
				// ImageAreaEnabled is true.
				if (ImageAreaEnabled == false)
					return -1;

				return ImageArea.Value.X;
			}

			set
			{
				if (ImageAreaEnabled == false)
					return;

				RectangleF new_value = ImageArea.Value;
				new_value.X = value;
				ImageArea = new_value;
			}
		}

		/// <summary>
		/// Gets or sets the Y value of image area used for display images.
		/// </summary>
		[Category("Image"), Browsable(true)]
		[ExcludeFromSerialization]
		public float ImageAreaY
		{
			get
			{
				if (ImageAreaEnabled == false)
					return -1;

				return ImageArea.Value.Y;
			}

			set
			{
				if (ImageAreaEnabled == false)
					return;

				RectangleF new_value = ImageArea.Value;
				new_value.Y = value;
				ImageArea = new_value;
			}
		}

		/// <summary>
		/// Gets or sets the Width value of image area used for display images.
		/// </summary>
		[Category("Image"), Browsable(true)]
		[ExcludeFromSerialization]
		public float ImageAreaWidth
		{
			get
			{
				if (ImageAreaEnabled == false)
					return -1;

				return ImageArea.Value.Width;
			}

			set
			{
				if (ImageAreaEnabled == false)
					return;

				RectangleF new_value = ImageArea.Value;
				new_value.Width = value;
				ImageArea = new_value;
			}
		}

		/// <summary>
		/// Gets or sets the Height value of image area used for display images.
		/// </summary>
		[Category("Image"), Browsable(true)]
		[ExcludeFromSerialization]
		public float ImageAreaHeight
		{
			get
			{
				if (ImageAreaEnabled == false)
					return -1;

				return ImageArea.Value.Height;
			}

			set
			{
				if (ImageAreaEnabled == false)
					return;

				RectangleF new_value = ImageArea.Value;
				new_value.Height = value;
				ImageArea = new_value;
			}
		}

		/// <summary>
		/// Rebuilds the 4x4 colour matrix in place from opacity, contrast, brightness, saturation,
		/// tint and hue rotation, then clears ImageAttributesModified. Rows 0 to 2 hold the
		/// per-channel mix, row 3 the brightness offsets and opacity; cells not written here keep
		/// whatever the matrix already held.
		/// </summary>
		private void UpdateColorMatrix()
		{
			float opacity = _Opacity;
			float contrast = _Contrast;
			// Brightness is stored with 1.0 as neutral, so it is shifted to an offset around zero:
			// 1.0 adds nothing, 1.5 gives +0.5 and 0.0 gives -1.0 in the offset row.
			float brightness = _Brightness - 1;
			float hueR = 1.0f;
			float hueG = 1.0f;
			float hueB = 1.0f;

			// Any tint other than opaque white scales each channel by its component over 255. For
			// example R=128 gives hueR of about 0.502, which halves the red contribution. White
			// leaves all three factors at 1.
			if (_ColorHue.ToArgb() != Color.White.ToArgb())
			{
				hueR = _ColorHue.R / 255.0f;
				hueG = _ColorHue.G / 255.0f;
				hueB = _ColorHue.B / 255.0f;
			}

			float saturation = _Saturation;
			float satTerm = 1.0f - saturation;
			float satR = (0);
			float satG = (0);
			float satB = (0);

			// At saturation 1 the luminance weights stay zero, so the diagonal reduces to contrast
			// times tint and no channel bleeds into another. At saturation 0, satTerm is 1 and
			// every output channel receives the same weighted sum, which gives grey.
			if (this.Saturation != 1.0f)
			{
				//modify [0.3086, 0.6094, 0.0820] to adjust saturation contribution to colors.
				satR = 0.3086f * satTerm;
				satG = 0.6094f * satTerm;
				satB = 0.0820f * satTerm;
			}

			// 4º.- apply saturation term to each color (modify intensity of the predominant color only)
			_ColorMatrix[0][0] = contrast * hueR * (satR + saturation);
			// Each source channel feeds the other two outputs with the same weight, so the two
			// off-diagonal cells of a row are equal. The copy relies on that equality rather than
			// computing the value again.
			_ColorMatrix[0][1] = contrast * hueR * satR;
			_ColorMatrix[0][2] = _ColorMatrix[0][1];

			_ColorMatrix[1][0] = contrast * hueG * satG;
			_ColorMatrix[1][1] = contrast * hueG * (satG + saturation);
			_ColorMatrix[1][2] = _ColorMatrix[1][0];

			// Cell [2][0] is computed first so that [2][1] can copy it. This is the mirror image
			// of the two rows above, where the first off-diagonal cell is computed and the second
			// copies it.
			_ColorMatrix[2][0] = hueB * contrast * satB;
			_ColorMatrix[2][1] = _ColorMatrix[2][0];
			_ColorMatrix[2][2] = hueB * contrast * (satB + saturation);

			// 5º.- apply brightness and opacity terms
			_ColorMatrix[3][0] = opacity * contrast * hueR * brightness * (satR + saturation) + opacity * hueB * contrast * brightness * satB + opacity * contrast * hueG * brightness * satG;
			// Each offset is opacity times brightness times the sum of the column's other cells.
			// With neutral saturation and tint, the red offset is opacity*contrast*(brightness-1).
			_ColorMatrix[3][1] = opacity * contrast * hueG * brightness * (satG + saturation) + opacity * hueB * contrast * brightness * satB + opacity * contrast * hueR * brightness * satR;
			_ColorMatrix[3][2] = opacity * hueB * contrast * brightness * (satB + saturation) + opacity * contrast * hueG * brightness * satG + opacity * contrast * hueR * brightness * satR;
			// Alpha is scaled only by opacity. Contrast, tint and brightness never touch the alpha
			// column.
			_ColorMatrix[3][3] = opacity;

			// apply hue rotation term if exists
			if (_HueRotation != 0.0f)
			{
				// The hue rotation below is built as a separate matrix. It turns the grey axis
				// onto Z, shears so that the luminance weights stay constant, rotates about Z by
				// _HueRotation, and then undoes the shear and the axis turns.
				float[][] m = DXHelper_Matrix.IdentityMatrix(4);
				float sqrt = (float)Math.Sqrt(2.0d);
				float sqrt_inv = (float)(1.0d / sqrt);

				m = DXHelper_Matrix.XRotate(m, sqrt_inv, sqrt_inv);

				sqrt = (float)Math.Sqrt(3.0d);
				float a = (float)(-1.0d / sqrt);
				float c = (float)(Math.Sqrt(2.0d) / sqrt);
				m = DXHelper_Matrix.YRotate(m, a, c);

				float[][] m2 = DXHelper_Matrix.IdentityMatrix(4);
				m2 = DXHelper_Matrix.MatrixProduct(m2, m, true);

				// The luminance weight vector is passed through the axis-aligning rotation. Its
				// transformed components then give the shear that keeps luminance unchanged while
				// hue rotates.
				float[] p = DXHelper_Matrix.TransformPoint(m2, new float[] { 0.3086f, 0.6094f, 0.0820f, 1 });

				/* A4 is set to 0 so we can only worry about a3. */
				float s = -p[0] / p[2];
				float t = -p[1] / p[2];

				m2 = DXHelper_Matrix.ZShear(m2, s, t);
				// The angle is in degrees and is converted to radians. Ninety degrees gives si=1
				// and co=0.
				float si = (float)Math.Sin(_HueRotation * (Math.PI / 180));
				float co = (float)Math.Cos(_HueRotation * (Math.PI / 180));
				m2 = DXHelper_Matrix.ZRotate(m2, si, co);
				m2 = DXHelper_Matrix.ZShear(m2, -1 * s, -1 * t);

				// The rotations are undone in reverse order with negated sines, so only the hue
				// turn about the grey axis remains.
				m2 = DXHelper_Matrix.YRotate(m2, -1 * a, c);
				m2 = DXHelper_Matrix.XRotate(m2, -1 * sqrt_inv, sqrt_inv);

				// This replaces _ColorMatrix with a new array instead of writing into it. Any
				// other holder of the old array reference still sees the matrix without hue
				// rotation. The array is also no longer the one passed to the constructor.
				_ColorMatrix = DXHelper_Matrix.MatrixProduct(m2, _ColorMatrix, true);
			}

			ImageAttributesModified = false;
		}

		/// <summary>
		/// Current attributes for images.
		/// </summary>
		internal float[][] ColorMatrix
		{
			get
			{
				// Same lazy pattern as Matrix. The returned array is internal and is replaced
				// whenever a hue rotation is applied.
				if (ImageAttributesModified)
				{
					UpdateColorMatrix();
				}

				return _ColorMatrix;
			}
		}

		/// <summary>
		/// Determines if color matrix is identity (1.0f contrast, brightness, opacity, saturation,
		/// white hue, hue rotation equal to 0.0f).
		/// </summary>
		/// <value><b>true</b>, if color matrix is identity; otherwise, <b>false</b>.</value>
		[Category("Image"), Browsable(true)]
		[ExcludeFromSerialization]
		public bool IsColorMatrixIdentity
		{
			get
			{
				return
					_Opacity == 1.0f &&
					_Contrast == 1.0f &&
					_Brightness == 1.0f &&
					_Saturation == 1.0f &&
					_ColorHue.ToArgb() == Color.White.ToArgb() &&
					_HueRotation == 0.0f;
			}
		}

		#endregion

		#region methods

		/// <summary>
		/// Compares field by field. _ColorMatrix is compared by reference, so two clones with
		/// identical colour values still compare unequal. _TileOffset and _PreviousAnchorArea are
		/// not compared.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!(obj is DXObjectState))
			{
				// Non-DXObjectState arguments, including null, fall back to reference equality.
				return base.Equals(obj);
			}

			DXObjectState o = obj as DXObjectState;
			if (o._Anchors != this._Anchors) return false;
			if (o._Angle != this._Angle) return false;
			if (o._Area != this._Area) return false;
			if (o._AreaStyle != this._AreaStyle) return false;
			if (o._Brightness != this._Brightness) return false;
			if (o._ColorMatrix != this._ColorMatrix) return false;
			if (o._Contrast != this._Contrast) return false;
			if (o.FlipX != this.FlipX) return false;
			if (o.FlipY != this.FlipY) return false;
			if (o._ColorHue != this._ColorHue) return false;
			if (o._HueRotation != this._HueRotation) return false;
			if (o._Blur != this._Blur) return false;
			if (o._BlurOffset != this._BlurOffset) return false;
			if ((object)o._Image != (object)this._Image) return false;
			if (o._ImageArea != this._ImageArea) return false;
			if (o._ImageAreaFactor != this._ImageAreaFactor) return false;
			if (o._ImageStyle != this._ImageStyle) return false;
			if (o._Opacity != this._Opacity) return false;
			if (o._Saturation != this._Saturation) return false;
			if (o._Scaling != this._Scaling) return false;
			if (o._Shear != this._Shear) return false;
			if (o._TileSize != this._TileSize) return false;
			if (o.Visible != this.Visible) return false;

			return true;
		}

		/// <summary>
		/// Reference-based hash code, kept even though Equals compares values. Equal states can
		/// therefore hash differently, so do not rely on them as dictionary keys.
		/// </summary>
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		/// <summary>
		/// Sets current values for previous state.
		/// </summary>
		public void SetCurrentAreaForAnchorChilds()
		{
			// Records the area before a change so that anchored children can compare the old area
			// with the new one.
			_PreviousAnchorArea = _Area;
		}

		/// <summary>
		/// Copies image attributes (brightness, contrast, blur, hue, opacity, saturation) from another state.
		/// </summary>
		/// <param name="state">Source state.</param>
		public void CopyImageAttributes(DXObjectState state)
		{
			_Brightness = state._Brightness;
			_Contrast = state._Contrast;
			_Blur = state._Blur;
			_BlurOffset = state._BlurOffset;
			_ColorHue = state._ColorHue;
			_HueRotation = state._HueRotation;
			_Opacity = state._Opacity;
			_Saturation = state._Saturation;
			// Area, geometry, image and tiling are not copied. _ColorMatrix is flagged for rebuild
			// from the copied values.
			ImageAttributesModified = true;
		}

		public object Clone()
		{
			// The colour matrix is cloned, so the copy can be recalculated without touching this
			// one. _Image is shared by reference.
			DXObjectState clone = new DXObjectState(DXHelper_Matrix.Clone(_ColorMatrix, 4))
			{
				_Anchors = this._Anchors,
				_Angle = this._Angle,
				_Area = this._Area,
				_AreaStyle = this._AreaStyle,
				_Blur = this._Blur,
				_BlurOffset = this._BlurOffset,
				_Brightness = this._Brightness,
				_ColorHue = this._ColorHue,
				_Contrast = this._Contrast,
				FlipX = this.FlipX,
				FlipY = this.FlipY,
				_HueRotation = this._HueRotation,
				_Image = this._Image,
				_ImageArea = this._ImageArea,
				_ImageAreaFactor = this._ImageAreaFactor,
				ImageAttributesModified = true,
				_ImageStyle = this._ImageStyle
			};

			// The geometry matrix is copied into the clone's own _Matrix, which starts as the
			// field initialiser's instance. ModifiedGeometry is copied from this state, which
			// keeps the cached matrix valid without a rebuild.
			DXMatrix3.M3_Copy(clone._Matrix, this._Matrix);
			clone.ModifiedGeometry = this.ModifiedGeometry;

			clone._Opacity = this._Opacity;
			clone._PreviousAnchorArea = this._PreviousAnchorArea;

			clone._Saturation = this._Saturation;
			clone._Scaling = this._Scaling;
			clone._Shear = this._Shear;
			clone._TileSize = this._TileSize;
			clone._TileOffset = this._TileOffset;
			// Visible is assigned after ModifiedGeometry. Both operate on _Flags bits and leave
			// each other unchanged.
			clone.Visible = this.Visible;
			return clone;
		}

		/// <summary>
		/// Interpolates between origen and destination.
		/// </summary>
		/// <param name="origen">Origen state object.</param>
		/// <param name="destino">Destination state object.</param>
		/// <param name="factor">Interpolation factor (any value is clipped to [0.0, 1.0]).</param>
		/// <returns>Clone of both objects interpolated.</returns>
		internal static DXObjectState Interpolate(DXObjectState origen, DXObjectState destino, float factor)
		{
			// Out-of-range factors return a plain clone of the nearer end. That end's flags, area
			// style and image pass through unchanged.
			if (factor <= 0.0f) return (DXObjectState)origen.Clone();
			if (factor >= 1.0f) return (DXObjectState)destino.Clone();

			// Starting from a clone of the origin means that any field not interpolated below
			// keeps the origin's value throughout. This covers anchors, area style, image style,
			// tile size, flips and image.
			DXObjectState clone = (DXObjectState)origen.Clone();

			// The angle uses angle-aware interpolation; every other value is blended linearly by
			// the helper.
			clone._Angle = DXHelper_Interpolator.InterpolateAngle(origen._Angle, destino._Angle, factor);
			clone._Area = DXHelper_Interpolator.Interpolate(origen._Area, destino._Area, factor);

			// An image area is blended only when both ends have one. Otherwise the origin's value,
			// or null, is kept for the whole transition.
			if (origen._ImageArea.HasValue && destino._ImageArea.HasValue)
				clone._ImageArea = DXHelper_Interpolator.Interpolate(origen._ImageArea.Value, destino._ImageArea.Value, factor);

			if (origen._ImageAreaFactor.HasValue && destino._ImageAreaFactor.HasValue)
				clone._ImageAreaFactor = DXHelper_Interpolator.Interpolate(origen._ImageAreaFactor.Value, destino._ImageAreaFactor.Value, factor);

			clone._Brightness = DXHelper_Interpolator.Interpolate(origen._Brightness, destino._Brightness, factor);
			clone._ColorHue = DXHelper_Interpolator.Interpolate(origen._ColorHue, destino._ColorHue, factor);
			clone._HueRotation = DXHelper_Interpolator.Interpolate(origen._HueRotation, destino._HueRotation, factor);
			clone._Contrast = DXHelper_Interpolator.Interpolate(origen._Contrast, destino._Contrast, factor);
			clone._Saturation = DXHelper_Interpolator.Interpolate(origen._Saturation, destino._Saturation, factor);
			clone._Blur = DXHelper_Interpolator.Interpolate(origen._Blur, destino._Blur, factor);
			clone._BlurOffset = DXHelper_Interpolator.Interpolate(origen._BlurOffset, destino._BlurOffset, factor);
			clone._Scaling = DXHelper_Interpolator.Interpolate(origen._Scaling, destino._Scaling, factor);
			clone._TileOffset = DXHelper_Interpolator.Interpolate(origen._TileOffset, destino._TileOffset, factor);

			clone._Opacity = DXHelper_Interpolator.Interpolate(origen._Opacity, destino._Opacity, factor);
			clone._Shear = DXHelper_Interpolator.Interpolate(origen._Shear, destino._Shear, factor);

			// Visibility is not blended and stays at the origin's value until factor reaches 1.
			clone.Visible = origen.Visible;
			// Image fields were written directly, bypassing the setters, so the colour matrix is
			// flagged for rebuild here. Geometry fields were also written directly, so the
			// geometry matrix is flagged for rebuild too.
			clone.ImageAttributesModified = true;
			clone.ModifiedGeometry = true;
			return clone;
		}

		/// <summary>
		/// Scales area, tile offset and tile size together so that tiling stays aligned with the
		/// area. The Area setter raises ModifiedGeometry.
		/// </summary>
		internal void Scale(float factor)
		{
			this.Area = DXHelper_Rectangle.Scale(this.Area, factor, false);
			this.TileOffset = DXHelper_Point.Scale(this.TileOffset, factor);
			this.TileSize = DXHelper_Size.Scale(this.TileSize, factor);
		}

		/// <summary>
		/// Resets every field to the constructor defaults so that a pooled instance carries nothing
		/// over from its previous use. Existing matrix arrays are reset in place rather than
		/// reallocated.
		/// </summary>
		public void OnPoolFree()
		{
			_Anchors = DXObjectState.TAnchor.Top | DXObjectState.TAnchor.Left;
			_Angle = 0.0f;
			_Area = new RectangleF();
			_AreaStyle = DXObjectState.TAreaStyle.AreaInParentCoordinates;
			_Blur = 0.0f;
			_BlurOffset = new SizeF();
			_Brightness = 1.0f;
			_ColorHue = Color.White;
			DXHelper_Matrix.MakeIdentity(_ColorMatrix);
			_Contrast = 1.0f;
			// Flags go back to Visible only, so the next line has to set ImageAttributesModified
			// again.
			_Flags = DefaultFlags;
			ImageAttributesModified = true;
			_HueRotation = 0.0f;
			_Image = null;
			_ImageArea = null;
			_ImageAreaFactor = null;
			_ImageStyle = TImageStyle.Stretch;
			_Matrix.MakeIdentity();
			_Opacity = 1.0f;
			_PreviousAnchorArea = null;
			_Saturation = 1.0f;
			_Scaling = new SizeF(1.0f, 1.0f);
			_Shear = new SizeF();
			_TileOffset = new PointF();
			_TileSize = new SizeF();
		}

		public void OnPoolNew()
		{
		}

		#endregion
	}
}
