using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JalveVel.Edge.Scripting.DataProvider
{
    /// <summary>
    /// Columnar bar store read by scripts: OPEN, HIGH, LOW, CLOSE, VOLUME, ADJCLOSE and DATE (OLE
    /// Automation dates, ascending), plus named strings such as Code and Name. FutureBars empty
    /// bars (NaN values, dates projected one cycle apart) follow the stored bars.
    /// </summary>
    public class CommonDataProvider : IDataProvider
    {
        static readonly string[] Columns = { "OPEN", "HIGH", "LOW", "CLOSE", "VOLUME", "ADJCLOSE" };

        readonly Dictionary<string, double[]> data = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public CommonDataProvider(IDataManager dataManager)
        {
            DataManager = dataManager;
            ClearData();
        }

        /// <summary>A new provider without bars or manager.</summary>
        public static CommonDataProvider Empty => new CommonDataProvider(null);

        public IDataManager DataManager { get; set; }
        public DataCycle DataCycle { get; set; } = DataCycle.Day;
        public IDataProvider BaseDataProvider { get; set; }
        public int MaxCount { get; set; }
        public int FutureBars { get; set; }

        int BarCount => data["DATE"].Length;

        public int Count => BarCount + Math.Max(0, FutureBars);

        public double[] this[string Name]
        {
            get
            {
                if (!data.TryGetValue(Name, out double[] values)) return null;
                int pad = Math.Max(0, FutureBars);
                if (pad == 0) return values;
                var result = new double[values.Length + pad];
                Array.Copy(values, result, values.Length);
                bool dates = string.Equals(Name, "DATE", StringComparison.OrdinalIgnoreCase);
                DateTime next = values.Length > 0 ? DateTime.FromOADate(values[values.Length - 1]) : DateTime.Today;
                for (int i = values.Length; i < result.Length; i++)
                {
                    if (!dates) { result[i] = double.NaN; continue; }
                    do next = next + DataCycle;
                    while (!DataCycle.IsIntraday && DataCycle.CycleBase == DataCycleBase.DAY
                           && (next.DayOfWeek == DayOfWeek.Saturday || next.DayOfWeek == DayOfWeek.Sunday));
                    result[i] = next.ToOADate();
                }
                return result;
            }
        }

        public string GetStringData(string DataType) => DataType != null && strings.TryGetValue(DataType, out string s) ? s : null;

        public void SetStringData(string DataType, string Value) => strings[DataType] = Value;

        public double GetConstData(string DataType) =>
            double.TryParse(GetStringData(DataType), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : double.NaN;

        public string GetUnique()
        {
            double[] dates = data["DATE"];
            return $"{GetStringData("Code")}|{DataCycle}|{Count}|{(dates.Length > 0 ? dates[dates.Length - 1] : 0).ToString(CultureInfo.InvariantCulture)}";
        }

        public void ClearData()
        {
            foreach (string column in Columns) data[column] = new double[0];
            data["DATE"] = new double[0];
        }

        /// <summary>Columns in the order OPEN, HIGH, LOW, CLOSE, VOLUME, DATE and, optionally,
        /// ADJCLOSE; without it ADJCLOSE copies CLOSE.</summary>
        public void LoadBinary(double[][] columns)
        {
            for (int i = 0; i < 5; i++) data[Columns[i]] = columns[i];
            data["DATE"] = columns[5];
            data["ADJCLOSE"] = columns.Length > 6 ? columns[6] : (double[])columns[3].Clone();
        }

        /// <summary>Adds the packet's bar, replacing a stored bar of the same date.</summary>
        public void Merge(DataPacket packet) =>
            MergeRows(new[] { (packet.Date.ToOADate(), new[] { packet.Open, packet.High, packet.Low, packet.Close, packet.Volume, double.IsNaN(packet.AdjClose) ? packet.Close : packet.AdjClose }) });

        /// <summary>Adds the other provider's bars; where both hold a date, the other's bar wins.</summary>
        public void Merge(CommonDataProvider other)
        {
            double[] dates = other.data["DATE"];
            MergeRows(Enumerable.Range(0, dates.Length).Select(i => (dates[i], Columns.Select(c => other.data[c][i]).ToArray())));
        }

        void MergeRows(IEnumerable<(double Date, double[] Values)> rows)
        {
            var merged = new SortedDictionary<double, double[]>();
            double[] dates = data["DATE"];
            for (int i = 0; i < dates.Length; i++) merged[dates[i]] = Columns.Select(c => data[c][i]).ToArray();
            foreach (var row in rows) merged[row.Date] = row.Values;
            data["DATE"] = merged.Keys.ToArray();
            for (int c = 0; c < Columns.Length; c++) data[Columns[c]] = merged.Values.Select(v => v[c]).ToArray();
        }

        /// <summary>Index of the last date on or before <paramref name="date"/> in ascending
        /// OLE Automation dates; -1 when every date is later.</summary>
        public static int FindLastIndexOnOrBefore(double[] dates, DateTime date)
        {
            if (dates == null) return -1;
            double target = date.ToOADate();
            int lo = 0, hi = dates.Length - 1, found = -1;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                if (dates[mid] <= target) { found = mid; lo = mid + 1; }
                else hi = mid - 1;
            }
            return found;
        }

        /// <summary>Index of the last stored bar on or before the date, future bars left out.</summary>
        public int FindIndexOfLastBarOnOrBefore(DateTime date) => FindLastIndexOnOrBefore(data["DATE"], date);

        /// <summary>
        /// A copy that ends <paramref name="futureBars"/> bars after the bar at
        /// <paramref name="anchorIndex"/>: the stored bars up to there, and empty future bars
        /// where fewer bars were stored.
        /// </summary>
        public CommonDataProvider CreateAsOfView(int anchorIndex, int futureBars)
        {
            if (anchorIndex < 0 || anchorIndex >= BarCount) throw new ArgumentOutOfRangeException(nameof(anchorIndex));
            int end = Math.Min(BarCount - 1, anchorIndex + Math.Max(0, futureBars));
            var view = new CommonDataProvider(DataManager) { DataCycle = DataCycle, BaseDataProvider = this, MaxCount = MaxCount };
            foreach (var s in strings) view.strings[s.Key] = s.Value;
            foreach (var column in data) view.data[column.Key] = column.Value.Take(end + 1).ToArray();
            view.FutureBars = anchorIndex + Math.Max(0, futureBars) - end;
            return view;
        }

        public DataPacket GetDataPackage(int index)
        {
            double Value(string name) => this[name][index];
            return new DataPacket
            {
                Symbol = GetStringData("Code"),
                Date = DateTime.FromOADate(Value("DATE")),
                Open = Value("OPEN"), High = Value("HIGH"), Low = Value("LOW"), Close = Value("CLOSE"),
                Volume = Value("VOLUME"), AdjClose = Value("ADJCLOSE"),
            };
        }

        /// <summary>Index of the last bar; without <paramref name="includeNull"/> the last one
        /// with a close. -1 when there is none.</summary>
        public int GetLastPackageIndex(bool includeNull)
        {
            if (includeNull) return Count - 1;
            double[] close = data["CLOSE"];
            int i = close.Length - 1;
            while (i >= 0 && double.IsNaN(close[i])) i--;
            return i;
        }

        public DataPacket GetLastPackage(bool includeNull)
        {
            int index = GetLastPackageIndex(includeNull);
            return index < 0 ? null : GetDataPackage(index);
        }
    }
}
