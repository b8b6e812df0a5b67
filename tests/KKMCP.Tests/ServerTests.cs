/*
 * Tests the KKMCP server from outside, over HTTP. ServerTests share one GameFixture through the
 * "game" collection. They cover the JSON-RPC handshake, notifications, tools/list, the standard
 * JSON-RPC error codes, the ping tool and the plain HTTP routes (/health, unknown paths, wrong
 * verbs, oversized bodies). ConfigTests cannot share that fixture, because each one needs its own
 * KKMCP.cfg. StartGame gives every test a fresh temp root with the config written in it and
 * launches a separate GameHost process. It waits for the "GameHost:" line before the test probes
 * the server, and the process is killed in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KKMCP.Tests
{
    /// <summary>The HTTP server, the JSON-RPC dispatcher and the ping tool.</summary>
    [Collection("game")]
    public class ServerTests
    {
        /// <summary>
        /// Collection fixture shared by every test class in the "game" collection, so state one
        /// test leaves in the game can be seen by the next.
        /// </summary>
        private readonly GameFixture _g;
        public ServerTests(GameFixture g) { _g = g; }

        [Fact]
        public void Initialize_answers_protocol_version_and_server_info()
        {
            var r = _g.Rpc("initialize", new JObject());
            Assert.Equal("2024-11-05", (string)r["result"]["protocolVersion"]);
            Assert.Equal("KKMCP", (string)r["result"]["serverInfo"]["name"]);
        }

        [Fact]
        public void Notification_is_accepted_without_body()
        {
            // The message has no id, so it is a notification. The server must reply 202 Accepted
            // with an empty body instead of a JSON-RPC response.
            var (status, body) = _g.Post("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");
            Assert.Equal(HttpStatusCode.Accepted, status);
            Assert.Equal("", body);
        }

        [Fact]
        public void Tools_list_holds_every_tool_with_schema()
        {
            var tools = (JArray)_g.Rpc("tools/list")["result"]["tools"];
            // Only a lower bound, so adding tools does not break the test; every entry must still
            // carry an inputSchema.
            Assert.True(tools.Count >= 150, "only " + tools.Count + " tools");
            Assert.All(tools, t => Assert.NotNull(t["inputSchema"]));
            var names = tools.Select(t => (string)t["name"]).ToList();
            Assert.Contains("tree", names);
            Assert.Contains("studio_screenshot", names);
            Assert.Contains("studio_timeline_set_keyframe", names);
        }

        [Fact]
        public void Rpc_errors_carry_their_codes()
        {
            // -32700 is the JSON-RPC parse error for a body that is not valid JSON.
            Assert.Equal(-32700, (int)JObject.Parse(_g.Post("{not json").Body)["error"]["code"]);
            // Valid JSON with no method is an invalid request, which is -32600.
            Assert.Equal(-32600, (int)JObject.Parse(_g.Post("{\"jsonrpc\":\"2.0\",\"id\":1}").Body)["error"]["code"]);
            // An unknown JSON-RPC method gives -32601 (method not found).
            Assert.Equal(-32601, (int)_g.Rpc("no/such")["error"]["code"]);
            // An unknown tool name passes method dispatch and fails inside the tool call, so it
            // comes back as -32603 with an "unknown tool" message.
            var unknown = _g.CallRaw("no_such_tool");
            Assert.Equal(-32603, (int)unknown["error"]["code"]);
            Assert.Contains("unknown tool", (string)unknown["error"]["message"]);
            // "ping" here is the JSON-RPC method, not the ping tool tested below, and it must
            // return a result object.
            Assert.NotNull(_g.Rpc("ping")["result"]);
        }

        [Fact]
        public void Ping_tool_echoes_message()
        {
            // The reply ends with a timestamp after "t=", so only the prefix is compared.
            Assert.StartsWith("Pong: hello (t=", _g.Text("ping", new { message = "hello" }));
        }

        [Fact]
        public async Task Health_and_http_status_codes()
        {
            using var http = new HttpClient();
            var health = JObject.Parse(await http.GetStringAsync(_g.BaseUrl + "health"));
            Assert.Equal("ok", (string)health["server"]);
            Assert.Equal("KK", (string)health["hostGame"]);
            // The health flag for studio must follow the mode the shared fixture's host was
            // started in.
            Assert.Equal(_g.Host.Mode == "studio", (bool)health["studio"]);
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(_g.BaseUrl + "other")).StatusCode);
            // /mcp exists but only accepts POST, so a GET gets 405, not 404.
            Assert.Equal(HttpStatusCode.MethodNotAllowed, (await http.GetAsync(_g.BaseUrl + "mcp")).StatusCode);
            // Sixteen bytes over one MiB, to exceed the server's body size limit.
            var big = new ByteArrayContent(new byte[1024 * 1024 + 16]);
            HttpStatusCode code;
            try { code = (await http.PostAsync(_g.BaseUrl + "mcp", big)).StatusCode; }
            catch (HttpRequestException) { code = HttpStatusCode.RequestEntityTooLarge; } // server may close before the body is sent
            Assert.Equal(HttpStatusCode.RequestEntityTooLarge, code);
        }
    }

    /// <summary>KKMCP.cfg settings, each checked on a GameHost process of its own (the plug-in's state is per process).</summary>
    public class ConfigTests
    {
        /// <summary>
        /// Launches GameHost.dll through dotnet with the mode and --root of a fresh temp directory
        /// that holds the given config text. It blocks until the host prints a line starting with
        /// "GameHost:", then returns the running process; the caller must kill it.
        /// </summary>
        private static Process StartGame(string mode, string cfg, out string root)
        {
            root = Path.Combine(Path.GetTempPath(), "kkmcp-cfg-" + Guid.NewGuid().ToString("N"));
            GameFixture.WriteConfig(root, cfg);
            var psi = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "GameHost.dll") + "\" " + mode + " --root \"" + root + "\"")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            var p = Process.Start(psi);
            string line;
            // Also ends when stdout closes (ReadLine returns null), so a host that exits early
            // does not hang the test here.
            while ((line = p.StandardOutput.ReadLine()) != null && !line.StartsWith("GameHost:")) { }
            // Keeps draining stdout in the background so the child never blocks on a full pipe
            // after the ready line.
            new Thread(() => p.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
            return p;
        }

        /// <summary>
        /// Returns null on any failure, such as refused connection, the five-second timeout or a
        /// non-success status (GetStringAsync throws on those), so tests can assert "no server"
        /// with Assert.Null.
        /// </summary>
        private static string Get(string url)
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            try { return http.GetStringAsync(url).GetAwaiter().GetResult(); } catch (Exception) { return null; }
        }

        [Fact]
        public async Task Port_and_bind_address_move_the_server_and_screenshot_off_hides_tools()
        {
            int port = GameFixture.FreePort();
            var p = StartGame("studio", "[Server]\nBindAddress = 127.0.0.2\nPort = " + port + "\nEnableScreenshot = false\n", out _);
            try
            {
                Assert.NotNull(Get("http://127.0.0.2:" + port + "/health"));
                Assert.Null(Get("http://127.0.0.1:" + port + "/health"));
                using var http = new HttpClient();
                var resp = await http.PostAsync("http://127.0.0.2:" + port + "/mcp", new StringContent("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/list\"}"));
                var body = await resp.Content.ReadAsStringAsync();
                var names = JObject.Parse(body)["result"]["tools"].Select(t => (string)t["name"]).ToList();
                // With EnableScreenshot = false both screenshot tools are absent from tools/list,
                // while unrelated tools such as ping remain.
                Assert.DoesNotContain("studio_screenshot", names);
                Assert.DoesNotContain("maker_screenshot", names);
                Assert.Contains("ping", names);
            }
            finally { p.Kill(true); }
        }

        [Fact]
        public void Enable_false_starts_no_server()
        {
            int port = GameFixture.FreePort();
            var p = StartGame("studio", "[Server]\nPort = " + port + "\nEnable = false\n", out _);
            // Waits half a second so a server that would start has time to come up, then expects
            // no answer on the port.
            try { Thread.Sleep(500); Assert.Null(Get("http://127.0.0.1:" + port + "/health")); }
            finally { p.Kill(true); }
        }

        [Fact]
        public void AutoEnterMaker_goes_from_title_to_maker()
        {
            int port = GameFixture.FreePort();
            // Starts at the title screen with AutoEnterMaker on, so the host should move into the
            // maker by itself.
            var p = StartGame("title", "[Server]\nPort = " + port + "\n[Dev]\nAutoEnterMaker = true\nAutoEnterMakerSex = male\n", out _);
            try
            {
                string health = null;
                // Polls up to 100 times at 100 ms (about ten seconds). A null health means the
                // server is not answering yet, and the loop stops once maker reads true.
                for (int i = 0; i < 100 && (health == null || !(bool)JObject.Parse(health)["maker"]); i++)
                {
                    Thread.Sleep(100);
                    health = Get("http://127.0.0.1:" + port + "/health");
                }
                // The last health body is passed as the failure message, so a timeout shows the
                // state that was reached.
                Assert.True((bool)JObject.Parse(health)["maker"], health);
                Assert.False((bool)JObject.Parse(health)["studio"]);
            }
            finally { p.Kill(true); }
        }
    }
}
