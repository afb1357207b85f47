// STAND-IN: not Crestron's code. A small stand-in for a Crestron Home processor's REST API, written
// from what the SOLNOTEC driver calls: it serves a home held in a JSON file in the API's own shape,
// issues an auth key for the right token, and stores what SetState sends. HTTP on 127.0.0.1 only.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace CrestronHomeProcessor
{
    public class Processor : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string token;
        private readonly object guard = new object();

        public Processor(int port, string token, string homeFile)
        {
            this.token = token;
            Home = JObject.Parse(File.ReadAllText(homeFile));
            listener.Prefixes.Add($"http://127.0.0.1:{port}/VirtualControl/");
        }

        /// <summary>
        /// The home as the API lists it: "rooms", "lights" and "shades", each with its version.
        /// </summary>
        public JObject Home { get; }

        /// <summary>
        /// The one key accepted, issued by the newest /Authkey; null after a logout.
        /// </summary>
        public string AuthKey { get; private set; }

        public void Start()
        {
            listener.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;

                try { context = listener.GetContext(); }
                catch (Exception) { return; }

                try
                {
                    lock (guard) { answer(context); }
                }
                catch (Exception e)
                {
                    reply(context, 500, new JObject { ["errorSource"] = 5000, ["errorMessage"] = e.Message });
                }
            }
        }

        private void answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath.Substring("/VirtualControl".Length).TrimEnd('/');

            if (path == "/Authkey")
            {
                if (request.Headers["Crestron-RestAPI-AuthToken"] != token)
                {
                    reply(context, 401, new JObject { ["errorSource"] = 5001, ["errorMessage"] = "Invalid token" });
                    return;
                }

                AuthKey = Guid.NewGuid().ToString("N");
                reply(context, 200, new JObject { ["authkey"] = AuthKey, ["version"] = version() });
                return;
            }

            if (AuthKey == null || request.Headers["Crestron-RestAPI-AuthKey"] != AuthKey)
            {
                reply(context, 401, new JObject { ["errorSource"] = 5001, ["errorMessage"] = "Invalid authkey" });
                return;
            }

            switch (request.HttpMethod + " " + path)
            {
                case "GET /cws/logout":
                    AuthKey = null;
                    reply(context, 200, new JObject { ["status"] = true, ["version"] = version() });
                    return;
                case "GET /Rooms":
                    reply(context, 200, Home["rooms"]);
                    return;
                case "GET /Lights":
                    reply(context, 200, Home["lights"]);
                    return;
                case "GET /Shades":
                    reply(context, 200, Home["shades"]);
                    return;
                case "POST /Lights/SetState":
                    reply(context, 200, setState(request, "lights", "level"));
                    return;
                case "POST /Shades/SetState":
                    reply(context, 200, setState(request, "shades", "position"));
                    return;
                default:
                    reply(context, 404, new JObject { ["errorSource"] = 5004, ["errorMessage"] = "Not found: " + path });
                    return;
            }
        }

        //
        // stores each device's new level or position; the ids it doesn't hold make it fail
        //
        private JObject setState(HttpListenerRequest request, string list, string field)
        {
            JObject body;

            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            { body = JObject.Parse(reader.ReadToEnd()); }

            var unknown = new JArray();

            foreach (JToken change in body[list] ?? new JArray())
            {
                JToken device = Home[list][list].FirstOrDefault(d => (int)d["id"] == (int)change["id"]);

                if (device == null)
                    unknown.Add(change["id"]);
                else
                    device[field] = change[field];
            }

            if (unknown.Count == 0)
                return new JObject { ["status"] = "success", ["version"] = version() };

            return new JObject { ["status"] = "failure", ["errorMessage"] = "Unknown devices", ["errorDevices"] = unknown, ["version"] = version() };
        }

        private string version()
        {
            return (string)Home["rooms"]["version"];
        }

        private static void reply(HttpListenerContext context, int status, JToken body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString());

            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
