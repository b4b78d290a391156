/*
 * Reads a symbol's price records out of a snapshot data file, using a companion ".eri" index file
 * that holds a metadata header and then one entry per symbol with its name, date range and byte
 * offsets in the data file. SnapshotInfoProxy loads the index lazily through an inner SnapshotInfo
 * and the header lazily through Metadata. It drops both, with its series cache and on-demand bars,
 * whenever FileDBUpdated names the same data file, so the next access rereads the files. File
 * reads run under Instance.Lock's read lock, and date lookups seek by fixed record size and
 * binary-search, so records must be in ascending date order.
 */
using JalveVel.Core;
using FileDB;
using JalveVel.Edge;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;

namespace JalveVel.Business
{
  /// <summary>
  /// This class is a proxy for SnapshotInfo to avoid file-locking problems while updating 
  /// snapshots. When the underlying file is updated, the proxy drops its SnapshotInfo and
  /// metadata so that they are reloaded from the latest version of the file.
  /// </summary>
  sealed class SnapshotInfoProxy : IDisposable
  {
    /// <summary>
    /// Holds the parsed index for one data file. It is built in its constructor and replaced
    /// wholesale by the proxy rather than refreshed in place.
    /// </summary>
    private class SnapshotInfo
    {
      /// <summary>
      /// Byte stride used for all offset arithmetic. The StockDataRecord.SizeOfRecord default holds
      /// only until the index header supplies the snapshot's own value.
      /// </summary>
      private int sizeOfDataRecord;
      private string filenameDb;

      private List<SnapshotSymbolInfo> symbolInfos;

      private Dictionary<string, IndexData> index;   // key is the symbol, value is metdata

      /// <summary>
      /// True only after the whole index file has been read to its end. While it is false and the
      /// file exists, every Index access tries the load again.
      /// </summary>
      private bool usingIndexFile;

      public SnapshotInfo(string filenameDb)
      {
        symbolInfos = new List<SnapshotSymbolInfo>();
        this.filenameDb = filenameDb;
        initialize();
      }

      /// <summary>
      /// Returns the filename of the snapshot index data. This is named
      /// the same as the Db file with the ".eri" extension.
      /// </summary>
      public string FilenameIndex => Path.ChangeExtension(filenameDb, ".eri");

      /// <summary>
      /// Indicates if the index file exists.
      /// </summary>
      /// <returns></returns>
      public bool IndexFileExists() => File.Exists(FilenameIndex);

      /// <summary>
      /// Stays at DateTime.MaxValue when there is no index file or the index lists no symbols.
      /// </summary>
      public DateTime EarliestDate { get; set; }

      public DateTime LatestDate { get; set; }

      /// <summary>
      /// Byte offset in the data file of the symbol's first record. A missing symbol surfaces as
      /// SeriesNotFoundException rather than KeyNotFoundException, as it does in GetStopIndex,
      /// GetNumDataRecords and GetName.
      /// </summary>
      internal long GetStartIndex(string symbol)
      {
        try
        {
          return Index[symbol].start;
        }
        catch (KeyNotFoundException ex)
        {
          throw new SeriesNotFoundException(@"symbol was not in the index", ex, symbol);
        }
      }

      /// <summary>
      /// Offset just past the symbol's block, which ends with one end-of-record entry after its
      /// data records.
      /// </summary>
      internal long GetStopIndex(string symbol)
      {
        try
        {
          return Index[symbol].stop;
        }
        catch (KeyNotFoundException ex)
        {
          throw new SeriesNotFoundException(@"symbol was not in the index", ex, symbol);
        }
      }

      //length includes the end of record indicator
      internal int GetNumDataRecords(string symbol)
      {
        try
        {
          var idxData = Index[symbol];
          var startIdx = idxData.start;
          var length = (int)(idxData.stop - startIdx);
          // The block length is divided by the record size and one is taken off for the end
          // record: start 1000, stop 1400 and size 40 give 400 / 40 - 1 = 9 data records.
          return (length / sizeOfDataRecord) - 1;
        }
        catch (KeyNotFoundException ex)
        {
          throw new SeriesNotFoundException(@"symbol was not in the index", ex, symbol);
        }
      }

      internal int GetRecordSize() => sizeOfDataRecord;

      internal string GetName(string symbol)
      {
        try
        {
          return Index[symbol].name;
        }
        catch (KeyNotFoundException ex)
        {
          throw new SeriesNotFoundException(@"symbol was not in the index", ex, symbol);
        }
      }

