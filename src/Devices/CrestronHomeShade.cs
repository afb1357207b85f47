using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// CrestronHomeShade class.
    /// </summary>
    public class CrestronHomeShade : SOLNOTECRelayDevice
    {
        /// <summary>
        /// Full-scale position taken as open. setOff and closeShades send 0 as closed.
        /// </summary>
        public const int cOpen = 65535;

        /// <summary>
        /// All movement goes through the shared home instance, one shade per batch here.
        /// </summary>
        private readonly SOLNOTECCrestronHome home;
        private int shadeId;
        private int roomId;
        private int pos;
        private bool drape;

        /// <summary>
        /// CrestronHomeShade class constructor.
        /// <para/>
        /// Accepts a SOLNOTECCrestronHome class parameter.
        /// </summary>
        /// <param name="home"></param>
        public CrestronHomeShade(SOLNOTECCrestronHome home)
        {
            this.home = home;
        }

        /// <summary>
        /// ShadeID property
        /// </summary>
        public int ShadeID { get { return shadeId; } }

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Sets the shade ID.
        /// </summary>
        /// <param name="value"></param>
        internal void setShadeID(int value)
        {
            shadeId = value;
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
        /// Position property
        /// </summary>
        public int Position { get { return pos; } }

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Stores the reported position.
        /// </summary>
        /// <param name="value"></param>
        internal void updatePosition(int value)
        {
            // This only stores what the device reported. Commands never write pos directly.
            pos = value;
        }

        /// <summary>
        /// isDrape property
        /// </summary>
        public bool isDrape { get { return drape; } }

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Sets whether the shade is a drape.
        /// </summary>
        /// <param name="value"></param>
        internal void setDrape(bool value)
        {
            drape = value;
        }

        /// <summary>
        /// Opens the shade.
        /// </summary>
        public override void setOn()
        {
            onConsole?.Invoke("CrestronHomeShade.setOn(" + Name + ")");

            // Position is not updated here. It changes only when updatePosition stores the
            // position the device reports.
            home.setShades(new CrestronHomeShade[] { this }, cOpen);
        }

        /// <summary>
        /// Closed the shade.
        /// </summary>
        public override void setOff()
        {
            onConsole?.Invoke("CrestronHomeShade.setOff(" + Name + ")");

            home.setShades(new CrestronHomeShade[] { this }, 0);
        }

        /// <summary>
        /// Sets the shade to a specified position.
        /// </summary>
        /// <param name="position"></param>
        public void setPosition(int position)
        {
            onConsole?.Invoke(String.Format("CrestronHomeShade.setPosition({0},{1})", Name, position));

            // The position is passed without clamping to the 0..cOpen range.
            home.setShades(new CrestronHomeShade[] { this }, position);
        }

        /// <summary>
        /// Returns a string representation of this instance.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The trailing space in "NO " keeps the column the same width as "YES".
            return String.Format("id = {0} name = {1} position = {2} drape = {3}", ShadeID, Name, Position,
                isDrape ? "YES" : "NO ");
        }
    }
}
