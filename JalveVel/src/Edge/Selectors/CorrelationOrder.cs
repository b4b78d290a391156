/*
 * Order for correlation results: least correlated first, or script order.
 */
namespace JalveVel.Edge.Selectors
{
    public enum CorrelationOrder
    {
        LeastCorrelatedFirst,
        ScriptOrder
    }
}
