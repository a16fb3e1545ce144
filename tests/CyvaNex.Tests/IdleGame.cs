namespace CyvaNex.Tests
{
	/// <summary>
	/// A game that is constructed but never run, for tests that only need DXGame.Current.
	/// </summary>
	public class IdleGame : DXGame
	{
		protected override void OnStartFrame() { }
		protected override void OnFinishFrame() { }
		protected override void OnLoad() { }
	}
}
