using System.Collections.Generic;
using System.Windows.Forms;
using SpreadsheetGear;

namespace JalveVel.Reports.PostSimulation
{
    /// <summary>
    /// Input passed to each post-simulation step.
    /// </summary>
    internal sealed class PostSimulationContext
    {
        /// <summary>
        /// Null when the report is not recognised as a trade simulation report.
        /// </summary>
        public IReadOnlyList<TradeListItem> Trades { get; }

        /// <summary>Report workbook the steps act on.</summary>
        public IWorkbook ReportWorkbook { get; }

        /// <summary>Full path of the report workbook; may be null.</summary>
        public string ReportFilename { get; }

        /// <summary>
        /// Null for manual runs from the button.
        /// </summary>
        public TradeSimulationSettings Settings { get; }

        /// <summary>Owner for message boxes; may be null.</summary>
        public IWin32Window OwnerWindow { get; }

        public PostSimulationContext(
            IReadOnlyList<TradeListItem> trades,
            IWorkbook reportWorkbook,
            string reportFilename,
            TradeSimulationSettings settings,
            IWin32Window ownerWindow)
        {
            Trades = trades;
            ReportWorkbook = reportWorkbook;
            ReportFilename = reportFilename;
            Settings = settings;
            OwnerWindow = ownerWindow;
        }
    }
}
