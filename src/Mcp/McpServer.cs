/*
 * Turns one JSON-RPC request body into one response string, or null when no reply should be sent.
 * Tools are registered by name before any requests arrive, and only that registry is kept between
 * calls. Dispatch goes by "method"; tools/call looks up the named tool and passes its arguments to
 * it. Any exception thrown during dispatch, including validation failures from Args and Check
 * inside tools, is logged and returned as -32603 with the exception message.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using BepInEx.Logging;

namespace KKMCP.Mcp
{
    /// <summary>
    /// MCP (Model Context Protocol) JSON-RPC 2.0 server.
    ///
    /// Stateless dispatcher: takes a JSON-RPC request body and returns a JSON response
    /// body. No sessions are kept between requests.
    ///
    /// Supported methods: initialize, notifications/initialized, tools/list, tools/call,
    /// ping. Everything else returns -32601 Method not found.
    /// </summary>
    internal class McpServer
    {
        public const string ProtocolVersion = "2024-11-05";

        /// <summary>
        /// Keyed by each tool's Name.
        /// </summary>
        private readonly Dictionary<string, ITool> _tools = new Dictionary<string, ITool>();

        public void RegisterTool(ITool tool)
        {
            // Registering a second tool with the same name replaces the first one.
            _tools[tool.Name] = tool;
        }

        /// <summary>
        /// HandleRequest - main dispatch entry point.
        /// Parses a JSON-RPC request body and returns a JSON-RPC response body (or null
        /// for notifications, which require no response).
        /// </summary>
        public string HandleRequest(string path, string body)
        {
            JObject request;
            try
            {
                // A null body is parsed as "", which fails. JSON that is not an object, such as an
                // array, also fails. Both cases get -32700 with a null id.
                request = JObject.Parse(body ?? "");
            }
            catch (Exception ex)
            {
                return JsonRpc.BuildError(null, JsonRpc.ParseError, "Parse error: " + ex.Message);
            }

            JToken id = request["id"];
            // An "id" sent as JSON null is a JValue, not a C# null, so it is treated as a request
            // and gets a reply.
            bool isNotification = id == null; // notifications have no id, require no response

            string method = request["method"]?.ToString();
            // A "params" value that is not an object becomes null, and CallTool then rejects it.
            JObject parameters = request["params"] as JObject;

            if (string.IsNullOrEmpty(method))
            {
                if (isNotification) return null;
                return JsonRpc.BuildError(id, JsonRpc.InvalidRequest, "Invalid Request: method missing");
            }

            try
            {
                // A method that no case matches falls out of the switch to the -32601 reply below.
                switch (method)
                {
                    case "initialize":
                        return JsonRpc.BuildResponse(id, BuildInitializeResult());

                    case "notifications/initialized":
                    case "initialized":
                        // Client notification, no response expected.
                        return null;

                    case "tools/list":
                        return JsonRpc.BuildResponse(id, BuildToolsList());

                    case "tools/call":
                        return JsonRpc.BuildResponse(id, CallTool(parameters));

                    case "ping":
                        return JsonRpc.BuildResponse(id, new JObject());
                }
            }
            catch (Exception ex)
            {
                KKMCPPlugin.Logger.LogError("MCP dispatch error: " + ex);
                // An exception while handling a notification is only logged.
                if (isNotification) return null; // no response for notifications, even errors
                return JsonRpc.BuildError(id, JsonRpc.InternalError, "Internal error: " + ex.Message);
            }

            if (isNotification) return null;
            return JsonRpc.BuildError(id, JsonRpc.MethodNotFound, "Method not found: " + method);
        }

        private static JObject BuildInitializeResult()
        {
            JObject result = new JObject
            {
                ["protocolVersion"] = ProtocolVersion,
                ["capabilities"] = new JObject
                {
                    ["tools"] = new JObject()
                },
                ["serverInfo"] = new JObject
                {
                    ["name"] = "KKMCP",
                    ["version"] = "1.0.0"
                }
            };
            return result;
        }

        private JObject BuildToolsList()
        {
            JArray toolsArray = new JArray();
            // InputSchema is read again for each tools/list request.
            foreach (var kvp in _tools)
            {
                JObject toolObj = new JObject
                {
                    ["name"] = kvp.Value.Name,
                    ["description"] = kvp.Value.Description,
                    ["inputSchema"] = kvp.Value.InputSchema
                };
                toolsArray.Add(toolObj);
            }
            return new JObject { ["tools"] = toolsArray };
        }

        private JObject CallTool(JObject parameters)
        {
            // These exceptions reach the catch in HandleRequest, so the client sees -32603 rather
            // than -32602.
            if (parameters == null) throw new Exception("tools/call: params missing");

            string name = parameters["name"]?.ToString();
            if (string.IsNullOrEmpty(name)) throw new Exception("tools/call: name missing");

            ITool tool;
            if (!_tools.TryGetValue(name, out tool))
                throw new Exception("tools/call: unknown tool '" + name + "'");

            // Missing or non-object arguments are passed to the tool as null, and the tool must
            // handle that.
            JObject arguments = parameters["arguments"] as JObject;
            return tool.Execute(arguments);
        }
    }
}
