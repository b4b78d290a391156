using System.Text.Json;
using Serilog;

namespace JalveVel.ChartCentral;

/// <summary>
/// Multi-window roster: window.json stays the legacy single-window bounds file, and every open window
/// is stored in windows.json keyed by <see cref="WindowSlot.Id"/> so it comes back on startup.
/// </summary>
internal static class WindowRegistry
{
    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalveVel", "ChartCentral");
    private static string RegistryFile => Path.Combine(Dir, "windows.json");
    private static string LegacySingleWindowFile => Path.Combine(Dir, "window.json");

    /// <summary>
    /// The persisted roster, always non-empty. Falls back to the legacy single-window window.json so
    /// a pre-multi-window install keeps its remembered bounds (window.json carries no Id — "w1" is
    /// that file's implicit id).
    /// </summary>
    public static List<WindowSlot> Load()
    {
        try
        {
            if (File.Exists(RegistryFile))
            {
                var slots = JsonSerializer.Deserialize<List<WindowSlot>>(File.ReadAllText(RegistryFile));
                // Null entries and entries without an Id are dropped; if none remain, the legacy
                // file is tried next.
                slots = slots?.Where(s => s != null && !string.IsNullOrEmpty(s.Id)).ToList();
                if (slots is { Count: > 0 }) return slots;
            }
            if (File.Exists(LegacySingleWindowFile))
            {
                var legacy = JsonSerializer.Deserialize<WindowSlot>(File.ReadAllText(LegacySingleWindowFile));
                // Legacy bounds are taken only when at least 400 by 300; anything smaller falls
                // through to the default window.
                if (legacy is { W: >= 400, H: >= 300 })
                    return new List<WindowSlot> { new() {
                        Id = "w1", X = legacy.X, Y = legacy.Y,
                        W = legacy.W, H = legacy.H, Maximized = legacy.Maximized } };
            }
        }
        catch (Exception ex) { Log.Warning(ex, "ChartCentral: window registry unreadable — starting with one window"); }
        // Reached on any failure or when no saved window qualifies, so Load always yields at least
        // one slot.
        return new List<WindowSlot> { new() { Id = "w1" } };
    }

    /// <summary>First free positional id "w1".."wN" not held by an open window.</summary>
    public static string NextFreeSlotId()
    {
        // Matching ignores case, like _closingSlots. With "w1" and "w3" open, this returns "w2".
        var taken = new HashSet<string>(OpenWindows().Select(f => f.SlotId), StringComparer.OrdinalIgnoreCase);
        for (var n = 1; ; n++)
        {
            var id = "w" + n;
            if (!taken.Contains(id)) return id;
        }
    }

    /// <summary>Debounced save after a window changed.</summary>
    public static void NoteChanged() => Arm(1500);

    /// <summary>Any window closed: its slot leaves the roster, so write again a beat later (re-arms for 2.5 s).</summary>
    public static void NoteClosed() => Arm(2500);

    // Slots handed over by closing windows, keyed by slot id.
    private static readonly Dictionary<string, WindowSlot> _closingSlots =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Remembers a closing window's slot so the final flush can write it. Last call per id wins.
    /// </summary>
    public static void NoteClosing(WindowSlot slot)
    {
        if (slot != null) _closingSlots[slot.Id] = slot;
    }

    /// <summary>
    /// Synchronous flush: read the current file and replace exactly the slots that were handed over
    /// by closing windows, so all other slots survive.
    /// </summary>
    public static void WriteFinal()
    {
        try
        {
            if (_closingSlots.Count == 0) return;   // nothing handed over: the current file stands
            // Load never returns an empty list, so on a missing or unreadable file the handed-over
            // slots are matched against a lone default "w1".
            var slots = Load();
            for (var i = 0; i < slots.Count; i++)
                if (_closingSlots.TryGetValue(slots[i].Id, out var live)) slots[i] = live;
            Directory.CreateDirectory(Dir);
            File.WriteAllText(RegistryFile, JsonSerializer.Serialize(slots, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { Log.Warning(ex, "ChartCentral: final window registry save failed"); }
    }

    private static System.Windows.Forms.Timer? _timer;

    private static void Arm(int ms)
    {
        // Created lazily on first use; a Windows Forms timer raises Tick on the UI thread, where
        // OpenForms is read.
        _timer ??= new System.Windows.Forms.Timer();
        // Stopping before setting the interval restarts the countdown, so a burst of changes
        // yields one save, 1500 or 2500 ms after the last call.
        _timer.Stop();
        _timer.Interval = ms;
        // Removing before adding keeps exactly one OnTick handler however often Arm runs.
        _timer.Tick -= OnTick;
        _timer.Tick += OnTick;
        _timer.Start();
    }

    /// <summary>
    /// Stopping first makes each arming produce a single snapshot rather than a repeating save.
    /// </summary>
    private static void OnTick(object? sender, EventArgs e) { _timer!.Stop(); Snapshot(); }

    private static IEnumerable<MainForm> OpenWindows() =>
        System.Windows.Forms.Application.OpenForms.OfType<MainForm>().Where(f => !f.IsDisposed);

    private static void Snapshot()
    {
        try
        {
            var slots = OpenWindows().Select(f => f.CurrentSlot()).ToList();
            // Once every window is closed the file is left alone, so the next startup restores the
            // last layout instead of an empty list.
            if (slots.Count == 0) return;               // everything closed: keep the last written state
            Directory.CreateDirectory(Dir);
            File.WriteAllText(RegistryFile, JsonSerializer.Serialize(slots, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { Log.Warning(ex, "ChartCentral: window registry save failed"); }
    }
}
