using System;
using System.IO;
using JalveVel.Core;

namespace JalveVel.Tasks;

/// <summary>
/// Journal of the editor's script saves: one "UTC time, script reference" line each, in
/// ScriptJournal.txt beside the user's chart scripts.
/// </summary>
internal static class ScriptJournal
{
    public static void RecordSave(string scriptRef)
    {
        Directory.CreateDirectory(PathResolver.UserChartScriptsDir);
        File.AppendAllText(Path.Combine(PathResolver.UserChartScriptsDir, "ScriptJournal.txt"), $"{DateTime.UtcNow:o}\tsave\t{scriptRef}\r\n");
    }
}
