/*
 * Tests the data update, chart sharing and feedback clients against a local server started through
 * TestProfile.StartServer. Publish writes a one-symbol snapshot file into the server's eod folder
 * and indexes it. MasterCloses reads AAA back from the local master snapshot after an update.
 * Tests that redirect the server address change an environment variable and re-run ServerBase's
 * static initializer, and they restore both in finally. Identity tests set
 * UserServerProperties.Instance.IdentityToken and clear it afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FileDB;
using JalveVel.Business;
using JalveVel.Core;
using JalveVel.Licensing;
using Xunit;

namespace JalveVel.Tests;

/// <summary>The data update, sharing and feedback clients against the JalveVelServer replacement.</summary>
public class DataServerTests
{
    /// <summary>
    /// Bar i of a published package is dated D0.AddDays(i).
    /// </summary>
    static readonly DateTime D0 = new DateTime(2026, 12, 1);

    // A one-symbol EOD snapshot published in the server's data folder as package <type>-<version>.
    static void Publish(string type, string version, params double[] closes)
    {
        // StartServer returns the server's folder; each package sits under eod as
        // "<type>-<version>".
        var dir = Path.Combine(TestProfile.StartServer(), "eod", type + "-" + version);
        Directory.CreateDirectory(dir);
        var erd = Path.Combine(dir, "update.erd");
        using (var bw = new BinaryWriter(File.Create(erd)))
        {
            // The version string is embedded in the metadata JSON, so the package's folder name
            // and metadata carry the same version.
            new DataMetadata(DateTime.Today, "USA EOD", "{\"Version\":\"" + version + "\"}", StockDataRecordType.Normal).WriteMetadata(bw);
            // Records are written in nested order: header block, then stock block, data records,
            // end record and end stock.
            FileTokens.WriteBeginHeader(bw); new StockHeaderRecord("AAA", "AAA Inc").WriteHeader(bw); FileTokens.WriteEndHeader(bw);
            FileTokens.WriteBeginStock(bw);
            for (int i = 0; i < closes.Length; i++)
                new StockDataRecord(D0.AddDays(i), closes[i], closes[i] + 1, closes[i] - 1, closes[i], 100).WriteData(bw);
            StockDataRecord.WriteEndRecord(bw);
            FileTokens.WriteEndStock(bw);
        }
        // The using block has already closed the writer, so indexing reads the complete file.
        new TaskCreateIndex(erd).TaskStart(null);
    }

    static double[] MasterCloses()
    {
        // ToArray copies the closes before the using declaration disposes the proxy.
        using var master = new SnapshotInfoProxy(PathResolver.LocalAppMasterUsaEodSnapshotFilename);
        return master.GetBarSeries("AAA").Close.ToArray();
    }

    [Fact]
    public async Task DataUpdateInstallsTheServersEodPackage()
    {
        // Three bars with closes 10, 11 and 12 in a package of type full.
        Publish("full", "2026.12.3.0", 10, 11, 12);
        // The manager is a shared singleton, so the handler is removed in finally to keep it from
        // later tests.
        var m = DataUpdateStatusManager.Instance;
        DataUpdateStatusEventArgs seen = null;
        // Keeps only the most recent status event; each assertion reads the event from the call
        // just before it.
        EventHandler<DataUpdateStatusEventArgs> onStatus = (_, e) => seen = e;
        m.OnDataStatusUpdate += onStatus;
        try
        {
            await m.DoUpdateCheck();
            Assert.True(seen.IsNewEodDataAvailable);
            Assert.False(seen.IsUpdateCheckDegraded);
            await m.DownloadRequiredEODUpdates(null);
            Assert.Equal(new[] { 10.0, 11, 12 }, MasterCloses());
            // Once installed, a second check finds nothing new.
            await m.DoUpdateCheck();
            Assert.False(seen.IsNewEodDataAvailable);
        }
        finally { m.OnDataStatusUpdate -= onStatus; }
    }

    [Fact]
    public async Task AnUnreachableServerDegradesTheCheckAndLeavesTheDatabase()
    {
        string master = PathResolver.LocalAppMasterUsaEodSnapshotFilename;
        // Null stands for "no master file"; the comparison below then expects the file still
        // absent.
        byte[] before = File.Exists(master) ? File.ReadAllBytes(master) : null;
        string address = Environment.GetEnvironmentVariable(ServerBase.DevServerEnvVar);
        // Nothing listens on a free port, so every request to this address fails.
        Environment.SetEnvironmentVariable(ServerBase.DevServerEnvVar, $"http://127.0.0.1:{TestProfile.FreePort()}/");
        // Re-running the static initializer makes ServerBase pick up the changed variable; finally
        // does the same after restoring it.
        typeof(ServerBase).TypeInitializer.Invoke(null, null);
        var m = DataUpdateStatusManager.Instance;
        DataUpdateStatusEventArgs seen = null;
        EventHandler<DataUpdateStatusEventArgs> onStatus = (_, e) => seen = e;
        m.OnDataStatusUpdate += onStatus;
        try
        {
            await m.DoUpdateCheck();
            Assert.True(seen.IsUpdateCheckDegraded);
            // The EOD check and both package checks are listed as failed, in this order.
            Assert.Equal(new[] { "eod", "pkg_a", "pkg_b" }, seen.FailedChecks);
            await Assert.ThrowsAnyAsync<System.Net.Http.HttpRequestException>(() => m.DownloadRequiredEODUpdates(null));
            // A forced package update whose discovery fails stops without throwing.
            await m.DoPkgUpdates(null, true);
            // Failed checks and downloads leave the master snapshot byte-for-byte as it was.
            Assert.Equal(before, File.Exists(master) ? File.ReadAllBytes(master) : null);
        }
        finally
        {
            m.OnDataStatusUpdate -= onStatus;
            Environment.SetEnvironmentVariable(ServerBase.DevServerEnvVar, address);
            typeof(ServerBase).TypeInitializer.Invoke(null, null);
        }
    }

    [Fact]
    public async Task ChartPostIsPostedListedAndLikedOnlyWithAnIdentity()
    {
        TestProfile.StartServer();
        var props = UserServerProperties.Instance;
        // With no identity, posting is refused before any upload.
        props.IdentityToken = null;
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ChartShareClient.PostAsync("Breakout", "", "{}", "cG5n", "dGh1bWI=", "AAA", "D"));
        Assert.Contains("requires", refused.Message);
        try
        {
            // A signed-in identity as a login would leave it (name claim "tester").
            props.IdentityToken = "h." + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"name\":\"tester\"}")).TrimEnd('=') + ".s";
            var created = await ChartShareClient.PostAsync("Breakout", "Over resistance", "{}", "cG5n", "dGh1bWI=", "AAA", "D");
            // The server's reply carries a token that identifies the new post in the feed.
            string token = created.GetProperty("token").GetString();
            var feed = await ChartShareClient.FeedAsync(symbol: "AAA");
            // Single fails the test if the token appears zero times or more than once.
            var post = feed.GetProperty("posts").EnumerateArray().Single(p => p.GetProperty("token").GetString() == token);
            Assert.Equal("tester", post.GetProperty("author").GetString());
            var liked = await ChartShareClient.LikeAsync(token);
            // The first like brings the count to 1.
            Assert.Equal(1, liked.GetProperty("likes").GetInt32());
        }
        finally { props.IdentityToken = null; }
    }

    [Fact]
    public async Task FeedbackMessageIsReadBackInItsThread()
    {
        TestProfile.StartServer();
        var props = UserServerProperties.Instance;
        try
        {
            // A plain string is enough as identity for the feedback client.
            props.IdentityToken = "feedback-user";
            await ChartFeedbackClient.SendAsync("The RSI pane is empty", null, "csv", "standalone");
            var thread = await ChartFeedbackClient.ThreadAsync();
            // The thread for this identity holds the message just sent.
            Assert.Contains(thread.GetProperty("messages").EnumerateArray(), msg => msg.GetProperty("body").GetString() == "The RSI pane is empty");
        }
        finally { props.IdentityToken = null; }
    }
}
