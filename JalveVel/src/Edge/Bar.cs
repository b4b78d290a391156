/*
 * Declares the five bar price and volume fields, a delegate that reduces a BarSeries to one
 * double, and a scan filter delegate that returns a pass or fail result plus an info string.
 */
namespace JalveVel.Edge
{
    public enum BarComponent
    {
        Open,
        High,
        Low,
        Close,
        Volume
    }

    public delegate double CalculateDelegate(BarSeries barSeries);

    delegate bool ScanFilterDelegate(BarSeries series, out string info);
}
