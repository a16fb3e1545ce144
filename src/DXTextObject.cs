#region Using directives

using System;
using System.Drawing;
using System.ComponentModel;

#endregion

namespace CyvaNex
{
    /// <summary>
    /// DXObject to contain text with the support offered by the DXTextRenderer class.
    /// </summary>
    public class DXTextObject : DXObject
    {
        /// <summary>
        /// One scratch bitmap per thread, used only as a measuring surface for text layout;
        /// ThreadStatic keeps each thread's GDI+ object separate.
        /// </summary>
        [ThreadStatic]
        static Bitmap _EmptyBitmap;
        /// <summary>
        /// Created lazily because the field initializer of a ThreadStatic field runs only on the
        /// first thread.
        /// </summary>
        static Bitmap EmptyBitmap
        {
            get
            {
                if(_EmptyBitmap == null)
                {
                    _EmptyBitmap = new Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                }
                return _EmptyBitmap;
            }
        }

        DXTextRenderer _TextRenderer;
        /// <summary>
        /// Controls the color, style and size of the text.
        /// </summary>
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public DXTextRenderer TextRenderer
        {
            get
            {
                return _TextRenderer;
            }
            set
            {
                if(_TextRenderer == value)
                {
                    return;
                }
                _TextRenderer = value;
                // A new renderer instance forces a rebuild on the next pre-draw even if its
                // settings equal the old one.
                _ModifiedText = true;
            }
        }

        string _Text;
        bool _ModifiedText;
        /// <summary>
        /// Gets or sets a value that indicates if the associated DXImage will need to be rebuilt.
        /// This is automatically set with some properties and events.
        /// </summary>
        public bool ModifiedText
        {
            get
            {
                return _ModifiedText;
            }
            set
            {
                _ModifiedText = value;
            }
        }

        DXTextAdjustMode _AdjustMode = DXTextAdjustMode.Dynamic;
        /// <summary>
        /// Specifies how to adjust the size of the text. 
        /// If PixelPerfect, the width and heigth will be enlarged to the right and bottom of Area in PixelArea coordinate to the size needed.
        /// If Image, the image will be cropped or fit in the physical size specified in Area in PixelArea coordinate.
        /// If Dynamic, will have blurrings by adjusting the image progressively, but it will turn moves fluid.
        /// </summary>
        public DXTextAdjustMode AdjustMode
        {
            get
            {
                return _AdjustMode;
            }
            set
            {
                if(_AdjustMode == value)
                {
                    return;
                }
                _AdjustMode = value;
                _ModifiedText = true;
            }
        }

        /// <summary>
        /// Gets or sets the text that should be shown.
        /// </summary>
        public string Text
        {
            get
            {
                return _Text;
            }
            set
            {
                if(_Text == value)
                {
                    return;
                }
                _Text = value;
                _ModifiedText = true;
            }
        }

