namespace JalveVel.DataProviders
{
    /// <summary>Splits a provider-qualified ticker such as "Yahoo:^GSPC".</summary>
    internal static class SymbolParser
    {
        /// <summary>
        /// "Provider:SYMBOL" gives both parts trimmed; a bare symbol gives the provider "Default".
        /// False for a blank symbol, a blank provider before the colon, or more than one colon.
        /// </summary>
        public static bool TryParseSymbol(string text, out string symbol, out string providerName)
        {
            symbol = text?.Trim();
            providerName = "Default";
            if (string.IsNullOrEmpty(symbol)) return false;
            string[] parts = symbol.Split(':');
            if (parts.Length == 1) return true;
            symbol = parts.Length == 2 ? parts[1].Trim() : null;
            providerName = parts[0].Trim();
            return parts.Length == 2 && symbol.Length > 0 && providerName.Length > 0;
        }
    }
}
