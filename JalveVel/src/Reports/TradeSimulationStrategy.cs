/*
 * Runs a day-by-day trade simulation and holds its per-trade records, its settings and an XML
 * string converter for those settings. Execute reads entry and exit event collections from the
 * scan infos and builds a scripted or a standard portfolio from the settings. When enabled, it
 * attaches a risk-off manager to a standard portfolio. It then steps the portfolio through each
 * simulation date, closes what is still open, drops and sorts the closed trades, and derives MFE
 * and MAE for each one. A mutex is held for the whole of Execute, and GetWorkbookCopy takes the
 * same mutex, so readers never see a half-built trade list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using JalveVel.Edge;
using JalveVel.Edge.Selectors;

namespace JalveVel.Reports
{
    /// <summary>
    /// One simulated trade: the public entry, exit, P/L and share fields form the reported record,
    /// while the internal members carry working state during the simulation. HighestHigh and
    /// LowestLow are later turned into MFE and MAE by postUpdateTradeList.
    /// </summary>
    internal sealed class TradeListItem
    {
        // Script-driven distances (computed by ProcessScriptedBarStops)
        internal double ScriptStopDistance { get; set; } = double.NaN;
        internal double ScriptTargetDistance { get; set; } = double.NaN;
        /// <summary>
        /// Like the two distances above, the trailing level starts as NaN rather than 0, so
        /// double.IsNaN tells "not set" apart from a real zero level.
        /// </summary>
        internal double ScriptTrailingStopLevel { get; set; } = double.NaN;

        internal TradeListItem()
        {
        }

        /// <summary>
        /// A trade opened from an edge event counts as a single trade; prices, dates and shares
        /// keep their default values until the portfolio fills them in.
        /// </summary>
        internal TradeListItem(EdgeEvent edgeEvent)
        {
            EdgeEvent = edgeEvent;
            NumTrades = 1;
        }

        /// <summary>
        /// Copies only the reported fields. EdgeEvent, HighestHigh, LowestLow, EquityValue, MFE,
        /// MAE, ExitOrder, Commission, IndexNumShares, the hit flags and the script distances are
        /// not copied, so the copy starts with their defaults (NaN for the script distances).
        /// </summary>
        internal TradeListItem(TradeListItem source)
        {
            Symbol = source.Symbol;
            EntryDate = source.EntryDate;
            EntryPrice = source.EntryPrice;
            Side = source.Side;
            ExitDate = source.ExitDate;
            ExitPrice = source.ExitPrice;
            ExitReason = source.ExitReason;
            ExitReasonText = source.ExitReasonText;
            PL = source.PL;
            NumShares = source.NumShares;
            NumBarsInTrade = source.NumBarsInTrade;
            NumTrades = source.NumTrades;
        }

        internal EdgeEvent EdgeEvent { get; set; }
        /// <summary>
        /// Extreme high reached while the trade is open; postUpdateTradeList reads it as favourable
        /// excursion for longs and adverse excursion for shorts.
        /// </summary>
        internal double HighestHigh { get; set; }
        /// <summary>
        /// Extreme low reached while the trade is open; it is the mirror of HighestHigh in the MFE
        /// and MAE formulas.
        /// </summary>
        internal double LowestLow { get; set; }
        internal double EquityValue { get; set; }
        internal double MFE { get; set; }
        internal double MAE { get; set; }
        internal Order ExitOrder { get; set; }

        internal bool exitEventHit { get; set; }
        internal bool holdPeriodHit { get; set; }

        //
        // Properties
        //

        [Obfuscation(Exclude = true)]
        public DateTime EntryDate { get; set; }

        [Obfuscation(Exclude = true)]
        public double EntryPrice { get; set; }

        [Obfuscation(Exclude = true)]
        public Side Side { get; set; }

        [Obfuscation(Exclude = true)]
        public string Symbol { get; set; }

        [Obfuscation(Exclude = true)]
        public DateTime ExitDate { get; set; }

        [Obfuscation(Exclude = true)]
        public double ExitPrice { get; set; }

        public double Commission { get; set; }

        [Obfuscation(Exclude = true)]
        public ExitReason ExitReason { get; set; }

        [Obfuscation(Exclude = true)]
        public string ExitReasonText { get; set; }

        [Obfuscation(Exclude = true)]
        public double PL { get; set; }

        [Obfuscation(Exclude = true)]
        public double NumShares { get; set; }

        [Obfuscation(Exclude = true)]
        public int NumBarsInTrade { get; set; }

        [Obfuscation(Exclude = true)]
        public int NumTrades { get; set; } // this will always be 1 for non-scaled in positions.

        public double IndexNumShares { get; set; }
    }

    /// <summary>
    /// Because of this attribute, TypeDescriptor-based conversion of the settings to and from a
    /// string goes through TradeSimulationSettingsConverter, which uses XML.
    /// </summary>
    [TypeConverter(typeof(TradeSimulationSettingsConverter))]
    public class TradeSimulationSettings : StrategySettings
    {
        #region properties
        /// <summary>
        /// Members marked XmlIgnore (tag, symbol list, simulation dates, the entry, exit and
        /// scripted texts, and the event collections) are not written by the converter. After a
        /// string round trip they come back with their initializer defaults.
        /// </summary>
        [XmlIgnore]
        public string Tag { get; set; } = string.Empty;

        [XmlIgnore]
        public bool UseSymbolList { get; set; }

        [XmlIgnore]
        public string SymbolListName { get; set; } = string.Empty;

        [XmlIgnore]
        public bool UseSimulationDates { get; set; }

        [XmlIgnore]
        public DateTime SimulationStartDate { get; set; }

        [XmlIgnore]
        public DateTime SimulationEndDate { get; set; }

        /// <summary>
        /// When true, Execute builds a PortfolioScripted instead of a Portfolio. The risk-off rule
        /// is then never attached, because that step requires the concrete Portfolio type.
        /// </summary>
        [XmlElement]
        public bool UseScriptedEntryAndExitScript { get; set; }

        [XmlIgnore]
        public string ScriptedEntryExitScript { get; set; } = string.Empty;

        // Entry
        [XmlIgnore]
        public EventDateCollection EntryEvents { get; set; }

        [XmlIgnore]
        public string EntryScript { get; set; } = string.Empty;

        [XmlElement]
        public Side Side { get; set; }

        [XmlElement]
        public TradeBar EntryBarAndPrice { get; set; }

        [XmlElement]
        public RelativePrice EntryConditionRelativePrice { get; set; } = RelativePrice.Lower;

        [XmlElement]
        public double ConditionPct { get; set; }

        [XmlElement]
        public BarComponent ConditionComponent { get; set; } = BarComponent.Close;

        // Exit
        [XmlIgnore]
        public EventDateCollection ExitEvents { get; set; }

        [XmlIgnore]
        public string ExitScript { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to a fixed hold period of one bar (see HoldPeriod below).
        /// </summary>
        [XmlElement]
        public TradeExitCondition ExitType { get; set; } = TradeExitCondition.FixedHoldPeriod;

        [XmlElement]
        public int HoldPeriod { get; set; } = 1;

        [XmlElement]
        public bool ExitOnLastBar { get; set; } = true;

        [XmlElement]
        public TradeBar ExitBarAndPrice { get; set; }

        // Stops
        [XmlElement]
        public bool UsePriceStopLoss { get; set; }

        [XmlElement]
        public double PriceStop { get; set; }

        [XmlElement]
        public bool UsePercentageStopLoss { get; set; }

        [XmlElement]
        public double PercentageStop { get; set; }

        [XmlElement]
        public bool UseTrailingHighStopLoss { get; set; }

        [XmlElement]
        public double TrailingHighPercentage { get; set; }

        [XmlElement]
        public bool UseFirstUnprofitableOpenStop { get; set; }

        [XmlElement]
        public bool UseFirstUnprofitableCloseStop { get; set; }

        [XmlElement]
        public bool UseMaxHoldBarsStop { get; set; }

        [XmlElement]
        public int MaxHoldBarsStop { get; set; }

        [XmlElement]
        public bool UseStopScript { get; set; }

        [XmlElement]
        public string StopScript { get; set; } = string.Empty;

        // Profit Targets
        [XmlElement]
        public bool UseProfitPriceStop { get; set; }

        [XmlElement]
        public double ProfitPriceStop { get; set; }

        [XmlElement]
        public bool UseProfitPercentageStop { get; set; }

        [XmlElement]
        public double ProfitPercentageStop { get; set; }

        [XmlElement]
        public bool UseFirstProfitableOpenStop { get; set; }

        [XmlElement]
        public bool UseFirstProfitableCloseStop { get; set; }

        // Scripted Profit Targets
        [XmlElement]
        public bool UseTargetScript { get; set; }

        [XmlElement]
        public string TargetScript { get; set; } = string.Empty;

        // money management
        [XmlElement]
        public bool UseDollarsPerTrade { get; set; } = true;

        [XmlElement]
        public double DollarsPerTrade { get; set; } = 10000.00;

        [XmlElement]
        public bool UseSharesPerTrade { get; set; }

        [XmlElement]
        public double SharesPerTrade { get; set; } = 100;

        [XmlElement]
        public bool UsePctEquityPerTrade { get; set; }

        [XmlElement]
        public double PctEquityPerTrade { get; set; } = 20;

        [XmlElement]
        public bool UseOnlyAvailableEquity { get; set; }

        [XmlElement]
        public bool UseEventWeight { get; set; } = false;

        [XmlElement]
        public double StartingEquity { get; set; } = 100000;

        [XmlElement]
        public string ComparisonSymbol { get; set; } = string.Empty;

        [XmlElement]
        public double CommissionPerSide { get; set; } = 0.00;

        /// <summary>
        /// The limit defaults to 4, but the UseMaxOpenPostions flag below defaults to false.
        /// </summary>
        [XmlElement]
        public int MaxPositions { get; set; } = 4;

        [XmlElement]
        public bool UseMaxOpenPostions { get; set; } = false;

        /// <summary>
        /// Duplicates are allowed by default. Scaling in is off, and if it is enabled the default
        /// split is 50% and 50% over the first two steps, with steps three to five at 0.
        /// </summary>
        [XmlElement]
        public bool AllowDuplicates { get; set; } = true;
        [XmlElement]
        public bool ScaleInDuplicates { get; set; } = false;
        [XmlElement]
        public int ScaleInPercentage1 { get; set; } = 50;
        [XmlElement]
        public int ScaleInPercentage2 { get; set; } = 50;
        [XmlElement]
        public int ScaleInPercentage3 { get; set; } = 0;
        [XmlElement]
        public int ScaleInPercentage4 { get; set; } = 0;
        [XmlElement]
        public int ScaleInPercentage5 { get; set; } = 0;
        /// <summary>
        /// This member has no XmlElement attribute, but as a public read/write property it is still
        /// serialized by XmlSerializer. Its default of DateTime.MaxValue puts no cut-off on
        /// entries.
        /// </summary>
        public DateTime EntryCutOffDate { get; set; } = DateTime.MaxValue;
        [XmlElement]
        public double RiskFreeRateOfReturn { get; set; }
        /// <summary>
        /// Execute applies the risk-off rule only when this flag and RiskOffSettings.Enabled are
        /// both true and the portfolio is a standard Portfolio.
        /// </summary>
        [XmlElement]
        public bool UseRiskOffRule { get; set; } = false;

        /// <summary>
        /// Starts as a fresh instance, so the copy constructor keeps a non-null value even when the
        /// source has none.
        /// </summary>
        [XmlElement]
        public RiskOffSettings RiskOffSettings { get; set; } = new RiskOffSettings();

        /// <summary>
        /// Both rank selectors are kept as serialized strings produced by RankSelectorSerializer,
        /// which lets them travel in the XML form of the settings.
        /// </summary>
        [XmlElement]
        public string EntryRankSelector { get; set; } = string.Empty;

        [XmlElement]
        public string ExitRankSelector { get; set; } = string.Empty;

        #region methods
        /// <summary>
        /// Replaces the stored entry rank selector with the serialized form of the given selector.
        /// </summary>
        internal void SetEntryRankSelector(EventSelector eventSelector)
        {
            EntryRankSelector = RankSelectorSerializer.Serialize(eventSelector);
        }

        internal void SetExitRankSelector(EventSelector eventSelector)
        {
            ExitRankSelector = RankSelectorSerializer.Serialize(eventSelector);
        }

        /// <summary>
        /// For a null selector the script text is cleared. A ChartScriptSelector stores its full
        /// formula text, while any other selector stores only its type name, so only script-based
        /// selectors keep their content.
        /// </summary>
        internal void SetEntryScript(SeriesSelector seriesSelector)
        {
            if (seriesSelector == null)
            {
                EntryScript = string.Empty;
                return;
            }

            if (seriesSelector is ChartScriptSelector selector)
            {
                EntryScript = selector.ScanFormulaString;
            }
            else
            {
                EntryScript = seriesSelector.GetType().Name;
            }
        }

        /// <summary>
        /// Same rules as SetEntryScript, applied to ExitScript.
        /// </summary>
        internal void SetExitScript(SeriesSelector seriesSelector)
        {
            if (seriesSelector == null)
            {
                ExitScript = string.Empty;
                return;
            }

            if (seriesSelector is ChartScriptSelector selector)
            {
                ExitScript = selector.ScanFormulaString;
            }
            else
            {
                ExitScript = seriesSelector.GetType().Name;
            }
        }
        #endregion
        #endregion

        #region public functions
        /// <summary>
        /// A public parameterless constructor is required by XmlSerializer, which the converter
        /// uses to deserialize.
        /// </summary>
        public TradeSimulationSettings()
        {
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        public TradeSimulationSettings(TradeSimulationSettings sourceSetting)
        {
            // Every member except RiskOffSettings is assigned directly from the source.
            // RiskOffSettings goes through Clone, so edits to the risk-off settings of the copy do
            // not reach the source through that member.
            Tag = sourceSetting.Tag;
            UseSymbolList = sourceSetting.UseSymbolList;
            SymbolListName = sourceSetting.SymbolListName;
            UseSimulationDates = sourceSetting.UseSimulationDates;
            SimulationStartDate = sourceSetting.SimulationStartDate;
            SimulationEndDate = sourceSetting.SimulationEndDate;
            UseScriptedEntryAndExitScript = sourceSetting.UseScriptedEntryAndExitScript;
            ScriptedEntryExitScript = sourceSetting.ScriptedEntryExitScript;
            EntryScript = sourceSetting.EntryScript;
            EntryEvents = sourceSetting.EntryEvents;
            Side = sourceSetting.Side;
            EntryBarAndPrice = sourceSetting.EntryBarAndPrice;
            EntryConditionRelativePrice = sourceSetting.EntryConditionRelativePrice;
            ConditionComponent = sourceSetting.ConditionComponent;
            ConditionPct = sourceSetting.ConditionPct;
            ExitScript = sourceSetting.ExitScript;
            ExitEvents = sourceSetting.ExitEvents;
            ExitType = sourceSetting.ExitType;
            HoldPeriod = sourceSetting.HoldPeriod;
            ExitOnLastBar = sourceSetting.ExitOnLastBar;
            ExitBarAndPrice = sourceSetting.ExitBarAndPrice;
            UsePriceStopLoss = sourceSetting.UsePriceStopLoss;
            PriceStop = sourceSetting.PriceStop;
            UsePercentageStopLoss = sourceSetting.UsePercentageStopLoss;
            PercentageStop = sourceSetting.PercentageStop;
            UseTrailingHighStopLoss = sourceSetting.UseTrailingHighStopLoss;
            TrailingHighPercentage = sourceSetting.TrailingHighPercentage;
            UseFirstUnprofitableOpenStop = sourceSetting.UseFirstUnprofitableOpenStop;
            UseFirstUnprofitableCloseStop = sourceSetting.UseFirstUnprofitableCloseStop;
            UseMaxHoldBarsStop = sourceSetting.UseMaxHoldBarsStop;
            MaxHoldBarsStop = sourceSetting.MaxHoldBarsStop;
            UseStopScript = sourceSetting.UseStopScript;
            StopScript = sourceSetting.StopScript;
            UseProfitPriceStop = sourceSetting.UseProfitPriceStop;
            ProfitPriceStop = sourceSetting.ProfitPriceStop;
            UseProfitPercentageStop = sourceSetting.UseProfitPercentageStop;
            ProfitPercentageStop = sourceSetting.ProfitPercentageStop;
            UseFirstProfitableOpenStop = sourceSetting.UseFirstProfitableOpenStop;
            UseFirstProfitableCloseStop = sourceSetting.UseFirstProfitableCloseStop;
            UseTargetScript = sourceSetting.UseTargetScript;
            TargetScript = sourceSetting.TargetScript;
            UseOnlyAvailableEquity = sourceSetting.UseOnlyAvailableEquity;
            UseDollarsPerTrade = sourceSetting.UseDollarsPerTrade;
            DollarsPerTrade = sourceSetting.DollarsPerTrade;
            UseSharesPerTrade = sourceSetting.UseSharesPerTrade;
            SharesPerTrade = sourceSetting.SharesPerTrade;
            UsePctEquityPerTrade = sourceSetting.UsePctEquityPerTrade;
            PctEquityPerTrade = sourceSetting.PctEquityPerTrade;
            UseEventWeight = sourceSetting.UseEventWeight;
            StartingEquity = sourceSetting.StartingEquity;
            ComparisonSymbol = sourceSetting.ComparisonSymbol;
            CommissionPerSide = sourceSetting.CommissionPerSide;
            MaxPositions = sourceSetting.MaxPositions;
            AllowDuplicates = sourceSetting.AllowDuplicates;
            ScaleInDuplicates = sourceSetting.ScaleInDuplicates;
            ScaleInPercentage1 = sourceSetting.ScaleInPercentage1;
            ScaleInPercentage2 = sourceSetting.ScaleInPercentage2;
            ScaleInPercentage3 = sourceSetting.ScaleInPercentage3;
            ScaleInPercentage4 = sourceSetting.ScaleInPercentage4;
            ScaleInPercentage5 = sourceSetting.ScaleInPercentage5;
            RiskFreeRateOfReturn = sourceSetting.RiskFreeRateOfReturn;
            EntryCutOffDate = sourceSetting.EntryCutOffDate;
            UseRiskOffRule = sourceSetting.UseRiskOffRule;
            // If the source has no risk-off settings, this instance keeps the default object
            // created by the property initializer instead of taking null.
            if (sourceSetting.RiskOffSettings != null)
            {
                this.RiskOffSettings = sourceSetting.RiskOffSettings.Clone();
            }

            EntryRankSelector = sourceSetting.EntryRankSelector;
            ExitRankSelector = sourceSetting.ExitRankSelector;
        }

        #endregion
    }

    /// <summary>
    /// Converts TradeSimulationSettings to and from its XmlSerializer text form; every other
    /// conversion is passed to the base TypeConverter.
    /// </summary>
    public class TradeSimulationSettingsConverter : TypeConverter
    {
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object? ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type destinationType)
        {
            // The serializer is built for TradeSimulationSettings, so value is expected to be that
            // type. Only non-XmlIgnore members end up in the returned string.
            if (destinationType == typeof(string))
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(TradeSimulationSettings));
                using StringWriter writer = new StringWriter();
                xmlSerializer.Serialize(writer, value);
                return writer.ToString();
            }
            else
            {
                return base.ConvertTo(context, culture, value, destinationType);
            }
        }

        public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
        {
            // Parses the string as serialized TradeSimulationSettings; malformed XML makes
            // Deserialize throw InvalidOperationException. A value that is not a string goes to
            // the base implementation, which throws NotSupportedException by default.
            if (value is string xml)
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(TradeSimulationSettings));
                using StringReader writer = new StringReader(xml);
                return (TradeSimulationSettings?)xmlSerializer.Deserialize(writer);
            }
            else
            {
                return base.ConvertFrom(context, culture, value);
            }
        }
    }

    /// <summary>
    /// Strategy that turns entry and exit scan events into a list of closed trades by simulating a
    /// portfolio over the data manager's date range.
    /// </summary>
    internal class TradeSimulationStrategy : Strategy
    {
        /// <summary>
        /// Replaced wholesale at the start of each run and again when the portfolio's closed trades
        /// are taken over. It is read and written under tradeListAccessMutex.
        /// </summary>
        private List<TradeListItem>? tradeList;

        /// <summary>
        /// Assigning through the setter also raises ReportCompleted. Execute writes the backing
        /// field directly, so a simulation run itself does not raise completion through this path.
        /// </summary>
        internal List<TradeListItem> TradeList
        {
            get => tradeList!;
            set
            {
                tradeList = value;
                this.ReportCompleted(this);
            }
        }

        /// <summary>
        /// Blocks until no simulation is running, since Execute holds the mutex for its whole run.
        /// It returns a new list holding the same TradeListItem objects, so later changes to those
        /// items are visible through the copy.
        /// </summary>
        public List<TradeListItem> GetWorkbookCopy()
        {
            List<TradeListItem>? tradeListCopy = null;

            try
            {
                tradeListAccessMutex.WaitOne();
                tradeListCopy = new List<TradeListItem>(tradeList!);
            }
            finally
            {
                tradeListAccessMutex.ReleaseMutex();
            }

            return tradeListCopy;
        }

        /// <summary>
        /// System.Threading.Mutex is owned by the thread that acquires it and must be released on
        /// that same thread, which both users do in a finally block.
        /// </summary>
        private Mutex tradeListAccessMutex = new Mutex();

        #region public functions
        internal TradeSimulationStrategy()
        {
            Settings = new TradeSimulationSettings();
            InitializeOutputs();
        }

        /// <summary>
        /// Null if Settings has been replaced by a settings object of another type; Execute
        /// dereferences it with the null-forgiving operator.
        /// </summary>
        internal TradeSimulationSettings? TradeSimulationSettings => Settings as TradeSimulationSettings;

        /// <summary>
        /// Starts from an empty list, so a run without entry events leaves an empty trade list
        /// rather than results from an earlier run.
        /// </summary>
        private void InitializeOutputs()
        {
            tradeList = new List<TradeListItem>();
        }

        protected override void Execute()
        {
            base.Execute();

            try
            {
                tradeListAccessMutex.WaitOne();

                // Reset happens inside the lock, so a concurrent GetWorkbookCopy sees either the
                // old list or, after the run, the new one.
                InitializeOutputs();

                EventDateCollection entryEdc = EntryScanInfo.Events;
                EventDateCollection exitEdc = ExitScanInfo.Events;

                // One simulation date per day in the data manager's start-to-end range; the loop
                // below and the final exit both depend on this collection.
                SimulationDateCollection simDates = new SimulationDateCollection(
                    this._dataManager.StartTime, this._dataManager.EndTime);

                // With no entry events no portfolio is built, and the trade list stays empty.
                if (entryEdc != null && entryEdc.Count > 0)
                {
                    IPortfolio portfolio = null;

                    if (TradeSimulationSettings!.UseScriptedEntryAndExitScript)
                        portfolio = new PortfolioScripted(_dataManager);
                    else
                        portfolio = new Portfolio(_dataManager);

                    // The portfolio must be initialized with the settings before a risk-off
                    // manager is attached and before any day is simulated.
                    portfolio.Initialize(TradeSimulationSettings);

                    // If this portfolio is a standard Portfolio and risk-off is enabled,
                    // attach the risk-off manager.
                    if (portfolio is Portfolio portfolioConcrete && TradeSimulationSettings.UseRiskOffRule)
                    {
                        RiskOffSettings? riskOffCfg = TradeSimulationSettings.RiskOffSettings;
                        if (riskOffCfg?.Enabled == true)
                        {
                            // The risk-off script is evaluated once over the full data range, and
                            // its results are handed to the manager that the portfolio consults
                            // during the simulation.
                            RiskOffScriptResults scriptResults = RiskOffScriptRunner.RunScript(
                                riskOffCfg.ScriptName,
                                riskOffCfg.TriggerSymbol,
                                this._dataManager,
                                this._dataManager.StartTime,
                                this._dataManager.EndTime);

                            RiskOffManager manager = new RiskOffManager(
                                riskOffCfg,
                                scriptResults,
                                TradeSimulationSettings,
                                this._dataManager);

                            // Register reentry data from the entry scanner's
                            // already-computed DailySeriesData, keyed by the
                            // part of each series key before the colon.
                            if (EntryScanInfo?.Settings?.BaseFilterPrototype is ChartScriptSelector scriptSelector)
                            {
                                foreach (var seriesEntry in scriptSelector.DailySeriesData)
                                {
                                    // Keys without a colon, or with the colon at position 0, are
                                    // skipped. For example, a key "ABC:close" registers its series
                                    // under "ABC".
                                    int colonIdx = seriesEntry.Key.IndexOf(':');
                                    if (colonIdx > 0)
                                    {
                                        string sym = seriesEntry.Key.Substring(0, colonIdx);
                                        manager.RegisterSymbolReentryData(sym, seriesEntry.Value);
                                    }
                                }
                            }

                            // After this call, risk-off decisions take part in the day-by-day
                            // simulation below.
                            portfolioConcrete.SetRiskOffManager(manager);
                        }
                    }

                    int numEvents = entryEdc.GetTotalEventCount();
                    this.ReportProgress(0, "", 0.0);

                    int numDays = simDates.Count;
                    // Progress is reported about every 5% of days, and at least on every day. For
                    // example, with 250 days the step is 12, so reports come at days 0, 12, 24 and
                    // so on, giving 0%, 4%, 9% and onward. With zero days the loop body never
                    // runs, so the division below is never reached.
                    int updatePropress = Math.Max(numDays / 20, 1);
                    int currentDayIdx = 0;
                    foreach (DateTime day in simDates)
                    {
                        // Days are simulated strictly in date order, and each call receives both
                        // event collections so the portfolio can open and close positions on that
                        // day.
                        portfolio.SimulateDay(day, entryEdc, exitEdc);
                        if (currentDayIdx % updatePropress == 0)
                        {
                            // Integer arithmetic truncates, and currentDayIdx stays below numDays,
                            // so the value reported inside the loop never reaches 100.
                            int prog = ((100 * currentDayIdx) / numDays);
                            this.ReportProgress(prog, $"Trade Simulation: {prog}%", 0.0);
                        }
                        currentDayIdx++;
                    }

                    // Positions still open after the last day are closed on the last simulation
                    // date, so every trade gets an exit before filtering.
                    portfolio.ExitAllOpenPositions(simDates.Last);
                    // Trades without a usable entry or exit price are dropped, so the NaN values
                    // are not carried into P/L figures or the MFE/MAE step.
                    portfolio.ClosedTrades.RemoveAll(item => double.IsNaN(item.EntryPrice) || double.IsNaN(item.ExitPrice));
                    // List.Sort is not stable, so the relative order of trades with the same entry
                    // date is not guaranteed.
                    portfolio.ClosedTrades.Sort((A, B) => A.EntryDate.CompareTo(B.EntryDate));

                    // The list object is taken over from the portfolio itself rather than copied.
                    tradeList = portfolio.ClosedTrades;
                    postUpdateTradeList(tradeList);
                }
            }
            finally
            {
                tradeListAccessMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Reports whether any data name in the collection equals SIM_LONGENTRYPRICE, compared
        /// without regard to case; it stops at the first match.
        /// </summary>
        private bool containsSimulationInfo(EventDateCollection edc)
        {
            bool containsInfo = false;

            foreach (string dataName in edc.GetDataNames())
            {
                if (String.Compare(dataName, "SIM_LONGENTRYPRICE", true) == 0)
                {
                    containsInfo = true;

                    break;
                }
            }

            return containsInfo;
        }

        /// <summary>
        /// Derives excursions in money terms from the extremes reached during each trade. For a
        /// long trade with entry 50, HighestHigh 55, LowestLow 48 and 100 shares, MFE is 500 and
        /// MAE is 200. For a short trade with the same numbers the two formulas swap, giving MFE
        /// 200 and MAE 500.
        /// </summary>
        private void postUpdateTradeList(List<TradeListItem> tradeList)
        {
            foreach (TradeListItem item in tradeList)
            {
                if (item.Side == Side.Long)
                {

                    item.MFE = (item.HighestHigh - item.EntryPrice) * item.NumShares;
                    item.MAE = (item.EntryPrice - item.LowestLow) * item.NumShares;
                }
                else
                {
                    item.MFE = (item.EntryPrice - item.LowestLow) * item.NumShares;
                    item.MAE = (item.HighestHigh - item.EntryPrice) * item.NumShares;

                }

            }
        }
        #endregion
    }
}