        /// <summary>
        /// Computes the the size of the image if it is adjusted to the pixel resolution without blurring.
        /// This size can differ from Width and Height with the specified extra determined by size of the pixels when interpolated with respect to its Area.
        /// </summary>
        System.Drawing.Size ComputeImagePerfectPixelSize()
        {
            // Width and height are the truncated lengths of the top and bottom-left edges of the
            // area mapped to pixels, so rotation or scale is included; an edge of 99.7 pixels
            // gives 99.
            int width = (int)Math.Truncate(Math.Abs(DXExtensions_Point.Length(DXExtensions_Point.Minus(_InternalPointsObjectAreaToPixelArea4[1], _InternalPointsObjectAreaToPixelArea4[0]))));
            int height = (int)Math.Truncate(Math.Abs(DXExtensions_Point.Length(DXExtensions_Point.Minus(_InternalPointsObjectAreaToPixelArea4[2], _InternalPointsObjectAreaToPixelArea4[0]))));
            return new System.Drawing.Size(width, height);
        }
        /// <summary>
        /// Snaps all four corners to whole pixels so the text image maps one texel to one screen
        /// pixel.
        /// </summary>
        void RoundPixelArea()
        {
            _InternalPointsObjectAreaToPixelArea4[0] = Point.Round(_InternalPointsObjectAreaToPixelArea4[0]);
            _InternalPointsObjectAreaToPixelArea4[1] = Point.Round(_InternalPointsObjectAreaToPixelArea4[1]);
            _InternalPointsObjectAreaToPixelArea4[2] = Point.Round(_InternalPointsObjectAreaToPixelArea4[2]);
            _InternalPointsObjectAreaToPixelArea4[3] = Point.Round(_InternalPointsObjectAreaToPixelArea4[3]);
        }
        void CeilingPixelArea()
        {
            _InternalPointsObjectAreaToPixelArea4[0] = Point.Ceiling(_InternalPointsObjectAreaToPixelArea4[0]);
            _InternalPointsObjectAreaToPixelArea4[1] = Point.Ceiling(_InternalPointsObjectAreaToPixelArea4[1]);
            _InternalPointsObjectAreaToPixelArea4[2] = Point.Ceiling(_InternalPointsObjectAreaToPixelArea4[2]);
            _InternalPointsObjectAreaToPixelArea4[3] = Point.Ceiling(_InternalPointsObjectAreaToPixelArea4[3]);
        }
        /// <summary>
        /// Runs before each draw while the object is in a scene and decides whether the text image
        /// must be rebuilt for the current mode.
        /// </summary>
        void Scene_EventPreDraw()
        {
            // Hidden or off-screen objects keep their old image, so no bitmap work is spent on
            // them.
            if(!PreComputedVisible || !IsPixelAreaVisible)
            {
                return;
            }

            // Image mode builds the bitmap once and never rebuilds it for size changes; the
            // texture is only stretched or cropped.
            if(AdjustMode == DXTextAdjustMode.Image)
            {
                if(Image == null || _ModifiedText || _TextRenderer.Modified)
                {
                    Create();
                    UpdateIDMaterial();
                }
                return;
            }

            if(AdjustMode == DXTextAdjustMode.PixelPerfect)
            {
                //if animation is running, don't update sizes yet
                if(_Animation == null || _Animation.Finished)
                {
                    RoundPixelArea();
                }
                // The pixel size is computed even for empty text so the stored size stays current.
                _SizeOfDrawingImage = ComputeImagePerfectPixelSize();
                if(string.IsNullOrEmpty(Text))
                {
                    return;
                }
                // A tolerance of one pixel avoids rebuilding on rounding jitter; for example a
                // size going from 120 to 121 keeps the old image, 120 to 122 rebuilds it.
                if(Image == null || _ModifiedText || _TextRenderer.Modified || (Math.Abs(_SizeOfDrawingImage.Width - _SizeImageCreated.Width) > 1) || (Math.Abs(_SizeOfDrawingImage.Height - _SizeImageCreated.Height) > 1))
                {
                    Create(_SizeOfDrawingImage);
                    UpdateIDMaterial();
                }
            }
            if(AdjustMode == DXTextAdjustMode.Dynamic)
            {
                //if animation is running, don't update sizes yet
                if(_Animation == null || _Animation.Finished)
                {
                    RoundPixelArea();
                }
                // Dynamic mode uses the object size itself, not the screen size, so any size
                // change at all forces a rebuild.
                _SizeOfDrawingImage = System.Drawing.Size.Round(Size);
                if(Image == null || _ModifiedText || _TextRenderer.Modified || _SizeImageCreated != _SizeOfDrawingImage)
                {
                    Create(_SizeOfDrawingImage);
                    UpdateIDMaterial();
                }
            }
        }

        protected override void OnRender()
        {
            if(_TextRenderer.HasGlow)
            {
                UpdateGlow();
            }

            if(AdjustMode == DXTextAdjustMode.Dynamic)
            {
                // Keeps the area on whole units after each render so the image built from
                // Size.Round matches the area.
                Area = Area.Round();
            }
        }

