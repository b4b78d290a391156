using System.Text.RegularExpressions;

namespace JalveVel.UI;

// What OnBridgeMessage (another version's dispatcher) needs beside the commands: the in-flight
// gate, its error replies and its per-command log line.
public sealed partial class ChartWorkspaceBridge
{
    private readonly SemaphoreSlim _webInFlightGate = new(4, 4);

    /// <summary>Stage timings of the last bars/script call; nothing records them in this version.</summary>
    private PerfSnapshot? LastPerf { get; set; }

    private static object BridgeError(long id, string code, string message) =>
        new { id, status = "error", code, error = message };

    /// <summary>The request id read from a message that could not be parsed; 0 when there is none.</summary>
    private static long RequestCode(string rawMessage)
    {
        var m = Regex.Match(rawMessage ?? "", "\"id\"\\s*:\\s*(\\d+)");
        return m.Success && long.TryParse(m.Groups[1].Value, out var id) ? id : 0;
    }

    private static void TrackBridge(ChartBridgeRequest? request, string rawMessage, long elapsedMs, bool ok) =>
        Serilog.Log.Debug("WebChart bridge: {Cmd} {Ms} ms {Status}{Lane} ({Chars} chars)", request?.Cmd, elapsedMs,
            ok ? "ok" : "err", BridgeCallScope.Bypass ? " bypass" : "", rawMessage?.Length ?? 0);
}
