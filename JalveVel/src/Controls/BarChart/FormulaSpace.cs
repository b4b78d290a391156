/*
 * Reads and writes chart-script namespace trees as XML, and turns them into C# source and a
 * compiled assembly. Parent links are not stored in the XML. Read, FindFormulaProgramByName and
 * CSharpSource rebuild them through Link, and the Add methods set them one at a time. For each
 * program, AppendClass splits the script into statements, translates each expression token by
 * token and turns annotations into attributes. It then writes a FormulaBase subclass whose
 * constructor registers the parameters and whose Run method returns the outputs. Compile feeds the
 * whole tree's source to ChartScriptCompilation and writes the DLL only when that succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using JalveVel.Business;
using JalveVel.Edge;
using JalveVel.Edge.Scripting;
using JalveVel.ScriptCompilation;
using Microsoft.CodeAnalysis.CSharp;

namespace JalveVel.Controls.BarChart
{
    /// <summary>
    /// A chart-script namespace as stored in a script XML file: its programs and child namespaces.
    /// The root (Name "FML") is the C# namespace the scripts compile into; a GroupOnly child only
    /// groups programs and adds nothing to their names.
    /// </summary>
    [XmlRoot("FormulaSpace")]
    public class FormulaSpace
    {
        /// <summary>
        /// Built once and reused by every Read and Write.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(FormulaSpace));

        [XmlAttribute] public string Name = "";
        [XmlAttribute] public string Version = "";
        [XmlAttribute] public string Description = "";
        [XmlAttribute] public string Sharing = "";
        [XmlAttribute] public bool GroupOnly;
        [XmlElement("Namespace")] public FormulaSpaceCollection Namespaces = new FormulaSpaceCollection();
        [XmlElement("Program")] public FormulaProgramCollection Programs = new FormulaProgramCollection();
        /// <summary>
        /// Null on the root. NamespacedName stops at the space whose Parent is null, so the root's
        /// name never appears in a script name.
        /// </summary>
        [XmlIgnore] public FormulaSpace Parent;

        public FormulaSpace() { }

        public FormulaSpace(string name) { Name = name; }

        public static FormulaSpace Read(string path)
        {
            using var reader = new StreamReader(path);
            return Read(reader);
        }

        public static FormulaSpace Read(StreamReader reader)
        {
            // Deserialization leaves every Parent null, so Link must run before anything walks
            // upward.
            var fs = (FormulaSpace)Serializer.Deserialize(reader);
            fs.Link();
            return fs;
        }

        public void Write(string path)
        {
            using var writer = XmlWriter.Create(path, new XmlWriterSettings { Indent = true });
            Serializer.Serialize(writer, this);
        }

        // Sets the Parent links below this space (programs may be added straight to Programs).
        private void Link()
        {
            // Parameters get their Parent here too, so one Link call fixes the whole subtree.
            foreach (FormulaProgram p in Programs)
            {
                p.Parent = this;
                foreach (FormulaParam fp in p.Params) fp.Parent = p;
            }
            foreach (FormulaSpace ns in Namespaces)
            {
                ns.Parent = this;
                ns.Link();
            }
        }

        public void AddFormulaSpace(FormulaSpace fs)
        {
            fs.Parent = this;
            Namespaces.Add(fs);
        }

        public void AddFormulaProgram(FormulaProgram fp)
        {
            fp.Parent = this;
            Programs.Add(fp);
        }

        /// <summary>
        /// Only detaches from the parent's list; this space keeps its Parent reference, and on the
        /// root nothing happens.
        /// </summary>
        public void Remove() => Parent?.Namespaces.Remove(this);

        /// <summary>The sharing mode set here or on the nearest ancestor; null when none is.</summary>
        public string EffectiveSharing() => !string.IsNullOrEmpty(Sharing) ? Sharing : Parent?.EffectiveSharing();

        /// <summary>The first program of that name in this tree, ignoring case.</summary>
        public FormulaProgram FindFormulaProgramByName(string name)
        {
            // Links first, so programs added straight to Programs are found with their Parent set.
            Link();
            foreach (FormulaProgram p in Programs)
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return p;
            // Depth-first: this space's own programs first, then each child in order. The lazy
            // Select stops at the first child that finds a match.
            return Namespaces.Select(ns => ns.FindFormulaProgramByName(name)).FirstOrDefault(p => p != null);
        }

        /// <summary>Removes every program of that name in this tree; true when one was removed.</summary>
        public bool DeleteFormulaProgramByName(string name)
        {
            bool deleted = false;
            // The matches are copied with ToList so removing them doesn't change the collection
            // being enumerated.
            foreach (FormulaProgram p in Programs.Cast<FormulaProgram>().Where(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                Programs.Remove(p);
                deleted = true;
            }
            // Every child is searched, even after a match, because |= always evaluates the
            // recursive call.
            foreach (FormulaSpace ns in Namespaces)
                deleted |= ns.DeleteFormulaProgramByName(name);
            return deleted;
        }

        /// <summary>
        /// The C# of every program in this tree, one FormulaBase subclass each, in namespace
        /// Name[.Child...]. lineDirectives maps every program's statements to its script lines.
        /// </summary>
        public string CSharpSource(bool lineDirectives)
        {
            Link();
            // These usings let every generated class name FormulaBase, FormulaData and related
            // types unqualified.
            var sb = new StringBuilder("using JalveVel.Edge.Scripting;\r\nusing JalveVel.Edge.Scripting.DataProvider;\r\n");
            AppendSource(sb, Name, lineDirectives);
            return sb.ToString();
        }

        private void AppendSource(StringBuilder sb, string ns, bool lineDirectives)
        {
            // A space without programs emits no namespace block, but its children are still
            // visited. Example: root FML holds a GroupOnly child Tools with program X, and a child
            // Osc with program Y. X lands in namespace FML and Y in FML.Osc.
            if (Programs.Count > 0)
            {
                sb.Append("namespace ").Append(ns).Append("\r\n{\r\n");
                // A program's own EmitLineDirectives forces #line output even when the caller
                // passed false.
                foreach (FormulaProgram p in Programs) p.AppendClass(sb, lineDirectives || p.EmitLineDirectives);
                sb.Append("}\r\n");
            }
            foreach (FormulaSpace child in Namespaces)
                child.AppendSource(sb, child.GroupOnly ? ns : ns + "." + child.Name, lineDirectives);
        }

        /// <summary>Compiles the tree into the assembly dllPath (named after the file); written only on success.</summary>
        public CompilationResult Compile(string dllPath)
        {
            // Passes false, so only programs flagged with EmitLineDirectives get #line mappings.
            // The assembly is named after the file: "C:\s\Scripts.dll" gives "Scripts".
            CompilationResult result = ChartScriptCompilation.CompileAssemblyFromSource(CSharpSource(false), Path.GetFileNameWithoutExtension(dllPath));
            if (result.Success)
            {
                // GetFullPath gives a bare file name such as "a.dll" a real directory;
                // GetDirectoryName of the bare name would be empty, which CreateDirectory rejects.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dllPath)));
                File.WriteAllBytes(dllPath, result.CompiledAssembly);
            }
            return result;
        }
    }

    /// <summary>Child namespaces, found by name ignoring case.</summary>
    public class FormulaSpaceCollection : List<FormulaSpace>
    {
        /// <summary>
        /// Returns null when no child has that name.
        /// </summary>
        public FormulaSpace this[string name] => Find(fs => string.Equals(fs.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// One chart script: its text (Code, without the #PARAM lines) and its parameters. Script
    /// syntax: "NAME: expr" output lines, "NAME := expr" private values, statements ending at ';'
    /// or the line end, "{ }" and "//" comments, lines starting with "'" as comments, #PARAM
    /// lines, @PANE('MAIN'|'SUB') and @TIMEFRAMES('...'). Names ignore case.
    /// </summary>
    public class FormulaProgram
    {
        [XmlAttribute] public string Name = "";
        [XmlAttribute] public string FullName = "";
        [XmlAttribute] public string Description = "";
        [XmlElement("Param")] public FormulaParamCollection Params = new FormulaParamCollection();
        public string Code = "";
        [XmlIgnore] public FormulaSpace Parent;
        /// <summary>
        /// A runtime-only switch, never saved; CSharpSource honours it per program.
        /// </summary>
        [XmlIgnore] public bool EmitLineDirectives;

        public void AddParam(FormulaParam param)
        {
            param.Parent = this;
            Params.Add(param);
        }

        /// <summary>The name scripts use for it: the namespaces below the root, GroupOnly ones left out.</summary>
        public string NamespacedName
        {
            get
            {
                string name = Name;
                // The loop stops once fs is the root. Example: FML → Osc → GroupOnly Misc → RSI.
                // Misc is skipped, Osc is prefixed, FML ends the loop, and the result is
                // "Osc.RSI".
                for (FormulaSpace fs = Parent; fs?.Parent != null; fs = fs.Parent)
                    if (!fs.GroupOnly) name = fs.Name + "." + name;
                return name;
            }
        }

        /// <summary>The script text as written: the #PARAM lines, then the code.</summary>
        public string ToScriptText()
        {
            var sb = new StringBuilder();
            // Each parameter becomes "#PARAM Name, Default, Min, Max". A type suffix in lower case
            // is added only for types other than Double, e.g. "#PARAM N, 14, 1, 100".
            foreach (FormulaParam p in Params)
                sb.Append("#PARAM ").Append(string.Join(", ", p.Name, p.DefaultValue, p.MinValue, p.MaxValue))
                  .Append(p.ParamType == FormulaParamType.Double ? "" : ", " + p.ParamType.ToString().ToLowerInvariant()).Append("\r\n");
            return sb.Append(Code).ToString();
        }

        /// <summary>
        /// Group 2 tries ":=" before ":", so "X := 1" is a private value rather than an output
        /// whose expression is "= 1".
        /// </summary>
        private static readonly Regex StatementRegex = new Regex(@"^([A-Za-z_]\w*)\s*(:=|:)(.*)$", RegexOptions.Singleline);
        private static readonly Regex AnnotationRegex = new Regex(@"^@\s*(\w+)\s*\(\s*['""]([^'""]*)['""]\s*\)$");
        /// <summary>
        /// Alternatives are ordered so quoted text, numbers and two-character operators match
        /// before the single-character fallback. Whitespace is never a token.
        /// </summary>
        private static readonly Regex TokenRegex = new Regex(@"'[^']*'|""[^""]*""|\d+(\.\d+)?([eE][-+]?\d+)?|[A-Za-z_]\w*|<>|<=|>=|==|!=|&&|\|\||\S", RegexOptions.Compiled);
        /// <summary>
        /// The all-upper-case public instance members of FormulaBase are the library names that
        /// scripts may write in any case.
        /// </summary>
        private static readonly HashSet<string> LibraryNames = new HashSet<string>(typeof(FormulaBase)
            .GetMembers(BindingFlags.Public | BindingFlags.Instance).Select(m => m.Name).Where(n => n == n.ToUpperInvariant()));

        // The statements of the code, each with its 1-based line; comments are dropped.
        private List<(string text, int line)> Statements()
        {
            // Brace comments become spaces but keep their newlines, so later line numbers still
            // match the script. A comment ends at the first '}', so braces do not nest.
            string code = Regex.Replace(Code ?? "", @"\{[^}]*\}", m => Regex.Replace(m.Value, @"[^\n]", " "));
            var result = new List<(string, int)>();
            var current = new StringBuilder();
            int depth = 0, startLine = 1, lineNo = 1;
            foreach (string rawLine in code.Replace("\r\n", "\n").Split('\n'))
            {
                // A line starting with ' is dropped entirely, but lineNo still counts it.
                string line = rawLine.TrimStart().StartsWith("'") ? "" : rawLine;
                // Inside a quote, ';', parentheses and "//" are ignored. The quote state resets at
                // each line end.
                char quote = '\0';
                for (int i = 0; i < line.Length; i++)
                {
                    char ch = line[i];
                    if (quote != '\0') { if (ch == quote) quote = '\0'; }
                    else if (ch == '\'' || ch == '"') quote = ch;
                    else if (ch == '/' && i + 1 < line.Length && line[i + 1] == '/') break;
                    else if (ch == '(') depth++;
                    else if (ch == ')') depth--;
                    else if (ch == ';' && depth <= 0) { Flush(); continue; }
                    // startLine keeps being reset while the statement is still blank, so it
                    // settles on the line of its first non-blank character.
                    if (current.ToString().Trim().Length == 0) startLine = lineNo;
                    current.Append(ch);
                }
                if (depth <= 0) Flush(); else current.Append(' ');
                lineNo++;
            }
            // Catches a statement left open by unbalanced parentheses at the end of the code.
            Flush();
            return result;

            // Resetting depth means a stray ')' cannot carry a negative count into the next
            // statement.
            void Flush()
            {
                if (current.ToString().Trim().Length > 0) result.Add((current.ToString().Trim(), startLine));
                current.Clear();
                depth = 0;
            }
        }

        // Script expression to C#: known names upper-cased, numbers as doubles, 'text' as strings,
        // AND/OR/=/<> as C# operators.
        private static string Translate(string expr, HashSet<string> known)
        {
            var sb = new StringBuilder();
            string previous = "";
            foreach (Match m in TokenRegex.Matches(expr))
            {
                string t = m.Value, upper = t.ToUpperInvariant();
                // FormatLiteral with quoting turns 'abc' into the C# literal "abc", escaping as
                // needed.
                if (t[0] == '\'' || t[0] == '"') t = SymbolDisplay.FormatLiteral(t.Substring(1, t.Length - 2), true);
                else if (char.IsDigit(t[0])) t += "d";
                else if (upper == "AND" || t == "&&") t = "&";
                else if (upper == "OR" || t == "||") t = "|";
                else if (t == "=") t = "==";
                else if (t == "<>") t = "!=";
                else if ((char.IsLetter(t[0]) || t[0] == '_') && previous != "." && known.Contains(upper)) t = upper;
                // With N and X known, "n = 1 and x" becomes "N == 1d & X". Identifiers that are
                // not known keep their case.
                sb.Append(t).Append(' ');
                // The raw token is kept, so a name right after "." (member access) is never
                // upper-cased.
                previous = m.Value;
            }
            return sb.ToString().Trim();
        }

        internal void AppendClass(StringBuilder sb, bool lineDirectives)
        {
            var statements = Statements();
            // Copied so each program's names don't leak into the shared library set. All assigned
            // names are collected before translation, so uses that come before a definition are
            // upper-cased too.
            var known = new HashSet<string>(LibraryNames);
            foreach (FormulaParam p in Params) known.Add(p.Name.ToUpperInvariant());
            foreach (var (text, _) in statements)
            {
                Match m = StatementRegex.Match(text);
                if (m.Success) known.Add(m.Groups[1].Value.ToUpperInvariant());
            }

            var body = new StringBuilder();
            var attributes = new StringBuilder();
            // Starts with the parameters, so assigning to a parameter name emits a plain
            // assignment, not a new declaration.
            var declared = new HashSet<string>(Params.Cast<FormulaParam>().Select(p => p.Name.ToUpperInvariant()));
            var outputs = new List<(string variable, string name)>();
            foreach (var (text, line) in statements)
            {
                Match a = AnnotationRegex.Match(text);
                if (a.Success)
                {
                    string kind = a.Groups[1].Value.ToUpperInvariant(), value = a.Groups[2].Value;
                    if (kind == "PANE" && PanePlacement.TryParse(value, out bool overlay))
                        attributes.Append("[JalveVel.Edge.PanePlacement(Overlay = ").Append(overlay ? "true" : "false").Append(")]\r\n");
                    else if (kind == "TIMEFRAMES")
                        attributes.Append("[JalveVel.Edge.Timeframes(Expression = ").Append(SymbolDisplay.FormatLiteral(value, true)).Append(")]\r\n");
                    // Annotations add attributes only, never body lines. Unknown kinds, and PANE
                    // values that PanePlacement.TryParse rejects, are dropped.
                    continue;
                }
                // Compiler errors in the next statement report the script line under the program's
                // name.
                if (lineDirectives) body.Append("#line ").Append(line).Append(" \"").Append(Name).Append("\"\r\n");
                Match m = StatementRegex.Match(text);
                // Bare expressions get hidden variables named after the output count so far. After
                // one output, the next bare expression becomes "__1".
                string variable = m.Success ? m.Groups[1].Value.ToUpperInvariant() : "__" + outputs.Count;
                string expr = Translate(m.Success ? m.Groups[3].Value : text, known);
                body.Append(declared.Add(variable) ? "FormulaData " : "").Append(variable).Append(" = ").Append(expr).Append(";\r\n");
                // ":" and bare expressions become outputs; ":=" does not. A variable is listed
                // once, under its first spelling, and bare ones have an empty display name.
                if ((!m.Success || m.Groups[2].Value == ":") && !outputs.Any(o => o.variable == variable))
                    outputs.Add((variable, m.Success ? m.Groups[1].Value : ""));
            }
            // Restores normal line numbering for the generated code after the body.
            if (lineDirectives) body.Append("#line default\r\n");

            // Scans the raw Code, not the parsed statements. The attribute is written only when
            // either kind of event is found.
            var (hasEntry, hasExit) = ScriptTextParser.DetectEventTypes(Code);
            if (hasEntry || hasExit)
                attributes.Append("[JalveVel.Edge.ScriptEvents(HasEntryEvents = ").Append(hasEntry ? "true" : "false")
                          .Append(", HasExitEvents = ").Append(hasExit ? "true" : "false").Append(")]\r\n");
            sb.Append(attributes).Append("public class ").Append(Name).Append(" : FormulaBase\r\n{\r\n")
              .Append("public ").Append(Name).Append("()\r\n{\r\nDescription = ").Append(SymbolDisplay.FormatLiteral(Description ?? "", true)).Append(";\r\n");
            // Every value is passed as a string literal, with null written as "".
            foreach (FormulaParam p in Params)
                sb.Append("AddParam(").Append(string.Join(", ", new[] { p.Name, p.DefaultValue, p.MinValue, p.MaxValue }.Select(s => SymbolDisplay.FormatLiteral(s ?? "", true))))
                  .Append(", FormulaParamType.").Append(p.ParamType).Append(");\r\n");
            sb.Append("}\r\nprotected override FormulaPackage Run()\r\n{\r\n");
            // These locals use the upper-cased names that Translate writes. Double parameters read
            // Param and all other types read ParamText.
            foreach (FormulaParam p in Params)
                sb.Append(p.ParamType == FormulaParamType.Double ? "double " : "string ").Append(p.Name.ToUpperInvariant())
                  .Append(p.ParamType == FormulaParamType.Double ? " = Param(" : " = ParamText(").Append(SymbolDisplay.FormatLiteral(p.Name, true)).Append(");\r\n");
            // Outputs appear in the order they were first assigned, and the package is tagged with
            // the program's Name.
            sb.Append(body).Append("return new FormulaPackage(new FormulaData[] { ")
              .Append(string.Join(", ", outputs.Select(o => "Out(" + o.variable + ", " + SymbolDisplay.FormatLiteral(o.name, true) + ")")))
              .Append(" }, ").Append(SymbolDisplay.FormatLiteral(Name, true)).Append(");\r\n}\r\n}\r\n");
        }
    }
}
