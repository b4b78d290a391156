// Replacement for the JalveVel data server's community routes, written for this project: chart
// posts (api/chartposts/*), feedback threads (api/feedback/*), kept in memory; collections come from
// collections.json in the data folder. The script assistant (api/scriptassist/*) is an AI service
// that is not rebuilt: a plain stand-in that answers with a fixed notice. whoami mints identities
// from licence documents, a licence check: it always refuses.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;

namespace JalveVelServer;

public static class Community
{
    private sealed class Post
    {
        public string Token, Author, Title, Comment, Symbol, TimeframeKey, SpecJson, PngBase64, ThumbBase64;
        public List<string> Symbols;
        public DateTime CreatedUtc;
        public readonly HashSet<string> Likes = new();
        public readonly List<(long Id, string Author, string Text, DateTime Utc)> Comments = new();
    }

    private static readonly List<Post> Posts = new();
    private static readonly Dictionary<string, HashSet<string>> Bookmarks = new();
    private sealed record FeedbackMessage(long id, string from, string body, bool hasImage, DateTime createdUtc);
    private static readonly ConcurrentDictionary<string, List<FeedbackMessage>> FeedbackThreads = new();
    // The replacement's daily budget of feedback sends per caller.
    private const int FeedbackSendsPerDay = 5;
    private static long _nextId;

    // The clients' transport envelope: JSON as UTF-8, XORed with the transport key, Base64.
    private static readonly byte[] TransportKey = Encoding.UTF8.GetBytes("placeholder-transport-key");

    public static bool Handle(HttpListenerResponse response, string route, string body)
    {
        int slash = route.LastIndexOf('/');
        if (slash < 0) return false;
        string area = route.Substring(0, slash).ToLowerInvariant(), op = route.Substring(slash + 1).ToLowerInvariant();
        if (area != "api/chartposts" && area != "api/feedback" && area != "api/scriptassist") return false;
        JsonElement f;
        try { f = Decode(JsonSerializer.Deserialize<string>(body)); }
        catch (Exception) { response.StatusCode = 400; return true; }
        string identity = Str(f, "IdentityToken");
        object reply;
        lock (Posts)
            reply = area switch
            {
                "api/chartposts" => ChartPost(op, f, identity),
                "api/feedback" => Feedback(op, f, identity),
                _ => identity == null ? Error("Sign in to use the assistant.") : new
                {
                    reply = "No script assistant is available on this server.",
                    messages = new[] { new { role = "assistant", content = "No script assistant is available on this server." } }
                },
            };
        if (reply == null) return false;
        return DataServer.Json(response, reply);
    }

    private static object ChartPost(string op, JsonElement f, string identity)
    {
        if (op == "whoami") return Error("The licence could not be validated.");
        string author = identity == null ? null : DisplayName(identity);
        bool needsIdentity = op is "create" or "bookmarks.toggle" or "bookmarks.list" or "delete" or "update" or "like" or "comment" or "deletecomment";
        if (needsIdentity && author == null) return Error("Sign in to share charts.");
        var post = Posts.FirstOrDefault(p => p.Token == Str(f, "Token"));
        bool needsPost = op is "get" or "image" or "delete" or "update" or "like" or "comments" or "comment" or "bookmarks.toggle";
        if (needsPost && post == null) return Error("This shared chart is no longer available.");
        if ((op is "delete" or "update") && post.Author != author) return Error("Only the author can change this post.");
        switch (op)
        {
            case "create":
                post = new Post
                {
                    Token = Guid.NewGuid().ToString("N").Substring(0, 10), Author = author, CreatedUtc = DateTime.UtcNow,
                    Title = Str(f, "Title"), Comment = Str(f, "Comment"), Symbol = Str(f, "Symbol"), TimeframeKey = Str(f, "TimeframeKey"),
                    SpecJson = Str(f, "SpecJson"), PngBase64 = Str(f, "PngBase64"), ThumbBase64 = Str(f, "ThumbBase64"),
                    Symbols = f.TryGetProperty("Symbols", out var s) ? s.EnumerateArray().Select(x => x.GetString()).ToList() : null,
                };
                Posts.Add(post);
                return new { token = post.Token, post = Summary(post, author) };
            case "feed":
                int page = Math.Max(1, Int(f, "Page", 1)), size = Math.Max(1, Int(f, "PageSize", 20));
                var match = Posts.Where(p => (Str(f, "Author") == null || p.Author == Str(f, "Author")) &&
                        (Str(f, "Symbol") == null || string.Equals(p.Symbol, Str(f, "Symbol"), StringComparison.OrdinalIgnoreCase)))
                    .OrderByDescending(p => p.CreatedUtc).ToList();
                return new { page, pageSize = size, total = match.Count, posts = match.Skip((page - 1) * size).Take(size).Select(p => Summary(p, author)) };
            case "collections.list":
                return new { collections = Collections().Select(c => new { slug = Str(c, "slug"), title = Str(c, "title") }) };
            case "collections.get":
                var col = Collections().FirstOrDefault(c => Str(c, "slug") == Str(f, "Slug"));
                if (col.ValueKind == JsonValueKind.Undefined) return Error("No such collection.");
                var tokens = col.GetProperty("tokens").EnumerateArray().Select(t => t.GetString()).ToList();
                return new { slug = Str(col, "slug"), title = Str(col, "title"), posts = Posts.Where(p => tokens.Contains(p.Token)).Select(p => Summary(p, author)) };
            case "bookmarks.toggle":
                var marks = Bookmarks.TryGetValue(author, out var m) ? m : Bookmarks[author] = new HashSet<string>();
                bool on = marks.Add(post.Token) || !marks.Remove(post.Token);
                return new { token = post.Token, bookmarked = on };
            case "bookmarks.list":
                var mine = Bookmarks.TryGetValue(author, out var b) ? b : new HashSet<string>();
                return new { posts = Posts.Where(p => mine.Contains(p.Token)).Select(p => Summary(p, author)) };
            case "get":
                return new { post = Summary(post, author), specJson = post.SpecJson, symbols = post.Symbols };
            case "image":
                return new { token = post.Token, pngBase64 = post.PngBase64 };
            case "delete":
                Posts.Remove(post);
                return new { ok = true };
            case "update":
                post.Title = Str(f, "Title"); post.Comment = Str(f, "Comment");
                return new { ok = true, post = Summary(post, author) };
            case "like":
                if (!post.Likes.Add(author)) post.Likes.Remove(author);
                return new { token = post.Token, liked = post.Likes.Contains(author), likes = post.Likes.Count };
            case "comments":
                return new { comments = post.Comments.Select(c => new { id = c.Id, author = c.Author, text = c.Text, createdUtc = c.Utc }) };
            case "comment":
                long id = Interlocked.Increment(ref _nextId);
                post.Comments.Add((id, author, Str(f, "Comment"), DateTime.UtcNow));
                return new { id, count = post.Comments.Count };
            case "deletecomment":
                long commentId = f.GetProperty("CommentId").GetInt64();
                var owner = Posts.FirstOrDefault(p => p.Comments.Any(c => c.Id == commentId && c.Author == author));
                if (owner == null) return Error("No such comment of yours.");
                owner.Comments.RemoveAll(c => c.Id == commentId);
                return new { ok = true };
            case "profile":
                string alias = Str(f, "Alias");
                var theirs = Posts.Where(p => string.Equals(p.Author, alias, StringComparison.OrdinalIgnoreCase)).ToList();
                return new { alias, displayName = alias, posts = theirs.Count, likes = theirs.Sum(p => p.Likes.Count) };
        }
        return null;
    }

