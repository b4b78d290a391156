using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms.Design;
using System.Windows.Forms;
using JalveVel.Edge.Scripting;
using JalveVel.Edge.Scripting.DataProvider;
using JalveVel.Edge.TechnicalAnalysis;
using Serilog;

namespace JalveVel.Edge.Selectors
{
    /// <summary>
    /// Unified selector that ranks by multiple SIM_RANKVALUE values with configurable 
    /// weighting and top/bottom selection. When RankThenWeight is enabled (default), each 
    /// SIM_RANKVALUE is ranked descending (highest = rank 1) and then weights are applied 
    /// to produce a combined composite for ranking. When RankThenWeight is false, weights are 
    /// applied to raw values first, then the weighted composite is ranked directly.
    /// The generated CompositeRS attribute can be used for subsequent ranking operations.
    /// Supports optional criteria filtering from SIM_RANKFILTER.
    /// </summary>
    [DisplayName("Rank By Multiple Values")]
    [Description("Ranks by weighted combination of multiple values from chart script. " +
        "Use SIM_RANKVALUE1, SIM_RANKVALUE2, etc. Supports rank-based (rank then weight) and value-based (weight then rank) modes.")]
    [Serializable]
    class RankByMultipleValues : EventSelector
    {
        //=======================================================================
        #region Private member variables

        /// <summary>
        /// Number of items to select
        /// </summary>
        private int selectN = 2;

        /// <summary>
        /// Select top or bottom ranked
        /// </summary>
        private RankPosition selectTopOrBottom;

        /// <summary>
        /// Rank each value then weight (true) or weight values then rank (false)
        /// </summary>
        private bool rankThenWeight = true;

        /// <summary>
        /// Apply criteria filter
        /// </summary>
        private bool applyCriteriaFilter = true;

        /// <summary>
        /// When filter removes symbols, backfill from lower ranks to maintain N
        /// </summary>
        private bool backfillFilteredSymbols = false;

        /// <summary>
        /// Default symbol to use when fewer than SelectN symbols are available.
        /// If empty, allows fewer symbols to be returned.
        /// </summary>
        private string defaultSymbol = string.Empty;

        /// <summary>
        /// Skip a candidate whose daily-return correlation with any symbol already
        /// selected (this day) is at or above this value; the next rank is tried. 0 = off.
        /// </summary>
        private double maxCorrelation = 0;

        /// <summary>
        /// Number of daily returns in the correlation. A symbol with less history
        /// is ineligible.
        /// </summary>
        private int correlationLookback = 252;

        /// <summary>
        /// Weight for SIM_RANKVALUE1 (0.0 to 1.0)
        /// </summary>
        private double rank1Weight = 0.7;

        /// <summary>
        /// Weight for SIM_RANKVALUE2 (0.0 to 1.0)
        /// </summary>
        private double rank2Weight = 0.3;

        /// <summary>
        /// Weight for SIM_RANKVALUE3 (0.0 to 1.0)
        /// </summary>
        private double rank3Weight = 0.0;

        /// <summary>
        /// Weight for SIM_RANKVALUE4 (0.0 to 1.0)
        /// </summary>
        private double rank4Weight = 0.0;

        /// <summary>
        /// True once a date had no value in any of the configured rank fields.
        /// Drives a once-per-run warning and demotes the rest of these
        /// per-date messages to debug.
        /// </summary>
        private bool warnedNoRankValues = false;

        /// <summary>
        /// Name of the attribute where composite rank is stored (when rankThenWeight = true)
        /// </summary>
        public const string CompositeRankDataName = "CompositeRS";

        /// <summary>
        /// Name of the attribute where composite value is stored (when rankThenWeight = false)
        /// </summary>
        public const string CompositeValueDataName = "CompositeReturn";

        /// <summary>
        /// Attribute name for the rank that one metric gave a symbol (1-based);
        /// e.g. metric 3 stores its rank as "RANK3". Only meaningful when
        /// rank-then-weight ranking is active.
        /// </summary>
        public static string MetricRankDataName(int n) => "RANK" + n;

        #endregion
        //=======================================================================
        #region Public member functions

        /// <summary>
        /// Number of items to select
        /// </summary>
        [Category("Selection")]
        [DisplayName("Symbols to select")]
        [Description("Number of symbols to select")]
        public int SelectN
        {
            get => selectN;
            set => selectN = value;
        }

        /// <summary>
        /// Select position. Top or bottom ranked.
        /// </summary>
        [Category("Selection")]
        [DisplayName("From the top or bottom")]
        [Description("Select top or bottom ranked symbols")]
        public RankPosition SelectTopOrBottom
        {
            get => selectTopOrBottom;
            set => selectTopOrBottom = value;
        }

        /// <summary>
        /// Whether to rank each value then weight (true) or weight values then rank (false)
        /// </summary>
        [Category("Ranking")]
        [DisplayName("Rank then weight")]
        [Description("Rank each value then weight the ranks (true) vs weight values then rank (false)")]
        public bool RankThenWeight
        {
            get => rankThenWeight;
            set => rankThenWeight = value;
        }

        /// <summary>
        /// Whether to apply the criteria filter
        /// </summary>
        [Category("Filter")]
        [DisplayName("Apply criteria filter")]
        [Description("Apply additional criteria filter (from SIM_RANKFILTER)")]
        public bool ApplyCriteriaFilter
        {
            get => applyCriteriaFilter;
            set => applyCriteriaFilter = value;
        }

        /// <summary>
        /// Whether to backfill filtered symbols from lower ranks to maintain N
        /// </summary>
        [Category("Filter")]
        [DisplayName("Backfill filtered symbols")]
        [Description("When filter removes symbols, backfill from lower ranks to maintain N selections")]
        public bool BackfillFilteredSymbols
        {
            get => backfillFilteredSymbols;
            set => backfillFilteredSymbols = value;
        }

