/*
 * Base for components that draw through the entity's scene object and keep that object's size and
 * position in step with the entity. UpdateArea sizes the scene object from the entity by the
 * template's perspective and drawing layer, scaled and offset by the template configuration and
 * shaped by the subclass's aspect ratio. It runs when the scene object is created, when the
 * component enters a scene and when configuration changes. In the designer it also runs whenever
 * the entity's area differs from the last one applied.
 */
using CyvaNex.Serialization;
using System;
using System.ComponentModel;
using System.Drawing;

namespace CyvaNex
{
    public abstract class DXComponentVisual : DXComponent
    {
        public class SceneResourceTemplateConfiguration : DXTemplateConfiguration
        {
            [Category("Arrange")]
            public TypeOfCellArrange SceneArrange { get; set; }

            [Category("Arrange")]
            public float SceneOffsetFactorX { get; set; }

            [Category("Arrange")]
            public float SceneOffsetFactorY { get; set; }

            [Category("Arrange")]
            public float SceneScalingFactor { get; set; }

            public SceneResourceTemplateConfiguration()
            {
                // Offsets default to 0 and scaling to 1, so the object sits exactly on the arrange
                // point.
                SceneArrange = TypeOfCellArrange.BottomCenterToCellCorner;
                SceneScalingFactor = 1;
            }
        }

        public enum TypeOfCellArrange
        { 
            None,
            BottomCenterToCellCorner,
        }

        /// <summary>
        /// Set when the scene object is created and reused when configuration changes.
        /// </summary>
        protected DXObject _SceneObject;

        [ExcludeFromSerialization]
        [Browsable(false)]
        public SceneResourceTemplateConfiguration TemplateConfiguration
        {
            get { return base.TemplateConfiguration as SceneResourceTemplateConfiguration; }
        }

        public virtual SizeF? GetAspectRatio() { return null; }

        protected override void OnEntityAttached()
        {            
            Entity.EventOnUpdateSceneObjectParallel += Entity_EventOnUpdateSceneObjectParallel; 
        }

        protected internal override void OnCreateSceneObject(DXObjectState defaultState)
        {            
            _SceneObject = Entity.SceneObject;
            UpdateArea(_SceneObject);
        }

        RectangleF _LastArea; 

        /// <summary>
        /// Resizes only in the designer and only when the area has changed since the last pass.
        /// </summary>
        private void Entity_EventOnUpdateSceneObjectParallel()
        {
            if (DXGame.IsInDesigner && _LastArea != Entity.Area)
            {
                UpdateArea(Entity.SceneObject);
                _LastArea = Entity.Area;
            }
        }

        protected internal override void OnSceneAdded()
        {
            base.OnSceneAdded();
            UpdateArea(Entity.SceneObject);
            _LastArea = Entity.Area;
        }

        protected void UpdateArea(DXObject o)
        {
            if (o == null) { return; }

            DXEntityTemplate template = Entity.Template;

            if (template == null) 
            {                 
                return; 
            }

            SceneResourceTemplateConfiguration tc = TemplateConfiguration;

            if (tc == null) { return; }

            SizeF? aspectRatio = GetAspectRatio();

            // A missing aspect ratio counts as square.
            SizeF aspectRatioF = new SizeF(1, 1);

            if (aspectRatio.HasValue) { aspectRatioF = aspectRatio.Value; }

            if (template.PerspectiveType == DXEntityTemplate.TypeOfPerspective.Isometric)
            {
                if (template.DrawingLayer == DXEntityTemplate.TypeOfDrawingLayer.Object)
                {
                    if (tc.SceneArrange == TypeOfCellArrange.BottomCenterToCellCorner)
                    {                        
                        // The width spans the cell diagonal, hence the square root of 2, and the
                        // height follows the aspect ratio; for entity width 1, scaling 1 and a 100
                        // x 200 image, width is about 1.414 and height about 2.828.
                        Single heightFactor = aspectRatioF.Height / aspectRatioF.Width;
                        
                        Single width = Entity.Width * (Single)Math.Sqrt(2) * tc.SceneScalingFactor;

                        Single height = heightFactor * width;

                        o.Width = width;
                        o.Height = height;                        
                        // The bottom center is pinned to the scene point of the entity's
                        // bottom-right world corner, then shifted by the offset factors as
                        // fractions of the object's size.
                        PointF p = DXWorldGrid.ScenePointFromWorldPoint(Entity.BottomRight);
                        p.X += tc.SceneOffsetFactorX * width;
                        p.Y += tc.SceneOffsetFactorY * height;
                        o.BottomCenter = p;
                    }
                }
                else
                {
                    // Non-object layers cover the scaled entity area, shifted by fractions of the
                    // resulting size.
                    o.Area = Entity.Area.Scale(tc.SceneScalingFactor); 
                    o.X += tc.SceneOffsetFactorX * o.Width;
                    o.Y += tc.SceneOffsetFactorY * o.Height;
                }
            }
            else if (template.PerspectiveType == DXEntityTemplate.TypeOfPerspective.Free2D)
            {                
                // In free 2D the direction is reversed: the entity takes the scene object's area
                // and the object takes the entity's angle.
                Entity.Area = o.Area;
                o.Angle = Entity.Angle;
            }

            // Reached only when the scene object, template and configuration are all present.
            OnUpdateArea();
        }        

        protected virtual void OnUpdateArea()
        {            

        }

        protected internal override void OnConfigurationChanged()
        {
            base.OnConfigurationChanged();
            UpdateArea(_SceneObject);
        }

        public override int Order
        {
            get { return -1000; }
        }
    }
}
