// Replacement for the JalveVel data server's data routes, written for this project: update lists
// and zip downloads of the packages in the data folder, AI-template usage counts and usage
// reports, breadth cards. Data folder layout: <family>/<type>-<version>/ holds one package's files, where family
// is eod, pkg-a, pkg-b, pkg-ge or symbollists and type is full, partial or base; the download zips
// that folder; breadth/<INDEX>.csv holds Date,Advancers,Decliners,PctAbove50,PctAbove200 a line.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace JalveVelServer;

public static class DataServer
{
    public static string DataDir { get; set; }

    private static readonly Dictionary<string, string> UpdateLists = new(StringComparer.OrdinalIgnoreCase)
    {
        ["api/dataupdate/updatelist"] = "eod",
        ["api/dataupdatepkga/updatelist"] = "pkg-a",
        ["api/dataupdatepkgb/updatelist"] = "pkg-b",
        ["api/dataupdatepkgge/updatelist"] = "pkg-ge",
        ["api/symbollists/updatelist"] = "symbollists",
    };

    private static readonly ConcurrentDictionary<string, int> AiTemplateUses = new();

    /// <summary>Usage reports received, decoded, newest last.</summary>
    public static readonly ConcurrentQueue<string> UsageReports = new();

    public static bool Handle(HttpListenerContext context, string route, string body)
    {
        var request = context.Request;
        if (UpdateLists.TryGetValue(route, out string family))
            return Json(context.Response, UpdateList(family));
        if (route.StartsWith("download/", StringComparison.OrdinalIgnoreCase))
            return Download(context.Response, route.Substring("download/".Length));
        switch (route.ToLowerInvariant())
        {
            case "api/aitemplate/usage":
                return Json(context.Response, new { count = AiTemplateUses.GetOrAdd(request.QueryString["id"] ?? "", 0), maxFreeUses = 3 });
            case "api/aitemplate/increment":
                string id = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(JsonSerializer.Deserialize<string>(body))))
                    .RootElement.GetProperty("machineSID").GetString();
                // Counted under the id the usage query sends: the encoded machine SID.
                return Json(context.Response, new { count = AiTemplateUses.AddOrUpdate(Convert.ToBase64String(Encoding.UTF8.GetBytes(id)), 1, (_, n) => n + 1), maxFreeUses = 3 });
            case "api/marketanalysis/breadthcard":
            case "api/marketanalysis/breadth":
                return Breadth(context.Response, route.EndsWith("card", StringComparison.OrdinalIgnoreCase), JsonDocument.Parse(body).RootElement);
            case "api/usage/report":
                UsageReports.Enqueue(DecodeUsage(JsonSerializer.Deserialize<string>(body)));
                return Json(context.Response, new { ok = true });
        }
        return Community.Handle(context.Response, route, body);
    }

    private static IEnumerable<object> UpdateList(string family)
    {
        var dir = new DirectoryInfo(Path.Combine(DataDir, family));
        if (!dir.Exists) return Array.Empty<object>();
        return dir.GetDirectories()
            .Select(d => (Dir: d, Dash: d.Name.IndexOf('-')))
            .Where(p => p.Dash > 0 && Version.TryParse(p.Dir.Name.Substring(p.Dash + 1), out _))
            .Select(p => (p.Dir, Type: p.Dir.Name.Substring(0, p.Dash), Version: Version.Parse(p.Dir.Name.Substring(p.Dash + 1))))
            .OrderBy(p => p.Version)
            .Select(p => (object)new { p.Type, Version = p.Version.ToString(), DownloadUrl = $"download/{family}/{p.Dir.Name}.zip" })
            .ToList();
    }

    // A breadth card (the rows since "from") or its narrative (the last row in words).
    private static bool Breadth(HttpListenerResponse response, bool card, JsonElement query)
    {
        string index = query.GetProperty("index").GetString();
        string file = Path.Combine(DataDir, "breadth", index + ".csv");
        if (index.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !File.Exists(file)) { response.StatusCode = 404; return true; }
        DateTime from = query.TryGetProperty("from", out var f) && f.ValueKind == JsonValueKind.String ? DateTime.Parse(f.GetString()) : DateTime.MinValue;
        var rows = File.ReadAllLines(file).Skip(1).Where(l => l.Trim().Length > 0).Select(l => l.Split(','))
            .Select(c => new { date = DateTime.Parse(c[0]).ToString("yyyy-MM-dd"), advancers = int.Parse(c[1]), decliners = int.Parse(c[2]),
                pctAbove50 = double.Parse(c[3], System.Globalization.CultureInfo.InvariantCulture), pctAbove200 = double.Parse(c[4], System.Globalization.CultureInfo.InvariantCulture) })
            .Where(r => DateTime.Parse(r.date) >= from).ToList();
        if (card) return Json(response, new { index, rows });
        var last = rows.LastOrDefault();
        return Json(response, new { index, narrative = last == null ? "No breadth data." :
            $"{index} on {last.date}: {last.advancers} advancers, {last.decliners} decliners; {last.pctAbove50:0.#}% above the 50-day and {last.pctAbove200:0.#}% above the 200-day average." });
    }

    private static bool Download(HttpListenerResponse response, string path)
    {
        string folder = Path.Combine(DataDir, Path.ChangeExtension(path, null).Replace('/', Path.DirectorySeparatorChar));
        if (!path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || path.Contains("..") || !Directory.Exists(folder))
            return false;
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            foreach (string file in Directory.GetFiles(folder))
                using (var entry = archive.CreateEntry(Path.GetFileName(file)).Open())
                using (var source = File.OpenRead(file))
                    source.CopyTo(entry);
        response.ContentType = "application/zip";
        response.ContentLength64 = zip.Length;
        zip.Position = 0;
        zip.CopyTo(response.OutputStream);
        return true;
    }

    // The usage client's envelope: UTF-16 JSON, Triple DES (ECB, PKCS7) with the client's key, Base64.
    private static readonly byte[] UsageKey = Enumerable.Range(1, 24).Select(i => (byte)i).ToArray();

    private static string DecodeUsage(string wire)
    {
        using var des = TripleDES.Create();
        des.Key = UsageKey;
        des.Mode = CipherMode.ECB;
        des.Padding = PaddingMode.PKCS7;
        byte[] bytes = Convert.FromBase64String(wire);
        using var decryptor = des.CreateDecryptor();
        return Encoding.Unicode.GetString(decryptor.TransformFinalBlock(bytes, 0, bytes.Length));
    }

    internal static bool Json(HttpListenerResponse response, object value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value as string ?? JsonSerializer.Serialize(value));
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
        return true;
    }
}
