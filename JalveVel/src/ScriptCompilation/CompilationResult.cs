/*
 * Bundles a script compilation's emit result, emitted assembly bytes and security violation list
 * into one read-only result.
 */
using System;
using System.Collections.Generic;
using Microsoft.CodeAnalysis.Emit;

namespace JalveVel.ScriptCompilation
{
    public class CompilationResult
    {
        public EmitResult EmitResult { get; }
        public byte[]? CompiledAssembly { get; }
        public IReadOnlyList<string> SecurityViolations { get; }

        public CompilationResult(
            EmitResult emitResult,
            byte[]? compiledAssembly,
            IReadOnlyList<string>? securityViolations = null)
        {
            EmitResult = emitResult ?? throw new ArgumentNullException(nameof(emitResult));
            CompiledAssembly = compiledAssembly;
            // A null list becomes empty, so Success can read Count without a null check.
            SecurityViolations = securityViolations ?? Array.Empty<string>();
        }

        /// <summary>
        /// Needs a successful emit, non-null bytes and zero violations, so a clean emit with any
        /// violation still fails.
        /// </summary>
        public bool Success => EmitResult.Success && CompiledAssembly != null && SecurityViolations.Count == 0;
    }
}
