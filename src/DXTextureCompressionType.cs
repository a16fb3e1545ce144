/*
 * Lists the three DXT block compression formats: DXT1, DXT3 and DXT5.
 */
namespace CyvaNex
{
    public enum DXTextureCompressionType
    {
        DXT1,
        DXT3,
        DXT5
    }
}
