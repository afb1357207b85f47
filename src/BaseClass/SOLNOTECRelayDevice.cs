using System;

namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// Base for devices that switch on and off. Both actions do nothing until a subclass overrides
	/// them.
	/// </summary>
	public class SOLNOTECRelayDevice
	{
		public Action<string> onConsole;

		private string _Name = string.Empty;
		private bool _isOn = false;
		private bool _isAvailable = false;

		public SOLNOTECRelayDevice()
		{ }

		public string Name { get { return _Name; } set { _Name = value; } }
		public bool isOn { get { return _isOn; } set { _isOn = value; } }
		public bool isAvailable { get { return _isAvailable; } set { _isAvailable = value; } }

		/// <summary>
		/// on
		/// </summary>
		public virtual void setOn() { return; }

		/// <summary>
		/// off
		/// </summary>
		public virtual void setOff() { return; }
	}
}
