/*
 * Maps a trade-simulation settings worksheet to and from a TradeSimulationSettings object. Each
 * setting is a row whose label lies inside the ER_SETTING_HEADER_RANGE named range. findHeader
 * locates that label; the cell one column to its right holds the configured value, and the cell
 * two columns right holds an override recording what a run actually used. ReadSettings pulls every
 * field from a caller-chosen column and ReportSettings writes the object back into the value
 * cells. ReportActuals fills the override cells, which GetActualFrom, GetActualTo and
 * GetActualSymbolListName then prefer over the values; labels that are not found are skipped on
 * write and yield defaults on read.
 */
using System;
using System.Linq;
using JalveVel.Edge;
using NorgateData.DataAccess.Core;
using JalveVel.Reports;
using SpreadsheetGear;


namespace JalveVel.Reports {
    /// <summary>
    /// Holds only the worksheet and the label range, and looks up every cell at call time, so edits
    /// made to the sheet between calls are seen by later reads.
    /// </summary>
    class TSSimulationSettingsWrapper {
        private IWorksheet worksheet;
        /// <summary>
        /// Resolved once in the constructor, and every label search is confined to it, so a setting
        /// whose label lies outside this range reads as a default and is never written.
        /// </summary>
        private IRange settingsHeaderRange;

        public IWorksheet Worksheet { get => worksheet; }

        // Access specific sheet with wrapper functions
        public TSSimulationSettingsWrapper( IWorksheet worksheet ) {
            this.worksheet = worksheet;
            // The named range must be defined on this worksheet when the wrapper is built, because
            // its RefersToRange is read immediately rather than on first use.
            this.settingsHeaderRange = worksheet.Names["ER_SETTING_HEADER_RANGE"].RefersToRange;
        }

