namespace CyvaNex
{
    public static class DXHelper_Console
    {
        public static void Debug_WriteLine(object text)
        {
            // Throws on a null text before it reaches the no-op overload.
            Debug_WriteLine(text.ToString());
        }

        /// <summary>
        /// Intentionally does nothing, so all debug output is discarded.
        /// </summary>
        public static void Debug_WriteLine(string text, params object[] parameters)
        {
            // Omitir el log para hacer más rapido el juego.
        }
    }
}
