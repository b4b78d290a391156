/*
 * Runs a chart-script formula over each bar series and turns its outputs into named data series,
 * then decides from the latest values whether the series is selected and publishes those values
 * through UserCreatedEventItem. Setting ScanFormulaString picks the formula and, from any
 * bracketed text, the event name. InitializeSeries must run for a series before Execute, because
 * it fills dataSeriesList and the event flags that Execute reads. Execute then lets a named event
 * decide, else any simulation entry or exit event, else selects every series. Daily risk-off
 * re-entry outputs are also kept per symbol and date in DailySeriesData.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using JalveVel.Edge.Scripting;
using JalveVel.Edge.TechnicalAnalysis;

namespace JalveVel.Edge.Selectors
{
    [DisplayName("Chart Script Selector")]
    [Browsable(false)]
    public class ChartScriptSelector : SeriesSelector
    {
        /// <summary>
        /// Per-symbol daily series data: "symbol:seriesName" → (date → value).
        /// Populated by InitializeSeries for daily risk-off re-entry series.
        /// </summary>
        public Dictionary<string, Dictionary<DateTime, double>> DailySeriesData { get; } = new();

        /// <summary>
        /// Defaults to Event when the formula string has no bracketed name; outputs are matched to
        /// it case-insensitively.
        /// </summary>
        private string eventName = "Event";
        private FormulaBase scanFormula;
        private string scanFormulaString;

        private List<DataSeries> dataSeriesList;
        /// <summary>
        /// These flags are only ever set to true, by InitializeSeries, and nothing here resets
        /// them, so once one output sets a flag it stays set for later series run on this instance.
        /// </summary>
        private bool hasNamedEvent;
        private bool hasSimLongEntryEvent;
        private bool hasSimLongExitEvent;
        private bool hasSimShortEntryEvent;
        private bool hasSimShortExitEvent;
        /// <summary>
        /// Names of the fill-time series added beside each simulation price series.
        /// </summary>
        public const string LongEntryFillName = "SIM_LONGENTRYFILL";
        public const string LongExitFillName = "SIM_LONGEXITFILL";
        public const string ShortEntryFillName = "SIM_SHORTENTRYFILL";
        public const string ShortExitFillName = "SIM_SHORTEXITFILL";

        /// <summary>
        /// Codes stored in those fill series: the price equalled the bar open, fell elsewhere in
        /// the bar, or equalled the close.
        /// </summary>
        public const double FillAtOpen = 0.0;
        public const double FillIntraday = 1.0;
        public const double FillAtClose = 2.0;

        #region Formula properties
        public string ScanFormulaString
        {
            get { return scanFormulaString; }
            set
            {
                scanFormulaString = value;
                scanFormula = ChartScriptLibrary.GetFormulaByName(scanFormulaString);

                // Takes the text between the first [ and the first ]: for Scan[Buy], pos1 is 4 and
                // pos2 is 8, giving Substring(5, 3), which is Buy. Without a [, pos1 is -1, so a
                // lone ] takes everything before it. With no ] or a ] before the [, the previous
                // event name is kept.
                int pos1 = scanFormulaString.IndexOf('[');
                int pos2 = scanFormulaString.IndexOf(']');
                if (pos2 > pos1)
                {
                    int pos3 = pos1 + 1;
                    int cch = pos2 - pos1 - 1;
                    eventName = scanFormulaString.Substring(pos3, cch);
                }
            }
        }
        private string EventName
        {
            get { return eventName; }
            set { eventName = value; }
        }
        #endregion

        protected override void InitializeRun()
        {
        }

        /// <summary>
        /// True when the formula marked any output as a long or short exit event during
        /// InitializeSeries.
        /// </summary>
        internal override bool ProducesScriptedExitEvents => hasSimLongExitEvent || hasSimShortExitEvent;

        /// <summary>
        /// Compares each simulated price with the bar at the same position in the raw open and
        /// close lists. With open 10 and close 12, a price of 10 gives 0, 12 gives 2 and 11 gives
        /// 1. Open is tested first, so a price equal to both counts as at the open. NaN prices, and
        /// positions past the open list, become NaN. Matching uses exact double equality.
        /// </summary>
        private static double[] fillTimes(BarSeries barSeries, double[] prices)
        {
            var fills = new double[prices.Length];
            var opens = barSeries.Open.Data;
            var closes = barSeries.Close.Data;

            for (int i = 0; i < prices.Length; ++i)
            {
                double price = prices[i];
                if (double.IsNaN(price) || i >= opens.Count)
                    fills[i] = double.NaN;
                else if (price == opens[i])
                    fills[i] = FillAtOpen;
                else if (price == closes[i])
                    fills[i] = FillAtClose;
                else
                    fills[i] = FillIntraday;
            }
            return fills;
        }

        protected override void InitializeSeries(BarSeries barSeries)
        {
            var dataprovider = barSeries.ToCommonDataProvider();
            // The formula runs once per series, and each of its outputs then yields one or more
            // DataSeries.
            FormulaPackage results = scanFormula.Run(dataprovider);

            dataSeriesList = new List<DataSeries>();
            foreach (FormulaData result in results)
            {
                if (String.Compare(result.Name, eventName, true) == 0)
                    hasNamedEvent = true;

                var dataToApply = result.Data;

                if (result.RenderType == FormulaRenderType.TEXT || result.RenderType == FormulaRenderType.SHAPE)
                {
                    // Text and shape outputs carry their trigger in a COND sub-series. It is
                    // right-aligned to the output length and becomes 1.0 where nonzero and NaN
                    // elsewhere. With Data length 5 and COND length 3, offset is 2, so positions 0
                    // and 1 become NaN and position 2 reads COND[0].
                    var condData = result["COND"];
                    if (condData != null)
                    {
                        dataToApply = new double[result.Data.Length];
                        int offset = result.Data.Length - condData.Length;
                        for (int i = 0; i < dataToApply.Length; ++i)
                        {
                            int j = i - offset;
                            double k = j >= 0 && j < condData.Length ? condData[j] : double.NaN;
                            dataToApply[i] = double.IsNaN(k) || k == 0.0 ? double.NaN : 1.0;
                        }
                    }
                }

                // named event   
                dataSeriesList.Add(new DataSeries(barSeries, result.Name, dataToApply, dataToApply.Length));

                // Simulation events
                if (result.IsLongEntryEvent)
                {
                    // Event series use the converted marker data, while the price, rank and filter
                    // series below keep the raw output values.
                    dataSeriesList.Add(new DataSeries(barSeries, "SIM_LONGENTRYEVENT", dataToApply, dataToApply.Length));
                    hasSimLongEntryEvent = true;
                }
                
                if (result.IsLongEntryPrice)
                {
                    // Each simulation price also gets a fill-time series built from the same raw
                    // values.
                    dataSeriesList.Add(new DataSeries(barSeries, "SIM_LONGENTRYPRICE", result.Data, result.Data.Length));                    
                    dataSeriesList.Add(new DataSeries(barSeries, LongEntryFillName, fillTimes(barSeries, result.Data), result.Data.Length));                    
                }

                if (result.IsLongExitEvent)
                {
                    dataSeriesList.Add(new DataSeries(barSeries, "SIM_LONGEXITEVENT", dataToApply, dataToApply.Length));
                    hasSimLongExitEvent = true;
                }

                if (result.IsLongExitPrice)
                {
                    dataSeriesList.Add(new DataSeries(barSeries, "SIM_LONGEXITPRICE", result.Data, result.Data.Length));
                    dataSeriesList.Add(new DataSeries(barSeries, LongExitFillName, fillTimes(barSeries, result.Data), result.Data.Length));                   
                }

                if (result.IsShortEntryEvent)
                {
                    dataSeriesList.Add(new DataSeries(barSeries, "SIM_SHORTENTRYEVENT", dataToApply, dataToApply.Length));
                    hasSimShortEntryEvent = true;
                }

                if (result.IsShortEntryPrice)
                {
                    dataSeriesList.Add(new DataSeries(barSeries, "SIM_SHORTENTRYPRICE", result.Data, result.Data.Length));
                    dataSeriesList.Add(new DataSeries(barSeries, ShortEntryFillName, fillTimes(barSeries, result.Data), result.Data.Length));
                }

                if (result.IsShortExitEvent)
                {
                    dataSeriesList.Add(new DataSeries(barSeries, "SIM_SHORTEXITEVENT", dataToApply, dataToApply.Length));
                    hasSimShortExitEvent = true;
                }

                if (result.IsShortExitPrice)
                {
                    dataSeriesList.Add(new DataSeries(barSeries, "SIM_SHORTEXITPRICE", result.Data, result.Data.Length));
                    dataSeriesList.Add(new DataSeries(barSeries, ShortExitFillName, fillTimes(barSeries, result.Data), result.Data.Length));
                }

                if (result.IsRankValue)
                    dataSeriesList.Add(new DataSeries(barSeries, "SIM_RANKVALUE", result.Data, result.Data.Length));

                if (result.IsRankValue1)
                    dataSeriesList.Add(new DataSeries(barSeries, "SIM_RANKVALUE1", result.Data, result.Data.Length));

                if (result.IsRankValue2)
                    dataSeriesList.Add(new DataSeries(barSeries, "SIM_RANKVALUE2", result.Data, result.Data.Length));

                if (result.IsRankValue3)
                    dataSeriesList.Add(new DataSeries(barSeries, "SIM_RANKVALUE3", result.Data, result.Data.Length));

                if (result.IsRankValue4)
                    dataSeriesList.Add(new DataSeries(barSeries, "SIM_RANKVALUE4", result.Data, result.Data.Length));

                if (result.IsRankFilter)
                    dataSeriesList.Add(new DataSeries(barSeries, "SIM_RANKFILTER", result.Data, result.Data.Length));
                
                // Daily risk-off re-entry: build a date→value dictionary per symbol
                if (result.IsDailyRiskOffReentry)
                {
                    // Keys are calendar dates, so when several bars share a date the last one's
                    // value wins. Only positions present in both the date list and the output are
                    // stored.
                    var dict   = new System.Collections.Generic.Dictionary<DateTime, double>();
                    var dates  = barSeries.Date;
                    var data   = result.Data;
                    int count  = Math.Min(dates.Count, data.Length);
                    for (int i = 0; i < count; i++)
                        dict[dates[i].Date] = data[i];
                    // The symbol:seriesName key format matches what TryGetDailySeriesValue and
                    // HasDailySeriesData build, so callers pass SIM_DAILY_RISKOFF_REENTRY as the
                    // series name. Running the same symbol again replaces its dictionary.
                    string dictKey                = barSeries.Symbol + ":SIM_DAILY_RISKOFF_REENTRY";
                    DailySeriesData[dictKey]      = dict;
                    dataSeriesList.Add(new DataSeries(barSeries, "SIM_DAILY_RISKOFF_REENTRY", result.Data, result.Data.Length));
                }
            }
        }


        public override bool Execute(BarSeries barSeries, SelectorContext context)
        {
            // A formula output named like the event name takes priority even when simulation
            // events also exist.
            bool result = false;
            if (hasNamedEvent)
                result = ExecuteIncludeNamedEvent(barSeries, context);
            else if (hasSimLongEntryEvent || hasSimShortEntryEvent || hasSimLongExitEvent || hasSimShortExitEvent)
                result = ExecuteIncludeSimEvents(barSeries, context);
            else
                result = ExecuteIncludeAllEvents(barSeries, context);
            return result;
        }

        public bool ExecuteIncludeSimEvents(BarSeries barSeries, SelectorContext context)
        {
            bool anySimEvent = false;
                
            EdgeEvent eventItem = new EdgeEvent(barSeries.Symbol);
            foreach (DataSeries data in dataSeriesList)
            {
                if (!string.IsNullOrEmpty(data.Name))
                {
                    // Only the four simulation event series can make the result true, and only
                    // with a latest value above zero, so NaN markers fail. After the first hit the
                    // check stops, but every named series is still copied into the event.
                    if (!anySimEvent && (data.IsLongEntryEvent || data.IsLongExitEvent || data.IsShortEntryEvent || data.IsShortExitEvent))
                    {
                        if (data[0] > 0.0)
                            anySimEvent = true;
                    }
                    eventItem[data.Name] = data[0];
                }
            }

            if (anySimEvent)
                UserCreatedEventItem = eventItem;
            return anySimEvent;
        }

        public bool ExecuteIncludeAllEvents(BarSeries barSeries, SelectorContext context)
        {
            // Always true: every series reaching this mode is selected and its latest output
            // values are published.
            bool anyEvent = true;
            EdgeEvent eventItem = new EdgeEvent(barSeries.Symbol);
            foreach (DataSeries data in dataSeriesList)
            {
                if (!string.IsNullOrEmpty(data.Name))
                {
                    eventItem[data.Name] = data[0];
                }
            }
            
            if (anyEvent)
                UserCreatedEventItem = eventItem;
            return anyEvent;
        }

        public bool ExecuteIncludeNamedEvent(BarSeries barSeries, SelectorContext context)
        {
            // Execute only comes here with hasNamedEvent set, so this starts false. Called
            // directly without a named output, it starts true and selects the series.
            bool anyEvent = !hasNamedEvent;
            
            EdgeEvent eventItem = new EdgeEvent(barSeries.Symbol);
            foreach (DataSeries data in dataSeriesList)
            {
                if (!string.IsNullOrEmpty(data.Name))
                {
                    // The named output decides the result and is left out of the event item. If
                    // several outputs share the name case-insensitively, the last one in the list
                    // decides.
                    if (String.Compare(data.Name, eventName, true) == 0)
                    {
                        anyEvent = data[0] > 0.0;
                    }
                    else
                    {
                        eventItem[data.Name] = data[0];
                    }
                }
            }

            if (anyEvent)
                UserCreatedEventItem = eventItem;
            return anyEvent;
        }

        public override int Lookback
        {
            get { return 0; }
        }

        /// <summary>
        /// Look up the daily value for the given symbol, series name, and date.
        /// Returns false if no data is available for that symbol/series/date.
        /// </summary>
        public bool TryGetDailySeriesValue(string symbol, string seriesName, DateTime date, out double value)
        {
            // value is 0.0 when the symbol key is missing, and Dictionary.TryGetValue also leaves
            // it at 0.0 when the date is missing.
            value              = 0.0;
            string dictKey     = symbol + ":" + seriesName;
            if (!DailySeriesData.TryGetValue(dictKey, out var dict))
                return false;
            // The time part is dropped so the date matches the calendar-date keys built in
            // InitializeSeries.
            return dict.TryGetValue(date.Date, out value);
        }

        /// <summary>
        /// Returns true if daily series data was computed for this symbol and series.
        /// </summary>
        public bool HasDailySeriesData(string symbol, string seriesName)
            => DailySeriesData.ContainsKey(symbol + ":" + seriesName);
    }
}
