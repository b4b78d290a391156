using System;
using System.Collections;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace JalveVel.Controls.BarChart
{
  /// <summary>
  /// A collection that stores <see cref='JalveVel.Controls.BarChart.FormulaProgram'/> objects.
  /// </summary>
  /// <seealso cref='JalveVel.Controls.BarChart.FormulaSkin'/>
  /// <seealso cref='JalveVel.Controls.BarChart.FormulaProgram'/>
  public sealed class FormulaProgramCollection : CollectionBase
  {
    /// <summary>
    /// Represents the entry at the specified index of the <see cref='JalveVel.Controls.BarChart.FormulaProgram'/>.
    /// </summary>
    /// <param name='index'><para>The zero-based index of the entry to locate in the collection.</para></param>
    /// <value>
    ///   <para> The entry at the specified index of the collection.</para>
    /// </value>
    /// <exception cref='System.ArgumentOutOfRangeException'><paramref name='index'/> is outside the valid range of indexes for the collection.</exception>
    public FormulaProgram this[int index] {
        // The cast assumes every stored item is a FormulaProgram. An index below zero or not less
        // than Count throws ArgumentOutOfRangeException.
        get { return ((FormulaProgram)(List[index])); }
        set { List[index] = value; }
    }
	
    /// <summary>
    /// Represents the entry with the specified Name for the <see cref='JalveVel.Controls.BarChart.FormulaProgram'/>.
    /// </summary>
    /// <param name='name'><para>The Name value of the entry to locate in the collection.</para></param>
    /// <value>
    ///    <para> The entry with the specified name from the collection.</para>
    /// </value>
    public FormulaProgram this[string name]{
        get {
            FormulaProgram Result = null;
            // The scan stops at the first match, so among duplicate names the lowest index wins.
            for (int i = 0;i < List.Count;i++){
                // This is a case-sensitive, culture-sensitive compare. Null equals null, so a null
                // name finds the first program whose Name is null.
                if (String.Compare(((FormulaProgram)(List[i])).Name, name, false) == 0){
                    Result = ((FormulaProgram)(List[i]));
                    break;
                }
            }
            // Returns null, not an exception, when no program has that name.
            return Result;
        }
    }

    /// <summary>
    /// Adds a <see cref='JalveVel.Controls.BarChart.FormulaProgram'/> with the specified value to the 
    ///    <see cref='JalveVel.Controls.BarChart.FormulaProgram'/> .
    /// </summary>
    /// <param name='value'>The <see cref='JalveVel.Controls.BarChart.FormulaProgram'/> to add.</param>
    /// <returns><para>The index at which the new element was inserted.</para></returns>
    public int Add(FormulaProgram value) {
        // CollectionBase validation rejects null with ArgumentNullException. Duplicates are
        // accepted.
        return List.Add(value);
    }

    /// <summary>
    /// Removes a specific <see cref='JalveVel.Controls.BarChart.FormulaProgram'/>.
    /// </summary>
    /// <param name='value'>The <see cref='JalveVel.Controls.BarChart.FormulaProgram'/> to remove.</param>
    public void Remove(FormulaProgram value) {
        // Only the first equal item is removed. CollectionBase throws ArgumentException when value
        // is absent.
        List.Remove(value);
    }

    public new System.Collections.Generic.IEnumerator<FormulaProgram> GetEnumerator() => System.Linq.Enumerable.Cast<FormulaProgram>(InnerList).GetEnumerator();
  }
}
