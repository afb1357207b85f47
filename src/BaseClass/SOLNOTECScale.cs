namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// The scale of a device's position.
	/// </summary>
	public class SOLNOTECScale
	{
		public SOLNOTECScale()
		{ }
	}
}
