/*
 * Immutable outcome of a step, built only through the Ok and Failed factories. Callers treat
 * Success as the switch between logging the file and showing Message to the user.
 */
namespace JalveVel.Reports.PostSimulation
{
    /// <summary>Outcome of one post-simulation step.</summary>
    internal sealed class PostSimulationStepResult
    {
        public bool Success { get; private set; }

        public string Message { get; private set; }

        public string ReportFilename { get; private set; }

        public static PostSimulationStepResult Ok(string reportFilename, string message)
        {
            return new PostSimulationStepResult
            {
                Success = true,
                ReportFilename = reportFilename,
                Message = message
            };
        }

        /// <summary>
        /// ReportFilename is left null on failure. Only Message is filled in for the user-facing
        /// dialog.
        /// </summary>
        public static PostSimulationStepResult Failed(string message)
        {
            return new PostSimulationStepResult
            {
                Success = false,
                Message = message
            };
        }
    }
}
