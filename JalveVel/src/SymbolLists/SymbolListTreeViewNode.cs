namespace JalveVel.SymbolLists
{
    /// <summary>A symbol list's node in the host's symbol-list tree.</summary>
    internal class SymbolListTreeViewNode
    {
    }
}
