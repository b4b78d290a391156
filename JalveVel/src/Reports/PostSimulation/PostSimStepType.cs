/*
 * Post-simulation step kinds; only writing the trade list to a workbook exists.
 */
namespace JalveVel.Reports.PostSimulation
{
    public enum PostSimStepType
    {
        WriteTradeListToWorkbook 
    }
}