    private static object Feedback(string op, JsonElement f, string identity)
    {
        if (op != "status" && op != "thread" && op != "send") return null;
        if (identity == null) return op == "status" ? new { available = false, remainingToday = 0 } : Error("Sign in to send feedback.");
        var thread = FeedbackThreads.GetOrAdd(DisplayName(identity), _ => new List<FeedbackMessage>());
        int remainingToday = FeedbackSendsPerDay - thread.Count(m => m.createdUtc.Date == DateTime.UtcNow.Date);
        if (op == "status") return new { available = true, remainingToday };
        if (op == "thread") return new { messages = thread.ToList() };
        if (remainingToday <= 0) return Error($"Daily feedback limit reached ({FeedbackSendsPerDay} messages).");
        var message = new FeedbackMessage(Interlocked.Increment(ref _nextId), "you", Str(f, "Body"), Str(f, "PngBase64") != null, DateTime.UtcNow);
        thread.Add(message);
        return new { ok = true, message };
    }

    private static object Summary(Post p, string viewer) => new
    {
        token = p.Token, author = p.Author, title = p.Title, comment = p.Comment, symbol = p.Symbol, timeframeKey = p.TimeframeKey,
        thumbBase64 = p.ThumbBase64, createdUtc = p.CreatedUtc, likes = p.Likes.Count, liked = viewer != null && p.Likes.Contains(viewer),
        comments = p.Comments.Count, symbols = p.Symbols,
    };

    private static IEnumerable<JsonElement> Collections()
    {
        string file = Path.Combine(DataServer.DataDir, "collections.json");
        return File.Exists(file) ? JsonDocument.Parse(File.ReadAllText(file)).RootElement.EnumerateArray().ToList() : new List<JsonElement>();
    }

    // The identity token's "name" claim (its middle, Base64url part), or the token itself.
    private static string DisplayName(string token)
    {
        string[] parts = token.Split('.');
        if (parts.Length != 3) return token;
        try
        {
            string b64 = parts[1].Replace('-', '+').Replace('_', '/');
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            return Str(JsonDocument.Parse(Convert.FromBase64String(b64)).RootElement, "name") ?? token;
        }
        catch (Exception) { return token; }
    }

    private static JsonElement Decode(string wire)
    {
        byte[] bytes = Convert.FromBase64String(wire);
        for (int i = 0; i < bytes.Length; i++) bytes[i] ^= TransportKey[i % TransportKey.Length];
        return JsonDocument.Parse(bytes).RootElement;
    }

    private static object Error(string message) => new { error = message };
    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private static int Int(JsonElement e, string name, int fallback) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : fallback;
}
