using System.Drawing;

namespace CyvaNex
{
    /// <summary>
    /// Clase Helper para copiar una imagen desde el portapapeles.
    /// </summary>
    public static class DXHelper_Clipboard
    {
        /// <summary>
        /// Devuelve un bitmap que contiene la imagen, en su caso, que se encuentra en el portapapeles.
        /// </summary>
        /// <param name="makeTransparent">Indica si se debe poner transparente el color de fondo que tiene la imagen, si existe.</param>
        /// <returns>BitMap conteniendo la imagen del portapapeles.</returns>
        public static Bitmap GetImage(bool makeTransparent)
        {
            var result = DXPlatform.Current.GetClipboardManager().GetClipboardImage();

            if (makeTransparent)
            {
                // Dereferenced without a check, so this throws if the clipboard gives no image.
                result.MakeTransparent();
            }

            return result;
        }
    }
}
