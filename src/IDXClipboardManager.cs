/*
 * Contract for fetching the clipboard's contents as a Bitmap.
 */
using System.Drawing;

namespace CyvaNex
{
    public interface IDXClipboardManager
    {
        Bitmap GetClipboardImage();
    }
}
