/*
 * StrategySettings provides value equality, hashing and cloning through ValueEqualsImpl, which
 * lets a strategy compare its current settings with a saved clone. SymbolClickedEventArgs carries
 * the symbol, dates, prices, exit details and chart layout to a symbol-click handler.
 */
using System;

using JalveVel.Controls;
using JalveVel.Core;
using JalveVel.Edge;
using JalveVel.Edge.Scripting.DataProvider;

namespace JalveVel.Reports
{
    public class StrategySettings : ICloneable
    {
        #region Equatable<StrategySettings>
        public override bool Equals(object obj)
        {
            return ValueEqualsImpl.EqualsImpl(obj, this);
        }

        /// <summary>
        /// Object.Equals returns true when both operands are null and false when only one is;
        /// otherwise it calls the overridden Equals, so these operators accept null operands.
        /// </summary>
        public static bool operator ==(StrategySettings a, StrategySettings b)
        {
            return Object.Equals(a, b);
        }

        public static bool operator !=(StrategySettings a, StrategySettings b)
        {
            return !Object.Equals(a, b);
        }

        public override int GetHashCode()
        {
            return ValueEqualsImpl.GetHashCodeImpl(this);
        }
        #endregion

        /// <summary>
        /// MemberwiseClone makes a shallow field copy, and that copy goes through
        /// CloneCloneableFields before it is returned.
        /// </summary>
        public Object Clone()
        {
            return ValueEqualsImpl.CloneCloneableFields(this.MemberwiseClone());
        }
    }
    
    /// <summary>
    /// Event arguments for the SymbolClicked handler
    /// </summary>
    public class SymbolClickedEventArgs : EventArgs
    {
        public enum SymbolClickedPurpose
        {
            General,
            Measure
        };

        internal SymbolClickedPurpose Purpose;
        internal IDataManager DataManager { get; set; }
        internal IDataProvider DataProvider;
        internal String Symbol;
        internal String Name;

        /// <summary>
        /// The nullable dates, prices and bar counts can stay null when a click has no such data.
        /// </summary>
        internal DateTime? Date;

        internal DateTime? EntryDate;
        internal double? EntryPrice;
        internal DateTime? ExitDate;
        internal double? ExitPrice;
        internal ExitReason ExitReason;
        internal String ExitReasonText;

        internal ChartLayoutSettings ChartLayoutSettings;

        internal int? ChartNumBars;
        internal int? ChartSignalBarNum;

        internal string EventAnnotationText;

        /// <summary>
        /// Because the constructor is internal, only this assembly creates these arguments, and it
        /// fills the fields after construction.
        /// </summary>
        internal SymbolClickedEventArgs()
        {
        }
    }
}
