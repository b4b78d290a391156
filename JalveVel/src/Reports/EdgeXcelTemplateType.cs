/*
 * Names each workbook template kind. No member sets an explicit value, so each takes its position
 * as its number: UserTemplate is 0, EdgeEventsGridViewTemplate is 1, and so on. Inserting or
 * removing a member shifts the number of every member after it, while appending at the end leaves
 * existing numbers unchanged.
 */
namespace JalveVel.Reports
{
    public enum EdgeXcelTemplateType
    {
        /// <summary>
        /// This is used as a 'wildcard' to prompt diifferent templates depending
        /// on application type or license
        /// </summary>
        UserTemplate,
        EdgeEventsGridViewTemplate,
        EdgeEventsListViewTemplate,
        HPETFReportTemplate,
        TradeSimulationTemplate,
        TradeSimulationBatchTemplate,
        MonteCarloBatchTemplate,
        WalkForwardTestTemplate,
        TradeSimulationSpecialTemplate,
        PricePredictorTemplate,
        PctBBucketsTemplate,
        TwoPeriodRSISetups,
        LastBarValues,
        RelativeStrengthTemplate,
        RelativeStrengthV2Template,
        HGSIWarehouseReport,
        HindenburgOmenReport,
        PctChangeTemplate,
        ValueChangeTemplate,
        GroupRotationTemplate,
        RSRankingAndIndexing,
        HGSIWarehouseIndexesTemplate,
        HGSIWarehouseConvertTemplate,
        GroupHistoryAnalysis,
        WebPicksTemplate,
        CorrelationMatrix,
        GIRRanking,
        WatchList,
        ProbabilityOfTouchingTemplate,
        POTBOT,
        POEBOT,
        POTPOEEventMultiSymbolsTemplate,
        POTBOTFromTradeListTemplate,
        POTBOTFromTradeListFolderTemplate,
        WarehouseFieldExtractor,
        ExtractSimulationIndexes,
        GoodBadUgly,
        GoodBadUglyIntraday,
        FreeParking,
        GuppyMMA,
        PerformanceBetweenDates,
        DopplegangerTemplate,
        GoodBadUglyV2,
        ExportToCSV,
        TASCEMA220UpsideBreakout,
        TASCEMA220DownsideBreakout,
        GLEMA210UpsideBreakout,
        TASCCAM,
        NewHighsMultiplePeriods,
        NewLowsMultiplePeriods,
        BTFSTG_RSIPowerZones,
        BTFSTG_Crash,
        PctBMigration,
        PctBBucketsPerSymbol,
        UndercutAndRally,
        ChartStatisticsTemplate,
        OptionsPerformanceTemplate,
        OptionsPerformanceBetweenDatesTemplate,
        MonteCarloAnalysis,
        TradeListTagging,
        TradeListTaggingInPlace,
        MultiFactorAnalysis,
        TradeSimulationReportTemplate,
        EventToMonteCarloResult,
        HGSIWarehouseReturns,
        /// <summary>
        /// As the last of the 66 members it has the highest value, 65, so a member appended after
        /// it would take 66.
        /// </summary>
        HGSIWarehouseDashboard
    }

    
}
