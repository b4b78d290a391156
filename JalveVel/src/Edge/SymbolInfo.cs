using System;

namespace JalveVel.Edge
{
    /// <summary>A symbol and its name; two infos are equal when their symbols are, ignoring case.</summary>
    public class SymbolInfo
    {
        public SymbolInfo(string symbol, string name = null)
        {
            Symbol = symbol;
            Name = name;
        }

        public string Symbol { get; }
        public string Name { get; set; }

        public override bool Equals(object obj) => obj is SymbolInfo other && string.Equals(Symbol, other.Symbol, StringComparison.OrdinalIgnoreCase);

        public override int GetHashCode() => Symbol == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Symbol);

        public override string ToString() => Symbol;
    }
}