        /// <summary>
        /// Default symbol to use when fewer than SelectN symbols are available.
        /// If empty, allows fewer symbols to be returned.
        /// </summary>
        [Category("Selection")]
        [DisplayName("Default symbol")]
        [Description("Symbol to use when fewer than SelectN symbols are available (leave empty to allow fewer symbols)")]
        public string DefaultSymbol
        {
            get => defaultSymbol;
            set => defaultSymbol = value;
        }

        /// <summary>
        /// Max daily-return correlation allowed between a selected symbol and any other
        /// selected symbol on the same day. A candidate at or above it is skipped and the
        /// next rank is tried. 0 = off. Rejections are logged.
        /// </summary>
        [Category("Diversification")]
        [DisplayName("Max correlation")]
        [Description("Skip a candidate whose daily-return correlation with any symbol " +
            "already selected is at or above this value; the next rank is tried. 0 = off. " +
            "Rejections are logged.")]
        public double MaxCorrelation
        {
            get => maxCorrelation;
            set => maxCorrelation = value;
        }

        /// <summary>
        /// Number of daily returns in the correlation (252 = one year).
        /// A symbol with less history is ineligible.
        /// </summary>
        [Category("Diversification")]
        [DisplayName("Correlation lookback")]
        [Description("Daily returns in the correlation (252 = one year). A symbol with less history is " +
            "ineligible.")]
        public int CorrelationLookback
        {
            get => correlationLookback;
            set => correlationLookback = value;
        }

        /// <summary>
        /// Weight for SIM_RANKVALUE1
        /// </summary>
        [Category("Ranking")]
        [DisplayName("Weight of rank value 1")]
        [Description("Weight for SIM_RANKVALUE1 (0.0 to 1.0)")]
        public double Rank1Weight
        {
            get => rank1Weight;
            set => rank1Weight = value;
        }

        /// <summary>
        /// Weight for SIM_RANKVALUE2
        /// </summary>
        [Category("Ranking")]
        [DisplayName("Weight of rank value 2")]
        [Description("Weight for SIM_RANKVALUE2 (0.0 to 1.0)")]
        public double Rank2Weight
        {
            get => rank2Weight;
            set => rank2Weight = value;
        }

        /// <summary>
        /// Weight for SIM_RANKVALUE3
        /// </summary>
        [Category("Ranking")]
        [DisplayName("Weight of rank value 3")]
        [Description("Weight for SIM_RANKVALUE3 (0.0 to 1.0, leave at 0 to disable)")]
        public double Rank3Weight
        {
            get => rank3Weight;
            set => rank3Weight = value;
        }

        /// <summary>
        /// Weight for SIM_RANKVALUE4
        /// </summary>
        [Category("Ranking")]
        [DisplayName("Weight of rank value 4")]
        [Description("Weight for SIM_RANKVALUE4 (0.0 to 1.0, leave at 0 to disable)")]
        public double Rank4Weight
        {
            get => rank4Weight;
            set => rank4Weight = value;
        }

        #endregion
        //=======================================================================
        #region Overridden functions

        protected override void InitializeRun()
        {
            base.InitializeRun();
            warnedNoRankValues = false;
        }

        /// <summary>
        /// Execute the selector on a single event date
        /// </summary>
        /// <param name="eventDate">The event date to process</param>
        /// <param name="dataManager">Data manager for accessing additional data</param>
        public override void Execute(EventDate eventDate, DataManagerBase dataManager)
        {
            // Get list of rank value data names and corresponding weights
            List<string> rankDataNames;
            // getActiveRanks returns the names and weights as two parallel lists, so weights[i]
            // always belongs to rankDataNames[i]. Any change that filters one list must filter the
            // other the same way.
            List<double> weights;
            getActiveRanks(eventDate, out rankDataNames, out weights);

            // An empty list means either that every weight is zero or below, or that no symbol
            // carries a non-NaN value in any weighted field on this date.
            if (rankDataNames.Count == 0)
            {
                // No rank values: warn once per run, then clear the date.
                string message = "Rank By Multiple Values: no SIM_RANKVALUE1..4 value for any of " +
                    "{Count} symbols on {Date:yyyy-MM-dd} - nothing selected. Check that the " +
                    "script's RankValue1 line has a value on this date (a lookback that only " +
                    "covers recent bars, e.g. FML('REF(...)'), is the usual cause)";
                if (warnedNoRankValues)
                    Log.Debug(message, eventDate.Count, eventDate.Date);
                else
                    Log.Warning(message, eventDate.Count, eventDate.Date);
                // The flag is set after the first log call, so only the first empty date of a run
                // logs at warning level. InitializeRun clears it again for the next run.
                warnedNoRankValues = true;
                // Clearing the date leaves it with no symbols. The default-symbol padding below
                // still runs and may fill the date entirely with DefaultSymbol.
                eventDate.Clear();
            }
            else if (RankThenWeight)
            {
                // Rank-then-weight mode: rank each value descending then weight ranks
                ExecuteRankBasedSelection(eventDate, dataManager, rankDataNames, weights);
            }
            else
            {
                // Value-based mode: weight values then rank directly
                ExecuteValueBasedSelection(eventDate, dataManager, rankDataNames, weights);
            }

            // Fix to N with the default symbol if requested (skip when BackfillFilteredSymbols is enabled)
            if (!BackfillFilteredSymbols && !string.IsNullOrWhiteSpace(DefaultSymbol) && eventDate.Count < SelectN)
            {
                // For example, SelectN = 5 with 3 survivors adds the default symbol twice. The
                // date then holds the same symbol more than once.
                int needed = SelectN - eventDate.Count;
                for (int i = 0; i < needed; i++)
                {
                    // The padding events carry no rank or composite values.
                    EdgeEvent _event = new EdgeEvent(eventDate, DefaultSymbol);
                    eventDate.Add(_event);
                }
            }
        }

