/*
 * Holds a text style (font, colors, gradient or texture fill, shadows, outline, glow settings,
 * background and area border, padding, alignment and line-spacing tweaks) and uses it to draw a
 * string into a GDI+ Graphics or to measure it. Render and both ComputeSize overloads funnel into
 * DrawInternal, which takes one of two routes: building a GraphicsPath it can bend and re-space,
 * or calling DrawString/MeasureString directly. Most property setters skip equal values and raise
 * the Modified flag so a cached rendering can be rebuilt. Instances are cloned to derive styles
 * and text objects, and are reset when returned to a pool. The default font and the glow image are
 * shared statics created on first access.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Xml.Serialization;
using CyvaNex.Serialization;

namespace CyvaNex {
    /// <summary>
    /// Text style plus the drawing and measuring code that applies it; shown as expandable in
    /// property grids, cloneable, and resettable through the pool callbacks.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class DXTextRenderer : ICloneable, IDXPoolable {
        #region Enums
        /// <summary>
        /// How DrawInternal changes letter case before drawing: Capital upper-cases with ToUpper,
        /// CapitalWords runs the current culture's ToTitleCase, and Normal leaves the text alone.
        /// </summary>
        public enum TTypeOfCapitalization {
            Normal,
            CapitalWords,
            Capital
        }

#pragma warning disable 1591
        /// <summary>
        /// Fill mode picked in GetTextBrush. Gradient modes blend ColorText into ColorText2 and
        /// fall back to a solid ColorText when ColorText2 is null. Texture tiles the Texture
        /// bitmap, or uses solid ColorText when there is none.
        /// </summary>
        public enum TTypeOfTextDrawing {
            Solid,
            Gradient_Vertical_50,
            Gradient_Horizontal_50,
            Texture,
            Gradient_Vertical_25_50_25,
            Gradient_Horizontal_25_50_25
        }
#pragma warning restore 1591

        #endregion
        #region STATIC

        /// <summary>
        /// Shared across all instances and filled lazily by DefaultFont; stays null and is retried
        /// on the next access if no font could be created.
        /// </summary>
        private static Font _DefaultFont;

        /// <summary>
        ///     Get the default Font object.
		/// </summary>
		public static Font DefaultFont {
            // Tries a fixed list of families, each first Regular then Bold, at 12 pixels, and
            // keeps the first that constructs. If all fail, it walks every installed family the
            // same way. Once a font is cached, later calls return it directly.
            get {
                if (_DefaultFont == null) {
                    _DefaultFont = TryToCreateFont("Arial", FontStyle.Regular, 12);
                    if (_DefaultFont != null) {
                        return _DefaultFont;
                    }

                    _DefaultFont = TryToCreateFont("Arial", FontStyle.Bold, 12);
                    if (_DefaultFont != null) {
                        return _DefaultFont;
                    }

                    _DefaultFont = TryToCreateFont("Times New Roman", FontStyle.Regular, 12);
                    if (_DefaultFont != null) {
                        return _DefaultFont;
                    }

                    _DefaultFont = TryToCreateFont("Times New Roman", FontStyle.Bold, 12);
                    if (_DefaultFont != null) {
                        return _DefaultFont;
                    }

                    _DefaultFont = TryToCreateFont("Microsoft Sans Serif", FontStyle.Regular, 12);
                    if (_DefaultFont != null) {
                        return _DefaultFont;
                    }

                    _DefaultFont = TryToCreateFont("Microsoft Sans Serif", FontStyle.Bold, 12);
                    if (_DefaultFont != null) {
                        return _DefaultFont;
                    }

                    _DefaultFont = TryToCreateFont("Courier", FontStyle.Regular, 12);
                    if (_DefaultFont != null) {
                        return _DefaultFont;
                    }

                    _DefaultFont = TryToCreateFont("Courier", FontStyle.Bold, 12);
                    if (_DefaultFont != null) {
                        return _DefaultFont;
                    }

                    _DefaultFont = TryToCreateFont("Tahoma", FontStyle.Regular, 12);
                    if (_DefaultFont != null) {
                        return _DefaultFont;
                    }

                    _DefaultFont = TryToCreateFont("Tahoma", FontStyle.Bold, 12);
                    if (_DefaultFont != null) {
                        return _DefaultFont;
                    }

                    // Last resort: any installed family that constructs at 12 pixels, Regular
                    // before Bold.
                    foreach (FontFamily fam in FontFamily.Families) {
                        _DefaultFont = TryToCreateFont(fam.Name, FontStyle.Regular, 12);
                        if (_DefaultFont != null) {
                            return _DefaultFont;
                        }

                        _DefaultFont = TryToCreateFont(fam.Name, FontStyle.Bold, 12);
                        if (_DefaultFont != null) {
                            return _DefaultFont;
                        }
                    }
                }

                // Either the cached font or null when the branch above found nothing.
                return _DefaultFont;
            }
        }
        #endregion

		
		/// <summary>
		///     Constructor.
		/// </summary>
		public DXTextRenderer() {
            // Every new instance starts from the shared default font, the same Font object for all
            // of them.
            _Font = DefaultFont;
        }

        #region Local Variables
        /// <summary>
        /// Font used by both drawing routes; scaled by Scale and replaced rather than mutated.
        /// </summary>
        private Font _Font;
        /// <summary>
        /// Null disables the background fill; ColorBackground reads and writes through this brush.
        /// </summary>
        private Brush _BrushBackground;
        /// <summary>
        /// Null disables the area border. Its width is also used to grow the measured size on the
        /// path route.
        /// </summary>
        private Pen _PenAreaBorder;

        /// <summary>
        /// Offset of the bottom shadow copy, drawn shifted right and down by this amount; an empty
        /// size skips it.
        /// </summary>
        private SizeF _SizeBottomShadow = new Size(0, 0);
        /// <summary>
        /// Offset of the top shadow copy, drawn shifted left and up by this amount.
        /// </summary>
        private SizeF _SizeTopShadow = new Size(0, 0);

        /// <summary>
        /// Used as four margins rather than a rectangle: X is left, Y is top, Width is right and
        /// Height is bottom, as DrawInternal subtracts them from the target area.
        /// </summary>
        private RectangleF _Padding;
        /// <summary>
        /// Extra pixels added per line on the path route; zero leaves GDI+ line spacing untouched.
        /// </summary>
        private float _ModLineSpacing;

        private Brush _BrushBorder = Brushes.Black;
        private Brush _BrushBottomShadow = Brushes.Black;
        private Brush _BrushTopShadow = Brushes.White;

        /// <summary>
        /// Outline thickness; zero or less turns the outline off on both drawing routes.
        /// </summary>
        private float _BorderWidth;
        /// <summary>
        /// Height of the arc the text is bent along on the path route; positive values lift the
        /// middle of the text.
        /// </summary>
        private float _Rounding;

        private Color _GlowColor = Color.White;
        private float _GlowSize;
        private float _GlowOpacity;

        private Bitmap _Texture;
        private TTypeOfCapitalization _Capitalization;

        private bool _MakeTransparent;
        private TTypeOfTextDrawing _TextDrawing;

        private DXObject.TImageFilter _Filter3D = DXObject.TImageFilter.Anisotropic;
        /// <summary>
        /// Second gradient color; when null every gradient mode draws solid ColorText.
        /// </summary>
        private Color? _ColorText2;
        private Color _ColorText = Color.Black;

        private ContentAlignment _TextAlign = ContentAlignment.MiddleCenter;
        /// <summary>
        /// Starts true so a freshly built renderer is treated as needing a first render.
        /// </summary>
        private bool _Modified = true;

        /// <summary>
        /// Width used when the area-border pen is built and when it is inset from the area edge.
        /// </summary>
        private float _AreaBorderWidth = 1f;
        private float _BackgroundAreaRoundingRadius;
        private RectangleEdgeFilter _BackgroundAreaRoundingCorners = RectangleEdgeFilter.All;
        /// <summary>
        /// Default AntiAliasGridFit makes DrawWithPath true on Windows, so the path route is the
        /// default there.
        /// </summary>
        private System.Drawing.Text.TextRenderingHint _Renderer = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        #endregion

        #region Auxiliary

        /// <summary>
        ///     Reset variables. 
        /// </summary>
        public void Reset() {
            // Restores the field defaults so a pooled instance comes back with a neutral style;
            // the filter is set to Linear here.
            _Font = DefaultFont;
            _SizeBottomShadow = new Size(0, 0);
            _SizeTopShadow = new Size(0, 0);
            _BrushBorder = Brushes.Black;
            _BrushBottomShadow = Brushes.Black;
            _BrushTopShadow = Brushes.White;
            _BrushBackground = null;
            _PenAreaBorder = null;
            _Filter3D = DXObject.TImageFilter.Linear;
            _TextAlign = ContentAlignment.MiddleCenter;
            _Padding = new RectangleF();
            _ModLineSpacing = 0;
            // Marked modified so anything caching the old rendering redraws after reuse.
            _Modified = true;
            _BorderWidth = 0;
            _Rounding = 0;
            _GlowColor = Color.White;
            _GlowSize = 0;
            _GlowOpacity = 0;
            _Texture = null;
            _Capitalization = TTypeOfCapitalization.Normal;
            _MakeTransparent = false;
            _TextDrawing = TTypeOfTextDrawing.Solid;
            _ColorText = Color.Black;
            _ColorText2 = null;
        }
        #endregion



        #region Glow

        /// <summary>
        /// Builds a 600x200 ellipse filled with a radial gradient, white at the center fading to
        /// black at the rim. The sigma bell shape with focus 1 and zero focus scales makes the
        /// falloff smooth and puts full white only at the exact center.
        /// </summary>
        private static Bitmap CreateGlowBitmap() {
            Size glow_size = new Size(600, 200);
            Rectangle rect = new Rectangle(0, 0, glow_size.Width, glow_size.Height);
            var bitmap = new Bitmap(glow_size.Width, glow_size.Height);
            var bitmapGraphics = Graphics.FromImage(bitmap);
            GraphicsPath TextCirclePath = new GraphicsPath();
            TextCirclePath.AddEllipse(rect);

            PathGradientBrush pgb = new PathGradientBrush(TextCirclePath);
            pgb.CenterColor = Color.White;
            pgb.SurroundColors = new Color[] { Color.Black };
            pgb.FocusScales = new PointF(0f, 0f);
            pgb.SetSigmaBellShape(1f);

            bitmapGraphics.FillEllipse(pgb, rect);
            bitmapGraphics.Dispose();

            return bitmap;
        }

        /// <summary>
        /// Single glow image shared by every renderer and created on first use by GlowImage.
        /// </summary>
        private static DXImage _GlowImage;

        /// <summary>
        ///     Gets a static DXImage containing a glow image. 
        /// </summary>
        public static DXImage GlowImage {
            // Created once and given the bitmap factory so the image can regenerate its bitmap;
            // the life settings keep the CPU bitmap and let the GPU copy be dropped when idle.
            get {
                if (_GlowImage == null) {
                    _GlowImage = new DXImageDynamic(CreateGlowBitmap);
                    _GlowImage.BitmapLife = DXImage.TBitmapLife.KeepAlways;
                    _GlowImage.GPULife = DXImage.TGPULife.DiscardWhenNotUsed;
                }

                return _GlowImage;
            }
        }


        #endregion

        #region Properties

        /// <summary>
        ///     True is the glow color is not black and the glow opacity and size are both positive
        /// </summary>
        [ExcludeFromSerialization] public bool HasGlow {
            // All three must hold: a positive size, a positive opacity and a color other than pure
            // opaque black (Color equality also compares alpha).
            get { return _GlowSize > 0 && _GlowOpacity > 0 && _GlowColor != Color.Black; }
        }

        #region IsBlackAndWhite

        /// <summary>
        /// Gray test on RGB only, alpha ignored: (128,128,128) passes, (128,128,129) fails.
        /// </summary>
        private static bool IsColorBlackAndWhite(Color c) {
            byte r = c.R;
            return ((c.G == r) && (r == c.B));
        }

        /// <summary>
        ///     True if all colors are black and white
        /// </summary>
        public bool IsBlackAndWhite {
            // Each color is checked only when its effect is active: the outline needs BorderWidth
            // above zero, shadows need a nonzero size, and the nullable colors only when set.
            // Texture fill always makes the result false, since the bitmap's colors are not
            // inspected.
            get {
                if (IsColorBlackAndWhite(_ColorText)) {
                    if (IsColorBlackAndWhite(_GlowColor)) {
                        if ((this.BorderWidth <= 0) || IsColorBlackAndWhite(ColorBorder)) {
                            if ((!ColorAreaBorder.HasValue) || IsColorBlackAndWhite(ColorAreaBorder.Value)) {
                                if (_SizeBottomShadow.GetMaxDimension() == 0 || IsColorBlackAndWhite(ColorBottomShadow)) {
                                    if (_SizeTopShadow.GetMaxDimension() == 0 || IsColorBlackAndWhite(ColorTopShadow)) {
                                        if (_TextDrawing != TTypeOfTextDrawing.Texture) {
                                            if ((!ColorBackground.HasValue) || IsColorBlackAndWhite(ColorBackground.Value)) {
                                                if ((!ColorText2.HasValue) || IsColorBlackAndWhite(ColorText2.Value)) {
                                                    return true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                return false;
            }
        }
        #endregion

        #region DrawWithPath

        /// <summary>
        /// Picks the DrawInternal route. Mac and Linux always use DrawString; elsewhere the path
        /// route is used only with AntiAliasGridFit, and any other hint goes through DrawString.
        /// </summary>
        internal bool DrawWithPath {
            get {
                if (DXHelper_Environment.IsMAC_LINUX) {
                    return false;
                } else {
                    return Renderer == System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                }
            }
        }
        #endregion

        #region Renderer

        /// <summary>
        ///     Set/get the AntialiasingType
        /// </summary>
        [Category("Quality")]
        public System.Drawing.Text.TextRenderingHint Renderer {
            // Like most setters below, an equal value returns early and a change sets Modified so
            // cached output is rebuilt.
            get { return _Renderer; }
            set {
                if (_Renderer == value) {
                    return;
                }
                _Renderer = value;
                _Modified = true;
            }
        }
        #endregion

        /// <summary>
        ///     Gets or sets the image filter.
        /// </summary>
        [Category("Quality")]
        public DXObject.TImageFilter Filter3D {
            // Plain stored value; changing it does not set Modified.
            get { return _Filter3D; }
            set { _Filter3D = value; }
        }

        #region ColorText

        /// <summary>
        ///     Gets the current ColorText value
        /// </summary>
        [Category("Font")]
        [XmlIgnore]
        public Color ColorText {
            get { return _ColorText; }
            set {
                if (_ColorText == value) {
                    return;
                }
                _ColorText = value;
                _Modified = true;
            }
        }
        #endregion

        #region ColorText2

        /// <summary>
        ///     Gets the current second text color used by gradients
        /// </summary>
        [Category("Font")]
        public Color? ColorText2 {
            // Nullable comparison, so null to null returns early and null to a color counts as a
            // change.
            get { return _ColorText2; }
            set {
                if (value == _ColorText2) {
                    return;
                }
                _ColorText2 = value;
                _Modified = true;
            }
        }
        #endregion

        #region TextDrawing

        /// <summary>
        ///     Gets the current TTextDrawing valie
        /// </summary>
        [Category("Font")]
        public TTypeOfTextDrawing TextDrawing {
            get { return this._TextDrawing; }
            set {
                if (this._TextDrawing == value) {
                    return;
                }
                this._TextDrawing = value;
                this._Modified = true;
            }
        }
        #endregion

        #region Texture

        /// <summary>
        ///     Gets the current texture value
        /// </summary>
        [Category("Font")]
        public Bitmap Texture {
            // Compared by reference, so assigning another Bitmap with identical pixels still
            // counts as a change.
            get { return _Texture; }
            set {
                if (_Texture == value) {
                    return;
                }
                _Texture = value;
                this._Modified = true;
            }
        }
        #endregion

        #region Capitalization

        /// <summary>
        ///     Gets the renderer's current Capitalization
        /// </summary>
        [Category("Font")]
        public TTypeOfCapitalization Capitalization {
            get { return _Capitalization; }
            set {
                if (_Capitalization == value) {
                    return;
                }
                _Capitalization = value;
                _Modified = true;
            }
        }
        #endregion

        #region Font

        /// <summary>
        ///     Gets the renderer's current font
        /// </summary>
        [Category("Font"), XmlIgnore]
        public Font Font {
            get { return _Font; }
            set {
                // Compared with Font equality before being stored; no copy is made, so the
                // caller's Font object is shared.
                if (_Font == value) {
                    return;
                }
                _Font = value;
                _Modified = true;
            }
        }
        #endregion

        #region GlowColor
        /// <summary>
        ///     Gets the renderer's current GlowColor
        /// </summary>
        [Category("Effects")]
        public Color GlowColor {
            // Stores the color without setting Modified.
            get { return _GlowColor; }
            set {
                if (_GlowColor == value) {
                    return;
                }
                _GlowColor = value;
            }
        }
        #endregion  
        
        #region GlowSize
        /// <summary>
        ///     Gets the renderer's current GlowSize Value
        /// </summary>
        [Category("Effects")]
        public float GlowSize {
            get { return _GlowSize; }
            set {
                // Stores the size without setting Modified.
                if (this.GlowSize == value) {
                    return;
                }
                _GlowSize = value;
            }
        }
        #endregion

        #region GlowOpacity
        /// <summary>
        ///     Gets the renderer's current GlowOpacity Value
        /// </summary>
        [Category("Effects")]
        public float GlowOpacity {
            get { return _GlowOpacity; }
            // Stores any value without comparison and without setting Modified.
            set { _GlowOpacity = value; }
        }
        #endregion

        #region GlowBlendMode

        /// <summary>
        ///     Gets the renderer's current GlowBlendMode Value
        /// </summary>
        [Category("Effects")]
        public DXObject.TBlendMode GlowBlendMode { get; set; }
        #endregion


        #region ColorBackground

        /// <summary>
        ///     Gets the current ColorBackground Value.
        ///     NULL if background is disabled.
        ///     This effect is disabled by default.
        /// </summary>
        [Category("Background & Border"), XmlIgnore]
        public Color? ColorBackground {
            // Derived from the brush, not stored: null when there is no background brush, else the
            // solid color or the first gradient color, and black for other brush kinds.
            get { return (BrushBackground == null) ? new Color?() : GetBrushColor(BrushBackground); }
            set {
                // When the requested color equals the brush's reported color, the existing brush
                // is kept, even a gradient whose first color matches.
                Color? col = ColorBackground;
                if (col == value) {
                    return;
                }
                if (value == null) {
                    BrushBackground = null;
                    return;
                }
                // Always a new SolidBrush, so any gradient background is replaced;
                // BrushBackground's setter raises Modified.
                BrushBackground = new SolidBrush(value.Value);
            }
        }
        #endregion

        #region ColorBorder

        /// <summary>
        ///     Gets the color of the border brush.
        ///     For gradient brushes the first color is returned.
        /// </summary>
        [Category("Background & Border"), XmlIgnore]
        public Color ColorBorder {
            // A solid border brush gives its color, a linear gradient its first color, and other
            // brush kinds report black.
            get { return GetBrushColor(BrushBorder); }
            set {
                if (ColorBorder == value) {
                    return;
                }
                BrushBorder = new SolidBrush(value);
            }
        }
        #endregion

        #region ColorAreaBorder

        /// <summary>
        ///     Get the Color of the area border.
        ///     NULL if area border is disabled.
        ///     This effect is disabled by default.
        /// </summary>
        [Category("Background & Border"), XmlIgnore]
        public Color? ColorAreaBorder {
            // Taken from the pen's color; null whenever no pen exists, including after the width
            // dropped to zero.
            get { return (_PenAreaBorder == null) ? new Color?() : _PenAreaBorder.Color; }
            set {
                Color? col = ColorAreaBorder;
                if (col == value) {
                    return;
                }
                // A color set while AreaBorderWidth is zero or less is not kept: the pen is
                // cleared and the getter then reports null.
                if ((value == null) || (_AreaBorderWidth <= 0)) {
                    PenAreaBorder = null;
                    return;
                }
                PenAreaBorder = new Pen(value.Value, _AreaBorderWidth);
            }
        }

        #endregion
        #region BackgroundAreaRoundingRadius

        /// <summary>
        ///     Gets or sets the rounding radius of the background area. It is used to make the area rounded.
        /// </summary>
        [Category("Background & Border")]
        public float BackgroundAreaRoundingRadius {
            // Used as an integer radius in DrawInternal; zero or less draws square corners.
            get { return _BackgroundAreaRoundingRadius; }
            set {
                if (_BackgroundAreaRoundingRadius == value) {
                    return;
                }
                _BackgroundAreaRoundingRadius = value;
                _Modified = true;
            }
        }
        #endregion
        #region BackgroundAreaRoundingCorners

        /// <summary>
        ///     Gets or sets a bit mask to determine which corners of the area are going to be rounded when BackgroundAreaRoundingRadius roperty is over than 0.
        ///     By default all corners of the rectangle are rounded.
        /// </summary>
        [Category("Background & Border")]
        public RectangleEdgeFilter BackgroundAreaRoundingCorners {
            // Only matters when BackgroundAreaRoundingRadius is above zero; it is passed through
            // to the rounded fill and outline helpers.
            get { return _BackgroundAreaRoundingCorners; }
            set {
                if (_BackgroundAreaRoundingCorners == value) {
                    return;
                }
                _BackgroundAreaRoundingCorners = value;
                _Modified = true;
            }
        }

        #endregion
        #region AreaBorderWidth

        /// <summary>
        ///     Gets the current AreaBorderWidth Value
        /// </summary>
        [Category("Background & Border")]
        public float AreaBorderWidth {
            // Rebuilds the area pen with the current color and the new width. A width of zero or
            // less clears the pen, and the color is lost with it, so raising the width again does
            // not bring the border back until ColorAreaBorder is set.
            get { return _AreaBorderWidth; }
            set {
                if (_AreaBorderWidth == value) {
                    return;
                }
                _AreaBorderWidth = value;
                if ((value <= 0) || !ColorAreaBorder.HasValue) {
                    PenAreaBorder = null;
                    return;
                }
                PenAreaBorder = new Pen(ColorAreaBorder.Value, _AreaBorderWidth);
            }
        }
        #endregion
        #region MakeTransparent

        /// <summary>
        ///     Gets the current MakeTransparent value
        /// </summary>
        [Category("Background & Border")]
        public bool MakeTransparent {
            // No equality check; every assignment sets Modified.
            get { return this._MakeTransparent; }
            set {
                _MakeTransparent = value;
                this._Modified = true;
            }
        }
        #endregion

        #region ColorText
        /// <summary>
        /// Color packed as four bytes A, R, G, B, hidden from the property grid. The setter reads
        /// indexes 0 to 3, so the array needs at least four entries.
        /// </summary>
        [Browsable(false)]
        public byte[] _InternalValue_ColorText {
            get { return new byte[4] { ColorText.A, ColorText.R, ColorText.G, ColorText.B }; }
            set { ColorText = Color.FromArgb(value[0], value[1], value[2], value[3]); }
        }
        #endregion
        /// <summary>
        /// Same ARGB packing, with null standing for a disabled background both ways.
        /// </summary>
        [Browsable(false)]
        public byte[] _InternalValue_ColorBackground {
            get { return ColorBackground.HasValue ? new byte[4] { ColorBackground.Value.A, ColorBackground.Value.R, ColorBackground.Value.G, ColorBackground.Value.B } : null; }
            set { ColorBackground = value == null ? new Color?() : Color.FromArgb(value[0], value[1], value[2], value[3]); }
        }
        #region ColorTopShadow
        /// <summary>
        /// ARGB bytes for the top shadow color; writing replaces the brush with a solid one.
        /// </summary>
        [Browsable(false)]
        public byte[] _InternalValue_ColorTopShadow {
            get { return new byte[4] { ColorTopShadow.A, ColorTopShadow.R, ColorTopShadow.G, ColorTopShadow.B }; }
            set { ColorTopShadow = Color.FromArgb(value[0], value[1], value[2], value[3]); }
        }

        #endregion
        #region ColorBottomShadow
        /// <summary>
        /// ARGB bytes for the bottom shadow color; writing replaces the brush with a solid one.
        /// </summary>
        [Browsable(false)]
        public byte[] _InternalValue_ColorBottomShadow {
            get { return new byte[4] { ColorBottomShadow.A, ColorBottomShadow.R, ColorBottomShadow.G, ColorBottomShadow.B }; }
            set { ColorBottomShadow = Color.FromArgb(value[0], value[1], value[2], value[3]); }
        }

        #endregion
        #region ColorBorder
        /// <summary>
        /// ARGB bytes for the outline color; writing replaces the border brush with a solid one.
        /// </summary>
        [Browsable(false)]
        public byte[] _InternalValue_ColorBorder {
            get { return new byte[4] { ColorBorder.A, ColorBorder.R, ColorBorder.G, ColorBorder.B }; }
            set { ColorBorder = Color.FromArgb(value[0], value[1], value[2], value[3]); }
        }
        #endregion

        #region ColorAreaBorder
        /// <summary>
        /// ARGB bytes for the area border, null when there is no pen. Writing a color while
        /// AreaBorderWidth is zero or less leaves it null.
        /// </summary>
        [Browsable(false)]
        public byte[] _InternalValue_ColorAreaBorder {
            get { return ColorAreaBorder.HasValue ? new byte[4] { ColorAreaBorder.Value.A, ColorAreaBorder.Value.R, ColorAreaBorder.Value.G, ColorAreaBorder.Value.B } : null; }
            set { ColorAreaBorder = value == null ? new Color?() : Color.FromArgb(value[0], value[1], value[2], value[3]); }
        }
        #endregion

        #region SizeBottomShadow

        /// <summary>
        ///     Gets the current SizeBottomShadow Value
        /// </summary>
        [Category("Effects")]
        public SizeF SizeBottomShadow {
            // Offset of the shadow; either dimension can be negative to move the copy the other
            // way.
            get { return _SizeBottomShadow; }
            set {
                if (_SizeBottomShadow == value) {
                    return;
                }
                _SizeBottomShadow = value;
                _Modified = true;
            }
        }
        #endregion
        #region SizeTopShadow

        /// <summary>
        ///     Gets the current SizeTopShadow Value
        /// </summary>
        [Category("Effects")]
        public SizeF SizeTopShadow {
            get { return _SizeTopShadow; }
            set {
                if (_SizeTopShadow == value) {
                    return;
                }
                _SizeTopShadow = value;
                _Modified = true;
            }
        }
        #endregion
        #region ColorTopShadow

        /// <summary>
        ///     Get the current color of the top shadow.
        /// </summary>
        [Category("Effects"), XmlIgnore]
        public Color ColorTopShadow {
            // Reports the top shadow brush's color, or black if it is neither solid nor a linear
            // gradient.
            get { return GetBrushColor(this.BrushTopShadow); }
            set {
                if (ColorTopShadow == value) {
                    return;
                }
                this.BrushTopShadow = new SolidBrush(value);
            }
        }

        #endregion
        #region ColorBottomShadow

        /// <summary>
        ///     Get the current color of the bottom shadow.
        /// </summary>
        [Category("Effects"), XmlIgnore]
        public Color ColorBottomShadow {
            // Reports the bottom shadow brush's color with the same brush-kind rules as the top
            // one.
            get { return GetBrushColor(BrushBottomShadow); }
            set {
                if (ColorBottomShadow == value) {
                    return;
                }
                BrushBottomShadow = new SolidBrush(value);
            }
        }

        #endregion



        #region BrushBottomShadow

        /// <remarks/>
        [XmlIgnore, Browsable(false)]
        public Brush BrushBottomShadow {
            // Compared by reference; any other brush instance sets Modified.
            get { return this._BrushBottomShadow; }
            set {
                if (this._BrushBottomShadow == value) {
                    return;
                }
                this._BrushBottomShadow = value;
                this._Modified = true;
            }
        }
        #endregion
        #region BrushTopShadow

        /// <remarks/>
        [XmlIgnore, Browsable(false)]
        public Brush BrushTopShadow {
            get { return _BrushTopShadow; }
            set {
                if (_BrushTopShadow == value) {
                    return;
                }
                _BrushTopShadow = value;
                _Modified = true;
            }
        }
        #endregion
        #region BrushBackground

        /// <remarks/>
        [XmlIgnore, Browsable(false)]
        public Brush BrushBackground {
            get { return _BrushBackground; }
            set {
                if (_BrushBackground == value) {
                    return;
                }
                _BrushBackground = value;
                _Modified = true;
            }
        }
        #endregion
        #region PenAreaBorder

        /// <remarks/>
        [XmlIgnore, Browsable(false)]
        public Pen PenAreaBorder {
            // Replaces the pen without setting Modified.
            get { return _PenAreaBorder; }
            set {
                if (_PenAreaBorder == value) {
                    return;
                }
                _PenAreaBorder = value;
            }
        }
        #endregion

        #region BrushBorder

        /// <remarks/>
        [XmlIgnore, Browsable(false)]
        public Brush BrushBorder {
            // Compared by reference; any other brush instance sets Modified.
            get { return _BrushBorder; }
            set {
                if (_BrushBorder == value) {
                    return;
                }
                _BrushBorder = value;
                _Modified = true;
            }
        }
        #endregion
        /// <summary>
        /// Converts to and from the serializable font form on every access; assigning goes through
        /// Font, so a changed font sets Modified.
        /// </summary>
        [Browsable(false)]
        public DXSerializableFont InternalFont {
            get { return DXSerializableFont.FromFont(Font); }
            set { Font = value.ToFont(); }
        }

        #region TextAlign

        /// <remarks/>
        [Category("Layout")]
        public ContentAlignment TextAlign {
            // Read by DrawInternal to pick the StringFormat alignment and the line-spacing mode.
            get { return this._TextAlign; }
            set {
                if (this._TextAlign == value) {
                    return;
                }
                this._TextAlign = value;
                this._Modified = true;
            }
        }
        #endregion

        #region IPadding
        /// <summary>
        /// Stored as left/top/right/bottom margins in X, Y, Width and Height.
        /// </summary>
        [TypeConverter(typeof(ExpandableObjectConverter)), Browsable(false), Category("Layout")]
        public RectangleF Padding {
            get { return _Padding; }
            set {
                if (_Padding == value) {
                    return;
                }
                _Padding = value;
                _Modified = true;
            }
        }

        /// <remarks/>
        [TypeConverter(typeof(RectangleConverter)), Browsable(true), XmlIgnore, Category("Layout")]
        public Rectangle PaddingEx {
            // Integer view of the same margins, rounded on read. Writing stores the value without
            // setting Modified.
            get { return Rectangle.Round(_Padding); }
            set { _Padding = value; }
        }
        #endregion
        #region BorderWidth

        /// <remarks/>
        [Category("Layout")]
        public float BorderWidth {
            // Scaled by Scale along with the font.
            get { return _BorderWidth; }
            set {
                if (_BorderWidth == value) {
                    return;
                }
                _BorderWidth = value;
                _Modified = true;
            }
        }
        #endregion
        #region Rounding

        /// <remarks/>
        [Category("Layout")]
        public float Rounding {
            // Not changed by Scale; only used on the path route.
            get { return _Rounding; }
            set {
                if (_Rounding == value) {
                    return;
                }
                _Rounding = value;
                _Modified = true;
            }
        }
        #endregion
        #region ModLineSpacing

        /// <remarks/>
        [Category("Layout")]
        public float ModLineSpacing {
            // Also added to the measured height on the path route.
            get { return _ModLineSpacing; }
            set {
                if (_ModLineSpacing == value) {
                    return;
                }
                _ModLineSpacing = value;
                _Modified = true;
            }
        }

        #endregion

        /// <summary>
        ///     Gets or set a flag indicating that something has changed so it is necessary to re-render
        /// </summary>
        [XmlIgnore, Category("Refreshing")]
        public bool Modified {
            // Set by the style setters; cleared by whoever consumes the rendering.
            get { return _Modified; }
            set { _Modified = value; }
        }
        #endregion
        #region Auxiliary Methods

        /// <summary>
        /// Returns a new brush for the text fill, and the caller disposes it. The area sets the
        /// gradient extent, and a zero or negative width or height forces solid ColorText. Vertical
        /// modes use a 90 degree angle, horizontal modes 0 degrees. A mode value not listed here
        /// returns null.
        /// </summary>
        private Brush GetTextBrush(RectangleF area) {
            if ((TextDrawing != TTypeOfTextDrawing.Solid) && (area.Width > 0) && (area.Height > 0)) {
                if (TextDrawing == TTypeOfTextDrawing.Gradient_Vertical_50) {
                    if (ColorText2.HasValue) {
                        return new LinearGradientBrush(area, ColorText, ColorText2.Value, 90f);
                    }
                    return new SolidBrush(ColorText);
                }
                if (TextDrawing == TTypeOfTextDrawing.Gradient_Vertical_25_50_25) {
                    if (ColorText2.HasValue) {
                        // Triangular blend with focus 0.5 and scale 1: ColorText at the top and
                        // bottom edges, full ColorText2 in the middle.
                        LinearGradientBrush br = new LinearGradientBrush(area, ColorText, ColorText2.Value, 90f, true);
                        br.SetBlendTriangularShape(0.5f, 1);
                        return br;
                    }
                    return new SolidBrush(ColorText);
                }
                if (TextDrawing == TTypeOfTextDrawing.Gradient_Horizontal_25_50_25) {
                    if (ColorText2.HasValue) {
                        // Bell-shaped blend centred at 0.5: ColorText at the left and right edges
                        // peaking to ColorText2 in the middle.
                        LinearGradientBrush br = new LinearGradientBrush(area, ColorText, ColorText2.Value, -0f);
                        br.SetSigmaBellShape(0.5f);
                        return br;
                    }
                    return new SolidBrush(ColorText);
                }
                if (TextDrawing == TTypeOfTextDrawing.Gradient_Horizontal_50) {
                    if (ColorText2.HasValue) {
                        return new LinearGradientBrush(area, ColorText, ColorText2.Value, -0f);
                    }
                    return new SolidBrush(ColorText);
                }
                if (TextDrawing == TTypeOfTextDrawing.Texture) {
                    if (_Texture != null) {
                        // The texture is tiled and mirrored, using only its top-left region of at most 64x64.
                        return new TextureBrush(_Texture, WrapMode.TileFlipXY, new RectangleF(0, 0, Math.Min(64, _Texture.Width), Math.Min(64, _Texture.Height)));
                    }
                    return new SolidBrush(_ColorText);
                }
                return null;
            }
            return new SolidBrush(_ColorText);
        }
        #endregion

        #region Rescale
        /// <summary>
        /// Scale all the configurations of this TextRenderer.
        /// </summary>
        /// <param name="factor">Scale factor.</param>
        public void Scale(float factor) {
            // A factor of 1 or any non-positive factor leaves the renderer unchanged.
            if (factor == 1) {
                return;
            }
            if (factor <= 0) {
                return;
            }
            // The scaled font replaces the field, so a clone that shares the original Font object
            // does not alter it.
            _Font = DXHelper_Font.ScaleFont(this.Font, factor);
            // Multiplies all four margins, so left 4 and right 6 at factor 1.5 become 6 and 9.
            _Padding.X *= factor;
            _Padding.Y *= factor;
            _Padding.Width *= factor;
            _Padding.Height *= factor;
            _ModLineSpacing *= factor;
            _BorderWidth *= factor;

            Modified = true;

            // Shadow offsets, Rounding and glow size are not scaled. Only the stored area width
            // changes here; the existing pen object is left as it is.
            _AreaBorderWidth *= factor;
            _BackgroundAreaRoundingRadius *= factor;
        }
        #endregion
        #region DrawInternal
        /// <summary>
        /// Single worker behind Render and ComputeSize. It prepares the text, sets quality modes on
        /// the caller's Graphics (left changed afterwards), fills the background, then either
        /// builds a path or draws with DrawString. The measured size is returned early when
        /// onlyComputeSize is true. Empty text returns a zero size.
        /// </summary>
        private SizeF DrawInternal(Graphics g, string text, RectangleF area, bool onlyComputeSize) {
            if (text == null) {
                text = "";
            }

            // Each tab becomes a run of spaces, because neither drawing route sets tab stops on
            // the StringFormat.
            text = text.Replace("\t", "          ");

            if (_Capitalization == TTypeOfCapitalization.Capital) {
                text = text.ToUpper();
            } else if (_Capitalization == TTypeOfCapitalization.CapitalWords) {
                // ToTitleCase capitalises each word but leaves words that are already fully
                // upper-case unchanged.
                text = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(text);
            }


            g.CompositingQuality = CompositingQuality.HighQuality;
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.TextRenderingHint = Renderer;
            g.CompositingMode = CompositingMode.SourceOver;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;


            // 0 - Fills the background with the specified color
            if (_BrushBackground != null) {
                // The background is filled before the size-only early return, so measuring also
                // paints it onto the supplied Graphics.
                if (BackgroundAreaRoundingRadius <= 0) {
                    g.FillRectangle(_BrushBackground, area);
                } else {
                    g.FillRoundedRectangle(_BrushBackground, area, (int)BackgroundAreaRoundingRadius, BackgroundAreaRoundingCorners);
                }
            }

            SizeF size = new SizeF(0, 0);
            // Nothing below runs for empty text, so size stays 0,0 and only the area border can
            // still be drawn.
            if ((text != "") && (text != null)) {
                StringFormat format = new StringFormat();
                // Without this flag, trailing spaces would add no width to the measured size.
                format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;

                // Alignment
                if (_TextAlign == ContentAlignment.TopLeft) {
                    // Alignment is the horizontal position and LineAlignment the vertical one;
                    // each of the nine ContentAlignment values maps to Near, Center or Far on both
                    // axes.
                    format.Alignment = StringAlignment.Near;
                    format.LineAlignment = StringAlignment.Near;
                } else if (_TextAlign == ContentAlignment.TopRight) {
                    format.Alignment = StringAlignment.Far;
                    format.LineAlignment = StringAlignment.Near;
                } else if (_TextAlign == ContentAlignment.TopCenter) {
                    format.Alignment = StringAlignment.Center;
                    format.LineAlignment = StringAlignment.Near;
                } else if (_TextAlign == ContentAlignment.MiddleLeft) {
                    format.Alignment = StringAlignment.Near;
                    format.LineAlignment = StringAlignment.Center;
                } else if (_TextAlign == ContentAlignment.MiddleRight) {
                    format.Alignment = StringAlignment.Far;
                    format.LineAlignment = StringAlignment.Center;
                } else if (_TextAlign == ContentAlignment.MiddleCenter) {
                    format.Alignment = StringAlignment.Center;
                    format.LineAlignment = StringAlignment.Center;
                } else if (_TextAlign == ContentAlignment.BottomCenter) {
                    format.Alignment = StringAlignment.Center;
                    format.LineAlignment = StringAlignment.Far;
                } else if (_TextAlign == ContentAlignment.BottomLeft) {
                    format.Alignment = StringAlignment.Near;
                    format.LineAlignment = StringAlignment.Far;
                } else if (_TextAlign == ContentAlignment.BottomRight) {
                    format.Alignment = StringAlignment.Far;
                    format.LineAlignment = StringAlignment.Far;
                }

                // 1 - Draw the text
                if (DrawWithPath) {
                    // 1.1 - Convert the text into a Path

                    RectangleF area_with_padding = new RectangleF(area.Left + this._Padding.Left, area.Top + this._Padding.Top, area.Width - this._Padding.Left - this._Padding.Width, area.Height - this._Padding.Top - this._Padding.Height);

                    // Text outlines are created inside the padded area, already aligned by the
                    // format. Passing the font size as the em size matches the pixel unit the
                    // fonts here are built with.
                    var path = new GraphicsPath();
                    path.AddString(text, this._Font.FontFamily, (int)_Font.Style, _Font.Size, area_with_padding, format);

                    // Font metrics in design units are converted to pixels by size/emHeight. With
                    // Size 12, em height 2048 and line spacing 2355, LineSpacing is about 13.8
                    // pixels.
                    float emsz = _Font.FontFamily.GetEmHeight(_Font.Style); // Get the height of the current font
                    float LineSpacing = _Font.Size * _Font.FontFamily.GetLineSpacing(_Font.Style) / emsz; // The height between two lines of the current font

                    float Ascent = _Font.Size * _Font.FontFamily.GetCellAscent(_Font.Style) / emsz;

                    // 1.2 - Apply modifiers.

                    // 1.2.1 - Additional space between two lines?
                    if (_ModLineSpacing != 0) {
                        // Bounds of the whole text block; k estimates the number of lines as its
                        // height divided by LineSpacing, rounded.
                        var pp = DXHelper_GraphicsPath.GetBounds(path);

                        int k = (int)Math.Round(pp.Height / LineSpacing);
                        PointF[] pts = path.PathData.Points;
                        byte[] types = path.PathData.Types;

                        if (_TextAlign == ContentAlignment.TopCenter || _TextAlign == ContentAlignment.TopLeft || _TextAlign == ContentAlignment.TopRight) {
                            for (int a = 0; a < pts.Length; a++) {
                                // For top alignment the line index comes from the Y below the
                                // area's top, so line 0 does not move, line 1 moves down by one
                                // ModLineSpacing, and so on. Text that starts lower in the area
                                // counts as a later line.
                                float c = (int)((pts[a].Y - area.Top) / LineSpacing) * _ModLineSpacing;
                                pts[a].Y += c;
                            }
                        } else if (_TextAlign == ContentAlignment.MiddleCenter || _TextAlign == ContentAlignment.MiddleLeft || _TextAlign == ContentAlignment.MiddleRight) {
                            // For middle alignment a point's line index counts from one pixel
                            // above the block top, and each line moves down by index times
                            // ModLineSpacing. With LineSpacing 14, ModLineSpacing 4 and a point 30
                            // pixels below that top, the index is 2 and the point moves down 8.
                            // The block is not recentred afterwards.
                            float miny = pp.Y - 1;
                            for (int i = 0; i < pts.Length; i++) {
                                float c = (int)((pts[i].Y - miny) / LineSpacing) * _ModLineSpacing;
                                pts[i].Y += c;
                            }
                        } else if (_TextAlign == ContentAlignment.BottomCenter || _TextAlign == ContentAlignment.BottomLeft || _TextAlign == ContentAlignment.BottomRight) {
                            float miny = pp.Y - 1;
                            for (int i = 0; i < pts.Length; i++) {
                                int n = ((int)((pts[i].Y - miny) / LineSpacing));
                                float c = ((k - n - 1) * _ModLineSpacing);
                                pts[i].Y -= c;
                            }
                        }

                        // Rebuilt from the moved points with the original point types, so curves
                        // and figure closings are preserved.
                        path = new GraphicsPath(pts, types);
                    }

                    // 1.2.2 - Text rounded up/down?
                    if (_Rounding != 0) {
                        var pts = path.PathData.Points;
                        var types = path.PathData.Types;

                        // Horizontal extent of the text; each point's relative X t = (x - minx) /
                        // dx runs from 0 at the left to 1 at the right.
                        float minx = int.MaxValue;
                        float maxx = int.MinValue;
                        for (int a = 0; a < pts.Length; a++) {
                            minx = Math.Min(pts[a].X, minx);
                            maxx = Math.Max(pts[a].X, maxx);
                        }
                        float dx = (maxx - minx);
                        for (int a = 0; a < pts.Length; a++) {
                            // Offset is -Rounding times cos(pi * (t - 0.5)): 0 at both ends and
                            // -Rounding at t 0.5. With Rounding 10, the middle of the text rises
                            // 10 pixels and the ends stay level.
                            float bv = -this.Rounding * (float)Math.Cos(Math.PI * (-0.5f + (((pts[a].X) - minx) / (float)(dx))));
                            pts[a].Y += bv;
                        }
                        path = new GraphicsPath(pts, types);

                    }

                    // 1.2.3 - Calculate the area occupied by the text
                    RectangleF all_text_area = DXHelper_GraphicsPath.GetBounds(path);
                    // Inflate grows every side, so each shadow and margin adds twice its amount: a
                    // 100x20 box with a (2,2) bottom shadow becomes 104x24.
                    all_text_area.Inflate(_SizeBottomShadow);
                    all_text_area.Inflate(_SizeTopShadow);
                    all_text_area.Inflate(_Padding.Size);
                    if (_PenAreaBorder != null) {
                        all_text_area.Inflate(_PenAreaBorder.Width, _PenAreaBorder.Width);
                    }

                    // Extra room after the inflation: half the font size plus one ModLineSpacing
                    // in height, and the font ascent in width.
                    all_text_area.Height += _Font.Size / 2 + _ModLineSpacing;
                    all_text_area.Width += Ascent;


                    // Path-route size, which is also what ComputeSize reports in this mode.
                    size = all_text_area.Size;
                    // If its only for compute, we need to return what we know
                    if (onlyComputeSize) {
                        return size;
                    }

                    // Draw top shadow
                    if (!this._SizeTopShadow.IsEmpty) {
                        // Clone of the path, so moving the copy up and left by the top shadow
                        // offset leaves the main path intact.
                        GraphicsPath ppp = (GraphicsPath)path.Clone();
                        Matrix m3 = new Matrix();
                        m3.Translate(-_SizeTopShadow.Width, -_SizeTopShadow.Height);
                        ppp.Transform(m3);
                        g.FillPath(_BrushTopShadow, ppp);
                    }

                    // Draw bottom shadow
                    if (!this._SizeBottomShadow.IsEmpty) {
                        // Clone moved down and right by the bottom shadow offset and filled first,
                        // so the text drawn later covers it.
                        GraphicsPath pc = (GraphicsPath)path.Clone();
                        Matrix m = new Matrix();
                        m.Translate(_SizeBottomShadow.Width, _SizeBottomShadow.Height);
                        pc.Transform(m);
                        g.FillPath(_BrushBottomShadow, pc);
                    }

                    // Draw border
                    if (BorderWidth > 0) {
                        // On Windows the outline is stroked directly with a pen of BorderWidth.
                        // Elsewhere the path is widened by the pen and the result filled. In both
                        // cases the text fill drawn next covers the inner half of the stroke.
                        if (DXHelper_Environment.IsWindows) {
                            GraphicsPath border = (GraphicsPath)path.Clone();
                            Pen pen = new Pen(_BrushBorder, _BorderWidth);
                            g.DrawPath(pen, path);
                            border.Dispose();
                        } else {
                            Pen pen = new Pen(_BrushBorder, _BorderWidth);
                            GraphicsPath mypath = DXHelper_GraphicsPath.Widen(path, pen);
                            g.FillPath(this._BrushBorder, mypath);
                            mypath.Dispose();
                        }
                    }




                    // The brush covers the full inflated text box, so gradients span the whole
                    // block including shadow room.
                    Brush tb = GetTextBrush(all_text_area);

                    // Drawn last so the fill sits over the shadows and outline.
                    g.FillPath(tb, path);


                    tb.Dispose();
                    path.Dispose();
                } else {
                    // Padding is widened for measuring on Mac and Linux and restored once the size
                    // is known.
                    RectangleF prd_backup = _Padding;

                    if (DXHelper_Environment.IsMAC_LINUX) {
                        // Extra margin of one eighth of the font size, truncated and at least 1:
                        // size 12 gives 1, size 20 gives 2. It is added to left, right and bottom
                        // only.
                        float n_padd = (int)(_Font.Size / 8.0f);
                        n_padd = Math.Max(1, n_padd);
                        _Padding.X += n_padd;
                        _Padding.Width += n_padd;
                        _Padding.Height += n_padd;
                    }

                    // 1.1 - calculate text size
                    RectangleF area_with_padding = RectangleF.FromLTRB(area.Left + _Padding.Left, area.Top + _Padding.Top, area.Right - _Padding.Width, area.Bottom - _Padding.Height);
                    // Measured inside the padded box with the same format, then grown once by each
                    // shadow offset and by the margins on both sides.
                    size = g.MeasureString(text, _Font, area_with_padding.Size, format);
                    size.Width += this._SizeTopShadow.Width;
                    size.Height += this._SizeTopShadow.Height;
                    size.Width += this._SizeBottomShadow.Width;
                    size.Height += this._SizeBottomShadow.Height;
                    size.Width += this._Padding.Left + this._Padding.Width;
                    size.Height += this._Padding.Top + this._Padding.Height;
                    // Restores the caller's padding so the temporary increase does not build up
                    // across calls.
                    _Padding = prd_backup;
                    if (onlyComputeSize) {
                        return size;
                    }

                    // 1.2 - Draw texts
                    // Draw top shadow
                    if (!_SizeTopShadow.IsEmpty) {
                        // Same format and box shifted up and left by the top shadow offset; drawn
                        // with the current Renderer hint.
                        RectangleF rc = area_with_padding;
                        rc.Offset(-_SizeTopShadow.Width, -_SizeTopShadow.Height);
                        g.DrawString(text, _Font, _BrushTopShadow, rc, format);
                    }

                    // Draw bottom shadow
                    if (!_SizeBottomShadow.IsEmpty) {
                        // Shifted down and right by the bottom shadow offset, before the outline
                        // and text.
                        RectangleF rc = area_with_padding;
                        rc.Offset(_SizeBottomShadow.Width, _SizeBottomShadow.Height);
                        g.DrawString(text, _Font, _BrushBottomShadow, rc, format);
                    }

                    // Draw border
                    if (BorderWidth > 0) {
                        // Outline is faked by stamping the text in the border brush at a 3x3 grid
                        // of offsets (centre included) around the box. Ring distances start at 1
                        // and step by 2 while within max(1, BorderWidth/2). BorderWidth 6 gives
                        // rings at 1 and 3, so 18 draws; BorderWidth 1 gives one ring of 9.
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                        float br = Math.Max(1, (BorderWidth) / 2.0f);

                        float pas = 1;
                        float inc = 2;
                        float d = pas;
                        while (d <= br) {
                            for (float x = -(1); x <= 1; x++) {
                                for (float y = -(1); y <= 1; y++) {
                                    RectangleF rect = area_with_padding;
                                    rect.Offset(d * x, d * y);
                                    g.DrawString(text, _Font, this.BrushBorder, rect, format);
                                }
                            }
                            d += inc;
                        }
                    }

                    // Draw text
                    Brush brt = GetTextBrush(area_with_padding);
                    // Forced to AntiAliasGridFit whatever Renderer is, so the final text on this
                    // route always uses that hint.
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    g.DrawString(text, _Font, brt, area_with_padding, format);
                    brt.Dispose();

                }
            }

            if (_PenAreaBorder != null) {
                // Area border is inset by half its width beyond one pixel, truncated: width 5
                // gives 2 on each side, width 1 gives 0. This keeps a thick pen inside the area.
                var border_area = Rectangle.Truncate(area);
                int xp = (int)Math.Max(0, (_AreaBorderWidth - 1) / 2.0f);
                border_area = border_area.Enlarge(-xp, -xp);
                // One extra pixel is removed from width and height on Mac and Linux.
                if (DXHelper_Environment.IsMAC_LINUX) {
                    border_area.Width -= 1;
                    border_area.Height -= 1;
                }
                if (BackgroundAreaRoundingRadius <= 0) {
                    g.DrawRectangle(_PenAreaBorder, border_area);
                } else {
                    g.DrawRoundedRectangle(_PenAreaBorder, border_area, (int)BackgroundAreaRoundingRadius, BackgroundAreaRoundingCorners);
                }
            }
            // Zero for empty text, otherwise the size measured by the route taken.
            return size;
        }
        #endregion

        #region Render

        /// <summary>
        /// One scratch bitmap per thread, so threads never share it.
        /// </summary>
        [ThreadStatic]
        private static Bitmap _AuxBitmap;
        /// <summary>
        /// Returns the thread's cached bitmap when it already has the requested size. Otherwise it
        /// disposes the old one and allocates a new one, so a bitmap returned earlier must not be
        /// used after a call with a different size.
        /// </summary>
        private Bitmap GetAuxBitmap(Size size) {
            if (_AuxBitmap == null) {
                _AuxBitmap = new Bitmap(size.Width, size.Height);
                return _AuxBitmap;
            }
            if (_AuxBitmap.Size.Equals(size)) {
                return _AuxBitmap;
            }
            _AuxBitmap.Dispose();
            _AuxBitmap = new Bitmap(size.Width, size.Height);
            return _AuxBitmap;

        }

        /// <summary>
        ///     Render the given text over the graphics in the given area, using the current TextRenderer.
        /// </summary>
        /// <param name="g">
        ///     The graphics object.
        /// </param>
        /// <param name="_Text">
        ///     The text to render.
        /// </param>
        /// <param name="area">
        ///     The area.
        /// </param>
        public void Render(Graphics g, string _Text, RectangleF area) {
            // Draws only; the measured size is discarded.
            DrawInternal(g, _Text, area, false);
        }
        #endregion
        #region ComputeSize

        /// <summary>
        ///     Return the size of the given string, using the given Graphics object
        /// </summary>
        /// <param name="text">
        ///     The text
        /// </param>
        /// <param name="proposedSize">
        ///     The proposed size. If width is 0, the computation is done
        ///     forcing a height ranging from 0 to 2000.
        /// </param>
        /// <returns>
        ///     Returns a size. The corresponding height is ignored in the second scenario from proposedSize
        ///     described previously.
        /// </returns>
        public SizeF ComputeSize(string text, Size proposedSize = new Size()) {
            // Measures against a Graphics over a shared helper image, which is disposed here after
            // the call.
            Graphics g = Graphics.FromImage(DXHelper_Image.EmptyImage);
            var x = ComputeSize(g, text, proposedSize);
            g.Dispose();
            return x;
        }
        #endregion

        #region ComputeSize

        /// <summary>
        ///     Return the size of the given string, using the given Graphics object
        /// </summary>
        /// <param name="g">The Graphics object.</param>
        /// <param name="_Text">The text.</param>
        /// <param name="proposedSize">The proposed size. If width is 0, the computation is done
        ///     forcing a height ranging from 0 to 2000.</param>
        /// <returns>Returns a size. The corresponding height is ignored in the   second scenario from proposedSize
        ///     described previously.</returns>
        public SizeF ComputeSize(Graphics g, string _Text, Size proposedSize = new Size()) {
            // Width 0 measures inside a 20000x2000 box, effectively unlimited width. Otherwise the
            // text wraps at the given width in a box 20000 pixels tall. The proposed height is
            // never used.
            RectangleF area;
            if (proposedSize.Width == 0) {
                area = new RectangleF(0, 0, 20000, 2000);
            } else {
                area = new RectangleF(0, 0, proposedSize.Width, 20000);
            }
            return DrawInternal(g, _Text, area, true);
        }
        #endregion

        #region Auxiliary
        /// <summary>
        /// Solid brushes give their color and linear gradients their first color; texture or other
        /// brushes report black.
        /// </summary>
        private Color GetBrushColor(Brush brush) {
            if (brush is SolidBrush) {
                return (brush as SolidBrush).Color;
            } else if (brush is LinearGradientBrush) {
                return (brush as LinearGradientBrush).LinearColors[0];
            }
            return Color.Black;
        }
        #endregion
        #region Clone

        /// <summary>
        /// Shallow copy: value settings are independent, but the Font, brushes, pen and texture
        /// objects are the same instances as in the source.
        /// </summary>
        public object Clone() {
            var x = (DXTextRenderer)MemberwiseClone();
            return x;
        }

        /// <summary>
        /// Scaling the copy replaces its font and numeric fields, so the source renderer is not
        /// changed.
        /// </summary>
        public object Clone(float factor) {
            var x = (DXTextRenderer)Clone();
            x.Scale(factor);
            return x;
        }
        #endregion
        #region CreateText

        /// <summary>
        ///     Create a new DXTextObject, using the given text, and width of the contained. 
        /// </summary>
        /// <param name="text">
        ///     The text of the DXTextObject.
        /// </param>
        /// <param name="width">
        ///     The width of the container, which will also modify the final height of the object.
        /// </param>
        /// <returns>
        ///     Return a DXText object configured correctly
        /// </returns>
        public DXTextObject CreateObject(string text, float width) {
            // With a float second argument this overload is chosen; it passes a null alignment so
            // the renderer's own TextAlign is kept.
            return CreateObject(text, null, width);
        }


        /// <summary>
        ///     Create a new DXTextObject, using the given text, alignment, and optionally with
        ///     width of the container.
        /// </summary>
        /// <param name="text">
        ///     The text of the DXTextObject.
        /// </param>
        /// <param name="alignment">
        ///     Aligmnent of the text. A null value keeps the default alignment configured in the renderer.
        /// </param>
        /// <param name="width">
        ///     The width of the DXTextObject container.
        /// </param>
        /// <returns>
        ///     Then object will be configured correctly and the height will be set to the most appropiate value.
        /// </returns>
        public DXTextObject CreateObject(string text, ContentAlignment? alignment = null, float? width = null) {
            // The object gets a clone of this renderer, so changing the new object's alignment or
            // scalar settings does not affect this one.
            DXTextObject text_object = new DXTextObject();
            text_object.TextRenderer = this.Clone() as DXTextRenderer;
            if (alignment.HasValue) {
                text_object.TextRenderer.TextAlign = alignment.Value;
            }
            text_object.Text = text;
            // Height is computed automatically only when a width is given; without one the object
            // keeps its default size.
            if (width.HasValue) {
                text_object.Width = width.Value;
                text_object.SetHeightAutomatically();
            }
            return text_object;
        }


        #endregion
        #region GetNewStyle

        /// <summary>
        ///     Gets a new TextRenderer based on this one, but changing some properties. Those further properties
        ///     could be null, in which case they are ignored.
        /// </summary>
        public DXTextRenderer GetNewStyle(FontStyle? style, ContentAlignment? align = null, float? scale = null) {
            // Scaling is applied before the style change, so the new style is built on the
            // already-scaled font.
            DXTextRenderer x = Clone() as DXTextRenderer;
            if (scale.HasValue) {
                x.Scale(scale.Value);
            }
            if (style.HasValue) {
                // Keeps the font family and size and swaps only the style flags.
                x.Font = new Font(x.Font, style.Value);
            }
            if (align.HasValue) {
                x.TextAlign = align.Value;
            }
            return x;
        }
        #endregion



        #region OnPoolFree
        /// <summary>
        /// Resets the style when the instance goes back to the pool, so the next user starts from
        /// defaults.
        /// </summary>
        public void OnPoolFree() {
            Reset();
        }
        #endregion

        #region OnPoolNew
        /// <summary>
        /// Nothing to prepare, since Reset already ran when the instance was freed.
        /// </summary>
        public void OnPoolNew() {
        }
        #endregion

        #region TryToCreateFont
        /// <summary>
        /// Builds a font measured in pixels and returns null for any exception, such as a family
        /// that is not installed, so DefaultFont can move on to the next candidate.
        /// </summary>
        private static Font TryToCreateFont(string name, FontStyle style, float size) {
            try {
                return new Font(name, size, style, GraphicsUnit.Pixel);
            } catch {
                return null;
            }
        }
        #endregion
    }
}
