/*
 * Word-wraps a list of styled text runs inside a fixed-width box, placing one pooled DXTextObject
 * child per fragment. AddText appends runs and flags a relayout. The scene's pre-render event then
 * calls Update when that flag is set or the size differs from the last layout. Update frees all
 * previous fragments and walks each run character by character, measuring pending text with that
 * run's renderer. It places fragments left to right and moves down one line height when text does
 * not fit or a newline is met.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace CyvaNex
{
    /// <summary>
    /// One run of text with its own renderer and tint. A null LineHeight falls back to the owning
    /// object's LineHeight, and a non-null OnClick makes the run's fragments clickable with hover
    /// colouring.
    /// </summary>
    public class DXRichText
    {
        public string Text { get; set; }
        public DXTextRenderer TextRenderer { get; set; }
        public Color ColorHue { get; set; } = Color.White;
        public float? LineHeight { get; set; }
        public object Tag { get; set; }
        public object Cursor { get; set; }
        public Color ColorOnMouseOver { get; set; }
        internal DXTextRenderer _TextRendererOnMouseOver;
        public Action<DXRichText> OnClick { get; set; }
    }
    public class DXRichTextObject : DXObject
    {
        public enum TAutoSizeMode
        {
            Disabled, AutoHeight
        }

        public TAutoSizeMode AutoSizeMode { get; set; } = TAutoSizeMode.AutoHeight;
        bool _ShouldUpdate = true;


        public RectangleF Padding
        {
            get
            {
                return _Padding;
            }
            set
            {
                _Padding = value;
            }
        }
        List<DXRichText> _Texts = new List<DXRichText>();
        /// <summary>
        /// Bound passed when measuring a fragment, so measurement is not constrained by this
        /// object's width.
        /// </summary>
        static Size MaxSizeForMeasuringLenghts = new Size(10000, 10000);

        float _LineHeight = 50;
        public float LineHeight
        {
            get
            {
                return _LineHeight;
            }
            set
            {
                _LineHeight = value;
            }
        }
        RectangleF _Padding;


        /// <summary>
        /// Spaces and newlines end a word, but only newline characters force a line break.
        /// </summary>
        static char[] WordSeparators = new char[] { ' ', '\n', '\r' };
        static char[] NewLineSeparators = new char[] { '\n', '\r' };


        /// <summary>
        /// Fragments from the last Update. They are freed to the pool at the start of the next
        /// Update, and hover handlers scan them to find every fragment of a run.
        /// </summary>
        List<DXObject> _OSubTexts = new List<DXObject>();

        public DXRichTextObject(string id, DXImage image, float width)
            :base(id, image)
        {
            Width = width;
            Clip = true;
        }

        protected override void OnSceneAdded()
        {
            base.OnSceneAdded();
            // Ties layout to pre-render. OnSceneRemoved unsubscribes so a detached object stops
            // relaying out.
            Scene.EventPreRender += Scene_EventPreRender;
        }

        private void Scene_EventPreRender()
        {
            // Relayout runs when the size changed since the last layout, since a new Width changes
            // the wrap width, or when runs were added.
            if (Size != _LastSizeUpdated || _ShouldUpdate)
            {
                Update();
            }
        }

        protected override void OnSceneRemoved()
        {
            base.OnSceneRemoved();
            Scene.EventPreRender -= Scene_EventPreRender;
        }

        public DXRichText AddText(
            DXTextRenderer renderer, 
            string text, 
            Color? colorHue = null, 
            float? lineHeight = null)
        {
            return this.AddText(new DXRichText()
            {
                TextRenderer = renderer,
                Text = text,
                ColorHue = colorHue == null ? Color.White : colorHue.Value,
                LineHeight = lineHeight
            });
        }

        /// <summary>
        /// Layout waits for the next pre-render or an explicit Update, so callers can set OnClick,
        /// Cursor and ColorOnMouseOver on the returned run first.
        /// </summary>
        public DXRichText AddText(DXRichText text)
        {
            _Texts.Add(text);
            _ShouldUpdate = true;
            return text;
        }

        protected override void OnRender()
        {
            base.OnRender();
        }

        /// <summary>
        /// ComputeTextSize subtracts this fraction of the font size from measured widths, and
        /// AddTextObject adds it back plus one. Fragments therefore advance by the trimmed width
        /// while each fragment's box keeps the full width and an extra pixel.
        /// </summary>
        const float ExtraFactorFontHeightForWidth = 0.30769232f;
        /// <summary>
        /// The x offset and bottom edge are relative to the padding origin. Tag holds the run so
        /// hover handlers can find its sibling fragments.
        /// </summary>
        DXTextObject AddTextObject(DXRichText rt, string text, float offset, float offsetY, SizeF size)
        {
            DXTextObject oText = DXPool.New<DXTextObject>();
            oText.Tag = rt;
            oText.AdjustMode = DXTextAdjustMode.PixelPerfect;
            oText.TextRenderer = rt.TextRenderer;
            // Newlines are dropped because the line break is already applied through offsetY.
            oText.Text = text.Replace("\n", "");
            oText.X = _Padding.X + offset;

            oText.Width = size.Width + (rt.TextRenderer.Font.Size * ExtraFactorFontHeightForWidth) + 1;
            oText.Height = size.Height;
           
            // offsetY is the bottom of the current line, so fragments of different heights on one
            // line share a bottom edge.
            oText.Bottom = _Padding.Y + offsetY;
            oText.ColorHue = rt.ColorHue;

            if (rt.OnClick != null)
            {
                oText.MouseClickInteractionEnabled = true;
                oText.Cursor = rt.Cursor;
                oText.MouseLeftDown += (obj) =>
                {
                    rt.OnClick(rt);
                };

                if(rt._TextRendererOnMouseOver == null)
                {
                    rt._TextRendererOnMouseOver = (DXTextRenderer)rt.TextRenderer.Clone();
                    rt._TextRendererOnMouseOver.ColorText = rt.ColorOnMouseOver;
                }

                // Swaps every fragment of the run, so a run wrapped over several lines highlights
                // as a whole. Setting TextRenderer marks the fragment's text modified, so its
                // image is rebuilt.
                oText.MouseEnter += (obj) =>
                {
                    foreach(var oo in _OSubTexts)
                    {
                        if(oo.Tag == rt)
                        {
                            (oo as DXTextObject).TextRenderer = rt._TextRendererOnMouseOver;
                        }
                    }
                };

                oText.MouseLeave += (obj) =>
                {
                    foreach(var oo in _OSubTexts)
                    {
                        if(oo.Tag == rt)
                        {
                            (oo as DXTextObject).TextRenderer = rt.TextRenderer;
                        }
                    }
                };
            }

            AddObject(oText);
            _OSubTexts.Add(oText);
            return oText;
        }
        /// <summary>
        /// Used both for fit tests and as the fragment's size.
        /// </summary>
        private SizeF ComputeTextSize(DXRichText rt, string text)
        {
            var siz = rt.TextRenderer.ComputeSize(text.Replace("\n", ""), MaxSizeForMeasuringLenghts);
            siz.Width -= (rt.TextRenderer.Font.Size * ExtraFactorFontHeightForWidth);
            return siz;
        }

        SizeF _LastSizeUpdated;
        /// <summary>
        /// Per run, iStartWord marks the first unplaced character and currentWordLenght counts
        /// characters from there. lastWordLength is the length of the prefix known to fit on the
        /// current line. currentOffsetX carries over between runs, so each run continues where the
        /// previous one ended.
        /// </summary>
        public void Update()
        {
            foreach(var o in _OSubTexts)
            {
                o.RemoveFromScene();
                DXPool.Free(o);
            }
            _OSubTexts.Clear();

            // Padding.Left is the left inset and Padding.Width is used as the right inset.
            float maxWidthAvailablePerLine = Width - Padding.Left - Padding.Width;
          
            string currentWord = "";
            int currentLine = 0;

            float currentOffsetY = 0;
            float currentOffsetX = 0;

            float currentMaxWidth = 0;


            SizeF size = new SizeF();

            if (_Texts.Count > 0)
            {
                // Starts at one line height because offsetY is a bottom edge. With line height 50
                // and Padding.Y 0, the first line's fragments get Bottom 50.
                currentOffsetY += (_Texts[0].LineHeight == null ? _LineHeight : _Texts[0].LineHeight.Value);
            }

            for (int iText = 0; iText < _Texts.Count; iText++)
            {
                DXRichText rt = _Texts[iText];

                if (string.IsNullOrEmpty(rt.Text))
                {
                    continue;
                }

                int iStartWord = 0;
                int currentWordLenght = 0;
                int lastWordLength = 0;

                //for computing: one char at time
                for (int iLetter = 0; iLetter < rt.Text.Length; iLetter++)
                {
                    char currentLetter = rt.Text[iLetter];
                    bool lastIteration = iLetter == rt.Text.Length - 1;

                    currentWordLenght++;


                    // The final character is handled here, before the separator test, so a
                    // trailing space or newline is measured together with the pending text.
                    if (lastIteration)
                    {
                        currentWord = rt.Text.Substring(iStartWord, currentWordLenght);
                        size = ComputeTextSize(rt, currentWord);
                        currentMaxWidth = size.Width;
                        // All pending text is placed when it fits the rest of the line, or when
                        // the line is empty and nothing fitted before.
                        if (currentMaxWidth < maxWidthAvailablePerLine - currentOffsetX || (lastWordLength == 0 && currentOffsetX == 0))
                        {
                            AddTextObject(rt, currentWord, currentOffsetX, currentOffsetY, size);

                            currentOffsetX += currentMaxWidth;
                            if (NewLineSeparators.Contains(currentLetter))
                            {
                                currentLine++;
                                // The line advances only when another run follows, since nothing
                                // is placed after the final run.
                                if (iText < _Texts.Count - 1)
                                {
                                    currentOffsetY += (rt.LineHeight == null ? _LineHeight : rt.LineHeight.Value);
                                }
                                currentOffsetX = 0;
                            }
                            break;
                        }

                       
                        // Example: wrap width 100 and run "aaa bbb ccc", where "aaa bbb " measures
                        // 80 and the whole run 110. "aaa bbb " is placed here, and "ccc" goes to x
                        // 0 of the next line with no further width check.
                        currentWord = rt.Text.Substring(iStartWord, lastWordLength);
                        if (lastWordLength > 0) AddTextObject(rt, currentWord, currentOffsetX, currentOffsetY, ComputeTextSize(rt, currentWord));

                        currentLine++;

                        currentOffsetY += (rt.LineHeight == null ? _LineHeight : rt.LineHeight.Value);
                        currentOffsetX = 0;
                        
                        iStartWord += lastWordLength;
                        currentWordLenght -= lastWordLength;
                       
                        currentWord = rt.Text.Substring(iStartWord, currentWordLenght);
                        size = ComputeTextSize(rt, currentWord);
                        currentMaxWidth = size.Width;
                        AddTextObject(rt, currentWord, currentOffsetX, currentOffsetY, size);
                        currentOffsetX = currentMaxWidth;
                        if (NewLineSeparators.Contains(currentLetter))
                        {
                            currentLine++;
                            if (iText < _Texts.Count - 1)
                            {
                                currentOffsetY += (rt.LineHeight == null ? _LineHeight : rt.LineHeight.Value);
                            }
                            currentOffsetX = 0;
                        }
                       
                        break;
                    }

                    //é quebra de palavra? Sim
                    if (WordSeparators.Contains(currentLetter))
                    {
                        currentWord = rt.Text.Substring(iStartWord, currentWordLenght);
                        size = ComputeTextSize(rt, currentWord);
                        currentMaxWidth = size.Width;
                        if (currentMaxWidth < maxWidthAvailablePerLine - currentOffsetX)
                        {
                            lastWordLength = currentWordLenght;

                            if (NewLineSeparators.Contains(currentLetter))
                            {
                                //computes the same as a space
                            }
                            else
                            {
                                continue;
                            }
                        }

                        // A word too wide for an empty line is placed alone on that line.
                        if (lastWordLength == 0 && currentOffsetX == 0)
                        {
                            lastWordLength = currentWordLenght;
                        }

                        // lastWordLength is 0 when a run's first word does not fit after the
                        // previous run's text. Nothing is placed then, and the word just moves
                        // down.
                        if (lastWordLength > 0)
                        {
                            currentWord = rt.Text.Substring(iStartWord, lastWordLength);
                            AddTextObject(rt, currentWord, currentOffsetX, currentOffsetY, ComputeTextSize(rt, currentWord));
                        }

                        // What remains is the word that did not fit, or nothing if all pending
                        // text was flushed.
                        iStartWord += lastWordLength;
                        currentWordLenght -= lastWordLength; 

                        lastWordLength = 0;
                        currentOffsetX = 0;
                        currentLine++;
                        currentOffsetY += (rt.LineHeight == null ? _LineHeight : rt.LineHeight.Value);

                        // The moved word is placed now when it ends a line or is too wide for a line.
                        if (currentWordLenght > 0)
                        {
                            currentWord = rt.Text.Substring(iStartWord, currentWordLenght);
                            size = ComputeTextSize(rt, currentWord);
                            if (NewLineSeparators.Contains(currentLetter) || size.Width >= maxWidthAvailablePerLine)
                            {
                                AddTextObject(rt, currentWord, currentOffsetX, currentOffsetY, size);
                                iStartWord += currentWordLenght;
                                currentWordLenght = 0;
                                currentLine++;
                                currentOffsetY += (rt.LineHeight == null ? _LineHeight : rt.LineHeight.Value);
                            }
                            else
                            {
                                // The moved word fits the empty new line, so it stays pending as
                                // that line's fitting prefix.
                                lastWordLength = currentWordLenght;
                            }
                        }
                    }
                }
            }

            // The last fragment added is the lowest, because offsetY only grows.
            if (AutoSizeMode == TAutoSizeMode.AutoHeight)
            {
                if (_OSubTexts.Count > 0)
                {
                    Height = _OSubTexts.Last().Bottom;
                }
                else
                {
                    Height = 0;
                }
            }
            _ShouldUpdate = false;
            // Recorded after Height is set, so this height change does not trigger another layout.
            _LastSizeUpdated = Size;
        }
    }
}