      /// <summary>
      /// Non-throwing counterpart of GetName, for callers that expect missing symbols.
      /// </summary>
      internal bool TryGetName(string symbol, out string name)
      {
        if (Index.TryGetValue(symbol, out var indexData))
        {
          name = indexData.name;
          return true;
        }
        name = null;
        return false;
      }

      public List<SnapshotSymbolInfo> SymbolInfos => symbolInfos;

      public bool ContainsSymbol(string symbol)
      {
        // Null or empty symbols return false before Index is touched, so they never trigger an
        // index load.
        if (string.IsNullOrEmpty(symbol))
        {
          return false;
        }

        return Index.ContainsKey(symbol);
      }

      /// <summary>
      /// Resets every field to its empty state, then fills the symbol list and date span from the
      /// index when an index file exists. With no index file the list stays empty.
      /// </summary>
      private void initialize()
      {
        //one index data point per symbol

        index = new Dictionary<string, IndexData>();
        usingIndexFile = false;
        EarliestDate = DateTime.MaxValue;
        LatestDate = DateTime.MinValue;
        symbolInfos = new List<SnapshotSymbolInfo>();
        sizeOfDataRecord = StockDataRecord.SizeOfRecord;

        // Reading Index here performs the actual file load, so the dictionary and sizeOfDataRecord
        // are replaced before the loop copies each entry.
        if (IndexFileExists())
        {
          //create list of symboinfos from index
          symbolInfos = new List<SnapshotSymbolInfo>(Index.Count);
          var keys = Index.Keys;
          foreach (var key in keys)
          {
            var indexData = Index[key];
            var info = new SnapshotSymbolInfo(key, indexData.name, indexData.from, indexData.to);
            symbolInfos.Add(info);
          }

          //calculate earlist and latest date
          EarliestDate = DateTime.MaxValue;
          LatestDate = DateTime.MinValue;
          // Takes the widest span over all symbols: ranges [A, B] and [C, D] with A < C and B < D
          // give EarliestDate A and LatestDate D.
          foreach (var info in symbolInfos)
          {
            if (info.StartDate < EarliestDate)
            {
              EarliestDate = info.StartDate;
            }
            if (info.EndDate > LatestDate)
            {
              LatestDate = info.EndDate;
            }
          }
        }
      }

      private static DateTime endRecordDate = new DateTime(1, 2, 3);
      private bool isEndRecordDate(DateTime date) => date == endRecordDate;

      /// <summary>
      /// One loaded index entry: the display name, the start and stop byte offsets of the symbol's
      /// block in the data file, and the first and last dates it covers.
      /// </summary>
      internal class IndexData
      {
        public IndexData(string name, long start, long stop, DateTime from, DateTime to)
        {
          this.name = name;
          this.start = start;
          this.stop = stop;
          this.from = from;
          this.to = to;
        }

        public string name;
        public long start;
        public long stop;
        public DateTime from;
        public DateTime to;
      }

      /// <summary>
      /// Loads the index file on first access and returns the current dictionary. Once the load has
      /// finished, or when no index file exists, it just returns the field.
      /// </summary>
      internal Dictionary<string, IndexData> Index
      {
        get
        {
          // if the index file has not been read yet, pass through the entire 
          // file and create the index table that will be used to read the data file

          if (!usingIndexFile && IndexFileExists())
          {

            // Takes the same read lock used for data reads, and the finally block releases it even
            // when the load fails.
            Instance.Lock.EnterReadLock();
            try
            {

              using (var fs = new FileStream(FilenameIndex, FileMode.Open, FileAccess.Read))
              using (var br = new BinaryReader(fs))
              {
                try
                {
                  // Keys loaded from the file compare case-insensitively, unlike the
                  // default-comparer dictionary made in initialize.
                  index = new Dictionary<string, IndexData>(StringComparer.OrdinalIgnoreCase);

                  var indexMetaData = default(IndexMetadata);
                  // A header that fails to read is treated as corruption and goes to the
                  // InvalidDataException handler below.
                  if (!indexMetaData.ReadIndexMetadata(br))
                  {
                    throw new InvalidDataException();
                  }

                  // size of data record can change each snapshot -- update to the one from the index
                  sizeOfDataRecord = indexMetaData.SizeOfDataRecord;

                  // Reads index records until the stream runs out. Reaching the end through
                  // EndOfStreamException is the normal exit and marks the load complete.
                  do
                  {
                    // This local shadows the field, which is why the loop reaches the dictionary
                    // through this.index.
                    var index = default(IndexRecord);
                    index.ReadIndexData(br);

                    // A repeated symbol is treated as corruption as well.
                    if (this.index.ContainsKey(index.symbol))
                    {
                      Log.Debug(@"Index contains duplicate symbols");
                      throw new InvalidDataException();
                    }

                    //since we have the data filename it would be redundant to read it
                    //from the data file.
                    this.index.Add(index.symbol, new IndexData(index.name, index.start, index.stop, index.from, index.to));
                  } while (true);
                }
                catch (EndOfStreamException)
                {
                  usingIndexFile = true;
                }
              }

            }
            catch (InvalidDataException)
            {
              // On corruption the index file is deleted. With the file gone, later accesses skip
              // the reload and return whatever the dictionary holds.
              usingIndexFile = false;

              //corrupt index file -- delete and keep going
              if (File.Exists(FilenameIndex))
              {
                File.Delete(FilenameIndex);
              }
            }
            finally
            {
              Instance.Lock.ExitReadLock();
            }
          }

          return index;
        }
      }
    }

