using System;

namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// Base for drivers that link to a system: its callbacks and its Dispose.
	/// </summary>
	public class SOLNOTECBaseActions : IDisposable
	{
		public Action<string> onConsole;
		public Action<string, Exception> onException;
		public Action<string> onError;
		public Action onInvalidLogin;
		public Action onInvalidIP;
		public Action onBegin;
		public Action onEnd;
		/// <summary>
		/// Receives each device that is announced between onBegin and onEnd.
		/// </summary>
		public Action<SOLNOTECRelayDevice> onAdd;

		public SOLNOTECBaseActions()
		{ }

		public virtual void Dispose()
		{
			onConsole?.Invoke($"{nameof(SOLNOTECBaseActions)}.{nameof(Dispose)}");
		}
	}
}
