/*
 * A named source of symbol lists: it loads SymbolInfo entries for a list identifier, counts the
 * constituents, and saves a list back under an identifier.
 */
using System;
using System.Collections.Generic;

namespace JalveVel.Edge
{
    interface ISymbolListProvider
    {
        String Name { get; }
        List<SymbolInfo> GetSymbolInfos(string listIdentifier);
        int GetConstituentCount(string listIdentifier);
        void Save(List<SymbolInfo> symbolInfos, string listIdentifier);
    }
}
