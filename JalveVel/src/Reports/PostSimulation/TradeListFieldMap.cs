using System;
using System.Collections.Generic;
using JalveVel.Edge;

namespace JalveVel.Reports.PostSimulation
{
    /// <summary>
    /// The shared definition of the portable per-trade field set: header
    /// label, TL_HDR_* template name, cell type and the accessors used by
    /// both the Trade List reader and the template writer.
    /// </summary>
    internal static class TradeListFieldMap
    {
        /// <summary>
        /// Cell value -> Side (case-insensitive); anything else falls back to Long.
        /// </summary>
        private static Side ParseSide(object value)
        {
            // A null cell gives null here, and the next check treats null, empty and whitespace
            // text alike.
            string s = value?.ToString();
            // Matching ignores case after trimming, so " long " gives Side.Long. Enum.TryParse
            // also accepts numeric text as an underlying value.
            if (!string.IsNullOrWhiteSpace(s) && Enum.TryParse(s.Trim(), true, out Side side))
                return side;
            // Blank or unknown text falls back to Long instead of throwing, so one odd cell never
            // stops a row from being read.
            return Side.Long;
        }

        //--- The portable set, in template column order.
        public static readonly IReadOnlyList<TradeListField> WrittenFields = new List<TradeListField>
        {
            new TradeListField("Entry Date", "TL_HDR_ENTRYDATE", TradeListCellType.Date,
                t => t.EntryDate, (t, v) => t.EntryDate = Convert.ToDateTime(v)),
            new TradeListField("En. Price",  "TL_HDR_ENTRYPRICE", TradeListCellType.Number,
                t => t.EntryPrice, (t, v) => t.EntryPrice = Convert.ToDouble(v)),
            new TradeListField("Sym.",       "TL_HDR_SYMBOL", TradeListCellType.Text,
                t => t.Symbol,    (t, v) => t.Symbol    = v?.ToString()),
            new TradeListField("Exit Date",  "TL_HDR_EXITDATE", TradeListCellType.Date,
                t => t.ExitDate,  (t, v) => t.ExitDate  = Convert.ToDateTime(v)),
            new TradeListField("Ex. Price",  "TL_HDR_EXITPRICE", TradeListCellType.Number,
                t => t.ExitPrice, (t, v) => t.ExitPrice = Convert.ToDouble(v)),
            new TradeListField("Sh.",        "TL_HDR_SHARES", TradeListCellType.Number,
                t => t.NumShares, (t, v) => t.NumShares = Convert.ToDouble(v)),
            new TradeListField("Side",       "TL_HDR_SIDE", TradeListCellType.Text,
                t => t.Side.ToString(), (t, v) => t.Side = ParseSide(v)),
            new TradeListField("Days",       "TL_HDR_LENGTH", TradeListCellType.Number,
                t => t.NumBarsInTrade, (t, v) => t.NumBarsInTrade = Convert.ToInt32(Convert.ToDouble(v))),
            new TradeListField("Tr.",        "TL_HDR_TRADES", TradeListCellType.Number,
                t => t.NumTrades, (t, v) => t.NumTrades = Convert.ToInt32(Convert.ToDouble(v))),
            new TradeListField("Com.",       "TL_HDR_COMM", TradeListCellType.Number,
                t => t.Commission, (t, v) => t.Commission = Convert.ToDouble(v)),
            new TradeListField("P/L",        "TL_HDR_PL", TradeListCellType.Number,
                t => t.PL,  (t, v) => t.PL  = Convert.ToDouble(v)),
            new TradeListField("MFE",        "TL_HDR_MFE", TradeListCellType.Number,
                t => t.MFE, (t, v) => t.MFE = Convert.ToDouble(v)),
            new TradeListField("MAE",        "TL_HDR_MAE", TradeListCellType.Number,
                t => t.MAE, (t, v) => t.MAE = Convert.ToDouble(v)),
            new TradeListField("Exit Reason", "TL_HDR_EXITREASON", TradeListCellType.Text,
                t => t.ExitReasonText, (t, v) => t.ExitReasonText = v?.ToString()),
        };
    }
}
