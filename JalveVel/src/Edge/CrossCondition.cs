/*
 * Which crossing direction counts: from above, from below, or either.
 */
namespace JalveVel.Edge
{
    public enum CrossCondition
    {
        CrossesFromAbove,
        CrossesFromBelow,
        CrossesFromAny
    }
}
