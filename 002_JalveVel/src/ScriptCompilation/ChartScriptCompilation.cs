using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalveVel.Edge.Scripting;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace JalveVel.ScriptCompilation;

/// <summary>
/// Compiles generated chart-script C# with Roslyn into an assembly image. A script that binds to
/// anything ChartScriptSecurityValidator refuses gets no assembly.
/// </summary>
internal static class ChartScriptCompilation
{
    private static IReadOnlyList<MetadataReference> references;

    // The engine and what it stands on: every loaded assembly with a file.
    private static IReadOnlyList<MetadataReference> References()
    {
        typeof(FormulaBase).Assembly.GetReferencedAssemblies().ToList().ForEach(n => { try { AppDomain.CurrentDomain.Load(n); } catch (IOException) { } });
        return references ??= AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location))
            .GroupBy(a => a.GetName().Name).Select(g => MetadataReference.CreateFromFile(g.First().Location)).ToList();
    }

    public static CompilationResult CompileAssemblyFromSource(string source, string assemblyName)
    {
        SyntaxTree tree = CSharpSyntaxTree.ParseText(source, path: assemblyName + ".cs");
        CSharpCompilation compilation = CSharpCompilation.Create(assemblyName, new[] { tree }, References(),
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: OptimizationLevel.Release));
        IReadOnlyList<string> violations = ChartScriptSecurityValidator.FindViolations(compilation, tree);
        using var image = new MemoryStream();
        var emitResult = compilation.Emit(image);
        return new CompilationResult(emitResult, emitResult.Success && violations.Count == 0 ? image.ToArray() : null, violations);
    }
}
