using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using JalveVel.BarChartCore;
using JalveVel.Core;
using JalveVel.Edge;
using JalveVel.Edge.Scripting;
using JalveVel.Web.Services;
using System.Collections.Concurrent;

namespace JalveVel.Edge
{
    /// <summary>
    /// Lightweight item descriptor returned to the new Vue.js previewer for populating
    /// the grouped-by-category code library dropdown.
    /// </summary>
    public sealed class DesignerCodeLibraryItem
    {
        /// <summary>
        /// These public members are excluded so their names survive for the previewer that reads
        /// them by name.
        /// </summary>
        [Obfuscation(Exclude = true)]
        public string Name { get; set; }

        [Obfuscation(Exclude = true)]
        public string DisplayName { get; set; }

        [Obfuscation(Exclude = true)]
        public string DisplayCategory { get; set; }

        [Obfuscation(Exclude = true)]
        public string DisplayCategoryDescription { get; set; }

        [Obfuscation(Exclude = true)]
        public int DisplayCategorySortOrder { get; set; }

        [Obfuscation(Exclude = true)]
        public string Description { get; set; }

        [Obfuscation(Exclude = true)]
        public DesignerCodeCategory Category { get; set; }

        [Obfuscation(Exclude = true)]
        public bool IsCodeEditable { get; set; }

        /// <summary>
        /// Internal members are not needed by the previewer and may be renamed.
        /// </summary>
        [Obfuscation(Exclude = false)]
        internal Type CreateType { get; set; }

        [Obfuscation(Exclude = false)]
        internal System.Drawing.Image Icon { get; set; }

        internal bool IsSeriesSelector
        {
            get
            {
                // Every category except RankSelector counted here runs per series; a category
                // added to the enum is neither kind until listed.
                return Category == DesignerCodeCategory.CandleFunction ||
                       Category == DesignerCodeCategory.ChartScript ||
                       Category == DesignerCodeCategory.CustomIndicator ||
                       Category == DesignerCodeCategory.SeriesFunction;
            }
        }

        internal bool IsEventSelector
        {
            get { return Category == DesignerCodeCategory.RankSelector; }
        }

        /// <summary>
        /// True if the compiled selector emits entry events — declared by
        /// <see cref="JalveVel.Edge.ScriptEventsAttribute.HasEntryEvents"/>. Applies to both
        /// rank and candle selectors.
        /// </summary>
        internal bool HasEntryEvents { get; set; }

        /// <summary>
        /// True if the compiled selector emits exit events — declared by
        /// <see cref="JalveVel.Edge.ScriptEventsAttribute.HasExitEvents"/>. Applies to rank
        /// and candle selectors.
        /// </summary>
        internal bool HasExitEvents { get; set; }

        /// <summary>
        /// Absolute path of the .cs file in the User_Selectors folder backing this entry,
        /// or empty for built-in entries. Used by the Designer's Favorites feature.
        /// </summary>
        [Obfuscation(Exclude = true)]
        public string SourceFilename { get; set; }

        /// <summary>
        /// Top-level user grouping the library item came from (populated by
        /// <c>CodeLibManager.LibraryItems</c>'s reader). Useful for the Designer's
        /// "by user group" picker once that UI lands.
        /// </summary>
        [Obfuscation(Exclude = true)]
        public string ScriptGroup { get; set; }

        /// <summary>
        /// True when the user has marked this selector as a Favorite. Drives the
        /// `Favorites` pseudo-category at the top of the Designer picker. Default false.
        /// Persistence is keyed by <see cref="SourceFilename"/> through the
        /// <c>ScriptFavoritesStore</c> so the flag survives across runs and across
        /// library rebuilds.
        /// </summary>
        [Obfuscation(Exclude = true)]
        public bool IsFavorite { get; set; }
    }

    /// <summary>
    /// Abstract class that all configurations should inherit. This class abstracts any
    /// configuration that our product can be in, for instance - Simulation Selector
    /// configuration, and also a Report Writer configuration - to write results of 
    /// simulation runs to a file.
    /// </summary>
    [Serializable]
    public class ConfigurationDefinition : ICloneable, IDisposable
    {
        private string displayName;

        /// <summary>
        /// A short name for this configuration.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The name to display in UI lists, config selectors, etc. Defaults to Name when unset;
        /// overlays on built-in strategies may set a translatable or marketing-oriented label.
        /// </summary>
        public string DisplayName
        {
            get
            {
                // An empty or null display name falls back to Name.
                var result = Name;
                if (!String.IsNullOrEmpty(displayName))
                    result = displayName;
                return result;
            }
            set
            {
                displayName = value;
            }
        }

        /// <summary>
        /// Description of what this configuration is for.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// When true, this strategy should be treated as the default the UI picks (first in group
        /// by date). Overlays may set this for a single strategy to establish an onboarding default.
        /// </summary>
        public bool IsDefault { get; set; }

        /// <summary>
        /// Test/dev-only entry. Hidden from the user-facing selector settings pickers
        /// (stock simulator, backtest simulator, baskets, graph window) but still shipped
        /// to users — visible to anyone who enables the dev-tools toggle. Use for rare
        /// internal test selectors like TEST00#C1_2026040001 that exercise edge cases on
        /// real data without confusing end users.
        /// </summary>
        public bool IsTest { get; set; }

        /// <summary>
        /// Whether this configuration is configurable, if false, the configurator cannot be shown.
        /// Defaults to true.
        /// </summary>
        public virtual Boolean IsConfigurable()
        {
            return true;
        }

        /// <summary>
        /// Whether this configuration is selectable for the current strategy/selector being
        /// evaluated. Implementations should evaluate any preconditions against the current
        /// SelectorSettings.SelectorSetting. If this method returns false, the cause should
        /// be communicated through the NotSelectableMessage string property.
        /// </summary>
        public virtual Boolean IsSelectable()
        {
            return true;
        }

        /// <summary>
        /// The reason why the <see cref="IsSelectable"/> function returns false.
        /// </summary>
        public virtual String NotSelectableMessage
        {
            get
            {
                return "Configuration Not Selectable";
            }
        }

        /// <summary>
        /// Provides a cloned copy of this configuration.
        /// </summary>
        /// <returns>A copy of this configuration.</returns>
        public virtual object Clone()
        {
            // Shallow copy: reference-typed members are shared between original and clone.
            return this.MemberwiseClone();
        }

        /// <summary>
        /// Clean up this object.
        /// </summary>
        /// <param name="disposing">Whether resources are being disposed.</param>
        public virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Clean up this object.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // No finalizer is declared here; this keeps derived classes that add one from running
            // it twice.
            GC.SuppressFinalize(this);
        }
    }

}
