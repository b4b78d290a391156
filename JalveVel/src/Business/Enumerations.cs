/*
 * Declares four small enums for chart script sharing mode, scan result context, calculation
 * baseline and scan type, plus a parameterless task-start delegate that returns a
 * ThreadTaskReturnVal.
 */
using JalveVel.Edge;

namespace JalveVel.Business
{
    enum ChartScriptSharingMode
    {
        Embed,
        View,
        Ref,
        None
    }

    enum ScanResultContext
    {
        None,
        Combined,
        Specific,
        Generic
    }

    enum CalculationBaseline
    {
        SelectionEventDate,
        AggregationPeriodStart
    }

    enum ScanType
    {
        ScanString,
        FixedList,
        ManualSelection,
        PreScanFile
    }

    /// <summary>
    /// It takes no arguments, so any input a started task needs must come from the delegate's
    /// target or captured state.
    /// </summary>
    public delegate ThreadTaskReturnVal TaskStartDelegate();
}

namespace JalveVel.Edge
{
    /// <summary>
    /// Declared in the JalveVel.Edge namespace, unlike the enums above.
    /// </summary>
    enum SignalPurpose
    {
        Entry,
        Exit
    }
}
