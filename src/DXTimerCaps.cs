using System;

namespace CyvaNex
{
    /// <summary>
    /// Field order matters if this struct is marshaled, since it is sequential by default.
    /// </summary>
    public struct DXTimerCaps
    {

        public Int32 periodMin;
        public Int32 periodMax;

    }
}
namespace CyvaNex
{
    /// <summary>
    /// Repetition type for timers
    /// </summary>
    public enum DXTimerMode
    {
        OneShot,
        Periodic
    }
}
