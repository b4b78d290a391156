using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using JalveVel.Edge;
using JalveVel.Edge.Scripting;
using JalveVel.Edge.Scripting.DataProvider;
using JalveVel.Edge.Selectors;
using JalveVel.Excel;
using JalveVel.WinForms;
using SpreadsheetGear;

namespace JalveVel.Reports
{
    /// <summary>
    /// The Ranked Scan, last-bar variant: ranks a sheet's harvested script output at the
    /// scan's last bar with the EventSelector deserialized from the template's
    /// ER_SETTING_RANK_SELECTOR, and writes rank, score, selection flag and weight into the
    /// sheet's own ER_RANK_COL / ER_RANK_SCORE_COL / ER_RANK_SELECTED_COL / ER_RANK_WEIGHT_COL
    /// columns. Selected symbols without a row of their own are appended as plain rows.
    /// A template without ER_SETTING_RANK_SELECTOR takes none of these paths.
    /// </summary>
    internal sealed class LastBarRankStage
    {
        public const string SettingSelector = "ER_SETTING_RANK_SELECTOR";
        public const string SettingScript = "ER_SETTING_RANK_SCRIPT";
        public const string ColRank = "ER_RANK_COL";
        public const string ColScore = "ER_RANK_SCORE_COL";
        public const string ColSelected = "ER_RANK_SELECTED_COL";
        public const string ColWeight = "ER_RANK_WEIGHT_COL";
        /// <summary>
        /// Marker prefix for the per-symbol metric-rank columns filled for a
        /// rank-by-multiple selector. ER_RANK_1_COL ... ER_RANK_4_COL, one per selector
        /// sub-selector (1-based).
        /// </summary>
        public const string ColMetricRankPrefix = "ER_RANK_";
        private const string RankFilterName = "SIM_RANKFILTER";

        readonly EventSelector selector;
        readonly string selectorText;
        readonly string rankScriptRef;
        readonly IWorksheet worksheet;
        readonly List<(string Symbol, Dictionary<string, double> Values)> inputs = new List<(string, Dictionary<string, double>)>();
        readonly HashSet<string> harvestedSymbols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> contributingScripts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool ambiguityLogged;
        bool inventoryLogged;

        private LastBarRankStage(IWorksheet worksheet, EventSelector selector,
            string selectorText, string rankScriptRef)
        {
            this.worksheet = worksheet;
            this.selector = selector;
            this.selectorText = selectorText;
            this.rankScriptRef = rankScriptRef;
        }

        /// <summary>
        /// Returns null when the template has no rank selector (or the settings sheet is
        /// absent) - the Ranked Scan then behaves exactly as before this feature.
        /// </summary>
        public static LastBarRankStage TryCreate(IWorksheet settingsSheet, IWorksheet dataSheet)
        {
            // A blank or whitespace-only selector setting means the feature is off; a missing
            // settings sheet or missing name is treated the same way.
            string selectorSpec = readSetting(settingsSheet, SettingSelector);
            if (string.IsNullOrWhiteSpace(selectorSpec))
                return null;

            // A selector that is present but cannot be parsed is an error rather than a silent
            // fallback, so a template never runs unranked by mistake.
            EventSelector selector = RankSelectorSerializer.Deserialize(selectorSpec);
            if (selector == null)
                throw new InvalidOperationException(
                    $"The template's {SettingSelector} could not be understood: \"{selectorSpec}\". " +
                    "Expected the form \"RankByMultipleValues (SelectN=2, Rank1Weight=0.7, Rank2Weight=0.3)\" - " +
                    "the text the Entries & Exits rank selector's \"Copy as text\" produces.");

            string script = readSetting(settingsSheet, SettingScript);
            // A blank script setting becomes null, which lets every script contribute; otherwise
            // only the named script is read.
            return new LastBarRankStage(dataSheet, selector, selectorSpec,
                string.IsNullOrWhiteSpace(script) ? null : script.Trim());
        }

        static string readSetting(IWorksheet settingsSheet, string name)
        {
            return ExcelReportsHelper.GetFirstRangeWithNamePrefix(settingsSheet, name)?.Text;
        }

