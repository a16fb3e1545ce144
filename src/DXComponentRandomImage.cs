/*
 * Picks one image from a family of gallery images, namely those in the entity template's category
 * whose names start with a configured prefix. It writes the chosen image and its area straight
 * onto the entity's scene object. The choice depends only on the entity's hash or its grid cell,
 * so the same entity or cell gets the same image each time. It is applied when the component
 * enters a scene and when configuration changes.
 */
using CyvaNex.Serialization;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;

namespace CyvaNex
{
    public class DXComponentRandomImage : DXComponent
    {
        public class RandomImageTemplateConfiguration : DXTemplateConfiguration
        {
            [Category("Image")]
            public string ImageName { get; set; }
            [Category("Image")]
            public TMode Mode { get; set; }
        }

        [Browsable(false)]
        [ExcludeFromSerialization]
        public RandomImageTemplateConfiguration TemplateConfiguration
        {
            get { return base.TemplateConfiguration as RandomImageTemplateConfiguration; }
        }

        public enum TMode
        {
            Random,
            GridOneCell,
            GridTwoCells,
            GridFourCells,
            GridEightCells, 
        }

        public override int Order
        {
            get { return 10000; }
        }

        public IEnumerable<DXProjectImage> Images
        {
            get
            {
                // Empty when ImageName is null; needs the entity to have a template.
                return DXProject.Current.ImageGallery.Values.Where(i => i.Category == Entity.Template.Category && TemplateConfiguration.ImageName != null && i.Name.StartsWith(TemplateConfiguration.ImageName));
            }
        }

        private void UpdateImage()
        {
            List<DXProjectImage> images = Images.ToList();
            if (images.Count > 0)
            {
                // Random mode uses the entity hash, grid modes derive the index from the cell, and
                // the modulo below wraps the result into range.
                int imageIndex = 0;
                if (TemplateConfiguration.Mode == TMode.Random)
                {
                    imageIndex = Entity.HashCode;
                }
                else if (TemplateConfiguration.Mode == TMode.GridOneCell)
                {
                    // The row stride is half the image count; with 6 images, cell (1, 2) gives 1 +
                    // 2 * 3 = 7, and 7 % 6 = 1.
                    imageIndex = Entity.CellX + Entity.CellY * (images.Count / 2);
                }
                else if (TemplateConfiguration.Mode == TMode.GridTwoCells)
                {
                    // Cells are grouped into 2x2 blocks; cell (5, 3) gives 2 + 1 * 2 = 4, which
                    // with 3 images wraps to 1.
                    imageIndex = Entity.CellX/2 + (Entity.CellY / 2) * 2;
                }
                else if (TemplateConfiguration.Mode == TMode.GridFourCells)
                {
                    imageIndex = Entity.CellX / 4 + (Entity.CellY /4 ) * 4;
                }
                else if (TemplateConfiguration.Mode == TMode.GridEightCells)
                {
                    imageIndex = Entity.CellX / 8 + (Entity.CellY / 8) * 8;
                }
                imageIndex %= images.Count;
                Entity.SceneObject.Image = images[imageIndex].Image;
                // A null ImageArea stays null; otherwise the stored area is applied.
                Entity.SceneObject.ImageArea = images[imageIndex].ImageArea != null ? (RectangleF)images[imageIndex].ImageArea : default(RectangleF?);
                Entity.SceneObject.State.ImageAreaFactor = images[imageIndex].ImageAreaFactor;
            }
        }

        protected internal override void OnConfigurationChanged()
        {
            base.OnConfigurationChanged();
            UpdateImage();
        }

        protected internal override void OnSceneAdded()
        {
            base.OnSceneAdded();
            UpdateImage();
        }
    }
}
