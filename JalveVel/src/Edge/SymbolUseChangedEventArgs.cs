/*
 * Event data that carries a symbol and whether it is now in use.
 */
using System;

namespace JalveVel.Edge
{
    public class SymbolUseChangedEventArgs : EventArgs
    {
        public string Symbol { get; }
        public bool Use { get; }

        public SymbolUseChangedEventArgs(string symbol, bool use)
        {
            Symbol = symbol;
            Use = use;
        }
    }
}
