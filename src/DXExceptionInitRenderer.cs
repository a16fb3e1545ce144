using System;

namespace CyvaNex
{
    /// <summary>
    /// Exception raised by CyvaNex Class.
    /// </summary>
    public class DXExceptionInitRenderer : Exception
    {
        /// <summary>
        /// Message falls back to the base Exception default.
        /// </summary>
        public DXExceptionInitRenderer() { }
        /// <summary>
        /// Keeps the underlying failure available to callers as InnerException.
        /// </summary>
        public DXExceptionInitRenderer(string message, Exception innerException) : base(message, innerException) { }
    }
}
