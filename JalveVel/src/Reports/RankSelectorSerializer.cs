/*
 * Converts an event selector to a one-line text form and back by reflection. Serialize writes the
 * short type name, followed in parentheses by name=value pairs for the public settable properties
 * of simple types. Deserialize splits the text at the first '(' and the last ')' and finds the
 * type by short name through FindSelectorType. It creates an instance with the parameterless
 * constructor and passes the pairs to SetProperties, which splits on unquoted commas and converts
 * each value in ConvertValue. Failures are logged and give null or leave a property at its
 * default, rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using JalveVel.Core;

namespace JalveVel.Reports
{
    /// <summary>
    /// Serializes and deserializes EventSelector objects to/from string representations.
    ///
    /// Format: "EventSelectorType (property1=value1, property2=value2, ...)"
    /// Example: "RankSelector (AscendingValues=False, RankValue=MaxTime)"
    /// </summary>
    internal static class RankSelectorSerializer
    {
        /// <summary>
        /// Serialize an EventSelector to a string representation.
        /// </summary>
        /// <param name="selector">The selector to serialize</param>
        /// <returns>String in format "SelectorType (property1=value1, ...)"</returns>
        public static string Serialize(JalveVel.Edge.EventSelector selector)
        {
            // A null selector gives an empty string, which Deserialize turns back into null.
            if (selector == null)
                return string.Empty;

            string selectorType = selector.GetType().Name;
            var properties = new List<string>();

            // Get all public instance properties
            var propertyInfos = selector.GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (PropertyInfo prop in propertyInfos)
            {
                // Only properties that can be restored through a public setter
                if (!prop.CanWrite || prop.GetSetMethod() == null)
                    continue;

                // Skip complex types that can't be easily serialized to simple strings
                Type propertyType = prop.PropertyType;
                // DateTime passes this filter, but no branch below handles it, so such properties
                // are not written; neither are null values.
                if (!(propertyType == typeof(string) || propertyType.IsPrimitive || propertyType.IsEnum ||
                      propertyType == typeof(decimal) || propertyType == typeof(DateTime)))
                    continue;

                try
                {
                    object value = prop.GetValue(selector);
                    if (value != null)
                    {
                        string valueString = null;

                        if (value is string strValue)
                        {
                            // Empty or whitespace strings are left out; on reading, ConvertValue
                            // would treat them as no value anyway. A string with a comma is
                            // quoted, so Label=a,b is written as Label="a,b".
                            if (!string.IsNullOrWhiteSpace(strValue))
                                valueString = strValue.Contains(',') ? "\"" + strValue + "\"" : strValue;
                        }
                        else if (value is bool boolValue)
                        {
                            // bool.ToString writes True or False, which bool.Parse reads back.
                            valueString = boolValue.ToString();
                        }
                        else if (value is Enum enumValue)
                        {
                            // Enum names are written as they are, and ConvertValue parses them
                            // ignoring case.
                            valueString = enumValue.ToString();
                        }
                        else if (propertyType.IsPrimitive || propertyType == typeof(decimal))
                        {
                            // Numeric values are written culture-invariant
                            valueString = ScriptNumber.Format(value);
                        }

                        if (valueString != null)
                        {
                            // Strings containing a comma are written in double quotes, so they
                            // stay one pair when read back.
                            properties.Add($"{prop.Name}={valueString}");
                        }
                    }
                }
                catch
                {
                    // Skip properties that can't be read for serialization
                }
            }

            // With no property written, only the type name is returned, e.g. "SomeSelector", which
            // Deserialize reads as that type with default settings.
            if (properties.Count > 0)
            {
                return $"{selectorType} ({string.Join(", ", properties)})";
            }

            return selectorType;
        }

        /// <summary>
        /// Deserialize a string into an EventSelector.
        /// </summary>
        /// <param name="selectorString">String in format "SelectorType (property1=value1, ...)"</param>
        /// <returns>EventSelector instance, or null if parsing fails</returns>
        public static JalveVel.Edge.EventSelector Deserialize(string selectorString)
        {
            if (string.IsNullOrWhiteSpace(selectorString))
                return null;

            try
            {
                int openParen = selectorString.IndexOf('(');
                string typeName;
                string propertiesString = string.Empty;

                // A '(' at index 0, or none at all, makes the whole trimmed string the type name.
                if (openParen > 0)
                {
                    typeName = selectorString.Substring(0, openParen).Trim();
                    // Using the last ')' keeps parentheses inside values intact. If ')' is missing
                    // or comes before '(', the property list stays empty and the selector keeps
                    // its defaults.
                    int closeParen = selectorString.LastIndexOf(')');
                    if (closeParen > openParen)
                    {
                        propertiesString = selectorString.Substring(openParen + 1, closeParen - openParen - 1).Trim();
                    }
                }
                else
                {
                    typeName = selectorString.Trim();
                }

                Type selectorType = FindSelectorType(typeName);
                if (selectorType == null)
                {
                    Serilog.Log.Warning("RankSelectorSerializer: Could not find type '" + typeName + "'");
                    return null;
                }

                // Needs a public parameterless constructor; without one, Activator throws and the
                // catch below returns null.
                var selector = (JalveVel.Edge.EventSelector)Activator.CreateInstance(selectorType);

                if (!string.IsNullOrWhiteSpace(propertiesString))
                {
                    SetProperties(selector, propertiesString);
                }

                return selector;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "RankSelectorSerializer: Failed to deserialize selector string: " + selectorString);
                return null; // Return null on failure
            }
        }

        /// <summary>
        /// Find an EventSelector type by its short name, first in the known selector namespaces,
        /// then in all loaded assemblies.
        /// </summary>
        private static Type FindSelectorType(string typeName)
        {
            string[] namespaces = new string[]
            {
                "JalveVel.Edge.Selectors",
                "JalveVel.Edge.Selectors.Browsable",
                "JalveVel.Edge.Selectors.NonBrowsable"
            };

            foreach (string ns in namespaces)
            {
                // Fast path only finds types in the JalveVelPro assembly under these namespaces.
                Type type = Type.GetType(ns + "." + typeName + ", JalveVelPro");
                // An unknown name makes GetType return null, so the loop moves on. The
                // assignability check stops a same-named type that is not a selector from
                // matching.
                if (type != null && typeof(JalveVel.Edge.EventSelector).IsAssignableFrom(type))
                    return type;
            }

            // The fallback scans every loaded assembly and returns the first selector type with
            // that short name, in enumeration order. An exception from GetTypes reaches
            // Deserialize's catch, which returns null.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetTypes()
                    .FirstOrDefault(t => t.Name == typeName && typeof(JalveVel.Edge.EventSelector).IsAssignableFrom(t));
                if (type != null)
                    return type;
            }

            return null;
        }

        /// <summary>
        /// Apply a comma-separated list of "name=value" pairs to the selector.
        /// </summary>
        private static void SetProperties(JalveVel.Edge.EventSelector selector, string propertiesString)
        {
            foreach (string part in SplitPropertyString(propertiesString))
            {
                string pair = part.Trim();
                if (string.IsNullOrWhiteSpace(pair))
                    continue;

                // Splitting at the first '=' lets a value itself contain '='; parts without '='
                // are ignored.
                int equalsIndex = pair.IndexOf('=');
                if (equalsIndex < 0)
                    continue;

                string propertyName  = pair.Substring(0, equalsIndex).Trim();
                string propertyValue = pair.Substring(equalsIndex + 1).Trim();
                SetProperty(selector, propertyName, propertyValue);
            }
        }

        /// <summary>
        /// Split the property list on commas that are not inside double quotes.
        /// </summary>
        private static List<string> SplitPropertyString(string propertiesString)
        {
            var parts = new List<string>();
            int start = 0;
            bool inQuotes = false;

            // Double quotes toggle a flag, so commas inside them do not split. For example,
            // A="x,y", B=2 gives A="x,y" and " B=2". The quotes stay in the part and are stripped
            // later by ConvertValue.
            for (int i = 0; i < propertiesString.Length; i++)
            {
                char ch = propertiesString[i];
                if (ch == '"')
                {
                    inQuotes = !inQuotes;
                }
                else if (ch == ',' && !inQuotes)
                {
                    parts.Add(propertiesString.Substring(start, i - start));
                    start = i + 1;
                }
            }

            // A trailing comma adds no empty last part; empty parts in the middle are skipped by
            // SetProperties.
            if (start < propertiesString.Length)
                parts.Add(propertiesString.Substring(start));

            return parts;
        }

        private static void SetProperty(JalveVel.Edge.EventSelector selector, string propertyName, string propertyValue)
        {
            try
            {
                Type type = selector.GetType();
                PropertyInfo prop = type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
                // Unknown or read-only names are logged and skipped, so the remaining pairs still
                // apply.
                if (prop == null || !prop.CanWrite)
                {
                    Serilog.Log.Warning($"RankSelectorSerializer: Property '{propertyName}' not found or not writable on type '{type.Name}'");
                    return;
                }

                object value = ConvertValue(propertyValue, prop.PropertyType);
                // A null conversion result, from an empty value or a parse failure, leaves the
                // property's current value in place.
                if (value != null)
                {
                    prop.SetValue(selector, value);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, $"RankSelectorSerializer: Failed to set property '{propertyName}' to '{propertyValue}'");
            }
        }

        /// <summary>
        /// Convert a string value to the appropriate type for the target property.
        /// </summary>
        private static object ConvertValue(string value, Type targetType)
        {
            // Remove quotes if present
            value = value.Trim('"', '\'');

            // Outer double or single quotes have been stripped, so "a,b" becomes a,b; a value that
            // is empty after that returns null.
            if (string.IsNullOrWhiteSpace(value))
                return null;

            try
            {
                // Handle nullable types
                Type nullableType = Nullable.GetUnderlyingType(targetType);
                // For a nullable target the underlying type drives parsing, so int? is parsed like
                // int.
                Type actualType = nullableType ?? targetType;

                if (actualType.IsEnum)
                {
                    return Enum.Parse(actualType, value, true); // ignoreCase = true
                }
                else if (actualType == typeof(bool))
                {
                    return bool.Parse(value);
                }
                else if (actualType == typeof(int))
                {
                    // Integers are parsed with the invariant culture, matching the
                    // culture-invariant numbers Serialize writes.
                    return int.Parse(value, CultureInfo.InvariantCulture);
                }
                else if (actualType == typeof(double))
                {
                    return ScriptNumber.ParseDouble(value);
                }
                else if (actualType == typeof(decimal))
                {
                    return ScriptNumber.ParseDecimal(value);
                }
                else if (actualType == typeof(float))
                {
                    return (float)ScriptNumber.ParseDouble(value);
                }
                else if (actualType == typeof(long))
                {
                    return long.Parse(value, CultureInfo.InvariantCulture);
                }
                else if (actualType == typeof(DateTime))
                {
                    // DateTime.Parse here uses the current culture.
                    return DateTime.Parse(value);
                }
                else if (actualType == typeof(string))
                {
                    return value;
                }
                else
                {
                    // Any other type falls back to Convert.ChangeType; every failure in this
                    // method is logged and returns null.
                    return Convert.ChangeType(value, actualType);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, $"RankSelectorSerializer: Failed to convert value '{value}' to type '{targetType.Name}'");
                return null;
            }
        }
    }
}
