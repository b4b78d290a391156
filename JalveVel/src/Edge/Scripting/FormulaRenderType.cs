/*
 * Declares the enums that describe how formula output is drawn: render kind, dot style, alignment,
 * value type, stock and stick render styles and value text mode.
 */
using System;

namespace JalveVel.Edge.Scripting
{
    public enum FormulaRenderType
    {
        NORMAL, COLORSTICK, VOLSTICK, STICKLINE, ICON, TEXT, POLY, 
        FILLRGN, FILLAREA, PARTLINE, LINE, VERTLINE, VERTBAND, 
        AXISY, AXISYTEXT, STOCK, 
        MONOSTOCK, SHAPE, NORENDER, FRAMETEXT
    };

    public enum FormulaDot
    {
        NORMAL, CROSSDOT, POINTDOT, CIRCLEDOT
    };

    public enum FormulaAlign
    {
        Center, Right, Left
    };

    public enum FormulaType
    {
        /// <summary>
        /// Single and SingleValue are aliases of Const, all with value 0, so any of the three names
        /// parses to the same value and Array is 1.
        /// </summary>
        Const, Array, Single = Const, SingleValue = Const
    };

    public enum StockRenderType
    {
        HLCBars,
        OHLCBars,
        Line,
        Candle,
        HeikinAshi,
        Default
    }

    public enum StickRenderType
    {
        Column,
        ThickColumn,
        SingleLine,
        ThickLine,
        Default
    }

    public enum ValueTextMode
    {
        None,
        TextOnly,
        ValueOnly,
        Both,
        Default
    }
}
