/*
 * Validates a value for an optional parameter of a SeriesFunction against limits in
 * TALibConfiguration.xml, which it reloads from the working directory on every call. Objects that
 * are not SeriesFunction subclasses, parameter names ending in MAType, and parameters with no
 * matching entry all pass. Otherwise the value must lie between Min and Max inclusive; when it
 * does not, the method returns false and describes the limits and default in info.
 */
using System;
using System.Xml;
using JalveVel.Core;

namespace JalveVel.Edge.TechnicalAnalysis
{
	internal class ParameterValidator
	{
		internal ParameterValidator()
		{
		}

		/// <summary>
		/// Checks TALibConfiguration.xml for parameter restrictions on the function
		/// </summary>
		public static bool ValidateParam( object functionObject, string paramName, object Value, out string info )
		{
			bool isValid = true;
			info = string.Empty;

			// MovimgAverageType is an optInType -- don't validate it (ok to remove once this is fixed in TA-Lib itself)
			if ( functionObject.GetType().IsSubclassOf( typeof( SeriesFunction ) ) && !paramName.EndsWith( "MAType" ) )
			{
				XmlDocument doc = new XmlDocument();
				doc.Load( @".\TALibConfiguration.xml" );

				// The Alias matched in the XML is the function's Name property read by reflection.
				// The parameter entry is looked up as optIn followed by
				// StringUtilities.UpperInitial of paramName.
				string name = ( string ) functionObject.GetType().GetProperty("Name").GetValue( functionObject, null );
				string optIn = string.Format( "optIn{0}", StringUtilities.UpperInitial( paramName ) );
				string configPath = string.Format( "/TaLibConfiguration/Functions/Function[@Alias='{0}']/OptionalParameters/Parameter[@Name='{1}']", name, optIn );

				XmlNode functionNode = doc.SelectSingleNode( configPath );

				if ( functionNode != null )
				{
					string minString = functionNode.Attributes["Min"].Value;
					string maxString = functionNode.Attributes["Max"].Value;

					double min = double.NaN;
					double max = double.NaN;

					// If Min, Max or the value cannot be parsed as a number, the value is marked
					// invalid; when parsing fails before min or max is set, info shows NaN for
					// them.
					try 
					{
						min = Convert.ToDouble( minString );
						max = Convert.ToDouble( maxString );

						double compare = Convert.ToDouble( Value ); 
						if ( compare < min || compare > max )
						{
							isValid = false;
							string defaultString = functionNode.Attributes["Default"].Value;
							info = string.Format( "Min: {0}, Max: {1}, Default: {2}", min, max, defaultString );
						}
					}
					catch ( System.FormatException )
					{
						isValid = false;
						string defaultString = functionNode.Attributes["Default"].Value;
						info = string.Format( "Min: {0}, Max: {1}, Default: {2}", min, max, defaultString );
					}
				}
			}

		return isValid;
		}
	}
}