        /// <summary>
        /// Execute selection using rank-based mode (rank each value descending, then weight)
        /// </summary>
        private void ExecuteRankBasedSelection(EventDate eventDate, DataManagerBase dataManager, List<string> rankDataNames, List<double> weights)
        {
            // Compute composite ranks
            string compositeDataName = computeCompositeRanks(eventDate, rankDataNames, weights, false);

            // Drop symbols without a composite rank.
            EventSelector.RemoveUnrankable(eventDate, compositeDataName);

            // Apply filtering
            if (BackfillFilteredSymbols && ApplyCriteriaFilter && HasRankFilterData(eventDate))
            {
                // Apply filter first to remove unwanted symbols
                ApplyFilter(eventDate);
                // Then select top/bottom N
                keepBestN(eventDate, dataManager, compositeDataName, true);
            }
            else
            {
                // Select top/bottom N first
                keepBestN(eventDate, dataManager, compositeDataName, true);
                
                // Apply filter (won't backfill, just removes)
                if (ApplyCriteriaFilter && HasRankFilterData(eventDate))
                {
                    // The filter is skipped entirely when no remaining symbol has a SIM_RANKFILTER
                    // value. Without this check, a script that never sets the filter would empty
                    // the date.
                    ApplyFilter(eventDate);
                }
            }
        }

        /// <summary>
        /// Execute selection using value-based mode (weight values then rank directly)
        /// </summary>
        private void ExecuteValueBasedSelection(EventDate eventDate, DataManagerBase dataManager, List<string> rankDataNames, List<double> weights)
        {
            // Compute weighted composite from raw values
            string compositeDataName = computeCompositeValues(eventDate, rankDataNames, weights);

            // Same guard as the rank-based path: drop symbols without a composite value.
            EventSelector.RemoveUnrankable(eventDate, compositeDataName);

            // Apply filtering
            if (BackfillFilteredSymbols && ApplyCriteriaFilter && HasRankFilterData(eventDate))
            {
                // Apply filter first to remove unwanted symbols
                ApplyFilter(eventDate);
                // Then select top/bottom N
                keepBestN(eventDate, dataManager, compositeDataName, false);
            }
            else
            {
                // Select top/bottom N first
                keepBestN(eventDate, dataManager, compositeDataName, false);
                
                // Apply filter (won't backfill, just removes)
                if (ApplyCriteriaFilter && HasRankFilterData(eventDate))
                {
                    ApplyFilter(eventDate);
                }
            }
        }

        /// <summary>
        /// Keep top or bottom N symbols based on composite data.
        /// When bestIsLowest is true, "top" means lowest composite rank (best).
        /// When false, "top" means highest composite value (best).
        /// </summary>
        private void keepBestN(EventDate eventDate, DataManagerBase dataManager, string compositeDataName, bool bestIsLowest)
        {
            // The composite rank is best when lowest and the composite value is best when highest.
            // Choosing Bottom inverts that. For example, Top with ranks keeps the lowest values,
            // while Bottom with values also keeps the lowest values.
            bool keepLowest = SelectTopOrBottom == RankPosition.Top ? bestIsLowest : !bestIsLowest;

            // When the correlation gate is active, the date must first be sorted best-first,
            // because the gate walks the candidates in their existing order.
            if (CorrelationGateEnabled(MaxCorrelation, CorrelationLookback))
            {
                // Best candidate first, then walk down it, skipping correlated names.
                eventDate.SortStableByEventValue(compositeDataName,
                    keepLowest ? SortDirection.Ascending : SortDirection.Descending);
                SelectWithCorrelationGate(eventDate, dataManager, SelectN, MaxCorrelation,
                    CorrelationLookback);
            }
            else if (keepLowest)
                eventDate.KeepBottomN(SelectN, compositeDataName);
            else
                eventDate.KeepTopN(SelectN, compositeDataName);
        }

        /// <summary>
        /// The attribute ranked by: the composite rank or the composite value.
        /// </summary>
        [Browsable(false)]
        public override string ScoreDataName => RankThenWeight ? CompositeRankDataName : CompositeValueDataName;

        /// <summary>
        /// A lower composite rank is better; a higher composite value is better.
        /// </summary>
        [Browsable(false)]
        public override bool LowerScoreIsBetter => RankThenWeight;

        /// <summary>
        /// Compute the composite for each symbol and sort by it, symbols without any
        /// rank value last. Returns false when no rank value is available.
        /// </summary>
        public override bool Score(EventDate eventDate, DataManagerBase dataManager)
        {
            List<string> rankDataNames;
            List<double> weights;
            getActiveRanks(eventDate, out rankDataNames, out weights);
            // Score returns false rather than clearing the date. This keeps scoring free of side
            // effects when there are no values.
            if (rankDataNames.Count == 0)
                return false;

            if (RankThenWeight)
            {
                // Only the Score path stamps the per-metric ranks (RANK1..RANK4). Execute leaves
                // them unset.
                computeCompositeRanks(eventDate, rankDataNames, weights, true);
                // In this mode a lower composite rank is better, so Top sorts ascending. The value
                // branch below sorts the opposite way.
                eventDate.SortStableByEventValue(CompositeRankDataName,
                    SelectTopOrBottom == RankPosition.Top ? SortDirection.Ascending : SortDirection.Descending);
            }
            else
            {
                computeCompositeValues(eventDate, rankDataNames, weights);
                eventDate.SortStableByEventValue(CompositeValueDataName,
                    SelectTopOrBottom == RankPosition.Top ? SortDirection.Descending : SortDirection.Ascending);
            }

            // A NaN composite may not sort last, so symbols with no value in any field are moved
            // to the end explicitly. Within each group, the sorted order is kept.
            var valued = new List<EdgeEvent>();
            var unvalued = new List<EdgeEvent>();
            foreach (EdgeEvent _event in eventDate)
            {
                bool hasAnyValue = false;
                foreach (string rankDataName in rankDataNames)
                {
                    if (!double.IsNaN(_event.GetEventValue(rankDataName)))
                    {
                        hasAnyValue = true;
                        break;
                    }
                }
                (hasAnyValue ? valued : unvalued).Add(_event);
            }
            if (unvalued.Count > 0)
            {
                eventDate.Clear();
                eventDate.AddRange(valued);
                eventDate.AddRange(unvalued);
            }

            return true;
        }