    /// <summary>
    /// Binds the proxy to one data file. Nothing is read until a member needs it.
    /// </summary>
    public SnapshotInfoProxy(string filenameDb)
    {
      initialize(filenameDb);
    }

    /// <summary>
    /// A default empty contructor
    /// </summary>
    public SnapshotInfoProxy()
    {
      // An empty filename makes IsNull true. Setting the flag afterwards makes Metadata keep
      // returning the placeholder header instead of attempting a file read.
      initialize(string.Empty);
      indexMetadataInitialized = true;
    }

    /// <summary>
    /// Used both by construction and by clear. It installs the placeholder header and fresh caches,
    /// drops the SnapshotInfo, and subscribes to FileDBUpdated.
    /// </summary>
    private void initialize(string filenameDb)
    {
      this.filenameDb = filenameDb;
      indexMetadataInitialized = false;
      // Placeholder header that Metadata returns until the real one is read from the index file.
      metadata = new IndexMetadata(new DateTime(2001, 1, 1), -1, string.Empty,
        string.Empty, StockDataRecordType.DataPoint_5Way);
      barSeriesCache = new BarSeriesCache();
      onDemandData = new OnDemandData();
      subject = null;
      // A subscription is added on every call, which is why clear unsubscribes before calling
      // here. Otherwise the handler would run once for each extra subscription.
      Instance.FileDBUpdated += FileDB_FileDBUpdated;
    }

    /// <summary>
    /// Holds series keyed by symbol, together with the date range each was requested for. Keys use
    /// the default, case-sensitive comparer.
    /// </summary>
    private class BarSeriesCache
    {
      private Dictionary<string, BarSeriesCacheResult> seriesDict;

      public BarSeriesCache()
      {
        // This is only an initial capacity; the cache has no size limit.
        seriesDict = new Dictionary<string, BarSeriesCacheResult>(3000);
      }

      internal BarSeries GetSeries(string symbol) => GetSeries(symbol, DateTime.MinValue, DateTime.MaxValue);

      /// <summary>
      /// A hit needs exactly the same from and to as the stored request. Any other range evicts the
      /// entry and returns null, so a full-range request followed by a narrower one forces a reread
      /// of that symbol.
      /// </summary>
      internal BarSeries GetSeries(string symbol, DateTime from, DateTime to)
      {
        BarSeriesCacheResult cacheResult = null;
        BarSeries cachedSeries = null;
        if (seriesDict.TryGetValue(symbol, out cacheResult))
        {
          if (from == cacheResult.RequestedFrom && to == cacheResult.RequestedTo)
          {
            cachedSeries = cacheResult.CachedSeries;
          }
          else
          {
            //cache item invalidated
            seriesDict.Remove(symbol);
          }
        }
        return cachedSeries;
      }

      /// <summary>
      /// Returns the stored series whatever range it was loaded for, and never evicts.
      /// </summary>
      internal BarSeries GetCachedSeries(string symbol)
      {
        BarSeriesCacheResult cacheResult = null;
        BarSeries cachedSeries = null;
        if (seriesDict.TryGetValue(symbol, out cacheResult))
        {
          cachedSeries = cacheResult.CachedSeries;
        }
        return cachedSeries;
      }

