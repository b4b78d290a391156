namespace JalveVel.Edge.Scripting.DataProvider;

using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using Serilog;

/// <summary>
/// Provides read access to the HGSI warehouse SQLite database.
/// This database contains daily per-symbol data keyed by date.
/// </summary>
internal class HGSIWarehouseDataManager : IDisposable
{
    private static HGSIWarehouseDataManager instance;
    private static readonly object lockObj = new();
    private SqliteConnection? connection;
    private readonly string dbPath;

    public static HGSIWarehouseDataManager? Instance
    {
        get
        {
            // Same double-checked lazy creation as the app database manager; null when the file is
            // absent.
            if (instance == null || instance.disposed)
            {
                lock (lockObj)
                {
                    if (instance == null || instance.disposed)
                    {
                        string dbPath = GetDefaultDbPath();
                        if (!File.Exists(dbPath))
                        {
                            Log.Debug("HGSI Warehouse database not found at {Path}", dbPath);
                            return null;
                        }
                        instance = new HGSIWarehouseDataManager(dbPath);
                    }
                }
            }
            return instance;
        }
    }

    private static string GetDefaultDbPath()
    {
        // Fixed location; there is no registry or setting lookup for this database.
        return @"C:\JalveVelData\HGSIWarehouse.db";
    }

    /// <summary>Private constructor — use Instance property.</summary>
    private HGSIWarehouseDataManager(string dbPath)
    {
        this.dbPath = dbPath;
    }

    /// <summary>
    /// Opens (or returns existing) connection to the HGSI warehouse database.
    /// </summary>
    private SqliteConnection GetConnection()
    {
        if (connection == null)
        {
            connection = new SqliteConnection($"Data Source={dbPath};Mode=ReadOnly");
            connection.Open();
        }
        return connection;
    }

    /// <summary>
    /// Gets data for a specific symbol and warehouse field from the SQLite warehouse DB.
    /// Returns data as OA dates (double) for consistency with the backtest engine.
    /// </summary>
    /// <param name="symbol">Stock symbol (e.g., "AAPL")</param>
    /// <param name="fieldName">Warehouse column name (e.g., "ad_letter_rank", "earnings_due")</param>
    /// <returns>CommonDataProvider with data, or empty if not found</returns>
    public CommonDataProvider GetData(string symbol, string fieldName)
    {
        var cdp = CommonDataProvider.Empty;

        try
        {
            SqliteConnection conn = GetConnection();

            // Validate the field name to prevent SQL injection — we use it as a column name
            // which cannot be parameterized in SQL.
            if (!IsValidColumnName(fieldName))
            {
                Log.Warning("HGSI_DATA: Invalid field name '{FieldName}'", fieldName);
                return cdp;
            }

            string sqlExpr = GetTextToNumericExpression(fieldName);
            // Rows are filtered on the raw column being non-NULL, but the converted expression may
            // still be NULL; those rows are skipped below.
            string sql = $@"SELECT date, {sqlExpr} FROM warehouse WHERE symbol = @Symbol AND {fieldName} IS NOT NULL ORDER BY date";

            using var cmd = new SqliteCommand(sql, conn);
            // Symbols are upper-cased, so the table must store them in upper case to match.
            cmd.Parameters.Add("@Symbol", SqliteType.Text).Value = symbol.ToUpperInvariant();

            using SqliteDataReader reader = cmd.ExecuteReader();

            var dates = new List<double>();
            var values = new List<double>();

            while (reader.Read())
            {
                string dateStr = reader.GetString(0); // YYYYMMDD
                // Rows whose date is not eight-digit YYYYMMDD are skipped silently.
                if (TryParseWarehouseDate(dateStr, out DateTime dt) && !reader.IsDBNull(1))
                {
                    double val;
                    try
                    {
                        val = reader.GetDouble(1);
                    }
                    catch
                    {
                        // A value that cannot be read as a double skips the whole row so dates and
                        // values stay the same length.
                        continue;
                    }
                    dates.Add(dt.ToOADate());
                    values.Add(val);
                }
            }

            if (dates.Count > 0)
            {
                // Built only when at least one row survives; otherwise the Empty provider is
                // returned.
                cdp = new CommonDataProvider(null);
                // Create zero-filled arrays for O, H, L, C, V and pass our data as the date axis
                var dateArray = dates.ToArray();
                var valArray = values.ToArray();
                var zeros = new double[dates.Count];
                // The value goes in the close slot (index 3) and dates in slot 5; open, high, low
                // and volume share one zero array.
                double[][] data = { zeros, zeros, zeros, valArray, zeros, dateArray };
                cdp.LoadBinary(data);
            }
        }
        catch (SqliteException sqlEx)
        {
            Log.Error(sqlEx, "HGSI Warehouse SQLite error for symbol={Symbol}, field={Field}", symbol, fieldName);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "HGSI Warehouse error for symbol={Symbol}, field={Field}", symbol, fieldName);
        }

