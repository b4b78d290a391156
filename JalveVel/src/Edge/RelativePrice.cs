/*
 * A price compared to another: higher, lower or equal.
 */
namespace JalveVel.Edge
{
    public enum RelativePrice
    {
        Higher,
        Lower,
        Equal
    }
}
