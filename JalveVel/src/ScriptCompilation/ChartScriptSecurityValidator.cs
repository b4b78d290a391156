using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace JalveVel.ScriptCompilation;

/// <summary>
/// Validates script binding safety against the pinned scaffold type allowlist.
///
/// Every named type or namespace that a name in the script's member declarations
/// resolves to must be one of:
///
///   - A pinned scaffold type: JalveVel.Edge.Scripting.FormulaData,
///     FormulaPackage, FormulaParamType, or IDataProvider.
///   - FormulaBase or one of its transitive base types — required because
///     scaffold methods return these types and the script must be able to
///     consume them.
///   - A safe BCL primitive (bool, string, numeric types).
///   - A source-declared type (the script's own Run method, nested types,
///     etc.).
/// </summary>
internal static class ChartScriptSecurityValidator
{
    private static readonly string[] ScaffoldTypeMetadataNames =
    {
        "JalveVel.Edge.Scripting.FormulaData",
        "JalveVel.Edge.Scripting.FormulaPackage",
        "JalveVel.Edge.Scripting.FormulaParamType",
        "JalveVel.Edge.Scripting.DataProvider.IDataProvider"
    };

    private static readonly HashSet<SpecialType> AllowedPrimitives = new()
    {
        SpecialType.System_Boolean,
        SpecialType.System_Char,
        SpecialType.System_SByte,
        SpecialType.System_Byte,
        SpecialType.System_Int16,
        SpecialType.System_UInt16,
        SpecialType.System_Int32,
        SpecialType.System_UInt32,
        SpecialType.System_Int64,
        SpecialType.System_UInt64,
        SpecialType.System_Single,
        SpecialType.System_Double,
        SpecialType.System_Decimal,
        SpecialType.System_String
    };

    /// <summary>
    /// Returns unauthorized binding violations encountered in the script tree.
    /// A non-empty list blocks script activation.
    /// </summary>
    public static IReadOnlyList<string> FindViolations(CSharpCompilation compilation, SyntaxTree tree)
    {
        List<string> violations = new();
        HashSet<string> reported = new();
        SyntaxNode root = tree.GetRoot();

        // 1. Build allowed-type closures.
        HashSet<INamedTypeSymbol> allowedTypes = new(SymbolEqualityComparer.Default);
        List<INamedTypeSymbol> initialTypes = new();

        INamedTypeSymbol? formulaBase = compilation.GetTypeByMetadataName("JalveVel.Edge.Scripting.FormulaBase");
        if (formulaBase != null)
        {
            // Closure: FormulaBase and all of its transitive base types. The
            // scaffold methods return types in this hierarchy so scripts must
            // be able to mention them.
            for (INamedTypeSymbol? current = formulaBase;
                 current != null && current.SpecialType != SpecialType.System_Object;
                 current = current.BaseType)
            {
                allowedTypes.Add(current);
                initialTypes.Add(current);
            }
        }

        foreach (string metaName in ScaffoldTypeMetadataNames)
        {
            INamedTypeSymbol? inputType = compilation.GetTypeByMetadataName(metaName);
            if (inputType != null)
            {
                allowedTypes.Add(inputType);
                initialTypes.Add(inputType);
            }
        }

        // 2. Compute allowed namespaces from those types' containing namespaces.
        HashSet<string> allowedNamespaces = new();
        foreach (INamedTypeSymbol? type in allowedTypes)
        {
            for (INamespaceSymbol? ns = type.ContainingNamespace; ns != null && !ns.IsGlobalNamespace; ns = ns.ContainingNamespace)
            {
                allowedNamespaces.Add(ns.ToDisplayString());
            }
        }

        // 3. Allowed member names: every member declared by an allowed type,
        //    plus the type names themselves. Names in this set skip semantic
        //    resolution.
        HashSet<string> allowedMemberNames = new();
        foreach (INamedTypeSymbol? type in initialTypes)
        {
            allowedMemberNames.Add(type.Name);
            foreach (ISymbol? member in type.GetMembers())
            {
                allowedMemberNames.Add(member.Name);
            }
        }

        // 3b. Declared identifiers in the source tree. Names shared with
        //     script-local declarations (classes, fields, properties,
        //     methods, parameters) are semantically resolved, not skipped.
        HashSet<string> declaredIdentifiers = new();
        List<SyntaxNode> memberDeclarations = new();
        foreach (SyntaxNode node in root.DescendantNodes())
        {
            switch (node)
            {
                case ClassDeclarationSyntax c:
                    declaredIdentifiers.Add(c.Identifier.ValueText);
                    break;
                case PropertyDeclarationSyntax p:
                    declaredIdentifiers.Add(p.Identifier.ValueText);
                    break;
                case VariableDeclaratorSyntax v:
                    declaredIdentifiers.Add(v.Identifier.ValueText);
                    break;
                case ParameterSyntax par:
                    declaredIdentifiers.Add(par.Identifier.ValueText);
                    break;
                case MethodDeclarationSyntax m:
                    declaredIdentifiers.Add(m.Identifier.ValueText);
                    break;
            }

            if (node is MemberDeclarationSyntax and not BaseTypeDeclarationSyntax and not BaseNamespaceDeclarationSyntax)
            {
                memberDeclarations.Add(node);
            }
        }

        // 4. Walk SimpleName expressions inside the script's own member
        //    declarations; we only police what the user wrote.
        //
        //    Names that are not skipped by the sets above are resolved
        //    semantically and their symbols checked against the allowlist.
        //    Names that fail resolution are not reported here unless they
        //    bind late.
        SemanticModel? semanticModel = null;
        foreach (SyntaxNode memberDeclaration in memberDeclarations)
        {
            List<SimpleNameSyntax>? unresolved = null;
            foreach (SimpleNameSyntax node in memberDeclaration.DescendantNodes().OfType<SimpleNameSyntax>())
            {
                string name = node.Identifier.ValueText;
                bool isMemberAccessRightSide =
                    (node.Parent as MemberAccessExpressionSyntax)?.Name == node ||
                    (node.Parent as QualifiedNameSyntax)?.Right == node;

                // On the right side of a member access only scaffold member
                // names are skipped; elsewhere they are skipped only when no
                // script-local declaration shares the name.
                bool isAllowed = isMemberAccessRightSide
                    ? allowedMemberNames.Contains(name)
                    : allowedMemberNames.Contains(name) && !declaredIdentifiers.Contains(name);
                if (isAllowed)
                {
                    continue;
                }

                (unresolved ??= new List<SimpleNameSyntax>()).Add(node);
            }

            if (unresolved == null)
            {
                continue;
            }

            semanticModel ??= compilation.GetSemanticModel(tree);
            foreach (SimpleNameSyntax node in unresolved)
            {
                SymbolInfo info = semanticModel.GetSymbolInfo(node);
                ISymbol? symbol = info.Symbol;
                if (symbol == null)
                {
                    if (info.CandidateReason == CandidateReason.LateBound)
                    {
                        Report(reported, violations, $"dynamic {node.Identifier.ValueText}");
                    }
                    continue;
                }

                CheckSymbol(symbol, allowedTypes, allowedNamespaces, reported, violations);
            }
        }

        return violations;
    }

