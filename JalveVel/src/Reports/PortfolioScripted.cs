/*
 * Simulates a cash account that opens and closes trades day by day from precomputed entry and exit
 * events and configured stops. Initialize must run first: it sets the starting cash and sorts the
 * enabled stops into three lists, checked at the open, intraday and at the close. SimulateDay then
 * takes one date through a fixed sequence of stop checks, event exits and event entries, so a
 * trade entered at the open can be stopped out on the same bar. Each entry passes portfolio rules,
 * sizing and a cash check before addToOpenTrades debits the account. Every exit goes through
 * setExitDetails and addToClosedTrades, which credits the cash back, and ExitAllOpenPositions can
 * flatten what is left.
 */
using System;
using System.Collections.Generic;

namespace JalveVel.Reports
{
    /// <summary>
    /// A trade-execution engine for the scripted trade simulation. It replays the open and close
    /// of the per-day entry and exit signals, together with the configured stops, applying the
    /// modeling configured in a <see cref="TradeSimulationSettings"/> object.
    /// </summary>
    class PortfolioScripted : IPortfolio
    {
        /// <summary>
        /// Trades closed by any exit path, in the order they were closed; setExitDetails has filled
        /// in each one's exit fields and net P/L.
        /// </summary>
        public List<TradeListItem> ClosedTrades { get; set; }

        /// <summary>
        /// Positions currently held. Several methods remove from this list while looping by index,
        /// and step the index back after each RemoveAt so the next trade is not skipped.
        /// </summary>
        private List<TradeListItem> openTrades;
        private List<Order>         existingOrders;

        /// <summary>
        /// Cash balance. It starts at StartingEquity and is lowered by each entry's cost, in
        /// addToOpenTrades or directly when scaling into a duplicate. addToClosedTrades raises it
        /// by each exit's entry cost plus gross profit.
        /// </summary>
        private double accountCash;
        /// <summary>
        /// Cash plus position value, used for percent-of-equity and event-weight sizing.
        /// SimulateDay recomputes it at the start of the day and again after each batch of exits.
        /// </summary>
        private double prevDayClosingEquity;

        private TradeSimulationSettings simulationSettings;

        /// <summary>
        /// Initialize creates all three stop lists; they are null before it runs.
        /// </summary>
        private List<Stop> openStops;     // stops checked on open
        private List<Stop> intradayStops; // stops checked during the day
        private List<Stop> closeStops;    // stops checked on close

        private JalveVel.Edge.Scripting.DataProvider.DataManagerBase _dataManager;

        /// <summary>
        /// Only the trade and order lists are allocated here; the settings and stop lists stay null
        /// until Initialize is called.
        /// </summary>
        public PortfolioScripted(JalveVel.Edge.Scripting.DataProvider.DataManagerBase dm)
        {
             _dataManager = dm;
            openTrades    = new List<TradeListItem>();
            ClosedTrades  = new List<TradeListItem>();
            existingOrders = new List<Order>();
        }

        /// <summary>
        /// Sums EquityValue over the open trades. That value is the entry cost set by
        /// addToOpenTrades until updateHHLLEV replaces it with shares times the day's close.
        /// </summary>
        public double getPositionEquity()
        {
            double totalValue = 0;
            foreach (TradeListItem tli in openTrades)
            {
                totalValue += tli.EquityValue;
            }
            return totalValue;
        }

