using System;

using System.Linq;
using System.Collections.Generic;

using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// CrestronHomeRoom class.
    /// </summary>
    public class CrestronHomeRoom : SOLNOTECRelayDevice
    {
        private readonly SOLNOTECCrestronHome home;
        private int roomId;
        /// <summary>
        /// A new room is displayed until setDisplay says otherwise.
        /// </summary>
        private bool display = true;
        private bool shadeRoom;
        /// <summary>
        /// These lists are exposed directly through Lights and Shades, so callers add members to
        /// them and no copy is made.
        /// </summary>
        private readonly List<CrestronHomeLight> lights = new List<CrestronHomeLight>();
        private readonly List<CrestronHomeShade> shades = new List<CrestronHomeShade>();

        /// <summary>
        /// CrestronHomeRoom class constructor.
        /// <para/> Accepts a SOLNOTECCrestonHome class as a parameter.
        /// </summary>
        /// <param name="home"></param>
        public CrestronHomeRoom(SOLNOTECCrestronHome home)
        {
            this.home = home;
        }

        /// <summary>
        /// RoomID property
        /// </summary>
        public int RoomID { get { return roomId; } }

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Sets the room ID.
        /// </summary>
        /// <param name="value"></param>
        internal void setRoomID(int value)
        {
            roomId = value;
        }

        /// <summary>
        /// Display property
        /// </summary>
        public bool Display { get { return display; } }

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Sets whether the room is displayed.
        /// </summary>
        /// <param name="value"></param>
        internal void setDisplay(bool value)
        {
            display = value;
        }

        /// <summary>
        /// isShadeRoom property
        /// </summary>
        public bool isShadeRoom { get { return shadeRoom; } }

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Sets whether the room controls shades.
        /// </summary>
        /// <param name="value"></param>
        internal void setShadeRoom(bool value)
        {
            shadeRoom = value;
        }

        /// <summary>
        /// Lights property
        /// </summary>
        public List<CrestronHomeLight> Lights { get { return lights; } }

        /// <summary>
        /// Shades property
        /// </summary>
        public List<CrestronHomeShade> Shades { get { return shades; } }

        /// <summary>
        /// hasLights property
        /// </summary>
        public bool hasLights { get { return Lights.Count > 0; } }

        /// <summary>
        /// hasShades property
        /// </summary>
        public bool hasShades { get { return Shades.Count > 0; } }

        /// <summary>
        /// anyOn property
        /// </summary>
        public bool anyOn { get { return Lights.Any(x => x.isOn == true); } }

        /// <summary>
        /// anyOpen property
        /// </summary>
        public bool anyOpen { get { return Shades.Any(x => x.isOn == true); } }

        /// <summary>
        /// SortedLights property
        /// </summary>
        public List<CrestronHomeLight> SortedLights { get { return Lights.OrderBy(x => x.Name).ToList(); } }

        /// <summary>
        /// SortedShades property
        /// </summary>
        public List<CrestronHomeShade> SortedShades { get { return Shades.OrderBy(x => x.Name).ToList(); } }

        /// <summary>
        /// Turns on the room's lights.
        /// </summary>
        public override void setOn()
        {
            onConsole?.Invoke(String.Format("CrestronHomeRoom.setOn({0},{1})", Name, isShadeRoom));

            // In a shade room, "on" means open and "off" means closed, and its lights are left
            // alone.
            if (isShadeRoom)
            {
                openShades();
            }
            else
            {
                // The room's whole list is sent as one batch. An empty list still reaches
                // setLights.
                home.setLights(Lights, CrestronHomeLight.cFull, 0);
            }
        }

        /// <summary>
        /// Turns off the room's lights.
        /// </summary>
        public override void setOff()
        {
            onConsole?.Invoke(String.Format("CrestronHomeRoom.setOff({0},{1})", Name, isShadeRoom));

            if (isShadeRoom)
            {
                closeShades();
            }
            else
            {
                // This mirrors setOn, with level 0 as off for every light in the room.
                home.setLights(Lights, 0, 0);
            }
        }

        /// <summary>
        /// Opens the shades.
        /// </summary>
        public void openShades()
        {
            onConsole?.Invoke("CrestronHomeRoom.openShades(" + Name + ")");

            // Open is full scale (cOpen) and close is 0, the same as the single-shade commands.
            home.setShades(Shades, CrestronHomeShade.cOpen);
        }

        /// <summary>
        /// Closes the shades.
        /// </summary>
        public void closeShades()
        {
            onConsole?.Invoke("CrestronHomeRoom.closeShades(" + Name + ")");

            home.setShades(Shades, 0);
        }

        /// <summary>
        /// Updates the state flags of the instance.
        /// </summary>
        internal void update()
        {
            // Only the children that match the room type feed its state. A shade room ignores its
            // lights and a light room ignores its shades.
            if (isShadeRoom)
            {
                // The room is on if any one shade is open.
                isOn = anyOpen;
                // An empty room counts as available, so a room with no shades is never shown as
                // offline. With members, one available shade is enough.
                isAvailable = Shades.Count == 0 || Shades.Any(x => x.isAvailable);
            }
            else
            {
                isOn = anyOn;
                // For lights the same rule applies: no lights, or at least one available light,
                // means available.
                isAvailable = Lights.Count == 0 || Lights.Any(x => x.isAvailable);
            }
        }

        /// <summary>
        /// Returns a string representation of this instance.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // "visible" shows the Display flag, and the counts show list sizes whatever the room
            // type is.
            return String.Format("id = {0} name = {1} visible = {2} lights = {3} shades = {4}", RoomID, Name, Display,
                Lights.Count, Shades.Count);
        }
    }
}
