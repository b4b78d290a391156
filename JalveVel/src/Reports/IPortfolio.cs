/*
 * A portfolio contract: Initialize takes simulation settings, SimulateDay takes a date with its
 * entry and exit event collections, ExitAllOpenPositions closes by date, and ClosedTrades holds
 * the resulting trade list.
 */
using JalveVel.Edge;
using System;
using System.Collections.Generic;

namespace JalveVel.Reports
{
    interface IPortfolio
    {
        void SimulateDay(DateTime date, EventDateCollection entryEvents, EventDateCollection exitEvents);
        void Initialize(TradeSimulationSettings settings);
        void ExitAllOpenPositions(DateTime date);
        List<TradeListItem> ClosedTrades { get; set; }
    }
}
