using System.Net;
using System.Net.Sockets;
using JalveVel.Edge.DataProviders;
using JalveVel.Edge.Scripting.DataProvider;
using Xunit;

namespace JalveVel.Tests;

/// <summary>Starts one MarketDataServer on a free loopback port over CSV written here, and points the providers at it.</summary>
public sealed class MarketDataServerFixture
{
    public static readonly double[] Closes = { 10.5, 11.5, 12.5, 11, 13 };
    public DateTime Day;
    public string Folder;

    public MarketDataServerFixture()
    {
        string folder = Folder = Path.Combine(Path.GetTempPath(), "mds-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "daily"));
        Directory.CreateDirectory(Path.Combine(folder, "minute"));
        File.WriteAllLines(Path.Combine(folder, "daily", "AAA.csv"), new[] { "Date,Open,High,Low,Close,Volume" }
            .Concat(Closes.Select((c, i) => $"2024-03-{4 + i:00},{c - 0.5},{c + 1},{c - 1},{c},{1000 * (i + 1)}")));
        // One session of minute bars a week back: 08:00 (pre-market), then 09:30-11:29 with close = 100 + minute index.
        Day = DateTime.Today.AddDays(-7);
        while (Day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) Day = Day.AddDays(-1);
        File.WriteAllLines(Path.Combine(folder, "minute", "AAA.csv"), new[] { $"{Day:yyyy-MM-dd} 08:00,1,1,1,1,5" }
            .Concat(Enumerable.Range(0, 120).Select(i => $"{Day.AddMinutes(570 + i):yyyy-MM-dd HH:mm},{100 + i},{100.5 + i},{99.5 + i},{100 + i},10")));

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // Two bars a page, so Alpaca's five daily bars come back over three responses.
        new Thread(() => MarketDataServer.Program.Main(new[] { port.ToString(), folder, "2" })) { IsBackground = true }.Start();
        string url = "http://127.0.0.1:" + port;
        foreach (var name in new[] { "YAHOO_HOST_URL", "APCA_HOST_URL", "SCHWAB_HOST_URL", "NASDAQ_DATA_LINK_HOST_URL" }) Environment.SetEnvironmentVariable(name, url);
        SchwabAuth.SetCredentials("app", "secret", "refresh", DateTime.UtcNow);
        Environment.SetEnvironmentVariable("APCA_API_KEY_ID", "key");
        Environment.SetEnvironmentVariable("APCA_API_SECRET_KEY", "secret");
        Providers.Instance.LoadFromConfiguration(); // Alpaca and Schwab join the providers once they have keys
        for (int i = 0; i < 50; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", port); break; } catch (SocketException) { Thread.Sleep(100); }
        }
    }
}

public class PriceProviderTests : IClassFixture<MarketDataServerFixture>
{
    private readonly MarketDataServerFixture _server;
    public PriceProviderTests(MarketDataServerFixture server) => _server = server;

    [Theory]
    [InlineData("Yahoo")]
    [InlineData("Alpaca")] // paged: three responses of at most two bars
    [InlineData("Schwab")]
    [InlineData("NDL")]
    public void DailyBarsThroughProvidersComeBackAsWritten(string provider)
    {
        var bars = Providers.GetDataProviderByGlobalName(provider).GetPrices("AAA", new DateTime(2024, 3, 1), new DateTime(2024, 3, 31), -1);
        Assert.Equal(MarketDataServerFixture.Closes, bars.Select(b => b.Close));
        Assert.Equal(new DateTime(2024, 3, 4), bars[0].Date);
        Assert.Equal(2000, bars[1].Vol);
    }

    [Fact]
    public void AlpacaHourBarsAreBuiltFromHalfHoursOfTheRegularSession()
    {
        var bars = new AlpacaPriceDataProvider().GetPrices("AAA", _server.Day, _server.Day, -1, DataCycle.Parse("HOUR1"));
        // 09:30-10:29 and 10:30-11:29; the 08:00 pre-market bar is left out.
        Assert.Equal(new[] { _server.Day.AddHours(9.5), _server.Day.AddHours(10.5) }, bars.Select(b => b.Date));
        Assert.Equal((100.0, 159.5, 99.5, 159.0, 600.0), (bars[0].Open, bars[0].High, bars[0].Low, bars[0].Close, bars[0].Vol));
        Assert.Equal(219.0, bars[1].Close);
    }

