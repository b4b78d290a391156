/*
 * Orders PropertyDescriptors by the DisplayOrderAttribute found on each, so that
 * DisplayOrderTypeDescriptor can sort property lists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace JalveVel.Edge
{
    /// <summary>
    /// Summary description for DisplayOrderComparer.
    /// </summary>
    class DisplayOrderComparer : IComparer<PropertyDescriptor>
    {
        private static int GetDisplayOrder(PropertyDescriptor property)
        {
            DisplayOrderAttribute doa = (DisplayOrderAttribute)property.Attributes[typeof(DisplayOrderAttribute)];
            int displayOrder = 0;
            if (doa == null)
            {
                // A property without the attribute sorts last through Int32.MaxValue and ties with
                // any property tagged MaxValue. Example: orders 2, none and 1 sort as 1, 2, none.
                displayOrder = Int32.MaxValue;
            }
            else
            {
                displayOrder = doa.DisplayOrder;
            }
            return displayOrder;
        }

        public int Compare(PropertyDescriptor x, PropertyDescriptor y)
        {
            int xOrder = GetDisplayOrder(x);
            int yOrder = GetDisplayOrder(y);
            return xOrder.CompareTo(yOrder);
        }
    }
}
