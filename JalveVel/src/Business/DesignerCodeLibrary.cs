/*
 * Builds designer library items by reflection: selectors from the executing assembly and series
 * functions from the assembly that defines Functions. Each type is first skipped if marked
 * Browsable(false), then filtered by namespace and base class, and each match becomes a
 * non-editable item whose name, description and display name come from the type and its
 * attributes. DeleteLibraryItem treats an item's Description as a file path and deletes that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ComponentModel;
using System.Windows.Forms;
using JalveVel.Edge;
using JalveVel.Edge.TechnicalAnalysis;


namespace JalveVel.Business
{
    sealed class DesignerCodeLibrary
    {
        /// <summary>
        /// Lists the browsable SeriesSelector and EventSelector subclasses in
        /// JalveVel.Edge.Selectors as non-editable designer items.
        /// </summary>
        internal static List<DesignerCodeLibraryItem> GetExecutingAssemblySelectors()
        {
            List<DesignerCodeLibraryItem> items = new List<DesignerCodeLibraryItem>();
            Type[] types = Assembly.GetExecutingAssembly().GetTypes();
            foreach (Type t in types)
            {
                bool isBrowsable = true;
                // With inherit false, only an attribute declared on the type itself counts; a type
                // without one is treated as browsable.
                BrowsableAttribute[] attrBrowsable = (BrowsableAttribute[])t.GetCustomAttributes(typeof(BrowsableAttribute), false);
                if (attrBrowsable.Length > 0)
                    isBrowsable = attrBrowsable[0].Browsable;

                if (!isBrowsable)
                    continue;

                if (t.Namespace == "JalveVel.Edge.Selectors")
                {

                    // IsSubclassOf also matches indirect subclasses.
                    if (t.IsSubclassOf(typeof(SeriesSelector)) || t.IsSubclassOf(typeof(EventSelector)))
                    {


                        DesignerCodeLibraryItem li = new DesignerCodeLibraryItem();
                        li.CreateType = t;
                        // Only a direct SeriesSelector subclass gets OtherEntitySelector; any
                        // other match, including an indirect SeriesSelector subclass, is filed as
                        // TriggerEventSelector.
                        li.Category = t.BaseType == typeof(SeriesSelector) ? DesignerCodeCategory.OtherEntitySelector : DesignerCodeCategory.TriggerEventSelector;
                        li.DisplayCategory = li.Category == DesignerCodeCategory.OtherEntitySelector ? "Security Selectors" : "Rank Selectors";
                        li.Name = t.Name;



                        DescriptionAttribute[] attrDescription = (DescriptionAttribute[])t.GetCustomAttributes(typeof(DescriptionAttribute), false);
                        if (attrDescription.Length > 0)
                            li.Description = attrDescription[0].Description;

                        // Unlike the function list, no fallback to the type name is set here when
                        // the attribute is absent.
                        DisplayNameAttribute[] attrDisplay = (DisplayNameAttribute[])t.GetCustomAttributes(typeof(DisplayNameAttribute), false);
                        if (attrDisplay.Length > 0)
                            li.DisplayName = attrDisplay[0].DisplayName;

                        li.IsCodeEditable = false;
                        items.Add(li);
                    }
                }

            }
            return items;

        }






        internal static List<DesignerCodeLibraryItem> GetExecutingAssemblySeriesFunctions()
        {
            List<DesignerCodeLibraryItem> items = new List<DesignerCodeLibraryItem>();
            // Scans the assembly that defines Functions, which need not be the executing assembly.
            Type[] types = Assembly.GetAssembly(typeof(Functions)).GetTypes();
            foreach (Type t in types)
            {
                bool isBrowsable = true;
                BrowsableAttribute[] attrBrowsable = (BrowsableAttribute[])t.GetCustomAttributes(typeof(BrowsableAttribute), false);
                if (attrBrowsable.Length > 0)
                    isBrowsable = attrBrowsable[0].Browsable;

                if (!isBrowsable)
                    continue;

                if (t.Namespace != "JalveVel.Edge.TechnicalAnalysis.FunctionObjects")
                    continue;
                if (!t.IsSubclassOf(typeof(SeriesFunction)))
                    continue;
                // Types derived from CandleFunction are left out even when they pass the
                // SeriesFunction test.
                if (t.IsSubclassOf(typeof(CandleFunction)))
                    continue;



                DesignerCodeLibraryItem li = new DesignerCodeLibraryItem();
                li.CreateType = t;
                li.Category = DesignerCodeCategory.SeriesFunction;
                li.DisplayCategory = "Functions";
                li.Name = t.Name;



                DescriptionAttribute[] attrDescription = (DescriptionAttribute[])t.GetCustomAttributes(typeof(DescriptionAttribute), false);
                if (attrDescription.Length > 0)
                    li.Description = attrDescription[0].Description;

                // Without a DisplayName attribute, the type name is shown, so every function item
                // has a display name.
                DisplayNameAttribute[] attrDisplay = (DisplayNameAttribute[])t.GetCustomAttributes(typeof(DisplayNameAttribute), false);
                if (attrDisplay.Length > 0)
                    li.DisplayName = attrDisplay[0].DisplayName;
                else
                    li.DisplayName = li.Name;

                li.IsCodeEditable = false;
                items.Add(li);
            }
            return items;

        }


        public static bool DeleteLibraryItem(DesignerCodeLibraryItem li)
        {
            bool deleted = false;
            // File.Exists returns false for a null or empty path, so such an item returns false;
            // an exception from File.Delete is not caught.
            string filename = li.Description;
            if (File.Exists(filename))
            {
                File.Delete(filename);
                deleted = true;
            }
            return deleted;
        }
    }
}
