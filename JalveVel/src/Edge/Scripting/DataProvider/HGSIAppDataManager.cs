namespace JalveVel.Edge.Scripting.DataProvider;

using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Serilog;

/// <summary>
/// Provides read access to the HGSI app's SQLite database (tbl_warehouse).
/// This database contains per-symbol data such as earnings dates, dividend dates and sector.
/// </summary>
internal class HGSIAppDataManager : IDisposable
{
    /// <summary>
    /// Created lazily by Instance; replaced with a new object once the current one is disposed.
    /// </summary>
    private static HGSIAppDataManager instance;
    private static readonly object lockObj = new();
    private SqliteConnection? connection;
    private readonly string dbPath;

    // Cache loaded symbol data to avoid repeated queries
    private readonly Dictionary<string, Dictionary<string, double>> numericCache = new();
    private readonly Dictionary<string, Dictionary<string, string>> stringCache = new();

    // Columns that should be parsed as dates (YYYYMMDD -> OA date)
    private static bool IsDateField(string colName)
    {
        return colName.Equals("fld_NextEarningsDueDate", StringComparison.OrdinalIgnoreCase) ||
               colName.Equals("fld_EarningsDate", StringComparison.OrdinalIgnoreCase) ||
               colName.Equals("fld_ExDividendDate", StringComparison.OrdinalIgnoreCase) ||
               colName.Equals("fld_DateOfThatQuarter", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Sector code lookup for fld_Sector text values.</summary>
    private static readonly Dictionary<string, int> SectorCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Aerospace"] = 1, ["Auto-Tires-Trucks"] = 2, ["Basic Materials"] = 3,
        ["Business Services"] = 4, ["Computer and Technology"] = 5, ["Conglomerates"] = 6,
        ["Construction"] = 7, ["Consumer Discretionary"] = 8, ["Consumer Staples"] = 9,
        ["Finance"] = 10, ["Industrial Products"] = 11, ["Medical"] = 12,
        ["Oils-Energy"] = 13, ["Retail-Wholesale"] = 14, ["Transportation"] = 15,
        ["Utilities"] = 16, ["Unclassified"] = 17, ["INDICES"] = 18,
    };

    /// <summary>
    /// Returns null, and caches nothing, when the registry path is missing or the file does not
    /// exist, so each later access checks again.
    /// </summary>
    public static HGSIAppDataManager? Instance
    {
        get
        {
            if (instance == null || instance.disposed)
            {
                lock (lockObj)
                {
                    // Checked again under the lock so two threads racing past the first test build
                    // only one instance.
                    if (instance == null || instance.disposed)
                    {
                        string? dbPath = GetDbPathFromRegistry();
                        if (dbPath == null || !File.Exists(dbPath))
                        {
                            Log.Debug("HGSI app database not found");
                            return null;
                        }
                        instance = new HGSIAppDataManager(dbPath);
                    }
                }
            }
            return instance;
        }
    }

    /// <summary>Reads the HGSI app database path from the Windows registry.</summary>
    private static string? GetDbPathFromRegistry()
    {
        try
        {
            const string regPath = @"Software\Industry Monitors\HGSv8\";
            using var key = Registry.CurrentUser.OpenSubKey(regPath);
            if (key != null)
            {
                object? val = key.GetValue("DataPath");
                if (val != null)
                {
                    // The registry value is a folder; the database file sits under its Data
                    // subfolder.
                    return Path.Combine(val.ToString(), @"Data\HGSStocks.db3");
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Failed to read HGSI registry key");
        }
        return null;
    }

    /// <summary>Private constructor — use Instance property.</summary>
    private HGSIAppDataManager(string dbPath)
    {
        this.dbPath = dbPath;
    }

    /// <summary>
    /// Opens (or returns existing) connection to the HGSI app database.
    /// </summary>
    private SqliteConnection GetConnection()
    {
        if (connection == null)
        {
            // Opened read-only, so this class can never write to the app's database.
            connection = new SqliteConnection("Data Source=" + dbPath + ";Mode=ReadOnly");
            connection.Open();
        }
        return connection;
    }

    /// <summary>
    /// Gets a numeric value from the HGSI app database for the given symbol and field.
    /// Returns NaN if the field is missing or the symbol is not found.
    /// Dates are converted to OA date format for backtest compatibility.
    /// </summary>
    public double GetValue(string symbol, string fieldName)
    {
        string upperSymbol = symbol.ToUpperInvariant();
        // Loading first means a symbol with no row still gets empty cache entries, and the lookups
        // below simply miss.
        EnsureSymbolLoaded(upperSymbol);

        if (numericCache.TryGetValue(upperSymbol, out Dictionary<string, double>? dict) &&
            dict.TryGetValue(fieldName, out double val))
        {
            return val;
        }

        // NaN, not zero, marks a missing value, so callers can tell "absent" from a real 0.
        return double.NaN;
    }

    /// <summary>
    /// Gets a string value from the HGSI app database for the given symbol and field.
    /// </summary>
    public string? GetStringValue(string symbol, string fieldName)
    {
        string upperSymbol = symbol.ToUpperInvariant();
        EnsureSymbolLoaded(upperSymbol);

        if (stringCache.TryGetValue(upperSymbol, out Dictionary<string, string>? dict) &&
            dict.TryGetValue(fieldName, out string? val))
        {
            return val;
        }

        return null;
    }

    /// <summary>
    /// Gets the sector code for a symbol, mapping the text name to a numeric code
    /// via the SectorCodes table.
    /// </summary>
    public double GetSectorCode(string symbol)
    {
        string? sectorName = GetStringValue(symbol, "fld_Sector");
        // Sector names match without regard to case; any name not in the table yields NaN.
        if (sectorName != null && SectorCodes.TryGetValue(sectorName, out int code))
        {
            return code;
        }
        return double.NaN;
    }

    /// <summary>
    /// Gets the sector name from a numeric code via the SectorCodes table.
    /// </summary>
    public static string? GetSectorName(int code)
    {
        // Linear scan is fine for 18 entries; codes are unique, so the first match is the only
        // one.
        foreach (var kvp in SectorCodes)
        {
            if (kvp.Value == code)
                return kvp.Key;
        }
        return null;
    }

    /// <summary>
    /// Loads all columns for a symbol into the cache if not already loaded.
    /// </summary>
    private void EnsureSymbolLoaded(string upperSymbol)
    {
        // Only numericCache is checked; LoadSymbol always fills both caches together, even on
        // error, so a failed or empty lookup is never retried until InvalidateCache.
        if (numericCache.ContainsKey(upperSymbol))
            return;

        LoadSymbol(upperSymbol);
    }

    private void LoadSymbol(string symbol)
    {
        var numericData = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var stringData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            SqliteConnection conn = GetConnection();

            // Query the row matching our symbol; the column name to match is fld_symbol
            using var cmd = new SqliteCommand("SELECT * FROM tbl_warehouse WHERE fld_symbol = @Symbol", conn);
            cmd.Parameters.Add("@Symbol", SqliteType.Text).Value = symbol;

            using SqliteDataReader reader = cmd.ExecuteReader();
            // Only the first matching row is used; duplicate symbol rows are ignored.
            if (reader.Read())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    string colName = reader.GetName(i);
                    // NULL columns are left out of both caches, so they read as NaN or null.
                    if (reader.IsDBNull(i))
                        continue;

                    // The declared column type decides text versus number; a missing type name
                    // falls through to the numeric branch.
                    string typeName = reader.GetDataTypeName(i)?.ToUpperInvariant() ?? "";
                    if (typeName.Contains("VARCHAR") || typeName.Contains("TEXT"))
                    {
                        string textVal = reader.GetString(i);
                        stringData[colName] = textVal;

                        // Handle date fields: convert YYYYMMDD to OA date for backtest compat
                        if (IsDateField(colName) && TryParseDateToOADate(textVal, out double oaDate))
                        {
                            numericData[colName] = oaDate;
                        }
                    }
                    else
                    {
                        // Numeric types (INTEGER, REAL, etc.)
                        try
                        {
                            double num = reader.GetDouble(i);
                            // Treat extreme negatives as missing
                            if (num <= -1e36)
                                num = double.NaN;
                            numericData[colName] = num;
                        }
                        catch
                        {
                            // Values that cannot be read as numbers are skipped
                        }
                    }
                }
            }
        }
        catch (SqliteException sqlEx)
        {
            Log.Error(sqlEx, "HGSI app database SQLite error for symbol={Symbol}", symbol);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "HGSI app database error for symbol={Symbol}", symbol);
        }

