/*
 * Whether a rank is taken from the top or the bottom.
 */
namespace JalveVel.Edge
{
    public enum RankPosition
    {
        Top,
        Bottom
    }
}
