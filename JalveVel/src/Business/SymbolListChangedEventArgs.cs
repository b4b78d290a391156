/*
 * Event payload carrying one SymbolListTreeViewNode to its handlers.
 */
using System;
using JalveVel.Edge;
using JalveVel.SymbolLists;

namespace JalveVel.Business
{
    internal class SymbolListChangedEventArgs : EventArgs
    {
        public SymbolListTreeViewNode SymbolListTreeViewModel { get; set; }
    }
}