        /// <summary>
        /// Writes the run's parameters into the override column (two cells right of each label) and
        /// leaves the configured values untouched. Dates are stored as workbook serial numbers so
        /// the GetActual methods can turn them back with NumberToDateTime.
        /// </summary>
        public void ReportActuals(string symbolListName, DateTime from, DateTime to) {
            IRange r = getSettingOverrideCell("SimulationStartDate");
            if (r != null) r.Value = worksheet.Workbook.DateTimeToNumber(from);

            r = getSettingOverrideCell("SimulationEndDate");
            if (r != null) r.Value = worksheet.Workbook.DateTimeToNumber(to);

            r = getSettingOverrideCell("SymbolListName");
            if (r != null) r.Value = symbolListName;
        }

        
        /// <summary>
        /// Reads from an absolute sheet column rather than from the header offset used by the
        /// writers, so callers can point configCol at another column of configurations; the default
        /// of 2 gives column index 1. Missing labels, wrong cell types and parse failures fall back
        /// to empty text, false, 0, DateTime.MinValue or the enum's zero value, so one absent row
        /// does not stop the read.
        /// </summary>
        public TradeSimulationSettings ReadSettings(int configCol = 2) {
            TradeSimulationSettings settings = new TradeSimulationSettings();
            settings.Tag = getSettingText("Tag", configCol); //tick
            settings.UseSymbolList = getSettingBool("UseSymbolList", configCol); //tick
            settings.SymbolListName = getSettingText("SymbolListName", configCol); //tick
            settings.UseSimulationDates = getSettingBool("UseSimulationDates", configCol); //tick
            settings.SimulationStartDate = getSettingDate("SimulationStartDate", configCol); //tick
            settings.SimulationEndDate = getSettingDate("SimulationEndDate", configCol); //tick
            settings.UseScriptedEntryAndExitScript = getSettingBool("UseScriptedEntryAndExitScript", configCol);
            settings.ScriptedEntryExitScript = getSettingText("ScriptedEntryExitScript", configCol);
            // Read before the promotion below so it can be replaced; ReportSettings later writes
            // whatever EntryScript holds, including promoted text, into the EntryScript cell.
            settings.EntryScript = getSettingText("EntryScript", configCol);
            // Promote ScriptedEntryExitScript into the active EntryScript when the toggle is on.
            if (settings.UseScriptedEntryAndExitScript &&
                !string.IsNullOrWhiteSpace(settings.ScriptedEntryExitScript))
                settings.EntryScript = settings.ScriptedEntryExitScript;
            // Enums are stored as member names, matching the ToString output ReportSettings
            // writes; Enum.Parse is called case-sensitively, so a name differing only in case
            // falls back to the zero value.
            settings.Side = getSettingEnum<Edge.Side>("Side", configCol); //tick
            settings.EntryBarAndPrice = getSettingEnum<TradeBar>("EntryBar", configCol); //tick
            settings.EntryConditionRelativePrice = getSettingEnum<RelativePrice>("EntryCondRelativePrice", configCol); //tick
            settings.ConditionComponent = getSettingEnum<BarComponent>("EntryCondComponent", configCol); //tick
            // Percent-formatted cells hold fractions and are scaled by 100: a cell holding 0.05
            // yields 5. The percentage stops, the profit percentage stop and the risk-free rate
            // use the same scaling, and ReportSettings divides by 100 to reverse it.
            settings.ConditionPct = getSettingNumber("EntryCondPct", configCol) * 100; //tick
            settings.ExitScript = getSettingText("ExitScript", configCol);
            var fixedHoldPeriod = getSettingBool("UseFixedHoldPeriod", configCol);
            // The sheet keeps only a boolean for the exit type, so any ExitType other than
            // FixedHoldPeriod is written back as false and read again as ExitEvents.
            settings.ExitType = fixedHoldPeriod ? TradeExitCondition.FixedHoldPeriod : TradeExitCondition.ExitEvents;
            // getSettingInt converts with Convert.ToInt32, which rounds halves to even: 2.5
            // becomes 2 and 3.5 becomes 4.
            settings.HoldPeriod = getSettingInt("HoldPeriod", configCol); // tick
            settings.ExitOnLastBar = getSettingBool("ExitOnLastBar", configCol); //tick
            settings.ExitBarAndPrice = getSettingEnum<TradeBar>("ExitBar", configCol); //tick
            settings.UsePriceStopLoss = getSettingBool("UsePriceStopLoss", configCol); //tick
            settings.PriceStop = getSettingNumber("PriceStop", configCol); //tick
            settings.UsePercentageStopLoss = getSettingBool("UsePercentageStopLoss", configCol); //tick
            settings.PercentageStop = getSettingNumber("PercentageStop", configCol)*100; //tick
            settings.UseTrailingHighStopLoss = getSettingBool("UseTrailingHighStopLoss", configCol); //tick
            settings.TrailingHighPercentage = getSettingNumber("TrailingHighPercentageStop", configCol) * 100; //tick
            settings.UseFirstUnprofitableOpenStop = getSettingBool("UseFirstUnprofitableOpenStop", configCol); //tick
            settings.UseFirstUnprofitableCloseStop = getSettingBool("UseFirstUnprofitableCloseStop", configCol); //tick
            settings.UseMaxHoldBarsStop = getSettingBool("UseMaxHoldBarsStop", configCol); //tick
            settings.MaxHoldBarsStop = getSettingInt("MaxHoldBarsStop", configCol); //tick
            settings.UseStopScript = getSettingBool("UseStopScript", configCol);
            settings.StopScript = getSettingText("StopScript", configCol);
            settings.UseProfitPriceStop = getSettingBool("UseProfitPriceStop", configCol); //tick
            settings.ProfitPriceStop = getSettingNumber("ProfitPriceStop", configCol); //tick
            settings.UseProfitPercentageStop = getSettingBool("UseProfitPercentageStop", configCol); //tick
            settings.ProfitPercentageStop = getSettingNumber("ProfitPercentageStop", configCol) * 100; //tick
            settings.UseFirstProfitableOpenStop = getSettingBool("UseFirstProfitableOpenStop", configCol);
            settings.UseTargetScript = getSettingBool("UseTargetScript", configCol);
            settings.TargetScript = getSettingText("TargetScript", configCol);
            settings.UseFirstProfitableCloseStop = getSettingBool("UseFirstProfitableCloseStop", configCol);
            settings.UseOnlyAvailableEquity = getSettingBool("UseOnlyAvailableEquity", configCol); // tick
            settings.UseDollarsPerTrade = getSettingBool("UseDollarsPerTrade", configCol); //tick
            // A fractional dollar amount in the cell is rounded to a whole number here.
            settings.DollarsPerTrade = getSettingInt("DollarsPerTrade", configCol); //tick
            settings.UseSharesPerTrade = getSettingBool("UseSharesPerTrade", configCol); //tick
            settings.SharesPerTrade = getSettingInt("SharesPerTrade", configCol); //tick
            settings.UsePctEquityPerTrade = getSettingBool("UsePctEquityPerTrade", configCol); //tick
            // The value is rounded after scaling, so 0.125 becomes 12.5 and then 12. ReportSettings
            // writes 12 back as 0.12, and the fraction is lost on the round trip.
            settings.PctEquityPerTrade = (int)Math.Round(getSettingNumber("PctEquityPerTrade", configCol) * 100); //tick
            settings.UseEventWeight = getSettingBool("UseEventWeight", configCol);
            settings.StartingEquity = getSettingNumber("InitialEquity", configCol); //tick
            settings.CommissionPerSide = getSettingNumber("CommissionPerSide", configCol); //tick
            settings.UseMaxOpenPostions = getSettingBool("UseMaxOpenPositions", configCol); //tick
            settings.MaxPositions = getSettingInt("MaxOpenPositions", configCol); //tick
            settings.AllowDuplicates = getSettingBool("AllowDuplicates", configCol); //tick
            settings.ScaleInDuplicates = getSettingBool("ScaleInDuplicates", configCol); //tick
            // Scale-in fractions become whole percentages: 0.333 scales to 33.3 and rounds to 33,
            // so ReportSettings later writes back 0.33.
            settings.ScaleInPercentage1 = (int)Math.Round(getSettingNumber("ScaleInPercentage1", configCol) * 100); //tick
            settings.ScaleInPercentage2 = (int)Math.Round(getSettingNumber("ScaleInPercentage2", configCol) * 100); //tick
            settings.ScaleInPercentage3 = (int)Math.Round(getSettingNumber("ScaleInPercentage3", configCol) * 100); //tick
            settings.ScaleInPercentage4 = (int)Math.Round(getSettingNumber("ScaleInPercentage4", configCol) * 100); //tick
            settings.ScaleInPercentage5 = (int)Math.Round(getSettingNumber("ScaleInPercentage5", configCol) * 100); //tick
            settings.RiskFreeRateOfReturn = getSettingNumber("RiskFreeRate", configCol) * 100; //tick
            settings.EntryRankSelector = getSettingText("EntryRankSelector", configCol);
            settings.ExitRankSelector = getSettingText("ExitRankSelector", configCol);
            settings.ComparisonSymbol = getSettingText("ComparisonSymbol", configCol);
            settings.UseRiskOffRule = getSettingBool("UseMarketTimingModel", configCol); //tick
            settings.RiskOffSettings.ScriptName = getSettingText("MarketTimingScriptName", configCol); //tick
            settings.RiskOffSettings.TriggerSymbol = getSettingText("MarketTimingSymbol", configCol); //tick
            var excludedSymbols = getSettingText("MarketTimingExcludedSymbols", configCol); //tick
            // Blank text leaves ExcludedSymbols as TradeSimulationSettings initialised it.
            // Otherwise the list is split on commas, trimmed and stripped of empty entries, so
            // "AAA, BBB,,CCC" gives three symbols.
            if (!string.IsNullOrWhiteSpace(excludedSymbols))
                settings.RiskOffSettings.ExcludedSymbols = excludedSymbols.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            settings.RiskOffSettings.ReentryMode = getSettingEnum<RiskOffReentryMode>("MarketTimingReentryMode", configCol);
            // Enabled simply mirrors the UseMarketTimingModel flag; ReportSettings writes only
            // UseRiskOffRule, so Enabled has no cell of its own.
            settings.RiskOffSettings.Enabled = settings.UseRiskOffRule;


            return settings;
        }