      internal void AddSeries(BarSeries series, DateTime from, DateTime to)
      {
        BarSeriesCacheResult result = new BarSeriesCacheResult(series, from, to);
        // Keyed by series.Symbol, so a later add for the same symbol replaces the earlier entry.
        seriesDict[series.Symbol] = result;
      }

      internal void Clear()
      {
        seriesDict.Clear();
      }
    }

    /// <summary>
    /// If the underlying file has changed, we need to dump our SnapshotInfo table and
    /// the metadata so that it is reloaded from the latest version of the file
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void FileDB_FileDBUpdated(object sender, FileDBUpdatedEventArgs e)
    {
      // Filenames compare case-insensitively, and events for other data files are ignored.
      if (string.Compare(e.filenameDb, filenameDb, true) == 0)
      {
        clear();
      }
    }

    private void clear()
    {
      // Unsubscribing first stops initialize's resubscription from stacking a second handler.
      Instance.FileDBUpdated -= FileDB_FileDBUpdated;
      initialize(filenameDb);
    }

    /// <summary>
    /// Marks the metadata field such that the Metadata property re-reads the
    /// metadata from the index file.
    /// </summary>
    public void Refresh()
    {
      // Unlike clear, this keeps the bar series cache and on-demand bars. ClearBarSeriesCache must
      // be called separately to drop cached series.
      indexMetadataInitialized = false;
      subject = null;  //forces regenerating symbol table
    }

    //all fields are logically read-only, so we don't bother exposing the metadata object

    public Version Version => DescriptionMetadata?.Version ?? new Version();

    public string Title
    {
      get
      {
        var name = string.Empty;
        // With no file bound, a fixed prompt is returned and the header is never read.
        if (IsNull)
        {
          name = "No snapshot selected";
        }
        else
        {
          name = Metadata.Title;
        }
        return name;
      }
    }

    //note the description can be an empty string
    public string Description
    {
      get
      {
        var description = string.Empty; ;
        if (IsNull)
        {
          description = "choose a data snapshot";
        }
        else
        {
          description = Metadata.Description;
        }
        return description;
      }
    }

    public SnapshotJSONMetadata DescriptionMetadata
    {
      get
      {
        // Starts from an empty object, so a description that is not JSON yields empty update lists
        // instead of an exception.
        var datum = new SnapshotJSONMetadata();
        try
        {
          datum = JsonConvert.DeserializeObject<SnapshotJSONMetadata>(Description);
        }
        catch (Exception)
        {
          //when not in json format we just continue with empty data
          //could be an old file or some other software put metadata 
          //into the index file
          Log.Debug(@"Snapshot description not valid json");
        }
        return datum;
      }
    }

    public DateTime CreatedDate => Metadata.CreatedDate;

    public string FilenameDb => filenameDb;

    public string FilenameSymbolList => FileSystemSymbolList.GetTextFilenameFromSnapshotFilename(FilenameDb);

    public string FilenameIndex => Path.ChangeExtension(filenameDb, ".eri");

    public bool IndexFileExists() => File.Exists(FilenameIndex);

    /// <summary>
    /// True for a null or empty filename, which is what the parameterless constructor sets.
    /// </summary>
    public bool IsNull => string.IsNullOrEmpty(filenameDb);

    /// <summary>
    /// These members forward to Subject, so the first call builds SnapshotInfo and loads the index.
    /// </summary>
    public DateTime EarliestDate => Subject.EarliestDate;

    public DateTime LatestDate => Subject.LatestDate;

    public List<SnapshotSymbolInfo> SymbolInfos => Subject.SymbolInfos;

    public HashSet<string> GetSymbols()
    {
      // Uses the default comparer, so unlike Index lookups this set is case-sensitive.
      var symbols = new HashSet<string>();
      foreach (var info in SymbolInfos)
      {
        symbols.Add(info.Symbol);
      }
      return symbols;
    }

    public bool ContainsSymbol(string symbol) =>
      Subject.ContainsSymbol(symbol);

    internal long GetStartIndex(string symbol) => Subject.GetStartIndex(symbol);

    internal long GetStopIndex(string symbol) => Subject.GetStopIndex(symbol);

    internal string GetName(string symbol) => Subject.GetName(symbol);

    internal bool TryGetName(string symbol, out string name) => Subject.TryGetName(symbol, out name);

