/*
 * Drives the manual "Post-Sim Actions" button against whichever report workbook is active.
 * GetApplicableSteps reads the saved step list and keeps the enabled steps whose catalog gate
 * accepts the workbook. It also produces a status string that CanRun writes to the log. Run
 * executes a single applicable step at once, or opens a context menu at the mouse when there are
 * several. Each execution builds a PostSimulationContext from the workbook itself and hands it to
 * PostSimulationRunner.RunStepManually. The only state kept between calls is the last status
 * string.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using SpreadsheetGear;
using JalveVel.Properties;
using Serilog;
using JalveVel.Core;

namespace JalveVel.Reports.PostSimulation
{
    internal static class PostSimulationManualRun
    {
        /// <summary>
        /// Last status string logged by CanRun, kept so an unchanged status is not logged again on
        /// every call.
        /// </summary>
        private static string lastCanRunReason;

        /// <summary>
        /// True when at least one configured, enabled step applies to the given
        /// report.
        /// </summary>
        public static bool CanRun(IWorkbook activeReport)
        {
            var steps = GetApplicableSteps(activeReport, out var reason);
            // The status is logged only when it differs from the previous call, so repeated calls
            // in the same state produce one log line.
            if (!string.Equals(lastCanRunReason, reason, StringComparison.Ordinal))
            {
                Log.Information("Post-Sim Actions button: {Reason}", reason);
                // The check matches the "none apply to this report" text built in
                // GetApplicableSteps. If that wording changes, this extra detection trace is no
                // longer logged.
                if (reason != null && reason.Contains("none apply"))
                {
                    TradeListSheetReader.IsTradeSimulationReport(activeReport, out var trace);
                    Log.Information("Post-Sim Actions trade-list detection: {Detail}", trace);
                }
                lastCanRunReason = reason;
            }
            // Requires at least one applicable step. GetApplicableSteps already returns an empty
            // list for a null workbook, so the null check is belt and braces.
            return activeReport != null && steps.Count > 0;
        }

        /// <summary>
        /// Run the configured steps that apply to the given report — a single
        /// one straight away, and a chooser menu when several apply.
        /// </summary>
        public static void Run(IWorkbook activeReport, IWin32Window owner)
        {
            if (activeReport == null) return;

            var steps = GetApplicableSteps(activeReport, out _);
            if (steps.Count == 0)
            {
                MessageBox.Show(owner,
                    "No post-simulation actions apply to this report." + Environment.NewLine + Environment.NewLine +
                    "Configure actions under Trade Simulation → Post-Simulation Actions.",
                    "Post-Simulation Actions",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // With exactly one applicable step no menu is shown, and the step runs at once.
            if (steps.Count == 1)
            {
                Execute(steps[0], activeReport, owner);
                return;
            }

            var menu = new ContextMenuStrip();
            foreach (var step in steps)
            {
                var captured = step;
                var item = new ToolStripMenuItem(LabelFor(step));
                item.Click += (s, e) => Execute(captured, activeReport, owner);
                menu.Items.Add(item);
            }
            // Each menu item runs its own step against the same workbook and owner. Nothing runs
            // until the user clicks an item.
            menu.Show(Control.MousePosition);
        }

        private static void Execute(PostSimulationStepConfig cfg, IWorkbook activeReport, IWin32Window owner)
        {
            // Trades are read from the workbook only when it is a trade simulation report,
            // otherwise they are null. Settings is always null here, so a step started from the
            // button must cope with null Settings and possibly null Trades.
            var context = new PostSimulationContext(
                trades: TradeListSheetReader.IsTradeSimulationReport(activeReport)
                    ? TradeListSheetReader.Read(activeReport)
                    : null,
                reportWorkbook: activeReport,
                reportFilename: SafeFullName(activeReport),
                settings: null,
                ownerWindow: owner);
            PostSimulationRunner.RunStepManually(cfg, context);
        }

        private static List<PostSimulationStepConfig> GetApplicableSteps(IWorkbook activeReport, out string reason)
        {
            var result = new List<PostSimulationStepConfig>();
            // Every exit path assigns the out reason, and the list is returned empty on failure
            // rather than null.
            if (activeReport == null)
            {
                reason = "disabled (no active workbook)";
                return result;
            }

            PostSimulationStepConfigList steps;
            try
            {
                // Loading the saved settings can throw, for example when the stored XML does not
                // deserialize. The error is logged and the button is disabled instead of failing.
                steps = JalveVel.Properties.TradeSimulationSettings.Default.PostSimulationSteps;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to load post-simulation step configuration.");
                reason = "disabled (failed to load configuration)";
                return result;
            }

            int configured = steps?.Count ?? 0;
            int enabled = 0;
            if (steps != null)
            {
                foreach (var config in steps)
                {
                    // Null and disabled entries are skipped before counting, so "enabled" counts
                    // only usable entries.
                    if (config == null || !config.Enabled) continue;
                    enabled++;
                    var info = PostSimStepCatalog.Get(config.StepType);
                    // An enabled step whose type is not in the catalog counts as enabled but can
                    // never apply.
                    if (info == null) continue;
                    // A missing gate means the step applies to every workbook.
                    if (info.AppliesToReport == null || info.AppliesToReport(activeReport))
                    {
                        result.Add(config);
                    }
                }
            }

            // Example: 3 configured, 2 enabled and 1 accepted by its gate gives "enabled (1/2
            // applicable)". 3 configured with 0 enabled gives "disabled (3 configured, none
            // enabled)".
            if (configured == 0)
                reason = "disabled (no actions configured)";
            else if (enabled == 0)
                reason = string.Format("disabled ({0} configured, none enabled)", configured);
            else if (result.Count == 0)
                reason = string.Format("disabled ({0} enabled, none apply to this report)", enabled);
            else
                reason = string.Format("enabled ({0}/{1} applicable)", result.Count, enabled);

            return result;
        }

        private static string LabelFor(PostSimulationStepConfig c)
        {
            // Uses the user-given name when it is non-blank, otherwise the catalog display name or
            // the enum name.
            if (!string.IsNullOrWhiteSpace(c.Name)) return c.Name;
            return PostSimStepCatalog.DisplayNameFor(c.StepType);
        }

        private static string SafeFullName(IWorkbook workbook)
        {
            // Any exception while reading FullName yields null, which the context allows for
            // ReportFilename.
            try { return workbook.FullName; } catch { return null; }
        }
    }
}