        /// <summary>
        /// Get the list of rank value data names and corresponding weights based on configured weights
        /// </summary>
        private void getActiveRanks(EventDate eventDate, out List<string> rankDataNames, out List<double> weights)
        {
            rankDataNames = new List<string>();
            weights = new List<double>();

            // Check each SIM_RANKVALUEx attribute
            if (Rank1Weight > 0 && HasDataName(eventDate, "SIM_RANKVALUE1"))
            {
                rankDataNames.Add("SIM_RANKVALUE1");
                weights.Add(Rank1Weight);
            }

            if (Rank2Weight > 0 && HasDataName(eventDate, "SIM_RANKVALUE2"))
            {
                rankDataNames.Add("SIM_RANKVALUE2");
                weights.Add(Rank2Weight);
            }

            if (Rank3Weight > 0 && HasDataName(eventDate, "SIM_RANKVALUE3"))
            {
                rankDataNames.Add("SIM_RANKVALUE3");
                weights.Add(Rank3Weight);
            }

            if (Rank4Weight > 0 && HasDataName(eventDate, "SIM_RANKVALUE4"))
            {
                rankDataNames.Add("SIM_RANKVALUE4");
                weights.Add(Rank4Weight);
            }

            // Normalize weights to sum to 1.0
            double sum = weights.Sum();
            if (sum > 0)
            {
                for (int i = 0; i < weights.Count; i++)
                    weights[i] /= sum;
            }
        }

        /// <summary>
        /// Compute composite ranks by ranking each SIM_RANKVALUE descending and applying weights to results.
        /// Returns the name of the composite rank data attribute.
        /// </summary>
        private string computeCompositeRanks(EventDate eventDate, List<string> rankDataNames, List<double> weights, bool stampMetricRanks)
        {
            string compositeDataName = CompositeRankDataName;

            // Rank each SIM_RANKVALUE descending (highest value = rank 1)
            List<EventDate> rankedSets = new List<EventDate>();
            foreach (string rankDataName in rankDataNames)
            {
                // Create a temporary event set with just the rank value for this data name
                EventDate tempSet = new EventDate(eventDate.Date);

                foreach (EdgeEvent _event in eventDate)
                {
                    EdgeEvent newEvent = new EdgeEvent(tempSet, _event.Symbol);
                    tempSet.Add(newEvent);

                    // Copy the rank value to the new event
                    try
                    {
                        double rankValue = _event.GetEventValue(rankDataName);
                        newEvent["Value"] = rankValue;
                    }
                    catch
                    {
                        // If reading the value throws, it is stored as NaN. Where NaN symbols fall
                        // in the ranking then depends on how the sort and AddRankings treat NaN.
                        newEvent["Value"] = double.NaN;
                    }
                }

                // Rank descending (highest value = rank 1)
                tempSet.SortStableByEventValue("Value", SortDirection.Descending);
                tempSet.AddRankings();

                rankedSets.Add(tempSet);
            }

            // Now combine the ranks from each source with weights
            foreach (EdgeEvent _event in eventDate)
            {
                // Check if any rank value is valid
                bool hasAnyValid = false;
                foreach (string rankDataName in rankDataNames)
                {
                    if (!double.IsNaN(_event.GetEventValue(rankDataName)))
                    {
                        hasAnyValid = true;
                        break;
                    }
                }

                // A symbol with no valid value in any field gets a NaN composite, which
                // RemoveUnrankable drops in the Execute path.
                if (!hasAnyValid)
                {
                    _event[compositeDataName] = double.NaN;
                    continue;
                }

                double weightedSum = 0.0;
                int validCount = 0;

                // Look up rank from each ranked set.
                for (int i = 0; i < rankedSets.Count; i++)
                {
                    // Ranks are looked up by symbol, so a symbol that appears twice on one date
                    // would resolve to whichever event GetEvent returns.
                    EdgeEvent rankedEvent = rankedSets[i].GetEvent(_event.Symbol);
                    if (rankedEvent != null)
                    {
                        object rankObj = rankedEvent["rank"];
                        if (rankObj != null)
                        {
                            double rank = Convert.ToDouble(rankObj);
                            // The composite is a weighted average of ranks because the weights sum
                            // to 1. For example, ranks 1 and 4 with weights 0.7 and 0.3 give 0.7 +
                            // 1.2 = 1.9.
                            weightedSum += weights[i] * rank;
                            validCount++;

                            if (stampMetricRanks)
                            {
                                // Keep this metric's rank for the symbol
                                // (RANK1..RANK4 follow the metric number).
                                int metricNumber = rankDataNames[i][rankDataNames[i].Length - 1] - '0';
                                _event[MetricRankDataName(metricNumber)] = rank;
                            }
                        }
                    }
                }

                if (validCount > 0)
                    _event[compositeDataName] = weightedSum;
                else
                    _event[compositeDataName] = double.NaN;
            }

            return compositeDataName;
        }

