/*
 * Formula parameter types whose XmlEnum attributes make XML serialization read and write the
 * lowercase names double, string, symbol and indicator instead of the member names.
 */
using System;

namespace JalveVel.Edge.Scripting
{
    public enum FormulaParamType
    {
        [System.Xml.Serialization.XmlEnum("double")]
        Double,
        [System.Xml.Serialization.XmlEnum("string")]
        String,
        [System.Xml.Serialization.XmlEnum("symbol")]
        Symbol,
        [System.Xml.Serialization.XmlEnum("indicator")]
        Indicator
    }
}
