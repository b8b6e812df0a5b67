using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KKMCP.Tests
{
    /// <summary>One game per test process, booted through GameHost's own start code with the port set in KKMCP.cfg.</summary>
    public sealed class GameFixture : IDisposable
    {
        /// <summary>
        /// One client serves every test in the process; a request that takes longer than 60 seconds
        /// throws instead of stalling the run.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        /// <summary>
        /// Request ids start at 1 and rise by one per call for the life of the fixture.
        /// </summary>
        private int _nextId;

        public GameFixture()
        {
            // A fresh directory per fixture keeps this run's config and UserData apart from any
            // other run.
            Root = Path.Combine(Path.GetTempPath(), "kkmcp-tests-" + Guid.NewGuid().ToString("N"));
            // Port 0 makes the OS pick an unused loopback port, which is then released so the game
            // can bind it.
            Port = FreePort();
            // The config has to exist before Start, because the port is taken from KKMCP.cfg at
            // boot.
            WriteConfig(Root, "[Server]\nPort = " + Port + "\n");
            Host = GameHost.Host.Start("studio", Root);
        }

        public GameHost.Host Host { get; }
        public string Root { get; }
        public int Port { get; }
        public string BaseUrl => "http://127.0.0.1:" + Port + "/";

        /// <summary>Moves the game to studio / maker / title unless it is there already.</summary>
        public void Enter(string mode)
        {
            // Staying in the current mode keeps the game's state, so edits from earlier tests
            // carry over to later ones.
            if (Host.Mode != mode) Host.Load(mode);
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static void WriteConfig(string root, string cfg)
        {
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "KKMCP.cfg"), cfg);
        }

        /// <summary>Posts a raw body to /mcp and returns (status, body).</summary>
        public (HttpStatusCode Status, string Body) Post(string body, string path = "mcp")
        {
            // PostAsync does not throw on an error status, so the caller always gets the status
            // and the body.
            var resp = Http.PostAsync(BaseUrl + path, new StringContent(body, Encoding.UTF8, "application/json")).Result;
            return (resp.StatusCode, resp.Content.ReadAsStringAsync().Result);
        }

        /// <summary>Sends a JSON-RPC request and returns the whole response object.</summary>
        public JObject Rpc(string method, JObject parameters = null)
        {
            var req = new JObject { ["jsonrpc"] = "2.0", ["id"] = ++_nextId, ["method"] = method };
            if (parameters != null) req["params"] = parameters;
            return JObject.Parse(Post(req.ToString()).Body);
        }

        /// <summary>tools/call; returns the whole JSON-RPC response (a tool's failure comes back as error -32603).</summary>
        public JObject CallRaw(string tool, object args = null)
        {
            var p = new JObject { ["name"] = tool, ["arguments"] = args == null ? new JObject() : JObject.FromObject(args) };
            return Rpc("tools/call", p);
        }

        /// <summary>tools/call that must succeed; returns the text of its first content item.</summary>
        public string Text(string tool, object args = null)
        {
            var r = CallRaw(tool, args);
            // A JSON-RPC reply carries "error" instead of "result" on failure, and the message
            // shows which.
            Assert.True(r["error"] == null, tool + " failed: " + r["error"]);
            return (string)r["result"]["content"][0]["text"];
        }

        /// <summary>tools/call that must succeed and answer JSON text; returns it parsed.</summary>
        public JObject Json(string tool, object args = null) => JObject.Parse(Text(tool, args));

        /// <summary>tools/call that must fail; returns its error message.</summary>
        public string Error(string tool, object args = null)
        {
            var r = CallRaw(tool, args);
            Assert.True(r["error"] != null, tool + " should have failed: " + r["result"]);
            return (string)r["error"]["message"];
        }

        public void Dispose()
        {
            Host.Stop();
        }
    }

    /// <summary>
    /// Every class tagged [Collection("game")] shares this one fixture, and xUnit runs those
    /// classes one after another, never in parallel.
    /// </summary>
    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }
}