        /// <summary>
        /// Compute weighted composite by weighting raw SIM_RANKVALUE data directly.
        /// Returns the name of the composite value data attribute.
        /// </summary>
        private string computeCompositeValues(EventDate eventDate, List<string> rankDataNames, List<double> weights)
        {
            string compositeDataName = CompositeValueDataName;

            foreach (EdgeEvent _event in eventDate)
            {
                double weightedSum = 0.0;
                int validCount = 0;

                for (int i = 0; i < rankDataNames.Count; i++)
                {
                    try
                    {
                        double value = _event.GetEventValue(rankDataNames[i]);
                        if (!double.IsNaN(value))
                        {
                            // Missing values add nothing to the weighted sum, and the weights are
                            // not renormalized for that symbol. A symbol missing one field is
                            // therefore pulled toward zero. For example, weights 0.7 and 0.3 with
                            // only value 10 present give 7.
                            weightedSum += weights[i] * value;
                            validCount++;
                        }
                    }
                    catch
                    {
                        // Skip invalid values
                    }
                }

                // A symbol with no valid value at all gets NaN rather than 0, so it does not
                // compete with real zero composites.
                _event[compositeDataName] = (validCount > 0) ? weightedSum : double.NaN;
            }

            return compositeDataName;
        }

        /// <summary>
        /// Check if the event date has a specific data name
        /// </summary>
        private bool HasDataName(EventDate eventDate, string dataName)
        {
            foreach (EdgeEvent _event in eventDate)
            {
                try
                {
                    double value = _event.GetEventValue(dataName);
                    // Data names are checked across the whole date. One symbol with a non-NaN
                    // value is enough to make the field active for every symbol.
                    if (!double.IsNaN(value))
                        return true;
                }
                catch
                {
                    // Continue checking
                }
            }
            return false;
        }

        /// <summary>
        /// Check if the event date has rank filter data
        /// </summary>
        private bool HasRankFilterData(EventDate eventDate)
        {
            foreach (EdgeEvent _event in eventDate)
            {
                try
                {
                    double value = _event.GetEventValue("SIM_RANKFILTER");
                    if (!double.IsNaN(value))
                        return true;
                }
                catch
                {
                    // Continue checking
                }
            }
            return false;
        }

        /// <summary>
        /// Apply the rank filter by keeping only events whose filter value is positive
        /// </summary>
        private void ApplyFilter(EventDate eventDate)
        {
            string filterDataName = "SIM_RANKFILTER";
            List<EdgeEvent> toKeep = new List<EdgeEvent>();

            foreach (EdgeEvent _event in eventDate)
            {
                try
                {
                    double filterValue = _event.GetEventValue(filterDataName);
                    // Only a strictly positive filter value keeps a symbol. Zero, negative, NaN or
                    // a read that throws all drop it.
                    if (!double.IsNaN(filterValue) && filterValue > 0)
                    {
                        toKeep.Add(_event);
                    }
                }
                catch
                {
                    // Event doesn't have filter data, drop it
                }
            }

            // The date is rebuilt from the kept list, which preserves the current ranked order.
            eventDate.Clear();
            eventDate.AddRange(toKeep);
        }

        /// <summary>
        /// Get the lookback required: 0 unless the diversification gate is on, in which
        /// case CorrelationLookback plus one.
        /// </summary>
        public override int Lookback => CorrelationGateEnabled(MaxCorrelation, CorrelationLookback)
            ? CorrelationLookback + 1 : 0;

        #endregion
    }

    /// <summary>
    /// Unified selector that ranks symbols by the Edge value in the SIM_RANKVALUE attribute.
    /// The value in SIM_RANKVALUE is expected to be calculated within the chart script.
    /// Optionally applies SIM_RANKFILTER to filter out symbols, then backfills from lower ranks.
    /// </summary>
    [DisplayName("Rank By Value")]
    [Description("Ranks (sorts) by the value in the security selector")]
    [Serializable]
    class RankBySelectorValue : EventSelector
    {
        //=======================================================================
        #region Private member variables

        /// <summary>
        /// Number of items to select
        /// </summary>
        int selectN = 10;

        /// <summary>
        /// Data name to rank by
        /// </summary>
        string DataName;

        /// <summary>
        /// Apply criteria filter
        /// </summary>
        private bool applyCriteriaFilter = true;

        /// <summary>
        /// When filter removes symbols, backfill from lower ranks to maintain N
        /// </summary>
        private bool backfillFilteredSymbols = false;

        /// <summary>
        /// Default symbol to use when fewer than SelectN symbols are available.
        /// If empty or whitespace, allows fewer symbols to be returned.
        /// </summary>
        private string defaultSymbol = string.Empty;

        /// <summary>
        /// Skip a candidate whose daily-return correlation with any symbol already
        /// selected (this day) is at or above this value; the next rank is tried. 0 = off.
        /// </summary>
        private double maxCorrelation = 0;

        /// <summary>
        /// Number of daily returns in the correlation. A symbol with less history
        /// is ineligible.
        /// </summary>
        private int correlationLookback = 252;

        /// <summary>
        /// True once a date had no value in the configured rank field. Drives a
        /// once-per-run warning and demotes the rest of these per-date messages to debug.
        /// </summary>
        private bool warnedNoRankValues = false;
        #endregion
        //=======================================================================
        #region Public member functions

        /// <summary>
        /// Number of items to select
        /// </summary>
        [Category("Selection")]
        [DisplayName("Symbols to select")]
        [Description("Number of symbols to select")]
        public int SelectN
        {
            get { return selectN; }
            set { selectN = value; }
        }

        /// <summary>
        /// Select top or bottom ranked symbols
        /// </summary>
        [Category("Selection")]
        [DisplayName("From the top or bottom")]
        [Description("Select top or bottom ranked symbols")]
        public RankPosition TopOrBottom { get; set; }

