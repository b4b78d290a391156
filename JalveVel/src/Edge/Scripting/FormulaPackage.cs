/*
 * Holds an ordered list of FormulaData series under a package name and description. Series are
 * looked up by position or by name, and each one's value at a bar is rendered as comma-separated
 * "Name=value" pairs.
 */
using System;
using System.Collections;
using System.Text;

namespace JalveVel.Edge.Scripting;

public class FormulaPackage : CollectionBase
{
	public string Description;

	public string Name;

	public FormulaData this[string Name]
	{
		get
		{
			for (int i = 0; i < base.List.Count; i++)
			{
				FormulaData formulaData = (FormulaData)base.List[i];
				// Matches either the position written as text (e.g. "2" returns the third item) or
				// the trimmed item name, ignoring case. Items are checked in list order and the
				// first hit wins; returns null if nothing matches.
				if (Name == i.ToString() || (formulaData.Name != null && string.Compare(formulaData.Name.Trim(), Name, ignoreCase: true) == 0))
				{
					return formulaData;
				}
			}
			return null;
		}
	}

	public string GetLastBarAsText()
	{
		StringBuilder stringBuilder = new StringBuilder();
		for (int i = 0; i < base.List.Count; i++)
		{
			FormulaData formulaData = (FormulaData)base.List[i];
			if (stringBuilder.Length != 0)
			{
				stringBuilder.Append(",");
			}
			stringBuilder.Append(formulaData.Name);
			stringBuilder.Append("=");
			// Reads each series at its final index, Length - 1, so series of different lengths
			// each report their own latest value.
			stringBuilder.Append(formulaData[formulaData.Length - 1]);
		}
		return stringBuilder.ToString();
	}

	public string GetBarAsText(int barIndex)
	{
		StringBuilder stringBuilder = new StringBuilder();
		for (int i = 0; i < base.List.Count; i++)
		{
			FormulaData formulaData = (FormulaData)base.List[i];
			if (stringBuilder.Length != 0)
			{
				stringBuilder.Append(",");
			}
			stringBuilder.Append(formulaData.Name);
			stringBuilder.Append("=");
			// Clamps the requested bar to the series' last index. For example, barIndex 10 on a
			// series of Length 5 reads index 4; a series of Length 0 gives -1 and writes only
			// "Name=".
			int valueIndex = Math.Min(barIndex, formulaData.Length - 1);
			if (valueIndex >= 0)
			{
				stringBuilder.Append(formulaData[valueIndex]);
			}
		}
		return stringBuilder.ToString();
	}

	public virtual int Add(FormulaData fd)
	{
		return base.List.Add(fd);
	}

	public virtual void Insert(int Index, FormulaData fd)
	{
		base.List.Insert(Index, fd);
	}

	public void AddRange(ICollection ic)
	{
		foreach (object item in ic)
		{
			// Casts each element; a non-FormulaData element throws partway through, leaving
			// earlier elements already added.
			Add((FormulaData)item);
		}
	}

	public FormulaData this[int i]
	{
		get
		{
			return (FormulaData)base.List[i];
		}
		set
		{
			base.List[i] = value;
		}
	}

	public FormulaPackage()
	{
	}

	public FormulaPackage(FormulaData[] FormulaDatas, string Name, string Description)
		: this()
	{
		AddRange(FormulaDatas);
		this.Description = Description;
		this.Name = Name;
	}

	public FormulaPackage(FormulaData[] FormulaDatas, string Name)
		: this(FormulaDatas, Name, "")
	{
	}

	public FormulaPackage(FormulaData[] FormulaDatas)
		: this(FormulaDatas, "")
	{
	}

	public FormulaData GetFormulaData(string Name)
	{
		return this[Name];
	}

	public int IndexOf(FormulaData fa)
	{
		return base.List.IndexOf(fa);
	}

	public void Remove(FormulaData value)
	{
		base.List.Remove(value);
	}

	/// <summary>
	/// Hides CollectionBase's non-generic enumerator, so foreach over a package yields typed
	/// FormulaData items.
	/// </summary>
	public new System.Collections.Generic.IEnumerator<FormulaData> GetEnumerator() => System.Linq.Enumerable.Cast<FormulaData>(base.InnerList).GetEnumerator();

	public void Remove(string Name)
	{
		// Goes through the string indexer, so a position written as text removes that item as
		// well.
		base.List.Remove(this[Name]);
	}
}
