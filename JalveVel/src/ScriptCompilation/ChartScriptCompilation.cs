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
    // The engine and what it stands on: its references loaded, then every loaded assembly with a file.
    private static readonly Lazy<List<MetadataReference>> References = new Lazy<List<MetadataReference>>(() =>
    {
        foreach (var name in typeof(FormulaBase).Assembly.GetReferencedAssemblies())
            try { AppDomain.CurrentDomain.Load(name); } catch (IOException) { }
        return AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location))
            .GroupBy(a => a.GetName().Name).Select(g => (MetadataReference)MetadataReference.CreateFromFile(g.First().Location)).ToList();
    });

    public static CompilationResult CompileAssemblyFromSource(string source, string assemblyName)
    {
        SyntaxTree tree = CSharpSyntaxTree.ParseText(source, path: assemblyName + ".cs");
        CSharpCompilation compilation = CSharpCompilation.Create(assemblyName, new[] { tree }, References.Value,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: OptimizationLevel.Release));
        IReadOnlyList<string> violations = ChartScriptSecurityValidator.FindViolations(compilation, tree);
        using var image = new MemoryStream();
        var emitResult = compilation.Emit(image);
        return new CompilationResult(emitResult, emitResult.Success && violations.Count == 0 ? image.ToArray() : null, violations);
    }
}
