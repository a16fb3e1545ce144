using System.Drawing;

namespace CyvaNex
{
    /// <summary>
    /// Interface to facilitate element placement in spatial grid
    /// </summary>
    public interface IDXSpatialGridElement
    {
        /// <summary>
        /// Cell in which the element is located
        /// </summary>
        Point Cell { get; }
    }
}
