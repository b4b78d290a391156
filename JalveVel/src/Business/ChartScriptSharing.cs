using JalveVel.Edge.Scripting;
using Serilog;

namespace JalveVel.Business;

/// <summary>
/// The chart-script sharing-mode contract — each enum value, its wire
/// string and its default. Wire strings are lowercase; the parse ignores
/// case and surrounding whitespace.
/// </summary>
internal static class ChartScriptSharing
{
    /// <summary>
    /// The shared imported-scripts file name.
    /// </summary>
    public const string ImportedScriptsFileName = "ImportedScripts.xml";

    /// <summary>Parses a wire value; empty or unknown values give the fallback.</summary>
    public static ChartScriptSharingMode Parse(string value, ChartScriptSharingMode fallback)
    {
        // An empty or whitespace value is not logged; only unknown text gets a warning.
        if (string.IsNullOrWhiteSpace(value))
            return fallback;

        switch (value.Trim().ToLowerInvariant())
        {
            case "embed":
                return ChartScriptSharingMode.Embed;
            case "view":
                return ChartScriptSharingMode.View;
            case "ref":
                return ChartScriptSharingMode.Ref;
            case "none":
                return ChartScriptSharingMode.None;
            default:
                Log.Warning("Unrecognised chart-script <Sharing> value '{Value}' — using {Fallback}", value, fallback);
                return fallback;
        }
    }

    /// <summary>The lowercase wire string of a mode.</summary>
    public static string ToWire(ChartScriptSharingMode mode) => mode.ToString().ToLowerInvariant();

    /// <summary>Product default by script-file identity:
    /// shipped-with-JalveVel files default to "ref", every
    /// other file defaults to "embed".</summary>
    public static ChartScriptSharingMode DefaultForFile(string xmlFileName)
        => ChartScriptLibrary.AllProtectedSystemScriptFilenames.Contains(
               Path.GetFileName(xmlFileName ?? ""), StringComparer.OrdinalIgnoreCase)
            ? ChartScriptSharingMode.Ref
            : ChartScriptSharingMode.Embed;

    /// <summary>Why the fallback default is what it is.</summary>
    public static string DescribeDefault(string xmlFileName)
        => ChartScriptLibrary.AllProtectedSystemScriptFilenames.Contains(
               Path.GetFileName(xmlFileName ?? ""), StringComparer.OrdinalIgnoreCase)
            ? "shipped with JalveVel"
            : "this file sets no restriction";

    /// <summary>
    /// Whether the file is one of the protected system script files.
    /// </summary>
    public static bool IsSystemDelivered(string xmlFileName)
        => ChartScriptLibrary.AllProtectedSystemScriptFilenames.Contains(
               Path.GetFileName(xmlFileName ?? ""), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Whether a received script may be promoted to embedded.
    /// </summary>
    public static bool MayPromoteToEmbed(ChartScriptSharingMode effective)
        => effective == ChartScriptSharingMode.View;

    /// <summary>Whether the mode's source may leave this machine.</summary>
    public static bool SourceMayTravel(ChartScriptSharingMode mode)
        => mode is ChartScriptSharingMode.Embed or ChartScriptSharingMode.View;

    /// <summary>Whether the mode's scripts may be kept locally.</summary>
    public static bool MayBeKept(ChartScriptSharingMode mode)
        => mode == ChartScriptSharingMode.Embed;

    /// <summary>
    /// Whether the mode refuses live sharing of the source.
    /// </summary>
    public static bool BlocksLiveSharing(ChartScriptSharingMode mode)
        => mode == ChartScriptSharingMode.None;
}
