/*
 * Calendar period units from day through week and month to year.
 */
namespace JalveVel.Edge
{
    public enum DWMY
    {
        Day,
        Week,
        Month,
        Year
    }
}
