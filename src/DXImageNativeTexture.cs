/*
 * Wraps a texture object that the renderer already owns. There is no bitmap: LoadTextureInGPU
 * copies NativeData into GPUTexture without going through the renderer.
 */
using System.Drawing;

namespace CyvaNex
{
    public class DXImageNativeTexture : DXImage
    {
        protected override Bitmap OnLoadBitmap()
        {
            return null;
        }

        public override bool CanRegenerateBitmap => false;

        public override bool HasBitmap => false;

        /// <summary>
        /// Kept after UnloadFromGPU clears GPUTexture, so the next LoadInGPU can reuse it.
        /// </summary>
        public object NativeData { get; set; }

        /// <summary>
        /// Genfierates mipmaps
        /// </summary>
        public bool EnableMipmaps { get; set; }

        public DXImageNativeTexture(string name)
        {
            EnableMipmaps = true;
            this.Name = name;
        }

        public string Name { get; set; }

        public override string ToString()
        {
            return $"Native Texture {Name} {this.Size.ToString()}";
        }
    }
}
