namespace CyvaNex
{
    /// <summary>
    /// Success is 1 and Fail is 0. Running is negative, so callers must not treat any non-zero
    /// result as success.
    /// </summary>
    public enum IARes
    {
        /// <summary>
        /// Operación exitosa
        /// </summary>
        Success = 1,

        /// <summary>
        /// Operación fallida
        /// </summary>
        Fail = 0,

        /// <summary>
        /// Operación en ejecución
        /// </summary>
        Running = -1
    }
}
