/*
 * Builds compact JSON-RPC 2.0 success and error envelopes as strings. The constants are the
 * protocol's standard error codes.
 */
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp
{
    internal static class JsonRpc
    {
        public const string Version = "2.0";

        public const int ParseError = -32700;
        public const int InvalidRequest = -32600;
        public const int MethodNotFound = -32601;
        public const int InvalidParams = -32602;
        public const int InternalError = -32603;

        public static string BuildResponse(JToken id, JToken result)
        {
            // A null id is written as an explicit JSON null, as happens after a parse error. A
            // null result becomes {}, so the "result" member is always present.
            JObject response = new JObject { ["jsonrpc"] = Version, ["id"] = id ?? JValue.CreateNull(), ["result"] = result ?? new JObject() };
            return response.ToString(Newtonsoft.Json.Formatting.None);
        }

        public static string BuildError(JToken id, int code, string message)
        {
            // An error envelope carries "error" and never "result".
            JObject response = new JObject { ["jsonrpc"] = Version, ["id"] = id ?? JValue.CreateNull() };
            JObject error = new JObject();
            error["code"] = code;
            error["message"] = message;
            response["error"] = error;
            return response.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