    internal int GetNumRecords(string symbol) => Subject.GetNumDataRecords(symbol);

    internal int GetRecordSize() => Subject.GetRecordSize();

    private SnapshotInfo Subject
    {
      get
      {
        // Created on demand. Refresh and clear set it to null so that the next access reloads the
        // index from disk.
        if (subject == null)
        {
          subject = new SnapshotInfo(filenameDb);
        }
        return subject;
      }
    }

    public IndexMetadata Metadata
    {
      get
      {
        // Reads the header at the start of the index file once and caches it until Refresh or a
        // matching FileDBUpdated event resets the flag. Without an index file it returns the
        // placeholder.
        if (IndexFileExists() && !indexMetadataInitialized)
        {

          Instance.Lock.EnterReadLock();
          try
          {

            using (var fileStream = new FileStream(FilenameIndex, FileMode.Open, FileAccess.Read))
            using (var br = new BinaryReader(fileStream))
            {
              metadata = default;
              metadata.ReadIndexMetadata(br);
              indexMetadataInitialized = true;
              return metadata;
            }

          }
          finally
          {
            Instance.Lock.ExitReadLock();
          }
        }
        return metadata;
      }
    }

    /// <summary>
    /// Stores a bar in the OnDemandData table.
    /// </summary>
    public void SetOnDemandBar(string symbol, Bar bar)
    {
      onDemandData.SetBar(symbol, bar);
    }

    public Bar GetOnDemandBar(string symbol)
    {
      Bar bar = null;
      // Returns null when no on-demand bar is stored for the symbol.
      if (onDemandData != null)
      {
        bar = onDemandData.GetBar(symbol);
      }
      return bar;
    }

    internal BarSeries GetBarSeries(string symbol) => GetBarSeries(symbol, DateTime.MinValue, DateTime.MaxValue);

    internal BarSeries GetBarSeries(string symbol, DateTime from, DateTime to)
    {
      //look in cache - return cached value if symbol has been requested before for this set of from/to dates.
      BarSeries series = barSeriesCache.GetSeries(symbol, from, to);

      if (series == null)
      {
        series = GetBarSeriesFromFile(symbol, from, to);

        //store results in cache for future requests
        if (series != null)
        {
          barSeriesCache.AddSeries(series, from, to);
        }
      }

      //add any on-demand bar for the current day
      if (series != null)
      {
        // Applied on every call, including cache hits, so the same cached BarSeries instance
        // receives the on-demand bar each time.
        var onDemandBar = GetOnDemandBar(symbol);
        if (onDemandBar != null)
        {
          series.AddOnDemandBar(onDemandBar);
        }
      }

      return series;
    }

    //required when refreshing snapshot.
    internal void ClearBarSeriesCache()
    {
      barSeriesCache.Clear();
    }

    internal BarSeries GetBarSeriesFromFile(string symbol) => GetBarSeriesFromFile(symbol, DateTime.MinValue, DateTime.MaxValue);

    internal BarSeries GetBarSeriesFromFile(string symbol, DateTime from, DateTime to)
    {
      BarSeries series = null;

      Instance.Lock.EnterReadLock();
      try
      {
        // A missing symbol throws SeriesNotFoundException here, whereas GetBarsToDate and GetBars
        // return an empty list.
        if (!ContainsSymbol(symbol))
        {
          throw new SeriesNotFoundException(string.Empty, symbol);
        }

        using (var fs = new FileStream(FilenameDb, FileMode.Open, FileAccess.Read))
        using (var br = new BinaryReader(fs))
        {
          long startIdx = GetStartIndex(symbol);
          string name = GetName(symbol);
          int length = GetNumRecords(symbol);

          fs.Seek(startIdx, SeekOrigin.Begin);
          // The reader is already positioned at the symbol's first record and is handed over with
          // the data record count. The series is therefore built from the stream before the file
          // closes.
          series = new BarSeries(symbol, length, br, from, to, this);
          series.Name = name;
        }
      }
      finally
      {
        Instance.Lock.ExitReadLock();
      }
      return series;
    }