        /// <summary>
        /// Whether to apply the criteria filter
        /// </summary>
        [Category("Filter")]
        [DisplayName("Apply criteria filter")]
        [Description("Apply additional criteria filter (from SIM_RANKFILTER)")]
        public bool ApplyCriteriaFilter
        {
            get => applyCriteriaFilter;
            set => applyCriteriaFilter = value;
        }

        /// <summary>
        /// Whether to backfill filtered symbols from lower ranks to maintain N
        /// </summary>
        [Category("Filter")]
        [DisplayName("Backfill filtered symbols")]
        [Description("When filter removes symbols, backfill from lower ranks to maintain N selections")]
        public bool BackfillFilteredSymbols
        {
            get => backfillFilteredSymbols;
            set => backfillFilteredSymbols = value;
        }

        /// <summary>
        /// Default symbol to use when fewer than SelectN symbols are available.
        /// If empty, allows fewer symbols to be returned.
        /// </summary>
        [Category("Selection")]
        [DisplayName("Default symbol")]
        [Description("Symbol to use when fewer than SelectN symbols are available (leave empty to allow fewer symbols)")]
        public string DefaultSymbol
        {
            get => defaultSymbol;
            set => defaultSymbol = value;
        }

        /// <summary>
        /// Max daily-return correlation allowed between a selected symbol and any other
        /// selected symbol on the same day. A candidate at or above it is skipped and the
        /// next rank is tried. 0 = off. Rejections are logged.
        /// </summary>
        [Category("Diversification")]
        [DisplayName("Max correlation")]
        [Description("Skip a candidate whose daily-return correlation with any symbol " +
            "already selected is at or above this value; the next rank is tried. 0 = off. " +
            "Rejections are logged.")]
        public double MaxCorrelation
        {
            get => maxCorrelation;
            set => maxCorrelation = value;
        }

        /// <summary>
        /// Number of daily returns in the correlation (252 = one year).
        /// A symbol with less history is ineligible.
        /// </summary>
        [Category("Diversification")]
        [DisplayName("Correlation lookback")]
        [Description("Daily returns in the correlation (252 = one year). A symbol with less history is " +
            "ineligible.")]
        public int CorrelationLookback
        {
            get => correlationLookback;
            set => correlationLookback = value;
        }

        #endregion
        //=======================================================================
        #region Overridden functions

        protected override void InitializeRun()
        {
            base.InitializeRun();
            warnedNoRankValues = false;
        }

        /// <summary>
        /// Execute the selector for a given date
        /// </summary>
        /// <param name="eventDate">The date</param>
        /// <param name="dataManager">Data manager for accessing additional data</param>
        public override void Execute(EventDate eventDate, DataManagerBase dataManager)
        {
            // The data name is resolved again on every date. It is stored in a field because
            // keepBestN and ScoreDataName read it.
            DataName = resolveDataName(eventDate);

            int candidatesBefore = eventDate.Count;
            // The warning fires only when RemoveUnrankable leaves nothing out of a non-empty date.
            // An empty input date stays silent.
            if (EventSelector.RemoveUnrankable(eventDate, DataName) == 0 && candidatesBefore > 0)
            {
                // No symbol had a rank value this date: warn once per run, then log at debug.
                string message = "Rank By Value: no {DataName} value for any of {Count} " +
                    "symbols on {Date:yyyy-MM-dd} - nothing selected. Check that the script's " +
                    "RankValue line has a value on this date";
                if (warnedNoRankValues)
                    Log.Debug(message, DataName, candidatesBefore, eventDate.Date);
                else
                    Log.Warning(message, DataName, candidatesBefore, eventDate.Date);
                warnedNoRankValues = true;
            }

            // Apply filtering/backfilling logic
            if (BackfillFilteredSymbols && ApplyCriteriaFilter && HasRankFilterData(eventDate))
            {
                // Apply filter first to remove unwanted symbols
                ApplyFilter(eventDate);
                // Then select top/bottom N
                keepBestN(eventDate, dataManager);
            }
            else
            {
                // Select top/bottom N first
                keepBestN(eventDate, dataManager);
                
                // Apply filter (won't backfill, just removes)
                if (ApplyCriteriaFilter && HasRankFilterData(eventDate))
                {
                    ApplyFilter(eventDate);
                }
            }

            // Fix to N if requested (skip when BackfillFilteredSymbols is enabled)
            if (!BackfillFilteredSymbols && !string.IsNullOrWhiteSpace(DefaultSymbol) && eventDate.Count < SelectN)
            {
                int needed = SelectN - eventDate.Count;
                for (int i = 0; i < needed; i++)
                {
                    // Create a simple event with just the symbol, no chart data needed
                    EdgeEvent _event = new EdgeEvent(eventDate, DefaultSymbol);
                    eventDate.Add(_event);
                }
            }
        }

        /// <summary>
        /// Keep top or bottom N symbols
        /// </summary>
        private void keepBestN(EventDate eventDate, DataManagerBase dataManager)
        {
            if (CorrelationGateEnabled(MaxCorrelation, CorrelationLookback))
            {
                // Best candidate first, then walk down it, skipping correlated names.
                eventDate.SortStableByEventValue(DataName,
                    TopOrBottom == RankPosition.Top ? SortDirection.Descending : SortDirection.Ascending);
                SelectWithCorrelationGate(eventDate, dataManager, SelectN, MaxCorrelation,
                    CorrelationLookback);
                return;
            }

            if (TopOrBottom == RankPosition.Top)
                eventDate.KeepTopN(SelectN, DataName);
            else
                eventDate.KeepBottomN(SelectN, DataName);
        }

