#if ANDROID
using System.Drawing.Imaging;
using Android.Graphics;
#endif

namespace CyvaNex
{
    /// <summary>
    /// Quality levels.
    /// </summary>
    public enum DXQuality2Type
    {
        High,
        Medium
    }

    /// <summary>
    /// Quality levels.
    /// </summary>
    public enum DXQuality3Type
    {
        High,
        Medium,
        Low
    }

    /// <summary>
    /// Quality levels.
    /// </summary>
    public enum DXQuality4Type
    {
        High,
        Medium,
        Low,
        VeryLow
    }
}
