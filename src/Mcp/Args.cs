using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KKMCP.Mcp
{
    /// <summary>
    /// Strict request-argument parsing/validation.
    ///
    /// JToken.ToObject default behavior leaves any field missing from the JSON as the field's
    /// initializer value, making "client forgot" and "client deliberately sent a default" collapse
    /// into the same outcome (silent, wrong-target writes).
    ///
    /// This class rejects:
    ///   - Unknown fields (catches typos like `fil` instead of `file`)
    ///   - Whatever the model's own <see cref="IValidatable"/> check rejects (missing required
    ///     fields, numeric range violations)
    ///
    /// Failures throw to McpServer's catch-all, surfaced to the client as -32603 with the same
    /// "{tool}: ..." prefix style as other validation messages in this codebase.
    /// </summary>
    internal static class Args
    {
        // Deserialization settings every tool SHOULD use:
        //   - MissingMemberHandling.Error - unknown field in request throws.
        //   - No converters, no ignore rules.
        private static readonly JsonSerializer Strict = JsonSerializer.Create(new JsonSerializerSettings
        {
            MissingMemberHandling = MissingMemberHandling.Error,
        });

        /// <summary>
        /// Deserialize <paramref name="arguments"/> (the JsonRpc tools/call arguments object) to
        /// <typeparamref name="T"/> with strict mode, then run model-specific validation if it
        /// implements <see cref="IValidatable"/>.
        ///
        /// Throws if the request is syntactically valid but fails strict/semantic checks; the
        /// surrounding McpServer handler will catch and convert to a JSON-RPC 2.0 error.
        /// </summary>
        public static T Parse<T>(JObject arguments, string tool)
        {
            // A missing "arguments" member arrives as null; parsing {} instead still runs strict
            // deserialization and lets Validate report each missing required field.
            JObject src = arguments ?? new JObject();

            T model;
            try
            {
                // With MissingMemberHandling.Error, any key that has no matching member on T
                // throws a JsonException, which is caught below.
                model = src.ToObject<T>(Strict);
            }
            catch (JsonException e)
            {
                // Strip JSON.NET's position noise: "… Path 'fil', line 1, position 9."
                throw new Exception(tool + ": invalid arguments — " + FirstLine(e.Message));
            }

            // Keeps a null model from ever reaching Validate or the tool.
            if (model == null) throw new Exception(tool + ": arguments required.");

            // Validation is opt-in: a model that does not implement IValidatable only gets the
            // unknown-field check.
            IValidatable v = model as IValidatable;
            if (v != null) v.Validate(tool);

            return model;
        }

        private static string FirstLine(string s)
        {
            // Null and empty messages pass through unchanged.
            if (string.IsNullOrEmpty(s)) return s;
            // Keeps everything before the first '\n'; a message without one is returned whole.
            int idx = s.IndexOf('\n');
            return idx < 0 ? s : s.Substring(0, idx);
        }
    }
}
