/*
 * Selects one component of a bar series (open, high, low, close or volume) and returns it as a
 * DataSeries. Its text form is just the component's name. Equality, hashing and cloning are
 * delegated to ValueEqualsImpl, and the operators route through Object.Equals.
 */
using System;
using System.ComponentModel;
using JalveVel.Core;

namespace JalveVel.Edge.TechnicalAnalysis
{
	[Serializable()]
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class ComponentInput : ICloneable
	{
		private BarComponent seriesComponent;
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

		/// <summary>
		/// There is no null check here, so a null barSeries throws NullReferenceException.
		/// </summary>
		public DataSeries GetDataSeries(BarSeries barSeries)
		{
			return barSeries.GetComponent(seriesComponent);
		}

		public string GetComponentString()
		{
			string strReturn = string.Empty;

			// A BarComponent value outside these five cases leaves the string empty, so ToString
			// also returns an empty string.
			switch (seriesComponent)
			{
				case BarComponent.Open:
					strReturn = "Open";
					break;
				case BarComponent.High:
					strReturn = "High";
					break;
				case BarComponent.Low:
					strReturn = "Low";
					break;
				case BarComponent.Close:
					strReturn = "Close";
					break;
				case BarComponent.Volume:
					strReturn = "Volume";
					break;
			}

			return strReturn;
		}

		public override string ToString()
		{
			return this.GetComponentString();
		}

		public override bool Equals(Object obj)
		{
			return ValueEqualsImpl.EqualsImpl(obj, this);
		}

		public static bool operator ==(ComponentInput a, ComponentInput b)
		{
			return Object.Equals(a, b);
		}
		public static bool operator !=(ComponentInput a, ComponentInput b)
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
