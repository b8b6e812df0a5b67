namespace KKMCP.Http
{
    using KKMCP.Mcp;
    /// <summary>
    /// Delegate that turns a raw JSON-RPC request body into either a JSON response
    /// (for requests) or null (for notifications, where no body should be returned).
    /// </summary>
    internal delegate string RequestHandler(string path, string body);
}
