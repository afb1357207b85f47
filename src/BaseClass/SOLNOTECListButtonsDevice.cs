namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// Base for devices that offer a list of buttons.
	/// </summary>
	public class SOLNOTECListButtonsDevice
	{
		private string _Name = string.Empty;
		private string _coverType = string.Empty;

		public SOLNOTECListButtonsDevice()
		{ }

		public string Name { get { return _Name; } set { _Name = value; } }
		public string coverType { get { return _coverType; } set { _coverType = value; } }
	}
}