        /// <summary>
        /// Writes each field into the value cell one column right of its label, which is the column
        /// ReadSettings reads with its default configCol; rows whose label is absent are skipped
        /// without error. Percentages are divided back into fractions and enums written as names so
        /// a later ReadSettings parses them again.
        /// </summary>
        public void ReportSettings(TradeSimulationSettings settings) {
            setSettingText("Tag", settings.Tag);
            setSettingBool("UseSymbolList", settings.UseSymbolList);
            setSettingText("SymbolListName", settings.SymbolListName);
            setSettingBool("UseSimulationDates",settings.UseSimulationDates);
            setSettingDate("SimulationStartDate",settings.SimulationStartDate);
            setSettingDate("SimulationEndDate", settings.SimulationEndDate);
            setSettingBool("UseScriptedEntryAndExitScript", settings.UseScriptedEntryAndExitScript);
            setSettingText("ScriptedEntryExitScript", settings.ScriptedEntryExitScript);
            setSettingText("EntryScript", settings.EntryScript);            
            setSettingText("Side", settings.Side.ToString());
            setSettingText("EntryBar", settings.EntryBarAndPrice.ToString());
            setSettingText("EntryCondRelativePrice", settings.EntryConditionRelativePrice.ToString());
            setSettingText("EntryCondComponent", settings.ConditionComponent.ToString());
            setSettingNumber("EntryCondPct", settings.ConditionPct / 100);
            setSettingText("ExitScript", settings.ExitScript);
            setSettingBool("UseFixedHoldPeriod", settings.ExitType == TradeExitCondition.FixedHoldPeriod);
            setSettingNumber("HoldPeriod", settings.HoldPeriod);
            setSettingBool("ExitOnLastBar", settings.ExitOnLastBar);
            setSettingText("ExitBar", settings.ExitBarAndPrice.ToString());
            setSettingBool("UsePriceStopLoss", settings.UsePriceStopLoss);
            setSettingNumber("PriceStop", settings.PriceStop);
            setSettingBool("UsePercentageStopLoss", settings.UsePercentageStopLoss);
            setSettingNumber("PercentageStop", settings.PercentageStop/100);
            setSettingBool("UseTrailingHighStopLoss", settings.UseTrailingHighStopLoss);
            setSettingNumber("TrailingHighPercentageStop", settings.TrailingHighPercentage/100);
            setSettingBool("UseFirstUnprofitableOpenStop", settings.UseFirstUnprofitableOpenStop);
            setSettingBool("UseFirstUnprofitableCloseStop", settings.UseFirstUnprofitableCloseStop);
            setSettingBool("UseMaxHoldBarsStop", settings.UseMaxHoldBarsStop);
            setSettingNumber("MaxHoldBarsStop", settings.MaxHoldBarsStop);
            setSettingBool("UseStopScript", settings.UseStopScript);
            setSettingText("StopScript", settings.StopScript);
            setSettingBool("UseProfitPriceStop", settings.UseProfitPriceStop);
            setSettingNumber("ProfitPriceStop", settings.ProfitPriceStop);
            setSettingBool("UseProfitPercentageStop", settings.UseProfitPercentageStop);
            setSettingNumber("ProfitPercentageStop", settings.ProfitPercentageStop/100);
            setSettingBool("UseFirstProfitableOpenStop", settings.UseFirstProfitableOpenStop);
            setSettingBool("UseFirstProfitableCloseStop", settings.UseFirstProfitableCloseStop);
            setSettingBool("UseTargetScript", settings.UseTargetScript);
            setSettingText("TargetScript", settings.TargetScript);
            setSettingBool("UseOnlyAvailableEquity", settings.UseOnlyAvailableEquity);
            setSettingBool("UseDollarsPerTrade", settings.UseDollarsPerTrade);
            setSettingNumber("DollarsPerTrade", settings.DollarsPerTrade);
            setSettingBool("UseSharesPerTrade", settings.UseSharesPerTrade);
            setSettingNumber("SharesPerTrade", settings.SharesPerTrade);
            setSettingBool("UsePctEquityPerTrade", settings.UsePctEquityPerTrade);
            // 100d forces floating-point division; dividing the int field by an int 100 would
            // truncate 12 to 0 instead of giving 0.12.
            setSettingNumber("PctEquityPerTrade", settings.PctEquityPerTrade/100d);
            setSettingBool("UseEventWeight", settings.UseEventWeight);
            setSettingNumber("InitialEquity", settings.StartingEquity);
            setSettingNumber("CommissionPerSide", settings.CommissionPerSide);
            setSettingBool("UseMaxOpenPositions",settings.UseMaxOpenPostions);
            setSettingNumber("MaxOpenPositions", settings.MaxPositions);
            setSettingBool("AllowDuplicates", settings.AllowDuplicates);
            setSettingBool("ScaleInDuplicates", settings.ScaleInDuplicates);
            setSettingNumber("ScaleInPercentage1", settings.ScaleInPercentage1/100d);
            setSettingNumber("ScaleInPercentage2", settings.ScaleInPercentage2/100d);
            setSettingNumber("ScaleInPercentage3", settings.ScaleInPercentage3/100d);
            setSettingNumber("ScaleInPercentage4", settings.ScaleInPercentage4/100d);
            setSettingNumber("ScaleInPercentage5", settings.ScaleInPercentage5/100d);
            setSettingNumber("RiskFreeRate", settings.RiskFreeRateOfReturn / 100);
            setSettingText("EntryRankSelector", settings.EntryRankSelector);
            setSettingText("ExitRankSelector", settings.ExitRankSelector);
            setSettingText("ComparisonSymbol", settings.ComparisonSymbol);
            setSettingBool("UseMarketTimingModel", settings.UseRiskOffRule);
            setSettingText("MarketTimingScriptName", settings.RiskOffSettings.ScriptName);
            setSettingText("MarketTimingSymbol", settings.RiskOffSettings.TriggerSymbol);
            // Joined with a bare comma; ReadSettings trims and drops empty entries, so the same
            // list comes back on the next read.
            setSettingText("MarketTimingExcludedSymbols", string.Join(",", settings.RiskOffSettings.ExcludedSymbols));
            setSettingText("MarketTimingReentryMode", settings.RiskOffSettings.ReentryMode.ToString());


        }

