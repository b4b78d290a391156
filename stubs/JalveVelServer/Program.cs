// Replacement for the JalveVel data server on 127.0.0.1 (HttpListener): data updates, symbol lists,
// chart sharing, feedback, usage and breadth from a data folder (DataServer.cs, Community.cs). The
// account and licence endpoints are a stand-in that always refuses: no sign-in, session, serial key
// or channel change is ever granted. Start: JalveVelServer.exe <port> [data folder]
using System.Net;
using System.Text;

namespace JalveVelServer;

public static class Server
{
    // Route -> refusal, in the shape each client parses.
    private static readonly Dictionary<string, string> Refusals = new(StringComparer.OrdinalIgnoreCase)
    {
        ["api/account/login"] = "{\"error\":false,\"authenticated\":false}",
        ["api/account/session"] = "{\"error\":false,\"authenticated\":false,\"sessionValid\":false,\"sessionInvalidReason\":\"refused\"}",
        ["api/account/session/revoke"] = "{\"ok\":false,\"error\":\"refused\"}",
        ["api/account/updatechannel"] = "{\"ok\":false,\"error\":\"refused\"}",
        ["api/license/validate"] = "{\"result\":\"InvalidKey\"}",
    };

    public static HttpListener Start(int port, string dataDir = null)
    {
        DataServer.DataDir = dataDir ?? Path.Combine(Path.GetTempPath(), "jalvevel-server");
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) when (!listener.IsListening) { return; }
                try { Reply(context); }
                catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
            }
        });
        return listener;
    }

    private static void Reply(HttpListenerContext context)
    {
        using var response = context.Response;
        // One request per connection: Mono's HttpListener mishandles reused connections.
        response.KeepAlive = false;
        string request;
        using (var reader = new StreamReader(context.Request.InputStream)) request = reader.ReadToEnd();
        string route = context.Request.Url.AbsolutePath.Trim('/');
        bool known = Refusals.TryGetValue(route, out string body) && context.Request.HttpMethod == "POST";
        if (!known && DataServer.Handle(context, route, request)) return;
        response.StatusCode = known ? 200 : 404;
        if (!known) return;
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        response.ContentType = "application/json";
        response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    public static void Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("usage: JalveVelServer <port>");
            return;
        }
        using var listener = Start(port, args.Length > 1 ? args[1] : null);
        Console.WriteLine($"JalveVel server stand-in on http://127.0.0.1:{port}/");
        Thread.Sleep(Timeout.Infinite);
    }
}
