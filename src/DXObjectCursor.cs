/*
 * Keeps a static registry of cursor objects and one current cursor, which is drawn as an ordinary
 * scene object that follows the mouse. Setting CurrentCursor registers the new cursor, takes the
 * previous one out of its scene and adds the new one to DXScene.Current when that scene has a root
 * object. Update runs the same setter again, so a current cursor that has no scene is added back.
 * CursorVisible is one flag for all cursors, applied to whichever cursor is current. On each
 * render the cursor moves so that its hotspot sits under the mouse.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.ComponentModel.Design;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;
using System.Timers;
using System.Windows.Forms.Design;



namespace CyvaNex
{
    public class DXObjectCursor : DXObject
    {
        /// <summary>
        /// The flag is kept even when no cursor is current, and the setter applies it to each
        /// cursor that later becomes current.
        /// </summary>
        public static bool CursorVisible
        {
            get { return _CursorVisible; }
            set
            {
                _CursorVisible = value;
                if (_CurrentCursor != null)
                {
                    _CurrentCursor.Visible = _CursorVisible;
                }
            }
        }
        public static List<DXObjectCursor> Cursors { get { return _Cursors; } }
        public static DXObjectCursor CurrentCursor
        {
            get { return _CurrentCursor; }
            set
            {
                // Assigning null takes the current cursor out of its scene but leaves it in the
                // registry.
                if (value == null)
                {
                    if (_CurrentCursor != null)
                    {
                        _CurrentCursor.RemoveFromScene();
                        _CurrentCursor = null;
                    }
                }
                else
                {
                    // Assigning the same cursor only re-adds it when it has no scene and a scene
                    // with a root exists. Update relies on this branch. Visibility is not applied
                    // again here.
                    if (_CurrentCursor == value)
                    {
                        if (_CurrentCursor.Scene == null && DXScene.Current != null && DXScene.Current.RootObject != null)
                        {
                            DXScene.Current.AddObject(_CurrentCursor);
                        }
                        return;
                    }
                    // The registry grows by each distinct cursor made current, and nothing in this
                    // class removes entries.
                    if (_Cursors.Contains(value) == false)
                    {
                        _Cursors.Add(value);
                    }
                    if (_CurrentCursor != null)
                    {
                        _CurrentCursor.RemoveFromScene();
                    }
                    _CurrentCursor = value;
                    // Without a current scene or root object, the cursor still becomes current but
                    // stays out of any scene until a later Update.
                    if (DXScene.Current != null && DXScene.Current.RootObject != null)
                    {
                        DXScene.Current.AddObject(_CurrentCursor);
                    }
                    _CurrentCursor.Visible = _CursorVisible;
                }
            }
        }
        /// <summary>
        /// Returns null when no registered cursor has the ID. Only cursors that have once been made
        /// current are registered.
        /// </summary>
        public static DXObjectCursor CursorFromID(string id) { return Cursors.FirstOrDefault(c => c.ID == id); }

        public static void Update()
        {
            // Assigning the property to itself always takes the same-cursor branch of the setter.
            CurrentCursor = CurrentCursor;
        }
        private static List<DXObjectCursor> _Cursors = new List<DXObjectCursor>();
        private static DXObjectCursor _CurrentCursor = null;
        private static bool _CursorVisible = true;
        private Point _HotSpot;
        public Point HotSpot
        {
            get { return _HotSpot; }
            set { _HotSpot = value; }
        }
        public DXObjectCursor(string id, Bitmap image, Size size, Point hotspot)
            : base(id)
        {
            this.State.AreaStyle = DXObjectState.TAreaStyle.AreaInPixels;
            this.Z = int.MaxValue;
            this.Size = DXHelper_Size.FitWithoutDeformation(image.Size, size);
            this.MouseClickInteractionEnabled = false;
            this.PixelVisibilityMode = TPixelVisibilityMode.Invisible;
            this.InheritImageAttributes = false;
            this.Image = image;
            _HotSpot = hotspot;
        }
        /// <summary>
        /// Example: with the mouse at (100,50) and a hotspot of (4,2), the cursor is drawn at
        /// (96,48). InheritImageAttributes is cleared again on every frame.
        /// </summary>
        protected override void OnRender()
        {
            this.InheritImageAttributes = false;
            this.Location = DXHelper_Mouse.ViewerPosition;
            this.X -= _HotSpot.X;
            this.Y -= _HotSpot.Y;
        }
    }

}
