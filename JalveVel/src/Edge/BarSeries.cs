/*
 * Defines the price-bar model. Bar is a single date with open, high, low, close and volume.
 * BarSeries is a TimeSeries of dates with five DataSeries components that are appended and removed
 * together with the dates. A BarSeries is built from binary records in a reader, from an index of
 * single values, or from a CommonDataProvider's columns, and ToCommonDataProvider packs it back
 * into such columns. Bars read through the indexer or the enumerator are new objects assembled
 * from the components, and a trailing on-demand bar can be appended, replaced or removed while the
 * loaded bars stay as they are.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using JalveVel.Core;
using FileDB;
using JalveVel.Edge.Scripting;
using JalveVel.Edge.Scripting.DataProvider;


namespace JalveVel.Edge
{
    public sealed class Bar
    {

        DateTime date;
        double open;
        double high;
        double low;
        double close;
        double volume;

        /// <summary>
        /// Leaves the date at DateTime's default value and every number at zero.
        /// </summary>
        public Bar()

        {
        }


        public Bar(DateTime date, double open, double high, double low, double close,
               double volume)
        {
            this.date = date;
            this.open = open;
            this.high = high;
            this.low = low;
            this.close = close;
            this.volume = volume;
        }

        #region Property

        public DateTime Date
        {
            get { return this.date; }
            set { this.date = value; }
        }

        public Double Open
        {
            get { return this.open; }
            set { this.open = value; }

        }

        public Double High
        {
            get { return this.high; }
            set { this.high = value; }

        }

        public Double Low
        {
            get { return this.low; }
            set { this.low = value; }

        }

        public Double Close
        {
            get { return this.close; }
            set { this.close = value; }

        }

        public Double Volume
        {
            get { return this.volume; }
            set { this.volume = value; }
        }


        #endregion

        #region Methods

        /// <summary>
        /// Two bars are equal only when the date and every price and volume match exactly; because
        /// double equality is used, a bar holding NaN is not equal even to a copy of itself.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            Bar objAsBar = obj as Bar;
            if (objAsBar == null) return false;
            else return this.date == objAsBar.date &&
                this.open == objAsBar.open &&
                this.high == objAsBar.high &&
                this.low == objAsBar.low &&
                this.close == objAsBar.close &&
                this.volume == objAsBar.volume;
        }

        /// <summary>
        /// Hashes the same six fields that Equals compares, so equal bars hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(this.date, this.open, this.high, this.low, this.close, this.volume);
        }

        /// <summary>
        /// Typed overload with the same field-by-field rule as Equals(object).
        /// </summary>
        public bool Equals(Bar p)
        {
            // If parameter is null, return false.
            if (p == null)
            {
                return false;
            }

            return this.date == p.date &&
                this.open == p.open &&
                this.high == p.high &&
                this.low == p.low &&
                this.close == p.close &&
                this.volume == p.volume;
        }
        #endregion


    }

    /// <summary>
    /// Dates live in the TimeSeries base, and open, high, low, close and volume are DataSeries
    /// created with this series as their owner. Add and RemoveOnDemandBar change a date and one
    /// value in each component together.
    /// </summary>
    public class BarSeries : TimeSeries, IList<Bar>
    {

        #region Protected fields

        DataSeries open;
        DataSeries high;
        DataSeries low;
        DataSeries close;
        DataSeries volume;

        /// <summary>
        /// Set while the last bar was added by AddOnDemandBar, so the next call replaces that bar
        /// instead of stacking another one.
        /// </summary>
        bool isLastBarOnDemand = false;

        const string openSeriesName = "Open";
        const string highSeriesName = "High";
        const string lowSeriesName = "Low";
        const string closeSeriesName = "Close";
        const string volumeSeriesName = "Volume";

        // Used by to clone this series to save on database fetches.
        Business.SnapshotInfoProxy snapshot;

        #endregion



        #region Properties, Method, Constants
        internal IDataManager DataManager { get; set; }

        public bool IsLastBarOnDemand
        {
            get
            {
                return isLastBarOnDemand;
            }
            set
            {
                isLastBarOnDemand = value;
            }
        }



        #endregion

        #region Constructors

        /// <summary>
        /// Leaves every component null and initializes no dates.
        /// </summary>
        internal BarSeries()
        {
        }

        /// <summary>
        /// Passing DateTime.MinValue and DateTime.MaxValue keeps every record, because no date lies
        /// outside that range.
        /// </summary>
        internal BarSeries(String symbol, int numAvailableBars, BinaryReader br, Business.SnapshotInfoProxy snapshot)
        {
            constructBarSeries(symbol, numAvailableBars, br, DateTime.MinValue, DateTime.MaxValue, snapshot);
        }

        internal BarSeries(String symbol, int numAvailableBars, BinaryReader br, DateTime from, DateTime to, Business.SnapshotInfoProxy snapshot)
        {
            constructBarSeries(symbol, numAvailableBars, br, from, to, snapshot);
        }

        /// <summary>
        /// Only the close component is filled; open, high, low and volume stay null.
        /// SortedDictionary enumerates its keys in ascending order, so the dates come out sorted.
        /// </summary>
        internal BarSeries(String symbol, SortedDictionary<DateTime, Business.IndexValue> index)
        {
            Symbol = symbol;

            LinkedList<DateTime> dateList = new LinkedList<DateTime>();
            LinkedList<Double> close = new LinkedList<Double>();

            foreach (DateTime key in index.Keys)
            {
                dateList.AddLast(key);
                close.AddLast(index[key].val);
            }

            Initialize(dateList, symbol, 0);

            this.close = new DataSeries(this, closeSeriesName, close);

        }

        internal BarSeries(CommonDataProvider cdp)
        {
            // A null provider returns at once, leaving an empty series with null components and no
            // DataManager.
            if (cdp == null) return;

            this.DataManager = cdp.DataManager;
            // we are assuming the code column will exist in data files
            Symbol = cdp.GetStringData("Code");
            // The Name column is passed to Initialize and the Code column becomes Symbol;
            // ToCommonDataProvider writes both back from Symbol and Name.
            String name = cdp.GetStringData("Name");

            double[] m_dateSeries = cdp["DATE"];
            double[] m_openSeries = cdp["OPEN"];
            double[] m_highSeries = cdp["HIGH"];
            double[] m_lowSeries = cdp["LOW"];
            double[] m_closeSeries = cdp["CLOSE"];
            double[] m_volumeSeries = cdp["VOLUME"];

            // Dates arrive as OLE Automation doubles and are converted with DateTime.FromOADate;
            // ToCommonDataProvider converts them back with ToOADate.
            LinkedList<DateTime> dl = new LinkedList<DateTime>(Array.ConvertAll(m_dateSeries, new Converter<double, DateTime>(DateTime.FromOADate)));
            Initialize(dl, name, 0);

            LinkedList<Double> open = new LinkedList<double>(m_openSeries);
            LinkedList<Double> high = new LinkedList<double>(m_highSeries);
            LinkedList<Double> low = new LinkedList<double>(m_lowSeries);
            LinkedList<Double> close = new LinkedList<double>(m_closeSeries);
            LinkedList<Double> volume = new LinkedList<double>(m_volumeSeries);

            this.open = new DataSeries(this, openSeriesName, open);
            this.high = new DataSeries(this, highSeriesName, high);
            this.low = new DataSeries(this, lowSeriesName, low);
            this.close = new DataSeries(this, closeSeriesName, close);
            this.volume = new DataSeries(this, volumeSeriesName, volume);
        }
        #endregion



        /// <summary>
        /// Reads exactly numAvailableBars records from the reader and keeps only those whose date
        /// lies between from and to, both inclusive. It then initializes the dates and builds the
        /// five components from the kept values.
        /// </summary>
        private void constructBarSeries(String symbol, int numAvailableBars, BinaryReader br, DateTime from, DateTime to, Business.SnapshotInfoProxy snapshot)
        {


            this.snapshot = snapshot;

            Symbol = symbol;

            LinkedList<DateTime> dateList = new LinkedList<DateTime>();
            LinkedList<Double> open = new LinkedList<Double>();
            LinkedList<Double> high = new LinkedList<Double>();
            LinkedList<Double> low = new LinkedList<Double>();
            LinkedList<Double> close = new LinkedList<Double>();
            LinkedList<Double> volume = new LinkedList<Double>();

            StockDataRecordType rectype = snapshot.Metadata.StockDataRecordType;

            // Each record is read before its date is tested, so skipped records still advance the
            // reader and the next read starts at the following record.
            for (int i = 0; i < numAvailableBars; i++)
            {
                // Single-point records carry only a close, which is copied into open, high and low
                // with a volume of 0, so such a bar is flat.
                if (rectype == StockDataRecordType.DataPoint_1Way)
                {
                    StockDataRecordSingleDataPoint rec = new StockDataRecordSingleDataPoint();
                    rec.ReadData(br);
                    if ((from > rec.Date) || (rec.Date > to))
                    {
                        continue;
                    }

                    dateList.AddLast(rec.date);
                    open.AddLast(rec.close);
                    high.AddLast(rec.close);
                    low.AddLast(rec.close);
                    close.AddLast(rec.close);
                    volume.AddLast(0);
                }
                else
                {
                    StockDataRecord rec = new StockDataRecord();
                    rec.ReadData(br);
                    if ((from > rec.Date) || (rec.Date > to))
                    {
                        continue;
                    }

                    dateList.AddLast(rec.date);
                    open.AddLast(rec.open);
                    high.AddLast(rec.high);
                    low.AddLast(rec.low);
                    close.AddLast(rec.close);
                    volume.AddLast(rec.volume);
                }
            }

            Initialize(dateList, symbol, 0);

            this.open = new DataSeries(this, openSeriesName, open);
            this.high = new DataSeries(this, highSeriesName, high);
            this.low = new DataSeries(this, lowSeriesName, low);
            this.close = new DataSeries(this, closeSeriesName, close);
            this.volume = new DataSeries(this, volumeSeriesName, volume);
        }

        /// <summary>
        /// Creates and returns a common data provider for the bar series.
        /// </summary>
        /// <returns>A common data provider.</returns>
        public IDataProvider ToCommonDataProvider()
        {
            CommonDataProvider cdp = new CommonDataProvider(this.DataManager);
            cdp.SetStringData("Code", Symbol);
            cdp.SetStringData("Name", Name);
            // Columns go in the order Open, High, Low, Close, Volume and then Date, with dates
            // converted to OLE Automation doubles; LoadBinary receives them in that order.
            double[][] seriesBundle = new double[][] {
                    this.Open.Data.ToArray(),
                    this.High.Data.ToArray(),
                    this.Low.Data.ToArray(),
                    this.Close.Data.ToArray(),
                    this.Volume.Data.ToArray(),
                    Array.ConvertAll<DateTime, double>(this.Date.ToArray(), new Converter<DateTime, double>((DateTime dt)=>{ return dt.ToOADate(); }))
                                                    };
            cdp.LoadBinary(seriesBundle);

            return cdp;
        }

        /// <summary>
        /// Find the first bar for a date greater than (optionally, greater than or equal to)
        /// the specified date after a specific (optionally, more than zero) trading day from the ohlcv list.
        /// Note that the trading day after a specific date is the date returned from DateAfter().
        /// </summary>
        /// <param name="targetDate">Reference date.</param>
        /// <param name="nonZeroClose">Whether to filter out bars having close of zero.</param>
        /// <param name="inclusive">If true, date will greater than or equal to targetDate</param>
        /// <returns>The first bar for the matching date, Null if not found.</returns>
        public Bar FirstBar(DateTime targetDate, bool nonZeroClose, bool inclusive)
        {
            // Scanning starts at the index of the date DateBefore returns for targetDate, and null
            // is returned at once when that date is DateTime.MinValue. For dates d1 < d2 < d3 and
            // a targetDate of d2, inclusive gives the bar at d2 and exclusive gives the bar at d3.
            // With nonZeroClose, a bar whose close is zero, negative or NaN is skipped and the
            // search moves on. Null is returned when no later bar qualifies.
            Bar result = null;

            DateTime normDateAfter = this.DateBefore(targetDate);

            if (normDateAfter == DateTime.MinValue)
                return result;

            int normIdxTo = this.IndexOf(normDateAfter);
            for (int i = normIdxTo; i < Count; i++)
            {
                if ((inclusive && (this.Date[i] >= targetDate)) || (!inclusive && (this.Date[i] > targetDate)))
                {
                    if (nonZeroClose)
                    {
                        if (!(this[i].Close > 0))
                            continue;

                        result = this[i];
                        break;
                    }
                    else
                    {
                        result = this[i];
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Find the first bar of bars.
        /// </summary>
        /// <param name="nonZeroClose">Whether to filter out bars having close of zero.</param>
        /// <returns>The first bar, Null if not found.</returns>
        public Bar First(bool nonZeroClose)
        {
            // Returns the bar at index 0, or with nonZeroClose the first bar whose close is
            // greater than zero; it returns null for an empty series or when no close qualifies.
            Bar result = null;

            for (int i = 0; i < Count; i++)
            {
                if (nonZeroClose)
                {
                    if (!(this.Close[i] > 0))
                        continue;


                    result = this[i];
                    break;
                }
                else
                {
                    result = this[i];
                    break;
                }

            }

            return result;
        }

        public string Symbol { get; set; }

        public DataSeries Open { get { return this.open; } }

        public DataSeries High { get { return this.high; } }

        public DataSeries Low { get { return this.low; } }

        public DataSeries Close { get { return this.close; } }

        public DataSeries Volume { get { return this.volume; } }

        /// <summary>
        /// Returns null for a value outside the five listed components, and for any component a
        /// constructor left unset.
        /// </summary>
        public DataSeries GetComponent(BarComponent component)
        {
            DataSeries series = null;
            switch (component)
            {
                case BarComponent.Open:
                    series = this.open;
                    break;
                case BarComponent.High:
                    series = this.high;
                    break;
                case BarComponent.Low:
                    series = this.low;
                    break;
                case BarComponent.Close:
                    series = this.close;
                    break;
                case BarComponent.Volume:
                    series = this.volume;
                    break;
            }
            return series;
        }



        #region IList<Bar> Members

        public int IndexOf(Bar item)
        {
            throw new System.NotImplementedException();
        }

        public void Insert(int index, Bar item)
        {
            throw new System.NotImplementedException();
        }



        public Bar this[int index]
        {
            get
            {
                // The requested index is first mapped by GetContextAwareIndex, and the bounds
                // check applies to that mapped offset. A miss is logged with the context date
                // before IndexOutOfRangeException is thrown.
                int offset = GetContextAwareIndex(index);
                if (offset < 0 || offset >= this.Count)
                {
                    Serilog.Log.Debug($"{exceptionBarIndexOutOfRange}, ContextDate:{TimeSeriesContext.Instance.Date}, RequestedIndex:{index}, ContextAwareIndex:{offset}");

                    throw new System.IndexOutOfRangeException(exceptionBarIndexOutOfRange);
                }

                // A new Bar is built on every access, so setting properties on the result does not
                // change the series.
                return new Bar(Date[offset],
                    this.open[index],
                    this.high[index],
                    this.low[index],
                    this.close[index],
                    this.volume[index]);
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public Bar GetBar(DateTime date)
        {
            int offset = IndexOf(date);
            // Each component is looked up by date through GetValue, and the Bar carries the
            // requested date.
            return new Bar(date,
                    this.open.GetValue(date),
                    this.high.GetValue(date),
                    this.low.GetValue(date),
                    this.close.GetValue(date),
                    this.volume.GetValue(date));
        }

        /// <summary>
        /// Any previous on-demand bar is removed first, and the new bar is appended only if its
        /// date with the time cut off is later than the last remaining date. For example, with
        /// daily dates loaded up to day D-1 and an on-demand bar for D, a new bar for D replaces
        /// it. A new bar for D-1 is not added, which leaves no on-demand bar and the flag false.
        /// </summary>
        public void AddOnDemandBar(Bar item)
        {
            if (this.isLastBarOnDemand == true)
            {
                RemoveOnDemandBar();
            }
            DateTime dateofBarLastIndex = this.Date[this.Date.Count - 1];
            if (item.Date.Date > dateofBarLastIndex)
            {
                Add(item);
                this.isLastBarOnDemand = true;
            }
        }

        /// <summary>
        /// Acts only while the flag is set; it drops the last date and the last value of each
        /// component so that all of them stay aligned.
        /// </summary>
        public void RemoveOnDemandBar()
        {
            if (this.isLastBarOnDemand == true)
            {
                RemoveAt(this.Date.Count - 1);

                // Remove the components
                this.open.RemoveAt(this.open.Data.Count - 1);
                this.high.RemoveAt(this.high.Data.Count - 1);
                this.low.RemoveAt(this.low.Data.Count - 1);
                this.close.RemoveAt(this.close.Data.Count - 1);
                this.volume.RemoveAt(this.volume.Data.Count - 1);

                this.isLastBarOnDemand = false;
            }
        }

        /// <summary>
        /// The date is appended to the base series and each component gets one value, which keeps
        /// the dates and the components the same length.
        /// </summary>
        public void Add(Bar item)
        {
            Add(item.Date);

            // Add the components
            this.open.Add(item.Open);
            this.high.Add(item.High);
            this.low.Add(item.Low);
            this.close.Add(item.Close);
            this.volume.Add(item.Volume);
        }

        /// <summary>
        /// Matches on date only, so a bar with the same date but different prices counts as
        /// contained.
        /// </summary>
        public bool Contains(Bar item)
        {
            return Contains(item.Date);
        }

        public void CopyTo(Bar[] array, Int32 arrayIndex)
        {
            throw new System.NotImplementedException();
        }


        public bool Remove(Bar item)
        {
            throw new System.NotImplementedException();
        }


        public IEnumerator<Bar> GetEnumerator()
        {
            return new BarSeriesEnumerator(this);
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }



        #endregion

    }

    /// <summary>
    /// Pairs a series with the from and to dates it was requested for.
    /// </summary>
    class BarSeriesCacheResult
    {
        public BarSeries CachedSeries { get; set; }

        public DateTime RequestedFrom { get; set; }

        public DateTime RequestedTo { get; set; }

        public BarSeriesCacheResult(BarSeries series, DateTime from, DateTime to)
        {
            CachedSeries = series;
            RequestedFrom = from;
            RequestedTo = to;
        }
    }

    /// <summary>
    /// The cursor starts at -1, before the first bar. Each bar is read through the series indexer,
    /// so the context-aware index mapping applies.
    /// </summary>
    class BarSeriesEnumerator : IEnumerator<Bar>
    {

        BarSeries series;

        int cursor = -1;

        internal BarSeriesEnumerator(BarSeries series)
        {
            this.series = series;
        }

        #region IEnumerator<Bar> Members

        public Bar Current
        {
            get
            {
                // Reading Current before the first MoveNext or after the last one throws
                // InvalidOperationException.
                if (cursor < 0 || cursor >= series.Count) throw new InvalidOperationException();
                return series[cursor];
            }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {

        }

        #endregion

        #region IEnumerator Members

        object IEnumerator.Current
        {
            get { return Current; }
        }

        /// <summary>
        /// The cursor stops at Count. For two bars, MoveNext returns true at 0 and 1, then false at
        /// 2 and on every later call; for an empty series the first call already returns false.
        /// </summary>
        public bool MoveNext()
        {
            if (cursor < series.Count)
            {
                ++cursor;
            }
            return cursor != series.Count;
        }

        /// <summary>
        /// Returns to the start state so that the next MoveNext yields the first bar.
        /// </summary>
        public void Reset()
        {
            cursor = -1;
        }

        #endregion

    }
}
