using System;

namespace JalveVel.Edge.Scripting.DataProvider
{
    /// <summary>One bar of one symbol, as merged into or read from a CommonDataProvider.</summary>
    public class DataPacket
    {
        public string Symbol { get; set; }
        public DateTime Date { get; set; }
        public double Open { get; set; } = double.NaN;
        public double High { get; set; } = double.NaN;
        public double Low { get; set; } = double.NaN;
        public double Close { get; set; } = double.NaN;
        public double Volume { get; set; } = double.NaN;
        public double AdjClose { get; set; } = double.NaN;
    }
}
