using System.Collections.Generic;
using System.Text.Json;

namespace DorviVex.Core.Mcp
{
    /// <summary>The surface MCP exposes to an AI client. Implemented by the desktop app shell;
    /// lets Core drive a running studio without depending on it.</summary>
    public interface IMcpHost
    {
        /// <summary>Version from the running app's assembly — Core can report it but can't
        /// know what the app's own version ships as.</summary>
        string ServerVersion { get; }

        /// <summary>Runs a named tool against the host. Returns the JSON/text payload and sets
        /// whether the tool reported an error to the caller (missing argument, unknown tool,
        /// failed application — not an MCP-level fault).</summary>
        string Call(string name, IReadOnlyDictionary<string, JsonElement> args, out bool error);
    }
}