        /// <summary>
        /// Called by the scan per symbol, instead of ExcelReportsHelper.ShowNonNaNValues -
        /// the script's output values are not worksheet functions, so they are read from
        /// the evaluated script model and put onto the scan's rows afterwards.
        /// </summary>
        public void Harvest(string symbol, List<WSFormulaDefinition> wsfds)
        {
            // Repeat calls for a symbol that already produced an entry are ignored, so inputs
            // holds at most one entry per symbol. A symbol that produced nothing may be tried
            // again.
            if (harvestedSymbols.Contains(symbol))
                return; //each symbol is harvested once

            Dictionary<string, double> values = null;
            string chosenScript = null;

            foreach (WSFormulaDefinition wsfd in wsfds)
            {
                // The inventory is logged only for the first symbol's formula definitions, since
                // the flag is set after the loop.
                if (!inventoryLogged)
                {
                    Serilog.Log.Debug("Ranked scan inventory ({Symbol}): ERF '{Cell}' -> {Package}",
                        symbol, wsfd.Cell?.Text,
                        wsfd.FormulaPackage == null
                            ? "no formula package (unresolved script?)"
                            : string.Join(", ", wsfd.FormulaPackage.Cast<FormulaData>().Select(
                                f => f.Name + "[" + string.Join("", dataNamesFor(f).Select(n => n.Replace("SIM_", "") + " ")) + "]")));
                }

                if (wsfd.FormulaPackage == null || wsfd.Cell == null)
                    continue;

                string scriptRef = wsfd.Cell.Text ?? string.Empty;
                // With a rank script named, other scripts' outputs are skipped entirely, including
                // their values that would not collide.
                if (rankScriptRef != null && !scriptMatches(scriptRef, rankScriptRef))
                    continue;

                foreach (FormulaData fd in wsfd.FormulaPackage)
                {
                    foreach (string dataName in dataNamesFor(fd))
                    {
                        if (values == null)
                            values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                        if (chosenScript == null)
                        {
                            chosenScript = scriptRef; //include order decides which referenced script's value is taken
                            contributingScripts.Add(scriptRef);
                        }
                        else if (!string.Equals(chosenScript, scriptRef, StringComparison.OrdinalIgnoreCase)
                                 && values.ContainsKey(dataName))
                        {
                            // The ambiguity is warned about once per stage, not once per symbol or
                            // name.
                            if (!ambiguityLogged)
                            {
                                ambiguityLogged = true;
                                Serilog.Log.Warning(
                                    "Ranked scan: {Name} is produced by both '{First}' and '{Second}'; using '{First}'. " +
                                    "Set {Setting} on the Parameters sheet to choose.",
                                    dataName, chosenScript, scriptRef, SettingScript);
                            }
                            continue; //the first script wins
                        }
                        values[dataName] = valueAtLastBar(fd, wsfd.IndexOfLastBar);
                    }
                }
            }
            inventoryLogged = true;
            //A selector that needs no rank values still takes every symbol, with no values.
            if (values == null && !selector.RequiresRankValues)
                values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            // A symbol with no values under a value-requiring selector is left out of ranking and
            // may be harvested again later.
            if (values != null)
            {
                harvestedSymbols.Add(symbol);
                inputs.Add((symbol, values));
            }
        }

        private static bool scriptMatches(string cellText, string wanted)
        {
            //Matches the whole cell text, or the script name before its parameter list.
            string cell = cellText.Trim();
            if (string.Equals(cell, wanted, StringComparison.OrdinalIgnoreCase))
                return true;
            // Requires at least one character before '(' so that text starting with '(' never
            // matches an empty script name.
            int scriptNameLength = cell.IndexOf('(');
            return scriptNameLength > 0
                && string.Equals(cell.Substring(0, scriptNameLength).Trim(), wanted, StringComparison.OrdinalIgnoreCase);
        }

        //Every FormulaData with a rank attribute (RankValue, RankValue1..4, RankFilter)
        //yields the data name its value is stored under.
        private static IEnumerable<string> dataNamesFor(FormulaData fd)
        {
            if (fd.IsRankValue) yield return RankValueNames[0];
            if (fd.IsRankValue1) yield return RankValueNames[1];
            if (fd.IsRankValue2) yield return RankValueNames[2];
            if (fd.IsRankValue3) yield return RankValueNames[3];
            if (fd.IsRankValue4) yield return RankValueNames[4];
            if (fd.IsRankFilter) yield return RankFilterName;
        }

        /// <summary>
        /// The value of an output at the scan's last bar; a single-value output gives its
        /// first value. NaN when there is no such value.
        /// </summary>
        private static double valueAtLastBar(FormulaData fd, int indexOfLastBar)
        {
            // Single-value outputs ignore the bar index; series outputs give NaN for an index
            // below zero or past the end.
            if (fd.FormulaType == FormulaType.Single)
                return fd.Length > 0 ? fd[0] : double.NaN;
            return indexOfLastBar >= 0 && indexOfLastBar < fd.Length ? fd[indexOfLastBar] : double.NaN;
        }

