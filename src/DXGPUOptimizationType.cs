namespace CyvaNex
{
	/// <summary>
	/// Texture format hint for the GPU copy of an image: None keeps 32 bits, To16Bits halves it,
	/// To8BitsAlpha keeps one 8-bit channel (masks) and ToA4L4 packs 4-bit alpha and luminance.
	/// </summary>
	public enum DXGPUOptimizationType
	{
		None,
		To16Bits,
		To8BitsAlpha,
		ToA4L4
	}
}
