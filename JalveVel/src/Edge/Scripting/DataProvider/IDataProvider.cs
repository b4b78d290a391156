/*
 * A data source that returns named double arrays through its indexer, constants and strings by
 * data type name, and a count with a settable maximum. It also exposes a data manager, a settable
 * data cycle and a settable base provider of the same interface, so providers can be chained.
 */
using JalveVel.Edge.Scripting.DataProvider;
using System;

namespace JalveVel.Edge.Scripting.DataProvider
{
    public interface IDataProvider
    {
        double[] this[string Name] { get; }
        double GetConstData(string DataType);
        String GetStringData(string DataType);
        int Count { get; }
        IDataManager DataManager { get; }
        DataCycle DataCycle { get; set; }
        IDataProvider BaseDataProvider { get; set; }
        String GetUnique();
        int MaxCount { get; set; }
    }
}
