using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Xml;
using JalveVel.Business;
using JalveVel.Core;
using Serilog;

namespace JalveVel.Business;

/// <summary>One chart-script file whose compiled DLL needs rebuilding.</summary>
public sealed class ChartScriptRebuildItem
{
    public string XmlPath { get; init; }
    public string DllPath { get; init; }
    public string Name { get; init; }
    public int ScriptCount { get; init; }
    public string Reason { get; init; }
}

/// <summary>
/// Finds the user's chart-script collections that still need recompiling
/// with the CURRENT script engine.
///
/// A compiled DLL is current when the manifest records it as built with the
/// current script ABI and it references this engine assembly with the same
/// version and public-key token.
/// </summary>
public static class ChartScriptRebuildScanner
{
    /// <summary>
    /// Stops RecordCompiled from rewriting the local manifest while another thread reads it.
    /// </summary>
    private static readonly object manifestLock = new();
    private static readonly AssemblyName EngineIdentity = typeof(ChartScriptRebuildScanner).Assembly.GetName();
    private static readonly string MyScriptsFileName = Path.GetFileName(PathResolver.MyScriptsXml);

    // SCRIPT ENGINE ABI VERSION — bump whenever a change would alter what a
    // compiled chart-script DLL needs from the engine.
    public const int ScriptAbiVersion = 2;
    /// <summary>
    /// Lists the shipped scripts; the local manifest overrides its entries.
    /// </summary>
    private const string ShippedManifestFileName = "_shipped.txt";
    private const string LocalManifestFileName   = "_compiledby.txt";

    public static List<ChartScriptRebuildItem> Scan()
    {
        var result = new List<ChartScriptRebuildItem>();
        var xmlDir = PathResolver.UserChartScriptsDir;

        if (!Directory.Exists(xmlDir))
            return result;

        var dllDir = PathResolver.ChartScriptCompiledDir;
        Dictionary<string, int> manifest;

        // The manifest is read once for each scan, not once for each file.
        lock (manifestLock)
        {
            // Shipped-script manifest first, then the local one;
            // the local one wins on conflict.
            manifest = ReadManifest(Path.Combine(dllDir, ShippedManifestFileName));
            foreach (var kv in ReadManifest(Path.Combine(dllDir, LocalManifestFileName)))
                manifest[kv.Key] = kv.Value;
        }

        foreach (var xmlPath in Directory.EnumerateFiles(xmlDir, "*.xml"))
        {
            string xmlName = Path.GetFileName(xmlPath);
            // For example, "Foo.xml" gives "Foo_xml.dll".
            string dllName = xmlName.Replace('.', '_') + ".dll";
            string dllPath = Path.Combine(dllDir, dllName);
            bool hasDll    = File.Exists(dllPath);
            bool inManifest = manifest.ContainsKey(xmlName);

            // MyScripts is always checked; other files are checked only if some generation ever
            // compiled them.
            if (!string.Equals(xmlName, MyScriptsFileName, StringComparison.OrdinalIgnoreCase) &&
                !hasDll && !HasLegacyBuild(dllName) && !inManifest)
            {
                Log.Debug("Chart script rebuild: ignoring {File} - no compiled output in any generation", xmlName);
                continue;
            }

            // The checks go from cheapest to dearest: file exists, then manifest ABI, then reading
            // the DLL metadata.
            string why;
            if (!hasDll)
                why = "not yet compiled for this version";
            else if (!manifest.TryGetValue(xmlName, out int compiledAbi) || compiledAbi != ScriptAbiVersion)
                why = "not recorded as built by the current script engine";
            else if (ReferencesCurrentEngine(dllPath, out string detail))
                continue;
            else
            {
                Log.Warning("Chart script rebuild: {File} is vouched for but {Detail}", dllName, detail);
                why = "built against a different script engine";
            }

            result.Add(new ChartScriptRebuildItem
            {
                XmlPath     = xmlPath,
                DllPath     = dllPath,
                Name        = Path.GetFileNameWithoutExtension(xmlPath),
                ScriptCount = CountScripts(xmlPath),
                Reason      = why
            });
        }

        if (result.Count > 0)
            Log.Information("Chart script rebuild: {Count} file(s) need recompiling ({Scripts} scripts total)",
                            result.Count, result.Sum(i => i.ScriptCount));

        return result;
    }

    /// <summary>
    /// True when the DLL exists, the manifest records it as built with the
    /// current script ABI, and it references this engine assembly the way
    /// the running engine is built.
    /// </summary>
    public static bool IsCurrent(string xmlPath, string dllPath)
    {
        if (!File.Exists(dllPath))
            return false;

        var name = Path.GetFileName(xmlPath);

        lock (manifestLock)
        {
            var dllDir = PathResolver.ChartScriptCompiledDir;

            // Shipped-script manifest first, the local one second
            // and winning on conflict.
            var manifest = ReadManifest(Path.Combine(dllDir, ShippedManifestFileName));
            foreach (var kv in ReadManifest(Path.Combine(dllDir, LocalManifestFileName)))
                manifest[kv.Key] = kv.Value;

            // A missing entry counts as out of date, so a DLL with no manifest record is never
            // current.
            if (!manifest.TryGetValue(name, out int compiledAbi) || compiledAbi != ScriptAbiVersion)
                return false;
        }

        return ReferencesCurrentEngine(dllPath, out _);
    }

