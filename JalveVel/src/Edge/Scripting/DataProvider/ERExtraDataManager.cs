/*
 * Serves bar series for symbols held in an extra-data snapshot, reading each series from the
 * snapshot's file on every request. An absent snapshot or an unknown symbol gives the empty
 * provider, which still carries FutureBars.
 */
using JalveVel.Business;
using System;
using System.Linq;

namespace JalveVel.Edge.Scripting.DataProvider
{
    internal class ERExtraDataManager : DataManagerBase
    {
        private SnapshotInfoProxy extraDataSnapshot;

        public ERExtraDataManager(SnapshotInfoProxy extraDataSnapshot)
        {
            this.extraDataSnapshot = extraDataSnapshot;
        }

        public override IDataProvider GetData(string symbol)
        {
            var dataProvider = CommonDataProvider.Empty;
            dataProvider.FutureBars = FutureBars;
            if (extraDataSnapshot != null)
            {
                if (extraDataSnapshot.ContainsSymbol(symbol))
                {
                    BarSeries bs = null;
                    if (UseReplayMode)
                    {
                        // In replay mode the file read is bounded from DateTime.MinValue to
                        // ReplayModeDate.
                        bs = extraDataSnapshot.GetBarSeriesFromFile(symbol, DateTime.MinValue, this.ReplayModeDate);
                    }
                    else
                    {
                        bs = extraDataSnapshot.GetBarSeriesFromFile(symbol);
                    }

                    dataProvider.SetStringData("Code", bs.Symbol);
                    dataProvider.SetStringData("Name", bs.Name);

                    // Arrays go in the order open, high, low, close, volume, then dates as OLE
                    // Automation numbers.
                    dataProvider.LoadBinary(new double[][]
                    {
                        bs.Open.Data.ToArray(), bs.High.Data.ToArray(), bs.Low.Data.ToArray(), bs.Close.Data.ToArray(),
                        bs.Volume.Data.ToArray(), Array.ConvertAll(bs.Date.ToArray(), new Converter<DateTime, double>(dt => dt.ToOADate()))
                    });
                }
            }

            return dataProvider;
        }
    }
}
