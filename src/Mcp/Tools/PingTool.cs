/*
 * A tool that confirms the plugin is reachable. It replies with an MCP content array holding one
 * text item that echoes the optional message and adds the current UTC time in milliseconds.
 */
using System;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp.Tools
{
    internal class PingTool : ITool
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public string Name { get { return "ping"; } }

        public string Description { get { return "Echoes a message back with a timestamp. Use to verify the KKMCP plugin is reachable."; } }

        /// <summary>
        /// The schema is built fresh on each read. "message" is optional, and no properties are
        /// required.
        /// </summary>
        public JObject InputSchema
        {
            get
            {
                JObject schema = new JObject { ["type"] = "object" };
                JObject properties = new JObject();
                JObject messageProp = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Message to echo back."
                };
                properties["message"] = messageProp;
                schema["properties"] = properties;
                return schema;
            }
        }

        public JObject Execute(JObject arguments)
        {
            string message = "pong";
            // Any JSON token is turned into text, so a number 5 becomes "5". Missing arguments
            // leave the default "pong".
            if (arguments != null && arguments["message"] != null)
                message = arguments["message"].ToString();

            // Milliseconds since the Unix epoch in UTC, which gives text such as "Pong: hi
            // (t=...)".
            long timestamp = (long)(DateTime.UtcNow - UnixEpoch).TotalMilliseconds;

            JObject textItem = new JObject
            {
                ["type"] = "text",
                ["text"] = "Pong: " + message + " (t=" + timestamp + ")"
            };

            return new JObject { ["content"] = new JArray { textItem } };
        }
    }
}
