/*
 * Converts a list of objects into a DataTable by reflection: one column per public property of T,
 * named and typed after the property, then one row per list item filled from those properties.
 */
using System.Collections.Generic;
using System.Reflection;

namespace JalveVel.Edge
{
    class DataTableHelpers
    {
        public static System.Data.DataTable ListToDataTable<T>(List<T> list)
        {
            System.Data.DataTable dt = new System.Data.DataTable();
            foreach (PropertyInfo info in typeof(T).GetProperties())
            {
                dt.Columns.Add(new System.Data.DataColumn(info.Name, info.PropertyType));
            }
            foreach (T t in list)
            {
                System.Data.DataRow row = dt.NewRow();
                foreach (PropertyInfo info in typeof(T).GetProperties())
                {
                    // Null property values are stored as DBNull.Value, the DataTable marker for
                    // missing data.
                    row[info.Name] = info.GetValue(t, null) ?? System.DBNull.Value;
                }
                dt.Rows.Add(row);
            }
            return dt;
        }
    }
}