        private static readonly string[] RankValueNames = { "SIM_RANKVALUE",
            "SIM_RANKVALUE1", "SIM_RANKVALUE2",
            "SIM_RANKVALUE3", "SIM_RANKVALUE4" };

        public void Apply(DataTable table, Dictionary<string, int> symbolToRow, DateTime asOfDate, DataManagerBase dataManager)
        {
            // An empty input set only fails for selectors that need rank values; others go on and
            // may rank nothing.
            if (inputs.Count == 0 && selector.RequiresRankValues)
            {
                string because = "The template sets " + SettingSelector + " but no script output carries a rank attribute" +
                    " (RankValue, RankValue1..RankValue4 or RankFilter on a public ':' line)";
                if (rankScriptRef != null)
                    because += $" in the script named by {SettingScript} (\"" + rankScriptRef + "\")";
                throw new InvalidOperationException(because + ". A rank selector cannot rank without rank values.");
            }

            EventDateCollection edc = new EventDateCollection();
            EventDate ed = new EventDate(asOfDate) { View = edc };
            edc.Add(ed);
            foreach (var input in inputs)
            {
                EdgeEvent ee = new EdgeEvent(ed, input.Symbol);
                foreach (var keyValue in input.Values)
                    ee[keyValue.Key] = keyValue.Value;
                ed.Add(ee);
            }

            // Score fills the score data name on the events in ed; a false result means there is
            // no usable score, so no rank, score or metric-rank cells are written.
            bool selectableScoring = selector.Score(ed, dataManager);
            string scoreDataName = selectableScoring ? selector.ScoreDataName : null;

            //Selection runs on a copy of the scored events.
            EventDateCollection pickEdc = new EventDateCollection();
            EventDate pickEd = new EventDate(asOfDate) { View = pickEdc };
            pickEdc.Add(pickEd);
            foreach (EdgeEvent ee in ed)
            {
                EdgeEvent copy = new EdgeEvent(pickEd, ee.Symbol);
                foreach (string name in ee.GetDataNames())
                {
                    object value;
                    if (ee.TryGetData(name, out value))
                        copy[name] = value;
                }
                pickEd.Add(copy);
            }
            selector.Execute(pickEd, dataManager);

            //Weight per selected symbol; selected symbols without a row become extra rows.
            Dictionary<string, double> weightBySymbol = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            List<(string Symbol, double Weight)> bonusRows = new List<(string, double)>();
            foreach (EdgeEvent ee in pickEd)
            {
                // Every event left in pickEd after Execute counts as selected.
                double weight = ee.GetEventValue("SIM_WEIGHT");
                if (symbolToRow.ContainsKey(ee.Symbol))
                    weightBySymbol[ee.Symbol] = weight;
                else
                    bonusRows.Add((ee.Symbol, weight));
            }

            IRange sheetFillRange = ExcelReportsHelper.GetDataFillRange(worksheet);
            int rankCol = tableColumn(ColRank, sheetFillRange, table);
            int scoreCol = tableColumn(ColScore, sheetFillRange, table);
            int selectedCol = tableColumn(ColSelected, sheetFillRange, table);
            int weightCol = tableColumn(ColWeight, sheetFillRange, table);
            //ER_RANK_1_COL ... ER_RANK_4_COL - one marker per selector sub-selector (1-based).
            //tableColumn returns -1 for any marker a sheet does not define.
            int[] metricRankCols = new int[5];
            // Index 0 is unused so that the index matches the 1-based sub-selector number.
            for (int i = 1; i <= 4; i++)
                metricRankCols[i] = tableColumn($"{ColMetricRankPrefix}{i}_COL", sheetFillRange, table);

            // All rows start unselected so that flags from an earlier fill are cleared; with no
            // selected column this does nothing.
            foreach (DataRow row in table.Rows)
                setCell(row, selectedCol, 0);

            int rank = 0;
            Dictionary<string, int> rankBySymbol = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Ranks are handed out in ed's order after scoring, so the first qualifying event gets
            // rank 1. For example, three scored symbols where the second has no rank value get
            // ranks 1 and 2, and the second row keeps empty rank cells.
            foreach (EdgeEvent ee in ed)
            {
                if (!symbolToRow.TryGetValue(ee.Symbol, out int rowIndex))
                    continue; //bonus rows are handled below
                DataRow row = table.Rows[rowIndex];
                if (selectableScoring
                    && (selector.RequiresRankValues
                        ? hasAnyRankValue(ee)
                        : (scoreDataName != null && !double.IsNaN(ee.GetEventValue(scoreDataName)))))
                {
                    rank++;
                    rankBySymbol[ee.Symbol] = rank;
                    setCell(row, rankCol, rank);
                    setCell(row, scoreCol, scoreDataName != null ? ee.GetEventValue(scoreDataName) : double.NaN);
                    for (int n = 1; n <= 4; n++)
                        setCell(row, metricRankCols[n], ee.GetEventValue(RankByMultipleValues.MetricRankDataName(n)));
                }
                // Selection is independent of ranking, so an unranked symbol may still be flagged
                // and weighted.
                if (weightBySymbol.TryGetValue(ee.Symbol, out double weight))
                {
                    setCell(row, selectedCol, 1);
                    setCell(row, weightCol, weight);
                }
            }

            //Selected symbols without a row of their own are appended.
            int sourceCol = ExcelReportsHelper.ExcelCol2TableCol(
                ExcelReportsHelper.GetWorksheetSymbolColRange(worksheet).Column, sheetFillRange.Column);
            List<DataRow> bonusDataRows = new List<DataRow>();
            foreach (var bonusRow in bonusRows)
            {
                DataRow row = table.NewRow();
                row[sourceCol] = bonusRow.Symbol;
                setCell(row, selectedCol, 1);
                setCell(row, weightCol, bonusRow.Weight);
                table.Rows.Add(row);
                bonusDataRows.Add(row);
            }

            //Sheets without their own sort take the scored order; all other rows trail.
            if (selectableScoring && !sheetHasOwnSort())
            {
                List<object[]> ranked = new List<object[]>();
                HashSet<DataRow> placed = new HashSet<DataRow>();
                foreach (EdgeEvent ee in ed)
                {
                    // The placed set keeps a row that two symbols map to from being added twice.
                    if (symbolToRow.TryGetValue(ee.Symbol, out int rowIndex) && placed.Add(table.Rows[rowIndex]))
                        ranked.Add(table.Rows[rowIndex].ItemArray);
                }
                foreach (DataRow row in table.Rows)
                    if (placed.Add(row))
                        ranked.Add(row.ItemArray);
                table.Rows.Clear();
                foreach (object[] values in ranked)
                    table.Rows.Add(values);
            }

            // The Ranked count is the last rank handed out; the Symbols count is the number of
            // harvested inputs.
            Serilog.Log.Information(
                "Ranked scan '{Sheet}': {Selector} over {Scripts}; {Ranked} ranked of {Symbols} symbols, {Selected} selected{Pad}",
                worksheet.Name, selectorText, string.Join(", ", contributingScripts),
                rank, inputs.Count, weightBySymbol.Count,
                bonusRows.Count > 0 ? $", plus {bonusRows.Count} default-symbol row(s): {string.Join(", ", bonusRows.Select(p => p.Symbol))}" : string.Empty);
        }