        return cdp;
    }

    /// <summary>
    /// Returns a SQL expression that converts text values to numeric using CASE statements.
    /// For date fields stored as YYYY-MM-DD TEXT, converts to OA dates.
    /// Returns the raw column name for columns that are already numeric.
    /// </summary>
    private static string GetTextToNumericExpression(string fieldName)
    {
        // The switch is case-sensitive: "AD_LETTER_RANK" falls to the default branch and returns
        // raw text instead of a rank code.
        return fieldName switch
        {
            // Categorical/textual fields -> numeric codes
            "ad_letter_rank" => "CASE ad_letter_rank WHEN 'A' THEN 5 WHEN 'B' THEN 4 WHEN 'C' THEN 3 WHEN 'D' THEN 2 WHEN 'E' THEN 1 ELSE NULL END",
            "ad_direction" => "CASE ad_direction WHEN 'Up' THEN 1 WHEN 'Down' THEN -1 WHEN 'Unchanged' THEN 0 ELSE NULL END",
            "ad_velocity_dir" => "CASE ad_velocity_dir WHEN 'Up' THEN 1 WHEN 'Down' THEN -1 WHEN 'Unchanged' THEN 0 ELSE NULL END",

            // Boolean string fields
            "bongo_daily" => "CASE bongo_daily WHEN 'Yes' THEN 1 WHEN 'No' THEN 0 ELSE NULL END",
            "bongo_weekly" => "CASE bongo_weekly WHEN 'Yes' THEN 1 WHEN 'No' THEN 0 ELSE NULL END",
            "is_optionable" => "CASE is_optionable WHEN 'Yes' THEN 1 WHEN 'No' THEN 0 ELSE NULL END",
            "is_common_stock" => "CASE is_common_stock WHEN 'Yes' THEN 1 WHEN 'No' THEN 0 ELSE NULL END",
            "vpa_signal" => "CASE vpa_signal WHEN 'Yes' THEN 1 WHEN 'No' THEN 0 ELSE NULL END",

            // Date fields (YYYY-MM-DD TEXT) -> OA date via julianday().
            // NULL, empty, or malformed date values remain NULL (truly missing).
            "earnings_due" => "CASE WHEN length(earnings_due) = 10 THEN julianday(earnings_due) - 2415018.5 ELSE NULL END",
            "qeps_date" => "CASE WHEN length(qeps_date) = 10 THEN julianday(qeps_date) - 2415018.5 ELSE NULL END",
            "hi_52wk_date" => "CASE WHEN length(hi_52wk_date) = 10 THEN julianday(hi_52wk_date) - 2415018.5 ELSE NULL END",
            "lo_52wk_date" => "CASE WHEN length(lo_52wk_date) = 10 THEN julianday(lo_52wk_date) - 2415018.5 ELSE NULL END",
            "last_date" => "CASE WHEN length(last_date) = 10 THEN julianday(last_date) - 2415018.5 ELSE NULL END",

            // Already numeric columns in DB remain unchanged
            _ => fieldName,
        };
    }

    /// <summary>
    /// Validates that a string is a safe SQL column name (alphanumeric + underscore only).
    /// </summary>
    private static bool IsValidColumnName(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        foreach (char c in name)
        {
            // char.IsLetterOrDigit also accepts non-ASCII letters and digits.
            if (!char.IsLetterOrDigit(c) && c != '_') return false;
        }
        return true;
    }

    /// <summary>
    /// Parses YYYYMMDD string to DateTime.
    /// </summary>
    private static bool TryParseWarehouseDate(string dateStr, out DateTime result)
    {
        result = default;
        if (dateStr == null || dateStr.Length != 8) return false;

        // YYYYMMDD
        if (int.TryParse(dateStr.Substring(0, 4), out int year) &&
            int.TryParse(dateStr.Substring(4, 2), out int month) &&
            int.TryParse(dateStr.Substring(6, 2), out int day))
        {
            try
            {
                result = new DateTime(year, month, day);
                return true;
            }
            catch
            {
                return false;
            }
        }
        return false;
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
