/*
 * Gives report code typed properties for the named cells of a simulation summary worksheet, so
 * results are read and written without repeating name strings. Each getter resolves its workbook
 * name on every access and caches nothing, so a name added or redefined after construction is
 * picked up. The ER_FIELD_ and COL_ getters dereference the name directly and expect it to be
 * defined. The three buy-and-hold getters go through TryGetRange and can return null, so callers
 * must check before writing; TryGetWorksheetRange hands any other name to ExcelReportsHelper.
 */
using SpreadsheetGear;
using JalveVel.Reports;

namespace JalveVel.Reports {
    class TSSummaryWrapper {
        private IWorksheet worksheet;

        public IWorksheet Worksheet { get => worksheet; }

        // Access specific sheet with wrapper functions
        public TSSummaryWrapper(IWorksheet worksheet) {
            this.worksheet = worksheet;
        }

        public bool TryGetWorksheetRange(string rangeName, out IRange range) {
            // Covers names that have no dedicated property here by delegating to the shared helper
            // with this wrapper's worksheet.
            return ExcelReportsHelper.TryGetWorksheetRange(worksheet, rangeName, out range);
        }

        //-- public read/write access to sheet output ranges
        public IRange MaxOpenPositionsRange { get => worksheet.Names["ER_FIELD_OPENPOSITIONS_MAX"].RefersToRange; }
        public IRange EquityMinRange { get => worksheet.Names["ER_FIELD_EQUITY_MIN"].RefersToRange; }
        public IRange EquityMaxRange { get => worksheet.Names["ER_FIELD_EQUITY_MAX"].RefersToRange; }
        public IRange EquityStartRange { get => worksheet.Names["ER_FIELD_EQUITY_START"].RefersToRange; }
        public IRange EquityEndRange { get => worksheet.Names["ER_FIELD_EQUITY_END"].RefersToRange; }
        /// <summary>
        /// Resolves the same name as CommissionRate, just as CommissionTotalRange and
        /// CommissionTotal share one name, so both properties in each pair address the same cell.
        /// </summary>
        public IRange CommissionPerSideRange { get => worksheet.Names["ER_FIELD_COMMISSION_RATE"].RefersToRange; }
        public IRange CommissionTotalRange { get => worksheet.Names["ER_FIELD_COMMISSION_TOTAL"].RefersToRange; }
        public IRange InvestmentPeriodRange { get => worksheet.Names["ER_FIELD_INVESTMENTPERIOD"].RefersToRange; }
        public IRange TradeCountAll { get => worksheet.Names["ER_FIELD_TRADECOUNT_ALL"].RefersToRange; }
        public IRange TradePctAll { get => worksheet.Names["ER_FIELD_TRADEPCT_ALL"].RefersToRange; }
        public IRange TradePctWin { get => worksheet.Names["ER_FIELD_TRADEPCT_WIN"].RefersToRange; }
        public IRange AvgProfitAll { get => worksheet.Names["ER_FIELD_AVGPROFIT_ALL"].RefersToRange; }
        public IRange AvgProfitPctAll { get => worksheet.Names["ER_FIELD_AVGPROFITPCT_ALL"].RefersToRange; }
        public IRange TradeLengthAvg { get => worksheet.Names["ER_FIELD_TRADELENGTH_AVG"].RefersToRange; }
        public IRange NetProfit { get => worksheet.Names["ER_FIELD_NETPROFIT"].RefersToRange; }
        public IRange NetProfitPct { get => worksheet.Names["ER_FIELD_NETPROFIT_PCT"].RefersToRange; }
        public IRange ConsecutiveWinMax { get => worksheet.Names["ER_FIELD_CONSECUTIVEWIN_MAX"].RefersToRange; }
        public IRange ConsecutiveLossMax { get => worksheet.Names["ER_FIELD_CONSECUTIVELOSS_MAX"].RefersToRange; }
        public IRange CommissionRate { get => worksheet.Names["ER_FIELD_COMMISSION_RATE"].RefersToRange; }
        public IRange CommissionTotal { get => worksheet.Names["ER_FIELD_COMMISSION_TOTAL"].RefersToRange; }
        public IRange PayoffRatio { get => worksheet.Names["ER_FIELD_PAYOFFRATIO"].RefersToRange; }
        public IRange ExpectationPct { get => worksheet.Names["ER_FIELD_EXPECTATION_PCT"].RefersToRange; }
        public IRange ExpectationDollars { get => worksheet.Names["ER_FIELD_EXPECTATION_DOLLARS"].RefersToRange; }
        public IRange ARR { get => worksheet.Names["ER_FIELD_ARR"].RefersToRange; }
        public IRange CAGR { get => worksheet.Names["ER_FIELD_CAGR"].RefersToRange; }
        public IRange ProfitFactor { get => worksheet.Names["ER_FIELD_PROFITFACTOR"].RefersToRange; }
        public IRange PRR { get => worksheet.Names["ER_FIELD_PRR"].RefersToRange; }
        public IRange MPD { get => worksheet.Names["ER_FIELD_MPD"].RefersToRange; }
        public IRange SharpeRatio { get => worksheet.Names["ER_FIELD_SHARPE_RATIO"].RefersToRange; }
        /// <summary>
        /// The MFEP and MAEP statistics use AVG_COL_, MIN_COL_ and MAX_COL_ names rather than the
        /// ER_FIELD_ prefix.
        /// </summary>
        public IRange MFEPAverage { get => worksheet.Names["AVG_COL_MFEP"].RefersToRange; }
        public IRange MFEPMin { get => worksheet.Names["MIN_COL_MFEP"].RefersToRange; }
        public IRange MFEPMax { get => worksheet.Names["MAX_COL_MFEP"].RefersToRange; }
        public IRange MAEPAverage { get => worksheet.Names["AVG_COL_MAEP"].RefersToRange; }
        public IRange MAEPMin { get => worksheet.Names["MIN_COL_MAEP"].RefersToRange; }
        public IRange MAEPMax { get => worksheet.Names["MAX_COL_MAEP"].RefersToRange; }

        /// <summary>
        /// Unlike the getters above, these three may return null when the template lacks the name.
        /// </summary>
        public IRange BuyHoldSymbol { get => TryGetRange("ER_FIELD_BUYHOLD_SYMBOL"); }
        public IRange BuyHoldNetProfit { get => TryGetRange("ER_FIELD_BUYHOLD_NETPROFIT"); }
        public IRange BuyHoldNetProfitPct { get => TryGetRange("ER_FIELD_BUYHOLD_NETPROFIT_PCT"); }

        /// <summary>
        /// Safely resolves an optional summary named range. Returns null when the
        /// workbook template doesn't include that name.
        /// </summary>
        private IRange TryGetRange(string rangeName) {
            // The ?. covers a name that is not defined, and the catch turns any exception while
            // resolving it into null, so a failed lookup reaches the caller only as null.
            try { return worksheet.Names[rangeName]?.RefersToRange; }
            catch { return null; }
        }
    }
}
