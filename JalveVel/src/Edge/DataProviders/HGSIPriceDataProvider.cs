using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using JalveVel.DataProviders;
using JalveVel.Edge.Scripting.DataProvider;

// HGS Intelligence Monitor data provider for the JalveVel indicator engine.
//
// HGSI keeps its database in a folder recorded under the per-user registry:
//   HKCU\Software\Industry Monitors\HGSv8 : DataPath
// Prices are read from Data\HGSStocks.db3 (relative to that folder).

namespace JalveVel.Edge.DataProviders
{
    /// <summary>
    /// Reads end-of-day prices and company names from the HGSI SQLite database; every query method
    /// opens its own connection, so none depends on Initialize having been called.
    /// </summary>
    public sealed class HGSIPriceDataProvider : PriceDataProvider
    {
        public const string GlobalName = "HGSI";

        /// <summary>
        /// Guards Initialize so repeated calls create only one connection; Dispose resets it so a
        /// later Initialize creates a new one.
        /// </summary>
        private bool initialized = false;
        private SqliteConnection connection;
        /// <summary>
        /// Stays empty unless the registry names a folder and Data\HGSStocks.db3 exists under it;
        /// every query method checks this first and returns empty results instead of throwing.
        /// </summary>
        private string stockDbFilename = string.Empty;
        /// <summary>
        /// Holds the registry value even when the database file is missing there, which lets the
        /// detection log tell "folder without database" apart from "not detected".
        /// </summary>
        private string dataDir = string.Empty;

        // Presence is logged once per process: this constructor is instantiated freshly for every provider lookup.
        private static bool detectionLogged = false;

        #region Properties

        public string StockDbFilename
        {
            get { return stockDbFilename; }
        }

        /// <summary>The registered HGSI data folder (the HGSv8 DataPath value) -  empty when HGSI is not detected.</summary>
        public string DataDir
        {
            get { return dataDir; }
        }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Probes the registry and the file system on every construction; a missing key, a missing
        /// value or a missing file leaves the provider empty but usable.
        /// </summary>
        public HGSIPriceDataProvider()
        {
            Name = GlobalName;
            Description = "Gets EOD Price data from a local HGSI database";

            // The current registry path is HGSv8 under HKEY_CURRENT_USER. The value name for the data path is DataPath.
            RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Industry Monitors\\HGSv8\\");
            if (key != null)
            {
                object dataPathValue = key.GetValue("DataPath");
                if(dataPathValue != null)
                {
                    // The value is converted with ToString, so a non-string registry value still
                    // gives a path; the file check below decides whether it is used.
                    dataDir = dataPathValue.ToString();
                    string testFile = Path.Combine(dataDir, "Data", "HGSStocks.db3");
                    if(File.Exists(testFile))
                    {
                        stockDbFilename = testFile;
                    }
                }

            }

            // Runs after both fields are set, because the message it picks depends on which of
            // them ended up non-empty.
            logDetectionOnce();

        }

        // One log line per process on the detection result: which folder is in use, a present-but-empty folder, or HGSI absent.
        private void logDetectionOnce()
        {
            // The static flag is not synchronized, so two providers built at the same moment on
            // different threads could each log once.
            if (detectionLogged)
            {
                return;
            }
            detectionLogged = true;

            if (!string.IsNullOrEmpty(stockDbFilename))
            {
                Log.Information("HGSI: price database found under {DataDir}", dataDir);
            }
            else if (!string.IsNullOrEmpty(dataDir))
            {
                Log.Warning("HGSI: registered data folder is {DataDir} but it holds no price database - HGSI will return no data", dataDir);
            }
            else
            {
                Log.Debug("HGSI: not detected for this Windows account (no DataPath under HKCU\\Software\\Industry Monitors\\HGSv8) - HGSI will return no data");
            }
        }

        #endregion Constructors

        #region HGSI specific methods

        internal override DataManagerBase DataManager
        {
            get { return new PriceDataProviderDataManager(this); }
        }

        public override void Initialize()
        {
            if (!initialized)
            {
                base.Initialize();
                // Built with an empty Data Source when no database was found; the connection is
                // only created here, not opened.
                connection = new SqliteConnection("Data Source=" + StockDbFilename);
                initialized = true;
            }
        }