    /// <summary>
    /// Gets the price data stored on-disk for the symbol.
    /// 
    /// This function does not consult the on-demand data.
    /// </summary>
    public List<Bar> GetBarsFromFile(string symbol)
    {
      var bars = new List<Bar>();

      Instance.Lock.EnterReadLock();
      try
      {
        if (!ContainsSymbol(symbol))
        {
          throw new SeriesNotFoundException(string.Empty, symbol);
        }

        // The header's record type decides whether each record is read as a single close value or
        // as a full open-high-low-close-volume record.
        var sdrType = Metadata.StockDataRecordType;

        using (var fs = new FileStream(FilenameDb, FileMode.Open, FileAccess.Read))
        using (var br = new BinaryReader(fs))
        {
          long startIdx = GetStartIndex(symbol);
          int length = GetNumRecords(symbol);

          fs.Seek(startIdx, SeekOrigin.Begin);

          //read all prices of the symbol in the file
          for (int i = 0; i < length; ++i)
          {
            if (sdrType == StockDataRecordType.DataPoint_1Way)
            {
              var dataItem = default(StockDataRecordSingleDataPoint);
              dataItem.ReadData(br);
              // Single-value records become flat bars, with every price equal to the close and
              // zero volume.
              bars.Add(new Bar(dataItem.date, dataItem.close, dataItem.close, dataItem.close, dataItem.close, 0));
            }
            else
            {
              var dataItem = default(StockDataRecord);
              dataItem.ReadData(br);
              bars.Add(new Bar(dataItem.date, dataItem.open, dataItem.high, dataItem.low, dataItem.close, dataItem.volume));
            }

          }
        }
      }
      finally
      {
        Instance.Lock.ExitReadLock();
      }
      return bars;
    }

    /// <summary>
    /// Gets price data from file if present, but does not consult cached series data.
    /// </summary>
    /// <param name="symbol"></param>
    /// <param name="date"></param>
    /// <param name="maxBars"></param>
    /// <returns></returns>
    public List<Bar> GetBarsToDate(string symbol, DateTime date, int maxBars)
    {
      var bars = new List<Bar>();

      Instance.Lock.EnterReadLock();
      try
      {
        if (!ContainsSymbol(symbol))
        {
          Log.Debug(@"Symbol " + symbol + @" not found in snapshot " + Path.GetFileName(filenameDb));
          return bars;
        }

        var sdrType = Metadata.StockDataRecordType;

        using (var fs = new FileStream(FilenameDb, FileMode.Open, FileAccess.Read))
        using (var br = new BinaryReader(fs))
        {
          int length = GetNumRecords(symbol);
          // An empty block returns nothing before any seek happens.
          if (length < 1)
          {
            return bars;
          }

          long startIdx = GetStartIndex(symbol);
          long endIdx = GetStopIndex(symbol);
          long recordSize = GetRecordSize();

          //fastest path -  check the last data point in the series
          fs.Seek(endIdx - (2 * recordSize), SeekOrigin.Begin);
          // The last data record sits two record sizes before the stop offset, because the final
          // record is the end marker: stop 1400 and size 40 give 1320.
          var d = ReadDate(br, sdrType);
          if (d <= date)
          {
            //get the final maxBars entries
            int itemCount = Math.Min(maxBars, length);
            // Backs up itemCount records plus the end marker. With start 1000, stop 1400, size 40,
            // 9 records and maxBars 3, it seeks to 1400 - 4 * 40 = 1240 and reads records 6, 7 and
            // 8.
            fs.Seek(endIdx - ((itemCount + 1) * recordSize), SeekOrigin.Begin);
            for (int i = 0; i < itemCount; ++i)
            {
              bars.Add(ReadBar(br, sdrType));
            }
            return bars;
          }

          // Reached only when the target date is before the last record. It returns the last
          // record on or before the date, or -1 when the date is before them all.
          var foundIdx = BinarySearchForDate(fs, br, startIdx, length, date, recordSize, sdrType);
          if (foundIdx < 0)
          {
            //not found
            return bars;
          }

          //There are record Count from start to foundidx inclusive.
          //Then start loadting from lowest Idx: max(0, foundIdx - maxBars).

          var resultCount = Math.Min(maxBars, foundIdx + 1);
          // Example: foundIdx 3 and maxBars 10 give resultCount 4 and lowIdx 0, while foundIdx 20
          // and maxBars 5 give 5 and 16.
          var lowIdx = foundIdx - resultCount + 1;

          fs.Seek(startIdx + (lowIdx * recordSize), SeekOrigin.Begin);
          for (int i = 0; i < resultCount; ++i)
          {
            bars.Add(ReadBar(br, sdrType));
          }
        }
      }
      finally
      {
        Instance.Lock.ExitReadLock();
      }
      return bars;
    }

