/*
 * Holds the data shapes for calls between the chart page and the bridge. ChartBridgeRequest
 * carries one page message with the fields of every command. BridgeCallScope tags log events with
 * the running command and keeps a bypass flag for each async flow. PerfSnapshot, with PerfSpan and
 * PerfCount, carries stage timings and counts, and ItemsResult wraps a list reply. A command reads
 * only the fields it takes, and the rest stay at their defaults (null, 0 or false).
 */
using System.Text.Json;
using Serilog.Context;

// The editor's draft commands are served by LocalApiEngine; ChartWorkspaceBridge.HandleMessage.cs
// still imports this namespace.
namespace JalveVel.Editor { }

namespace JalveVel.UI
{
    /// <summary>One page message as OnBridgeMessage (another version's dispatcher) reads it: the
    /// command, its id and every field a command takes.</summary>
    internal sealed class ChartBridgeRequest
    {
        /// <summary>
        /// The reply carries this id back, and the example driver waits for a posted message whose
        /// id equals it before it sends the next input line.
        /// </summary>
        public long Id { get; set; }
        public string Cmd { get; set; }
        public string Symbol { get; set; }
        public string ListKey { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public int Limit { get; set; }
        public string Period { get; set; }
        public bool PrePost { get; set; }
        public string Provider { get; set; }
        public string Adjustment { get; set; }
        public string IntradaySource { get; set; }
        public string Source { get; set; }
        public string Script { get; set; }
        public string Cycle { get; set; }
        public int FutureBars { get; set; }
        /// <summary>
        /// Kept as a raw JsonElement so each command can read its own shape. If it is left unset it
        /// is default(JsonElement), whose ValueKind is Undefined and whose GetProperty calls throw.
        /// </summary>
        public JsonElement Data { get; set; }
        public string DrawingsJson { get; set; }
        public string AlertJson { get; set; }
        public string AlertId { get; set; }
        public string AlertPatchJson { get; set; }
        public List<string> Ids { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string BoardTemplate { get; set; }
        public List<string> Symbols { get; set; }
        public string BoardListKey { get; set; }
        public string BoardAsOf { get; set; }
        public string DataJson { get; set; }
        public string ItemsJson { get; set; }
        public string DefaultProvider { get; set; }
        public string AsciiFolder { get; set; }
        public bool AsciiFirstRowIsHeader { get; set; }
        public string AlpacaKeyId { get; set; }
        public string AlpacaSecret { get; set; }
        public string SchwabAppKey { get; set; }
        public string SchwabAppSecret { get; set; }
        public string LiveSource { get; set; }
        public bool Remember { get; set; }
        public string PromptKey { get; set; }
        public bool Promote { get; set; }
        public List<(string, string, string)> SharedScripts { get; set; }
        public List<(string, string, string)> InspectScripts { get; set; }
        public List<(string, string, string)> TemplateScripts { get; set; }
        public string Name { get; set; }
        public string ScriptSource { get; set; }
        public string Origin { get; set; }
        public bool Overwrite { get; set; }
        public string Sharing { get; set; }
        public string AuthorCode { get; set; }
        public string Author { get; set; }
        public string Token { get; set; }
        public string Description { get; set; }
        public string Title { get; set; }
        public string Comment { get; set; }
        public string SpecJson { get; set; }
        public string PngBase64 { get; set; }
        public string ThumbBase64 { get; set; }
        public string TimeframeKey { get; set; }
        public IReadOnlyList<string> SymbolsList { get; set; }
        public string PayloadJson { get; set; }
    }

    /// <summary>The command a bridge call runs under, pushed onto the log context while it runs;
    /// <see cref="Bypass"/> is set for a message that asked to skip the wait.</summary>
    internal static class BridgeCallScope
    {
        /// <summary>
        /// AsyncLocal gives each async flow its own value. A value set before an await is still
        /// seen after the await and in tasks started later, but a value set inside an awaited async
        /// method is not seen by its caller afterwards.
        /// </summary>
        private static readonly AsyncLocal<bool> _bypass = new();
        public static bool Bypass => _bypass.Value;
        /// <summary>
        /// Sets the flag only, and nothing restores the earlier value, so the flag holds for the
        /// rest of this async flow until it is set again; Enter never changes it.
        /// </summary>
        public static void EnterBypass(bool bypass) => _bypass.Value = bypass;
        /// <summary>
        /// Pushes BridgeCmd onto Serilog's LogContext until the returned object is disposed, so the
        /// call belongs in a using around the command; for example, cmd "host.info" with bypass
        /// true is logged as "host.info (bypass)".
        /// </summary>
        public static IDisposable Enter(string cmd, bool bypass) => LogContext.PushProperty("BridgeCmd", bypass ? cmd + " (bypass)" : cmd);
    }

    /// <summary>Per-stage timings of the last bars/script call, for the perf log line.</summary>
    internal sealed class PerfSnapshot
    {
        public string ProviderKind { get; set; }
        public PerfSpan[] Spans { get; set; }
        public PerfCount[] Counters { get; set; }
    }

    internal sealed class PerfSpan
    {
        public string Label { get; set; }
        public double Millis { get; set; }
    }

    internal sealed class PerfCount
    {
        public string Label { get; set; }
        public long Count { get; set; }
    }

    /// <summary>A bridge reply carrying a list as <c>items</c>.</summary>
    internal sealed class ItemsResult<T>
    {
        /// <summary>
        /// Items is assigned only here and has no setter, so a reply is built whole and its list
        /// reference cannot be swapped afterwards.
        /// </summary>
        public ItemsResult(T items) => Items = items;
        public T Items { get; }
    }
}
