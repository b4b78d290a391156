/*
 * Forwards type-descriptor queries about an object to System.ComponentModel.TypeDescriptor. Every
 * query except GetPropertyOwner passes the object's runtime type, so the answers describe the type
 * rather than the particular instance, and a null object throws at GetType. Only the GetProperties
 * overload that takes attributes reorders its result: it copies the descriptors into a list and
 * sorts that list with DisplayOrderComparer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace JalveVel.Edge
{
    /// <summary>
    /// Summary description for DisplayOrderTypeDescriptor.
    /// </summary>
    public static class DisplayOrderTypeDescriptor
    {
        public static AttributeCollection GetAttributes(object obj)
        {
            return TypeDescriptor.GetAttributes(obj.GetType());
        }
        public static string GetClassName(object obj)
        {
            return TypeDescriptor.GetClassName(obj.GetType());
        }
        public static string GetComponentName(object obj)
        {
            return TypeDescriptor.GetComponentName(obj.GetType());
        }
        public static TypeConverter GetConverter(object obj)
        {
            return TypeDescriptor.GetConverter(obj.GetType());
        }
        public static EventDescriptor GetDefaultEvent(object obj)
        {
            return TypeDescriptor.GetDefaultEvent(obj.GetType());
        }
        public static PropertyDescriptor GetDefaultProperty(object obj)
        {
            return TypeDescriptor.GetDefaultProperty(obj.GetType());
        }
        public static object GetEditor(object obj, Type editorBaseType)
        {
            return TypeDescriptor.GetEditor(obj.GetType(), editorBaseType);
        }
        public static EventDescriptorCollection GetEvents(object obj, Attribute[] attributes)
        {
            return TypeDescriptor.GetEvents(obj.GetType(), attributes);
        }
        public static EventDescriptorCollection GetEvents(object obj)
        {
            return TypeDescriptor.GetEvents(obj.GetType());
        }

        public static PropertyDescriptorCollection GetProperties(object obj, Attribute[] attributes)
        {
            // The attributes array filters which properties come back before any sorting happens.
            PropertyDescriptorCollection props = TypeDescriptor.GetProperties(obj.GetType(), attributes);
            List<PropertyDescriptor> ps = new List<PropertyDescriptor>();
            foreach (PropertyDescriptor prop in props) 
            {
                ps.Add(prop);
            }

            // List.Sort is not stable, so properties with equal order, such as all untagged ones,
            // may come back in any relative order.
            ps.Sort(new DisplayOrderComparer());
            PropertyDescriptorCollection col = new PropertyDescriptorCollection(ps.ToArray());
            return col;
        }

        public static PropertyDescriptorCollection GetProperties(object obj)
        {
            // This overload returns TypeDescriptor's order unchanged, without the display-order
            // sort.
            return TypeDescriptor.GetProperties(obj.GetType());
        }
        public static object GetPropertyOwner(object obj, PropertyDescriptor pd)
        {
            // Returns the object itself as the owner of every property, whatever pd is.
            return obj;
        }
    }
}
