using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;

namespace JalveVel.UI;

/// <summary>
/// The durable chart-alert store: every alert record in one JSON array at
/// <see cref="ChartCentralPaths.Alerts"/>. <see cref="AlertEvaluator"/> and the bridge's alerts.*
/// commands read and write it; <see cref="Changed"/> tells listeners (the live watch, the page).
/// </summary>
internal static class ChartAlertStore
{
    private static readonly object _lock = new();

    /// <summary>Raised after a change was saved.</summary>
    public static event Action? Changed;

    /// <summary>The page's and the file's shape: camelCase, nulls left out.</summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static void RaiseChanged() => Changed?.Invoke();

    /// <summary>All records; none when the file is missing. An unreadable file is moved aside.</summary>
    public static List<ChartAlertRecord> Load()
    {
        var file = ChartCentralPaths.Alerts;
        if (!File.Exists(file)) return new List<ChartAlertRecord>();
        var text = File.ReadAllText(file);
        try { return JsonSerializer.Deserialize<List<ChartAlertRecord>>(text, Json) ?? new List<ChartAlertRecord>(); }
        catch (JsonException ex)
        {
            Log.Warning(ex, "ChartAlertStore: {File} is not valid JSON — moved aside, starting empty", file);
            File.Move(file, file + ".corrupt-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), true);
            return new List<ChartAlertRecord>();
        }
    }

    /// <summary>Replaces the file (tmp + move, so a crash never leaves half a file).</summary>
    public static void Save(List<ChartAlertRecord> records)
    {
        lock (_lock)
        {
            Directory.CreateDirectory(ChartCentralPaths.Root);
            var tmp = ChartCentralPaths.Alerts + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(records, Json));
            File.Move(tmp, ChartCentralPaths.Alerts, true);
        }
    }

    /// <summary>
    /// Saves an evaluation pass over the file as it is now: each record the pass loaded and the
    /// file still holds unchanged is replaced by the pass's version, or removed when the pass
    /// removed it. Records added, edited or deleted meanwhile stay as the user left them.
    /// </summary>
    public static void SaveChanges(List<ChartAlertRecord> records, Dictionary<ChartAlertRecord, string> loaded)
    {
        lock (_lock)
        {
            var current = Load();
            foreach (var pair in loaded)
            {
                var i = current.FindIndex(r => r.Id == pair.Key.Id && JsonSerializer.Serialize(r, Json) == pair.Value);
                if (i < 0) continue;
                if (records.Contains(pair.Key)) current[i] = pair.Key;
                else current.RemoveAt(i);
            }
            Save(current);
        }
    }

    public static void Insert(ChartAlertRecord a) => Change(records => { records.Add(a); return a; });

    public static object ListResult() => new DataReply<List<ChartAlertRecord>>(Load());

    /// <summary>Applies the page's patch to one alert: <c>status</c> "armed" (re-arm from now on) or
    /// "paused", and <c>condition.direction</c>. Other fields are refused.</summary>
    public static object UpdatePatch(string alertId, string patchJson)
    {
        using var patch = JsonDocument.Parse(string.IsNullOrEmpty(patchJson) ? "{}" : patchJson);
        return Change(records =>
        {
            var a = records.FirstOrDefault(r => r.Id == alertId) ?? throw new ArgumentException("Alert not found");
            foreach (var p in patch.RootElement.EnumerateObject())
                switch (p.Name)
                {
                    case "status" when p.Value.ValueKind == JsonValueKind.String && p.Value.GetString() is "armed" or "paused":
                        if (a.Status == p.Value.GetString()) break;
                        a.Status = p.Value.GetString();
                        if (a.Status == "paused") break;
                        // A re-armed alert starts over from now, not from its old trigger bar.
                        a.Trigger = null; a.TriggeredAt = null; a.Acked = false; a.FailCount = 0; a.Error = null;
                        a.LastEvaluatedBar = DateTime.Now.ToString("o");
                        break;
                    case "condition" when p.Value.ValueKind == JsonValueKind.Object && p.Value.TryGetProperty("direction", out var d)
                                          && d.ValueKind == JsonValueKind.String && d.GetString() is "above" or "below" or "either":
                        (a.Condition ??= new ChartAlertCondition()).Direction = d.GetString();
                        break;
                    default:
                        throw new ArgumentException("Alert field '" + p.Name + "' cannot be set to " + p.Value.GetRawText());
                }
            return new DataReply<ChartAlertRecord>(a);
        });
    }

    public static object Delete(string alertId) =>
        Change(records => new { deleted = records.RemoveAll(r => r.Id == alertId) > 0 });

    /// <summary>Marks triggered alerts seen: those named, or every one when no ids are given.</summary>
    public static object Ack(List<string> ids) => Change(records =>
    {
        var acked = 0;
        foreach (var a in records)
            if (a.Status == "triggered" && !a.Acked && (ids == null || ids.Count == 0 || ids.Contains(a.Id)))
            { a.Acked = true; acked++; }
        return new { acked };
    });

    /// <summary>Load, change, save and tell listeners, as one step against other writers.</summary>
    private static T Change<T>(Func<List<ChartAlertRecord>, T> change)
    {
        T result;
        lock (_lock)
        {
            var records = Load();
            result = change(records);
            Save(records);
        }
        RaiseChanged();
        return result;
    }
}

/// <summary>One alert on a chart drawing's price level, as the page builds it and the evaluator keeps it.</summary>
public sealed class ChartAlertRecord
{
    public string Id { get; set; }
    public string Symbol { get; set; }
    public string DrawingId { get; set; }
    /// <summary>"level" or "drawing".</summary>
    public string Kind { get; set; }
    public string? Provider { get; set; }
    /// <summary>"armed", "triggered", "error" or "paused".</summary>
    public string Status { get; set; }
    public ChartAlertCondition Condition { get; set; }
    public double? DisplayPrice { get; set; }
    public string CreatedAt { get; set; }
    public string TriggeredAt { get; set; }
    public ChartAlertTrigger? Trigger { get; set; }
    public bool Acked { get; set; }
    public string LastEvaluatedBar { get; set; }
    public int FailCount { get; set; }
    public string Error { get; set; }
    /// <summary>The page's other fields, kept as it sent them.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class ChartAlertCondition
{
    /// <summary>"above", "below" or "either".</summary>
    public string Direction { get; set; }
}

/// <summary>What fired an alert: the bar, the line's price, the side it crossed to.</summary>
public sealed class ChartAlertTrigger
{
    public string BarTime { get; set; }
    public double Price { get; set; }
    public string Direction { get; set; }
    public string Detail { get; set; }
}

/// <summary>A bridge reply carrying one value as <c>data</c>.</summary>
internal sealed class DataReply<T>
{
    public DataReply(T data) => Data = data;
    public T Data { get; }
}