    public List<Bar> GetBars(string symbol, DateTime fromDate = default(DateTime),
        DateTime toDate = default(DateTime), int limit = 0)
    {
      // Omitted bounds become open-ended, so a call with only a symbol returns every stored bar.
      if (fromDate == default(DateTime))
      {
        fromDate = DateTime.MinValue;
      }

      if (toDate == default(DateTime))
      {
        toDate = DateTime.MaxValue;
      }

      var bars = new List<Bar>();

      Instance.Lock.EnterReadLock();
      try
      {
        if (!ContainsSymbol(symbol))
        {
          Log.Debug(@"Symbol " + symbol + @" not found in snapshot " + Path.GetFileName(filenameDb));
          return bars;
        }

        var sdrType = Metadata.StockDataRecordType;
        var numRecords = GetNumRecords(symbol);

        if (numRecords < 1)
        {
          return bars;
        }

        long startIdx = GetStartIndex(symbol);
        long stopIdx = GetStopIndex(symbol);
        long recordSize = GetRecordSize();

        using (var fs = new FileStream(FilenameDb, FileMode.Open, FileAccess.Read))
        using (var br = new BinaryReader(fs))
        {
          // Finds the first record dated on or after fromDate; -1 means every record is earlier.
          int fromIdx = BinarySearchForDateLowerBound(fs, br, startIdx, numRecords, fromDate, recordSize, sdrType);
          if (fromIdx == -1)
          {
            return bars;
          }

          // Finds the last record dated on or before toDate; -1 means every record is later.
          int toIdx = BinarySearchForDateUpperBound(fs, br, startIdx, numRecords, toDate, recordSize, sdrType);
          if (toIdx == -1)
          {
            return bars;
          }

          // This happens when no record falls inside the range, for example when both bounds lie
          // between two adjacent records.
          if (fromIdx > toIdx)
          {
            return bars;
          }
          int availableBars = (toIdx - fromIdx) + 1;
          int resultCount = limit > 0 ? Math.Min(limit, availableBars) : availableBars;
          // The limit keeps the newest bars: fromIdx 2, toIdx 7 and limit 3 give 6 available, 3
          // returned, starting at index 5.
          int adjustedFromIdx = toIdx - resultCount + 1;

          fs.Seek(startIdx + (adjustedFromIdx * recordSize), SeekOrigin.Begin);
          for (int i = 0; i < resultCount; ++i)
          {
            bars.Add(ReadBar(br, sdrType));
          }
        }
      }
      finally
      {
        Instance.Lock.ExitReadLock();
      }
      return bars;
    }

    /// <summary>
    /// Binary searches within the fixed number of records for the last date less than
    /// or equal to the target date. 
    /// </summary>
    private int BinarySearchForDateUpperBound(FileStream fs, BinaryReader br, long startIdx, int numRecords, DateTime targetDate, long recordSize, StockDataRecordType sdrType)
    {
      int low = 0;
      int high = numRecords - 1;
      int upperIndex = -1; // Stores the index of the last date less than or equal to targetDate

      while (low <= high)
      {
        int mid = (low + high) / 2;
        fs.Seek(startIdx + (mid * recordSize), SeekOrigin.Begin);
        var d = ReadDate(br, sdrType);

        // A match keeps the search moving right, so runs of equal dates resolve to the last one.
        if (d <= targetDate)
        {
          //get the upper bound
          upperIndex = mid;
          low = mid + 1;
        }
        else
        {
          // Move to the left half
          high = mid - 1;
        }
      }
      return upperIndex;
    }

    /// <summary>
    /// Returns the first record dated on or after targetDate, moving left on a match so the
    /// earliest equal date wins. For dates [1, 3, 5, 7] and target 4 it returns 2, and -1 when all
    /// dates are earlier.
    /// </summary>
    private int BinarySearchForDateLowerBound(FileStream fs, BinaryReader br, long startIdx, int numRecords,
        DateTime targetDate, long recordSize, StockDataRecordType sdrType)
    {
      int low = 0;
      int high = numRecords - 1;
      int lowerIndex = -1; // Stores the index of the first date greater than or equal to targetDate

      while (low <= high)
      {
        int mid = (low + high) / 2;
        fs.Seek(startIdx + (mid * recordSize), SeekOrigin.Begin);
        var d = ReadDate(br, sdrType);

        if (d >= targetDate)
        {
          lowerIndex = mid;
          high = mid - 1;
        }
        else
        {
          low = mid + 1;
        }
      }
      return lowerIndex;
    }

