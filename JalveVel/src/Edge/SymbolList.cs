using System;
using System.Collections.Generic;
using System.Linq;
using JalveVel.Business;
using JalveVel.Edge.DataProviders;
using JalveVel.Edge.Scripting.DataProvider;

namespace JalveVel.Edge
{
    /// <summary>
    /// A named list of symbols with the price provider that serves them. Lists are known by their
    /// composite key "Category:Name".
    /// </summary>
    internal abstract class SymbolList
    {
        public static readonly string STR_FavoritesCategory = "Favorites";
        public static readonly string STR_UserListsCategory = "User Lists";
        public static readonly string STR_SystemListsCategory = "System Lists";

        List<SymbolInfo> symbols;

        public string CategoryName { get; set; }
        public bool IsFavorite { get; set; }
        public string SymbolListSourceDisplayName { get; set; }
        /// <summary>Where the list is read from: a file path, a folder or a watchlist name.</summary>
        public string ListIdentifier { get; protected set; }
        public virtual string DisplayName { get; set; }
        SymbolListMetadata metadata;
        /// <summary>The list's data settings; null for lists that have none.</summary>
        public SymbolListMetadata Metadata => metadata ??= CreateMetadata();
        protected virtual SymbolListMetadata CreateMetadata() => null;

        /// <summary>The name part of the composite key.</summary>
        protected virtual string KeyName => DisplayName;

        public string NormalizedCompositeKey => NormalizeCompositeKey(CategoryName + ":" + KeyName);

        /// <summary>"Category:Name" with blanks around both parts removed.</summary>
        public static string NormalizeCompositeKey(string key)
        {
            key = (key ?? "").Trim();
            int colon = key.IndexOf(':');
            return colon < 0 ? key : key.Substring(0, colon).Trim() + ":" + key.Substring(colon + 1).Trim();
        }

        protected abstract List<SymbolInfo> LoadSymbols();

        /// <summary>The list's symbols as read (once) from its source.</summary>
        public List<SymbolInfo> GetSymbols() => symbols ??= LoadSymbols() ?? new List<SymbolInfo>();

        /// <summary>The symbols a run uses: each non-blank symbol once, in list order.</summary>
        public List<SymbolInfo> GetSelectedSymbolInfos() =>
            GetSymbols().Where(s => !string.IsNullOrWhiteSpace(s.Symbol)).Distinct().ToList();

        public HashSet<string> GetSelectedSymbols() =>
            new HashSet<string>(GetSelectedSymbolInfos().Select(s => s.Symbol), StringComparer.OrdinalIgnoreCase);

        public RuntimeSymbols GetRuntimeSymbols() => new RuntimeSymbols { RunList = GetSelectedSymbols() };

        public string GetSymbolName(string symbol) =>
            GetSymbols().FirstOrDefault(s => string.Equals(s.Symbol, symbol, StringComparison.OrdinalIgnoreCase))?.Name;

        public abstract PriceDataProvider GetPriceDataProvider();

        /// <summary>The provider's data manager, limited to the history the list's metadata asks for.</summary>
        public DataManagerBase GetDataManager()
        {
            PriceDataProvider provider = GetPriceDataProvider();
            if (provider == null) return null;
            if (!provider.IsInitialized) provider.Initialize();
            DataManagerBase dm = provider.DataManager;
            if (dm != null && Metadata != null && !Metadata.UseAllHistory)
            {
                dm.StartTime = Metadata.UseMostRecentYears ? DateTime.Today.AddYears(-Metadata.MostRecentYears) : Metadata.From;
                dm.EndTime = Metadata.UseMostRecentYears ? DateTime.MaxValue : Metadata.To;
            }
            return dm;
        }
    }
}
