using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace KKMCP.Http
{
    /// <summary>
    /// Minimal HTTP listener: one background thread, synchronous request handling.
    /// </summary>
    internal class HttpServer
    {
        private const long MaxBodyBytes = 1024 * 1024; // 1 MiB cap

        private readonly string _prefix;
        private readonly RequestHandler _handler;
        private readonly Func<string> _healthBodyProvider;
        private HttpListener _listener;
        private Thread _thread;
        /// <summary>
        /// Volatile because Start and Stop set it on the caller's thread while Loop reads it on the
        /// listener thread.
        /// </summary>
        private volatile bool _running;


        public HttpServer(string bindAddress, int port, RequestHandler handler, Func<string> healthBodyProvider)
        {
            _prefix = "http://" + bindAddress + ":" + port + "/";
            _handler = handler;
            _healthBodyProvider = healthBodyProvider;
        }


        public string Prefix
        {
            get { return _prefix; }
        }


        public bool IsAlive
        {
            get { return _thread != null && _thread.IsAlive; }
        }


        public void Start()
        {
            // A second Start while running is ignored; after Stop the flag is false, so Start
            // builds a fresh listener and thread.
            if (_running)
                return;

            _listener = new HttpListener();
            _listener.Prefixes.Add(_prefix);
            _listener.Start();
            // Set before the thread starts so Loop's while condition is already true on entry.
            _running = true;

            _thread = new Thread(Loop);
            // Background thread, so it does not keep the process alive at exit.
            _thread.IsBackground = true;
            _thread.Name = "KKMCP-Http";
            _thread.Start();
        }


        public void Stop()
        {
            // Cleared first so that when the listener stops and GetContext throws, Loop sees the
            // flag false and exits.
            _running = false;
            if (_listener != null)
            {
                try { _listener.Stop(); } catch { }
                try { _listener.Close(); } catch { }
                _listener = null;
            }
        }


        private void Loop()
        {
            while (_running)
            {
                HttpListenerContext ctx;
                try
                {
                    // Blocks until a request arrives; stopping or closing the listener makes it
                    // throw one of the three exceptions below, each of which ends the loop.
                    ctx = _listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    // listener stopped / aborted, exit cleanly
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (InvalidOperationException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Any other listener error is logged and the loop goes back to waiting for the
                    // next request.
                    KKMCPPlugin.Logger.LogError("Http listener error: " + ex.Message);
                    continue;
                }

                try
                {
                    HandleContext(ctx);
                }
                catch (Exception ex)
                {
                    // Reached only when HandleContext itself throws, for example while reading the
                    // body or writing output; a 500 is attempted, and if the response is already
                    // closed that attempt fails silently.
                    KKMCPPlugin.Logger.LogError("Http handler error: " + ex);
                    try
                    {
                        ctx.Response.StatusCode = 500;
                        ctx.Response.Close();
                    }
                    catch { }
                }
            }
        }


        private void HandleContext(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            HttpListenerResponse res = ctx.Response;

            // Health endpoint: GET /health
            if (req.HttpMethod == "GET" && req.Url.AbsolutePath == "/health")
            {
                // Without a provider the health check answers plain ok; a provider that throws
                // gives a 500 instead.
                if (_healthBodyProvider != null)
                {
                    string json;
                    try
                    {
                        json = _healthBodyProvider();
                    }
                    catch (Exception ex)
                    {
                        KKMCPPlugin.Logger.LogError("Health body provider threw: " + ex);
                        WriteText(res, 500, "text/plain", "health provider error");
                        return;
                    }
                    WriteText(res, 200, "application/json; charset=utf-8", json);
                }
                else
                {
                    WriteText(res, 200, "text/plain", "ok");
                }
                return;
            }

            if (req.Url.AbsolutePath != "/mcp")
            {
                WriteText(res, 404, "text/plain", "not found");
                return;
            }

            if (req.HttpMethod != "POST")
            {
                WriteText(res, 405, "text/plain", "method not allowed");
                return;
            }

            // Enforce a hard body size cap so junk can't OOM the plugin.
            if (req.ContentLength64 > MaxBodyBytes)
            {
                WriteText(res, 413, "text/plain", "payload too large");
                return;
            }

            string body = "";
            if (req.HasEntityBody)
            {
                using (StreamReader reader = new StreamReader(req.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
            }

            string responseJson;
            try
            {
                // The delegate runs on this listener thread, so a slow request holds up every
                // later one.
                responseJson = _handler(req.Url.AbsolutePath, body);
            }
            catch (Exception ex)
            {
                KKMCPPlugin.Logger.LogError("Request handler exception: " + ex);
                WriteText(res, 500, "text/plain", "internal error");
                return;
            }

            if (responseJson == null)
            {
                // Notification: no JSON-RPC response
                res.StatusCode = 202; // Accepted
                res.Close();
                return;
            }

            WriteText(res, 200, "application/json; charset=utf-8", responseJson);
        }


        private static void WriteText(HttpListenerResponse res, int status, string contentType, string body)
        {
            byte[] buf = Encoding.UTF8.GetBytes(body ?? "");
            res.StatusCode = status;
            // Appends ; charset=utf-8 unless a charset is already present, e.g. text/plain becomes
            // text/plain; charset=utf-8; the body bytes are always UTF-8.
            res.ContentType = contentType.IndexOf("charset=", StringComparison.OrdinalIgnoreCase) >= 0
                ? contentType
                : contentType + "; charset=utf-8";
            // Length comes from the encoded bytes, not the string, since non-ASCII characters take
            // more than one byte.
            res.ContentLength64 = buf.Length;
            res.OutputStream.Write(buf, 0, buf.Length);
            res.OutputStream.Close();
            res.Close();
        }
    }
}
