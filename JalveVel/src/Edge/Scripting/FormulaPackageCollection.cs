/*
 * Ordered list of FormulaPackage objects, looked up by position or by name.
 */
using System.Collections;

namespace JalveVel.Edge.Scripting;

public sealed class FormulaPackageCollection : CollectionBase
{
	public int Add(FormulaPackage fp)
	{
		return base.List.Add(fp);
	}

	public FormulaPackage this[int Index] => (FormulaPackage)base.List[Index];

	public FormulaPackage this[string Name]
	{
		get
		{
			foreach (object item in base.List)
			{
				// Exact, case-sensitive comparison with no trimming; the first match is returned,
				// or null.
				if (((FormulaPackage)item).Name == Name)
				{
					return (FormulaPackage)item;
				}
			}
			return null;
		}
	}

	public FormulaPackageCollection()
	{
	}
}