        void UpdateGlow()
        {
            if(_TextRenderer.HasGlow)
            {
                if(_OGlow == null)
                {
                    // The glow is a shared image drawn additively on top of the text, tinted and
                    // faded by the renderer's glow settings.
                    _OGlow = new DXObject("GLOW", DXTextRenderer.GlowImage);
                    _OGlow.DrawBeforeParent = false;
                    _OGlow.BlendMode = TBlendMode.Add;
                }
                if(_OGlow.Parent != this)
                {
                    // Adding a child is deferred to the start of the next frame; the parent is
                    // checked again inside because several requests may queue before any of them
                    // runs.
                    DXGame.Current.InvokeOnStartFrame(() =>
                    {
                        if(_OGlow != null && _OGlow.Parent != this)
                        {
                            AddObject(_OGlow);
                        }
                    });
                }
                // The glow area follows the inner area scaled by GlowSize on every call, so it
                // tracks moves and resizes.
                _OGlow.Area = InnerArea.Scale(_TextRenderer.GlowSize, true);
                _OGlow.ColorHue = _TextRenderer.GlowColor;
                _OGlow.Opacity = _TextRenderer.GlowOpacity;
            }
            else
            {
                if(_OGlow != null && _OGlow.Parent == this)
                {
                    // The local copy is captured because _OGlow is cleared below, before the
                    // deferred removal runs.
                    DXObject oGlow = _OGlow;
                    DXGame.Current.InvokeOnStartFrame(() =>
                    {
                        if(oGlow != null)
                        {
                            if(oGlow.Parent != null)
                            {
                                oGlow.RemoveFromParent();
                            }
                        }
                    });
                }
                // Cleared at once so a later enable creates a new glow object instead of reusing
                // the one queued for removal.
                _OGlow = null;
            }
        }

        /// <summary>
        /// Prepare image to be used.
        /// </summary>
        public void PreLoad()
        {
            // Builds the image now and pins it in GPU memory so it is never released between
            // frames.
            Create();
            Image.LoadInGPU();
            Image.GPULife = DXImage.TGPULife.KeepAlways;

        }
        

        Bitmap _LastBitmap;
        SizeF _SizeImageCreated;
        System.Drawing.Size _SizeOfDrawingImage;
        int _NTimesCreatedSameSize;

        [System.Diagnostics.DebuggerNonUserCode]
        Bitmap CreateImage(System.Drawing.Size size)
        {
            // With a debugger attached the cached bitmap is never reused, so each render starts
            // from a new bitmap.
            if(DXGame.IsDebuggerAttached)
            {
                _LastBitmap = null;
            }
            if(_LastBitmap != null)
            {
                // Reading Width throws on a bitmap that was already disposed; in that case the
                // cache is dropped and a new bitmap is made.
                try
                {
                    int w = _LastBitmap.Width;
                }
                catch
                {
                    _LastBitmap = null;
                }
            }
            Graphics graphics = null;
            // A bitmap of the same size is reused and cleared to transparent instead of allocating
            // a new one.
            if(_LastBitmap == null || _LastBitmap.Size != size)
            {
                _LastBitmap = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                graphics = System.Drawing.Graphics.FromImage(_LastBitmap);
            }
            else
            {
                graphics = System.Drawing.Graphics.FromImage(_LastBitmap);
                graphics.Clear(System.Drawing.Color.Transparent);
            }



            TextRenderer.Render(graphics, Text, new System.Drawing.RectangleF(0, 0, size.Width, size.Height));
            _SizeImageCreated = size;

            graphics.Dispose();

            // Pixels of the background color become transparent only when a background color is
            // set.
            if(TextRenderer.MakeTransparent)
            {
                if(TextRenderer.ColorBackground != null)
                {
                    _LastBitmap.MakeTransparent(TextRenderer.ColorBackground.Value);
                }
            }
            return _LastBitmap;
        }

