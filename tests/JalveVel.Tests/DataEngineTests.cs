using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace JalveVel.Tests;

public class DataEngineTests
{
    static byte[] Mbf(double v)
    {
        if (v == 0) return new byte[4];
        int e = (int)Math.Floor(Math.Log(v, 2)) + 129;
        int m = (int)Math.Round((v / Math.Pow(2, e - 129) - 1) * 8388608);
        return new[] { (byte)m, (byte)(m >> 8), (byte)((m >> 16) & 0x7F), (byte)e };
    }

    [Fact]
    public void MetaStockFolderBarsComeBackThroughTheProvider()
    {
        string dir = Path.Combine(TestProfile.Root, "ms-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var master = new List<byte>(new byte[] { 1, 0, 2, 0 }.Concat(new byte[49]));
        master.AddRange(new byte[] { 1, 0x65, 0, 28, 7, 0, 0 }.Concat(System.Text.Encoding.ASCII.GetBytes("APPLE INC".PadRight(16)))
            .Concat(new byte[2]).Concat(Mbf(1240102)).Concat(Mbf(1240103)).Concat(new byte[] { (byte)'D', 0, 0 })
            .Concat(System.Text.Encoding.ASCII.GetBytes("AAPL".PadRight(14))).Concat(new byte[3]));
        File.WriteAllBytes(Path.Combine(dir, "MASTER"), master.ToArray());
        var dat = new List<byte>(new byte[28]);
        foreach (var row in new[] { new double[] { 1240102, 10, 12, 9, 11.5, 1000, 0 }, new double[] { 1240103, 11.5, 13, 11, 12.25, 2000, 0 } })
            foreach (double v in row) dat.AddRange(Mbf(v));
        File.WriteAllBytes(Path.Combine(dir, "F1.DAT"), dat.ToArray());
        var provider = new JalveVel.Edge.DataProviders.MetaStockPriceDataProvider { RootFolder = dir };
        Assert.Equal(new[] { "AAPL" }, provider.GetAllSymbols().Select(s => s.Symbol));
        var prices = provider.GetPrices("AAPL", new DateTime(2024, 1, 1), new DateTime(2024, 12, 31), -1);
        Assert.Equal(new[] { new DateTime(2024, 1, 2), new DateTime(2024, 1, 3) }, prices.Select(p => p.Date));
        Assert.Equal(new[] { 11.5, 12.25 }, prices.Select(p => p.Close));
        Assert.Equal(new[] { 12.0, 13 }, prices.Select(p => p.High));
        Assert.Equal(new[] { 1000.0, 2000 }, prices.Select(p => p.Vol));
    }
}