    /// <summary>
    /// Reads one record at the current position and advances past it, so consecutive calls read
    /// consecutive bars.
    /// </summary>
    private Bar ReadBar(BinaryReader br, StockDataRecordType sdrType)
    {
      if (sdrType == StockDataRecordType.DataPoint_1Way)
      {
        var dataItem = default(StockDataRecordSingleDataPoint);
        dataItem.ReadData(br);
        return new Bar(dataItem.Date, dataItem.close, dataItem.close, dataItem.close, dataItem.close, 0);
      }
      else
      {
        var dataItem = default(StockDataRecord);
        dataItem.ReadData(br);
        return new Bar(dataItem.Date, dataItem.open, dataItem.high, dataItem.low, dataItem.close, dataItem.volume);
      }
    }

    /// <summary>
    /// Reads a whole record just to get its date, leaving the stream past that record, so callers
    /// seek before each call.
    /// </summary>
    private DateTime ReadDate(BinaryReader br, StockDataRecordType sdrType)
    {
      if (sdrType == StockDataRecordType.DataPoint_1Way)
      {
        var dataItem = default(StockDataRecordSingleDataPoint);
        dataItem.ReadData(br);
        return dataItem.Date;
      }
      else
      {
        var dataItem = default(StockDataRecord);
        dataItem.ReadData(br);
        return dataItem.Date;
      }
    }

    /// <summary>
    /// An exact match returns its index. Otherwise the loop ends with high at the last record dated
    /// before targetDate: dates [1, 3, 5, 7] and target 4 end with low 2 and high 1, returning 1,
    /// and a target before all dates returns -1.
    /// </summary>
    private int BinarySearchForDate(FileStream fs, BinaryReader br, long startIdx, int numRecords,
        DateTime targetDate, long recordSize, StockDataRecordType sdrType)
    {
      int low = 0;
      int high = numRecords - 1;
      while (low <= high)
      {
        int mid = (low + high) / 2;
        fs.Seek(startIdx + (mid * recordSize), SeekOrigin.Begin);
        DateTime d;
        if (sdrType == StockDataRecordType.DataPoint_1Way)
        {
          var dataItem = default(StockDataRecordSingleDataPoint);
          dataItem.ReadData(br);
          d = dataItem.date;
        }
        else
        {
          var dataItem = default(StockDataRecord);
          dataItem.ReadData(br);
          d = dataItem.date;
        }
        if (d == targetDate)
        {
          return mid;
        }
        if (d < targetDate)
        {
          low = (mid + 1);
        }
        else
        {
          high = (mid - 1);
        }
      }
      return high;
    }

    public override bool Equals(object obj)
    {
      var asType = obj as SnapshotInfoProxy;
      if (asType == null)
      {
        return false;
      }
      // Two proxies are equal when they name the same data file, compared case-insensitively.
      return (string.Compare(filenameDb, asType.filenameDb, true) == 0);
    }

    /// <summary>
    /// Goes through the static object.Equals, which handles null operands and identical references
    /// before calling the Equals override.
    /// </summary>
    public static bool operator ==(SnapshotInfoProxy a, SnapshotInfoProxy b) => Equals(a, b);

    public static bool operator !=(SnapshotInfoProxy a, SnapshotInfoProxy b) => !Equals(a, b);

    public override int GetHashCode() => filenameDb.GetHashCode();

    #region Disposable Support

    bool disposedValue = false;
    /// <summary>
    /// The only cleanup is unsubscribing from FileDBUpdated, and the flag makes repeated calls do
    /// nothing.
    /// </summary>
    private void Dispose(bool disposing)
    {
      if (!disposedValue)
      {
        if (disposing)
        {
          Instance.FileDBUpdated -= FileDB_FileDBUpdated;
        }
        disposedValue = true;
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    #endregion

    private SnapshotInfo subject;
    private OnDemandData onDemandData;
    private BarSeriesCache barSeriesCache;
    private string filenameDb;
    /// <summary>
    /// When false and an index file exists, the next Metadata access rereads the header.
    /// </summary>
    private bool indexMetadataInitialized;
    private IndexMetadata metadata;
  }
}
