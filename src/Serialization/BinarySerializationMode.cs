/*
 * Two binary layouts, selected by value: SizeOptimized (0) and Burst (1).
 */
namespace CyvaNex.Serialization
{
    public enum BinarySerializationMode
    {
        SizeOptimized=0,
        Burst
    }
}
