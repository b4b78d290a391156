/*
 * Turns each folder under the CSV price root that holds .txt or .csv price files into a symbol
 * list, whose symbols are read from the file names. GetLists walks the whole folder tree, and
 * TryResolve maps a list name back to its folder. Both go through Make, which names the list by
 * its path from the root's parent. Every list serves prices through one ASCII provider per root,
 * which a static cache builds once and shares. With no RootFolder set, or a missing folder, no
 * lists appear.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalveVel.Edge.DataProviders;
using Serilog;

namespace JalveVel.Edge
{
    /// <summary>
    /// The "CSV Files" symbol lists: every folder of the CSV price folder (the root included) that
    /// holds price files is a list of the symbols those files record ("AAPL.csv",
    /// "AAPL#Apple Inc.txt"). Lists are named by their path from the root's parent, such as
    /// "Prices" or "Prices/Tech".
    /// </summary>
    internal class CsvFolderSymbolListProvider : ISymbolListProvider
    {
        public const string Category = "CSV Files";

        /// <summary>Returns the CSV price folder; set by the host.</summary>
        public static Func<string> RootFolder { get; set; }

        /// <summary>
        /// Keyed by root rather than by list folder, so every list under one root shares a provider
        /// and the folder layout is inspected once; keys ignore case.
        /// </summary>
        static readonly ConcurrentDictionary<string, ASCIIFilesPriceDataProvider> providers =
            new ConcurrentDictionary<string, ASCIIFilesPriceDataProvider>(StringComparer.OrdinalIgnoreCase);

        public string Name => Category;

        public List<SymbolInfo> GetSymbolInfos(string listIdentifier) =>
            DataFiles(listIdentifier).Select(f =>
            {
                // "AAPL#Apple Inc.csv" splits at the first '#' into symbol "AAPL" and name "Apple
                // Inc"; "A#B#C.txt" gives "A" and "B#C".
                string stem = Path.GetFileNameWithoutExtension(f);
                int hash = stem.IndexOf('#');
                return hash < 0 ? new SymbolInfo(stem) : new SymbolInfo(stem.Substring(0, hash), stem.Substring(hash + 1));
            }).ToList();

        public int GetConstituentCount(string listIdentifier) => DataFiles(listIdentifier).Count();

        public void Save(List<SymbolInfo> symbolInfos, string listIdentifier) =>
            throw new NotSupportedException("CSV folder lists follow the price files in the folder.");

        /// <summary>
        /// Only files directly in the folder count, not those in subfolders; a "names" file of
        /// either extension is never a symbol.
        /// </summary>
        static IEnumerable<string> DataFiles(string folder) =>
            Directory.Exists(folder)
                ? new[] { "*.txt", "*.csv" }.SelectMany(p => Directory.GetFiles(folder, p))
                    .Where(f => !string.Equals(Path.GetFileNameWithoutExtension(f), "names", StringComparison.OrdinalIgnoreCase))
                : Enumerable.Empty<string>();

        static string Root()
        {
            string root = RootFolder?.Invoke();
            // Trailing separators are trimmed so "D:\Prices\" and "D:\Prices" give the same root,
            // which the prefix test in TryResolve and the Substring in Make rely on.
            return string.IsNullOrWhiteSpace(root) || !Directory.Exists(root) ? null : Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        public static IEnumerable<SymbolList> GetLists(HashSet<string> favoriteKeys)
        {
            string root = Root();
            if (root == null) return Enumerable.Empty<SymbolList>();
            try
            {
                // The root comes first, then all subfolders sorted ignoring case. ToList runs
                // inside the try, so a folder that cannot be read is logged here instead of
                // failing in the caller.
                return new[] { root }.Concat(Directory.GetDirectories(root, "*", SearchOption.AllDirectories).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                    .Where(d => DataFiles(d).Any())
                    .Select(d => Make(root, d, favoriteKeys))
                    .ToList();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "CSV folder symbol lists could not be read from {Root}", root);
                return Enumerable.Empty<SymbolList>();
            }
        }

        /// <summary>The list of that name, or null when no such folder with price files exists.</summary>
        public static SymbolList TryResolve(string name, HashSet<string> favoriteKeys)
        {
            string root = Root();
            if (root == null || string.IsNullOrWhiteSpace(name)) return null;
            // Names start with the root's own folder name, so they resolve against its parent:
            // root "D:\Data\Prices" and name "Prices/Tech" give "D:\Data\Prices\Tech". GetFullPath
            // collapses "..", so "Prices/../Other" becomes "D:\Data\Other".
            string folder = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(root) ?? root, name)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Adding the separator stops a sibling such as "D:\Data\Prices2" from passing as
            // inside the root "D:\Data\Prices".
            bool inside = string.Equals(folder, root, StringComparison.OrdinalIgnoreCase)
                || folder.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            return inside && DataFiles(folder).Any() ? Make(root, folder, favoriteKeys) : null;
        }

        static SymbolList Make(string root, string folder, HashSet<string> favoriteKeys)
        {
            string parent = Path.GetDirectoryName(root);
            // Root "D:\Data\Prices" with folder "D:\Data\Prices\Tech" gives "Prices/Tech". With no
            // parent, only the folder's own name is used.
            string name = (parent == null ? Path.GetFileName(folder) : folder.Substring(parent.Length).TrimStart(Path.DirectorySeparatorChar)).Replace(Path.DirectorySeparatorChar, '/');
            var list = new CsvFolderList(root, folder) { DisplayName = name, CategoryName = Category, SymbolListSourceDisplayName = ASCIIFilesPriceDataProvider.GlobalName };
            list.IsFavorite = favoriteKeys.Contains(list.NormalizedCompositeKey);
            return list;
        }

        /// <summary>Served by an ASCII provider on the CSV folder, laid out as the folder's files are.</summary>
        sealed class CsvFolderList : RemoteApiSymbolList
        {
            readonly string root;

            public CsvFolderList(string root, string folder) : base(new CsvFolderSymbolListProvider(), ASCIIFilesPriceDataProvider.GlobalName, folder)
            {
                this.root = root;
            }

            /// <summary>
            /// GetOrAdd may run this factory more than once if two threads ask at the same moment,
            /// but only one provider is kept.
            /// </summary>
            public override PriceDataProvider GetPriceDataProvider() => providers.GetOrAdd(root, r =>
            {
                var provider = new ASCIIFilesPriceDataProvider { RootFolder = r };
                provider.ApplyLayout(ASCIIFilesPriceDataProvider.InspectFolder(r));
                return provider;
            });
        }
    }
}
