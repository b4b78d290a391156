/*
 * The six comparison operators for testing a value against a condition.
 */
namespace JalveVel.Edge
{
    public enum DataCondition
    {
        Greater,
        GreaterOrEqual,
        Less,
        LessOrEqual,
        Equal,
        NotEqual
    }
}
