using System;
using System.Collections.Generic;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
	public partial class SOLNOTECCrestronHome
	{
		/// <summary>
		/// The processor's rooms, as /Rooms listed them; new rooms take their names from here.
		/// </summary>
		private List<CrestronHomeJSONRoom> JSONRooms = new List<CrestronHomeJSONRoom>();

		/// <summary>
		/// Reads the processor's rooms, and so its version
		/// </summary>
		private bool CrestronHomeVersion()
		{
			onConsole?.Invoke($"{nameof(SOLNOTECCrestronHome)}.{nameof(CrestronHomeVersion)}");

			CrestronHomeJSONRooms mResponse = postJSON(http => http.getJSON<CrestronHomeJSONRooms>("/Rooms", 1), nameof(CrestronHomeVersion));

			if (mResponse?.rooms == null) { return false; }

			onConsole?.Invoke($"{nameof(SOLNOTECCrestronHome)}.{nameof(CrestronHomeVersion)} version[{mResponse.version}] rooms[{mResponse.rooms.Count}]");

			JSONRooms = mResponse.rooms;

			return true;
		}

		/// <summary>
		/// Reads the lights. With create, the new lights and their rooms are added; otherwise only the
		/// known lights are updated.
		/// </summary>
		private bool CrestronHomeLightsList(bool create)
		{
			onConsole?.Invoke($"{nameof(SOLNOTECCrestronHome)}.{nameof(CrestronHomeLightsList)} [{create}]");

			CrestronHomeJSONLights mResponse = postJSON(http => http.getJSON<CrestronHomeJSONLights>("/Lights", 1), nameof(CrestronHomeLightsList));

			if (mResponse?.lights == null) { return false; }

			foreach (CrestronHomeJSONLight jsonLight in mResponse.lights)
			{
				CrestronHomeLight light = getLight(jsonLight.id);

				if (light == null && create)
				{
					light = new CrestronHomeLight(this) { Name = jsonLight.name, onConsole = onConsole };
					light.setLightID(jsonLight.id);
					light.setRoomID(jsonLight.roomId);
					light.setDimmer(jsonLight.subType == "Dimmer");

					CrestronHomeRoomAdd(jsonLight.roomId, false).Lights.Add(light);
				}

				if (light == null) { continue; }

				light.updateLevel(jsonLight.level);
				light.isOn = jsonLight.level > 0;
				light.isAvailable = jsonLight.connectionStatus == "online";
			}

			foreach (CrestronHomeRoom room in Rooms) { room.update(); }

			return true;
		}

		/// <summary>
		/// Reads the shades. With create, the new shades and their rooms are added; otherwise only the
		/// known shades are updated.
		/// </summary>
		private bool CrestronHomeShadesList(bool create)
		{
			onConsole?.Invoke($"{nameof(SOLNOTECCrestronHome)}.{nameof(CrestronHomeShadesList)} [{create}]");

			CrestronHomeJSONShades mResponse = postJSON(http => http.getJSON<CrestronHomeJSONShades>("/Shades", 1), nameof(CrestronHomeShadesList));

			if (mResponse?.shades == null) { return false; }

			foreach (CrestronHomeJSONShade jsonShade in mResponse.shades)
			{
				CrestronHomeShade shade = getShade(jsonShade.id);

				if (shade == null && create)
				{
					shade = new CrestronHomeShade(this) { Name = jsonShade.name, onConsole = onConsole };
					shade.setShadeID(jsonShade.id);
					shade.setRoomID(jsonShade.roomId);
					shade.setDrape(jsonShade.subType == "Drape");

					// A shade joins the room of the lights when there is one.
					CrestronHomeRoomAdd(jsonShade.roomId, true).Shades.Add(shade);
				}

				if (shade == null) { continue; }

				shade.updatePosition(jsonShade.position);
				shade.isOn = jsonShade.position > 0;
				shade.isAvailable = jsonShade.connectionStatus == "online";
			}

			foreach (CrestronHomeRoom room in Rooms) { room.update(); }

			return true;
		}

		/// <summary>
		/// The room of this id, added and named from /Rooms when it isn't listed yet. A room first
		/// made for shades is a shade room.
		/// </summary>
		private CrestronHomeRoom CrestronHomeRoomAdd(int roomId, bool shadeRoom)
		{
			CrestronHomeJSONRoom jsonRoom = JSONRooms.Find(r => r.id == roomId) ?? new CrestronHomeJSONRoom() { id = roomId, name = string.Empty };

			if (CrestronHomeRoomNotListed(jsonRoom))
			{
				CrestronHomeRoom room = new CrestronHomeRoom(this) { Name = jsonRoom.name, onConsole = onConsole };
				room.setRoomID(roomId);
				room.setShadeRoom(shadeRoom);

				Rooms.Add(room);
			}

			return getRoom(roomId);
		}

		/// <summary>
		/// Sets the lights to a level, over 'time'
		/// </summary>
		public void setLights(IEnumerable<CrestronHomeLight> lights, int level, int time)
		{
			onConsole?.Invoke($"{nameof(SOLNOTECCrestronHome)}.{nameof(setLights)} level[{level}] time[{time}]");

			CrestronHomeJSONSetLights mRequest = new CrestronHomeJSONSetLights();

			foreach (CrestronHomeLight light in lights)
			{ mRequest.lights.Add(new CrestronHomeJSONSetLight() { id = light.LightID, level = level, time = time }); }

			CrestronHomeErrorResponse(postJSON(http => http.postJSON<CrestronHomeJSONSetState>("/Lights/SetState", mRequest, 1), nameof(setLights)), nameof(setLights));
		}

		/// <summary>
		/// Moves the shades to a position
		/// </summary>
		public void setShades(IEnumerable<CrestronHomeShade> shades, int position)
		{
			onConsole?.Invoke($"{nameof(SOLNOTECCrestronHome)}.{nameof(setShades)} position[{position}]");

			CrestronHomeJSONSetShades mRequest = new CrestronHomeJSONSetShades();

			foreach (CrestronHomeShade shade in shades)
			{ mRequest.shades.Add(new CrestronHomeJSONSetShade() { id = shade.ShadeID, position = position }); }

			CrestronHomeErrorResponse(postJSON(http => http.postJSON<CrestronHomeJSONSetState>("/Shades/SetState", mRequest, 1), nameof(setShades)), nameof(setShades));
		}
	}
}
