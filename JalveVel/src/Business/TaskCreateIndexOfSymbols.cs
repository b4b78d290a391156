/*
 * Builds an equal-weight performance index named INDEX from chosen symbols in a snapshot. A
 * reference symbol whose data spans the whole requested range supplies the dates. Each chosen
 * symbol is scaled so that it enters at the index level of its first usable date, which is 100 for
 * the first symbol. Each date's value is the running average of every symbol that has entered by
 * then. DoTask stores the result in IndexSeries, and Snapshot, Symbols and both dates must be set
 * before the task starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalveVel.Core;
using JalveVel.Edge;

namespace JalveVel.Business
{
    /// <summary>
    /// One index point: the average scaled value, its date and how many symbols have contributed to
    /// that average so far.
    /// </summary>
    internal class IndexValue
    {
        public Double val;
        public DateTime date;
        public Double numStocks;
    }


    internal sealed class TaskCreateIndexOfSymbols : TaskBase
    {
        public SnapshotInfoProxy Snapshot;
        public HashSet<String> Symbols;
        public DateTime IndexStartDate;
        public DateTime IndexEndDate;
        public BarSeries IndexSeries;


        

        internal TaskCreateIndexOfSymbols()
        {
        }

        
        /// <summary>
        /// Always returns false, so the run counts as not canceled. A null IndexSeries means no
        /// index could be built.
        /// </summary>
        protected override bool DoTask()
        {
            bool canceled = false;

            IndexSeries = createEqualDollarWeightedIndexFromSymbols(Symbols, Snapshot, IndexStartDate, IndexEndDate);
 
            return canceled;
        }

        private BarSeries createEqualDollarWeightedIndexFromSymbols(HashSet<String> symbols,
                                                                    SnapshotInfoProxy snapshot,
                                                                    DateTime indexStartDate, DateTime indexEndDate
                                                                   )
        {
            Dictionary<DateTime, IndexPrice> indexPriceDict = new Dictionary<DateTime, IndexPrice>();
            
            BarSeries retSeries = null;

            var ssis = snapshot.SymbolInfos;

            SortedDictionary<DateTime, IndexValue> indexValDict = new SortedDictionary<DateTime, IndexValue>();

            // Symbols missing from the snapshot are dropped. Ordering by start date lets earlier
            // symbols set the index levels that later ones join at.
            var orderedSymbols = ssis.Where(x => symbols.Contains(x.Symbol)).OrderBy(x => x.StartDate);

            if(orderedSymbols.Count() > 0)
            {
                Double initValue = 100.0000;

                // Null if no symbol covers the full range. This reference symbol need not
                // be one of the chosen symbols.
                var firstSymbol = snapshot.SymbolInfos.FirstOrDefault(ssi => ssi.StartDate <= indexStartDate && ssi.EndDate >= indexEndDate);

                // With no covering reference series there are no dates to build on, so the result
                // is null.
                if (firstSymbol == null)
                {
                    return null;
                }

                var firstSeries = snapshot.GetBarSeries(firstSymbol.Symbol);

                // An end date with no reference bar is pulled back to the last earlier bar date.
                if (!firstSeries.Contains(indexEndDate))
                {
                    indexEndDate = firstSeries.Date.Last(d => d <= indexEndDate);
                }

                // The index starts at the first reference bar on or after the start date that has
                // a positive close. First throws if there is none.
                var indexStartBar = ((IEnumerable<Bar>)firstSeries).First(b => b.Date >= indexStartDate && b.Close > 0);

                indexStartDate = indexStartBar.Date;

                var indexFrom = firstSeries.IndexOf(indexStartDate);
                var indexTo = firstSeries.IndexOf(indexEndDate);

                int uptoCount = 0;
                int totalCount = orderedSymbols.Count();

                foreach (var s in orderedSymbols)
                {
                    uptoCount++;

                    // Progress is the share of symbols processed, e.g. the 3rd of 4 reports 75.
                    ReportProgress((int)(100.0 * uptoCount / totalCount), String.Format("Symbol: {0}", s.Symbol), 0.0);

                    BarSeries bs = snapshot.GetBarSeries(s.Symbol);


                    int uptoIndex = 0;
                    // NaN means the symbol has not entered the index yet.
                    double initialPerformanceScale = double.NaN;

                    for (int i = indexFrom; i <= indexTo; i++)
                    {
                        DateTime d = firstSeries.Date[i];

                        // A date is processed when the symbol has a bar on it or has already
                        // entered. In the second case uptoIndex still points at the symbol's last
                        // bar, so its last close carries forward.
                        if ((bs.Contains(d)) || !Double.IsNaN(initialPerformanceScale))
                        {
                            if (bs.Contains(d))
                            {
                                uptoIndex = bs.IndexOf(d);

                                // A zero or NaN close skips this date for the symbol, so it adds
                                // nothing to the index that day.
                                if (bs.Close[uptoIndex] == 0.0000 || Double.IsNaN(bs.Close[uptoIndex]))
                                {
                                    continue;
                                }
                            }

                            // The entry scale maps the symbol's first usable close to that date's
                            // index level: 100 when no symbol has a value yet, otherwise the
                            // current average. Example: A closes 50 on day 1, giving scale 2 and
                            // value 100; on day 2 A closes 55, giving 110. B enters on day 2 at a
                            // close of 20, giving scale 110/20 = 5.5, so it also adds 110.
                            if (Double.IsNaN(initialPerformanceScale))
                            {
                                if (!indexValDict.ContainsKey(d))
                                {
                                    initialPerformanceScale = initValue / bs[uptoIndex].Close;
                                }
                                else
                                {
                                    initialPerformanceScale = (indexValDict[d].val / bs[uptoIndex].Close);
                                }
                            }

                            var perfScaleToday = initialPerformanceScale * bs.Close[uptoIndex];

                            if (!indexValDict.ContainsKey(d))
                            {
                                IndexValue iv = new IndexValue()
                                {
                                    date = d,
                                    numStocks = 1,
                                    val = perfScaleToday
                                };

                                indexValDict.Add(d, iv);
                            }
                            else
                            {
                                var iv = indexValDict[d];

                                double count = iv.numStocks;

                                double newValue = iv.val;

                                // Running mean over the symbols seen on this date. Continuing the
                                // example, on day 3 A gives 120 and B closes 22, giving 121, so
                                // the value is (120*1+121)/2 = 120.5.
                                newValue = ((newValue * count) + perfScaleToday) / (count + 1);

                                iv.val = newValue;
                                iv.numStocks++;
                            }
                        }
                    }
                }

                // Points come out in ascending date order because indexValDict is sorted.
                retSeries = new BarSeries("INDEX", indexValDict);
            }
            return retSeries;
        }

        
        protected override String DisplayName
        {
            get { return "Create Index of Symbols"; }
        }
    }
}
