/*
 * Draws an entity as a filled colored box with an optional border and a text label. A DXTextObject
 * is created with the scene object, attached as its child when the entity joins the scene, and
 * removed when it leaves. Each parallel update copies the entity area, Text, fill color and border
 * settings onto the scene object and turns the label by the negative of the parent's angle.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Drawing.Text;

namespace CyvaNex
{
    public class DXComponentVisualHelper : DXComponent
    {       
        DXTextObject _OText;

        /// <summary>
        /// Assumes the entity has a DXComponentVisualHelper; the text shows on its next parallel
        /// update.
        /// </summary>
        public static void SetTextToEntity(DXEntity entity, string text)
        {
            entity.GetComponent<DXComponentVisualHelper>().Text = text;
        }

        [CyvaNex.Serialization.ExcludeFromSerialization]
        [Browsable(false)]
        public TTemplateConfiguration TemplateConfiguration
        {
            get { return base.TemplateConfiguration as TTemplateConfiguration; }
        }

        protected override void OnEntityAttached()
        {
            Entity.EventOnUpdateSceneObjectParallel += new Action(Entity_EventOnUpdateSceneObjectParallel);
        }
        protected override internal void OnCreateSceneObject(DXObjectState defaultState)
        {
            // Created here but attached only in OnSceneAdded, which relies on this having run
            // first.
            _OText = new DXTextObject();
        }
        /// <summary>
        /// Read on every parallel update, so a change shows on the next pass.
        /// </summary>
        public string Text { get; set; }

        protected override internal void OnSceneAdded()
        {
            base.OnSceneAdded();
            //
            _OText.TextRenderer = TemplateConfiguration.TextRenderer;
            //            
            _OText.Area = Entity.SceneObject.InnerArea;
            //
            Entity.SceneObject.AddObject(_OText);
            // The renderer and the area are set before the child is added; only the adjust mode is
            // set afterwards.
            _OText.AdjustMode = DXTextAdjustMode.PixelPerfect;
        }

        void Entity_EventOnUpdateSceneObjectParallel()
        {
            Entity.SceneObject.Area = Entity.Area;
            _OText.Text = Text;
            // The label area is refreshed after the box area, so it tracks the current inner area.
            _OText.Area = Entity.SceneObject.InnerArea;

            //
            var conf = TemplateConfiguration;
            Entity.SceneObject.Image = DXImage.FromColor(conf.Color);
            // Set to the negative of the parent's angle; this needs the scene object to have a
            // parent.
            _OText.Angle = -Entity.SceneObject.Parent.Angle;

            // A null BorderColor removes the border. An existing border is updated in place rather
            // than recreated each pass.
            if (conf.BorderColor.HasValue == false)
            {
                Entity.SceneObject.Border = null;
            }
            else
            {
                if(Entity.SceneObject.Border == null)
                {
                    Entity.SceneObject.Border = DXShaderEffect_Border.NewFrame(conf.BorderColor.Value, conf.BorderWidth);
                }
                else
                {
                    Entity.SceneObject.Border.Color = conf.BorderColor.Value;
                    Entity.SceneObject.Border.Width = conf.BorderWidth;
                }
            }

        }

        public override DXImage GetGalleryImage()
        {
            return DXImage.FromColor(TemplateConfiguration.Color);
        }

        protected override internal void OnSceneRemoved()
        {
            base.OnSceneRemoved();
            // Removes the label, which was attached separately as a child in OnSceneAdded.
            _OText.RemoveFromScene();
        }

        public class TTemplateConfiguration : DXTemplateConfiguration
        {
            [Category("Visuals")]
            public Color Color { get; set; }

            [Category("Visuals")]
            public int BorderWidth { get; set; }

            [Category("Visuals")]
            public Color? BorderColor { get; set; }

            [Category("Visuals")]
            [TypeConverter(typeof(ExpandableObjectConverter))]
            public DXTextRenderer TextRenderer { get; set; }

            public TTemplateConfiguration()
            {
                // Defaults: translucent red fill (alpha 64), dark red border of width 3, white
                // centered text with a black bottom shadow offset by 2 and a text border of 2.
                Color = Color.FromArgb(64, Color.Red);
                BorderWidth = 3;
                BorderColor = System.Drawing.Color.DarkRed;
                TextRenderer = new DXTextRenderer();
                TextRenderer.ColorText = Color.White;
                TextRenderer.ColorBottomShadow = Color.Black;
                TextRenderer.Font = DXTextRenderer.DefaultFont;
                TextRenderer.Renderer = TextRenderingHint.ClearTypeGridFit;
                TextRenderer.TextAlign = ContentAlignment.MiddleCenter;
                TextRenderer.SizeBottomShadow = new SizeF(2, 2);
                TextRenderer.BorderWidth = 2;
            }
        }
    }
};
