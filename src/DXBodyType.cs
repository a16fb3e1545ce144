namespace CyvaNex
{
	/// <summary>
	/// Physics body kind, passed to the native physics library as an int. None (0) means no body;
	/// Sensor bodies only report overlaps and follow their entity.
	/// </summary>
	public enum DXBodyType
	{
		None = 0,
		Dynamic = 1,
		Kinematic = 2,
		Static = 3,
		Sensor = 4
	}
}