        /// <summary>
        /// Must run before SimulateDay, which reads the settings and stop lists set here. Price,
        /// percentage, trailing and scripted stops go to the intraday list. The first-profitable
        /// and first-unprofitable stops go to the open or close list, and the hold-period stop goes
        /// to the close list.
        /// </summary>
        public void Initialize(TradeSimulationSettings settings)
        {
            simulationSettings = settings;
            accountCash = simulationSettings.StartingEquity;

            intradayStops = new List<Stop>();
            openStops     = new List<Stop>();
            closeStops    = new List<Stop>();

            if (simulationSettings.UsePercentageStopLoss)
            {
                FixedPercentageStop fpercentageStop = new FixedPercentageStop();
                fpercentageStop.stopSide   = Stop.StopSide.Loss;
                fpercentageStop.Percentage = simulationSettings.PercentageStop;
                fpercentageStop.DisplayName = "% Stop Loss";
                intradayStops.Add(fpercentageStop);
            }

            if (simulationSettings.UseTrailingHighStopLoss)
            {
                TrailingHighStop trailingStop = new TrailingHighStop();
                trailingStop.stopSide   = Stop.StopSide.Loss;
                trailingStop.Percentage = simulationSettings.TrailingHighPercentage;
                trailingStop.DisplayName = "% Trailing High Stop Loss";
                intradayStops.Add(trailingStop);
            }

            if (simulationSettings.UsePriceStopLoss)
            {
                FixedAmountStop priceStop = new FixedAmountStop();
                priceStop.stopSide       = Stop.StopSide.Loss;
                priceStop.PerTradeAmount = simulationSettings.PriceStop;
                priceStop.DisplayName = "$ Stop Loss";
                intradayStops.Add(priceStop);
            }

            // Same class as the percentage stop loss; only stopSide makes it a profit target.
            if (simulationSettings.UseProfitPercentageStop)
            {
                FixedPercentageStop fpercentageStop = new FixedPercentageStop();
                fpercentageStop.stopSide   = Stop.StopSide.Profit;
                fpercentageStop.Percentage = simulationSettings.ProfitPercentageStop;
                fpercentageStop.DisplayName = "% Profit Stop";
                intradayStops.Add(fpercentageStop);
            }

            if (simulationSettings.UseProfitPriceStop)
            {
                FixedAmountStop priceStop = new FixedAmountStop();
                priceStop.stopSide       = Stop.StopSide.Profit;
                priceStop.PerTradeAmount = simulationSettings.ProfitPriceStop;
                priceStop.DisplayName = "$ Profit Stop";
                intradayStops.Add(priceStop);
            }

            if (simulationSettings.UseFirstProfitableOpenStop)
            {
                FirstProfitableOpenStop fposStop = new FirstProfitableOpenStop();
                fposStop.DisplayName = "First Profitable Open Stop";
                openStops.Add(fposStop);
            }

            if (simulationSettings.UseFirstProfitableCloseStop)
            {
                FirstProfitableCloseStop fpcsStop = new FirstProfitableCloseStop();
                fpcsStop.DisplayName = "First Profitable Close Stop";
                closeStops.Add(fpcsStop);
            }

            if (simulationSettings.UseFirstUnprofitableOpenStop)
            {
                FirstUnProfitableOpenStop fuposStop = new FirstUnProfitableOpenStop();
                fuposStop.DisplayName = "First Unprofitable Open Stop";
                openStops.Add(fuposStop);
            }

            if (simulationSettings.UseFirstUnprofitableCloseStop)
            {
                FirstUnProfitableCloseStop fucsStop = new FirstUnProfitableCloseStop();
                fucsStop.DisplayName = "First Unprofitable Close Stop";
                closeStops.Add(fucsStop);
            }

            // A MaxHoldBarsStop of zero or less adds no hold stop, even when the option is on.
            if (simulationSettings.UseMaxHoldBarsStop && simulationSettings.MaxHoldBarsStop > 0)
            {
                HoldPeriodStop hpStop = new HoldPeriodStop();
                hpStop.MaxBars = simulationSettings.MaxHoldBarsStop;
                hpStop.DisplayName = "Max Hold";
                closeStops.Add(hpStop);
            }

            // Scripted stop and target criteria
            if (simulationSettings.UseStopScript)
            {
                // BuildStops may return several stops. All are appended and checked intraday
                // beside the built-in ones, and the side passed in marks each as a loss stop or a
                // profit target.
                intradayStops.AddRange(StopScriptRunner.BuildStops(simulationSettings.StopScript, Stop.StopSide.Loss));
            }
            if (simulationSettings.UseTargetScript)
            {
                intradayStops.AddRange(StopScriptRunner.BuildStops(simulationSettings.TargetScript, Stop.StopSide.Profit));
            }
        }

        /// <summary>
        /// Process one simulation day: stops checked at the open, open-priced script exits and
        /// entries, intraday stops, close-priced script exits and entries, stops checked at the
        /// close, and finally last-bar exits.
        /// </summary>
        public void SimulateDay(DateTime date, JalveVel.Edge.EventDateCollection entryEvents, JalveVel.Edge.EventDateCollection exitEvents)
        {
            // Equity before any of today's fills. It is recomputed below before each entry batch,
            // so sizing sees the cash freed by the exits that precede it.
            prevDayClosingEquity = getPositionEquity() + accountCash;

            // Bars are counted before today's entries. A trade opened today therefore keeps the
            // NumBarsInTrade of 1 that getTradeEntry gives it, while a trade held since yesterday
            // goes from 1 to 2.
            incrementNumBarsInTrade(date);

            // Checked at open
            processStops(openStops, date);

            // open exits from back testing events (open-priced exits fill at the open)
            processScriptExits(date, exitEvents, true);

            // refresh the equity used for position sizing
            prevDayClosingEquity = getPositionEquity() + accountCash;

            // open entries from backtest events (open-priced entries fill at the open)
            processScriptEntries(date, entryEvents, true);

            // Intraday stops. Trades can be exited same bar if a stop is triggered.
            processStops(intradayStops, date);

            // close exits from backtest events (close-priced exits fill at the close)
            processScriptExits(date, exitEvents, false);

            // refresh the equity used for position sizing
            prevDayClosingEquity = getPositionEquity() + accountCash;

            // close entries from backtest event (close-priced entries fill at the close)
            processScriptEntries(date, entryEvents, false);

            // Runs after the close entries and before the close stops, so the close stops see
            // today's bar in the highs, lows and equity values. Trades entered at today's close
            // are kept out of that update by updateHHLLEV's own rule.
            updateHHLLEV(date);
            processStops(closeStops, date);

            // Runs after every other step, so a trade already closed today by a stop or an exit
            // event is not exited a second time.
            processLastBarExits(date);
        }

