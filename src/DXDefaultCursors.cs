/*
 * Names the built-in cursor shapes that game objects and the scene default can be given as their
 * cursor.
 */
namespace CyvaNex
{
    public enum DXDefaultCursors {

        /// <summary>
        /// None is the first member, so it is the zero default of this enum.
        /// </summary>
        None,
        Default,
        Arrow,
        Help,
        Cross,
        Busy,
        Hand,
        HandPoint,
        HandGrab,
        SizeAll,
        SizeNESW,
        SizeNS,
        SizeNWSE,
        SizeWE,
        VSplit,
        HSplit,
        DragCopy,
        DragMove,
        NoDrop,
        Target
    }
}