        //-- private access
        private void setSettingNumber(string settingName, double value) {
            // Only the value is replaced, so the cell's number format still decides how it is
            // displayed.
            var c=getSettingValueCell(settingName);
            if (c != null) c.Value = value;
        }

        private void setSettingDate(string settingName, DateTime date) {
            // DateTime.MinValue is what getSettingDate returns for a missing or non-numeric date,
            // so skipping it leaves such a cell as it was instead of filling it with MinValue's
            // serial.
            if (date == DateTime.MinValue) return;

            var c = getSettingValueCell(settingName);
            if (c != null) c.Value = worksheet.Workbook.DateTimeToNumber(date);
        }

        private void setSettingText(string settingName, string value) {
            var c = getSettingValueCell(settingName);
            if (c != null) c.Value = value;
        }

        private void setSettingBool(string settingName, bool value) {
            // Stored as a logical value, which getSettingBool reads through its ValueType.Logical
            // branch.
            var c = getSettingValueCell(settingName);
            if (c != null) c.Value = value;
        }

        //-- public access  execution results ( not inputs). This is about the override.
        public string GetActualSymbolListName() {
            // Empty when the label is absent or neither cell has content. The override wins
            // whenever it holds any value, so after ReportActuals the run's list name takes
            // precedence over the configured one.
            string symbolListName=string.Empty;

            IRange r = getSettingOverrideCell("SymbolListName");
            // Text is the cell's displayed text, so a numeric list name comes back in its
            // formatted form.
            if (r != null && r.Value!=null)  symbolListName=r.Text;
            else {
                r = getSettingValueCell("SymbolListName");
                if (r != null && r.Value != null) symbolListName = r.Text;
            }

            return symbolListName;
        }