    [Theory]
    [InlineData("Alpaca")]
    [InlineData("Schwab")]
    public void IntradayLimitCountsBackFromAMiddayEnd(string provider)
    {
        // The last three 5-minute bars up to 10:00, not the day's last three clipped away.
        var bars = Providers.GetDataProviderByGlobalName(provider).GetPrices("AAA", _server.Day, _server.Day.AddHours(10), 3, DataCycle.Parse("MINUTE5"));
        Assert.Equal(new[] { 590, 595, 600 }.Select(m => _server.Day.AddMinutes(m)), bars.Select(b => b.Date));
    }

    // BBB's minute bars reach the server only after a first request failed on them: a window
    // inside the failed one is fetched again, not served as covered and empty.
    [Fact]
    public void AFailedSipFetchIsFetchedAgainByTheNextRequest()
    {
        var alpaca = new AlpacaPriceDataProvider();
        Assert.Empty(alpaca.GetPrices("BBB", _server.Day.AddDays(-1), _server.Day, -1, DataCycle.Parse("MINUTE5")));
        File.Copy(Path.Combine(_server.Folder, "minute", "AAA.csv"), Path.Combine(_server.Folder, "minute", "BBB.csv"));
        Assert.Equal(24, alpaca.GetPrices("BBB", _server.Day, _server.Day, -1, DataCycle.Parse("MINUTE5")).Count);
    }

    [Fact]
    public void HgsiRangeBeforeASplitIsAdjustedForIt()
    {
        // A 2:1 split on 5 March halves the 4 March close even when the range ends before the split.
        string dir = Path.Combine(Path.GetTempPath(), "hgsi-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "Data"));
        using (var db = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(dir, "Data", "HGSStocks.db3")))
        {
            db.Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "CREATE TABLE tbl_price(fld_symbol, fld_date, fld_open, fld_high, fld_low, fld_close, fld_volume); CREATE TABLE tbl_splits(fld_symbol, fld_date, fld_splithi, fld_splitlo); CREATE TABLE tbl_symbols(fld_symbol, fld_name);"
                + $"INSERT INTO tbl_price VALUES ('AAA', {new DateTime(2024, 3, 4).ToOADate()}.0, 20, 20, 20, 20, 100); INSERT INTO tbl_splits VALUES ('AAA', {new DateTime(2024, 3, 5).ToOADate()}.0, 2, 1);";
            cmd.ExecuteNonQuery();
        }
        using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Industry Monitors\HGSv8")) key.SetValue("DataPath", dir);
        try
        {
            var bars = new HGSIPriceDataProvider().GetPrices("AAA", new DateTime(2024, 3, 1), new DateTime(2024, 3, 4), -1);
            Assert.Equal((10.0, 200.0), (bars.Single().Close, bars.Single().Vol));
        }
        finally { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Industry Monitors"); }
    }

    [Fact]
    public void UnknownSymbolOrMissingInstallGivesTheProvidersOwnFailure()
    {
        // 404 from the server: Nasdaq Data Link throws, Yahoo returns nothing and says why.
        var ndl = new QuandlPremiumPriceDataProvider { APIKey = "k" };
        Assert.Equal("Symbol ZZZ not found!", Assert.Throws<Exception>(() => ndl.GetPrices("ZZZ", default, default, -1)).Message);
        var yahoo = new YahooPriceDataProvider();
        Assert.Empty(yahoo.GetPrices("ZZZ", default, default, -1));
        Assert.Contains("No data found", yahoo.DescribeLastFailure("ZZZ"));

        // No thinkorswim here: the TOS provider answers nothing.
        Assert.Null(new IntradayTOSDataProvider().GetData("AAA", "CLOSE"));

        // Norgate: no bars for ZZZ, and the provider says why (no NDU before the engine start, no such security after).
        var norgate = new NorgatePriceDataProvider();
        Assert.Empty(norgate.GetPrices("ZZZ"));
        Assert.Contains("Norgate Data", norgate.DescribeLastFailure("ZZZ"));
    }
}
