using System;

namespace CyvaNex
{
    public static class DXHelper_Enum
    {
        /// <summary>
        /// The member name, e.g. "HQ".
        /// </summary>
        public static string ToString(Enum value) { return value.ToString(); }
    }
}
