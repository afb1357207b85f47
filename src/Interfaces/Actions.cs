namespace SOLNOTEC.Interfaces
{
	/// <summary>
	/// Named by SOLNOTECTriStateDevice in its using static; it holds nothing that is called.
	/// </summary>
	public static class Actions
	{
	}
}
