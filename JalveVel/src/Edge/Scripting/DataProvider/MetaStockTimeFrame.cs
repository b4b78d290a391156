/*
 * Byte-typed time frames, each with an explicit value that does not depend on member order.
 */
namespace JalveVel.Edge.Scripting.DataProvider
{
    public enum MetaStockTimeFrame : byte
    {
        Daily = 0x44, Intraday = 0x49, Week = 0x57, Month = 0x4D, Year = 0x59, Quarter = 0x51
    };
}
