using System;

namespace JalveVel.DataProviders
{
    /// <summary>HGSI database dates are day numbers (OLE Automation dates), so "date + 1.0" is the next day.</summary>
    internal static class HgsiDateConverter
    {
        internal static double EncodeDate(DateTime date) => date.ToOADate();

        internal static DateTime DecodeDate(double value) => DateTime.FromOADate(value);
    }
}
