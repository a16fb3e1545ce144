namespace CyvaNex
{
	/// <summary>
	/// Atlas quality: high, medium or low. The name goes into atlas file names (e.g. _HQ).
	/// </summary>
	public enum DXAtlasQualityType
	{
		HQ,
		MQ,
		LQ
	}
}
