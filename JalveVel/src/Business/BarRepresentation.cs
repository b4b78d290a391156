/*
 * Two choices for what a bar represents: one stock, or all stocks for an event date.
 */
namespace JalveVel.Business
{
    enum BarRepresentation
    {
        SingleStock,
        AllStocksForEventDate
    }
}