        //-- public access. Execution results (not settings). Overridden or actuals from sheet
        public DateTime? GetActualFrom() {
            DateTime? fromDate =null;

            IRange r = getSettingOverrideCell("SimulationStartDate");
            if (r != null && r.Value!=null)  fromDate = worksheet.Workbook.NumberToDateTime(Convert.ToDouble(r.Value));            
            else {
                r = getSettingValueCell("SimulationStartDate");
                if (r != null && r.Value!=null) fromDate = worksheet.Workbook.NumberToDateTime(Convert.ToDouble(r.Value));
            }

            return fromDate;
        }

        public DateTime? GetActualTo() {
            DateTime? toDate = null;

            // Same override-then-value order as GetActualFrom, applied to the end-date row.
            IRange r = getSettingOverrideCell("SimulationEndDate");
            if (r != null && r.Value != null) toDate = worksheet.Workbook.NumberToDateTime(Convert.ToDouble(r.Value));
            else {
                r = getSettingValueCell("SimulationEndDate");
                if (r != null && r.Value != null) toDate = worksheet.Workbook.NumberToDateTime(Convert.ToDouble(r.Value));
            }

            return toDate;
        }

        //-- private to wrapper. Returns cell containing value for the headerName. Looks for default col
        private IRange getSettingValueCell(string headerName) {
            IRange settingRange = null;
            
            // findHeader returns the first cell in the header range whose whole text matches the
            // name.
            IRange headerR = findHeader(headerName);
            // The indexer is relative to the found cell, so [0,1] is the next column to the right
            // in the same row.
            if (headerR != null) settingRange = headerR[0,1];

            return settingRange; 
        } 

        //-- private to wrapper.Returns cell containing value for the headerName. Looks for an override
        private IRange getSettingOverrideCell(string headerName) {
            IRange overrideRange = null;

            IRange headerR = findHeader(headerName);
            // Two columns right of the label, which is the override column that ReportActuals
            // writes.
            if (headerR != null)  overrideRange = headerR[0,2];

            return overrideRange;
        }

