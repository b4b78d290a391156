/*
 * Executes configured post-simulation steps and reports their outcome to the log and, on failure,
 * to the user. Run is the automatic path after a simulation builds its report. It walks the saved
 * steps in list order, skips disabled ones and asks ShouldRunAfterSimulation whether each step's
 * trigger allows it, which may show a Yes/No prompt. RunStepManually is the button path for one
 * step and ignores the trigger. Both paths create the step through PostSimStepCatalog and funnel
 * execution into ExecuteAndReport, which turns results and exceptions into log entries and message
 * boxes.
 */
using System;
using System.Windows.Forms;
using JalveVel.Properties;
using Serilog;

namespace JalveVel.Reports.PostSimulation
{
    internal static class PostSimulationRunner
    {
        /// <summary>
        /// Run all enabled post-simulation steps after a simulation report is
        /// built: automatic steps run, prompt steps ask first, manual steps
        /// are not run here.
        /// </summary>
        public static void Run(PostSimulationContext context)
        {
            PostSimulationStepConfigList steps;
            try
            {
                // A failure to load the configuration aborts the whole run, so no steps execute
                // and only an error is logged.
                steps = JalveVel.Properties.TradeSimulationSettings.Default.PostSimulationSteps;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to load post-simulation step configuration.");
                return;
            }

            int configured = steps?.Count ?? 0;
            Log.Information("Post-simulation: {Count} configured step(s).", configured);
            if (configured == 0) return;

            // Steps run one at a time in configuration order. A prompt step's question appears
            // only after the steps before it have finished.
            foreach (var config in steps)
            {
                if (config == null) continue;
                string name = StepName(config);
                if (!config.Enabled)
                {
                    Log.Information("Post-simulation step '{Name}' skipped (disabled).", name);
                    continue;
                }
                // Disabled entries are skipped before the trigger is checked, so a disabled prompt
                // step never asks the user.
                if (!ShouldRunAfterSimulation(config, context))
                {
                    Log.Information("Post-simulation step '{Name}' not run after simulation (trigger {Trigger}).",
                        name, config.Trigger);
                    continue;
                }

                var step = PostSimStepCatalog.Create(config);
                // Unknown step types are skipped here without a dialog. The catalog has already
                // logged a warning for them.
                if (step == null) continue;

                ExecuteAndReport(name, step, context);
            }
        }

        /// <summary>Manual "Post-Sim Actions" button execution of one configured step.</summary>
        public static void RunStepManually(PostSimulationStepConfig config, PostSimulationContext context)
        {
            // The trigger and Enabled are not checked here, so any configured step the caller
            // passes can be run by hand.
            if (config == null) return;
            string name = StepName(config);
            var step = PostSimStepCatalog.Create(config);
            // Unlike the automatic path, the manual path tells the user when the step type is
            // unknown.
            if (step == null)
            {
                MessageBox.Show(context?.OwnerWindow,
                    "This post-simulation action type is not available.",
                    "Post-Simulation Action - " + name,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
            ExecuteAndReport(name, step, context);
        }

        /// <summary>
        /// Every exception from the step is caught here. A failing step therefore shows an error
        /// box and does not stop the later steps in Run's loop.
        /// </summary>
        private static void ExecuteAndReport(string name, IPostSimulationStep step, PostSimulationContext context)
        {
            try
            {
                var result = step.Execute(context);
                // A null result means the step has nothing to report, so neither a log entry nor a
                // dialog is produced.
                if (result == null) return; // nothing to report
                // Success is only logged. Only an unsuccessful result or an exception interrupts
                // the user with a message box.
                if (result.Success)
                {
                    Log.Information("Post-simulation step '{Name}' completed: {File}", name, result.ReportFilename);
                }
                else
                {
                    Log.Warning("Post-simulation step '{Name}' did not complete: {Message}", name, result.Message);
                    MessageBox.Show(context?.OwnerWindow,
                        result.Message,
                        "Post-Simulation Action - " + name,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Post-simulation step '{Name}' failed.", name);
                MessageBox.Show(context?.OwnerWindow,
                    "The post-simulation action '" + name + "' failed:" + Environment.NewLine + Environment.NewLine + ex.Message,
                    "Post-Simulation Action - " + name,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Same naming rule as the manual-run menu labels: the user-given name first, then the
        /// catalog display name, then the enum name.
        /// </summary>
        private static string StepName(PostSimulationStepConfig config)
        {
            if (!string.IsNullOrWhiteSpace(config.Name)) return config.Name;
            return PostSimStepCatalog.DisplayNameFor(config.StepType);
        }

        private static bool ShouldRunAfterSimulation(PostSimulationStepConfig config, PostSimulationContext context)
        {
            // Automatic runs without asking and Manual never runs here. Prompt, and any trigger
            // value not listed, asks the user first.
            switch (config.Trigger)
            {
                case PostSimTrigger.Automatic:
                    return true;
                case PostSimTrigger.Manual:
                    return false;
                case PostSimTrigger.Prompt:
                default:
                    string name = StepName(config);
                    // context.OwnerWindow is read directly, so this prompt path needs a non-null
                    // context.
                    var answer = MessageBox.Show(context.OwnerWindow,
                        string.Format("Update '{0}' with the latest trade list?", name),
                        "Post-Simulation Action",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question);
                    return answer == DialogResult.Yes;
            }
        }
    }
}
