/*
 * Trade side: long or short.
 */
namespace JalveVel.Edge
{
    public enum Side
    {
        Long,
        Short
    }
}
