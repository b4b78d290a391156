/*
 * Attribute carrying an integer position for a property, read back by DisplayOrderComparer; at
 * most one is allowed per property, it is not inherited, and only this assembly can create it.
 */
using System;

namespace JalveVel.Edge
{
    /// <summary>
    /// Summary description for DisplayOrder.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple=false, Inherited=false)]
    [System.ComponentModel.DefaultValue(Int32.MaxValue)]
    class DisplayOrderAttribute : Attribute
    {
        int displayOrder = 0;
        internal DisplayOrderAttribute(int order)
        {
            this.displayOrder = order;
        }
        internal int DisplayOrder { get { return displayOrder; } }
    }
}
