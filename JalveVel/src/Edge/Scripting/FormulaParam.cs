/*
 * Describes one script parameter: its name, default, range, step and description as strings, plus
 * a type. These are serialized as XML attributes, while the current Value, the owning program and
 * the ordering are kept out of XML. Name validation is exposed through IDataErrorInfo.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using JalveVel.Controls.BarChart;
using JalveVel.Core;

namespace JalveVel.Edge.Scripting;

public class FormulaParam : IDataErrorInfo
{
	[XmlIgnore]
	public FormulaProgram? Parent { get; set; }

	/// <summary>
	/// Starts as "10" and is not set by XML deserialization, so it keeps this value until assigned.
	/// </summary>
	[XmlIgnore]
	public string Value = "10";

	[XmlAttribute]
	public string Name = "";

	[XmlAttribute]
	public string DefaultValue = "10";

	[XmlAttribute]
	public string MinValue = "1";

	[XmlAttribute]
	public string MaxValue = "10000";

	[XmlAttribute]
	public string Description = "";

	[XmlAttribute]
	public string Step = "";

	[XmlAttribute]
	public FormulaParamType ParamType;

	[XmlIgnore]
	public int OriginalOrder = -1;

	public FormulaParam()
	{
	}

	/// <summary>
	/// Copies every field, including the Parent reference, so the copy points to the same program
	/// as the source.
	/// </summary>
	public FormulaParam(FormulaParam source)
		: this()
	{
		Parent = source.Parent;
		Name = source.Name;
		DefaultValue = source.DefaultValue;
		MinValue = source.MinValue;
		MaxValue = source.MaxValue;
		Description = source.Description;
		Step = source.Step;
		ParamType = source.ParamType;
		OriginalOrder = source.OriginalOrder;
		Value = source.Value;
	}

	public FormulaParam(string ParamName, string DefaultValue, string MinValue, string MaxValue, FormulaParamType ParamType)
		: this()
	{
		Name = ParamName;
		this.DefaultValue = DefaultValue;
		this.MinValue = MinValue;
		this.MaxValue = MaxValue;
		this.ParamType = ParamType;
	}

	public FormulaParam(string ParamName, string DefValue, string MinValue, string MaxValue, string Description, FormulaParamType ParamType)
		: this(ParamName, DefValue, MinValue, MaxValue, ParamType)
	{
		this.Description = Description;
	}

	/// <summary>
	/// Formats each double with ScriptNumber.Format and fixes the type to Double; Description stays
	/// "".
	/// </summary>
	public FormulaParam(string ParamName, double DefValue, double MinValue, double MaxValue)
		: this(ParamName, ScriptNumber.Format(DefValue), ScriptNumber.Format(MinValue), ScriptNumber.Format(MaxValue), FormulaParamType.Double)
	{
	}

	public void Remove()
	{
		// Does nothing when Parent is null; otherwise removes this exact instance from the
		// parent's Params.
		Parent?.Params.Remove(this);
	}

	string IDataErrorInfo.Error => string.Empty;

	string IDataErrorInfo.this[string propertyName]
	{
		get
		{
			// Requires a leading letter followed by letters, digits or underscores. "Period_2"
			// passes and "2Period" fails. Any other property name yields an empty string, meaning
			// no error.
			if (propertyName == "Name" && !new Regex("^[a-zA-Z][a-zA-Z0-9_]*$").IsMatch(Name))
			{
				return "Name cannot start with a number and can only contain alphanumeric characters and underscore(_)";
			}
			return string.Empty;
		}
	}
}