    private static void CheckSymbol(
        ISymbol symbol,
        HashSet<INamedTypeSymbol> allowedTypes,
        HashSet<string> allowedNamespaces,
        HashSet<string> reported,
        List<string> violations)
    {
        switch (symbol.Kind)
        {
            case SymbolKind.Namespace:
                INamespaceSymbol ns = (INamespaceSymbol)symbol;
                if (ns.IsGlobalNamespace)
                {
                    return;
                }
                if (ns.Locations.Any(l => l.IsInSource))
                {
                    return;
                }
                string nsName = ns.ToDisplayString();
                if (!allowedNamespaces.Contains(nsName))
                {
                    Report(reported, violations, $"namespace {nsName}");
                }
                break;

            case SymbolKind.NamedType:
                CheckType((INamedTypeSymbol)symbol, null, allowedTypes, reported, violations);
                break;

            case SymbolKind.Field:
            case SymbolKind.Property:
            case SymbolKind.Method:
            case SymbolKind.Event:
                INamedTypeSymbol? containing = symbol.ContainingType;
                if (containing == null)
                {
                    return;
                }
                CheckType(containing, symbol.Name, allowedTypes, reported, violations);
                break;

            default:
                // Local variables, parameters, labels, aliases, etc.
                return;
        }
    }

    private static void CheckType(
        INamedTypeSymbol? type,
        string? memberName,
        HashSet<INamedTypeSymbol> allowedTypes,
        HashSet<string> reported,
        List<string> violations)
    {
        if (type == null)
        {
            return;
        }

        if (type.TypeKind == TypeKind.Error)
        {
            // Unresolved type — the script's other compiler diagnostics
            // already reported this; double-reporting is noise.
            return;
        }

        if (AllowedPrimitives.Contains(type.SpecialType))
        {
            return;
        }

        if (type.Locations.Any(l => l.IsInSource))
        {
            // The script's own declarations (Run methods, nested types, etc.).
            return;
        }

        if (allowedTypes.Contains(type))
        {
            return;
        }

        if (!type.OriginalDefinition.Equals(type, SymbolEqualityComparer.Default) &&
            allowedTypes.Contains(type.OriginalDefinition))
        {
            return;
        }

        string what = type.ToDisplayString();
        if (memberName != null)
        {
            what = $"{what}.{memberName}";
        }
        Report(reported, violations, what);
    }

    private static void Report(HashSet<string> reported, List<string> violations, string what)
    {
        if (reported.Add(what))
        {
            violations.Add(what);
        }
    }
}
