/*
 * Holds the position, position scale and tilt flags of a device that opens, closes and stops, and
 * declares virtual open, close, stop, position and tilt commands. The commands here return without
 * doing anything, so a derived class must override them to act on the device.
 */
using System.Linq;
using static SOLNOTEC.Interfaces.Actions;

namespace SOLNOTEC.BaseClass
{
	public class SOLNOTECTriStateDevice : SOLNOTECBaseDeviceOpenCloseStop
	{
		/// <summary>
		/// The position is stored exactly as assigned. Neither this field nor its property limits
		/// it to the 0-100 range that the setPosition comments give.
		/// </summary>
		private double _Position = 0;
		private SOLNOTECScale _PositionScale = new SOLNOTECScale();
		private bool _hasOpenTilt = false;
		private bool _hasCloseTilt = false;

		public SOLNOTECTriStateDevice() : base()
		{ }

		public double position { get { return _Position; } set { _Position = value; } }
		public SOLNOTECScale positionScale { get { return _PositionScale; } set { _PositionScale = value; } }
		public bool hasOpenTilt { get { return _hasOpenTilt; } set { _hasOpenTilt = value; } }
		public bool hasCloseTilt { get { return _hasCloseTilt; } set { _hasCloseTilt = value; } }

		/// <summary>
		/// open
		/// </summary>
		public virtual void setOpen() { return; }

		/// <summary>
		/// close
		/// </summary>
		public virtual void setClose() { return; }

		/// <summary>
		/// stop
		/// </summary>
		public virtual void setStop() { return; }

		/// <summary>
		/// Value from 0-100
		/// </summary>
		public virtual void setPosition(double value) { return; }

		/// <summary>
		/// open
		/// </summary>
		public virtual void setTiltOpen() { return; }

		/// <summary>
		/// close
		/// </summary>
		public virtual void setTiltClose() { return; }

		/// <summary>
		/// Value from 0-100
		/// </summary>
		public virtual void setTiltPosition(double value) { return; }
	}
}