        /// <summary>
        /// Resolve the concrete data name to rank by without throwing.
        /// </summary>
        /// <param name="eventDate">The event date being processed</param>
        /// <returns>The data name, or string.Empty when nothing usable was found</returns>
        /// <remarks>
        /// With a View, SIM_RANKVALUE is used when the View contains rank values,
        /// otherwise the View's first data name. Without a View, SIM_RANKVALUE is used
        /// when an event carries it, otherwise the first attribute other than "event".
        /// </remarks>
        private string resolveDataName(EventDate eventDate)
        {
            EventDateCollection view = eventDate.View;
            if (view != null)
            {
                // A View takes precedence. When it has no rank values, its first data name is used
                // instead, whatever that name is.
                if (view.ContainsRankValues())
                    return "SIM_RANKVALUE";

                return view.GetFirstDataName();
            }

            foreach (EdgeEvent previewEvent in eventDate)
            {
                List<string> dataNames = previewEvent.GetDataNames();
                if (dataNames.Contains("SIM_RANKVALUE"))
                    return "SIM_RANKVALUE";

                foreach (string dataName in dataNames)
                {
                    // The "event" attribute is compared without regard to case and skipped. Only
                    // the first event that has any other attribute decides the name.
                    if (string.Compare(dataName, "event", true) != 0)
                        return dataName;
                }
            }

            // No usable attribute found.
            return string.Empty;
        }

        /// <summary>
        /// The attribute ranked by.
        /// </summary>
        [Browsable(false)]
        public override string ScoreDataName => DataName;

        /// <summary>
        /// Keep-bottom-N when configured, otherwise the best is ranked the highest.
        /// </summary>
        [Browsable(false)]
        public override bool LowerScoreIsBetter => TopOrBottom == RankPosition.Bottom;

        /// <summary>
        /// Sort by the rank value, symbols without a value last. Returns false when
        /// no symbol has a value.
        /// </summary>
        public override bool Score(EventDate eventDate, DataManagerBase dataManager)
        {
            DataName = resolveDataName(eventDate);
            if (string.IsNullOrEmpty(DataName))
                return false;

            bool anyValue = false;
            foreach (EdgeEvent _event in eventDate)
            {
                if (!double.IsNaN(_event.GetEventValue(DataName)))
                {
                    anyValue = true;
                    break;
                }
            }
            if (!anyValue)
                return false;

            eventDate.SortStableByEventValue(DataName,
                TopOrBottom == RankPosition.Top ? SortDirection.Descending : SortDirection.Ascending);

            var valued = new List<EdgeEvent>();
            var unvalued = new List<EdgeEvent>();
            foreach (EdgeEvent _event in eventDate)
                (double.IsNaN(_event.GetEventValue(DataName)) ? unvalued : valued).Add(_event);
            if (unvalued.Count > 0)
            {
                eventDate.Clear();
                eventDate.AddRange(valued);
                eventDate.AddRange(unvalued);
            }

            return true;
        }

        /// <summary>
        /// Check if the event date has rank filter data
        /// </summary>
        private bool HasRankFilterData(EventDate eventDate)
        {
            foreach (EdgeEvent _event in eventDate)
            {
                try
                {
                    double value = _event.GetEventValue("SIM_RANKFILTER");
                    if (!double.IsNaN(value))
                        return true;
                }
                catch
                {
                    // Continue checking
                }
            }
            return false;
        }

        /// <summary>
        /// Apply the rank filter by keeping only events whose filter value is positive
        /// </summary>
        private void ApplyFilter(EventDate eventDate)
        {
            string filterDataName = "SIM_RANKFILTER";
            List<EdgeEvent> toKeep = new List<EdgeEvent>();

            foreach (EdgeEvent _event in eventDate)
            {
                try
                {
                    double filterValue = _event.GetEventValue(filterDataName);
                    if (!double.IsNaN(filterValue) && filterValue > 0)
                    {
                        toKeep.Add(_event);
                    }
                }
                catch
                {
                    // Event doesn't have filter data, drop it
                }
            }

            eventDate.Clear();
            eventDate.AddRange(toKeep);
        }

        /// <summary>
        /// Get the lookback required: 0 unless the diversification gate is on, in which
        /// case CorrelationLookback plus one.
        /// </summary>
        public override int Lookback => CorrelationGateEnabled(MaxCorrelation, CorrelationLookback)
            ? CorrelationLookback + 1 : 0;

        #endregion
    }

    /// <summary>
    /// Class TopN
    /// Summary: Selects the top N with the highest data results from selected function
    /// </summary>
    [DisplayName("Top N")]
    [Description("Selects the N top ranked securities")]
    class TopN : EventSelector
    {
        int n = 2;
        /// <summary>
        /// The default function is a percentage gain or loss. Any SeriesFunction can replace it.
        /// </summary>
        SeriesFunction function = new Edge.TechnicalAnalysis.FunctionObjects.PercentageGainLoss();
        #region Public members
        /// <summary>
        /// Property: N
        /// Summary: Get or set the number of securities to select
        /// </summary>
        [Description("Number of items")]
        public int N
        {
            get { return n; }
            set { n = value; }
        }
        /// <summary>
        /// Property: Function - choose the chart function to use
        /// Summary: What function to use to select securities, E.g. for PercentageChange
        /// </summary>
        [Description("Function that provides a comparison value to determine Top N")]
        public SeriesFunction Function
        {
            get { return function; }
            set { function = value; }
        }
        /// <summary>
        /// Override function to execute the selector
        /// </summary>
        /// <param name="events">Event array to process, with chart</param>
        public override void Execute(EventDate events, DataManagerBase dataManager)
        {
            foreach (EdgeEvent _event in events)
            {
                BarSeries series = dataManager.GetBarSeries(_event.Symbol);
                // A symbol with no bar series gets no FunctionData value. How KeepTopN treats such
                // a symbol is left to KeepTopN.
                if (series != null)
                {
                    // Index 0 is taken as the function's current value.
                    _event["FunctionData"] = function.Execute(series)[0];
                }
            }

            events.KeepTopN(N, "FunctionData");
        }
        #endregion
    }

