/*
 * Runs a day-by-day trading simulation over bar data, holding open trades, pending entry orders,
 * cash and closed trades as shared state. Initialize must run first: it stores the settings, sets
 * cash to the starting equity and sorts the configured stops into open, intraday and close lists.
 * SimulateDay is then called once per date. It fills pending next-open orders, checks stops, marks
 * positions to the close, handles close-of-bar exits and entries, and queues orders for the next
 * bar. Each entry takes its cost out of accountCash and each exit puts the position's value back.
 * An optional RiskOffManager can switch a day to a reduced routine that opens no new trades.
 * ExitAllOpenPositions closes whatever is left on the final date.
 */
using JalveVel.Edge;
using JalveVel.Edge.Scripting.DataProvider;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalveVel.Reports
{
	internal class Portfolio : IPortfolio
	{
		/// <summary>
		/// Trades currently held. Every exit path removes the trade here, using the RemoveAt(i)
		/// then i-- pattern so the loop revisits the same index, and then passes it to
		/// addToClosedTrades.
		/// </summary>
		private List<TradeListItem> openTrades;
		/// <summary>
		/// Pending entry orders carried from a signal date to the next bar with data. These are
		/// next-open market orders or stop (conditional) orders, and each is removed once its
		/// symbol has a bar, whether or not it fills.
		/// </summary>
		private List<Order> existingOrders;

		/// <summary>
		/// Cash balance. It is set to StartingEquity in Initialize, reduced by addToOpenTrades and
		/// by the scale-in merge in getTradeEntry, and increased by addToClosedTrades.
		/// </summary>
		private double accountCash = 0;
		/// <summary>
		/// Snapshot of cash plus the marked value of open positions. Percent-of-equity and
		/// event-weight sizing read it, and the rejection log reports it.
		/// </summary>
		private double prevDayClosingEquity = 0;

		private TradeSimulationSettings simulationSettings;
		/// <summary>
		/// Set after the first missing SIM_WEIGHT warning so that later cases on this instance are
		/// not logged again.
		/// </summary>
		private bool warnedNoEventWeight;

		/// <summary>
		/// Stops checked before next-open exits and entries. They only see trades opened on earlier
		/// bars.
		/// </summary>
		private List<Stop> openStops;
		/// <summary>
		/// Stops checked after next-open fills, so trades entered at today's open are already
		/// tested against them on the same bar.
		/// </summary>
		private List<Stop> intradayStops;
		/// <summary>
		/// Stops checked after the close-of-bar exits and the equity snapshot, but before
		/// close-of-bar entries are added.
		/// </summary>
		private List<Stop> closeStops;


		/// <summary>
		/// Array of traded orders
		/// </summary>
		public List<TradeListItem> ClosedTrades { get; set; }
		private DataManagerBase _dataManager;
		private RiskOffManager _riskOffManager;
		/// <summary>
		/// Bars counted since the risk-off trigger. It is reset to 0 on ExitPositions and on Clear,
		/// and incremented on each day that ends in the RiskOff state.
		/// </summary>
		private int _barsElapsedSinceTrigger;

		public Portfolio(DataManagerBase dm)
		{
			_dataManager = dm;
			openTrades = new List<TradeListItem>();
			ClosedTrades = new List<TradeListItem>();
			existingOrders = new List<Order>();
		}

		internal void SetRiskOffManager(RiskOffManager riskOffManager)
		{
			_riskOffManager = riskOffManager;
		}

		/// <summary>
		/// Return the total equity value of all open positions
		/// </summary>
		/// <returns></returns>
		public double getPositionEquity()
		{
			// Sums EquityValue, which is set to the cost at entry and re-marked to the close by
			// updateHHLLEV. The total therefore reflects the most recent mark, not live prices.
			double result = 0;
			foreach (TradeListItem item in openTrades)
			{
				result += item.EquityValue;
			}

			return result;
		}

		/// <summary>
		/// Must run before SimulateDay, because the stop lists and settings are null until then.
		/// Each enabled setting adds one stop to the list for when it is checked. Percentage,
		/// trailing, price and scripted stops go to the intraday list, the
		/// first-profitable/unprofitable open stops go to the open list, and the close variants and
		/// Max Hold go to the close list.
		/// </summary>
		public void Initialize(TradeSimulationSettings settings)
		{
			simulationSettings = settings;
			accountCash = simulationSettings.StartingEquity;

			intradayStops = new List<Stop>();
			openStops = new List<Stop>();
			closeStops = new List<Stop>();

			if (simulationSettings.UsePercentageStopLoss)
			{
				FixedPercentageStop stop = new FixedPercentageStop();
				stop.stopSide = Stop.StopSide.Loss;
				stop.Percentage = simulationSettings.PercentageStop;
				stop.DisplayName = "% Stop Loss";
				intradayStops.Add(stop);
			}

			if (simulationSettings.UseTrailingHighStopLoss)
			{
				TrailingHighStop stop = new TrailingHighStop();
				stop.stopSide = Stop.StopSide.Loss;
				stop.Percentage = simulationSettings.TrailingHighPercentage;
				stop.DisplayName = "% Trailing High Stop Loss";
				intradayStops.Add(stop);
			}

			if (simulationSettings.UsePriceStopLoss)
			{
				FixedAmountStop stop = new FixedAmountStop();
				stop.stopSide = Stop.StopSide.Loss;
				stop.PerTradeAmount = simulationSettings.PriceStop;
				stop.DisplayName = "$ Stop Loss";
				intradayStops.Add(stop);
			}

			if (simulationSettings.UseProfitPercentageStop)
			{
				FixedPercentageStop stop = new FixedPercentageStop();
				stop.stopSide = Stop.StopSide.Profit;
				stop.Percentage = simulationSettings.ProfitPercentageStop;
				stop.DisplayName = "% Profit Stop";
				intradayStops.Add(stop);
			}

			if (simulationSettings.UseProfitPriceStop)
			{
				FixedAmountStop stop = new FixedAmountStop();
				stop.stopSide = Stop.StopSide.Profit;
				stop.PerTradeAmount = simulationSettings.ProfitPriceStop;
				stop.DisplayName = "$ Profit Stop";
				intradayStops.Add(stop);
			}

			if (simulationSettings.UseFirstProfitableOpenStop)
			{
				FirstProfitableOpenStop stop = new FirstProfitableOpenStop();
				stop.DisplayName = "First Profitable Open Stop";
				openStops.Add(stop);
			}

			if (simulationSettings.UseFirstProfitableCloseStop)
			{
				FirstProfitableCloseStop stop = new FirstProfitableCloseStop();
				stop.DisplayName = "First Profitable Close Stop";
				closeStops.Add(stop);
			}

			if (simulationSettings.UseFirstUnprofitableOpenStop)
			{
				FirstUnProfitableOpenStop stop = new FirstUnProfitableOpenStop();
				stop.DisplayName = "First Unprofitable Open Stop";
				openStops.Add(stop);
			}

			if (simulationSettings.UseFirstUnprofitableCloseStop)
			{
				FirstUnProfitableCloseStop stop = new FirstUnProfitableCloseStop();
				stop.DisplayName = "First Unprofitable Close Stop";
				closeStops.Add(stop);
			}

			// Max Hold is added only when the bar count is positive, so a count of 0 with the flag
			// on adds no stop.
			if (simulationSettings.UseMaxHoldBarsStop && simulationSettings.MaxHoldBarsStop > 0)
			{
				HoldPeriodStop stop = new HoldPeriodStop();
				stop.MaxBars = simulationSettings.MaxHoldBarsStop;
				stop.DisplayName = "Max Hold";
				closeStops.Add(stop);
			}

			// Scripted stops are checked intraday alongside the fixed stops configured above.
			if (simulationSettings.UseStopScript)
			{
				intradayStops.AddRange(StopScriptRunner.BuildStops(simulationSettings.StopScript, Stop.StopSide.Loss));
			}

			if (simulationSettings.UseTargetScript)
			{
				intradayStops.AddRange(StopScriptRunner.BuildStops(simulationSettings.TargetScript, Stop.StopSide.Profit));
			}
		}

		/// <summary>
		/// Simulate the effect of this date on the open and new trades.
		/// </summary>
		/// <remarks>
		/// NOTE: Any orders executed on the OPEN of a period are handled first, and orders executed at market close are handled last.
		/// Intra-period stops are then handled in between.
		/// </remarks>
		public void SimulateDay(DateTime date, EventDateCollection entryEvents, EventDateCollection exitEvents)
		{
			// Taken before any of the day's fills. Next-open and conditional entries are therefore
			// sized on equity as last marked, which is the previous day's close.
			prevDayClosingEquity = getPositionEquity() + accountCash;

			// Risk-off / Market Timing processing
			if (_riskOffManager != null)
			{
				// ExitPositions closes every non-excluded position at this bar's close and records
				// them. Clear re-enters the recorded positions and queued entries, then clears the
				// pending state. Any other action leaves the portfolio untouched at this point.
				RiskOffAction action = _riskOffManager.EvaluateDay(date);

				switch (action)
				{
					case RiskOffAction.ExitPositions:
						var exited = exitNonExcludedPositions(date);
						_riskOffManager.RecordExitedPositions(exited, date);
						// With the counter at 0, a day that ends in the RiskOff state increments
						// it to 1, so the trigger day counts as the first elapsed bar.
						_barsElapsedSinceTrigger = 0;
						break;
					case RiskOffAction.Clear:
						// Re-entries read _barsElapsedSinceTrigger to restore hold-period counts,
						// so this call must come before the reset below.
						processRiskOffReentries(date);
						_riskOffManager.ClearPendingState();
						_barsElapsedSinceTrigger = 0;
						break;
				}

				// Check if still in RiskOff mode (state machine may have changed)
				if (_riskOffManager.CurrentState == RiskOffState.RiskOff)
				{
					// Counted before UpdatePendingPositions, which receives the updated value.
					_barsElapsedSinceTrigger++;

					// Update pending positions respecting the risk-off exit timing strategy
					_riskOffManager.UpdatePendingPositions(date, exitEvents, _barsElapsedSinceTrigger);
					// Queue new entry signals for later
					_riskOffManager.QueueEntryEvents(entryEvents, date);

					// Process remaining positions through normal day processing (hit stops, more-to-trade logic)
					processRiskOffModeDay(date, entryEvents, exitEvents);
					// Returning here skips the normal routine, so no pending entry orders are
					// filled and no new ones are created while risk-off lasts.
					return;
				}
			}

			// Bar counts are bumped first so that stops and hold-period checks later in the day
			// see today's count.
			incrementNumBarsInTrade(date);
			processStops(openStops, date);
			processExistingMOOExitOrders(date);
			// Next-open exits run before next-open entries. A position closed at the open thus
			// returns its cash, and frees its slot under the open-position cap, before new entries
			// are sized and checked.
			processExistingMOOEntryOrders(date);
			processStops(intradayStops, date);
			processExistingConditionalEntryOrders(date);

			// Marks every position to this bar's close before the close-of-bar exits and the
			// second equity snapshot below.
			updateHHLLEV(date);


			processMOCExitEvents(exitEvents, date);
			processMOCHoldPeriodExits(date);
			// Re-snapshot after the close-of-bar exits, so close entries are sized on equity at
			// today's close, including cash just returned by those exits.
			prevDayClosingEquity = getPositionEquity() + accountCash;
			processStops(closeStops, date);
			processMOCEntryEvents(date, entryEvents);
			// Orders created from here on are filled on the next bar of each symbol. Exit orders
			// replace any ExitOrder already on the trade.
			createMOOExitEventOrders(date, exitEvents);
			createMOOExitHoldPeriodOrders(date);
			createMOOEntryOrders(date, entryEvents);
			createStopEntryOrders(date, entryEvents);

			// Runs last so that a trade opened at today's close on a series' final bar is also
			// closed.
			processLastBarExits(date);
		}

		/// <summary>
		/// Exit all open positions for the date given.  This is the last SimulateDay called.
		/// </summary>
		public void ExitAllOpenPositions(DateTime date)
		{
			// Does nothing unless ExitOnLastBar is set. Trades whose symbol has no series stay in
			// openTrades.
			if (simulationSettings.ExitOnLastBar)
			{
				for (int i = 0; i < openTrades.Count; i++)
				{
					TradeListItem trade = openTrades[i];

					BarSeries series = _dataManager.GetBarSeries(trade.Symbol);
					if (series != null)
					{
						// If there is a bar on this date, use it for the exit
						if (series.Contains(date))
						{
							openTrades.RemoveAt(i);
							i--;

							// The exit uses this date's close via GetBar, not a relative index.
							Bar bar = series.GetBar(date);
							setExitDetails(trade, ExitReason.LastBar, "Last Bar", date, bar.Close);
							addToClosedTrades(trade);
						}
						// Otherwise use the previous bar
						else
						{
							// When the final date has no bar, the trade exits at the prior bar's
							// close and is removed from openTrades.
							DateTime newDate = series.DateBefore(date);
							// A MinValue result means no earlier bar was found, and the trade is
							// left open.
							if (newDate != DateTime.MinValue)
							{
								openTrades.RemoveAt(i);
								i--;

								Bar bar = series.GetBar(newDate);
								setExitDetails(trade, ExitReason.LastBar, "Last Bar", newDate, bar.Close);
								addToClosedTrades(trade);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Closes each open trade, other than excluded symbols, at the close of relative bar 0.
		/// Trades whose series lacks a bar on this date stay open and are left out of the returned
		/// list that the RiskOffManager records.
		/// </summary>
		private List<TradeListItem> exitNonExcludedPositions(DateTime date)
		{
			var exited = new List<TradeListItem>();

			for (int i = 0; i < openTrades.Count; i++)
			{
				TradeListItem trade = openTrades[i];

				if (_riskOffManager.IsExcludedSymbol(trade.Symbol))
					continue;

				BarSeries series = _dataManager.GetBarSeries(trade.Symbol);
				if (series != null && series.Contains(date))
				{
					openTrades.RemoveAt(i);
					i--;

					setExitDetails(trade, ExitReason.RiskOffExit, "Market Timing Exit", date, series.Close[0]);
					addToClosedTrades(trade);
					exited.Add(trade);
				}
			}

			return exited;
		}

		/// <summary>
		/// Restores positions saved at the risk-off exit. These bypass portfolioRulesPassed and the
		/// sizing rules: they keep the saved share count and are checked only against available
		/// cash at today's close. Queued entry signals instead go through getTradeEntry as close
		/// orders, so the position cap, duplicate and sizing rules apply to them.
		/// </summary>
		private void processRiskOffReentries(DateTime date)
		{
			var reentryPositions = _riskOffManager.GetReentryPositions(date);

			foreach (var reentry in reentryPositions)
			{
				BarSeries series = _dataManager.GetBarSeries(reentry.Symbol);
				if (series == null || !series.Contains(date))
					continue;

				double exitPrice = series.Close[0];
				// Example: 100 saved shares at a close of 25 need 2500 of cash when
				// UseOnlyAvailableEquity is on. Otherwise isSufficientEquityAvailable always
				// passes.
				double positionSize = reentry.NumShares * exitPrice;

				if (!isSufficientEquityAvailable(positionSize))
					continue;

				TradeListItem item = new TradeListItem(reentry.OriginalEdgeEvent);
				item.Symbol = reentry.Symbol;
				item.Side = reentry.Side;
				item.EntryDate = date;
				item.EntryPrice = exitPrice;
				item.NumShares = reentry.NumShares;
				item.HighestHigh = exitPrice;
				item.LowestLow = exitPrice;
				item.Commission = simulationSettings.CommissionPerSide;

				// Bars spent out of the market count toward the hold period, as they do when
				// RiskOffManager.UpdatePendingPositions lets a hold period expire during the outage.
				item.NumBarsInTrade = reentry.BarsInTradeAtExit + _barsElapsedSinceTrigger;

				addToOpenTrades(item);
			}

			// Also process queued entry events
			var queuedEntries = _riskOffManager.GetQueuedEntryEvents();
			foreach (var queuedEntry in queuedEntries)
			{
				BarSeries series = _dataManager.GetBarSeries(queuedEntry.EdgeEvent.Symbol);
				if (series == null || !series.Contains(date))
					continue;

				// Create a MOC order for the queued entry
				Order order = new Order();
				order.SignalEvent = queuedEntry.EdgeEvent;
				order.Symbol = queuedEntry.EdgeEvent.Symbol;
				order.orderType = OrderExecution.MarketOnClose;

				TradeListItem item = getTradeEntry(order, series);
				if (item != null)
					addToOpenTrades(item);
			}
		}

		/// <summary>
		/// Mirrors SimulateDay without any entry step: no next-open or conditional orders are
		/// filled and no entry orders are created. Pending orders in existingOrders are left in
		/// place.
		/// </summary>
		private void processRiskOffModeDay(DateTime date, EventDateCollection entryEvents, EventDateCollection exitEvents)
		{
			// Simplified day processing during risk-off mode (positions being wound down)
			// No entry orders are filled during risk-off, but all stops still apply
			incrementNumBarsInTrade(date);
			processStops(openStops, date);
			processExistingMOOExitOrders(date);
			processStops(intradayStops, date);
			updateHHLLEV(date);

			processMOCExitEvents(exitEvents, date);
			processMOCHoldPeriodExits(date);
			prevDayClosingEquity = getPositionEquity() + accountCash;
			processStops(closeStops, date);
			createMOOExitEventOrders(date, exitEvents);
			createMOOExitHoldPeriodOrders(date);
			// No new entries during risk-off mode

			processLastBarExits(date);
		}

		/// <summary>
		/// Updates only trades whose symbol has a bar on this date. HighestHigh and LowestLow widen
		/// to that bar's range, and EquityValue becomes shares times the close.
		/// </summary>
		private void updateHHLLEV(DateTime date)
		{
			for (int i = 0; i < openTrades.Count; i++)
			{
				TradeListItem trade = openTrades[i];

				BarSeries series = _dataManager.GetBarSeries(trade.Symbol);
				if (series != null && series.Contains(date))
				{
					trade.HighestHigh = Math.Max(trade.HighestHigh, series.High[0]);
					trade.LowestLow = Math.Min(trade.LowestLow, series.Low[0]);
					trade.EquityValue = trade.NumShares * series.Close[0];
				}
			}
		}

		/// <summary>
		/// Symbols without a bar on this date do not advance. Together with the entry bar counting
		/// as 1, a close entry on day 1 with HoldPeriod 3 reaches 3 on its third traded bar.
		/// </summary>
		private void incrementNumBarsInTrade(DateTime date)
		{
			for (int i = 0; i < openTrades.Count; i++)
			{
				TradeListItem trade = openTrades[i];

				BarSeries series = _dataManager.GetBarSeries(trade.Symbol);
				if (series != null && series.Contains(date))
				{
					trade.NumBarsInTrade++;
				}
			}
		}

		/// <summary>
		/// Closes at the close any trade whose series reports a last relative index of 0 on this
		/// date, which is the end of that symbol's data.
		/// </summary>
		private void processLastBarExits(DateTime date)
		{
			if (simulationSettings.ExitOnLastBar)
			{
				for (int i = 0; i < openTrades.Count; i++)
				{
					TradeListItem trade = openTrades[i];

					BarSeries series = _dataManager.GetBarSeries(trade.Symbol);
					if (series != null && series.Contains(date))
					{
						if (series.GetLastRelativeIndex() == 0)
						{
							openTrades.RemoveAt(i);
							i--;

							setExitDetails(trade, ExitReason.LastBar, "Last Bar", date, series.Close[0]);
							addToClosedTrades(trade);
						}
					}
				}
			}
		}

		/// <summary>
		/// Applies only to next-bar-open entries. An order is queued only if the signal's symbol
		/// has a bar on the signal date, and it fills in processExistingMOOEntryOrders on the
		/// symbol's next bar.
		/// </summary>
		private void createMOOEntryOrders(DateTime date, EventDateCollection entryEvents)
		{
			if (simulationSettings.EntryBarAndPrice == TradeBar.NextBarOpen)
			{
				if (entryEvents.ContainsKey(date))
				{
					foreach (EdgeEvent edgeEvent in entryEvents[date])
					{
						BarSeries series = _dataManager.GetBarSeries(edgeEvent.Symbol);
						if (series != null && series.Contains(date))
						{
							Order order = new Order();
							order.SignalEvent = edgeEvent;
							order.Symbol = edgeEvent.Symbol;
							order.orderType = OrderExecution.MarketOnOpen;
							this.existingOrders.Add(order);
						}
					}
				}
			}

		}

		/// <summary>
		/// Builds a one-bar stop entry from the chosen price component on the signal bar. Example:
		/// a component of 50 with ConditionPct 2 gives a trigger of 51 above the price or 49 below
		/// it.
		/// </summary>
		private void createStopEntryOrders(DateTime date, EventDateCollection entryEvents)
		{
			if (simulationSettings.EntryBarAndPrice == TradeBar.NextBarConditional)
			{
				if (entryEvents.ContainsKey(date))
				{
					foreach (EdgeEvent edgeEvent in entryEvents[date])
					{
						BarSeries series = _dataManager.GetBarSeries(edgeEvent.Symbol);
						if (series != null && series.Contains(date))
						{
							Order order = new Order();
							order.SignalEvent = edgeEvent;
							order.Symbol = edgeEvent.Symbol;
							order.orderType = OrderExecution.Stop;

							double componentPrice = series.GetComponent(simulationSettings.ConditionComponent)[0];
							if (simulationSettings.EntryConditionRelativePrice == RelativePrice.Higher)
							{
								order.triggerPrice = componentPrice * (1 + (double)simulationSettings.ConditionPct / 100.0);
								order.triggerCondition = TriggerCondition.EqualOrAbove;
							}
							else
							{
								order.triggerPrice = componentPrice * (1 - (double)simulationSettings.ConditionPct / 100.0);
								order.triggerCondition = TriggerCondition.EqualOrBelow;
							}
							this.existingOrders.Add(order);
						}
					}
				}
			}

		}

		/// <summary>
		/// Flags each open trade whose symbol appears in today's exit events with a next-open exit
		/// order. The exit happens in processExistingMOOExitOrders on that symbol's next bar.
		/// </summary>
		private void createMOOExitEventOrders(DateTime date, EventDateCollection exitEvents)
		{
			if (simulationSettings.ExitType == TradeExitCondition.ExitEvents && simulationSettings.ExitBarAndPrice == TradeBar.NextBarOpen)
			{
				if (exitEvents.Contains(date))
				{
					for (int i = 0; i < openTrades.Count; i++)
					{
						TradeListItem trade = openTrades[i];
						if (exitEvents[date].ContainsSymbol(trade.Symbol))
						{
							Order order = new Order();
							order.orderAction = OrderAction.Exit;
							order.orderType = OrderExecution.MarketOnOpen;
							order.exitReason = ExitReason.ExitEvent;
							trade.ExitOrder = order;
						}
					}
				}
			}
		}

		/// <summary>
		/// A trade at or past HoldPeriod bars after today's processing gets a next-open exit. With
		/// HoldPeriod 1, a trade opened at today's close is flagged on its entry day.
		/// </summary>
		private void createMOOExitHoldPeriodOrders(DateTime date)
		{
			if (simulationSettings.ExitType == TradeExitCondition.FixedHoldPeriod && simulationSettings.ExitBarAndPrice == TradeBar.NextBarOpen)
			{
				// Create MOO exit orders for holding period
				for (int i = 0; i < openTrades.Count; i++)
				{
					TradeListItem trade = openTrades[i];
					if (trade.NumBarsInTrade >= simulationSettings.HoldPeriod)
					{
						Order order = new Order();
						order.orderAction = OrderAction.Exit;
						order.orderType = OrderExecution.MarketOnOpen;
						order.exitReason = ExitReason.HoldPeriod;
						trade.ExitOrder = order;
					}
				}
			}
		}

		/// <summary>
		/// Every pending next-open entry order whose symbol has a bar today is attempted and then
		/// removed. An order rejected by portfolio rules, cash or zero sizing is dropped rather
		/// than retried.
		/// </summary>
		private void processExistingMOOEntryOrders(DateTime date)
		{
			if (this.simulationSettings.EntryBarAndPrice == TradeBar.NextBarOpen)
			{
				// Handle exisiting orders
				for (int i = 0; i < existingOrders.Count; i++)
				{
					Order order = existingOrders[i];
					if (order.orderType == OrderExecution.MarketOnOpen && order.orderAction == OrderAction.Enter)
					{
						BarSeries series = _dataManager.GetBarSeries(order.Symbol);
						if (series != null && series.Contains(date))
						{
							TradeListItem item = getTradeEntry(order, series);
							if (item != null)
								addToOpenTrades(item);

							existingOrders.RemoveAt(i);
							i--;
						}
					}
				}
			}
		}

		/// <summary>
		/// A stop order gets one bar with data to trigger. getEntryDetails returns false when the
		/// range never reaches the trigger price, and the order is removed either way.
		/// </summary>
		private void processExistingConditionalEntryOrders(DateTime date)
		{
			if (simulationSettings.EntryBarAndPrice == TradeBar.NextBarConditional)
			{
				// Handle exisiting orders
				for (int i = 0; i < existingOrders.Count; i++)
				{
					Order order = existingOrders[i];
					if (order.orderType == OrderExecution.Stop && order.orderAction == OrderAction.Enter)
					{
						BarSeries series = _dataManager.GetBarSeries(order.Symbol);
						if (series != null && series.Contains(date))
						{
							TradeListItem trade = getTradeEntry(order, series);
							if (trade != null)
								addToOpenTrades(trade);

							existingOrders.RemoveAt(i);
							i--;
						}
					}
				}
			}
		}

		/// <summary>
		/// Fills any trade's next-open exit order at relative bar 0's open. The reason recorded
		/// comes from the configured ExitType, not from the order's own exitReason.
		/// </summary>
		private void processExistingMOOExitOrders(DateTime date)
		{
			// Exit open positions
			if (simulationSettings.ExitBarAndPrice == TradeBar.NextBarOpen)
			{
				for (int i = 0; i < openTrades.Count; i++)
				{
					TradeListItem trade = openTrades[i];

					// Only exit on dates and equities that exist in our data
					BarSeries series = _dataManager.GetBarSeries(trade.Symbol);
					if (series != null && series.Contains(date) && trade.ExitOrder != null)
					{
						if (trade.ExitOrder.orderType == OrderExecution.MarketOnOpen)
						{
							ExitReason exitReason = ExitReason.HoldPeriod;
							string exitReasonText = "Hold Period";

							if (simulationSettings.ExitType == TradeExitCondition.ExitEvents)
							{
								exitReason = ExitReason.ExitEvent;
								exitReasonText = "Exit Event";
							}

							setExitDetails(trade, exitReason, exitReasonText, date, series.Open[0]);
							openTrades.RemoveAt(i);
							i--;
							addToClosedTrades(trade);
						}
					}
				}
			}
		}

		/// <summary>
		/// Every stop in the list is evaluated for the trade, and each gets a fresh StopDetails.
		/// When several hit on one bar, Stop.GetFirstHit chooses which one's reason, name and
		/// ActualExit price close the trade.
		/// </summary>
		private void processStops(List<Stop> stops, DateTime date)
		{
			for (int i = 0; i < openTrades.Count; i++)
			{
				TradeListItem trade = openTrades[i];

				// Only process stops for trades that can trade on this date
				BarSeries series = _dataManager.GetBarSeries(trade.Symbol);
				if (series != null && series.Contains(date))
				{
					List<Stop> hitStops = new List<Stop>();
					List<StopDetails> hitDetails = new List<StopDetails>();
					foreach (Stop stop in stops)
					{
						StopDetails stopDetails = new StopDetails();
						if (stop.Execute(trade, stopDetails, _dataManager))
						{
							hitStops.Add(stop);
							hitDetails.Add(stopDetails);
						}
					}

					if (hitStops.Count > 0)
					{
						// Get the highest priority stop
						StopDetails stopDetails;
						ExitReason exitReason = Stop.GetFirstHit(hitStops, hitDetails, out stopDetails);
						setExitDetails(trade, exitReason, stopDetails.DisplayName, date, stopDetails.ActualExit);
						openTrades.RemoveAt(i);
						i--;

						addToClosedTrades(trade);
					}
				}
			}
		}

		/// <summary>
		/// Active only for exit events with this-bar-close exits. Each open trade whose symbol is
		/// in today's events and has a bar closes at that bar's close.
		/// </summary>
		private void processMOCExitEvents(EventDateCollection exitEvents, DateTime date)
		{
			// Process open positions
			if (simulationSettings.ExitBarAndPrice == TradeBar.ThisBarClose)
			{
				if (simulationSettings.ExitType == TradeExitCondition.ExitEvents)
				{
					if (exitEvents.Contains(date))
					{
						for (int i = 0; i < openTrades.Count; i++)
						{
							TradeListItem trade = openTrades[i];

							// Exit the position at market close
							if (exitEvents[date].ContainsSymbol(trade.Symbol))
							{
								BarSeries series = _dataManager.GetBarSeries(trade.Symbol);
								if (series != null && series.Contains(date))
								{
									setExitDetails(trade, ExitReason.ExitEvent, "Exit Event", date, series.Close[0]);
									openTrades.RemoveAt(i);
									i--;

									addToClosedTrades(trade);
								}
							}

						}
					}
				}
			}
		}

		/// <summary>
		/// Closes at this bar's close any trade whose bar count has reached HoldPeriod. Trades
		/// opened at today's close are added only afterwards, so they are never closed here on
		/// their entry day.
		/// </summary>
		private void processMOCHoldPeriodExits(DateTime date)
		{
			if (simulationSettings.ExitBarAndPrice == TradeBar.ThisBarClose)
			{
				if (simulationSettings.ExitType == TradeExitCondition.FixedHoldPeriod)
				{
					for (int i = 0; i < openTrades.Count; i++)
					{
						TradeListItem trade = openTrades[i];

						// Exit the position at market close after a certain holding period
						BarSeries series = _dataManager.GetBarSeries(trade.Symbol);
						if (series != null && series.Contains(date))
						{
							if (trade.NumBarsInTrade >= simulationSettings.HoldPeriod)
							{
								setExitDetails(trade, ExitReason.HoldPeriod, "Hold Period", date, series.Close[0]);
								openTrades.RemoveAt(i);
								i--;

								addToClosedTrades(trade);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Fills this-bar-close entries immediately, with no pending order. AbsBarNum records the
		/// signal bar's absolute index in the series.
		/// </summary>
		private void processMOCEntryEvents(DateTime date, EventDateCollection entryEvents)
		{
			if (simulationSettings.EntryBarAndPrice == TradeBar.ThisBarClose)
			{
				if (entryEvents.ContainsKey(date))
				{
					foreach (EdgeEvent edgeEvent in entryEvents[date])
					{
						BarSeries series = _dataManager.GetBarSeries(edgeEvent.Symbol);
						if (series != null && series.Contains(date))
						{
							int absBarNum = series.IndexOf(date);

							Order order = new Order();
							order.SignalEvent = edgeEvent;
							order.Symbol = edgeEvent.Symbol;
							order.orderType = OrderExecution.MarketOnClose;
							order.AbsBarNum = absBarNum;
							TradeListItem item = getTradeEntry(order, series);
							if (item != null)
								addToOpenTrades(item);
						}
					}
				}
			}
		}

		/// <summary>
		/// The position cap counts open trades, so an entry is refused once MaxPositions are held.
		/// That includes scale-ins into an existing symbol. Duplicates are refused by ordinal
		/// symbol match unless AllowDuplicates is on.
		/// </summary>
		private bool portfolioRulesPassed(string symbol)
		{
			bool result = true;

			// Max number of trades exceeded
			if (this.simulationSettings.UseMaxOpenPostions)
			{
				if (this.openTrades.Count >= this.simulationSettings.MaxPositions)
					result = false;
			}

			// Duplicates rule
			if (result == true && this.simulationSettings.AllowDuplicates == false)
			{
				foreach (TradeListItem item in this.openTrades)
				{
					if (string.CompareOrdinal(item.Symbol, symbol) == 0)
					{
						result = false;
						break;
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Returns a new trade to add to openTrades, or null. Null covers: a rule failure, a stop
		/// not triggered, zero shares, insufficient cash, or a scale-in that was merged into an
		/// existing trade.
		/// </summary>
		private TradeListItem getTradeEntry(Order order, BarSeries series)
		{
			bool result = false;

			TradeListItem item = null;
			if (portfolioRulesPassed(order.Symbol))
			{
				item = new TradeListItem(order.SignalEvent);
				if (getEntryDetails(order, item, series))
				{
					result = true;

					item.Symbol = order.Symbol;
					item.Side = simulationSettings.Side;
					item.Commission = simulationSettings.CommissionPerSide;

					item.HighestHigh = item.EntryPrice;
					item.LowestLow = item.EntryPrice;
					item.NumBarsInTrade = 1; // Account for the entry bar

					// Default to 100% invested in the trade
					int scalePercent = 100;

					TradeListItem duplicateItem = null;
					if (simulationSettings.AllowDuplicates && simulationSettings.ScaleInDuplicates) 
					{
						// Scale-in picks the percentage by how many fills the open duplicate
						// already has. No duplicate uses ScaleInPercentage1, 1 through 4 fills use
						// ScaleInPercentage2 to 5, and any other count keeps ScaleInPercentage1.
						scalePercent = simulationSettings.ScaleInPercentage1;
						duplicateItem = this.getOpenDuplicate(item);
						if(duplicateItem != null)
						{
							switch(duplicateItem.NumTrades)
							{
								case 1:
									scalePercent = simulationSettings.ScaleInPercentage2;
									break;
								case 2:
									scalePercent = simulationSettings.ScaleInPercentage3;
									break;
								case 3:
									scalePercent = simulationSettings.ScaleInPercentage4;
									break;
								case 4:
									scalePercent = simulationSettings.ScaleInPercentage5;
									break;
							}
						}
					}

					// Calculate NumShares based on position sizing mode
					if (simulationSettings.UseDollarsPerTrade)
					{
						// Example: DollarsPerTrade 5000 at a 50% scale and an entry of 25 gives
						// 5000*50/100/25 = 100 shares.
						item.NumShares = simulationSettings.DollarsPerTrade * scalePercent / 100.0 / item.EntryPrice;
					}
					else if (simulationSettings.UseSharesPerTrade)
					{
						item.NumShares = simulationSettings.SharesPerTrade * scalePercent / 100.0;
					}
					else if (simulationSettings.UsePctEquityPerTrade)
					{
						// Percent-of-equity sizing uses the previous close's equity. Example: 100000
						// equity at 5% with 100% scale-in and an entry of 40 gives 125 shares.
						item.NumShares = prevDayClosingEquity * simulationSettings.PctEquityPerTrade / 100.0 * scalePercent / 100.0 / item.EntryPrice;
					}
					else if (simulationSettings.UseEventWeight)
					{
						// The weight is read from the signal's SIM_WEIGHT value. A missing event
						// or value, or a weight at or below zero, sizes the trade to zero shares.
						double weight = order.SignalEvent == null ? double.NaN : order.SignalEvent.GetEventValue("SIM_WEIGHT");
						if (double.IsNaN(weight) || weight <= 0)
						{
							item.NumShares = 0;
							if (double.IsNaN(weight) && !warnedNoEventWeight)
							{
								warnedNoEventWeight = true;
								Serilog.Log.Warning(
									"Position sizing is Use Event Weight but the entry event for {Symbol} on {Date:d} carries no SIM_WEIGHT value; " +
									"the trade is sized to 0 shares and dropped (further cases in this run are not logged)",
									item.Symbol, item.EntryDate);
							}
						}
						else
						{
							// Example: equity 100000, weight 0.1, scale 100 and entry 50 gives 200
							// shares.
							item.NumShares = prevDayClosingEquity * weight * scalePercent / 100.0 / item.EntryPrice;
						}
					}

					// The cash check uses the cost at entry price only. A trade that fails it is
					// sized to zero and so falls into the skip branch below.
					double equityRequired = item.NumShares * item.EntryPrice;
					if (!isSufficientEquityAvailable(equityRequired))
					{
						Serilog.Log.Information("Trade rejected - insufficient cash. Date: {Date:d}, Symbol: {Symbol}, Required: {Required:C2}, Available Cash: {Cash:C2}, Total Equity: {Equity:C2}",
							item.EntryDate, item.Symbol, equityRequired, accountCash, prevDayClosingEquity);
						item.NumShares = 0;
					}

					// Skip if not shares were allocated
					if (item.NumShares > 0)
					{
						if (duplicateItem != null)
						{	// Combine with the open item instead of opening a new one
							double totalShares = duplicateItem.NumShares + item.NumShares;
							// Example: 100 shares at 10 plus 50 shares at 13 gives 1650/150 = 11
							// as the new average entry price.
							double weightedAveragePrice = ((duplicateItem.NumShares * duplicateItem.EntryPrice) +
															(item.NumShares * item.EntryPrice)) / totalShares;
							duplicateItem.EntryPrice = weightedAveragePrice;
							duplicateItem.NumShares = (int)totalShares;
							duplicateItem.NumTrades += 1;
							duplicateItem.Commission += simulationSettings.CommissionPerSide;
							// The merged fill is not returned as a new trade, so addToOpenTrades
							// never runs for it; cash is therefore deducted directly below.
							// EquityValue of the merged item grows by the added cost until the next updateHHLLEV.
							result = false;
							accountCash -= equityRequired; //Remove cash from the portfolio to account for the additional trades
							duplicateItem.EquityValue += equityRequired;
						}
					}
					else
					{
						result = false; // Skip because no shares allocated
					}
				}
			}

			return result ? item : null;
		}

		/// <summary>
		/// Next-open and close orders fill at relative bar 0's open or close and always succeed. A
		/// stop order succeeds only if the bar's range reaches the trigger price.
		/// </summary>
		private bool getEntryDetails(Order order, TradeListItem reportItem, BarSeries series)
		{
			bool result = false;
			switch (order.orderType)
			{
				case OrderExecution.MarketOnOpen:
					{
						var bar = series[0];
						reportItem.EntryDate = bar.Date;
						reportItem.EntryPrice = bar.Open;
						result = true;
						break;
					}
				case OrderExecution.MarketOnClose:
					{
						var bar = series[0];
						reportItem.EntryDate = bar.Date;
						reportItem.EntryPrice = bar.Close;
						result = true;
						break;
					}
				case OrderExecution.Stop:
					{
						if (order.triggerCondition == TriggerCondition.EqualOrAbove)
						{
							// Example: a trigger of 51 with a high of 52 fills at 51 if the bar
							// opened at 50.5, or at 52 if it opened at 52.
							if (series.High[0] >= order.triggerPrice)
							{
								var bar = series[0];
								reportItem.EntryDate = bar.Date;

								double openPrice = series.Open[0];
								if (openPrice <= order.triggerPrice)
								{
									// Opened at or below trigger: fill at trigger price
									reportItem.EntryPrice = order.triggerPrice;
								}
								else
								{
									// Opened past trigger: fill at actual open price
									reportItem.EntryPrice = openPrice;
								}

								result = true;
							}
						}
						else if (order.triggerCondition == TriggerCondition.EqualOrBelow)
						{
							// Mirror of the upward case. Example: a trigger of 49 with a low of 48
							// fills at 49 after an open of 49.5, or at 48.5 after a gap open of
							// 48.5.
							if (series.Low[0] <= order.triggerPrice)
							{
								var bar = series[0];
								reportItem.EntryDate = bar.Date;

								double openPrice = series.Open[0];
								if (openPrice >= order.triggerPrice)
								{
									// Opened at or above trigger: fill at trigger price
									reportItem.EntryPrice = order.triggerPrice;
								}
								else
								{
									// Opened past trigger: fill at actual open price
									reportItem.EntryPrice = openPrice;
								}

								result = true;
							}
						}
						break;
					}
			}
			return result;
		}

		/// <summary>
		/// Adds the exit-side commission, widens the high/low range to include the exit price, and
		/// computes net P/L. Example: a long of 100 shares from 40 to 45, with 5 per side, gives
		/// 500 - 10 = 490.
		/// </summary>
		private void setExitDetails(TradeListItem trade, ExitReason exitReason, string exitReasonText, DateTime exitDate, double exitPrice)
		{
			trade.ExitDate = exitDate;
			trade.ExitPrice = exitPrice;
			trade.ExitReason = exitReason;
			trade.ExitReasonText = exitReasonText;

			trade.Commission += simulationSettings.CommissionPerSide;
			trade.HighestHigh = Math.Max(trade.HighestHigh, trade.ExitPrice);
			trade.LowestLow = Math.Min(trade.LowestLow, trade.ExitPrice);

			// Calculate actual profit/loss in dollars
			if (trade.Side == Side.Long)
				trade.PL = trade.NumShares * (trade.ExitPrice - trade.EntryPrice);
			else
				trade.PL = trade.NumShares * (trade.EntryPrice - trade.ExitPrice);

			// Deduct commissions (both entry and exit)
			trade.PL -= trade.Commission;
		}


		/// <summary>
		/// Returns the first open trade with the same symbol by ordinal comparison, or null.
		/// </summary>
		private TradeListItem getOpenDuplicate(TradeListItem newTrade)
		{
			TradeListItem item = null;
			foreach(TradeListItem openItem in this.openTrades)
			{
				if(string.CompareOrdinal(openItem.Symbol, newTrade.Symbol) == 0)
				{	// Symbols match so this is considered a duplicate 
					item = openItem;
					break;
				}
			}
			return item;
		}

		/// <summary>
		/// Without UseOnlyAvailableEquity every trade passes. With it, cash may fall short of the
		/// requirement by up to 0.01. Example: 999.995 of cash covers a requirement of 1000.
		/// </summary>
		private bool isSufficientEquityAvailable(double equityRequired)
		{
			bool result = true;

			if (this.simulationSettings.UseOnlyAvailableEquity)
			{
				// We can't have less than zero cash in our account and still open more positions.
				// - 0.01 accounts for floating point (as we may have -$0.000001 in our portfolio)
				if (this.accountCash >= equityRequired - 0.01)
				{
					result = true;
				}
				else
					result = false;
			}

			return result;
		}

		private void addToClosedTrades(TradeListItem trade)
		{
			// Cash receives the cost plus the price move in the trade's direction. Example: a long
			// of 100 shares from 40 to 45 returns 4000 + 500 = 4500.
			double positionValue = trade.NumShares * trade.EntryPrice;

			if (trade.Side == Side.Long)
				positionValue += trade.NumShares * (trade.ExitPrice - trade.EntryPrice);
			else
				positionValue += trade.NumShares * (trade.EntryPrice - trade.ExitPrice);

			// Increment the total portfolio by the amount in the trade
			accountCash += positionValue;
			ClosedTrades.Add(trade);
		}

		private void addToOpenTrades(TradeListItem trade)
		{
			// Deduct the amount of the trade from the available cash
			this.accountCash -= trade.NumShares * trade.EntryPrice;

			// EquityValue starts at cost and is re-marked by updateHHLLEV once the trade's symbol
			// has a bar on a later date.
			trade.EquityValue = trade.NumShares * trade.EntryPrice;
			openTrades.Add(trade);
		}
	}
}
