using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalveVel.Core;
using JalveVel.Edge;
using JalveVel.Edge.DataProviders;
using JalveVel.Properties;
using Serilog;

namespace JalveVel.Edge
{
    /// <summary>
    /// JalveVel-side scan and persistence for symbol-list catalogs (file listings, favorites JSON).
    /// This supports listing and the favorites UI, and includes Norgate watchlists when Norgate
    /// support is available.
    /// </summary>
    internal static class SymbolListCatalog
    {
        // Display/category names shared with SymbolList.Group.DisplayName (category top-level nodes).
        public static readonly string STR_FavoritesCategory = SymbolList.STR_FavoritesCategory;
        public static readonly string STR_UserListsCategory = SymbolList.STR_UserListsCategory;
        public static readonly string STR_SystemListsCategory = SymbolList.STR_SystemListsCategory;

        /// <summary>
        /// Persisted favorites: composite keys (<c>SymbolList.NormalizedCompositeKey</c>) in user-stored display order.
        /// This is the source of truth for favorites; the catalog scan merges per-list flags at display/catalog build time.
        /// </summary>
        internal class FavoritesData
        {
            public List<string> OrderedCompositeKeys { get; set; } = new List<string>();

            /// <summary>
            /// True when the favorites JSON existed but failed to load. The in-memory
            /// <see cref="OrderedCompositeKeys"/> is then empty, but unlike a genuinely empty
            /// favorites set this does NOT mean "the user has no favorites".
            /// This in-memory flag does not survive round-tripping through the JSON format itself.
            /// </summary>
            [JsonIgnore]
            public bool LoadFailed { get; set; }
        }

        // True once a favorites JSON load has failed in this session; makes SaveFavoritesData
        // refuse "empty" results it cannot trust (static, not serialized, so it never
        // contaminates the JSON format) while leaving a clean first-run empty save allowed.
        private static bool favoritesLoadFailed;

        /// <summary>
        /// An empty stored string means no favorites yet and returns an empty set without touching
        /// the failure flag, so a first-run empty save stays allowed.
        /// </summary>
        public static FavoritesData LoadFavoritesData()
        {
            try
            {
                string json = DataProviderSettings.Default.FavoritesJson;
                if (string.IsNullOrEmpty(json))
                    return new FavoritesData();

                // Deserialize yields null for the JSON literal null; that case is treated like an
                // empty favorites set rather than a failure.
                var data = JsonSerializer.Deserialize<FavoritesData>(json);
                return data ?? new FavoritesData();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to load symbol list favorites");
                // Set before returning so any later SaveFavoritesData call in this session refuses
                // to write an empty list over the stored one.
                favoritesLoadFailed = true;
                return new FavoritesData { LoadFailed = true };
            }
        }

        /// <summary>
        /// Only reloads the settings store; callers must call LoadFavoritesData afterwards to see
        /// the reloaded favorites.
        /// </summary>
        public static void RefreshFavoritesFromDisk()
        {
            DataProviderSettings.Default.Reload();
        }

