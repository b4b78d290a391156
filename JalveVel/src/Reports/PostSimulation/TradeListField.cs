using System;
using System.Text.Json;
using JalveVel.Reports;
using SpreadsheetGear;

namespace JalveVel.Reports.PostSimulation
{
    /// <summary>
    /// One writable trade-list column: header label, cell type, and how the
    /// trade's value is read and written.
    /// </summary>
    internal sealed class TradeListField
    {
        /// <summary>Column header label, e.g. "ENTRY PRICE".</summary>
        public string HeaderLabel { get; }

        /// <summary>
        /// Name of the value in the template.
        /// </summary>
        public string TemplateName { get; }

        /// <summary>
        /// Decides which boxed type Setter expects and Getter returns.
        /// </summary>
        public TradeListCellType CellType { get; }

        /// <summary>Copy this field's value out of a trade.</summary>
        public Func<TradeListItem, object> Getter { get; }

        /// <summary>Copy this field's value (boxed per <see cref="CellType"/>) onto a trade.</summary>
        public Action<TradeListItem, object> Setter { get; }

        public TradeListField(
            string headerLabel,
            string templateName,
            TradeListCellType cellType,
            Func<TradeListItem, object> getter,
            Action<TradeListItem, object> setter)
        {
            HeaderLabel = headerLabel;
            TemplateName = templateName;
            CellType = cellType;
            Getter = getter;
            Setter = setter;
        }
    }
}
