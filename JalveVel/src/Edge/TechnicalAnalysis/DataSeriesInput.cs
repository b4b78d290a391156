/*
 * Combines a component choice with an optional fixed symbol. GetDataSeries first resolves the bar
 * series, either the context series or the fixed symbol's series from the current symbol list, and
 * then takes the component from it. Its text form drives BarSeriesComponent.ToString. Equality,
 * hashing and cloning are delegated to ValueEqualsImpl.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using JalveVel.Core;
using JalveVel.Edge.Scripting.DataProvider;

namespace JalveVel.Edge.TechnicalAnalysis
{
	[Serializable()]
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class DataSeriesInput : ICloneable
	{
		/// <summary>
		/// Close is the default, so new instances take closing prices unless changed.
		/// </summary>
		private BarComponent seriesComponent = BarComponent.Close;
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

		public BarComponent SeriesComponent
		{
			get
			{
				return seriesComponent;
			}
			set
			{
				seriesComponent = value;
			}
		}

		public DataSeries GetDataSeries(BarSeries contextSeries)
		{
			BarSeries barSeries = contextSeries;

			if (!string.IsNullOrEmpty(fixedSymbol))
			{
				// The current list is looked up at call time, so the same input can give different
				// data when another list is active.
				DataManagerBase currentDataManager = SymbolListHost.CurrentSymbolList?.Invoke()?.GetDataManager();
				barSeries = currentDataManager?.GetBarSeries(fixedSymbol);
            }

			// The null-conditional returns null instead of throwing when no bar series could be
			// resolved, and callers must handle that.
			return barSeries?.GetComponent(seriesComponent);
		}

		public string GetDataSeriesString()
		{
			StringBuilder sb = new StringBuilder();

			switch (seriesComponent)
			{
				case BarComponent.Open:
					sb.Append("Open");
					break;
				case BarComponent.High:
					sb.Append("High");
					break;
				case BarComponent.Low:
					sb.Append("Low");
					break;
				case BarComponent.Close:
					sb.Append("Close");
					break;
				case BarComponent.Volume:
					sb.Append("Volume");
					break;
			}

			// For example, High with symbol XYZ gives High("XYZ"). Without a symbol, it gives just
			// High.
			if (!string.IsNullOrEmpty(fixedSymbol))
			{
				sb.AppendFormat("(\"{0}\")", fixedSymbol);
			}

			return sb.ToString();
		}

		public override string ToString()
		{
			return this.GetDataSeriesString();
		}

		public override bool Equals(Object obj)
		{
			return ValueEqualsImpl.EqualsImpl(obj, this);
		}

		public static bool operator ==(DataSeriesInput a, DataSeriesInput b)
		{
			return Object.Equals(a, b);
		}
		public static bool operator !=(DataSeriesInput a, DataSeriesInput b)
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
