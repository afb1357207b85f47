using System;

using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// CrestronHomeLight class.
    /// </summary>
    public class CrestronHomeLight : SOLNOTECRelayDevice
    {
        /// <summary>
        /// Full-scale value used as the "on" level; setOff sends 0, so levels run from 0 to 65535.
        /// </summary>
        public const int cFull = 65535;

        /// <summary>
        /// Every command goes through this shared home instance, which batches lights by array.
        /// </summary>
        private readonly SOLNOTECCrestronHome home;
        private int lightId;
        private int roomId;
        private int level;
        private bool isDim;

        /// <summary>
        /// CrestronHomeLight class constructor.
        /// <para/>
        ///  Accepts a SOLNOTECCrestonHome class as a parameter.
        /// </summary>
        /// <param name="home"></param>
        public CrestronHomeLight(SOLNOTECCrestronHome home)
        {
            this.home = home;
        }

        /// <summary>
        /// LightID property
        /// </summary>
        public int LightID { get { return lightId; } }

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Sets the light ID.
        /// </summary>
        /// <param name="value"></param>
        internal void setLightID(int value)
        {
            lightId = value;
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
        /// Level property
        /// </summary>
        public int Level { get { return level; } }

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Stores the reported level.
        /// </summary>
        /// <param name="value"></param>
        internal void updateLevel(int value)
        {
            level = value;
        }

        /// <summary>
        /// isDimmer property
        /// </summary>
        public bool isDimmer { get { return isDim; } }

        /// <summary>
        /// INTERNAL METHOD.
        /// <para/> Sets whether the light is a dimmer.
        /// </summary>
        /// <param name="value"></param>
        internal void setDimmer(bool value)
        {
            isDim = value;
        }

        /// <summary>
        /// Turns the light on.
        /// </summary>
        public override void setOn()
        {
            // The log line is written before the command, so it appears even when setLights fails.
            onConsole?.Invoke("CrestronHomeLight.setOn(" + Name + ")");

            // This is a one-element batch through the same call that rooms use for many lights.
            // The trailing 0 is passed unchanged by every caller here.
            home.setLights(new CrestronHomeLight[] { this }, cFull, 0);
        }

        /// <summary>
        /// Turns the light off.
        /// </summary>
        public override void setOff()
        {
            onConsole?.Invoke("CrestronHomeLight.setOff(" + Name + ")");

            home.setLights(new CrestronHomeLight[] { this }, 0, 0);
        }

        /// <summary>
        /// Sets a light to a specified level.
        /// </summary>
        /// <param name="level"></param>
        public void setLevel(int level)
        {
            // The level is logged and forwarded as given. Nothing here clamps it to the 0..cFull
            // range.
            onConsole?.Invoke(String.Format("CrestronHomeLight.setLevel({0},{1})", Name, level));

            // The Level property is not changed here. It only changes when updateLevel stores a
            // reported value.
            home.setLights(new CrestronHomeLight[] { this }, level, 0);
        }

        /// <summary>
        /// Returns a string representation of this instance.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // "NO " has a trailing space so both answers are three characters wide and the columns
            // line up.
            return String.Format("id = {0} name = {1} level = {2} dimmer = {3}", LightID, Name, Level,
                isDimmer ? "YES" : "NO ");
        }
    }
}