        /// <summary>
        /// Creates the image of the text using specified size.
        /// </summary>
        public void Create(System.Drawing.Size size)
        {
            // A zero side cannot back a bitmap, so the image is dropped; the creation counters are
            // left as they are.
            if(size.Width == 0 || size.Height == 0)
            {
                Image = null;
                _LastBitmap = null;
                return;
            }

            // An object smaller than one unit on either side has no image and resets the counters
            // so the next valid size starts fresh.
            if(Width < 1 || Height < 1)
            {
                Image = null;
                _LastBitmap = null;
                _SizeImageCreated.Width = 0;
                _SizeImageCreated.Height = 0;
                _NTimesCreatedSameSize = 0;
                return;
            }

            bool bKeepBitmap = false;
            // Counts consecutive rebuilds at an unchanged size; from the second one on, the cached
            // bitmap is redrawn in place instead of making a new image.
            if(size == _SizeImageCreated && Image != null)
            {
                _NTimesCreatedSameSize++;

                if(_NTimesCreatedSameSize > 1)
                {
                    //this will help to avoid bitmapcreation when the text doesn't render to fit into the image
                    //we need this because dynamic text computes text size after rendering it
                    bKeepBitmap = true;
                }
            }
            else
            {
                _NTimesCreatedSameSize = 1;
            }


            double t0 = DXHelper_Environment.Ticks;
            if(DXDebugOptions.DrawText)
            {
                DXHelper_Environment.BeginTickCounting();
            }
            if(bKeepBitmap)
            {
                // The bitmap is kept on the CPU side so later rebuilds can redraw it and reload
                // the texture without allocating.
                Image = CreateImage(size);
                Image.BitmapLife = DXImage.TBitmapLife.KeepAlways;
                Image.ReLoadInGPU();
            }
            else
            {
                if(Image != null)
                {
                    if(DXScene.Current != null)
                    {
                        if(DXDebugOptions.MarkUnLoadImages)
                        {
                            DXHelper_Console.Debug_WriteLine("Unload Image by Create Text: " + this.ToString());
                        }
                    }

                    Image.Dispose();
                    Image = null;
                    _LastBitmap = null;
                }
                // The new image produces its bitmap through the function; GetBitmap forces it to
                // be drawn now, and the bitmap is freed once uploaded to the GPU.
                Image = DXImage.FromFunction(() => CreateImage(size));
                _LastBitmap = Image.GetBitmap();

                Image.BitmapLife = DXImage.TBitmapLife.DisposeWhenUpLoadInGPU;
                _LastBitmap = null;

            }
            Image.GPUOptimization = DXGPUOptimizationType.To16Bits;
            Image.TransparencyData = DXHelper_Image.TransparencyData.Opaque;
            // Both flags are cleared only after a successful build so the pre-draw check stops
            // rebuilding.
            TextRenderer.Modified = false;
            _ModifiedText = false;

            UpdateGlow();

            if(DXDebugOptions.DrawText)
            {
                DXHelper_Environment.ShowTickCount("Draw Text: " + _Text, 1);
            }
        }

        /// <summary>
        /// Computes the height of this text if it was layout to the specified width.
        /// The current Width and Height properties are not used or changed.
        /// </summary>
        public float ComputeHeight(float width)
        {
            // The width is rounded up to whole pixels, and a height of zero lets the layout grow
            // downward without limit.
            int iWidth = (int)Math.Ceiling(width);
            System.Drawing.Graphics graph1 = System.Drawing.Graphics.FromImage(EmptyBitmap);
            SizeF siz;
            // Empty text is measured as a sample with a capital and a descender, so an empty
            // object still gets the height of one line.
            siz = TextRenderer.ComputeSize(graph1, string.IsNullOrEmpty(Text) ? "Ay" : Text, new System.Drawing.Size(iWidth, 0));
            graph1.Dispose();
            return siz.Height;
        }

        /// <summary>
        /// Computes the height of this text if it was layout to the current width, setting the Height property.
        /// </summary>
        public void SetHeightAutomatically()
        {
            Height = ComputeHeight(Width);
        }

        /// <summary>
        /// Computes the width of this text if it was layout in one line, setting the Width property.
        /// </summary>
        public void SetWidthAutomatically()
        {
            // Rounded up so the text measured on one line is not wrapped by a fraction of a pixel.
            Width = (int)Math.Ceiling(ComputeWidth());
        }
        /// <summary>
        /// Computes the width of this text if it was layout in one line.
        /// The current Width and Height properties are not used or changed.
        /// </summary>
        public float ComputeWidth()
        {
            System.Drawing.Graphics graph1 = System.Drawing.Graphics.FromImage(EmptyBitmap);
            SizeF siz;
            // A width of 10000 stands for an unbounded line, so text only breaks at explicit line
            // breaks.
            siz = TextRenderer.ComputeSize(graph1, Text, new System.Drawing.Size(10000,0));
            graph1.Dispose();
            return siz.Width;
        }
        /// <summary>
        /// Computes the size of this text without wrapping.
        /// The current Width and Height properties are not used or changed.
        /// </summary>
        public SizeF ComputeSize()
        {
            System.Drawing.Graphics graph1 = System.Drawing.Graphics.FromImage(EmptyBitmap);
            var size = TextRenderer.ComputeSize(graph1, Text, new System.Drawing.Size(10000,0));
            graph1.Dispose();
            return size;

        }


