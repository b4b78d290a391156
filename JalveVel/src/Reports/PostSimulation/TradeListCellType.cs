/*
 * Cell formats for trade list output: date, number or text.
 */
namespace JalveVel.Reports.PostSimulation
{
    internal enum TradeListCellType
    {
        Date, Number, Text
    }
}