        public static void SaveFavoritesData(FavoritesData favoritesData)
        {
            try
            {
                // A non-empty list is still saved after a failed load, since it reflects real user
                // choices rather than an unreadable file.
                if (favoritesData.OrderedCompositeKeys.Count == 0 && favoritesLoadFailed)
                {
                    // A favorites load failed earlier this session, so the in-memory list may be
                    // empty purely because it could not be read, not because the user has no
                    // favorites. Persisting the nonsense would overwrite the (possibly still
                    // intact) original favorites with nothing, so skip the save entirely.
                    Log.Warning("Not saving an empty symbol list favorites set - an earlier load "
                        + "failed, so the in-memory list is not trustworthy and saving would "
                        + "discard the stored favorites");
                    return;
                }

                // Errors in serializing or saving are logged and swallowed, so callers cannot tell
                // whether the favorites were persisted.
                string json = JsonSerializer.Serialize(favoritesData, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                DataProviderSettings.Default.FavoritesJson = json;
                DataProviderSettings.Default.Save();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to save symbol list favorites");
            }
        }

        /// <summary>
        /// Builds all symbol lists available to JalveVel.
        /// Does not manage category ordering; the SymbolManager handles that.
        /// </summary>
        /// <param name="favoritesData">Optional favorites data. If omitted, loads current favorites from disk.</param>
        public static List<SymbolList> GetAllSymbolLists(FavoritesData favoritesData = null)
        {
            List<SymbolList> allSymbolLists = new List<SymbolList>();

            favoritesData ??= LoadFavoritesData();
            // Case-insensitive so a stored key matches a list whose composite key differs only in
            // letter case.
            HashSet<string> favoriteCompositeKeys = new HashSet<string>(favoritesData.OrderedCompositeKeys, StringComparer.OrdinalIgnoreCase);

            // Sources are appended in a fixed order: system, user, vendor watchlists, then CSV
            // folders; category ordering is applied elsewhere.
            allSymbolLists.AddRange(GetJalveVelSystemSymbolLists(favoriteCompositeKeys));
            allSymbolLists.AddRange(GetJalveVelUserSymbolLists(favoriteCompositeKeys));

            if (EngineHost.IsNorgateAPIAvailable)
                allSymbolLists.AddRange(NorgateApiHelper.GetNorgateSymbolLists(favoriteCompositeKeys));

            allSymbolLists.AddRange(CsvFolderSymbolListProvider.GetLists(favoriteCompositeKeys));

            return allSymbolLists;
        }

        /// <summary>
        /// Targeted counterpart to <see cref="GetAllSymbolLists"/>: resolves one symbol list by its
        /// full <c>Category:FileName</c> identity without enumerating every list source.
        /// Returns null when the key is malformed or no such list exists.
        /// </summary>
        public static SymbolList TryResolveByKey(string normalizedCompositeKey)
        {
            string key = SymbolList.NormalizeCompositeKey(normalizedCompositeKey);
            // Splits on the first colon only, so "User Lists:a:b.txt" yields file name "a:b.txt",
            // which FindSymbolListFile then fails to match.
            int separatorIndex = key.IndexOf(':');
            // Rejects a key with no colon, an empty category (":x") or an empty file name ("x:").
            if (separatorIndex <= 0 || separatorIndex == key.Length - 1)
                return null;

            string category = key.Substring(0, separatorIndex);
            string fileName = key.Substring(separatorIndex + 1);

            // Favorites flags aren't needed to resolve one list.
            HashSet<string> noFavorites = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (string.Equals(category, STR_UserListsCategory, StringComparison.OrdinalIgnoreCase))
            {
                string filePath = FindSymbolListFile(PathResolver.UserSymbolListsDir, fileName);
                // Resolved lists always come back with IsFavorite false, because an empty
                // favorites set is passed in.
                return filePath == null ? null : MakeJalveVelUserSymbolList(filePath, noFavorites);
            }
            if (string.Equals(category, STR_SystemListsCategory, StringComparison.OrdinalIgnoreCase))
            {
                string filePath = FindSymbolListFile(PathResolver.AppDataConfigurationSymbolListsDir, fileName);
                return filePath == null ? null : MakeJalveVelSystemSymbolList(filePath, noFavorites);
            }
            if (string.Equals(category, "Norgate Data Watchlists", StringComparison.OrdinalIgnoreCase))
            {
                if (!EngineHost.IsNorgateAPIAvailable)
                    return null;

                return NorgateApiHelper.MakeNorgateSymbolList(
                    NorgateApiHelper.ExactWatchlistName(fileName), noFavorites);
            }
            if (string.Equals(category, "CSV Files", StringComparison.OrdinalIgnoreCase))
            {
                return CsvFolderSymbolListProvider.TryResolve(fileName, noFavorites);
            }

            return null;
        }

        private static readonly HashSet<string> SymbolListExtensions = new HashSet<string>(new[] { ".txt", ".csv", ".xlsx", ".lst" }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Finds a symbol list file by exact file name (never a path) within one directory,
        /// case-insensitively to Windows file system behavior, and only for a recognized symbol list
        /// extension. Returns null when nothing matches or the directory is unreadable.
        /// </summary>
        private static string FindSymbolListFile(string directoryPath, string fileName)
        {
            // Checking the extension first means names like "list.doc" never reach the directory
            // scan.
            if (string.IsNullOrEmpty(fileName) || !SymbolListExtensions.Contains(Path.GetExtension(fileName)))
                return null;

            try
            {
                if (!Directory.Exists(directoryPath))
                    return null;

                foreach (string file in Directory.EnumerateFiles(directoryPath))
                {
                    // Only file names are compared, so a fileName holding a path or ".." never
                    // matches anything.
                    if (string.Equals(Path.GetFileName(file), fileName, StringComparison.OrdinalIgnoreCase))
                        return file;
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Symbol list lookup failed in {Dir}", directoryPath);
            }

            return null;
        }

        /// <summary>
        /// Symbol lists that come with JalveVel itself (application configuration symbol list folder).
        /// </summary>
        public static List<SymbolList> GetJalveVelSystemSymbolLists(HashSet<string> favoriteKeys)
        {
            List<SymbolList> lists = new List<SymbolList>();
            string[] files = GetJalveVelSymbolListFiles(PathResolver.AppDataConfigurationSymbolListsDir);

            foreach (string filePath in files)
            {
                SymbolList symbolList = MakeJalveVelSystemSymbolList(filePath, favoriteKeys);
                lists.Add(symbolList);
            }

            return lists;
        }

        /// <summary>
        /// User-created symbol lists in the user symbol list folder.
        /// </summary>
        public static List<SymbolList> GetJalveVelUserSymbolLists(HashSet<string> favoriteKeys)
        {
            List<SymbolList> lists = new List<SymbolList>();
            string[] files = GetJalveVelSymbolListFiles(PathResolver.UserSymbolListsDir);

            foreach (string filePath in files)
            {
                SymbolList symbolList = MakeJalveVelUserSymbolList(filePath, favoriteKeys);
                lists.Add(symbolList);
            }

            return lists;
        }

        // Helper methods below

        /// Gets all symbol list files from a given directory path.
        /// This method will look for files with the following extensions: .txt, .csv, .xlsx, .lst
        public static string[] GetJalveVelSymbolListFiles(string directoryPath)
        {
            string[] files = Array.Empty<string>();

            // A missing folder is created, so on first run the folder exists and the result is
            // empty.
            if (!Directory.Exists(directoryPath))
            {
                try
                {
                    Directory.CreateDirectory(directoryPath);
                    Log.Debug($"Created symbol list directory: {directoryPath}");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, $"Failed to create the symbol list directory {directoryPath}");
                    return files;
                }
            }

            // GetFiles errors are not caught here and propagate to the caller, unlike a failed
            // directory creation.
            string[] txt = Directory.GetFiles(directoryPath, "*.txt");
            string[] csv = Directory.GetFiles(directoryPath, "*.csv");
            string[] xlsx = Directory.GetFiles(directoryPath, "*.xlsx");
            string[] lst = Directory.GetFiles(directoryPath, "*.lst");

            // Files come grouped by extension (txt, csv, xlsx, lst), not in one overall name
            // order.
            files = txt.Concat(csv).Concat(xlsx).Concat(lst).ToArray();

            return files;
        }

        /// <summary>
        /// User-side file-backed entry: writable metadata, category "User Lists" semantics when sorted.
        /// </summary>
        public static SymbolList MakeJalveVelUserSymbolList(string filePath, HashSet<string> favoriteKeys)
        {
            // User lists pass a null first argument and useGlobalConfig false, unlike system
            // lists, which pass "JalveVel" and true.
            FileSystemSymbolList symbolList = new FileSystemSymbolList(null, filePath, useGlobalConfig: false)
            {
                CategoryName = STR_UserListsCategory
            };
            symbolList.IsFavorite = favoriteKeys.Contains(symbolList.NormalizedCompositeKey);
            symbolList.SymbolListSourceDisplayName = "Local File";

            return symbolList;
        }

        /// <summary>
        /// JalveVel-installed file-backed entry: read-only metadata pathway for symbol list definition/configuration.
        /// </summary>
        public static SymbolList MakeJalveVelSystemSymbolList(string filePath, HashSet<string> favoriteKeys)
        {
            FileSystemSymbolList symbolList = new FileSystemSymbolList("JalveVel", filePath, useGlobalConfig: true)
            {
                CategoryName = STR_SystemListsCategory
            };
            symbolList.IsFavorite = favoriteKeys.Contains(symbolList.NormalizedCompositeKey);
            symbolList.SymbolListSourceDisplayName = "JalveVel";

            return symbolList;
        }
    }
}