        private IRange findHeader(string headerName) {
            // The final false turns off case matching, so "tag" finds a Tag label; a miss returns
            // null, which every caller checks before using the result.
            return settingsHeaderRange.Find(headerName, null, FindLookIn.Values, LookAt.Whole, SearchOrder.ByRows, SearchDirection.Next, false);
        }

        //-----  public interface. Reads user chosen inputs
        public string Tag {
            // Reads the configured value cell only and ignores any override; empty when the label
            // is absent.
            get {
                string tagName=string.Empty;
                var cell = getSettingValueCell("Tag");
                if (cell != null) tagName = cell.Text;
                return tagName;
            }
        }

        public string SymbolList {
            // Configured list name only; GetActualSymbolListName is the one that honours an
            // override written by ReportActuals.
            get {
                string symbolList = string.Empty;
                var cell = getSettingValueCell("SymbolListName");
                if (cell != null) symbolList = cell.Text;
                return symbolList;
            }

        }

        //-- Supports reporting the inputs the user has selected for the TradeSimulation

        private string getSettingText(string settingName, int configCol) {
            try {
                var headerCell = findHeader(settingName);
                if (headerCell != null) {
                    // Cells is zero-based and configCol one-based, so configCol 2 addresses the
                    // second sheet column, which is the column that getSettingValueCell also
                    // resolves to. Unlike the value-cell lookups, this uses an absolute column
                    // rather than an offset from the header.
                    var cell = worksheet.Cells[headerCell.Row, configCol - 1];
                    // Text is the displayed form of the cell, so a number comes back as shown; the
                    // ?? maps a null Text to empty.
                    return cell.Text ?? string.Empty;
                }
            }
            catch { }
            // Any exception, for instance from a configCol of 0 giving column -1, is swallowed and
            // reported as empty text.
            return string.Empty;
        }

        private bool getSettingBool(string settingName, int configCol) {
            try {
                var headerCell = findHeader(settingName);
                if (headerCell != null) {
                    var cell = worksheet.Cells[headerCell.Row, configCol - 1];
                    // A real TRUE/FALSE cell is read directly. Anything else falls back to text,
                    // where TRUE, YES or 1 in any case and with surrounding spaces count as true,
                    // and everything else, including a blank cell, is false.
                    if (cell.ValueType == SpreadsheetGear.ValueType.Logical)
                        return Convert.ToBoolean(cell.Value);
                    var text = cell.Text?.Trim().ToUpper();
                    return text == "TRUE" || text == "YES" || text == "1";
                }
            }
            catch { }
            return false;
        }

        private double getSettingNumber(string settingName, int configCol) {
            try {
                var headerCell = findHeader(settingName);
                if (headerCell != null) {
                    var cell = worksheet.Cells[headerCell.Row, configCol - 1];
                    // Only numeric cells count: "5" entered as text reads as 0, as do blanks and
                    // missing labels.
                    if (cell.ValueType == SpreadsheetGear.ValueType.Number)
                        return Convert.ToDouble(cell.Value);
                }
            }
            catch { }
            return 0;
        }

        private int getSettingInt(string settingName, int configCol) {
            // Convert.ToInt32 sits outside any try, so a number beyond the int range throws
            // OverflowException to the caller rather than falling back to 0.
            return Convert.ToInt32(getSettingNumber(settingName, configCol));
        }

        private DateTime getSettingDate(string settingName, int configCol) {
            try {
                var headerCell = findHeader(settingName);
                if (headerCell != null) {
                    var cell = worksheet.Cells[headerCell.Row, configCol - 1];
                    // Dates must be stored as serial numbers; a date typed as text is not numeric
                    // and yields DateTime.MinValue, which setSettingDate then declines to write
                    // back.
                    if (cell.ValueType == SpreadsheetGear.ValueType.Number)
                        return worksheet.Workbook.NumberToDateTime(Convert.ToDouble(cell.Value));
                }
            }
            catch { }
            return DateTime.MinValue;
        }

        private T getSettingEnum<T>(string settingName, int configCol) where T : struct {
            try {
                // Goes through getSettingText, so it reads the same absolute column; empty text
                // skips parsing and yields default(T).
                string text = getSettingText(settingName, configCol);
                if (!string.IsNullOrEmpty(text))
                    return (T)Enum.Parse(typeof(T), text);
            }
            catch { }
            // default(T) is the enum's zero value, which need not be a named member.
            return default(T);
        }
    }
}
