/*
 * An abstract base for candle functions that implements ICustomTypeDescriptor, so that a property
 * grid sees a narrowed view of the object. Every member forwards to TypeDescriptor for the runtime
 * type, except that the attribute-filtered GetProperties keeps only Penetration and SeriesInput.
 * The parameterless GetProperties returns every property.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using JalveVel.Edge.Scripting.DataProvider;

namespace JalveVel.Edge.TechnicalAnalysis
{
	[Browsable(false)]
	/// <summary>
	/// Filters out all properties except Penetration and SeriesInput from the UI.
	/// </summary>
	public abstract class CandleFunction : SeriesFunction, ICustomTypeDescriptor
	{
		public CandleFunction()
		{

		}

		#region Implementation of ICustomTypeDescriptor

		public AttributeCollection GetAttributes()
		{
			return TypeDescriptor.GetAttributes(this.GetType());
		}

		public string GetClassName()
		{
			return TypeDescriptor.GetClassName(this.GetType());
		}

		public string GetComponentName()
		{
			return TypeDescriptor.GetComponentName(this.GetType());
		}

		public TypeConverter GetConverter()
		{
			return TypeDescriptor.GetConverter(this.GetType());
		}

		public EventDescriptor GetDefaultEvent()
		{
			return TypeDescriptor.GetDefaultEvent(this.GetType());
		}

		public PropertyDescriptor GetDefaultProperty()
		{
			return TypeDescriptor.GetDefaultProperty(this.GetType());
		}

		public object GetEditor(Type editorBaseType)
		{
			return TypeDescriptor.GetEditor(this.GetType(), editorBaseType);
		}

		public EventDescriptorCollection GetEvents(Attribute[] attributes)
		{
			return TypeDescriptor.GetEvents(this.GetType(), attributes);
		}

		public EventDescriptorCollection GetEvents()
		{
			return TypeDescriptor.GetEvents(this.GetType());
		}

		/// <summary>
		/// The descriptors come from the concrete subclass type, so subclass properties are
		/// included before filtering. A subclass without Penetration exposes only SeriesInput.
		/// </summary>
		public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
		{
			PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(this.GetType(), attributes);
			List<PropertyDescriptor> retained = new List<PropertyDescriptor>();
			foreach (PropertyDescriptor pd in properties)
			{
				bool match = false;
				switch (pd.Name)
				{
					case "Penetration":
						match = true;
						break;
					case "SeriesInput":
						match = true;
						break;
				}
				// Names are compared exactly and case-sensitively by the switch. A property named,
				// for example, penetration is dropped.
				if (match)
				{
					retained.Add(pd);
				}
			}
			return new PropertyDescriptorCollection(retained.ToArray());
		}

		public PropertyDescriptorCollection GetProperties()
		{
			return TypeDescriptor.GetProperties(this.GetType());
		}

		/// <summary>
		/// Returning this makes the retained descriptors read and write values on this instance.
		/// </summary>
		public Object GetPropertyOwner(PropertyDescriptor pd)
		{
			return this;
		}

		#endregion
	}
}
