/*
 * Ordered list of FormulaParam objects, looked up by position or by exact name. It renders current
 * values as one comma-separated string, and GetParamList returns the names in list order.
 */
using System.Collections;
using System.Text;

namespace JalveVel.Edge.Scripting;

public class FormulaParamCollection : CollectionBase
{
	public int Add(FormulaParam fp)
	{
		return base.List.Add(fp);
	}

	public FormulaParam this[int Index] => (FormulaParam)base.List[Index];

	public FormulaParam this[string Name]
	{
		get
		{
			foreach (object item in base.List)
			{
				if (((FormulaParam)item).Name == Name)
				{
					return (FormulaParam)item;
				}
			}
			return null;
		}
	}

	public override string ToString()
	{
		StringBuilder stringBuilder = new StringBuilder();
		for (int i = 0; i < Count; i++)
		{
			if (i != 0)
			{
				stringBuilder.Append(",");
			}
			string text = this[i].Value;
			// A value containing a comma is wrapped in double quotes. For example, values "14" and
			// "1,2" render as 14,"1,2".
			if (text.IndexOf(',') >= 0)
			{
				text = "\"" + text + "\"";
			}
			stringBuilder.Append(text);
		}
		return stringBuilder.ToString();
	}

	public void Remove(FormulaParam fp)
	{
		base.List.Remove(fp);
	}

	public string[] GetParamList()
	{
		ArrayList arrayList = new ArrayList();
		foreach (object item in base.List)
		{
			arrayList.Add(((FormulaParam)item).Name);
		}
		// Converts the collected names into a typed string array in list order; an empty
		// collection gives an empty array.
		return (string[])arrayList.ToArray(typeof(string));
	}
}
