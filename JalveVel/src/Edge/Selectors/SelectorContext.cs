/*
 * Declares a selector delegate that decides from a SelectorContext, and three weight allocation
 * modes.
 */
using JalveVel.Edge.Rankers;


namespace JalveVel.Edge.Selectors
{
    public delegate bool SelectorDelegate(SelectorContext context);

    public enum WeightAllocationMode
    {
        EqualWeight,
        EqualWeightAllIn,
        Custom
    }
}
