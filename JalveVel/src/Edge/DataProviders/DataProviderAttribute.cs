using System;

namespace JalveVel.Edge.DataProviders
{
    /// <summary>Marks a class as a price data provider.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class DataProviderAttribute : Attribute
    {
    }
}
