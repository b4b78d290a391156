/*
 * Customizes the designer's collection editor so that any property edit or selection change in its
 * property grid asks the FormulaSkin being edited to refresh its collection value;
 * CreateCollectionForm wires both grid events to NotifyFormulaSkin.
 */
using System;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Drawing.Design;
using System.ComponentModel.Design;

namespace JalveVel.Controls.BarChart
{
  internal sealed class SkinCollectionEditor : CollectionEditor
  {
    public SkinCollectionEditor(Type type): base (type)
    {
      
    }
    protected override CollectionForm CreateCollectionForm() 
    {
      CollectionForm ocf =base.CreateCollectionForm();
      // Only PropertyGrid children of the form get the handlers; other controls are left
      // untouched.
      foreach (Control c in ocf.Controls) 
      {
        if (c is PropertyGrid) 
        {
          PropertyGrid pg = (PropertyGrid) c;
          pg.PropertyValueChanged+=new PropertyValueChangedEventHandler(SkinCollectionEditor_PropertyValueChanged);
          pg.SelectedObjectsChanged+=new EventHandler(pg_SelectedObjectsChanged);
      
        }
      }
      
      
      return ocf;
    }
    void NotifyFormulaSkin()  
    {
        // Does nothing when the editor has no context or its instance is not a FormulaSkin.
        if ( Context !=null &&  Context.Instance is FormulaSkin )
        {
          
          ((FormulaSkin)Context.Instance).RefreshCollectionValue();
        }

    }
    void SkinCollectionEditor_PropertyValueChanged(object s, PropertyValueChangedEventArgs e) 
    {
      NotifyFormulaSkin();
  
    }

    void pg_SelectedObjectsChanged(object sender, EventArgs e) 
    {
      NotifyFormulaSkin();
  
    }
  }
}
