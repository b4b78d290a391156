/*
 * Trigger tests: value equal or above, or equal or below.
 */
namespace JalveVel.Reports
{
    enum TriggerCondition
    {
        EqualOrAbove,
        EqualOrBelow
    }
}
