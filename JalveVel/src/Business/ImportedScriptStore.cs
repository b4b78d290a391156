using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using JalveVel.Controls.BarChart;
using JalveVel.Core;

namespace JalveVel.Business;

/// <summary>
/// Shared BarChart scripts imported from the forum, stored in
/// <c>PathResolver.ImportedScriptsXml</c> plus a compiled DLL at
/// <c>PathResolver.ImportedScriptsDll</c>.
/// Every imported script lands under one namespace node per origin,
/// so the function key is <c>Origin.Name</c>.
/// <para>
/// Per-script provenance (origin, author code, display name, post
/// token, timestamp, sharing mode, source hash) lives in a sidecar JSON.
/// Re-importing an identical script (the source-hash match) is a no-op.
/// </para>
/// </summary>
internal static class ImportedScriptStore
{
    /// <summary>
    /// Origins and names end up as identifiers in the compiled DLL and as keys in the sidecar: a
    /// letter or underscore, then up to 63 more letters, digits or underscores, so 64 characters at
    /// most.
    /// </summary>
    private static readonly Regex IdentifierPattern = new(@"^[A-Za-z_][A-Za-z0-9_]{0,63}\z");

    /// <summary>One provenance record, keyed by <c>Origin.Name</c>
    /// (case-insensitive).</summary>
    internal sealed class ImportRecord
    {
        [JsonPropertyName("origin")] public string? Origin { get; set; }
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("authorCode")] public string? AuthorCode { get; set; }
        [JsonPropertyName("authorDisplayName")] public string? AuthorDisplayName { get; set; }
        [JsonPropertyName("postToken")] public string? PostToken { get; set; }
        [JsonPropertyName("importedUtc")] public DateTime ImportedUtc { get; set; }
        [JsonPropertyName("sharing")] public string? Sharing { get; set; }
        [JsonPropertyName("sourceHash")] public string? SourceHash { get; set; }
        [JsonIgnore] public string Key => MakeKey(Origin, Name);
    }

    /// <summary>
    /// Upper-casing makes "Acme.Trend" and "acme.TREND" the same key, which matches the
    /// case-insensitive lookups done on the XML.
    /// </summary>
    private static string MakeKey(string? origin, string? name) =>
        ((origin ?? "") + "." + (name ?? "")).ToUpperInvariant();

    /// <summary>SHA256 (first 32 hex chars) of the source
    /// text — identical-content detection for the confirm dialog.</summary>
    internal static string HashSource(string source)
    {
        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(source ?? ""));
        // Only the first 32 hex characters are kept, i.e. the first 16 of the 32 hash bytes. A
        // null source hashes the same as an empty one.
        return Convert.ToHexString(bytes)[..32];
    }

    // ---- Provenance sidecar ------------------------------------------------

    private static Dictionary<string, ImportRecord> LoadProvenance()
    {
        var map = new Dictionary<string, ImportRecord>(StringComparer.OrdinalIgnoreCase);
        string p = PathResolver.ImportedScriptsProvenanceJson;
        if (!File.Exists(p)) return map;
        try
        {
            // A JSON "null" body gives an empty map rather than an exception. Records without a
            // Name are dropped, and when two records share a key the later one wins.
            var list = JsonSerializer.Deserialize<List<ImportRecord>>(File.ReadAllText(p)) ?? new();
            foreach (var r in list)
                if (r?.Name != null) map[r.Key] = r;
        }
        // A corrupt sidecar must not strand scripts whose XML is intact.
        catch (Exception ex) { Serilog.Log.Warning(ex, "Imported-script provenance unreadable at {Path}; starting a new one", p); }
        return map;
    }

    private static void SaveProvenance(Dictionary<string, ImportRecord> map)
    {
        try
        {
            // Sorting by key keeps the file order stable from one save to the next.
            var list = map.Values.OrderBy(r => r.Key).ToList();
            string json = JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(PathResolver.ImportedScriptsProvenanceJson, json);
        }
        catch (Exception ex)
        {
            // Provenance is metadata; the XML stays authoritative.
            Serilog.Log.Warning(ex, "Could not write imported-script provenance");
        }
    }

    internal static ImportRecord? GetRecord(string origin, string name) =>
        LoadProvenance().TryGetValue(MakeKey(origin, name), out var r) ? r : null;

    internal static List<ImportRecord> ListRecords() =>
        LoadProvenance().Values.OrderBy(r => r.Origin).ThenBy(r => r.Name).ToList();

    // ---- XML document ------------------------------------------------------

    /// <summary>Read the on-disk root, or a fresh one when the file does not
    /// exist. A file that exists but cannot be read throws.</summary>
    private static FormulaSpace LoadOrCreateRoot()
    {
        string xml = PathResolver.ImportedScriptsXml;
        if (File.Exists(xml))
        {
            try { return FormulaSpace.Read(xml); }
            catch (Exception ex)
            {
                // This throws instead of starting fresh, because a fresh root would be written
                // over the unreadable file and lose every script already in it.
                throw new InvalidOperationException(
                    "ImportedScripts.xml could not be read (" + ex.Message +
                    "). Move it aside to start a fresh imported-scripts library.", ex);
            }
        }
        // A fresh root only exists in memory. It reaches disk only when Save writes it.
        return new FormulaSpace
        {
            Name = "FML",
            Version = "1.0.0.0",
            Sharing = ChartScriptSharing.ToWire(ChartScriptSharingMode.Ref)
        };
    }

    internal static bool Exists(string origin, string name)
    {
        string xml = PathResolver.ImportedScriptsXml;
        if (!File.Exists(xml)) return false;
        try
        {
            var root = FormulaSpace.Read(xml);
            var space = FindOriginSpace(root, origin);
            return space != null && FindProgram(space, name) != null;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Could not read ImportedScripts.xml while checking {Origin}.{Name}", origin, name);
            // An unreadable file counts as "not present", so Save moves on to LoadOrCreateRoot,
            // and that is where the read error comes out.
            return false;
        }
    }

    private static FormulaSpace? FindOriginSpace(FormulaSpace root, string origin)
    {
        foreach (var ns in root.Namespaces)
            if (string.Equals(ns.Name, origin, StringComparison.OrdinalIgnoreCase)) return ns;
        return null;
    }

    private static FormulaProgram? FindProgram(FormulaSpace space, string name)
    {
        foreach (var p in space.Programs)
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return p;
        return null;
    }

    /// <summary>Result of an import: either a saved script (possibly
    /// `<c>Unchanged</c>` — an identical source, no rewrite) or a
    /// conflict the caller must resolve (`<c>NeedsConfirm</c>`).</summary>
    internal sealed class SaveOutcome
    {
        public string? Ref { get; set; }
        public bool Unchanged { get; set; }
        public bool NeedsConfirm { get; set; }
        public ImportRecord? Existing { get; set; }
    }

    /// <summary>
    /// Compile and persist one shared script under its origin space,
    /// named <c>Name</c>, so the key is the <c>Origin.Name</c> form.
    /// <para>The write sequence: read the file, find-or-create the origin
    /// space, remove any same-named program, append the new one, rewrite
    /// the XML, compile the DLL, then hot-load it via
    /// `<c>PluginManager.LoadNow</c>` so the script is usable without
    /// restarting. Only then is the provenance sidecar written.</para>
    /// </summary>
    internal static SaveOutcome Save(string origin, string name, string source,
        ImportRecord? provenance, bool overwrite)
    {
        if (!IdentifierPattern.IsMatch(origin ?? ""))
            throw new InvalidOperationException($"Invalid imported-script origin '{origin}'.");
        if (!IdentifierPattern.IsMatch(name ?? ""))
            throw new InvalidOperationException($"Invalid imported-script name '{name}'.");
        if (string.IsNullOrWhiteSpace(source))
            throw new InvalidOperationException("The shared script has no source to save.");

        string hash = HashSource(source);
        var existingRecords = LoadProvenance();
        existingRecords.TryGetValue(MakeKey(origin, name), out var existingRecord);

        // When there is no overwrite flag, an existing script is never touched. A matching hash
        // returns Unchanged. Any other case, including an existing script with no provenance
        // record, asks the caller to confirm.
        if (Exists(origin, name) && !overwrite)
        {
            // Identical source → no-op.
            if (existingRecord != null &&
                string.Equals(existingRecord.SourceHash, hash, StringComparison.OrdinalIgnoreCase))
            {
                return new SaveOutcome { Ref = origin + "." + name, Unchanged = true };
            }
            return new SaveOutcome { Ref = origin + "." + name, NeedsConfirm = true, Existing = existingRecord };
        }

        var root = LoadOrCreateRoot();
        var space = FindOriginSpace(root, origin);
        if (space == null)
        {
            // The first import from an origin creates its namespace node. Later imports add to
            // that node.
            space = new FormulaSpace(origin) { GroupOnly = false };
            root.AddFormulaSpace(space);
        }
        // The space description is overwritten only when a display name is given, so an import
        // without one keeps the earlier "Shared by" text.
        if (!string.IsNullOrWhiteSpace(provenance?.AuthorDisplayName))
            space.Description = "Shared by " + provenance!.AuthorDisplayName;

        // Replace a same-named program.
        var replace = FindProgram(space, name);
        // Removing before adding keeps one program per name, so the key Origin.Name always
        // resolves to a single script.
        if (replace != null) space.Programs.Remove(replace);

        // Parsing happens before anything is written. If the source fails to parse, the XML, DLL
        // and sidecar all stay as they were.
        var program = ScriptTextParser.Parse(name, source, false);
        space.AddFormulaProgram(program);

        // The XML is written first and the DLL compiled from the same root. If compiling or
        // loading throws, the XML already holds the new script but the sidecar does not, and the
        // hash check will not find it on the next import.
        root.Write(PathResolver.ImportedScriptsXml);
        root.Compile(PathResolver.ImportedScriptsDll);
        PluginManager.LoadNow(PathResolver.ImportedScriptsDll);

        // The caller's record object is filled in place. Origin, Name and SourceHash always come
        // from this call, not from the record that was passed in.
        provenance ??= new ImportRecord();
        provenance.Origin = origin;
        provenance.Name = name;
        provenance.SourceHash = hash;
        // A timestamp the caller supplied is kept. Only the default value gets the current time.
        if (provenance.ImportedUtc == default) provenance.ImportedUtc = DateTime.UtcNow;
        existingRecords[provenance.Key] = provenance;
        SaveProvenance(existingRecords);

        Serilog.Log.Information("Imported chart script {Ref} from post {Post}",
            origin + "." + name, provenance.PostToken ?? "(unknown)");
        return new SaveOutcome { Ref = origin + "." + name };
    }

    // ---- Removal -----------------------------------------------------------

    /// <summary>Remove every imported script (+ its provenance). Returns
    /// the number of scripts removed.</summary>
    internal static int RemoveAll()
    {
        // The count is only for reporting. If it cannot be read, the removal still goes ahead and
        // 0 is returned.
        int count = 0;
        try
        {
            var xml = PathResolver.ImportedScriptsXml;
            if (File.Exists(xml))
            {
                var root = FormulaSpace.Read(xml);
                foreach (var ns in root.Namespaces)
                    count += ns.Programs.Count;
            }
        }
        catch (Exception ex) { Serilog.Log.Warning(ex, "Could not count imported scripts before removal"); }

        // Each delete is independent. If one file is locked, the others are still removed and the
        // failure is logged.
        DeleteIfPresent(PathResolver.ImportedScriptsXml);
        DeleteIfPresent(PathResolver.ImportedScriptsProvenanceJson);
        DeleteIfPresent(PathResolver.ImportedScriptsDll);
        Serilog.Log.Information("Removed all imported chart scripts ({Count})", count);
        return count;
    }

    /// <summary>Remove one origin's imported scripts (+ their provenance)
    /// from disk and recompile the remainder.</summary>
    internal static int RemoveOrigin(string origin)
    {
        var xml = PathResolver.ImportedScriptsXml;
        if (!File.Exists(xml)) return 0;
        // Unlike Exists, an unreadable file throws here, before anything is changed.
        var root = FormulaSpace.Read(xml);
        var space = FindOriginSpace(root, origin);
        if (space == null) return 0;
        // The count is taken before the node is removed, so the return value is the number of
        // programs that origin had.
        int count = space.Programs.Count;
        space.Remove();
        root.Write(PathResolver.ImportedScriptsXml);
        root.Compile(PathResolver.ImportedScriptsDll);
        // Hot-load the recompiled root so the scripts disappear immediately.
        PluginManager.LoadNow(PathResolver.ImportedScriptsDll);
        var records = LoadProvenance();
        // Keys are copied into a list first, because the dictionary cannot be changed while it is
        // being enumerated.
        foreach (var key in records.Where(kv => string.Equals(
                kv.Value.Origin, origin, StringComparison.OrdinalIgnoreCase))
            .Select(kv => kv.Key).ToList())
            records.Remove(key);
        SaveProvenance(records);
        Serilog.Log.Information("Removed {Count} imported chart scripts from origin {Origin}", count, origin);
        return count;
    }

    private static void DeleteIfPresent(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) { Serilog.Log.Warning(ex, "Could not delete {Path}", path); }
    }
}
