/*
 * Answers any symbol request with a placeholder provider: for example, Code reads "ABC Symbol Not
 * Found", the requested code is kept under RequestedCode, and FutureBars is copied.
 */
using System.Collections.Generic;

namespace JalveVel.Edge.Scripting.DataProvider
{
    internal sealed class EmptyDataManager : DataManagerBase
    {
        public override IDataProvider GetData(string Code)
        {
            var dataProvider = CommonDataProvider.Empty;
            dataProvider.SetStringData("RequestedCode", Code);
            dataProvider.SetStringData("Code", $"{Code} Symbol Not Found");
            dataProvider.SetStringData("Name", $"Check Active Symbol List");
            dataProvider.FutureBars = FutureBars;
            return dataProvider;
        }
    }
}
