namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// Base for devices that open, close and stop; SOLNOTECTriStateDevice declares the actions.
	/// </summary>
	public class SOLNOTECBaseDeviceOpenCloseStop
	{
		public SOLNOTECBaseDeviceOpenCloseStop()
		{ }
	}
}