        /// <summary>Does a rank-selectable symbol carry any rank value?</summary>
        static bool hasAnyRankValue(EdgeEvent ee)
        {
            foreach (string name in RankValueNames)
                if (!double.IsNaN(ee.GetEventValue(name)))
                    return true;
            return false;
        }

        bool sheetHasOwnSort()
        {
            return ExcelReportsHelper.GetFirstRangeWithNamePrefix(worksheet, "ER_SORT_PRIMARY_COL") != null;
        }

        int tableColumn(string markerName, IRange dataFill, DataTable table)
        {
            IRange marker = ExcelReportsHelper.GetFirstRangeWithNamePrefix(worksheet, markerName);
            if (marker == null)
                return -1;
            int col = ExcelReportsHelper.ExcelCol2TableCol(marker.Column, dataFill.Column);
            // A marker left of the data fill range or past its last column is ignored rather than
            // writing into the wrong column.
            if (col < 0 || col >= table.Columns.Count)
            {
                Serilog.Log.Warning("Ranked scan: {Marker} on '{Sheet}' lies outside ER_DATA and is ignored", markerName, worksheet.Name);
                return -1;
            }
            return col;
        }

        static void setCell(DataRow row, int col, double value)
        {
            // A column of -1 means no marker, so every write to an undefined column is silently
            // skipped.
            if (col < 0)
                return;
            if (double.IsNaN(value))
                row[col] = DBNull.Value;
            else if (row.Table.Columns[col].DataType == typeof(string))
            {
                //String columns get the invariant text of the value.
                row[col] = value.ToString(CultureInfo.InvariantCulture);
            }
            else if (row.Table.Columns[col].DataType == typeof(bool))
                row[col] = value != 0;
            else
                row[col] = value; //DataRow converts to the column's type (int columns included)
        }
    }
}
