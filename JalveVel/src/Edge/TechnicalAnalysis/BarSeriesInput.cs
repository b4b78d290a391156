/*
 * Chooses the bar series a calculation runs on. It is the context series as passed in, or, when
 * FixedSymbol is set, that symbol's series from the data manager of the host's current symbol
 * list. Equals, GetHashCode and Clone go through ValueEqualsImpl. The == and != operators call
 * Object.Equals, which checks references and nulls and then uses that override.
 */
using System;
using System.ComponentModel;
using JalveVel.Core;
using JalveVel.Edge.Scripting.DataProvider;

namespace JalveVel.Edge.TechnicalAnalysis
{
	[Serializable()]
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class BarSeriesInput : ICloneable
	{
		private string fixedSymbol;

		public string FixedSymbol
		{
			get
			{
				return fixedSymbol;
			}
			set
			{
				fixedSymbol = value;
			}
		}

		public BarSeries GetBarSeries(BarSeries contextSeries)
		{
			BarSeries barSeries = contextSeries;

			// With a fixed symbol, the context series is discarded. The result is null if the host
			// has no current-list delegate, the list is null, it has no data manager, or the
			// manager returns null.
			if (!string.IsNullOrEmpty(fixedSymbol))
            {
				DataManagerBase currentDataManager = SymbolListHost.CurrentSymbolList?.Invoke()?.GetDataManager();
				barSeries = currentDataManager?.GetBarSeries(fixedSymbol);
			}

			return barSeries;
		}

		public string GetBarSeriesString()
		{
			string strReturn = string.Empty;

			if (!string.IsNullOrEmpty(fixedSymbol))
			{
				// For example, XYZ becomes "XYZ" in quotes. An unset symbol gives an empty string.
				strReturn = string.Format("\"{0}\"", fixedSymbol);
			}

			return strReturn;
		}

		public override string ToString()
		{
			string returnstring;

			if (string.IsNullOrEmpty(FixedSymbol))
			{
				returnstring = "[context series]";
			}
			else
			{
				returnstring = FixedSymbol;
			}

			return returnstring;
		}
		public override bool Equals(Object obj)
		{
			return ValueEqualsImpl.EqualsImpl(obj, this);
		}

		public static bool operator ==(BarSeriesInput a, BarSeriesInput b)
		{
			return Object.Equals(a, b);
		}
		public static bool operator !=(BarSeriesInput a, BarSeriesInput b)
		{
			return !Object.Equals(a, b);
		}

		public override int GetHashCode()
		{
			return ValueEqualsImpl.GetHashCodeImpl(this);
		}

		public object Clone()
		{
			return ValueEqualsImpl.CloneCloneableFields(MemberwiseClone());
		}
	}
}
