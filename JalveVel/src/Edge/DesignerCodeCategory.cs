/*
 * Lists the designer code categories; the last two members are aliases that share values with
 * earlier ones.
 */
namespace JalveVel.Edge
{
    public enum DesignerCodeCategory
    {
        SecuritySelector,
        RankSelector,
        SeriesFunction,
        CandleFunction,
        ChartScript,
        CustomIndicator,
        /// <summary>
        /// OtherEntitySelector equals SecuritySelector (0) and TriggerEventSelector equals
        /// RankSelector (1), so converting those values back to text gives just one of the two
        /// names.
        /// </summary>
        OtherEntitySelector = SecuritySelector,
        TriggerEventSelector = RankSelector
    }
}
