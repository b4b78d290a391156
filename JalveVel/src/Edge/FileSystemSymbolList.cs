using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalveVel.Core;
using JalveVel.Edge.DataProviders;

namespace JalveVel.Edge
{
    /// <summary>
    /// A symbol list read from a text file: one symbol a line, optionally followed by a comma,
    /// tab, semicolon or blank and the name. Blank lines, lines starting with '#' and a
    /// "Symbol" header line are skipped.
    /// </summary>
    internal class FileSystemSymbolList : SymbolList
    {
        readonly string priceDataProviderGlobalName;
        readonly bool useGlobalConfig;

        /// <param name="priceDataProviderGlobalName">The provider for the list's data; null takes the
        /// one the list's metadata names.</param>
        /// <param name="useGlobalConfig">True uses the default data settings instead of the list's own
        /// metadata file.</param>
        public FileSystemSymbolList(string priceDataProviderGlobalName, string filePath, bool useGlobalConfig)
        {
            this.priceDataProviderGlobalName = priceDataProviderGlobalName;
            this.useGlobalConfig = useGlobalConfig;
            ListIdentifier = filePath;
            DisplayName = Path.GetFileNameWithoutExtension(filePath);
        }

        protected override string KeyName => Path.GetFileName(ListIdentifier);

        protected override SymbolListMetadata CreateMetadata() => useGlobalConfig
            ? new SymbolListMetadata()
            : new SymbolListMetadata(Path.Combine(PathResolver.UserSymbolListsConfigDir, Path.GetFileName(ListIdentifier) + ".xml"));

        /// <summary>The symbol list file a snapshot ("list.txt.erd") was built from.</summary>
        public static string GetTextFilenameFromSnapshotFilename(string snapshotFilename) =>
            Path.Combine(PathResolver.UserSymbolListsDir, Path.GetFileNameWithoutExtension(snapshotFilename));

        public override PriceDataProvider GetPriceDataProvider() =>
            Providers.GetDataProviderByGlobalName(priceDataProviderGlobalName ?? Metadata?.PriceDataProviderGlobalName)
            ?? Providers.Instance.GetDefaultProvider();

        protected override List<SymbolInfo> LoadSymbols()
        {
            var result = new List<SymbolInfo>();
            if (!File.Exists(ListIdentifier)) return result;
            foreach (string raw in File.ReadAllLines(ListIdentifier))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int cut = line.IndexOfAny(new[] { ',', '\t', ';', ' ' });
                string symbol = (cut < 0 ? line : line.Substring(0, cut)).Trim().Trim('"');
                string name = cut < 0 ? null : line.Substring(cut + 1).Trim().Trim('"');
                if (result.Count == 0 && string.Equals(symbol, "Symbol", StringComparison.OrdinalIgnoreCase)) continue;
                if (symbol.Length > 0) result.Add(new SymbolInfo(symbol, string.IsNullOrEmpty(name) ? null : name));
            }
            return result;
        }
    }
}
