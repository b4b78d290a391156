// Stands in for NDde: the code imports NDde.Client and uses nothing from it, so the namespace only has to exist.
namespace NDde.Client
{
    internal static class NamespaceAnchor
    {
    }
}
