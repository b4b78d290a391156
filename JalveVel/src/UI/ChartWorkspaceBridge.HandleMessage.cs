/*
 * Dispatches JSON requests that the chart page posts through a WebView2 control to host code, and
 * answers each one through PostResponse. The handler parses the message and copies every known
 * field into a typed local with a default. It then checks host feature flags and premium state by
 * command prefix, and routes the command name through one switch. The targets are host methods,
 * RunSafe-wrapped workers, OffCallbackStack helpers or remote client calls. A result goes back
 * with the request id and a true flag, and any thrown exception goes back as an error string under
 * the same id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using JalveVel.Core;
using JalveVel.Editor;
using Microsoft.Web.WebView2.Core;

namespace JalveVel.UI;

public sealed partial class ChartWorkspaceBridge
{
    /// <summary>
    /// Runs as the WebView2 message event handler. Because it is async void, everything after the
    /// id default sits inside one try whose catches turn failures into error replies. No parsed
    /// value persists between messages. Each message awaits its own work, so a second message can
    /// be dispatched while an earlier one is still awaiting.
    /// </summary>
    async void HandleMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Zero is the id sent in the error reply when a failure comes before the id is read.
        // Examples are a posted value that is not a JSON object, or an object without an id
        // property. In both cases GetProperty throws and the generic catch answers with id 0.
        long id = 0;
        try
        {
            // WebMessageAsJson yields the posted value as JSON text. The document is disposed when
            // the try block ends. Every value taken from it is copied out as a string (GetString,
            // GetRawText) or a number, so it stays usable after disposal.
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            var request = document.RootElement;
            // id and cmd are required. A missing property makes GetProperty throw
            // KeyNotFoundException, and a wrong kind makes GetInt64 or GetString throw, which the
            // generic catch reports. A fractional id such as 1.5 also throws here, so the reply
            // still carries id 0.
            id = request.GetProperty("id").GetInt64();
            string cmd = request.GetProperty("cmd").GetString();
            // Credentials are read only for account.login. They are not part of the debug log line
            // written further down.
            string username = null;
            string password = null;
            if (request.TryGetProperty("username", out var usernameElement) && usernameElement.ValueKind == JsonValueKind.String)
                username = usernameElement.GetString();
            if (request.TryGetProperty("password", out var passwordElement) && passwordElement.ValueKind == JsonValueKind.String)
                password = passwordElement.GetString();
            // Every optional field starts with a default, so each command can run with only the
            // fields it uses. A field of the wrong JSON kind is treated like an absent one and
            // keeps its default.
            string symbol = null, from = null, to = null, period = null, script = null, cycle = null, source = null;
            // limit stays -1 when the page sends no numeric limit, so GetBarsCore receives -1
            // rather than 0 in that case. futureBars stays 0.
            int limit = -1, futureBars = 0;
            int page = 0, pageSize = 0;
            bool prePost = false;
            DrawingScope scope = null;
            string drawingsJson = null, title = null, comment = null, token = null, specJson = null;
            string pngBase64 = null, thumbBase64 = null;
            string name = null, scriptSource = null;
            bool overwrite = false, promote = false;
            string description = null;
            long commentId = 0;
            // These tuple lists stay null when their array property is absent. They are only
            // allocated when an array is present, even if every entry is then filtered out.
            List<(string Name, string Source, string Namespace)> sharedScripts = null;
            List<(string Name, string Source, string Template)> templateScripts = null;
            List<(string Namespace, string Name, string Hash)> inspectScripts = null;
            List<string> symbols = null;
            // Raw JSON text fields carry nested objects or arrays through to the called methods,
            // which do their own parsing.
            string itemsJson = null, dataJson = null;
            string tag = null, slug = null, alias = null, author = null, origin = null, sharing = null, authorCode = null;
            string timeframeKey = null;
            string body = null, messagesJson = null, diagnosticsJson = null, timeframe = null, prompt = null, resume = null;
            string workWatchlist = null, workKind = null;
            string countersJson = null, feature = null, payloadJson = null, theme = null;
            string provider = null, boardTemplate = null, boardAsOf = null, boardListKey = null, adjustment = null;
            List<string> ids = null;
            // editable, asciiFirstRowIsHeader, remember and liveOn default to true, and only a
            // JSON false turns them off. prePost, overwrite and promote work the opposite way:
            // only a JSON true turns them on.
            bool editable = true;
            string defaultProvider = null, asciiFolder = null, intradaySource = null, promptKey = null;
            bool asciiFirstRowIsHeader = true;
            bool remember = true;
            string alpacaKeyId = null, alpacaSecret = null, schwabAppKey = null, schwabAppSecret = null, liveSource = null;
            string alertJson = null, alertId = null, alertPatchJson = null;
            string listKey = null;
            List<string> symbolsList = null;
            bool liveOn = true;
            // The single JsonElement variable s is reused for every lookup. Each TryGetProperty
            // overwrites it, so s is only meaningful right after its own check.
            if (request.TryGetProperty("symbol", out var s) && s.ValueKind == JsonValueKind.String)
                symbol = s.GetString();
            if (request.TryGetProperty("from", out s) && s.ValueKind == JsonValueKind.String)
                from = s.GetString();
            if (request.TryGetProperty("to", out s) && s.ValueKind == JsonValueKind.String)
                to = s.GetString();
            // GetInt32 throws on a fractional or out-of-range number, e.g. limit 1.5 or
            // 3000000000. The whole request then fails with that exception's message instead of
            // keeping -1.
            if (request.TryGetProperty("limit", out s) && s.ValueKind == JsonValueKind.Number)
                limit = s.GetInt32();
            if (request.TryGetProperty("period", out s) && s.ValueKind == JsonValueKind.String)
                period = s.GetString();
            // Only a JSON true sets prePost. "prePost": "true" (a string) and "prePost": 1 both
            // give false, and an absent field leaves it false.
            if (request.TryGetProperty("prePost", out s))
                prePost = s.ValueKind == JsonValueKind.True;
            if (request.TryGetProperty("script", out s) && s.ValueKind == JsonValueKind.String)
                script = s.GetString();
            if (request.TryGetProperty("cycle", out s) && s.ValueKind == JsonValueKind.String)
                cycle = s.GetString();
            if (request.TryGetProperty("source", out s) && s.ValueKind == JsonValueKind.String)
                source = s.GetString();
            if (request.TryGetProperty("futureBars", out s) && s.ValueKind == JsonValueKind.Number)
                futureBars = s.GetInt32();
            // DrawingScope.From builds the scope from the nested object. Its Symbol also stands in
            // as the logged symbol when no top-level symbol is sent.
            if (request.TryGetProperty("scope", out s) && s.ValueKind == JsonValueKind.Object)
                scope = DrawingScope.From(s);
            // drawings is captured whatever its JSON kind, unlike most fields. An array, an object
            // or null all reach SaveDrawings as raw text; a JSON null arrives as the text null.
            if (request.TryGetProperty("drawings", out s))
                drawingsJson = s.GetRawText();
            if (request.TryGetProperty("title", out s) && s.ValueKind == JsonValueKind.String)
                title = s.GetString();
            if (request.TryGetProperty("comment", out s) && s.ValueKind == JsonValueKind.String)
                comment = s.GetString();
            if (request.TryGetProperty("token", out s) && s.ValueKind == JsonValueKind.String)
                token = s.GetString();
            if (request.TryGetProperty("spec", out s) && s.ValueKind == JsonValueKind.Object)
                specJson = s.GetRawText();
            if (request.TryGetProperty("pngBase64", out s) && s.ValueKind == JsonValueKind.String)
                pngBase64 = s.GetString();
            if (request.TryGetProperty("thumbBase64", out s) && s.ValueKind == JsonValueKind.String)
                thumbBase64 = s.GetString();
            if (request.TryGetProperty("name", out s) && s.ValueKind == JsonValueKind.String)
                name = s.GetString();
            // The "source" property already read into source is read again here. source and
            // scriptSource therefore always hold the same string: getScriptCatalog uses source,
            // while the save, validate, draft and assist commands use scriptSource.
            if (request.TryGetProperty("source", out s) && s.ValueKind == JsonValueKind.String)
                scriptSource = s.GetString();
            if (request.TryGetProperty("overwrite", out s))
                overwrite = s.ValueKind == JsonValueKind.True;
            if (request.TryGetProperty("promote", out s))
                promote = s.ValueKind == JsonValueKind.True;
            if (request.TryGetProperty("description", out s) && s.ValueKind == JsonValueKind.String)
                description = s.GetString();
            // commentId stays 0 when absent or not numeric, and share.deleteComment then passes 0.
            if (request.TryGetProperty("commentId", out s) && s.ValueKind == JsonValueKind.Number)
                commentId = s.GetInt64();
            if (request.TryGetProperty("tag", out s) && s.ValueKind == JsonValueKind.String)
                tag = s.GetString();
            if (request.TryGetProperty("slug", out s) && s.ValueKind == JsonValueKind.String)
                slug = s.GetString();
            // page and pageSize default to 0 and are passed unchanged to the share feed request.
            if (request.TryGetProperty("page", out s) && s.ValueKind == JsonValueKind.Number)
                page = s.GetInt32();
            if (request.TryGetProperty("pageSize", out s) && s.ValueKind == JsonValueKind.Number)
                pageSize = s.GetInt32();
            if (request.TryGetProperty("alias", out s) && s.ValueKind == JsonValueKind.String)
                alias = s.GetString();
            if (request.TryGetProperty("author", out s) && s.ValueKind == JsonValueKind.String)
                author = s.GetString();
            if (request.TryGetProperty("origin", out s) && s.ValueKind == JsonValueKind.String)
                origin = s.GetString();
            if (request.TryGetProperty("sharing", out s) && s.ValueKind == JsonValueKind.String)
                sharing = s.GetString();
            if (request.TryGetProperty("authorCode", out s) && s.ValueKind == JsonValueKind.String)
                authorCode = s.GetString();
            if (request.TryGetProperty("timeframeKey", out s) && s.ValueKind == JsonValueKind.String)
                timeframeKey = s.GetString();
            if (request.TryGetProperty("body", out s) && s.ValueKind == JsonValueKind.String)
                body = s.GetString();
            if (request.TryGetProperty("feature", out s) && s.ValueKind == JsonValueKind.String)
                feature = s.GetString();
            if (request.TryGetProperty("theme", out s) && s.ValueKind == JsonValueKind.String)
                theme = s.GetString();
            if (request.TryGetProperty("provider", out s) && s.ValueKind == JsonValueKind.String)
                provider = s.GetString();
            // The board fields come from the property names template, asOf and listKey. Template
            // scripts arrive in their own templateScripts array, so the two do not collide.
            if (request.TryGetProperty("template", out s) && s.ValueKind == JsonValueKind.String)
                boardTemplate = s.GetString();
            if (request.TryGetProperty("asOf", out s) && s.ValueKind == JsonValueKind.String)
                boardAsOf = s.GetString();
            if (request.TryGetProperty("listKey", out s) && s.ValueKind == JsonValueKind.String)
                boardListKey = s.GetString();
            if (request.TryGetProperty("adjustment", out s) && s.ValueKind == JsonValueKind.String)
                adjustment = s.GetString();
            // Each scripts entry must be an object with a non-empty name and source; ns is
            // optional. For example, [{"name":"A","source":"x"},{"name":"B"},5] keeps only
            // ("A","x",null). An empty array yields an empty list, while an absent property leaves
            // sharedScripts null.
            if (request.TryGetProperty("scripts", out s) && s.ValueKind == JsonValueKind.Array)
            {
                sharedScripts = new List<(string, string, string)>();
                foreach (JsonElement item in s.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object)
                        continue;
                    string itemName = item.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
                    string itemSource = item.TryGetProperty("source", out var so) && so.ValueKind == JsonValueKind.String ? so.GetString() : null;
                    string itemNamespace = item.TryGetProperty("ns", out var ns) && ns.ValueKind == JsonValueKind.String ? ns.GetString() : null;
                    if (!string.IsNullOrEmpty(itemName) && !string.IsNullOrEmpty(itemSource))
                        sharedScripts.Add((itemName, itemSource, itemNamespace));
                }
            }
            // Same filtering as scripts, except the optional third value comes from each entry's
            // template property instead of ns.
            if (request.TryGetProperty("templateScripts", out s) && s.ValueKind == JsonValueKind.Array)
            {
                templateScripts = new List<(string, string, string)>();
                foreach (JsonElement item in s.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object)
                        continue;
                    string itemName = item.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
                    string itemSource = item.TryGetProperty("source", out var so) && so.ValueKind == JsonValueKind.String ? so.GetString() : null;
                    string itemTemplate = item.TryGetProperty("template", out var tp) && tp.ValueKind == JsonValueKind.String ? tp.GetString() : null;
                    if (!string.IsNullOrEmpty(itemName) && !string.IsNullOrEmpty(itemSource))
                        templateScripts.Add((itemName, itemSource, itemTemplate));
                }
            }
            // inspect entries need only a non-empty name, so namespace and hash may be null in the
            // tuples passed to InspectSharedScripts.
            if (request.TryGetProperty("inspect", out s) && s.ValueKind == JsonValueKind.Array)
            {
                inspectScripts = new List<(string, string, string)>();
                foreach (JsonElement item in s.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object)
                        continue;
                    string itemNamespace = item.TryGetProperty("ns", out var ns) && ns.ValueKind == JsonValueKind.String ? ns.GetString() : null;
                    string itemName = item.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
                    string itemHash = item.TryGetProperty("hash", out var h) && h.ValueKind == JsonValueKind.String ? h.GetString() : null;
                    if (!string.IsNullOrEmpty(itemName))
                        inspectScripts.Add((itemNamespace, itemName, itemHash));
                }
            }
            // symbols skips non-strings and blank strings and trims the rest. [" spy ", "", 3]
            // becomes ["spy"]. This list feeds board.run, symbols.names and live.setSymbols.
            if (request.TryGetProperty("symbols", out s) && s.ValueKind == JsonValueKind.Array)
            {
                symbols = new List<string>();
                foreach (JsonElement item in s.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                        symbols.Add(item.GetString().Trim());
            }
            // items, data, messages, diagnostics, counters, payload, alert and patch are kept as
            // raw text only when they have the expected kind, array or object. Otherwise they stay
            // null.
            if (request.TryGetProperty("items", out s) && s.ValueKind == JsonValueKind.Array)
                itemsJson = s.GetRawText();
            if (request.TryGetProperty("data", out s) && s.ValueKind == JsonValueKind.Object)
                dataJson = s.GetRawText();
            if (request.TryGetProperty("messages", out s) && s.ValueKind == JsonValueKind.Array)
                messagesJson = s.GetRawText();
            if (request.TryGetProperty("diagnostics", out s) && s.ValueKind == JsonValueKind.Array)
                diagnosticsJson = s.GetRawText();
            // A JSON null, a string or any value other than false keeps editable true.
            if (request.TryGetProperty("editable", out s))
                editable = s.ValueKind != JsonValueKind.False;
            if (request.TryGetProperty("timeframe", out s) && s.ValueKind == JsonValueKind.String)
                timeframe = s.GetString();
            // The signalCheck object is stored in resume and forwarded as the last argument of the
            // assistant request.
            if (request.TryGetProperty("signalCheck", out s) && s.ValueKind == JsonValueKind.Object)
                resume = s.GetRawText();
            if (request.TryGetProperty("prompt", out s) && s.ValueKind == JsonValueKind.String)
                prompt = s.GetString();
            // The on property drives live.setEnabled. Only a JSON false switches it off, so
            // {"cmd":"live.setEnabled"} with no on property enables live data.
            if (request.TryGetProperty("on", out s))
                liveOn = s.ValueKind != JsonValueKind.False;
            // Only the watchlist object's name and kind are kept, for context.update. A watchlist
            // sent as a plain string is ignored and both values stay null.
            if (request.TryGetProperty("watchlist", out s) && s.ValueKind == JsonValueKind.Object)
            {
                if (s.TryGetProperty("name", out var wn) && wn.ValueKind == JsonValueKind.String)
                    workWatchlist = wn.GetString();
                if (s.TryGetProperty("kind", out var wk) && wk.ValueKind == JsonValueKind.String)
                    workKind = wk.GetString();
            }
            if (request.TryGetProperty("counters", out s) && s.ValueKind == JsonValueKind.Object)
                countersJson = s.GetRawText();
            if (request.TryGetProperty("payload", out s) && s.ValueKind == JsonValueKind.Object)
                payloadJson = s.GetRawText();
            if (request.TryGetProperty("alert", out s) && s.ValueKind == JsonValueKind.Object)
                alertJson = s.GetRawText();
            if (request.TryGetProperty("alertId", out s) && s.ValueKind == JsonValueKind.String)
                alertId = s.GetString();
            if (request.TryGetProperty("patch", out s) && s.ValueKind == JsonValueKind.Object)
                alertPatchJson = s.GetRawText();
            // The symbols array is read again without trimming for share.post. [" spy ", ""] gives
            // symbolsList [" spy "], while symbols holds ["spy"].
            if (request.TryGetProperty("symbols", out s) && s.ValueKind == JsonValueKind.Array)
            {
                symbolsList = new List<string>();
                foreach (JsonElement item in s.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                        symbolsList.Add(item.GetString());
            }
            // ids keeps non-blank strings untrimmed and is used only by alerts.ack.
            if (request.TryGetProperty("ids", out s) && s.ValueKind == JsonValueKind.Array)
            {
                ids = new List<string>();
                foreach (JsonElement item in s.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                        ids.Add(item.GetString());
            }
            // The key property feeds symbollists.symbols. It is separate from the listKey property
            // that board.run uses.
            if (request.TryGetProperty("key", out s) && s.ValueKind == JsonValueKind.String)
                listKey = s.GetString();
            // The default property names the provider that providers.set selects. asciiFolder is
            // shared by providers.set, csvInspect and browseFolder.
            if (request.TryGetProperty("default", out s) && s.ValueKind == JsonValueKind.String)
                defaultProvider = s.GetString();
            if (request.TryGetProperty("asciiFolder", out s) && s.ValueKind == JsonValueKind.String)
                asciiFolder = s.GetString();
            if (request.TryGetProperty("asciiFirstRowIsHeader", out s))
                asciiFirstRowIsHeader = s.ValueKind != JsonValueKind.False;
            // Vendor key fields are plain strings that reach only the providers.* setters. They
            // are never included in the log line.
            if (request.TryGetProperty("alpacaKeyId", out s) && s.ValueKind == JsonValueKind.String)
                alpacaKeyId = s.GetString();
            if (request.TryGetProperty("alpacaSecret", out s) && s.ValueKind == JsonValueKind.String)
                alpacaSecret = s.GetString();
            if (request.TryGetProperty("schwabAppKey", out s) && s.ValueKind == JsonValueKind.String)
                schwabAppKey = s.GetString();
            // liveSource feeds providers.setLiveSource. intradaySource is shared by getBars,
            // runScript and providers.setIntradaySource.
            if (request.TryGetProperty("liveSource", out s) && s.ValueKind == JsonValueKind.String)
                liveSource = s.GetString();
            if (request.TryGetProperty("intradaySource", out s) && s.ValueKind == JsonValueKind.String)
                intradaySource = s.GetString();
            if (request.TryGetProperty("promptKey", out s) && s.ValueKind == JsonValueKind.String)
                promptKey = s.GetString();
            // remember is passed with intradaySource to providers.setIntradaySource; only a JSON
            // false clears it.
            if (request.TryGetProperty("remember", out s))
                remember = s.ValueKind != JsonValueKind.False;
            if (request.TryGetProperty("schwabAppSecret", out s) && s.ValueKind == JsonValueKind.String)
                schwabAppSecret = s.GetString();
            // Logs at debug level only the command, one symbol and the script name. When no
            // top-level symbol is sent, the drawing scope's symbol is used, and both may be null.
            Serilog.Log.Debug("WebChart bridge: {Cmd} symbol={Symbol} script={Script}",
                cmd, symbol ?? scope?.Symbol, script);
            // Feature gates run before any work and match by command prefix. Every command in a
            // disabled family fails with that family's message, including an unknown name with the
            // same prefix, which never reaches the unknown-command error. The ordinal comparison
            // makes the prefix test case-sensitive.
            if (!_host.SharingEnabled && cmd.StartsWith("share.", StringComparison.Ordinal))
                throw new InvalidOperationException("Chart sharing is not available in this app.");
            if (!_host.FeedbackEnabled && cmd.StartsWith("feedback.", StringComparison.Ordinal))
                throw new InvalidOperationException("Feedback is not available in this app.");
            if (!_host.ScriptEditingEnabled && cmd.StartsWith("editor.", StringComparison.Ordinal))
                throw new InvalidOperationException("Script editing is not available in this app.");
            // The assistant gate reads this bridge's own ScriptAssistEnabled rather than a _host
            // flag.
            if (!ScriptAssistEnabled && cmd.StartsWith("assist.", StringComparison.Ordinal))
                throw new InvalidOperationException("The script assistant is not available in this app.");
            if (!_host.ExternalSymbolListsEnabled && cmd.StartsWith("symbollists.", StringComparison.Ordinal))
                throw new InvalidOperationException("External symbol lists are not available in this app.");
            if (!_host.AccountEnabled && cmd.StartsWith("account.", StringComparison.Ordinal))
                throw new InvalidOperationException("Account sign-in is not available in this app.");
            // The data gate matches two exact names rather than a prefix.
            if (!_host.DataUpdatesEnabled && (cmd == "data.status" || cmd == "data.update"))
                throw new InvalidOperationException("Data updates are not available in this app.");
            // When premium is not unlocked yet, the handler waits for the host's identity task and
            // then reads PremiumUnlocked again in the checks below. A request that arrives before
            // identity settles is therefore judged on the settled state. Already-unlocked sessions
            // skip the wait.
            if (!PremiumUnlocked)
                await _host.IdentitySettled;
            // PaywallException is not caught separately, so the generic catch logs it and returns
            // its message.
            if (!PremiumUnlocked && cmd.StartsWith("editor.", StringComparison.Ordinal))
                throw new PaywallException("script-editing");
            // Only the two alert-writing commands are premium-gated here. alerts.list,
            // alerts.delete and alerts.ack stay open.
            if (!PremiumUnlocked && (cmd == "alerts.save" || cmd == "alerts.update"))
                throw new PaywallException("alerts");
            // A one-shot timer calls _host.BeginBusy on a thread-pool thread if the command is
            // still running after SlowCallSeconds. The using declaration disposes it when the try
            // block is left, including on an exception, so commands that finish sooner never fire
            // it. data.update and board.run get a null here, which using accepts, so this handler
            // never calls BeginBusy for them.
            using var slowWatch = (cmd == "data.update" || cmd == "board.run") ? null
                : new System.Threading.Timer(_ => _host.BeginBusy(),
                    null, TimeSpan.FromSeconds(SlowCallSeconds), System.Threading.Timeout.InfiniteTimeSpan);
            // Each case assigns result or throws, because result is posted after the switch.
            object result;
            switch (cmd)
            {
                // The lambdas capture the locals parsed above, so all parsing has to finish before
                // the switch runs.
                case "getBars":
                    // getBars passes the range, limit, period, prePost flag, provider, adjustment
                    // and intraday source. Any of them may still hold its default, such as limit
                    // -1 or null dates.
                    result = await RunSafe(() => GetBarsCore(symbol, from, to, limit, period, prePost, provider, adjustment, intradaySource));
                    break;
                case "getScriptSources":
                    result = await RunSafe(() => GetScriptSourcesCore());
                    break;
                case "getScriptCatalog":
                    result = await RunSafe(() => GetScriptCatalogCore(source));
                    break;
                case "runScript":
                    // runScript shares most chart arguments with getBars, but uses cycle and
                    // futureBars and takes to as its only date.
                    result = await RunSafe(() => RunScriptCore(script, symbol, cycle, futureBars, prePost, provider, adjustment, to, intradaySource));
                    break;
                case "host.info":
                {
                    // Builds an anonymous object for PostResponse from current host state on every
                    // call. liveEnabled needs both the host's live flag and the intraday
                    // providers' EnableIntraday setting. providerConfig is null unless providers
                    // are configurable and the feature gate allows them.
                    result = new
                    {
                        mode = _host.Mode,
                        watchlist = _host.WatchlistEnabled,
                        library = _host.LibraryEnabled,
                        providers = _host.ProvidersConfigurable,
                        intraday = _host.IntradayEnabled,
                        resubscribe = _host.CanOpenWindows,
                        alerts = _host.AlertsEnabled,
                        sharing = _host.SharingEnabled,
                        feedback = _host.FeedbackEnabled,
                        packages = _host.DataPackagesEnabled,
                        editor = _host.ScriptEditingEnabled,
                        assist = ScriptAssistEnabled,
                        lists = _host.ExternalSymbolListsEnabled,
                        researchNav = _host.ResearchNavEnabled,
                        account = _host.AccountEnabled,
                        dataUpdate = _host.DataUpdatesEnabled,
                        premium = PremiumUnlocked,
                        upgradeAudience = UpgradeAudience,
                        live = _host.LiveDataEnabled,
                        liveEnabled = _host.LiveDataEnabled && JalveVel.Edge.DataProviders.IntradayDataProviders.Instance.EnableIntraday,
                        live_options = _host.LiveDataEnabled && JalveVel.Edge.DataProviders.IntradayTOSDataProvider.IsInstalled,
                        fallbackSources = LiveSourceNames(),
                        liveIssue = LiveSourceExpired(),
                        providerConfig = (_host.ProvidersConfigurable && JalveVel.Core.FeatureGates.ByoIntradayProvidersExposed()) ? WorkspaceProviderConfig.SchwabStatus() : null,
                        version = JalveVel.Core.VersionHelper.GetCurrentVersionKey(),
                        updateAvailable = _host.UpdateAnnouncedVersion,
                        dismissedPrompts = _host.DismissedPrompts,
                        dev = DevRoutingInfo(),
                    };
                    break;
                }
                // board.run is paywalled under "boards".
                case "board.run":
                    // The RunSafe task is built inside the delegate handed to Paywalled, so the
                    // board work starts only if Paywalled invokes that delegate.
                    result = await Paywalled("boards", () => RunSafe(() => BoardRunCore(boardTemplate, symbols, boardListKey, provider, adjustment, boardAsOf)));
                    break;
                case "watchlists.get":
                    result = await RunSafe(() => LoadWatchlists());
                    break;
                case "watchlists.save":
                    result = await RunSafe(() => SaveWatchlists(dataJson));
                    break;
                case "symbols.names":
                    // The names come back wrapped in a data property. symbols is passed as null
                    // when the page sends no array.
                    result = await RunSafe(() => new { data = SymbolNamesCore(symbols) });
                    break;
                case "symbollists.get":
                    result = await RunSafe(() => new { data = _host.GetExternalSymbolLists() });
                    break;
                case "symbollists.symbols":
                    // listKey comes from the key property, not from the board listKey property.
                    result = await RunSafe(() => ExternalListSymbolsCore(listKey));
                    break;
                case "library.get":
                    result = await RunSafe(() => LoadLibrary());
                    break;
                case "library.save":
                    result = await RunSafe(() => SaveLibrary(itemsJson));
                    break;
                case "providers.get":
                    // Answered without await. The full config is returned when providers are
                    // configurable. Otherwise a single-provider config is built for the host's
                    // override, and only when neither applies does the call go through
                    // RequireConfigurable.
                    result = _host.ProvidersConfigurable
                        ? WorkspaceProviderConfig.GetProviderConfig()
                        : _host.DefaultProviderOverride != null
                            ? WorkspaceProviderConfig.GetSingleProviderConfig(_host.DefaultProviderOverride)
                            : RequireConfigurable(() => WorkspaceProviderConfig.GetProviderConfig());
                    break;
                case "providers.set":
                    // asciiFirstRowIsHeader is true unless the page sends an explicit false, so
                    // leaving it out keeps the first CSV row as a header.
                    result = await RunSafe(() => SetProvidersCore(defaultProvider, asciiFolder, asciiFirstRowIsHeader));
                    break;
                case "providers.alpacaSet":
                    result = await RunSafe(() => WorkspaceProviderConfig.SetAlpacaKeys(alpacaKeyId, alpacaSecret));
                    break;
                case "providers.alpacaClear":
                    result = await RunSafe(() => WorkspaceProviderConfig.ClearAlpacaKeys());
                    break;
                case "providers.alpacaTest":
                    result = await RunSafe(() => WorkspaceProviderConfig.TestAlpaca());
                    break;
                case "providers.schwabSet":
                    result = await RunSafe(() => WorkspaceProviderConfig.SetSchwabKeys(schwabAppKey, schwabAppSecret));
                    break;
                case "providers.schwabClear":
                    result = await RunSafe(() => WorkspaceProviderConfig.ClearSchwab());
                    break;
                case "providers.schwabTest":
                    result = await RunSafe(() => WorkspaceProviderConfig.TestSchwab());
                    break;
                case "providers.setLiveSource":
                    result = await RunSafe(() => SetLiveSourceCore(liveSource));
                    break;
                case "providers.schwabConnect":
                    // This connect call is awaited directly, without RunSafe, so its own failures
                    // reach the generic catch.
                    result = await SchwabConnectCore();
                    break;
                case "providers.setIntradaySource":
                    // remember defaults to true, so the source choice is passed as remembered
                    // unless the page sends false.
                    result = await RunSafe(() => SetIntradaySourceCore(intradaySource, remember));
                    break;
                case "providers.csvInspect":
                    result = await RunSafe(() => WorkspaceProviderConfig.InspectCsvFolder(asciiFolder));
                    break;
                case "shell.dismissPrompt":
                    result = await RunSafe(() => DismissPromptCore(promptKey));
                    break;
                case "shell.resetPrompts":
                    result = await RunSafe(() => ResetPromptsCore());
                    break;
                case "providers.browseFolder":
                    // Folder browsing, clipboard, image and library file commands go through
                    // OffCallbackStack rather than RunSafe.
                    result = await OffCallbackStack(() => BrowseCsvFolderCore(asciiFolder));
                    break;
                case "providers.alpacaSignup":
                    // The four vendor link commands call OpenVendorSignupCore synchronously, each
                    // with its own fixed key.
                    result = OpenVendorSignupCore("alpaca-signup");
                    break;
                case "providers.schwabPortal":
                    result = OpenVendorSignupCore("schwab-portal");
                    break;
                case "providers.alpacaHelp":
                    result = OpenVendorSignupCore("alpaca-help");
                    break;
                case "providers.schwabHelp":
                    result = OpenVendorSignupCore("schwab-help");
                    break;
                case "share.enabled":
                    // Sharing, feedback and assistant client calls are awaited directly, without
                    // RunSafe; any exception they throw reaches the generic catch.
                    result = await JalveVel.Core.ChartShareClient.EnabledAsync();
                    break;
                case "getScriptSource":
                    result = await RunSafe(() => JalveVel.Tasks.LocalApiEngine.GetScriptSource(name));
                    break;
                case "getScriptClosure":
                    // promote is true only when the page sends a JSON true.
                    result = await RunSafe(() => JalveVel.Tasks.LocalApiEngine.GetScriptSourceClosure(name, promote));
                    break;
                case "shared.inspect":
                    // inspectScripts is null when no inspect array was sent, and is passed on as
                    // is.
                    result = await RunSafe(() => JalveVel.Tasks.LocalApiEngine.InspectSharedScripts(inspectScripts));
                    break;
                case "shared.compileScripts":
                    result = await RunSafe(() => CompileSharedScriptsCore(sharedScripts));
                    break;
                case "shared.releaseScripts":
                    result = await RunSafe(() => ReleaseSharedScriptsCore());
                    break;
                case "shared.saveScript":
                    // The shared-script save takes scriptSource, the second copy of the source
                    // field, together with the sharing metadata, author fields and token.
                    result = await RunSafe(() => SaveSharedScriptCore(name, scriptSource, origin, overwrite, sharing, authorCode, author, token));
                    break;
                case "shared.listImported":
                    result = await RunSafe(() => JalveVel.Tasks.LocalApiEngine.ListImportedScripts());
                    break;
                case "shared.removeImported":
                    result = await RunSafe(() => RemoveImportedScriptsCore());
                    break;
                case "editor.get":
                    result = await RunSafe(() => JalveVel.Tasks.LocalApiEngine.GetScriptForEdit(script));
                    break;
                case "editor.save":
                    // overwrite is false unless the page sends a JSON true. A save without it
                    // passes false.
                    result = await RunSafe(() => JalveVel.Tasks.LocalApiEngine.SaveMyScript(name, scriptSource, description, overwrite));
                    break;
                case "editor.validate":
                    result = await RunSafe(() => JalveVel.Tasks.LocalApiEngine.ValidateScript(name, scriptSource));
                    break;
                case "editor.draftApply":
                    // Draft apply and draft release form a pair: the release command takes no
                    // arguments.
                    result = await RunSafe(() => JalveVel.Tasks.LocalApiEngine.CompileDraftScript(name, scriptSource));
                    break;
                case "editor.draftRelease":
                    result = await RunSafe(() => JalveVel.Tasks.LocalApiEngine.ReleaseDraftScript());
                    break;
                case "editor.delete":
                    result = await RunSafe(() => JalveVel.Tasks.LocalApiEngine.DeleteMyScript(name));
                    break;
                case "editor.functions":
                    result = await RunSafe(() => JalveVel.Tasks.LocalApiEngine.GetFunctionCatalog());
                    break;
                case "assist.send":
                {
                    // The assistant request receives the raw messages and diagnostics JSON, the
                    // script name and text, the editable flag, symbol, timeframe, host mode and
                    // the signalCheck text. It is gated only by ScriptAssistEnabled, not by
                    // premium.
                    var answer = await JalveVel.Core.ChartScriptAssistClient.SendAsync(
                        messagesJson, name, scriptSource, editable, diagnosticsJson, symbol, timeframe, _host.Mode, resume);
                    result = answer;
                    break;
                }
                case "context.update":
                    // context.update runs synchronously with the symbol, timeframe and the
                    // watchlist's name and kind, any of which may be null.
                    result = SetWorkContext(symbol, timeframe, workWatchlist, workKind);
                    break;
                case "share.post":
                    // Within share.*, post, bookmark, bookmarks, get, image, like, comments and
                    // comment are wrapped in Paywalled("sharing"). feed, collections, profile,
                    // delete, update and deleteComment are not.
                    result = await Paywalled("sharing", () => JalveVel.Core.ChartShareClient.PostAsync(
                        title, comment, specJson, pngBase64, thumbBase64, symbol, timeframeKey, symbolsList));
                    break;
                case "share.feed":
                    // author, symbol and tag may each be null, and page and pageSize default to 0.
                    result = await JalveVel.Core.ChartShareClient.FeedAsync(author, symbol, tag, page, pageSize);
                    break;
                case "share.collections":
                    result = await JalveVel.Core.ChartShareClient.CollectionsListAsync();
                    break;
                case "share.collection":
                    result = await JalveVel.Core.ChartShareClient.CollectionsGetAsync(slug);
                    break;
                case "share.bookmark":
                    result = await Paywalled("sharing", () => JalveVel.Core.ChartShareClient.BookmarkToggleAsync(token));
                    break;
                case "share.bookmarks":
                    result = await Paywalled("sharing", () => JalveVel.Core.ChartShareClient.BookmarksListAsync());
                    break;
                case "share.get":
                    result = await Paywalled("sharing", () => JalveVel.Core.ChartShareClient.GetAsync(token));
                    break;
                case "share.image":
                    result = await Paywalled("sharing", () => JalveVel.Core.ChartShareClient.ImageAsync(token));
                    break;
                case "share.delete":
                    result = await JalveVel.Core.ChartShareClient.DeleteAsync(token);
                    break;
                case "share.update":
                    result = await JalveVel.Core.ChartShareClient.UpdateAsync(token, title, comment);
                    break;
                case "share.like":
                    result = await Paywalled("sharing", () => JalveVel.Core.ChartShareClient.LikeAsync(token));
                    break;
                case "share.comments":
                    result = await Paywalled("sharing", () => JalveVel.Core.ChartShareClient.CommentsAsync(token));
                    break;
                case "share.comment":
                    result = await Paywalled("sharing", () => JalveVel.Core.ChartShareClient.CommentAsync(token, comment));
                    break;
                case "share.deleteComment":
                    result = await JalveVel.Core.ChartShareClient.DeleteCommentAsync(commentId);
                    break;
                case "share.profile":
                    result = await JalveVel.Core.ChartShareClient.ProfileAsync(alias);
                    break;
                case "share.openProfile":
                    result = OpenProfileCore(alias, token);
                    break;
                case "share.editProfile":
                    result = OpenAccountProfileCore();
                    break;
                case "feedback.status":
                    result = await JalveVel.Core.ChartFeedbackClient.StatusAsync();
                    break;
                case "feedback.thread":
                    result = await JalveVel.Core.ChartFeedbackClient.ThreadAsync();
                    break;
                case "feedback.send":
                    // Feedback sends the provider name and host mode along with the text and
                    // optional screenshot.
                    result = await JalveVel.Core.ChartFeedbackClient.SendAsync(body, pngBase64, provider, _host.Mode);
                    break;
                case "image.copy":
                    result = await OffCallbackStack(() => CopyImageCore(pngBase64));
                    break;
                case "image.save":
                    result = await OffCallbackStack(() => SaveImageCore(pngBase64, name));
                    break;
                case "library.exportFile":
                    result = await OffCallbackStack(() => ExportLibraryFileCore(payloadJson, name));
                    break;
                case "library.importFile":
                    // The import takes no page input, so the method group is passed directly.
                    result = await OffCallbackStack(ImportLibraryFileCore);
                    break;
                case "proLayouts.scan":
                    result = await RunSafe(() => JalveVel.Business.ChartLayoutLibrary.ScanLayoutXmlCandidates());
                    break;
                case "proLayouts.scanScripts":
                    result = await RunSafe(() => JalveVel.Business.ChartLayoutLibrary.ScanUserTemplateScripts());
                    break;
                case "proLayouts.importScripts":
                    result = await RunSafe(() => ImportTemplateScriptsCore(templateScripts));
                    break;
                case "data.update":
                    // data.update and data.status call their workers directly, without RunSafe.
                    // data.update also has no slow-call timer.
                    result = await DataUpdateCore();
                    break;
                case "data.status":
                    result = DataStatusCore();
                    break;
                case "account.login":
                    // username and password are null when absent or not strings.
                    result = await RunSafe(() => AccountLoginCore(username, password));
                    break;
                case "account.logout":
                    result = await RunSafe(() => AccountLogoutCore());
                    break;
                case "account.status":
                    result = AccountStatusCore();
                    break;
                case "account.manage":
                    result = OpenManageSubscriptionCore();
                    break;
                case "app.support":
                    result = OpenSupportCore();
                    break;
                case "app.setupGuide":
                    result = OpenSetupGuideCore();
                    break;
                case "app.whatsNew":
                    result = OpenWhatsNewCore();
                    break;
                case "app.resubscribe":
                    // feature is the page's feature key, passed unchanged.
                    result = OpenResubscribeCore(feature);
                    break;
                case "app.devRefreshLicense":
                    result = DevRefreshLicenseCore();
                    break;
                case "host.newWindow":
                    result = NewWindowCore();
                    break;
                case "host.openResearch":
                    result = OpenResearchCore(prompt);
                    break;
                case "host.theme":
                    result = ThemeCore(theme);
                    break;
                // The Live toggle's per-chart symbol announcement and enable switch.
                case "live.setSymbols":
                    // symbols here is the trimmed list, or null if no array was sent.
                    result = SetLiveSymbolsCore(symbols);
                    break;
                case "live.setEnabled":
                    result = SetLiveEnabledCore(liveOn);
                    break;
                case "board.templates":
                    result = await RunSafe(() => BoardTemplatesCore());
                    break;
                case "alerts.list":
                    // The alert store and evaluator are called statically, so alert commands share
                    // one store across bridge instances.
                    result = await RunSafe(() => ChartAlertStore.ListResult());
                    break;
                case "alerts.save":
                    // The alert object's raw JSON text is handed over unparsed.
                    result = await RunSafe(() => AlertEvaluator.SaveFromPage(alertJson));
                    break;
                case "alerts.update":
                    result = await RunSafe(() => ChartAlertStore.UpdatePatch(alertId, alertPatchJson));
                    break;
                case "alerts.delete":
                    result = await RunSafe(() => ChartAlertStore.Delete(alertId));
                    break;
                case "alerts.ack":
                    // Acknowledges the untrimmed ids; ids is null when no ids array was sent.
                    result = await RunSafe(() => ChartAlertStore.Ack(ids));
                    break;
                case "drawings.load":
                    // scope is null when no scope object was sent, and LoadDrawings receives it as
                    // is.
                    result = await RunSafe(() => LoadDrawings(scope));
                    break;
                case "drawings.save":
                    // The drawings text may be the literal null when the page sent a JSON null.
                    result = await RunSafe(() => SaveDrawings(scope, drawingsJson));
                    break;
                case "telemetry.count":
                    // The counters object is passed as raw text, or null when absent.
                    result = TelemetryCountCore(countersJson);
                    break;
                default:
                    // An unknown command throws, and the error reply's message includes the
                    // command name. No telemetry is counted for it.
                    throw new InvalidOperationException($"Unknown bridge command '{cmd}'");
            }
            // Telemetry is counted only after the command succeeds, and only for commands present
            // in TelemetryCmdCounters, using the mapped counter name.
            if (TelemetryCmdCounters.TryGetValue(cmd, out var tcmd))
                JalveVel.Core.UsageTelemetry.Count(tcmd);
            // The success reply carries the request id and result. The slow-call timer is disposed
            // right after, when the try block ends.
            PostResponse(id, true, result, null);
        }
        catch (JalveVel.Licensing.PremiumDataLicenseException)
        {
            // Premium data license failures get the fixed paywall:premium-scripts error and are
            // not logged. C# requires this more specific catch to come before the general one.
            PostResponse(id, false, null, "paywall:premium-scripts");
        }
        catch (Exception ex)
        {
            // Every other failure is logged as a warning and its message returned to the page.
            // That covers feature gates, paywalls, parse errors, worker exceptions and unknown
            // commands. The id is 0 if the failure came before the id was read.
            Serilog.Log.Warning(ex, "WebChart: bridge request failed");
            PostResponse(id, false, null, ex.Message);
        }
    }
}
