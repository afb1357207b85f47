// The host's part for the Crestron Home driver: link, show the rooms, then take commands from
// standard input. Usage: dotnet run --project example -- HOST[:PORT] TOKEN [FILTER]
using System;
using SOLNOTEC.Devices;

public static class Program
{
    public static int Main(string[] args)
    {
        // The exit codes are 2 for bad usage, 1 when Link fails and 0 after a normal end.
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: example HOST[:PORT] TOKEN [FILTER]");
            return 2;
        }

        using (var home = new SOLNOTECCrestronHome())
        {
            // The callbacks are set before Link, so that they are in place while linking runs.
            home.onError = error => Console.WriteLine("onError: " + error);
            home.onException = (where, e) => Console.WriteLine($"onException: {where}: {e.Message}");
            home.onInvalidLogin = () => Console.WriteLine("onInvalidLogin");
            home.onInvalidIP = () => Console.WriteLine("onInvalidIP");
            home.onBegin = () => Console.WriteLine("onBegin");
            home.onAdd = room => Console.WriteLine("onAdd: " + room.Name);
            home.onEnd = () => Console.WriteLine("onEnd");

            // A missing FILTER argument is passed as an empty string.
            if (!home.Link(args[0], args[1], args.Length > 2 ? args[2] : "", SOLNOTECCrestronHome.minPolling, true, true))
            {
                Console.WriteLine("not linked");
                return 1;
            }

            list(home);

            string line;

            // ReadLine returns null at the end of input, which ends the loop just as quit does.
            while ((line = Console.ReadLine()) != null)
            {
                // Empty entries are removed, so repeated spaces make no empty words and a blank
                // line gives zero words, which is skipped.
                string[] word = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);

                if (word.Length == 0) continue;
                if (word[0] == "quit") break;

                // The id and the action are read only when there are at least three words;
                // otherwise id is 0 and what is empty. "light 5 40" gives id 5 and what "40",
                // while "light 5" or "light x 40" gives id 0.
                int id = word.Length > 2 && int.TryParse(word[1], out int number) ? number : 0;
                string what = word.Length > 2 ? word[2] : "";

                switch (word[0])
                {
                    case "list":
                        list(home);
                        break;
                    case "poll":
                        home.pollingUpdate();
                        list(home);
                        break;
                    // When the guard fails because there is no room with that id, the switch falls
                    // to default and prints the usage.
                    case "room" when home.getRoom(id) != null:
                        CrestronHomeRoom room = home.getRoom(id);
                        // Any other action word leaves the room unchanged, with no message.
                        if (what == "on") room.setOn();
                        else if (what == "off") room.setOff();
                        else if (what == "open") room.openShades();
                        else if (what == "close") room.closeShades();
                        break;
                    case "light" when home.getLight(id) != null:
                        CrestronHomeLight light = home.getLight(id);
                        if (what == "on") light.setOn();
                        else if (what == "off") light.setOff();
                        else if (int.TryParse(what, out int level)) light.setLevel(level);
                        break;
                    case "shade" when home.getShade(id) != null:
                        CrestronHomeShade shade = home.getShade(id);
                        // For shades, open maps to setOn and close maps to setOff.
                        if (what == "open") shade.setOn();
                        else if (what == "close") shade.setOff();
                        else if (int.TryParse(what, out int position)) shade.setPosition(position);
                        break;
                    default:
                        Console.WriteLine("list | room ID on|off|open|close | light ID on|off|LEVEL | shade ID open|close|POSITION | poll | quit");
                        break;
                }
            }
        }

        // This line is reached after quit or at the end of input, once the using block has
        // disposed home.
        return 0;
    }

    /// <summary>
    /// Prints each shown room, then its lights and shades indented beneath it. Each name comes from
    /// the object's ToString.
    /// </summary>
    private static void list(SOLNOTECCrestronHome home)
    {
        foreach (CrestronHomeRoom room in home.RoomsShown)
        {
            Console.WriteLine($"{room} on = {room.isOn} available = {room.isAvailable}");

            foreach (CrestronHomeLight light in room.SortedLights)
                Console.WriteLine($"  light {light} on = {light.isOn} available = {light.isAvailable}");

            // A shade's isOn is printed under the label open.
            foreach (CrestronHomeShade shade in room.SortedShades)
                Console.WriteLine($"  shade {shade} open = {shade.isOn} available = {shade.isAvailable}");
        }
    }
}