    /// <summary>
    /// Class CandleFunctionSelector
    /// Summary: Selects based on function results compared with target
    /// </summary>
    [Browsable(false)]
    public class CandleFunctionSelector : SeriesSelector
    {
        CandleSignificance significance = CandleSignificance.BullishAndBearish;
        /// <summary>
        /// Property: CandleFunction to select on
        /// </summary>
        CandleFunction candleFunction;
        public CandleFunction CandleFunction
        {
            get { return candleFunction; }
            set { candleFunction = value; }
        }
        /// <summary>
        /// Significance - bearish, bullish or both
        /// </summary>
        public CandleSignificance Significance
        {
            get { return significance; }
            set { significance = value; }
        }

        DataCondition condition = DataCondition.NotEqual;

        protected override void InitializeRun()
        {
            base.InitializeRun();

            // Bullish selects a candle result above zero, Bearish selects one below zero, and both
            // select any nonzero result. The condition is fixed when the run starts, so changing
            // Significance mid-run has no effect until the next run.
            if (significance == CandleSignificance.Bullish)
                condition = DataCondition.Greater;
            else if (significance == CandleSignificance.Bearish)
                condition = DataCondition.Less;
            else
                condition = DataCondition.NotEqual;
        }

        /// <summary>
        /// Override function to execute the selector
        /// </summary>
        /// <returns>True if select, false if not</returns>
        public override bool Execute(BarSeries series, SelectorContext context)
        {
            // CandleFunction must be set before a run; this line dereferences it.
            return SelectorHelper.CheckDataCondition(candleFunction.Execute(series)[0], condition, 0);
        }

        /// <summary>
        /// Get the number of periods required
        /// </summary>
        public override int Lookback
        {
            get { return candleFunction.Lookback(); }
        }
    }
    /// <summary>
    /// Class BasicBullishEngulfing
    /// Summary: Basic engulfing selector
    /// </summary>
    [Browsable(false), DisplayName("Basic Bullish Engulfing")]
    public class BasicBullishEngulfing : SeriesSelector
    {
        /// <summary>
        /// Override function to execute the selector
        /// </summary>
        /// <returns>True if select, false if not</returns>
        public override bool Execute(BarSeries series, SelectorContext context)
        {
            // Index 1 is the prior bar and index 0 the current bar. The prior bar must be down,
            // the current bar up, and the current body must extend past the prior open and close.
            bool lastOpenBeforeLastClosed = series.Close[1] < series.Open[1];
            bool currentOpenBeforeCurrentClosed = series.Close[0] > series.Open[0];
            bool currentOpenBeforeLastClosed = series.Open[0] < series.Close[1];
            bool currentCloseAfterLastOpened = series.Close[0] > series.Open[1];

            return lastOpenBeforeLastClosed && currentOpenBeforeCurrentClosed && currentOpenBeforeLastClosed && currentCloseAfterLastOpened;
        }

        /// <summary>
        /// Get the number of periods required
        /// </summary>
        public override int Lookback
        {
            // One previous bar is enough, since only index 1 is read.
            get { return 1; }
        }
    }
    /// <summary>
    /// Class PercentBCrossCustom
    /// Summary: Crossing above %B with custom parameters - selector
    /// </summary>
    [Browsable(false), DisplayName("%B Cross Custom Selector")]
    public class PercentBCrossCustom : SeriesSelector
    {
        int timePeriod = 20;
        double nbDev = 2;
        MovingAverageType mAType;

        /// <summary>
        /// Property: Time Period - moving average time period
        /// </summary>
        public int TimePeriod
        {
            get { return timePeriod; }
            set { timePeriod = value; }
        }

        /// <summary>
        /// Property: Number of deviations - width of channels
        /// </summary>
        public double NumDeviations
        {
            get { return nbDev; }
            set { nbDev = value; }
        }

        /// <summary>
        /// Property: Moving Average Type
        /// </summary>
        public MovingAverageType MAType
        {
            get { return mAType; }
            set { mAType = value; }
        }

        /// <summary>
        /// Override function to execute the selector
        /// </summary>
        /// <returns>True if select, false if not</returns>
        public override bool Execute(BarSeries barSeries, SelectorContext context)
        {
            // The same deviation value is passed for both the upper and the lower band, so the
            // bands are symmetric.
            BbandsResultSeries bands = Functions.Bbands(barSeries.Close, timePeriod, nbDev, nbDev, mAType);

            // Band width is normalized by the middle band. For example, upper 110, lower 90 and
            // middle 100 give 0.2.
            double currentBandWidth = (bands.UpperBand[0] - bands.LowerBand[0]) / bands.MiddleBand[0];
            double priorBandWidth = (bands.UpperBand[1] - bands.LowerBand[1]) / bands.MiddleBand[1];

            // A %B of 0 sits on the lower band and 1 on the upper band. For example, a close of
            // 105 with bands at 90 and 110 gives 0.75.
            double currentPB = (barSeries.Close[0] - bands.LowerBand[0]) / (bands.UpperBand[0] - bands.LowerBand[0]);
            double priorPB = (barSeries.Close[1] - bands.LowerBand[1]) / (bands.UpperBand[1] - bands.LowerBand[1]);

            bool percentBWasBelowBandWidth = priorPB < priorBandWidth;
            bool percentBIsAtOrAboveBandWidth = currentPB >= currentBandWidth;

            return percentBWasBelowBandWidth && percentBIsAtOrAboveBandWidth;
        }

        /// <summary>
        /// Get the number of periods required
        /// </summary>
        public override int Lookback
        {
            // The lookback comes from the band function itself, so the required history follows
            // TimePeriod and the MA type.
            get { return Functions.BbandsLookback(timePeriod, nbDev, nbDev, mAType); }
        }
    }

}
