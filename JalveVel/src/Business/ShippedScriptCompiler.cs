using JalveVel.Controls.BarChart;
using JalveVel.ScriptCompilation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace JalveVel.Business;

internal static class ShippedScriptCompiler
{
    private const int AttachParentProcess = -1;

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int dwProcessId);

    public static int RunFromCommandLine(string[] args)
    {
        // Attaches to the parent process's console so the Console output below reaches the shell
        // that launched the program.
        // kernel32 exists on Windows only (Mono elsewhere); the output then goes to stdout as is.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) AttachConsole(AttachParentProcess);

        int i = Array.IndexOf(args, "--compile-scripts");
        // At least two arguments must follow the flag. For example, with the flag at index 0, args
        // needs a Length of 3 or more.
        if (i < 0 || args.Length < i + 3)
        {
            Console.WriteLine("Usage: JalveVelPro.exe --compile-scripts <xmlDir> <outDir>");
            return 1;
        }

        string srcDir = Path.GetFullPath(args[i + 1]);
        string outDir = Path.GetFullPath(args[i + 2]);
        if (!Directory.Exists(srcDir))
        {
            Console.WriteLine("XML directory not found: " + srcDir);
            return 1;
        }

        // Sorted so that the console listing and the manifest lines come out in a stable order
        // from run to run.
        var branches = Directory.EnumerateFiles(srcDir, "*.xml")
                                .OrderBy(f => f)
                                .ToList();
        if (branches.Count == 0)
        {
            Console.WriteLine("No .xml files in " + srcDir);
            return 1;
        }

        Directory.CreateDirectory(outDir);

        // Reproducible: the output may not depend on what a previous run left behind.
        foreach (var stale in Directory.EnumerateFiles(outDir, "*_xml.dll"))
        {
            File.Delete(stale);
        }

        var shipped = new List<string>();
        int failed = 0;

        foreach (string xml in branches)
        {
            string name = Path.GetFileName(xml);
            // Every '.' becomes '_', so "Foo.xml" produces "Foo_xml.dll". That matches the
            // "*_xml.dll" pattern cleared above, so each run removes its own earlier outputs.
            string dll = Path.Combine(outDir, name.Replace('.', '_') + ".dll");

            Console.Write($"  {name,-40} ");
            try
            {
                // No source save: the build must not dirty the committed XML just to compile it.
                FormulaSpace space = FormulaSpace.Read(xml)
                    ?? throw new InvalidDataException("file could not be read as a formula space");

                CompilationResult result = space.Compile(dll);

                if (!result.Success)
                {
                    failed++;
                    Console.WriteLine("FAILED");
                    // Only the first 10 errors and the first 10 violations are printed per file,
                    // which keeps the log short.
                    foreach (string d in result.EmitResult.Diagnostics
                            .Where(d => d.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Error)
                            .Take(10).Select(d => d.GetMessage()))
                    {
                        Console.WriteLine("      " + d);
                    }
                    foreach (string v in result.SecurityViolations.Take(10))
                    {
                        Console.WriteLine("      " + v);
                    }
                    continue;
                }

                Console.WriteLine("ok");

                // Vouch for the file only when it is what ships.
                //
                // MyScripts.xml is deliberately absent. MyScripts_xml.dll IS
                // shipped, but a deploy will not install it over a user's own
                // MyScripts - user work is preserved across upgrades - so the
                // DLL in that folder may be the user's, not the build's.
                if (!name.Equals("MyScripts.xml", StringComparison.OrdinalIgnoreCase))
                {
                    shipped.Add($"{name}=2");
                }
            }
            catch (Exception ex)
            {
                // A file that throws counts as failed, just like one that compiles with errors.
                // The loop carries on so that every file still gets reported.
                failed++;
                Console.WriteLine("FAILED: " + ex.Message);
            }
        }

        // Every branch, or none.
        if (failed == 0)
        {
            // Overwrites any existing manifest. Lines are joined with "\n" and end with a trailing
            // newline.
            File.WriteAllText(
                Path.Combine(outDir, "_shipped.txt"),
                string.Join("\n", new[]
                {
                    "# GENERATED by Tools\\build-shipped-scripts.ps1 - do not hand-edit.",
                    "# Vouches that the DLLs beside this file were built at the given script ABI",
                    "# (ChartScriptRebuildScanner.ScriptAbiVersion), so users do not recompile them.",
                    "# MyScripts.xml is DELIBERATELY absent even though MyScripts_xml.dll ships: the",
                    "# deploy preserves an existing user's MyScripts rather than overwriting it, so a",
                    "# shipped claim about it would be false on every upgrade.",
                }.Concat(shipped)) + "\n");
        }
        else
        {
            Console.WriteLine($"{failed} file(s) failed - _shipped.txt NOT written.");
        }

        Console.WriteLine($"Done: {branches.Count - failed}/{branches.Count} compiled to {outDir}");
        // Exit codes are 1 for usage or input problems, 2 when any file failed to compile, and 0
        // otherwise.
        return failed == 0 ? 0 : 2;
    }
}