        /// <summary>
        /// Loop through the open trades and check the stops against it.
        /// </summary>
        private void processStops(List<Stop> stops, DateTime date)
        {
            // An empty list returns at once, so no bar series are looked up when no stop of that
            // timing is enabled.
            if (stops.Count == 0)
                return;

            // A trade whose symbol has no series, or no bar for this date, is left untouched by
            // the stops.
            for (int j = 0; j < openTrades.Count; j++)
            {
                TradeListItem tli = openTrades[j];
                JalveVel.Edge.BarSeries series = _dataManager.GetBarSeries(tli.Symbol);
                if (series == null || !series.Contains(date)) //just to be safe
                    continue;

                List<Stop> stopsTriggered       = new List<Stop>();
                List<StopDetails> stopsTriggeredDetails = new List<StopDetails>();

                // Every stop in the list runs against the trade even after one has fired, so
                // GetFirstHit can choose among all that triggered. Each stop gets its own
                // StopDetails.
                foreach (Stop stop in stops)
                {
                    StopDetails details = new StopDetails();
                    if (stop.Execute(tli, details, (JalveVel.Edge.Scripting.DataProvider.DataManagerBase)_dataManager))
                    {
                        stopsTriggered.Add(stop);
                        stopsTriggeredDetails.Add(details);
                    }
                }

                if (stopsTriggered.Count > 0)
                {
                    StopDetails fhDetails;
                    // GetFirstHit picks one of the triggered stops and returns its exit reason and
                    // details. The exit uses that stop's display name and its ActualExit price.
                    JalveVel.Edge.ExitReason reason = Stop.GetFirstHit(stopsTriggered, stopsTriggeredDetails, out fhDetails);

                    // set details
                    setExitDetails(tli, reason, fhDetails.DisplayName, date, fhDetails.ActualExit);

                    // remove from list
                    openTrades.RemoveAt(j);
                    // Stepping back keeps the loop on the trade that RemoveAt moved into slot j.
                    j--;

                    // add to closetrades
                    addToClosedTrades(tli);
                }
            }
        }

        /// <summary>
        /// True when the event's precomputed fill flag marks an open fill. Falls back to comparing
        /// the price to the bar open when the event has no precomputed fill value.
        /// </summary>
        private static bool isOpenFill(JalveVel.Edge.EdgeEvent edgeEvent, string fillName, double price, JalveVel.Edge.BarSeries series)
        {
            // A NaN value is treated as no precomputed fill flag on this event.
            double fill = edgeEvent.GetEventValue(fillName);
            if (!double.IsNaN(fill))
                return fill == JalveVel.Edge.Selectors.ChartScriptSelector.FillAtOpen;
            // Fallback rule: a price equal to the open at relative index 0 counts as an open fill.
            // A trigger of 50.25 is an open fill against an open of 50.25, and a close fill
            // against an open of 50.10.
            return price == series.Open[0];
        }

