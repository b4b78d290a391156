using System;
using JalveVel.Edge.Scripting.DataProvider;
using Xunit;

namespace JalveVel.Tests;

public class DataEngineTests
{
    static CommonDataProvider Bars(params (int Day, double Close)[] bars)
    {
        var cdp = new CommonDataProvider(null);
        foreach (var (day, close) in bars)
            cdp.Merge(new DataPacket { Date = new DateTime(2024, 1, day), Open = close, High = close, Low = close, Close = close, Volume = 100 });
        return cdp;
    }

    [Theory]
    [InlineData("DAY1", DataCycleBase.DAY, 1, false)]
    [InlineData(" minute15 ", DataCycleBase.MINUTE, 15, true)]
    [InlineData("HOUR", DataCycleBase.HOUR, 1, true)]
    [InlineData("WEEK2", DataCycleBase.WEEK, 2, false)]
    public void DataCycleParsesBaseAndRepeat(string text, DataCycleBase cycleBase, int repeat, bool intraday)
    {
        var cycle = DataCycle.Parse(text);
        Assert.Equal(new DataCycle(cycleBase, repeat), cycle);
        Assert.Equal(intraday, cycle.IsIntraday);
        Assert.Equal(cycleBase.ToString() + repeat, cycle.ToString());
    }

    [Theory]
    [InlineData("")]
    [InlineData("FORTNIGHT1")]
    [InlineData("MINUTE0")]
    [InlineData("5")]
    public void DataCycleRejectsUnknownText(string text) => Assert.Throws<FormatException>(() => DataCycle.Parse(text));

    [Fact]
    public void IntradaySequenceBucketsFromTheSessionOpen()
    {
        var hour = new DataCycle(DataCycleBase.HOUR, 1);
        int Seq(int h, int m) => hour.GetSequence(new DateTime(2024, 1, 2, h, m, 0).ToOADate());
        Assert.Equal(Seq(9, 30), Seq(10, 29));
        Assert.NotEqual(Seq(10, 29), Seq(10, 30));
        Assert.NotEqual(Seq(15, 30), hour.GetSequence(new DateTime(2024, 1, 3, 9, 30, 0).ToOADate()));
        Assert.Equal(DataCycle.Week.GetSequence(new DateTime(2024, 1, 1).ToOADate()), DataCycle.Week.GetSequence(new DateTime(2024, 1, 7).ToOADate()));
        Assert.NotEqual(DataCycle.Week.GetSequence(new DateTime(2024, 1, 7).ToOADate()), DataCycle.Week.GetSequence(new DateTime(2024, 1, 8).ToOADate()));
    }

    [Fact]
    public void LastBarOnOrBeforeSearch()
    {
        var cdp = Bars((2, 10), (4, 11), (8, 12));
        Assert.Equal(-1, cdp.FindIndexOfLastBarOnOrBefore(new DateTime(2024, 1, 1)));
        Assert.Equal(0, cdp.FindIndexOfLastBarOnOrBefore(new DateTime(2024, 1, 2)));
        Assert.Equal(1, cdp.FindIndexOfLastBarOnOrBefore(new DateTime(2024, 1, 6)));
        Assert.Equal(2, cdp.FindIndexOfLastBarOnOrBefore(new DateTime(2024, 2, 1)));
        Assert.Equal(1, CommonDataProvider.FindLastIndexOnOrBefore(cdp["DATE"], new DateTime(2024, 1, 7, 23, 0, 0)));
    }

    [Fact]
    public void AsOfViewEndsFutureBarsAfterTheAnchor()
    {
        var cdp = Bars((2, 10), (3, 11), (4, 12), (5, 13));
        var view = cdp.CreateAsOfView(1, 1);
        Assert.Equal(new[] { 10.0, 11, 12 }, view["CLOSE"]);
        var padded = cdp.CreateAsOfView(2, 3);
        Assert.Equal(6, padded.Count);
        Assert.Equal(new[] { 10.0, 11, 12, 13, double.NaN, double.NaN }, padded["CLOSE"]);
        // Future dates skip the weekend: Friday 5th is followed by Monday 8th and Tuesday 9th.
        Assert.Equal(new DateTime(2024, 1, 9), DateTime.FromOADate(padded["DATE"][5]));
        Assert.Equal(3, padded.GetLastPackageIndex(false));
        Assert.Equal(13, padded.GetLastPackage(false).Close);
        Assert.Throws<ArgumentOutOfRangeException>(() => cdp.CreateAsOfView(4, 0));
    }

    [Fact]
    public void MergeKeepsDatesOrderedAndNewerBarsWin()
    {
        var history = Bars((2, 10), (4, 11), (8, 12));
        history.Merge(Bars((4, 21), (5, 22), (9, 23)));
        Assert.Equal(new[] { 2, 4, 5, 8, 9 }, Array.ConvertAll(history["DATE"], d => DateTime.FromOADate(d).Day));
        Assert.Equal(new[] { 10.0, 21, 22, 12, 23 }, history["CLOSE"]);
        Assert.Equal(history["CLOSE"], history["ADJCLOSE"]);
        history.ClearData();
        Assert.Equal(0, history.Count);
        Assert.Null(history.GetLastPackage(false));
    }
}
