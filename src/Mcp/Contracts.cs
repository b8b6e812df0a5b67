using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp
{
    /// <summary>
    /// Implemented by types that can validate themselves for a given tool.
    /// </summary>
    internal interface IValidatable
    {
        void Validate(string tool);
    }

    /// <summary>
    /// A tool exposed over MCP.
    /// </summary>
    internal interface ITool
    {
        string Name { get; }
        string Description { get; }
        /// <summary>
        /// JSON Schema for the arguments object that Execute receives; clients use it to build
        /// calls.
        /// </summary>
        JObject InputSchema { get; }

        /// <summary>
        /// Runs the tool with the parsed arguments and returns the result object.
        /// </summary>
        JObject Execute(JObject arguments);
    }
}
