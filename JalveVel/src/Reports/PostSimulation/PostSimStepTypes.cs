/*
 * Registers each post-simulation step type with a display name, a factory that builds the step
 * from its saved configuration, and a predicate that decides whether the step fits a given
 * workbook. The runner and the manual-run code look types up here by PostSimStepType. They use the
 * entry to create steps, to label them and to filter them against the open report. A type with no
 * catalog entry cannot be created, and it is shown by its enum name.
 */
using System;
using System.Xml.Serialization;
using JalveVel.Core;
using JalveVel.Properties;
using Serilog;
using SpreadsheetGear;

namespace JalveVel.Reports.PostSimulation
{
    internal sealed class PostSimStepTypeInfo
    {
        public PostSimStepType Type { get; }

        public string DisplayName { get; }

        public Func<PostSimulationStepConfig, IPostSimulationStep> Factory { get; }

        /// <summary>Report gate: whether the step applies to a given workbook.</summary>
        public Func<IWorkbook, bool> AppliesToReport { get; }

        public PostSimStepTypeInfo(
            PostSimStepType type,
            string displayName,
            Func<PostSimulationStepConfig, IPostSimulationStep> factory,
            Func<IWorkbook, bool> appliesToReport)
        {
            Type = type;
            DisplayName = displayName;
            Factory = factory;
            AppliesToReport = appliesToReport;
        }
    }

    /// <summary>
    /// The catalog holds exactly one entry, the trade-list step. Its gate accepts only workbooks
    /// that TradeListSheetReader recognises as trade simulation reports.
    /// </summary>
    internal static class PostSimStepCatalog
    {
        /// <summary>
        /// Every post-simulation step type.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<PostSimStepTypeInfo> All =
            new System.Collections.Generic.List<PostSimStepTypeInfo>
            {
                new PostSimStepTypeInfo(
                    PostSimStepType.WriteTradeListToWorkbook,
                    "Add Trade List to Workbook",
                    cfg => new WriteTradeListToWorkbookStep(cfg),
                    wb => TradeListSheetReader.IsTradeSimulationReport(wb)),
            };

        /// <summary>
        /// Linear search over All that returns the first entry whose Type matches. It returns null
        /// when no entry matches, and callers treat that as an unknown step type.
        /// </summary>
        public static PostSimStepTypeInfo Get(PostSimStepType type)
        {
            foreach (var info in All)
            {
                if (info.Type == type) return info;
            }
            return null;
        }

        /// <summary>Instantiate a configured step; null if the type is unknown.</summary>
        public static IPostSimulationStep Create(PostSimulationStepConfig config)
        {
            // A null config and an unregistered type both yield null, so callers only need one
            // null check. Only the unknown-type case writes a warning to the log.
            if (config == null) return null;
            var info = Get(config.StepType);
            if (info == null)
            {
                Log.Warning("Unknown post-simulation step type: {Type}", config.StepType);
                return null;
            }
            return info.Factory(config);
        }

        public static string DisplayNameFor(PostSimStepType type)
        {
            // Falls back to the enum name when the type has no catalog entry, so a label is never
            // null.
            return Get(type)?.DisplayName ?? type.ToString();
        }
    }
}