        public override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                if (connection != null)
                {
                    connection.Dispose();
                    connection = null;

                    // Reset only when a connection existed, so disposing a provider that was never
                    // initialized leaves the flag as it was.
                    initialized = false;
                }
            }
        }

        /// <summary>Returns the HGSI database version (tbl_info key "version"), or "Unavailable". Opens its own short-lived connection so it can be
        /// called before Initialize.</summary>
        public string getDBVersion()
        {
            // Checked first so a missing database gives "Unavailable" without an exception being
            // thrown and logged.
            if (string.IsNullOrEmpty(StockDbFilename)) { return "Unavailable"; }
            try
            {
                using (var conn = new SqliteConnection("Data Source=" + StockDbFilename))
                {
                    conn.Open();
                    using (var command = new SqliteCommand("SELECT fld_value FROM tbl_info WHERE fld_key='version'", conn))
                    {
                        // ExecuteScalar returns null when tbl_info has no "version" row; that case
                        // also becomes "Unavailable".
                        return command.ExecuteScalar()?.ToString() ?? "Unavailable";
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning(e, "HGSI: could not read the database version under {DataDir}", dataDir);
                return "Unavailable";
            }
        }

        #endregion HGSI specific methods

        #region Abstract method implementations

        public override List<SymbolInfo> GetAllSymbols()
        {
            // Always returns an empty list, even when the database is present.
            return new List<SymbolInfo>();
        }

        /// <summary>
        /// Calculates the split factor for a given date based on the provided split dates and factors.
        /// </summary>
        /// <param name="dateSearch">The date to search for.</param>
        /// <param name="splitDates">A list of dates when splits occurred.</param>
        /// <param name="splitFactors">A list of corresponding split factors.</param>
        /// <returns>
        /// The split factor corresponding to the provided date. Returns 1 if no splits apply.
        /// </returns>
        public static double GetSplitFactorForDate(DateTime dateSearch, List<DateTime> splitDates, List<double> splitFactors)
        {
            double factor = 1.0;
            int dateIndex = 0;
            bool found = false;

            // Start searching from the last entry (the earliest split, as the lists are in descending date order).
            dateIndex = splitDates.Count - 1;

            for (; dateIndex >= 0; dateIndex--)
            {
                // Strict comparison: a price dated on the split day itself counts as already split
                // and is not adjusted by that split.
                if (dateSearch < splitDates[dateIndex])
                {
                    found = true;
                    break;
                }
            }

            // If a split date was found later than dateSearch, use the corresponding factor.
            if (found)
            {
                // This factor already folds in every later split, because FetchSplitData
                // multiplies them together while it reads newest first.
                factor = splitFactors[dateIndex];
            }

            return factor;
        }

        /// <summary>
        /// Retrieves the full price history for a given symbol.
        /// </summary>
        public override PriceDataCollection GetPrices(string symbol)
        {
            // A default DateTime and a limit of -1 are the markers the overload below turns into
            // "no bound".
            return GetPrices(symbol, new DateTime(), new DateTime(), -1);
        }

        /// <summary>
        /// Retrieves the price history for a given symbol within a specified date range and limit.
        /// </summary>
        public override PriceDataCollection GetPrices(string symbol, DateTime from, DateTime to, int limit)
        {
            // Set default date range and limits.
            if (from == new DateTime())
            {
                from = DateTime.MinValue;
            }

            if (to == new DateTime())
            {
                to = DateTime.MaxValue;
            }

            if (limit < 0)
            {
                // A negative limit becomes int.MaxValue, so the helpers below always get limit >
                // -1 and always take the descending-then-reverse path with a LIMIT clause.
                limit = int.MaxValue;
            }

            // Create the container for our price data.
            PriceDataCollection prices = new PriceDataCollection();

            // Exit immediately if there is no stock database file.
            if (string.IsNullOrEmpty(StockDbFilename))
            {
                // A missing database returns an empty collection with no Name set and logs
                // nothing.
                return prices;
            }

            // Special handling for the SPX symbol.
            var symbolAdj = symbol.ToUpperInvariant();
            // The comparison ignores case on the raw symbol, so "spx" also maps to "$SPX"; every
            // other symbol is only upper-cased.
            if (string.Compare(symbol, "SPX", true) == 0)
            {
                symbolAdj = "$SPX";
            }

            // Build the connection string to the HGSI database.
            string connectionString = $"Data Source={StockDbFilename}";
            try
            {
                // Open the connection to the HGSI database.
                using (SqliteConnection externalConnection = new SqliteConnection(connectionString))
                {
                    externalConnection.Open();

                    // Convert dates using the HGSI date encoding.
                    double beginDate = HgsiDateConverter.EncodeDate(from.Date);
                    double endDate = HgsiDateConverter.EncodeDate(to.Date);

                    // Retrieve split adjustments.
                    var (splitDates, splitFactors) = FetchSplitData(externalConnection, symbolAdj, from, to, limit);

                    // Retrieve price data and apply split adjustments.
                    FetchPriceData(externalConnection, symbolAdj, from, to, limit, prices, (splitDates, splitFactors));

                    // Fetch the company name.
                    string symbolName = getSymbolName(externalConnection, symbolAdj);
                    prices.Name = symbolName;
                }
            }
            catch (SqliteException ex)
            {
                // FetchPriceData wraps its errors in ApplicationException, so they land in the
                // general catch below. Any failure is logged and the collection is returned with
                // whatever it held at that point.
                Log.Error(ex, $"SQLite error while fetching symbol: [{symbol}] {symbolAdj}, from: {from}, to: {to}, limit: {limit}");
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Exception caught while fetching symbol: [{symbol}] {symbolAdj}, from: {from}, to: {to}, limit: {limit}");
            }

            return prices;
        }

        /// <summary>
        /// Retrieves the company name associated with the specified stock symbol from the database.
        /// </summary>
        /// <remarks>If the database file is not specified or an error occurs while accessing the
        /// database, an empty string is returned.</remarks>
        /// <param name="connection">The SQLite database connection to use for the query. Must be open and valid.</param>
        /// <param name="symbol">The stock symbol for which to retrieve the company name.</param>
        /// <returns>The company name corresponding to the specified stock symbol, or an empty string if the symbol is not found,
        /// the database is unavailable, or an error occurs during retrieval.</returns>
        private string getSymbolName(SqliteConnection connection, string symbol)
        {
            // If the database filename hasn't been set, there's nothing for us to do.
            if (string.IsNullOrEmpty(StockDbFilename))
            {
                return string.Empty;
            }

            string name = string.Empty;
            try
            {
                // Runs on the caller's connection, so it must already be open; the parameter
                // avoids quoting problems in the symbol.
                using var command = new SqliteCommand("SELECT fld_name FROM tbl_symbols WHERE fld_symbol = @Symbol", connection);
                command.Parameters.Add("@Symbol", SqliteType.Text).Value = symbol;
                object queryResult = command.ExecuteScalar();
                if (queryResult != null)
                {
                    name = queryResult.ToString();
                }
            }
            catch (SqliteException ex)
            {
                Log.Error(ex, "SQLite error while retrieving name for symbol: [" + symbol + "]");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while retrieving name for symbol: [" + symbol + "]");
            }

            return name;
        }

        /// <summary>
        /// Populates the company name for each SymbolInfo object in the provided list by retrieving the corresponding
        /// company name from the underlying database using the symbol's identifier.
        /// </summary>
        /// <remarks>If the 'StockDbFilename' property is not set or the database cannot be accessed,
        /// the method logs an error or warning and leaves the company names unchanged. The method treats the symbol
        /// 'SPX' as a special case, ensuring compatibility with indexed data sources.</remarks>
        /// <param name="symbolInfos">A list of SymbolInfo objects whose Name properties will be set to the company name corresponding to their
        /// symbol. Cannot be null.</param>
        public override void PopulateCompanyNames(List<SymbolInfo> symbolInfos)
        {
            if (string.IsNullOrEmpty(StockDbFilename))
            {
                Log.Warning("StockDbFilename is not set; skipping company name population.");
                return;
            }

            string connectionString = "Data Source=" + StockDbFilename;
            try
            {
                using var connection = new SqliteConnection(connectionString);
                connection.Open();

                foreach (SymbolInfo symbolInfo in symbolInfos)
                {
                    // Throws on a null Symbol; that exception is caught below and stops the loop
                    // early.
                    var symbolAdj = symbolInfo.Symbol.ToUpperInvariant();
                    // Special handling for SPX to ensure compatibility with indexed data sources
                    if (string.Compare(symbolInfo.Symbol, "SPX", true) == 0)
                    {
                        symbolAdj = "$SPX";
                    }

                    // Query the database for the company name corresponding to the given symbol.
                    string name = getSymbolName(connection, symbolAdj);
                    // An unknown symbol overwrites Name with an empty string rather than leaving
                    // it unchanged.
                    symbolInfo.Name = name;
                }
            }
            catch (SqliteException ex)
            {
                Log.Error(ex, "SQLite error while populating company names.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while populating company names.");
            }
        }

        /// <summary>
        /// Returns splits in descending date order together with running products. Example: splits
        /// read newest first with hi/lo 2/1 and then 3/1 give factors 0.5 and then 1/6 ≈ 0.1667.
        /// </summary>
        private (List<DateTime> splitDates, List<double> splitFactors) FetchSplitData(SqliteConnection connection, string symbol, DateTime from, DateTime to, int limit)
        {
            var splitFactors = new List<double>();
            var splitDates = new List<DateTime>();

            // SQL query to fetch split data, most recent first.
            string splitQuery = @"
        SELECT fld_date, fld_splithi, fld_splitlo 
        FROM tbl_splits 
        WHERE fld_symbol = @Symbol 
          AND fld_date >= @From 
        ORDER BY fld_date DESC";

            if (limit > -1)
            {
                // A limit here counts split rows, not price rows; if it cuts off older splits,
                // prices before them are not adjusted for those splits.
                splitQuery += " LIMIT @Limit";
            }

            using (SqliteCommand cmd = new SqliteCommand(splitQuery, connection))
            {
                cmd.Parameters.Add("@Symbol", SqliteType.Text).Value = symbol;
                cmd.Parameters.Add("@From", SqliteType.Real).Value = HgsiDateConverter.EncodeDate(from.Date);
                cmd.Parameters.Add("@To", SqliteType.Real).Value = HgsiDateConverter.EncodeDate(to.Date);
                if (limit > -1)
                {
                    cmd.Parameters.Add("@Limit", SqliteType.Integer).Value = limit;
                }

                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    // Initialize split adjustment factors as ratios
                    double factorHigh = 1.0;
                    double factorLow = 1.0;

                    while (reader.Read())
                    {
                        double encodedDate = reader.GetDouble(reader.GetOrdinal("fld_date"));
                        double currentSplitHigh = reader.GetDouble(reader.GetOrdinal("fld_splithi"));
                        double currentSplitLow = reader.GetDouble(reader.GetOrdinal("fld_splitlo"));
                        DateTime currentSplitDate = HgsiDateConverter.DecodeDate(encodedDate);

                        factorHigh *= currentSplitHigh;
                        factorLow *= currentSplitLow;

                        // The ratio is lo/hi of the accumulated products; CalculateSplitFactor's
                        // caller multiplies prices by it and divides volume by it.
                        double factor = factorLow / factorHigh;
                        splitDates.Add(currentSplitDate);
                        splitFactors.Add(factor);
                    }
                }
            }

            return (splitDates, splitFactors);
        }

        /// <summary>
        /// Throws ApplicationException on any query failure. Rows are added to pdc in ascending
        /// date order on both paths, and the limit keeps the newest 'limit' rows.
        /// </summary>
        private void FetchPriceData(SqliteConnection connection, string symbol, DateTime from, DateTime to, int limit, PriceDataCollection pdc, (List<DateTime> splitDates, List<double> splitFactors) splitData)
        {
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            if (string.IsNullOrWhiteSpace(symbol))
            {
                throw new ArgumentException("Symbol cannot be null or empty.", nameof(symbol));
            }

            // Throws ArgumentException when the range is inverted; GetPrices catches the wrapped
            // exception and returns an empty collection.
            if (from > to)
            {
                throw new ArgumentException("'from' date cannot be later than 'to' date.");
            }

            if (limit < -1)
            {
                throw new ArgumentOutOfRangeException(nameof(limit), "Limit must be -1 (no limit) or a positive integer.");
            }

            // Determine the ORDER BY clause and LIMIT clause based on the 'limit' parameter
            // This approach mimics the legacy ADO.NET implementation by attempting to fetch the most recent 'limit' records
            // and then reversing the order to maintain chronological consistency.
            string orderByClause;
            string limitClause = "";

            if (limit > -1)
            {
                // If a limit is specified, order by date descending to get the most recent records
                orderByClause = "ORDER BY fld_date DESC";
                // With a limit, rows are read newest first so that LIMIT keeps the most recent
                // ones; the list is reversed further down.
                limitClause = "LIMIT @Limit";
            }
            else
            {
                // If no limit, order by date ascending to get all records in chronological order
                orderByClause = "ORDER BY fld_date ASC";
            }

            // Construct the SQL query with the appropriate ORDER BY and LIMIT clauses
            string sql = $@"
        SELECT fld_date, fld_open, fld_high, fld_low, fld_close, fld_volume 
        FROM tbl_price 
        WHERE fld_symbol = @Symbol 
          AND fld_date >= @From 
          AND fld_date < (@To + 1.0)
        {orderByClause}
        {limitClause}";

            try
            {
                using (SqliteCommand cmd = new SqliteCommand(sql, connection))
                {
                    // Add parameters to prevent SQL injection and handle data types appropriately
                    cmd.Parameters.Add("@Symbol", SqliteType.Text).Value = symbol;
                    cmd.Parameters.Add("@From", SqliteType.Real).Value = HgsiDateConverter.EncodeDate(from.Date);
                    cmd.Parameters.Add("@To", SqliteType.Real).Value = HgsiDateConverter.EncodeDate(to.Date);

                    if (limit > -1)
                    {
                        cmd.Parameters.Add("@Limit", SqliteType.Integer).Value = limit;
                    }

                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        List<PriceData> tempPrices = new List<PriceData>();

                        while (reader.Read())
                        {
                            // Decode the date from the encoded format
                            DateTime date = HgsiDateConverter.DecodeDate(reader.GetDouble(reader.GetOrdinal("fld_date")));

                            // Ensure the date falls within the specified range
                            if (date >= from && date <= to)
                            {
                                double splitFactor = GetSplitFactorForDate(date, splitData.splitDates, splitData.splitFactors);

                                PriceData pd = new PriceData()
                                {
                                    Date = date,
                                    Open = splitFactor * reader.GetDouble(reader.GetOrdinal("fld_open")),
                                    High = splitFactor * reader.GetDouble(reader.GetOrdinal("fld_high")),
                                    Low = splitFactor * reader.GetDouble(reader.GetOrdinal("fld_low")),
                                    Close = splitFactor * reader.GetDouble(reader.GetOrdinal("fld_close")),
                                    Vol = (1 / splitFactor) * reader.GetDouble(reader.GetOrdinal("fld_volume"))
                                };

                                tempPrices.Add(pd);
                            }
                        }

                        // Since we fetched the data in descending order (to get the most recent 'limit' records),
                        // we need to reverse it to maintain chronological order.
                        if (limit > -1)
                        {
                            // Reverses only the descending query result; the ascending path is
                            // already in order.
                            tempPrices.Reverse();
                        }

                        // Add the fetched and adjusted price data to the collection
                        pdc.AddRange(tempPrices);
                    }
                }
            }
            catch (SqliteException sqlEx)
            {
                Log.Error(sqlEx, $"SQLite error while fetching price data for symbol: [{symbol}], from: {from}, to: {to}");
                // Wraps the error so callers see one exception type, keeping the original as the
                // inner exception.
                throw new ApplicationException("An error occurred while accessing the SQLite database.", sqlEx);
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Exception caught while fetching price data for symbol: [{symbol}], from: {from}, to: {to}");
                throw new ApplicationException("An unexpected error occurred while fetching price data.", ex);
            }
        }

        #endregion Abstract method implementations

        #region ConfigurationDefinition methods

        /// <summary>
        /// Indicates whether the provider is available for use. The provider is always available.
        /// </summary>
        /// <returns>true if the provider is available; otherwise, false.</returns>
        public override bool IsAvailable()
        {
            // Reports available even when no database was found; in that case queries return empty
            // results.
            return true;
        }

        /// <summary>
        /// Determines whether the provider supports configuration. This provider does not require configuration.
        /// </summary>
        /// <returns>false, indicating that no configuration is needed.</returns>
        public override bool IsConfigurable()
        {
            return false;
        }

        /// <summary>
        /// Determines whether the provider is selectable for a symbol. It is always selectable.
        /// </summary>
        /// <returns>true, indicating that the provider can be selected.</returns>
        public override bool IsSelectable()
        {
            return true;
        }

        /// <summary>
        /// Indicates whether the provider is restricted. This provider is not restricted.
        /// </summary>
        /// <returns>false, meaning it is not restricted.</returns>
        public override bool IsRestricted()
        {
            return false;
        }

        /// <summary>
        /// Indicates whether the provider supplies symbol lists. This provider does not provide symbol lists.
        /// </summary>
        /// <returns>false, indicating that no symbol lists are provided.</returns>
        public override bool ProvidesSymbolLists()
        {
            return false;
        }
        #endregion ConfigurationDefinition methods
    }
}
