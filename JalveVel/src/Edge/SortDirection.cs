/*
 * Sort direction: ascending or descending.
 */
namespace JalveVel.Edge
{
    public enum SortDirection
    {
        Ascending,
        Descending
    }
}