    /// <returns>true = references this engine assembly with the same version
    /// and public-key token; false + detail = why it does not.</returns>
    private static bool ReferencesCurrentEngine(string dllPath, out string detail)
    {
        // An unsigned engine has no token; the empty array then matches only unsigned references.
        byte[] engineToken = EngineIdentity.GetPublicKeyToken() ?? Array.Empty<byte>();

        try
        {
            using var stream   = File.OpenRead(dllPath);
            using var peReader = new PEReader(stream);
            var metadata       = peReader.GetMetadataReader();

            foreach (var handle in metadata.AssemblyReferences)
            {
                var reference = metadata.GetAssemblyReference(handle);
                // Only the first reference to the engine name is checked; its outcome is final.
                if (!string.Equals(metadata.GetString(reference.Name), EngineIdentity.Name, StringComparison.OrdinalIgnoreCase))
                    continue;

                byte[] token = PublicKeyTokenOf(metadata, reference);
                if (reference.Version == EngineIdentity.Version && token.SequenceEqual(engineToken))
                {
                    detail = null;
                    return true;
                }

                detail = $"references {EngineIdentity.Name} {reference.Version}/{Hex(token)} but this build is {EngineIdentity.Version}/{Hex(engineToken)}";
                return false;
            }

            detail = "does not reference " + EngineIdentity.Name;
            return false;
        }
        catch (Exception ex)
        {
            detail = $"could not be read ({ex.GetType().Name}: {ex.Message})";
            return false;
        }
    }

    /// <summary>
    /// The public-key token of an assembly reference; a full public key is
    /// reduced to its token (last 8 bytes of its SHA-1 hash, reversed).
    /// </summary>
    private static byte[] PublicKeyTokenOf(MetadataReader metadata, AssemblyReference reference)
    {
        byte[] blob = metadata.GetBlobBytes(reference.PublicKeyOrToken);
        // A blob without the PublicKey flag is already a token, or is empty when the reference is
        // unsigned.
        if (blob.Length == 0 || (reference.Flags & AssemblyFlags.PublicKey) == 0)
            return blob;

        // Example: if the SHA-1 hash ends in bytes b12..b19, the token is b19..b12.
        byte[] token = SHA1.HashData(blob).Skip(12).ToArray();
        Array.Reverse(token);
        return token;
    }

    private static string Hex(byte[] bytes)
        => bytes.Length == 0 ? "unsigned" : Convert.ToHexString(bytes).ToLowerInvariant();

    /// <summary>
    /// Reads the "name=abi" records of a manifest file; blank lines and
    /// lines starting with '#' are ignored.
    /// </summary>
    private static Dictionary<string, int> ReadManifest(string path)
    {
        var entries = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(path))
                return entries;

            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;

                // The last '=' is used, so a name that itself contains '=' still parses.
                int eq = line.LastIndexOf('=');
                // Lines with no name or a value that is not an integer are skipped quietly.
                if (eq > 0 && int.TryParse(line[(eq + 1)..], out int abi))
                    entries[line[..eq].Trim()] = abi;
            }
        }
        catch (Exception ex)
        {
            // An unreadable manifest gives whatever was parsed so far, and the files then look out
            // of date instead of causing an error.
            Log.Warning(ex, "Could not read chart script manifest {Path}", path);
        }

        return entries;
    }

    /// <summary>
    /// Stamps a just-compiled file with the CURRENT engine ABI in the local
    /// manifest, so the next scan sees it as built by the current engine.
    /// </summary>
    public static void RecordCompiled(string xmlPath)
    {
        var name = Path.GetFileName(xmlPath);
        lock (manifestLock)
        {
            try
            {
                var path    = Path.Combine(PathResolver.ChartScriptCompiledDir, LocalManifestFileName);
                // The file is read again inside the lock so entries written at the same time are
                // not lost.
                var entries = ReadManifest(path);
                entries[name] = ScriptAbiVersion;
                Directory.CreateDirectory(PathResolver.ChartScriptCompiledDir);
                // Sorted output keeps the file stable from one write to the next.
                File.WriteAllLines(path, entries.OrderBy(e => e.Key)
                                                .Select(e => $"{e.Key}={e.Value}"));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not record {File} in the compiled chart script manifest", name);
            }
        }
    }

    /// <summary>
    /// Counts a DLL in any of the legacy compiled-script directories as
    /// "has compiled output".
    /// </summary>
    private static bool HasLegacyBuild(string dllName)
    {
        foreach (var dir in PathResolver.LegacyChartScriptCompiledDirs)
            if (File.Exists(Path.Combine(dir, dllName)))
                return true;

        return false;
    }

    private static int CountScripts(string xmlPath)
    {
        try
        {
            int n = 0;
            var settings = new XmlReaderSettings { IgnoreComments = true, IgnoreWhitespace = true };
            using var reader = XmlReader.Create(xmlPath, settings);
            while (reader.Read())
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "Program")
                    n++;
            return n;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Could not count scripts in {File}", Path.GetFileName(xmlPath));
            return 0;
        }
    }
}
