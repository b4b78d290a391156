/*
 * Vertical alignments relative to an element or to the screen.
 */
namespace JalveVel.Edge.Scripting
{
    public enum VerticalAlign { VCenter, Top, Bottom, ScreenCenter, ScreenTop, ScreenBottom };
}
