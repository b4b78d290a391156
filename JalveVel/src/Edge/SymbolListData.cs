using System;
using JalveVel.Core;
using JalveVel.Edge.DataProviders;
using Serilog;

namespace JalveVel.Edge
{
    /// <summary>Options for updating symbol data.</summary>
    internal class SymbolListDataUpdateOptions
    {
        private bool useMostRecentYears;
        private int mostRecentYears;
        private DateTime from;
        private DateTime to;

        public bool UseMostRecentYears { get => useMostRecentYears; set => useMostRecentYears = value; }
        public int MostRecentYears { get => mostRecentYears; set => mostRecentYears = value; }
        public DateTime From { get => from; set => from = value; }
        public DateTime To { get => to; set => to = value; }

        public DateTime CalculateFrom()
        {
            // With 5 recent years on 2024-03-15 14:00, From is 2019-03-15 at midnight.
            DateTime result = UseMostRecentYears ? DateTime.Now.AddYears(-MostRecentYears) : From;
            return result.Date;
        }

        public DateTime CalculateTo()
        {
            // MaxValue.Date keeps the date part of the last representable day, giving an
            // open-ended range with no overflow.
            DateTime result = UseMostRecentYears ? DateTime.MaxValue : To;
            return result.Date;
        }
    }

    /// <summary>
    /// Host-provided delegates for symbol list and tree operations. The host sets these at startup.
    /// </summary>
    internal static class SymbolListHost
    {
        /// <summary>Begin a batch of updates; host may suppress per-item refresh until <see cref="EndBulkOperation"/> is called.</summary>
        public static Action BeginBulkOperation { get; set; }

        /// <summary>End a batch of updates; host refreshes UI once.</summary>
        public static Action EndBulkOperation { get; set; }

        /// <summary>Called when a symbol list is favorited (true) or unfavorited (false) so the host can refresh the tree.</summary>
        public static Action<JalveVel.SymbolLists.SymbolListTreeViewNode, bool> FavoriteChanged { get; set; }

        /// <summary>The currently active symbol list; used by fixed-symbol script functions.</summary>
        public static Func<SymbolList> CurrentSymbolList { get; set; }
    }
}