        /// <summary>
        /// Creates the image of the text using the Area.Size of this DXTextObject.
        /// </summary>
        public void Create()
        {
            // Geometry matrices are recomputed first because the pixel size and the rounded size
            // depend on the current area.
            if(AdjustMode == DXTextAdjustMode.PixelPerfect)
            {
                PreComputeGeometryMatrixes();
                Create(ComputeImagePerfectPixelSize());
            }
            else if(AdjustMode == DXTextAdjustMode.Image)
            {
                PreComputeGeometryMatrixes();
                Create(System.Drawing.Size.Round(Size));
            }
            else if(AdjustMode == DXTextAdjustMode.Dynamic)
            {
                PreComputeGeometryMatrixes();
                Create(System.Drawing.Size.Ceiling(Size));
            }
        }

        /// <summary>
        /// Creates the image of the text limiting the text paragraphs to a specified width.
        /// This operation changes the Height and Witdh properties.
        /// </summary>
        public void Create(float width)
        {
            if(Image != null)
            {
                Image.Dispose();
            }
            Image = null;
            _LastBitmap = null;

            // A width below one unit leaves the object with no image and does not change its size.
            if(width < 1)
            {
                Image = null;
                _LastBitmap = null;
                return;
            }
            // The height is fitted to the wrapped text before building, so the object grows or
            // shrinks to its content.
            Size = new SizeF(width, ComputeHeight(width));
            Create();
        }

        /// <summary>
        /// Default settings: AdjustMode = Dynamic, ImageStyle = Stretch and PixelVisibilityMode = ObjectArea.
        /// </summary>
        public DXTextObject()
            : base()
        {
            // Each text object gets its own pooled renderer, so changing its settings does not
            // affect other objects.
            _TextRenderer = DXPool.New<DXTextRenderer>();
            ImageStyle = DXObjectState.TImageStyle.Stretch;
            ImageFilter = TImageFilter.Linear;
            PixelVisibilityMode = TPixelVisibilityMode.ObjectArea;
            DisposeImageWhenDestroyed = true;
        }

        protected override void OnReset()
        {
            base.OnReset();
            ImageStyle = DXObjectState.TImageStyle.Stretch;
            ImageFilter = TImageFilter.Linear;
            PixelVisibilityMode = TPixelVisibilityMode.ObjectArea;
            DisposeImageWhenDestroyed = true;
            _Text = null;
            _ModifiedText = false;
            _AdjustMode = DXTextAdjustMode.Dynamic;
            // A pooled object gets a new renderer on reset so it does not keep the style of its
            // previous use.
            _TextRenderer = DXPool.New<DXTextRenderer>();
        }

        protected override void OnSceneAdded()
        {
            Scene.EventPreDraw += Scene_EventPreDraw;
        }

        protected override void OnSceneRemoved()
        {
            Scene.EventPreDraw -= Scene_EventPreDraw;
        }

        public override string ToString()
        {
            string rt = base.ToString();
            if(string.IsNullOrWhiteSpace(Text))
            {
                return rt + " Text=\"\"";
            }

            // Texts of 40 characters or more are cut to their first 40 characters followed by an
            // ellipsis.
            if(Text.Length < 40)
            {
                return rt + " Text=\"" + Text + "\"";
            }
            else
            {
                return rt + " Text=\"" + Text.Substring(0, 40) + "...\"";
            }
        }
        public override object Clone()
        {
            DXTextObject oRet = (DXTextObject)base.Clone();
            // The clone must not share the image or bitmap, so it is marked modified and builds
            // its own image.
            oRet.Image = null;
            oRet._LastBitmap = null;
            oRet._ModifiedText = true;
            return oRet;
        }



        DXObject _OGlow;
    }

}
