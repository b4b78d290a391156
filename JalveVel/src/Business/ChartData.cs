/*
 * Holds price bars as six parallel arrays of one length, so index i in each array describes the
 * same bar.
 */
namespace JalveVel.Business;

internal sealed class ChartData
{
    internal DateTime[] date;
    internal double[] open;
    internal double[] high;
    internal double[] low;
    internal double[] close;
    internal double[] vol;

    /// <summary>
    /// Every array gets count zero-filled slots; a count of 0 gives empty arrays.
    /// </summary>
    internal ChartData(int count)
    {
        //  index:          0 is the earliest item, count - 1 is last (newest) entry  

        date = new DateTime[count];
        open = new double[count];
        high = new double[count];
        low = new double[count];
        close = new double[count];
        vol = new double[count];

    }
}