        /// <summary>
        /// Fill the day's Long/Short entry signals. <paramref name="openPriced"/> selects the fill
        /// kind processed: true = open-priced (fill at the open), false = close-priced. A condition
        /// is matched to the current kind by its precomputed SIM_*FILL flag.
        /// </summary>
        private void processScriptEntries(DateTime date, JalveVel.Edge.EventDateCollection entryEvents, bool openPriced)
        {
            if (entryEvents.ContainsKey(date))
            {
                // Each event is tested for a long and for a short signal independently, so one
                // event whose two flags are both positive opens both sides.
                foreach (JalveVel.Edge.EdgeEvent ee in entryEvents[date])
                {
                    JalveVel.Edge.BarSeries series = _dataManager.GetBarSeries(ee.Symbol);
                    if (series == null || !series.Contains(date))
                        continue;

                    // Long trade
                    double longEvent = ee.GetEventValue("SIM_LONGENTRYEVENT");
                    // A signal counts only when its value is a number above zero; a missing (NaN)
                    // or zero value means no long entry.
                    if (!double.IsNaN(longEvent) && longEvent > 0)
                    {
                        double triggerPrice = ee.GetEventValue("SIM_LONGENTRYPRICE");
                        // The fill test gives the same answer on both daily passes. A signal is
                        // therefore considered in exactly one of them: open fills when openPriced
                        // is true, close fills when it is false.
                        if (!double.IsNaN(triggerPrice) && isOpenFill(ee, "SIM_LONGENTRYFILL", triggerPrice, series) == openPriced)
                        {
                            Order order = new Order();
                            order.SignalEvent = ee;
                            order.Symbol      = ee.Symbol;
                            // ExactPrice makes getEntryDetails take the trigger price as the entry
                            // price unchanged, whatever the bar's range.
                            order.orderType   = OrderExecution.ExactPrice;
                            order.orderAction = OrderAction.Enter;
                            order.triggerPrice = triggerPrice;
                            order.orderSide   = JalveVel.Edge.Side.Long;

                            // getTradeEntry returns null when the portfolio rules fail, when
                            // sizing or the cash check gives no shares, or when the shares were
                            // merged into an existing position. Only a new trade is added here.
                            TradeListItem tli = getTradeEntry(order, series);
                            if (tli != null)
                            {
                                addToOpenTrades(tli);
                            }
                        }
                    }

                    // Short trade
                    double shortEvent = ee.GetEventValue("SIM_SHORTENTRYEVENT");
                    if (!double.IsNaN(shortEvent) && shortEvent > 0)
                    {
                        double triggerPrice = ee.GetEventValue("SIM_SHORTENTRYPRICE");
                        if (!double.IsNaN(triggerPrice) && isOpenFill(ee, "SIM_SHORTENTRYFILL", triggerPrice, series) == openPriced)
                        {
                            Order order = new Order();
                            order.SignalEvent  = ee;
                            order.Symbol       = ee.Symbol;
                            order.orderType    = OrderExecution.ExactPrice;
                            order.orderAction  = OrderAction.Enter;
                            order.triggerPrice = triggerPrice;
                            order.orderSide    = JalveVel.Edge.Side.Short;

                            TradeListItem tli = getTradeEntry(order, series);
                            if (tli != null)
                            {
                                addToOpenTrades(tli);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fill the day's Long/Short exit signals for the open trades.
        /// <paramref name="openPriced"/> selects the fill kind processed as for entries.
        /// </summary>
        private void processScriptExits(DateTime date, JalveVel.Edge.EventDateCollection exitEvents, bool openPriced)
        {
            if (exitEvents.Contains(date))
            {
                JalveVel.Edge.EventDate day = exitEvents[date];

                // Every open trade is compared with every exit event of the day. A matching event
                // closes all open trades of that symbol and side, duplicates included.
                for (int i = 0; i < openTrades.Count; i++)
                {
                    TradeListItem tli = openTrades[i];

                    foreach (JalveVel.Edge.EdgeEvent ee in day)
                    {
                        if (string.Compare(ee.Symbol, tli.Symbol) == 0)
                        {
                            // Long trade
                            if (tli.Side == JalveVel.Edge.Side.Long)
                            {
                                double longEvent = ee.GetEventValue("SIM_LONGEXITEVENT");
                                if (!double.IsNaN(longEvent) && longEvent > 0)
                                {
                                    double executionPrice = ee.GetEventValue("SIM_LONGEXITPRICE");
                                    if (!double.IsNaN(executionPrice))
                                    {
                                        JalveVel.Edge.BarSeries series = _dataManager.GetBarSeries(tli.Symbol);
                                        if (series != null && series.Contains(date) && isOpenFill(ee, "SIM_LONGEXITFILL", executionPrice, series) == openPriced)
                                        {
                                            // The trade exits at the event's own price, not at a
                                            // bar price, with the fixed reason text "Exit Event".
                                            setExitDetails(tli, JalveVel.Edge.ExitReason.ExitEvent, "Exit Event", date, executionPrice);
                                            openTrades.RemoveAt(i);
                                            i--;
                                            addToClosedTrades(tli);
                                            // Leaving the event loop after the close stops another
                                            // event from acting on the trade already removed. The
                                            // i-- has already pointed i at the next trade.
                                            break;
                                        }
                                    }
                                }
                            }

                            // Short trade
                            if (tli.Side == JalveVel.Edge.Side.Short)
                            {
                                double shortEvent = ee.GetEventValue("SIM_SHORTEXITEVENT");
                                if (!double.IsNaN(shortEvent) && shortEvent > 0)
                                {
                                    double executionPrice = ee.GetEventValue("SIM_SHORTEXITPRICE");
                                    if (!double.IsNaN(executionPrice))
                                    {
                                        JalveVel.Edge.BarSeries series = _dataManager.GetBarSeries(tli.Symbol);
                                        if (series != null && series.Contains(date) && isOpenFill(ee, "SIM_SHORTEXITFILL", executionPrice, series) == openPriced)
                                        {
                                            setExitDetails(tli, JalveVel.Edge.ExitReason.ExitEvent, "Exit Event", date, executionPrice);
                                            openTrades.RemoveAt(i);
                                            i--;
                                            addToClosedTrades(tli);
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing unless ExitOnLastBar is set. A trade whose symbol has a bar on the date
        /// exits at that bar's close; otherwise it exits at the close of the symbol's latest bar
        /// before the date.
        /// </summary>
        public void ExitAllOpenPositions(DateTime date)
        {
            if (simulationSettings.ExitOnLastBar)
            {
                for (int i = 0; i < openTrades.Count; i++)
                {
                    TradeListItem tli = openTrades[i];

                    JalveVel.Edge.BarSeries series = _dataManager.GetBarSeries(tli.Symbol);
                    if (series != null)
                    {
                        if (series.Contains(date))
                        {
                            openTrades.RemoveAt(i);
                            i--;

                            JalveVel.Edge.Bar bar = series.GetBar(date);
                            setExitDetails(tli, JalveVel.Edge.ExitReason.LastBar, "Last Bar", date, bar.Close);

                            addToClosedTrades(tli);
                        }
                        else
                        {
                            DateTime lastDate = series.DateBefore(date);
                            // A result of DateTime.MinValue is taken as no earlier bar. Such a
                            // trade, like any trade with no series, stays open.
                            if (lastDate != DateTime.MinValue)
                            {
                                openTrades.RemoveAt(i);
                                i--;

                                JalveVel.Edge.Bar bar = series.GetBar(lastDate);
                                setExitDetails(tli, JalveVel.Edge.ExitReason.LastBar, "Last Bar", lastDate, bar.Close);
                                addToClosedTrades(tli);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each open trade with a bar today, widens HighestHigh and LowestLow by the bar's
        /// range and marks EquityValue to shares times the close.
        /// </summary>
        private void updateHHLLEV(DateTime date)
        {
            for (int i = 0; i < openTrades.Count; i++)
            {
                TradeListItem tli = openTrades[i];

                JalveVel.Edge.BarSeries series = _dataManager.GetBarSeries(tli.Symbol);
                if (series != null && series.Contains(date))
                {
                    bool OK = true;

                    // A trade that entered today at the close of a bar whose close differs from
                    // its open keeps its entry values for this bar. For example, an entry at a
                    // close of 20, after an open of 19 and a high of 22, keeps HighestHigh at 20.
                    if (tli.EntryDate == date && series.Close[0] != series.Open[0] &&
                        tli.EntryPrice == series.Close[0])
                        OK = false;

                    // The same rule applies to a trade whose exit date is today and whose exit
                    // price is the bar's open.
                    if (tli.ExitDate == date && series.Close[0] != series.Open[0] &&
                        tli.ExitPrice == series.Open[0])
                        OK = false;

                    if (OK)
                    {
                        tli.HighestHigh = Math.Max(tli.HighestHigh, series.High[0]);
                        tli.LowestLow   = Math.Min(tli.LowestLow, series.Low[0]);
                        tli.EquityValue = tli.NumShares * series.Close[0];
                    }
                }
            }
        }

        private void incrementNumBarsInTrade(DateTime date)
        {
            for (int i = 0; i < openTrades.Count; i++)
            {
                TradeListItem tli = openTrades[i];

                JalveVel.Edge.BarSeries series = _dataManager.GetBarSeries(tli.Symbol);
                if (series != null && series.Contains(date))
                {
                    tli.NumBarsInTrade++;
                }
            }
        }

        /// <summary>
        /// When ExitOnLastBar is set, closes at today's close every trade whose series reports
        /// GetLastRelativeIndex of 0 on a date it contains.
        /// </summary>
        private void processLastBarExits(DateTime date)
        {
            if (simulationSettings.ExitOnLastBar)
            {
                for (int i = 0; i < openTrades.Count; i++)
                {
                    TradeListItem tli = openTrades[i];

                    JalveVel.Edge.BarSeries series = _dataManager.GetBarSeries(tli.Symbol);
                    if (series != null && series.Contains(date))
                    {
                        int lastIndex = series.GetLastRelativeIndex();
                        if (lastIndex == 0)
                        {
                            openTrades.RemoveAt(i);
                            i--;

                            setExitDetails(tli, JalveVel.Edge.ExitReason.LastBar, "Last Bar", date, series.Close[0]);
                            addToClosedTrades(tli);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Check any portfolio rules that have to be met before a new position can be opened.
        /// For example checks to make sure the maximum number of positions hasn't already been met.
        /// </summary>
        private bool portfolioRulesPassed(string symbol)
        {
            bool passed = true;

            // The limit counts entries in openTrades. A scaled-in duplicate is merged into its
            // existing entry and adds nothing to the count.
            if (simulationSettings.UseMaxOpenPostions)
                if (openTrades.Count >= simulationSettings.MaxPositions)
                    passed = false;

            if (passed)
            {
                // With duplicates disallowed, a signal on a symbol already held is refused. With
                // duplicates allowed, getTradeEntry may merge it into the held position instead.
                if (!simulationSettings.AllowDuplicates)
                {
                    foreach (TradeListItem tli in openTrades)
                    {
                        if (string.CompareOrdinal(tli.Symbol, symbol) == 0)
                        {
                            passed = false;
                            break;
                        }
                    }
                }
            }

            return passed;
        }

        /// <summary>
        /// Builds a trade from an order in four steps: portfolio rules, entry date and price,
        /// sizing and the cash check. It returns a new trade for the caller to open, or merges the
        /// shares into an existing position and returns null.
        /// </summary>
        private TradeListItem getTradeEntry(Order order, JalveVel.Edge.BarSeries series)
        {
            bool validTrade = false;
            TradeListItem reportItem = null;

            if (portfolioRulesPassed(order.Symbol))
            {
                reportItem = new TradeListItem(order.SignalEvent);

                if (getEntryDetails(order, reportItem, series))
                {
                    validTrade = true;

                    reportItem.Symbol      = order.Symbol;
                    reportItem.Side        = order.orderSide;
                    reportItem.Commission  = simulationSettings.CommissionPerSide;
                    // Highest high and lowest low start at the entry price; updateHHLLEV and
                    // setExitDetails widen them later.
                    reportItem.HighestHigh = reportItem.EntryPrice;
                    reportItem.LowestLow   = reportItem.EntryPrice;
                    reportItem.NumBarsInTrade = 1;

                    // Sizing uses the first enabled mode, in this order: dollars, shares, percent
                    // of equity, event weight. Shares are not rounded. For example, 10000 dollars
                    // at a 50 scale-in percentage and an entry of 25 gives 10000*50/100/25 = 200
                    // shares. Likewise, 5 percent of 100000 equity at an entry of 50 gives 100
                    // shares.
                    double dollarsPerTrade = simulationSettings.DollarsPerTrade;
                    double sharesPerTrade  = simulationSettings.SharesPerTrade;

                    // scale in
                    TradeListItem duplicate = null;
                    // 100 means full size when scaling in is off.
                    int percentage          = 100;
                    if (simulationSettings.AllowDuplicates && simulationSettings.ScaleInDuplicates)
                    {
                        // A first entry uses ScaleInPercentage1, and an existing position's
                        // NumTrades picks the next level. For example, a position built from 2
                        // entries uses ScaleInPercentage3. From 5 entries on, the percentage stays
                        // at ScaleInPercentage1.
                        percentage = simulationSettings.ScaleInPercentage1;
                        duplicate  = getOpenDuplicate(reportItem);
                        if (duplicate != null)
                        {
                            if (duplicate.NumTrades == 1)
                                percentage = simulationSettings.ScaleInPercentage2;
                            else if (duplicate.NumTrades == 2)
                                percentage = simulationSettings.ScaleInPercentage3;
                            else if (duplicate.NumTrades == 3)
                                percentage = simulationSettings.ScaleInPercentage4;
                            else if (duplicate.NumTrades == 4) percentage = simulationSettings.ScaleInPercentage5;
                        }
                    }

                    // dollars per trade
                    if (simulationSettings.UseDollarsPerTrade)
                        reportItem.NumShares =
                            (dollarsPerTrade * percentage) / 100 / reportItem.EntryPrice;
                    else if (simulationSettings.UseSharesPerTrade)
                        reportItem.NumShares = sharesPerTrade * percentage / 100;
                    else if (simulationSettings.UsePctEquityPerTrade)
                        reportItem.NumShares =
                            (prevDayClosingEquity * simulationSettings.PctEquityPerTrade) / 100 * percentage / 100 /
                            reportItem.EntryPrice;
                    else if (simulationSettings.UseEventWeight)
                        // Size the trade by the entry event's SIM_WEIGHT value, scaled by the
                        // scale-in percentage.
                    {
                        // The weight is a fraction of equity. For example, 100000 equity, a weight
                        // of 0.02, percentage 100 and an entry of 50 give 100000*0.02/50 = 40
                        // shares. A null signal event counts as no weight.
                        double weight = order.SignalEvent != null ? order.SignalEvent.GetEventValue("SIM_WEIGHT") : double.NaN;
                        if (double.IsNaN(weight) || weight <= 0)
                        {
                            // No usable SIM_WEIGHT on the entry event: trade nothing for it.
                            reportItem.NumShares = 0;
                            // Zero or negative weights also drop the trade but are never logged;
                            // only a missing weight is reported.
                            if (double.IsNaN(weight) && !warnedNoEventWeight)
                            {
                                // Warn only once per run.
                                warnedNoEventWeight = true;
                                Serilog.Log.Warning("Position sizing is Use Event Weight but the entry event for {Symbol} on {Date:d} carries no SIM_WEIGHT value; the trade is sized to 0 shares and dropped (further cases in this run are not logged)",
                                    reportItem.Symbol, reportItem.EntryDate);
                            }
                        }
                        else
                        {
                            reportItem.NumShares = (prevDayClosingEquity * weight * (double)percentage / 100.0) / reportItem.EntryPrice;
                        }
                    }

                    // With UseOnlyAvailableEquity on, a trade costing more than the current cash
                    // gets 0 shares, which makes the method return null.
                    double equityRequired = reportItem.NumShares * reportItem.EntryPrice;
                    if (!isSufficientEquityAvailable(equityRequired))
                        reportItem.NumShares = 0;

                    if (reportItem.NumShares > 0)
                    {
                        if (duplicate != null)
                        {
                            // Merges into the held position at the share-weighted average price.
                            // For example, 100 shares held at 10 plus 50 new at 13 gives 150
                            // shares at (1000+650)/150 = 11. The new entry adds one more
                            // commission side.
                            double newShares   = duplicate.NumShares + reportItem.NumShares;
                            double avgPrice    = (duplicate.NumShares * duplicate.EntryPrice + reportItem.NumShares * reportItem.EntryPrice) / newShares;
                            duplicate.EntryPrice = avgPrice;
                            duplicate.NumShares  = newShares;
                            duplicate.NumTrades++;
                            duplicate.Commission += simulationSettings.CommissionPerSide;

                            // The merged trade is not returned, so addToOpenTrades never sees it
                            // and its cash is deducted here instead. The duplicate's EquityValue
                            // changes only when updateHHLLEV next runs.
                            validTrade = false;
                            accountCash -= equityRequired;
                        }
                    }
                    else
                    {
                        validTrade = false;
                    }
                }
            }

            if (!validTrade) return null;
            return reportItem;
        }

        /// <summary>
        /// Validate an order against the current bar and to fill out the entry details in the trade report item.
        /// </summary>
        private bool getEntryDetails(Order order, TradeListItem reportItem, JalveVel.Edge.BarSeries series)
        {
            // Takes EntryDate from the bar at relative index 0 and the entry price from the order
            // type. Returns false for a stop order whose trigger was not reached and for any order
            // type not handled here.
            bool validTrade = false;

            switch (order.orderType)
            {
                case OrderExecution.MarketOnOpen:
                    reportItem.EntryDate = series[0].Date;
                    reportItem.EntryPrice = series[0].Open;
                    validTrade = true;
                    break;
                case OrderExecution.MarketOnClose:
                    reportItem.EntryDate = series[0].Date;
                    reportItem.EntryPrice = series[0].Close;
                    validTrade = true;
                    break;
                case OrderExecution.Stop:
                    {
                        // A buy stop fills at its trigger, or at the open when the bar gapped past
                        // it. With a trigger of 20 and a high of 23, an open of 21 fills at 21 and
                        // an open of 19 fills at 20. A high below the trigger gives no entry.
                        if (order.triggerCondition == TriggerCondition.EqualOrAbove && series.High[0] >= order.triggerPrice)
                        {
                            reportItem.EntryDate = series[0].Date;
                            double open = series.Open[0];
                            if (open <= order.triggerPrice)
                                reportItem.EntryPrice = order.triggerPrice;
                            else
                                reportItem.EntryPrice = open;
                            validTrade = true;
                        }
                        else if (order.triggerCondition == TriggerCondition.EqualOrBelow && series.Low[0] <= order.triggerPrice)
                        {
                            // The sell stop mirrors this: with a trigger of 20, an open of 19
                            // fills at 19 and an open of 21 fills at 20.
                            reportItem.EntryDate = series[0].Date;
                            double open = series.Open[0];
                            if (open >= order.triggerPrice)
                                reportItem.EntryPrice = order.triggerPrice;
                            else
                                reportItem.EntryPrice = open;
                            validTrade = true;
                        }
                    }
                    break;
                case OrderExecution.ExactPrice:
                    reportItem.EntryDate = series[0].Date;
                    reportItem.EntryPrice = order.triggerPrice;
                    validTrade = true;
                    break;
            }

            return validTrade;
        }

        /// <summary>
        /// Records an exit and computes the net P/L; every exit path calls it before
        /// addToClosedTrades. Commission gets one more side, so a round trip carries two. For
        /// example, 100 shares long from 10 to 12 at 5 per side give PL = 100*2 - 10 = 190.
        /// </summary>
        private void setExitDetails(TradeListItem trade, JalveVel.Edge.ExitReason exitReason, string exitReasonText, DateTime exitDate, double exitPrice)
        {
            trade.ExitDate       = exitDate;
            trade.ExitPrice      = exitPrice;
            trade.ExitReason     = exitReason;
            trade.ExitReasonText = exitReasonText;
            trade.Commission    += simulationSettings.CommissionPerSide;

            JalveVel.Edge.BarSeries series = _dataManager.GetBarSeries(trade.Symbol);
            if (series != null && series.Contains(exitDate))
            {
                bool OK = true;

                // An exit at the open of a bar that moved from its open is left out of that bar's
                // high and low.
                if (series.Close[0] != series.Open[0] && trade.ExitPrice == series.Open[0])
                    OK = false;

                if (OK)
                {
                    trade.HighestHigh = Math.Max(trade.HighestHigh, series[0].High);
                    trade.LowestLow   = Math.Min(trade.LowestLow, series[0].Low);
                    trade.EquityValue = series[0].Close;
                }
            }

            if (trade.Side == JalveVel.Edge.Side.Long)
                trade.PL = trade.NumShares * (trade.ExitPrice - trade.EntryPrice);
            else
                trade.PL = trade.NumShares * (trade.EntryPrice - trade.ExitPrice);

            trade.PL -= trade.Commission;
        }

        /// <summary>
        /// Returns the first open trade whose symbol matches ordinally, or null.
        /// </summary>
        private TradeListItem getOpenDuplicate(TradeListItem newTrade)
        {
            TradeListItem duplicate = null;
            foreach (TradeListItem tli in openTrades)
            {
                if (string.CompareOrdinal(tli.Symbol, newTrade.Symbol) == 0)
                {
                    duplicate = tli;
                    break;
                }
            }
            return duplicate;
        }

        /// <summary>
        /// Returns true whenever UseOnlyAvailableEquity is off, so entries can then take
        /// accountCash below zero.
        /// </summary>
        private bool isSufficientEquityAvailable(double equityRequired)
        {
            bool OK = true;
            if (simulationSettings.UseOnlyAvailableEquity)
            {
                OK = accountCash >= equityRequired;
            }

            return OK;
        }

        /// <summary>
        /// Credits cash with the entry cost plus gross profit, that is, the proceeds. A long of 100
        /// bought at 10 and sold at 12 returns 1000+200 = 1200, and a short of 100 sold at 10 and
        /// covered at 8 also returns 1200. Commission stays only in trade.PL and is not taken from
        /// cash here.
        /// </summary>
        private void addToClosedTrades(TradeListItem trade)
        {
            double entryCost = trade.NumShares * trade.EntryPrice;
            if (trade.Side == JalveVel.Edge.Side.Long)
                entryCost += (trade.NumShares * (trade.ExitPrice - trade.EntryPrice));
            else
                entryCost += (trade.NumShares * (trade.EntryPrice - trade.ExitPrice));

            accountCash += entryCost;

            ClosedTrades.Add(trade);
        }

        private void addToOpenTrades(TradeListItem trade)
        {
            // For both sides the full entry cost is debited and stored as the trade's starting
            // EquityValue, which getPositionEquity sums until the first close update.
            double entryCost    = trade.NumShares * trade.EntryPrice;
            accountCash      -= entryCost;
            trade.EquityValue = entryCost;
            openTrades.Add(trade);
        }

        /// <summary>Set once the Use Event Weight sizing has warned about an entry event without
        /// a SIM_WEIGHT value, so the warning is written only once per run.</summary>
        private bool warnedNoEventWeight;
    }
}
