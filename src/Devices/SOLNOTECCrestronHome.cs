/*
 * Connects to a Crestron Home processor's REST interface, logs in, and keeps room, light and shade
 * data current by polling. Link runs the steps in order: UnLink, Connect (which tries http and
 * then https and logs in), version check, optional light and shade listing, and room filtering.
 * Once those succeed it marks the link, reports each displayed room through onAdd, and starts
 * polling. Each later request goes through postJSON, which logs in again once when the processor
 * rejects the session key. The single SOLNOTECHttp client and the Authkey are shared state and are
 * touched only under HTTPThreadSafe.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
	public partial class SOLNOTECCrestronHome : SOLNOTECBaseActions
	{
		/// <summary>
		/// Lowest polling interval in seconds. UpdatePolling raises any smaller request to this
		/// value.
		/// </summary>
		public const Int32 minPolling = 30;
		/// <summary>
		/// Room ID that CrestronHomeRoomsList always hides, whatever its name.
		/// </summary>
		public const int cWholeHouse = 1001;

		#region Local Data
		private string ProcessorAddress;
		private string Authkey;
		/// <summary>
		/// Trimmed token from the last Link call. CrestronHomeLogin sends it again whenever it has
		/// to get a new Authkey.
		/// </summary>
		private string LastToken;
		private bool CapLights;
		private bool CapShades;

		private SOLNOTECHttp pHTTP;
		private SOLNOTECPolling pPolling;
		/// <summary>
		/// Guards pHTTP and Authkey. The polling callback and caller threads both use the one HTTP
		/// client.
		/// </summary>
		private readonly Object HTTPThreadSafe = new object();
		#endregion

		public SOLNOTECCrestronHome() : base() { }

		private readonly List<CrestronHomeRoom> _Rooms = new List<CrestronHomeRoom>();

		public List<CrestronHomeRoom> Rooms { get { return _Rooms; } }

		private string _BaseURL = string.Empty;
		public string BaseURL { get { return _BaseURL; } }
		private void setBaseURL(string v) { _BaseURL = v; }

		bool _isLinked = false;
		public bool isLinked { get { return _isLinked; } }
		private void setLinked(bool v) { _isLinked = v; }

		/// <summary>
		/// UnLink runs before base.Dispose, so polling stops and the session is logged out while
		/// the base object is still intact.
		/// </summary>
		public override void Dispose()
		{
			onConsole?.Invoke("SOLNOTECCrestronHome.Dispose");

			UnLink();

			base.Dispose();

			return;
		}

		public void UnLink()
		{
			onConsole?.Invoke($"{nameof(SOLNOTECCrestronHome)}.{nameof(UnLink)} [{isLinked}]");

			try
			{
				// Polling is disposed first, so no timed update starts against a client that is
				// being torn down.
				pPolling?.Dispose();
				pPolling = null;

				lock (HTTPThreadSafe)
				{
					// A logout request is sent only when a session key is held. After a failed
					// login there is nothing to log out.
					if (pHTTP != null && !string.IsNullOrEmpty(Authkey))
					{
						pHTTP.getJSON<CrestronHomeJSONLogout>("/cws/logout", 1);
					}

					pHTTP?.Dispose();
					pHTTP = null;
					Authkey = null;

					setLinked(false);
				}

				return;
			}
			catch (Exception e)
			{
				// Errors are reported and swallowed. A caller such as Link then goes on with its
				// own setup.
				onException?.Invoke($"{nameof(SOLNOTECCrestronHome)}.{nameof(UnLink)}", e);
			}

			return;
		}

		/// <summary>
		/// Returns false on a blank token, a connection or login failure, a failed version check, a
		/// failed light or shade listing, or any exception. In each of those cases isLinked stays
		/// false.
		/// </summary>
		public bool Link(string host, string token, string filter = "", int pollingSeconds = minPolling, bool lights = true, bool shades = false)
		{
			onConsole?.Invoke($"{nameof(SOLNOTECCrestronHome)}.{nameof(Link)} [{isLinked}]{Environment.NewLine}host[{host}] token[{(string.IsNullOrEmpty(token) ? string.Empty : "***")}] filter[{filter}] pollingSeconds[{pollingSeconds}] lights[{lights}] shades[{shades}]");

			try
			{
				UnLink();

				Rooms.Clear();

				// A blank host falls back to the loopback address. Any other host is only trimmed.
				ProcessorAddress = string.IsNullOrWhiteSpace(host) ? "127.0.0.1" : host.Trim();

				LastToken = (token?.Trim() ?? string.Empty);

				CapLights = lights;
				CapShades = shades;

				// A missing token is rejected before onBegin fires and before any request is made.
				if (LastToken == string.Empty)
				{
					onInvalidLogin?.Invoke();

					return false;
				}

				onBegin?.Invoke();

				if (!Connect()) { return false; }

				if (!CrestronHomeVersion()) { return false; }

				// Lights and shades are listed only for the capabilities that were requested. A
				// failed listing ends the link attempt.
				if (CapLights && !CrestronHomeLightsList(true)) { return false; }

				if (CapShades && !CrestronHomeShadesList(true)) { return false; }

				CrestronHomeRoomsList(filter);

				// The linked flag is set before the onAdd calls, so handlers already see isLinked
				// as true.
				setLinked(true);

				// Only rooms left displayed by the filter are announced, in name order.
				foreach (CrestronHomeRoom room in Rooms.Where(r => r.Display).OrderBy(r => r.Name))
				{ onAdd?.Invoke(room); }

				onEnd?.Invoke();

				// Polling starts last, after the initial state has been loaded.
				UpdatePolling(pollingSeconds);

				return true;
			}
			catch (Exception e)
			{
				onException?.Invoke($"{nameof(SOLNOTECCrestronHome)}.{nameof(Link)}", e);
			}

			return false;
		}

		/// <summary>
		/// Passes the console callback down to the HTTP client, the poller, and every room, light
		/// and shade that exists now.
		/// </summary>
		public void setConsole(Action<string> console)
		{
			console?.Invoke($"{nameof(SOLNOTECCrestronHome)}.{nameof(setConsole)}");

			onConsole = console;

			if (pHTTP != null) { pHTTP.onConsole = console; }

			if (pPolling != null) { pPolling.onConsole = console; }

			foreach (CrestronHomeRoom room in Rooms)
			{
				room.onConsole = console;

				foreach (CrestronHomeLight light in room.Lights)
				{ light.onConsole = console; }

				foreach (CrestronHomeShade shade in room.Shades)
				{ shade.onConsole = console; }
			}
		}

		/// <summary>
		/// Attempt to find processor that returns the required Crestron Home
		/// </summary>
		/// <returns></returns>
		private bool Connect()
		{
			onConsole?.Invoke($"{nameof(SOLNOTECCrestronHome)}.{nameof(Connect)} {ProcessorAddress}");

			// Plain http is tried before https. Each scheme gets a new client, because the old one
			// is disposed and replaced.
			string[] mTrySchemes = { "http", "https" };

			foreach (string scheme in mTrySchemes)
			{
				lock (HTTPThreadSafe)
				{
					pHTTP?.Dispose();
					pHTTP = new SOLNOTECHttp(false);
					pHTTP.onConsole = onConsole;
					pHTTP.onException = onException;
					pHTTP.RemoveCRLF = true;

					setBaseURL($"{scheme}{Uri.SchemeDelimiter}{ProcessorAddress}/VirtualControl");

					// If the client cannot link at this base URL, the next scheme is tried without
					// attempting a login.
					if (!pHTTP.Link(BaseURL, 10, "/Rooms"))
					{ continue; }
				}

				HttpStatusCode mStatus = CrestronHomeLogin();

				switch (mStatus)
				{
					case HttpStatusCode.OK:
						return true;
					// Credential-type failures stop the search at once, so an invalid token on
					// http never leads to a second login attempt over https.
					case HttpStatusCode.BadRequest:
					case HttpStatusCode.Unauthorized:
					case HttpStatusCode.Forbidden:
					case HttpStatusCode.InternalServerError:
					case (HttpStatusCode)511:
						onInvalidLogin?.Invoke();
						return false;
					// A missing response (BadGateway) or any other status counts as the wrong
					// endpoint, and the next scheme is tried. When both fail, onInvalidIP fires.
					case HttpStatusCode.BadGateway:
					default:
						continue;
				}
			}

			onInvalidIP?.Invoke();

			return false;
		}

		/// <summary>
		/// Logs in in two stages. The token goes in a header to get a session key, and that key
		/// then replaces the token header for all later requests on this client.
		/// </summary>
		private HttpStatusCode CrestronHomeLogin()
		{
			onConsole?.Invoke($"{nameof(SOLNOTECCrestronHome)}.{nameof(CrestronHomeLogin)} {BaseURL}");

			try
			{
				lock (HTTPThreadSafe)
				{
					if (pHTTP == null) { return HttpStatusCode.BadGateway; }

					// The old key is cleared first, so a failed login never leaves a stale key for
					// UnLink to log out.
					Authkey = null;

					pHTTP.ClearDefaultHeaders();
					pHTTP.AddDefaultHeader("Crestron-RestAPI-AuthToken", LastToken);

					CrestronHomeJSONLogin mResponse = pHTTP.getJSON<CrestronHomeJSONLogin>("/Authkey", 1);

					// A call that produced no response is treated as BadGateway, which Connect
					// reads as "try the next scheme".
					HttpStatusCode mStatus = pHTTP.Response?.StatusCode ?? HttpStatusCode.BadGateway;

					onConsole?.Invoke($"{nameof(SOLNOTECCrestronHome)}.{nameof(CrestronHomeLogin)}{Environment.NewLine}[{(int)mStatus}][{mResponse?.version}][{mResponse?.errorSource}][{mResponse?.errorMessage}]");

					if (mStatus != HttpStatusCode.OK) { return mStatus; }

					// An OK reply without a key is reported as Unauthorized, so it is handled like
					// a rejected token.
					if (string.IsNullOrEmpty(mResponse?.authkey)) { return HttpStatusCode.Unauthorized; }

					Authkey = mResponse.authkey;

					pHTTP.ClearDefaultHeaders();
					pHTTP.AddDefaultHeader("Crestron-RestAPI-AuthKey", Authkey);

				return HttpStatusCode.OK;
				}
			}
			catch (Exception e)
			{
				onException?.Invoke($"{nameof(SOLNOTECCrestronHome)}.{nameof(CrestronHomeLogin)}", e);
			}

			// Exceptions also map to BadGateway, so Connect moves on to the next scheme instead of
			// reporting a bad login.
			return HttpStatusCode.BadGateway;
		}

		/// <summary>
		/// Validates response and attempts to relogin if required
		/// </summary>
		private T postJSON<T>(Func<SOLNOTECHttp, T> http, string function)  where T : class
		{
			onConsole?.Invoke($"{nameof(SOLNOTECCrestronHome)}.{nameof(postJSON)} - {function}");

			for (int retry = 0; retry < 2; retry++)
			{
				T response;
				HttpStatusCode status;

				lock (HTTPThreadSafe)
				{
					if (pHTTP == null) { return default(T); }

					response = http(pHTTP);

					status = pHTTP.Response?.StatusCode ?? HttpStatusCode.BadGateway;
				}

				onConsole?.Invoke($"{nameof(SOLNOTECCrestronHome)}.{nameof(postJSON)} [{function}] [{(int)status}]");

				switch(status)
				{
					case HttpStatusCode.OK:
						return response;
					case HttpStatusCode.Unauthorized:
					case (HttpStatusCode)511:
						// Only the first Unauthorized or 511 triggers a relogin and a retry. A
						// second rejection, or a relogin that does not return OK, is reported as
						// an invalid login and returns null.
						if (retry > 0 || CrestronHomeLogin() != HttpStatusCode.OK)
						{
							onInvalidLogin?.Invoke();

							return default(T);
						}
						break;
					default:
						// Any other status, including a missing response, reads the error details
						// from the last response, reports them through onError, and returns null.
						string mErrorMsg = GetErrorJSON();
						onError?.Invoke($"function[{function}] status[{(int)status}]{Environment.NewLine}{mErrorMsg}");
						return default(T);
				}
			}

			return default(T);
		}

		/// <summary>
		/// Returns an empty string when there is no client, no parseable error body, or any
		/// exception. It never throws.
		/// </summary>
		private string GetErrorJSON()
		{
			try
			{
				CrestronHomeJSONError mJSON;

				lock (HTTPThreadSafe)
				{ mJSON = pHTTP?.getContentJSON<CrestronHomeJSONError>(); }

				return mJSON == null ? string.Empty : $"errorSource[{mJSON.errorSource}]{Environment.NewLine}errorMessage[{mJSON.errorMessage}]";
			}
			catch
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Updates the Display flag of rooms that are already listed; it adds no rooms. For
		/// example, a filter of " Garage, ,Pool " becomes ["Garage","Pool"], and a room named "Pool
		/// House" is hidden because its name contains "Pool", ignoring case.
		/// </summary>
		private void CrestronHomeRoomsList(string filter)
		{
			onConsole?.Invoke($"{nameof(SOLNOTECCrestronHome)}.{nameof(CrestronHomeRoomsList)} - {filter}");

			List<string> mFilters = (filter ?? string.Empty)
				.Split(',')
				.Select(f => f.Trim())
				.Where(f => f != string.Empty)
				.ToList();

			foreach (CrestronHomeRoom r in Rooms)
			{
				// A room is shown only if its ID is not 1001, its name is not "Whole House" in any
				// case, and its name contains none of the filter words.
				r.setDisplay(r.RoomID != cWholeHouse && !string.Equals(r.Name, "Whole House", StringComparison.OrdinalIgnoreCase) && !mFilters.Any(f => r.Name.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0));
			}
		}

		public CrestronHomeRoom getRoom(int id)
		{
			// Returns null when no room has this ID.
			return Rooms.Find(r => r.RoomID == id);
		}

		/// <summary>
		/// Each of these properties builds a new list sorted by name on every read, so changing the
		/// result does not change Rooms.
		/// </summary>
		public List<CrestronHomeRoom> RoomsWithLights { get { return Rooms.Where(r => r.Lights.Count > 0).OrderBy(r => r.Name).ToList(); } }
		public List<CrestronHomeRoom> RoomsWithShades { get { return Rooms.Where(r => r.Shades.Count > 0).OrderBy(r => r.Name).ToList(); } }
		public List<CrestronHomeRoom> RoomsShown { get { return Rooms.Where(r => r.Display).OrderBy(r => r.Name).ToList(); } }

		public CrestronHomeLight getLight(int id)
		{
			// Searches every room and returns the first light with a matching ID, or null if none
			// matches. getShade below works the same way for shades.
			return Rooms.SelectMany(r => r.Lights).FirstOrDefault(l => l.LightID == id);
		}

		public CrestronHomeShade getShade(int id)
		{
			return Rooms.SelectMany(r => r.Shades).FirstOrDefault(s => s.ShadeID == id);
		}

		/// <summary>
		/// Create polling task
		/// </summary>
		private void UpdatePolling(int pollingSeconds)
		{
			onConsole?.Invoke($"{nameof(SOLNOTECCrestronHome)}.{nameof(UpdatePolling)} - {pollingSeconds}");

			pPolling?.Dispose();

			pPolling = new SOLNOTECPolling()
			{
				onConsole = onConsole,
				onException = onException,
				onTimedout = pollingUpdate
			};

			// Any earlier poller is disposed first. A request of 10 seconds runs every 30, while a
			// request of 60 runs every 60.
			pPolling.Start(Math.Max(minPolling, pollingSeconds));
		}

		/// <summary>
		/// Updates states
		/// </summary>
		public void pollingUpdate()
		{
			onConsole?.Invoke($"{nameof(SOLNOTECCrestronHome)}.{nameof(pollingUpdate)} [{isLinked}]");

			if (!isLinked) { return; }

			bool mSuccess = true;

			// The &= operator evaluates both listings even when the light listing fails. If either
			// one fails, the poller is told the update failed.
			if (CapLights)
			{ mSuccess &= CrestronHomeLightsList(false); }

			if (CapShades)
			{ mSuccess &= CrestronHomeShadesList(false); }

			if (mSuccess)
			{ pPolling?.Succeeded(); }
			else
			{ pPolling?.Failed(); }
		}

		/// <summary>
		/// Validates response
		/// </summary>
		private void CrestronHomeErrorResponse(CrestronHomeJSONSetState result, string source)
		{
			onConsole?.Invoke($"{nameof(SOLNOTECCrestronHome)}.{nameof(CrestronHomeErrorResponse)} src[{source}] [{result?.status}][{result?.errorMessage}]");

			// Crestron response success
			if (result == null || string.Equals(result.status, "success", StringComparison.OrdinalIgnoreCase)) { return; }

			string mError = result.errorDevices == null ? string.Empty : string.Join(",", result.errorDevices);

			onError?.Invoke($"{source}{Environment.NewLine}[{result.status}] Message[{result.errorMessage}]{Environment.NewLine}ErrorDevices[{mError}]");
		}

		#region Room

		/// <summary>
		/// True if the room is not yet listed
		/// </summary>
		private bool CrestronHomeRoomNotListed(CrestronHomeJSONRoom room)
		{
			// Also true when no rooms are listed yet, since All returns true on an empty list.
			return Rooms.All(r => r.RoomID != room.id);
		}

		#endregion
	}

	/// <summary>
	/// Shape of an error body, parsed from the last response by GetErrorJSON.
	/// </summary>
	public class CrestronHomeJSONError
	{
		public CrestronHomeJSONError() { }

		private int _errorSource;
		private string _errorMessage;
		private string _version;

		public int errorSource { get { return _errorSource; } set { _errorSource = value; } }
		public string errorMessage { get { return _errorMessage; } set { _errorMessage = value; } }
		public string version { get { return _version; } set { _version = value; } }
	}

	public class CrestronHomeJSONLight
	{
		public CrestronHomeJSONLight() { }

		private int _id;
		private string _name;
		private string _type;
		private string _subType;
		private int _level;
		private string _connectionStatus;
		private int _roomId;

		public int id { get { return _id; } set { _id = value; } }
		public string name { get { return _name; } set { _name = value; } }
		public string type { get { return _type; } set { _type = value; } }
		public string subType { get { return _subType; } set { _subType = value; } }
		public int level { get { return _level; } set { _level = value; } }
		public string connectionStatus { get { return _connectionStatus; } set { _connectionStatus = value; } }
		public int roomId { get { return _roomId; } set { _roomId = value; } }
	}

	public class CrestronHomeJSONLights
	{
		public CrestronHomeJSONLights() { }

		private List<CrestronHomeJSONLight> _lights;
		private string _version;

		public List<CrestronHomeJSONLight> lights { get { return _lights; } set { _lights = value; } }
		public string version { get { return _version; } set { _version = value; } }
	}

	/// <summary>
	/// Reply to the /Authkey request. An empty authkey with an OK status is treated as
	/// Unauthorized.
	/// </summary>
	public class CrestronHomeJSONLogin
	{
		public CrestronHomeJSONLogin() { }

		private string _authkey;
		private string _version;
		private int _errorSource;
		private string _errorMessage;

		public string authkey { get { return _authkey; } set { _authkey = value; } }
		public string version { get { return _version; } set { _version = value; } }
		public int errorSource { get { return _errorSource; } set { _errorSource = value; } }
		public string errorMessage { get { return _errorMessage; } set { _errorMessage = value; } }
	}

	public class CrestronHomeJSONLogout
	{
		public CrestronHomeJSONLogout() { }

		private bool _status;
		private string _version;

		public bool status { get { return _status; } set { _status = value; } }
		public string version { get { return _version; } set { _version = value; } }
	}

	public class CrestronHomeJSONRoom
	{
		public CrestronHomeJSONRoom() { }

		private int _id;
		private string _name;

		public int id { get { return _id; } set { _id = value; } }
		public string name { get { return _name; } set { _name = value; } }
	}

	public class CrestronHomeJSONRooms
	{
		public CrestronHomeJSONRooms() { }

		private List<CrestronHomeJSONRoom> _rooms;
		private string _version;

		public List<CrestronHomeJSONRoom> rooms { get { return _rooms; } set { _rooms = value; } }
		public string version { get { return _version; } set { _version = value; } }
	}

	/// <summary>
	/// Target level and time for one light.
	/// </summary>
	public class CrestronHomeJSONSetLight
	{
		public CrestronHomeJSONSetLight() {}

		private int _id;
		private int _level;
		private int _time;

		public int id { get { return _id; } set { _id = value; } }
		public int level { get { return _level; } set { _level = value; } }
		public int time { get { return _time; } set { _time = value; } }
	}

	public class CrestronHomeJSONSetLights
	{
		public CrestronHomeJSONSetLights() { }

		private List<CrestronHomeJSONSetLight> _lights = new List<CrestronHomeJSONSetLight>();

		public List<CrestronHomeJSONSetLight> lights { get { return _lights; } set { _lights = value; } }
	}

	public class CrestronHomeJSONSetShade
	{
		public CrestronHomeJSONSetShade() { }

		private int _id;
		private int _position;

		public int id { get { return _id; } set { _id = value; } }
		public int position { get { return _position; } set { _position = value; } }
	}

	public class CrestronHomeJSONSetShades
	{
		public CrestronHomeJSONSetShades() { }

		private List<CrestronHomeJSONSetShade> _shades = new List<CrestronHomeJSONSetShade>();

		public List<CrestronHomeJSONSetShade> shades { get { return _shades; } set { _shades = value; } }
	}

	/// <summary>
	/// Reply to a state change, checked by CrestronHomeErrorResponse. A null errorDevices list is
	/// reported as an empty device list.
	/// </summary>
	public class CrestronHomeJSONSetState
	{
		public CrestronHomeJSONSetState() { }

		private string _status;
		private string _errorMessage;
		private List<int> _errorDevices;
		private string _version;

		public string status { get { return _status; } set { _status = value; } }
		public string errorMessage { get { return _errorMessage; } set { _errorMessage = value; } }
		public List<int> errorDevices { get { return _errorDevices; } set { _errorDevices = value; } }
		public string version { get { return _version; } set { _version = value; } }
	}

	public class CrestronHomeJSONShade
	{
		public CrestronHomeJSONShade() { }

		private int _id;
		private string _name;
		private string _subType;
		private int _position;
		private string _connectionStatus;
		private int _roomId;

		public int id { get { return _id; } set { _id = value; } }
		public string name { get { return _name; } set { _name = value; } }
		public string subType { get { return _subType; } set { _subType = value; } }
		public int position { get { return _position; } set { _position = value; } }
		public string connectionStatus { get { return _connectionStatus; } set { _connectionStatus = value; } }
		public int roomId { get { return _roomId; } set { _roomId = value; } }
	}

	public class CrestronHomeJSONShades
	{
		public CrestronHomeJSONShades() { }

		private List<CrestronHomeJSONShade> _shades;
		private string _version;

		public List<CrestronHomeJSONShade> shades { get { return _shades; } set { _shades = value; } }
		public string version { get { return _version; } set { _version = value; } }
	}
}
