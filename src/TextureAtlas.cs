/*
 * XmlSerializer mapping for TexturePacker's XML sprite sheet: a TextureAtlas root with imagePath,
 * width and height attributes and one sprite element per packed image. DXAtlas deserializes it
 * from the XML, stores it through ZipSerializer as the .dxatlas file, and turns each sprite into a
 * DXAtlasImageInfo.
 */
using System.Xml.Serialization;

namespace CyvaNex
{
    /// <summary>
    /// No element name is given, so the root element must be named TextureAtlas and have no
    /// namespace.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class TextureAtlas
    {

        private TextureAtlasSprite[] spriteField;

        private string imagePathField;

        /// <summary>
        /// width and height are ushort, so sheet sizes above 65535 cannot be deserialized.
        /// </summary>
        private ushort widthField;

        private ushort heightField;

        /// <summary>
        /// Repeated sprite children sit directly under the root, with no wrapper element.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("sprite")]
        public TextureAtlasSprite[] sprite
        {
            get
            {
                return this.spriteField;
            }
            set
            {
                this.spriteField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string imagePath
        {
            get
            {
                return this.imagePathField;
            }
            set
            {
                this.imagePathField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public ushort width
        {
            get
            {
                return this.widthField;
            }
            set
            {
                this.widthField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public ushort height
        {
            get
            {
                return this.heightField;
            }
            set
            {
                this.heightField = value;
            }
        }
    }

    /// <summary>
    /// One packed image. Each property maps to an XML attribute of the same case-sensitive name,
    /// and an absent attribute leaves 0 or null.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class TextureAtlasSprite
    {

        /// <summary>
        /// Sprite file name; DXAtlas strips its extension to form the lookup key.
        /// </summary>
        private string nField;

        /// <summary>
        /// x, y, w and h give the rectangle inside the sheet texture, in pixels.
        /// </summary>
        private int xField;

        private int yField;

        private int wField;

        private int hField;

        private double pxField;

        private double pyField;

        // Original sub-image in the sprite
        private int oxField;

        /// <summary>
        /// oX and oY give where the packed rectangle sits inside the untrimmed image; DXAtlas uses
        /// them as Offset and as the origin of AreaInParent.
        /// </summary>
        private int oyField;

        /// <summary>
        /// oW and oH give the untrimmed size; an oH of 0 makes DXAtlas use w and h instead.
        /// </summary>
        private int owField;

        private int ohField;

        /// <summary>
        /// Property names double as XML attribute names, so renaming one changes the file format.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string n
        {
            get
            {
                return this.nField;
            }
            set
            {
                this.nField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int x
        {
            get
            {
                return this.xField;
            }
            set
            {
                this.xField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int y
        {
            get
            {
                return this.yField;
            }
            set
            {
                this.yField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int w
        {
            get
            {
                return this.wField;
            }
            set
            {
                this.wField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int h
        {
            get
            {
                return this.hField;
            }
            set
            {
                this.hField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public double pX
        {
            get
            {
                return this.pxField;
            }
            set
            {
                this.pxField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public double pY
        {
            get
            {
                return this.pyField;
            }
            set
            {
                this.pyField = value;
            }
        }

        /// <summary>
        /// Read by DXAtlas even when oH is 0, so untrimmed sprites still take their offset from
        /// here.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int oX
        {
            get
            {
                return this.oxField;
            }
            set
            {
                this.oxField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int oY
        {
            get
            {
                return this.oyField;
            }
            set
            {
                this.oyField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int oW
        {
            get
            {
                return this.owField;
            }
            set
            {
                this.owField = value;
            }
        }

        /// <summary>
        /// DXAtlas uses this as the trimmed/untrimmed switch, so oW is ignored whenever this is 0.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int oH
        {
            get
            {
                return this.ohField;
            }
            set
            {
                this.ohField = value;
            }
        }
    }
}