        // Stored even when the query threw, which caches the failure as "no data" for this symbol.
        numericCache[symbol] = numericData;
        stringCache[symbol] = stringData;
    }

    /// <summary>
    /// Parses a YYYYMMDD date string into an OA date double.
    /// Returns false if the string is not a valid YYYYMMDD format.
    /// </summary>
    private static bool TryParseDateToOADate(string? dateStr, out double oaDate)
    {
        oaDate = double.NaN;
        // Exactly eight characters are required, so "2024-03-15" or "2024315" give false.
        if (dateStr == null || dateStr.Length != 8)
            return false;

        // "YYYYMMDD" fast path
        if (int.TryParse(dateStr.AsSpan(0, 4), out int year) &&
            int.TryParse(dateStr.AsSpan(4, 2), out int month) &&
            int.TryParse(dateStr.AsSpan(6, 2), out int day))
        {
            try
            {
                // Out-of-range parts, such as month 13 or February 30, throw here and give false.
                var dt = new DateTime(year, month, day);
                oaDate = dt.ToOADate();
                return true;
            }
            catch
            {
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Checks if a column name is a known valid column in the tbl_warehouse schema.
    /// </summary>
    public bool IsValidColumn(string fieldName)
    {
        EnsureValidColumns();
        return validColumns.Contains(fieldName);
    }

    private HashSet<string>? validColumns;

    private void EnsureValidColumns()
    {
        // The schema is read once per instance; InvalidateCache does not reset it.
        if (validColumns != null) return;

        validColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            SqliteConnection conn = GetConnection();
            using var cmd = new SqliteCommand("PRAGMA table_info(tbl_warehouse)", conn);
            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                string colName = reader.GetString(1); // name column (index 1)
                validColumns.Add(colName);
            }
        }
        catch (Exception ex)
        {
            // After a failed read the set stays empty and is still cached, so every column reads
            // as invalid.
            Log.Error(ex, "Failed to read tbl_warehouse schema");
        }
    }

    /// <summary>
    /// Invalidates cached data so it will be reloaded on next access.
    /// </summary>
    public void InvalidateCache()
    {
        // Only row data is cleared; the open connection and validColumns are kept.
        numericCache.Clear();
        stringCache.Clear();
    }

    public void Dispose()
    {
        if (!disposed)
        {
            connection?.Close();
            connection?.Dispose();
            connection = null;
            disposed = true;
        }
    }

    private bool disposed;
}
