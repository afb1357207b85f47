/*
 * Starts the Processor from the stubs folder on a free loopback port with the home.json in the
 * test output folder, links a SOLNOTECCrestronHome to it, and checks both the driver's picture of
 * rooms, lights and shades and the processor's own records after driver commands. The constructor
 * points every driver callback at the calls list, so tests can compare the exact order in which
 * callbacks fire. The asserts read processor.Home right after each command returns, so they count
 * on a command's request finishing before the call comes back. Dispose disposes the driver first
 * because disposing it logs out, and that needs the processor still listening.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using CrestronHomeProcessor;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class CrestronHomeTests : IDisposable
    {
        const string Token = "secret";

        /// <summary>
        /// FreePort lets the OS choose an unused loopback port by binding port 0, reads the number
        /// and releases it so the Processor can bind it.
        /// </summary>
        readonly int port = FreePort();
        readonly Processor processor;
        readonly SOLNOTECCrestronHome home = new SOLNOTECCrestronHome();
        readonly List<string> calls = new List<string>();

        public CrestronHomeTests()
        {
            // xUnit builds a new instance for each test, so each test gets its own Processor and
            // Home, and edits that one test makes to the home don't reach another.
            processor = new Processor(port, Token, Path.Combine(AppContext.BaseDirectory, "home.json"));
            processor.Start();

            home.onInvalidLogin = () => calls.Add("onInvalidLogin");
            home.onInvalidIP = () => calls.Add("onInvalidIP");
            home.onBegin = () => calls.Add("onBegin");
            home.onAdd = room => calls.Add("onAdd " + room.Name);
            home.onEnd = () => calls.Add("onEnd");
            home.onError = error => calls.Add("onError " + error);
        }

        public void Dispose()
        {
            home.Dispose();
            processor.Dispose();
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        bool Link(string filter = "", string token = Token) => home.Link("127.0.0.1:" + port, token, filter, 30, true, true);

        // the processor's own record of a device
        JToken Device(string list, int id) => processor.Home[list][list].First(d => (int)d["id"] == id);

        /// <summary>
        /// First throws when the processor holds no light with that id, so a removed device can't
        /// be read back this way.
        /// </summary>
        int Level(int light) => (int)Device("lights", light)["level"];

        int Position(int shade) => (int)Device("shades", shade)["position"];

        [Fact]
        public void LinkFillsTheRoomsAndAnnouncesTheShownOnesByName()
        {
            // The filter has padding, a blank entry and odd casing; the test expects "pOOL" to
            // hide "Pool House" and the blank entry to hide nothing more.
            Assert.True(Link(" Garage, ,pOOL"));

            Assert.True(home.isLinked);
            // Only rooms left shown get an onAdd, between exactly one onBegin and one onEnd.
            Assert.Equal(new[] { "onBegin", "onAdd Bedroom", "onAdd Kitchen", "onAdd Living Room", "onEnd" }, calls);
            // 1001 is the whole house; the filter hides "Pool House"
            Assert.False(home.getRoom(1001).Display);
            Assert.False(home.getRoom(3).Display);
            Assert.Equal(new[] { "Bedroom", "Kitchen", "Living Room" }, home.RoomsShown.Select(r => r.Name));
            // RoomsShown drops hidden rooms, but RoomsWithLights and RoomsWithShades still list
            // Pool House and Whole House.
            Assert.Equal(new[] { "Kitchen", "Living Room", "Pool House", "Whole House" }, home.RoomsWithLights.Select(r => r.Name));
            Assert.Equal(new[] { "Bedroom", "Living Room" }, home.RoomsWithShades.Select(r => r.Name));

            Assert.Equal(new[] { 11, 12 }, home.getRoom(1).Lights.Select(l => l.LightID));
            Assert.True(home.getLight(11).isDimmer);
            Assert.False(home.getLight(12).isDimmer);
            Assert.True(home.getLight(12).isOn);
            Assert.False(home.getLight(22).isAvailable);
            // Positions are kept on the raw 0 to 65535 scale the processor uses, not as
            // percentages.
            Assert.Equal(65535, home.getShade(23).Position);
            Assert.True(home.getShade(23).isDrape);

            // a shade joins the room of its lights; a room of shades alone is a shade room
            Assert.Contains(home.getShade(23), home.getRoom(2).Shades);
            Assert.False(home.getRoom(2).isShadeRoom);
            Assert.True(home.getRoom(4).isShadeRoom);
            // An unknown id gives null, not an exception.
            Assert.Null(home.getLight(99));
        }

        [Fact]
        public void LinkFailsOnAnEmptyTokenAWrongTokenOrNothingListening()
        {
            // A token of spaces only produces onInvalidLogin with no onBegin, so the driver
            // rejects it before contacting the processor.
            Assert.False(Link(token: " "));
            Assert.Equal(new[] { "onInvalidLogin" }, calls);

            calls.Clear();
            // A wrong token reaches the processor, which answers 401, so onBegin comes before
            // onInvalidLogin.
            Assert.False(Link(token: "wrong"));
            Assert.Equal(new[] { "onBegin", "onInvalidLogin" }, calls);

            calls.Clear();
            // This uses the two-argument Link on a port that nothing listens on, which must end in
            // onInvalidIP and leave the driver unlinked.
            Assert.False(home.Link("127.0.0.1:" + FreePort(), Token));
            Assert.Equal(new[] { "onBegin", "onInvalidIP" }, calls);
            Assert.False(home.isLinked);
        }

        [Fact]
        public void LightCommandsReachTheProcessor()
        {
            Link();
            CrestronHomeLight light = home.getLight(11);

            light.setOn();
            Assert.Equal(65535, Level(11));

            // A raw level is passed through unchanged: 1234 sent is 1234 stored.
            light.setLevel(1234);
            Assert.Equal(1234, Level(11));

            light.setOff();
            Assert.Equal(0, Level(11));
        }

        [Fact]
        public void ShadeCommandsReachTheProcessor()
        {
            Link();
            CrestronHomeShade shade = home.getShade(41);

            shade.setOn();
            Assert.Equal(65535, Position(41));

            shade.setPosition(20000);
            Assert.Equal(20000, Position(41));

            shade.setOff();
            Assert.Equal(0, Position(41));
        }

        [Fact]
        public void RoomCommandsSwitchItsLightsOrMoveItsShades()
        {
            Link();

            // A room's on and off set every one of its lights, here 11 and 12, to 65535 or 0.
            home.getRoom(1).setOn();
            Assert.Equal(new[] { 65535, 65535 }, new[] { Level(11), Level(12) });
            home.getRoom(1).setOff();
            Assert.Equal(new[] { 0, 0 }, new[] { Level(11), Level(12) });

            // in a shade room on and off open and close
            home.getRoom(4).setOn();
            Assert.Equal(65535, Position(41));
            home.getRoom(4).setOff();
            Assert.Equal(0, Position(41));

            // a light room's shades move apart from its lights
            home.getRoom(2).closeShades();
            Assert.Equal(0, Position(23));
            // Light 21 must keep its level of 32767 while the shade in its room closes.
            Assert.Equal(32767, Level(21));
            home.getRoom(2).openShades();
            Assert.Equal(65535, Position(23));
        }

        [Fact]
        public void PollingStoresTheStateOfTheKnownDevicesAndTheirRooms()
        {
            Link();
            // These edits change the processor's records behind the driver's back, so only
            // pollingUpdate can bring them into the driver.
            Device("lights", 21)["level"] = 0;
            Device("lights", 12)["connectionStatus"] = "offline";
            Device("shades", 41)["position"] = 100;
            ((JArray)processor.Home["lights"]["lights"]).Add(new JObject { ["id"] = 13, ["name"] = "New", ["subType"] = "Dimmer", ["level"] = 5, ["connectionStatus"] = "online", ["roomId"] = 1 });

            home.pollingUpdate();

            Assert.Equal(0, home.getLight(21).Level);
            Assert.False(home.getLight(21).isOn);
            // With light 21 at 0, room 2 reads off even though its shade 23 stays at 65535, so a
            // light room's on state follows its lights.
            Assert.False(home.getRoom(2).isOn);
            Assert.False(home.getLight(12).isAvailable);
            Assert.Equal(100, home.getShade(41).Position);
            // A position of 100 out of 65535 already counts as on, and shade room 4 follows its
            // shade.
            Assert.True(home.getShade(41).isOn);
            Assert.True(home.getRoom(4).isOn);
            // polling adds no devices
            Assert.Null(home.getLight(13));
        }

        [Fact]
        public async Task ARejectedKeyLogsInOnceMoreAndAFailedSetStateReachesOnError()
        {
            Link();

            // another login makes the driver's key stale
            using (var other = new HttpClient())
            {
                // The processor accepts only the newest auth key, so this second login makes the
                // driver's next request fail with 401. The test expects setOn still to land, with
                // no onInvalidLogin, so the driver must log in again and repeat the request.
                other.DefaultRequestHeaders.Add("Crestron-RestAPI-AuthToken", Token);
                (await other.GetAsync($"http://127.0.0.1:{port}/VirtualControl/Authkey")).EnsureSuccessStatusCode();
            }

            home.getLight(11).setOn();
            Assert.Equal(65535, Level(11));
            Assert.DoesNotContain("onInvalidLogin", calls);

            ((JArray)processor.Home["lights"]["lights"]).Remove(Device("lights", 11));
            // The processor answers "failure" with errorDevices [11]. The driver must report this
            // through onError with text that starts with setLights and names ErrorDevices[11].
            home.getLight(11).setOff();
            Assert.Contains(calls, c => c.StartsWith("onError setLights") && c.Contains("ErrorDevices[11]"));
        }

        [Fact]
        public void UnLinkAndDisposeLogOut()
        {
            Link();
            home.UnLink();
            Assert.False(home.isLinked);
            Assert.Null(processor.AuthKey);

            Link();
            home.Dispose();
            Assert.False(home.isLinked);
            Assert.Null(processor.AuthKey);
        }
    }
}
