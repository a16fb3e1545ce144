using System.Drawing;

namespace CyvaNex
{
    /// <summary>
    /// Native cursor objects are opaque. Only objects produced by the same manager may be passed to
    /// SetNativeCursor. The Load and Create methods return null on error, so callers must check
    /// before use.
    /// </summary>
    public interface IDXNativeCursorManager
    {
        /// <summary>
        /// Indica si se soportan los native cursors del aparato que corre el juego
        /// </summary>
        bool SupportNativeCursors { get; }

        /// <summary>
        /// Devuelve un objeto que representa el native cursor solicitado
        /// </summary>
        /// <param name="defaultCursorType">Cursor a recuperar, puede ser None</param>
        object GetDefaultNativeCursor(DXDefaultCursors defaultCursorType);

        /// <summary>
        /// Asigna el native cursor a mostar por la aplicacion
        /// </summary>
        /// <param name="nativeCursor">Objeto nativo del cursor a mostrar, un objeto generado por esta misma interface</param>
        void SetNativeCursor(object nativeCursor);

        /// <summary>
        /// Carga un cursor nativo desde archiv .ico o .cur
        /// </summary>
        /// <param name="archivo">Ruta del archivo, relativa al directorio default </param>
        /// <returns>El objeto del cursor nativo generado, null si hubo un error</returns>
        object LoadNativeCursorFromFile(string archivo);

        /// <summary>
        /// Carga un cursor nativo desde un Bitmap
        /// </summary>
        /// <param name="bmp">Bitmap a convertir en cursor</param>
        /// <param name="size">Tamaño del cursor</param>
        /// <param name="point">Punto del cursor respecto al cual se considera el click</param>
        /// <returns>El objeto del cursor nativo generado, null si hubo un error</returns>
        object CreateNativeCursorFromBitmap(Bitmap bmp, Size size, Point point);

        /// <summary>
        /// Crea un cursor nativo invisible
        /// </summary>
        /// <returns>El objeto del cursor nativo generado, null si hubo un error</returns>
        object CreateNativeInvisibleCursor();

        /// <summary>
        /// Indica si el cursor del mouse es visible o está oculto
        /// </summary>
        bool Visible { get;set; }

    }
}
