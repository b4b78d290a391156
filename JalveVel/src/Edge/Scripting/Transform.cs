/*
 * View transforms: normal, first data of view, percent view or full view.
 */
namespace JalveVel.Edge.Scripting
{
    public enum Transform { Normal, FirstDataOfView, PercentView, FullView }
}
