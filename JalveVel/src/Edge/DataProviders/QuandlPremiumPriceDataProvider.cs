/*
 * Fetches adjusted end-of-day bars for one ticker and date range as CSV from the QUOTEMEDIA/PRICES
 * datatable, then parses them into a date-sorted PriceDataCollection. SupportsIntraday is not
 * overridden, so the base cycle-aware overload rejects intraday cycles and forwards everything
 * else to the four-argument GetPrices here. The provider lists no symbols or symbol lists, its
 * single-argument GetPrices returns an empty collection, and it always reports itself as
 * available.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using JalveVel.Core;
using JalveVel.Edge.Scripting.DataProvider;

namespace JalveVel.Edge.DataProviders;

/// <summary>
/// Premium adjusted end-of-day prices from the Nasdaq Data Link QUOTEMEDIA/PRICES table,
/// accessed with the configured API key.
/// </summary>
public sealed class QuandlPremiumPriceDataProvider : PriceDataProvider
{
    /// <summary>
    /// Providers ranks this name eighth in its fixed order, and its alias lookup matches it
    /// case-insensitively.
    /// </summary>
    public const string GlobalName = "Nasdaq Data Link";

    /// <summary>
    /// Makes Initialize run its body only once per instance.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// As a public read/write property, it is included when Providers serializes this provider to
    /// XML.
    /// </summary>
    public string APIKey { get; set; }
    public override void Initialize()
    {
        if (!initialized)
        {
            base.Initialize();       

            initialized = true;
        }
    }

    public QuandlPremiumPriceDataProvider()
    {        
        Name = GlobalName;
        DisplayName = "Nasdaq Data Link Premium";
        Description = "Gets Premium EOD Price Data From Nasdaq Data Link";
    }

    /// <summary>
    /// A new manager is built on each access.
    /// </summary>
    internal override DataManagerBase DataManager => new PriceDataProviderDataManager(this);

    public override List<SymbolInfo> GetAllSymbols()
    {
        return new List<SymbolInfo>();
    }

    /// <summary>
    /// Default dates widen the request to the full range, and an end date after the local current
    /// date is clamped to today.
    /// </summary>
    public override PriceDataCollection GetPrices(string symbol, DateTime from, DateTime to, int limit)
    {
        if (from == default) { from = DateTime.MinValue.Date; }
        if (to == default) { to = DateTime.MaxValue.Date; }
        if (limit < 0) { limit = int.MaxValue; }
        if (to.Date > DateTime.Now.Date) to = DateTime.Now.Date;

        var fromDate = string.Format("{0:yyyy-MM-dd}", from);
        var toDate = string.Format("{0:yyyy-MM-dd}", to);

        var history = new PriceDataCollection();

        var sbQuandlURL = new StringBuilder();
        // The NASDAQ_DATA_LINK_HOST_URL environment variable replaces the default host; the path
        // stays the same.
        sbQuandlURL.Append((Environment.GetEnvironmentVariable("NASDAQ_DATA_LINK_HOST_URL") ?? "https://data.nasdaq.com") + "/api/v3/datatables/QUOTEMEDIA/PRICES.csv");

        sbQuandlURL.Append($"?ticker={symbol.ToUpper()}");
        sbQuandlURL.Append($"&qopts.columns=date,adj_open,adj_high,adj_low,adj_close,adj_volume");
        sbQuandlURL.Append($"&date.gte={fromDate}&date.lte={toDate}");
        sbQuandlURL.Append($"&api_key={APIKey}");

        var url = sbQuandlURL.ToString();

        try
        {
            // A WebException (an HTTP error status or a network failure) is reported as "symbol
            // not found". Any other failure, including a parse error, is wrapped with its message.
            byte[] data = DownloadData(url);
            history = LoadCSV(data);
        }
        catch(System.Net.WebException)
        {
            throw new Exception("Symbol " + symbol + " not found!");
        }
        catch(Exception ex)
        {
            throw new Exception("Invalid data format!" + symbol + ";" + ex.Message);
        }

        return history;
    }

    private byte[] DownloadData(string URL)
    {
        byte[] data = null;
        using (var wc = new WebClient())
        {
            data = wc.DownloadData(URL);
        }
        return data;
    }
    private PriceDataCollection LoadCSV(Stream stream)
    {
        using var sr = new StreamReader(stream);
        return LoadCSV(sr);
    }
    private PriceDataCollection LoadCSV(byte[] data)
    {
        return LoadCSV(new MemoryStream(data));
    }
    public PriceDataCollection LoadCSV(StreamReader sr)
    {
        var history = new PriceDataCollection();

        // The Trim removes the trailing newline, so no empty last row is produced; trimming each
        // line drops any '\r'. Index 0 is the header row and is skipped.
        string[] lines = sr.ReadToEnd().Trim().Split('\n');
        //Data start from the second row 
        System.Collections.ArrayList rows = new System.Collections.ArrayList();
        for (int i = 1; i < lines.Length; i++)
        {
            lines[i] = lines[i].Trim();
            rows.Add(lines[i]);
        }
        int count = rows.Count;
        var fmt = System.Globalization.DateTimeFormatInfo.InvariantInfo;
        var dotFormat = System.Globalization.NumberFormatInfo.InvariantInfo;
        // Rows are walked from last to first, but SortByDate below makes the result ascending
        // whatever order the server used.
        for (int i = count - 1; i >= 0; i--)
        {
            var price = new PriceData();
            string[] items = ((string)rows[i]).Split(',');

            // This parse sits outside the try block, so a malformed date ends the whole parse and
            // reaches GetPrices' general catch.
            price.Date = DateTime.ParseExact(items[0], "yyyy-MM-dd", fmt);

            try
            {
                price.Open = double.Parse(items[1], dotFormat);
                price.High = double.Parse(items[2], dotFormat);
                price.Low = double.Parse(items[3], dotFormat);
                price.Close = double.Parse(items[4], dotFormat);
                price.Vol = double.Parse(items[5], dotFormat);
            }
            catch (Exception)
            {
                // A non-numeric or missing value column skips only that row; missing columns throw
                // IndexOutOfRangeException, which is also caught here.
                continue;
            }

            history.Add(price);
        }

        history.SortByDate();
        return history;
    }

    public override PriceDataCollection GetPrices(string symbol)
    {
        return new PriceDataCollection();
    }

    public override bool IsAvailable()
    {
        return true;
    }

    public override bool IsConfigurable()
    {
        return true;
    }

    public override bool IsRestricted()
    {
        return false;
    }

    public override bool ProvidesSymbolLists()
    {
        return false;
    }
}
