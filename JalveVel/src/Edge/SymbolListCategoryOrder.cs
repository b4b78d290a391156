using JalveVel.Properties;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace JalveVel.Edge
{
    /// <summary>
    /// Persisted display order of symbol-list TreeView category nodes (branch ids).
    /// </summary>
    public static class SymbolListCategoryOrder
    {
        public static void SaveCategoryOrder(IEnumerable<string> orderedBranchIds)
        {
            // Materialized with ToList so a lazy sequence is serialized as a plain JSON array.
            string json = JsonSerializer.Serialize(orderedBranchIds.ToList());
            DataProviderSettings.Default.SymbolListCategoryOrderJson = json;
            DataProviderSettings.Default.Save();
        }

        /// <summary>
        /// Returns branch ids in the order they should appear in the TreeView. Callers must defensively
        /// ignore unknown entries and append branches missing from this list.
        /// </summary>
        public static IEnumerable<string> GetOrderedCategoryIds()
        {
            string json = DataProviderSettings.Default.SymbolListCategoryOrderJson;
            if (string.IsNullOrEmpty(json))
                return Enumerable.Empty<string>();

            try
            {
                // Malformed JSON or a literal null both yield an empty order, leaving callers to
                // append every branch in default order.
                return JsonSerializer.Deserialize<List<string>>(json) ?? Enumerable.Empty<string>();
            }
            catch (JsonException)
            {
                return Enumerable.Empty<string>();
            }
        }
    }
}
