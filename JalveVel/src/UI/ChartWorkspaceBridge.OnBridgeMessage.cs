using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using JalveVel.Business;
using JalveVel.Core;
using JalveVel.Edge;
using JalveVel.Edge.DataProviders;
using JalveVel.Tasks;
using Microsoft.Web.WebView2.Core;
using Serilog;

namespace JalveVel.UI;

/// <summary>
/// Host-independent workspace command router for the web chart. It keeps provider credential and
/// network work out of every host window: main web window, standalone windows, popped-out
/// charts, and future browser delivery all speak the same JSON bridge envelope.
/// </summary>
public sealed partial class ChartWorkspaceBridge {
	/// <summary>
	/// One desktop snapshot file per Master package. This is the bridge's whole knowledge of
	/// "what packages exist"; every answer about a package (its family, its status, its symbols)
	/// comes from what is actually IN the snapshot, never from a name heuristic.
	/// Add a desktop package = add its filename here.
	/// </summary>
	private static readonly Func<string>[] PageDataSnapshots = {
		() => PathResolver.LocalAppMasterUsaEodSnapshotFilename,
		() => PathResolver.LocalAppMasterPkgASnapshotFilename,
		() => PathResolver.LocalAppMasterPkgBSnapshotFilename,
		() => PathResolver.LocalAppMasterPkgGESnapshotFilename,
	};

	/// <summary>
	/// The "paywall:" prefix in the message is what the handler strips to recover the feature name,
	/// so the two must stay in step.
	/// </summary>
	private sealed class PaywallException : InvalidOperationException {
		public PaywallException(string feature) : base("paywall:" + feature) { }
	}

	// No WriteIndented: responses ship as a single line, so line-oriented telemetry tailing stays readable.
	private static readonly JsonSerializerOptions ResponseJsonOptions = new JsonSerializerOptions {
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
	};

	// Bridge command -> usage counter name.
	private static readonly Dictionary<string, string> TelemetryCmdCounters = new Dictionary<string, string> {
		["share.get"] = "share.view",
		["share.post"] = "share.post",
		["share.feed"] = "share.feed",
		["share.like"] = "share.like",
		["share.comment"] = "share.comment",
		["share.bookmark"] = "share.bookmark",
		["editor.get"] = "editor.open",
		["editor.draftApply"] = "editor.preview",
		["editor.save"] = "editor.save",
		["assist.send"] = "assist.send",
		["alerts.save"] = "alert.create",
		["watchlists.save"] = "watchlist.save",
		["library.save"] = "layout.save",
		["image.copy"] = "image.copy",
		["image.save"] = "image.save",
		["library.exportFile"] = "layout.export",
		["library.importFile"] = "layout.import",
		["data.update"] = "data.update",
		["board.run"] = "board.run",
		["host.newWindow"] = "window.new",
		["account.login"] = "account.login",
		["app.setupGuide"] = "nav.setupguide"
	};

	/// <summary>
	/// Limits page-supplied counter names to a "ui." prefix followed by 1 to 48 lowercase letters,
	/// digits, dots or hyphens.
	/// </summary>
	private static readonly Regex UiCounterName = new Regex("^ui\\.[a-z0-9.\\-]{1,48}$", RegexOptions.Compiled);

	private static readonly string[] DataPackageScriptFiles = { "EarningsDataScripts.xml", "OptionsDataScripts.xml" };
	private static readonly string[] DataPackageScriptPrefixes = { "Earnings.", "Options." };
	private static readonly string[] NorgateScriptFiles = { "NorgateDataScripts.xml" };
	private static readonly string[] NorgateScriptPrefixes = { "ND." };

	private static readonly SemaphoreSlim _scriptGate = new SemaphoreSlim(1, 1);
	private static readonly TimeZoneInfo EasternTz = DateTimeHelpers.EasternTimeZone;
	private static readonly object _sharedFileLock = new object();
	private static readonly SemaphoreSlim _boardGate = new SemaphoreSlim(1, 1);
	/// <summary>
	/// Keys ignore case, so template names that differ only in case share one cache entry.
	/// </summary>
	private static readonly Dictionary<string, (DateTime, string, string, bool)> _boardTemplateCache =
		new Dictionary<string, (DateTime, string, string, bool)>(StringComparer.OrdinalIgnoreCase);

	private sealed class ChartProviderChoice {
		public PriceDataProvider? Provider;
		public string? Requested;
		public string? Adjustment;
		public EmptyState? Empty;
		public string? IntradayVia;
	}

	private sealed class EmptyState {
		public string? Kind { get; set; }
		public string? Reason { get; set; }
		public string? Provider { get; set; }
		public string? Action { get; set; }
		public List<string>? Candidates { get; set; }
		public string? AlsoIn { get; set; }

		/// <summary>
		/// Any resolution kind other than "reconnect" or "needs-intraday-source", including a null
		/// kind, points the page to the general providers action. Candidates are filled only for
		/// the intraday-source case.
		/// </summary>
		public static EmptyState From(WorkspaceProviderConfig.Resolution res) {
			return new EmptyState {
				Kind = res.Kind ?? "provider-unavailable",
				Reason = res.Reason,
				Provider = res.Requested,
				Action = res.Kind == "reconnect" ? "schwab-connect"
					: res.Kind == "needs-intraday-source" ? "intraday-source"
					: "providers",
				Candidates = res.Kind == "needs-intraday-source" ? WorkspaceProviderConfig.IntradaySourceChoices() : null
			};
		}
	}

	private sealed class DrawingScope {
		public string? StorageKey;
		public string? Symbol;
		public string? Tag;

		/// <summary>
		/// A missing storageKey falls back to "default" and a missing symbol to "". A tag that is
		/// present but not a string also becomes "". A non-string storageKey or symbol makes
		/// GetString throw, which RunSafe is left to handle.
		/// </summary>
		public static DrawingScope From(JsonElement el) {
			return new DrawingScope {
				StorageKey = el.TryGetProperty("storageKey", out var value) ? value.GetString() : "default",
				Symbol = el.TryGetProperty("symbol", out value) ? value.GetString() : "",
				Tag = el.TryGetProperty("tag", out value) && value.ValueKind == JsonValueKind.String ? value.GetString() : ""
			};
		}
	}

	private sealed class BoardTemplateInfo {
		public string? Path { get; set; }
		public string? Name { get; set; }
		public string? Type { get; set; }
		public bool System { get; set; }
	}

	/// <summary>Posts one reply to the page that sent the request: its id and command, the payload as data.</summary>
	private static Task SendAsync(CoreWebView2 webView, ChartBridgeRequest? request, object payload) {
		webView.PostWebMessageAsJson(JsonSerializer.Serialize(new { id = request?.Id, cmd = request?.Cmd, data = payload }, ResponseJsonOptions));
		return Task.CompletedTask;
	}

	public async void OnBridgeMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e) {
		if (sender is not CoreWebView2 sourceWebView) return;
		var rawMessage = e.TryGetWebMessageAsString();

		// A bypass_wait:true command runs outside WorkspaceQueue; telemetry attributes bypass-lane lifetimes as their own class, never as wait time.
		var bypass = rawMessage.Contains("\"bypass_wait\":true", StringComparison.Ordinal);
		// The bypass flag is set before parsing, so it comes from a plain substring test on the
		// raw text. It matches only the exact compact form "bypass_wait":true; a space after the
		// colon is not recognised.
		BridgeCallScope.EnterBypass(bypass);
		try {
			ChartBridgeRequest? request;
			try {
				request = JsonSerializer.Deserialize<ChartBridgeRequest>(rawMessage);
			} catch (JsonException exception) {
				// Parse failures have no request object, so the id is recovered from the raw text
				// and the reply goes out with a null request.
				await SendAsync(sourceWebView, null, BridgeError(RequestCode(rawMessage), "bridge-json", exception.Message));
				return;
			}

			if (request is null || string.IsNullOrWhiteSpace(request.Cmd)) {
				// Null and blank commands are rejected before the gate is taken, so they never
				// hold an in-flight slot.
				await SendAsync(sourceWebView, request, BridgeError(request?.Id ?? 0, "bridge-request", "The chart bridge message was empty."));
				return;
			}

			// Everything from here on runs while holding a slot on _webInFlightGate, and each
			// message holds at most one slot at a time.
			var gateAcquired = false;
			try {
				await _webInFlightGate.WaitAsync();
				gateAcquired = true;
				// The scope covers the whole command, including the reply, and ends before the
				// timing line is logged.
				using var dispatchScope = BridgeCallScope.Enter(request!.Cmd, bypass);
				var guard = new Stopwatch();
				guard.Start();
				void warnStillRunning(object? state) {
					Log.Warning("WebChart: bridge command {Cmd} {Detail} still running after {Seconds} s",
						request!.Cmd,
						request.Symbol ?? request.ListKey ?? "",
						SlowCallSeconds);
				}

				// One-shot timer: it fires once after SlowCallSeconds and never repeats. It only
				// logs and never cancels the command. It is disposed in the finally block, so a
				// command that ends sooner never logs.
				var warnTimer = new System.Threading.Timer(warnStillRunning, null,
					TimeSpan.FromSeconds(SlowCallSeconds), System.Threading.Timeout.InfiniteTimeSpan);
				object? data = null;
				try {
				switch (request.Cmd) {
					case "bars.get":
						data = await RunSafe(() => GetBarsCore(request.Symbol, request.From, request.To, request.Limit, request.Period, request.PrePost, request.Provider, request.Adjustment, request.IntradaySource));
						break;
					case "scripts.catalog":
						data = await RunSafe(() => GetScriptCatalogCore(request.Source));
						break;
					case "scripts.sources":
						data = await RunSafe(() => GetScriptSourcesCore());
						break;
					case "script.run":
						data = await RunSafe(() => RunScriptCore(request.Script, request.Symbol, request.Cycle, request.FutureBars, request.PrePost, request.Provider, request.Adjustment, request.To, request.IntradaySource));
						break;
					case "drawings.get":
						data = await RunSafe(() => LoadDrawings(DrawingScope.From(request.Data)));
						break;
					case "drawings.save":
						data = await RunSafe(() => SaveDrawings(DrawingScope.From(request.Data), request.DrawingsJson));
						break;
					case "alerts.save":
						data = await RunSafe(() => AlertEvaluator.SaveFromPage(request.AlertJson));
						break;
					case "alerts.list":
						data = await RunSafe(() => ChartAlertStore.ListResult());
						break;
					// The panel's per-row ACTIVE toggle: apply one patch (only validated
					// fields / only command types) and re-save via the same Save path the dialog
					// uses, so a patch can never invent a command type.
					case "alerts.update":
						data = await RunSafe(() => ChartAlertStore.UpdatePatch(request.AlertId, request.AlertPatchJson));
						break;
					case "alerts.delete":
						data = await RunSafe(() => ChartAlertStore.Delete(request.AlertId));
						break;
					case "alerts.ack":
						data = await RunSafe(() => ChartAlertStore.Ack(request.Ids));
						break;
					case "account.login":
						data = await RunSafe(() => AccountLoginCore(request.Username, request.Password));
						break;
					case "account.logout":
						data = await RunSafe(() => AccountLogoutCore());
						break;
					case "board.run":
						data = await RunSafe(() => BoardRunCore(request.BoardTemplate, request.Symbols, request.BoardListKey, request.Provider, request.Adjustment, request.BoardAsOf));
						break;
					case "board.templates":
						data = await RunSafe(() => BoardTemplatesCore());
						break;
					case "watchlists.get":
						data = await RunSafe(() => LoadWatchlists());
						break;
					case "watchlists.save":
						data = await RunSafe(() => SaveWatchlists(request.DataJson));
						break;
					case "external.lists":
						data = await RunSafe(() => new ItemsResult<List<ExternalSymbolListInfo>>(_host.GetExternalSymbolLists()));
						break;
					case "external.symbols":
						data = await RunSafe(() => ExternalListSymbolsCore(request.ListKey));
						break;
					case "symbols.names":
						data = await RunSafe(() => SymbolNamesCore(request.Symbols));
						break;
					case "library.get":
						data = await RunSafe(() => LoadLibrary());
						break;
					case "library.save":
						data = await RunSafe(() => SaveLibrary(request.ItemsJson));
						break;
					case "providers.set":
						// Also awaits the in-flight historical fetch (WorkspaceQueue).
						data = await RunSafe(() => SetProvidersCore(request.DefaultProvider, request.AsciiFolder, request.AsciiFirstRowIsHeader));
						break;
					// ASCII folder discovery for the chart's data-provider preferences dialog.
					case "providers.browseCsvFolder":
						data = await RunSafe(() => BrowseCsvFolderCore(request.AsciiFolder));
						break;
					case "providers.inspectCsvFolder":
						data = await RunSafe(() => WorkspaceProviderConfig.InspectCsvFolder(request.AsciiFolder));
						break;
					// Alpaca chart keys, shared by the chart-web and workspace frontends.
					case "providers.alpacaSetKeys":
						data = await RunSafe(() => WorkspaceProviderConfig.SetAlpacaKeys(request.AlpacaKeyId, request.AlpacaSecret));
						break;
					case "providers.alpacaClearKeys":
						data = await RunSafe(() => WorkspaceProviderConfig.ClearAlpacaKeys());
						break;
					case "providers.alpacaTest":
						data = await RunSafe(() => WorkspaceProviderConfig.TestAlpaca());
						break;
					case "providers.schwabSetKeys":
						data = await RunSafe(() => WorkspaceProviderConfig.SetSchwabKeys(request.SchwabAppKey, request.SchwabAppSecret));
						break;
					case "providers.schwabClear":
						data = await RunSafe(() => WorkspaceProviderConfig.ClearSchwab());
						break;
					case "providers.schwabTest":
						data = await RunSafe(() => WorkspaceProviderConfig.TestSchwab());
						break;
					case "providers.config.get":
						data = await RunSafe(() => WorkspaceProviderConfig.GetProviderConfig());
						break;
					case "providers.liveSource.set":
						data = await RunSafe(() => SetLiveSourceCore(request.LiveSource));
						break;
					case "providers.intradaySource.set":
						data = await RunSafe(() => SetIntradaySourceCore(request.IntradaySource, request.Remember));
						break;
					case "prompt.resetAll":
						data = await RunSafe(() => ResetPromptsCore());
						break;
					case "prompt.dismiss":
						data = await RunSafe(() => DismissPromptCore(request.PromptKey));
						break;
					// Share bridge: scripts ship WITH a chart, so the POST is ONE call that
					// inspects/compiles the bundle first (a bad script refuses the publish — never
					// a half-empty share) then builds and posts spec+scripts together.
					case "script.get":
						data = await RunSafe(() => LocalApiEngine.GetScriptSource(request.Script));
						break;
					// Full import closure (depth-capped) for promote-on-install
					case "script.source.closure":
						data = await RunSafe(() => LocalApiEngine.GetScriptSourceClosure(request.Script, request.Promote));
						break;
					case "script.inspect":
						// Batch: many scripts in one compile, one per-item result
						data = await RunSafe(() => CompileSharedScriptsCore(request.SharedScripts));
						break;
					case "script.releaseShared":
						data = await RunSafe(() => ReleaseSharedScriptsCore());
						break;
					case "script.inspectShared":
						// Per-name definition CONTRACT (params/outputs/branches) for the bundle
						// rows — one bad script keeps its siblings' contracts.
						data = await RunSafe(() => LocalApiEngine.InspectSharedScripts(request.InspectScripts));
						break;
					// Editor-save twin of share.post: bundle inspected together and the
					// OPEN script saved ATOMICALLY with its dependencies, same compile gate.
					case "script.saveShared":
						data = await RunSafe(() => SaveSharedScriptCore(request.Name, request.ScriptSource, request.Origin, request.Overwrite, request.Sharing, request.AuthorCode, request.Author, request.Token));
						break;
					case "scripts.imported":
						data = await RunSafe(() => LocalApiEngine.ListImportedScripts());
						break;
					case "scripts.removeImported":
						data = await RunSafe(() => RemoveImportedScriptsCore());
						break;
					// Open a script in the editor: action:edit intent + ONE importable bundle copy.
					case "editor.get":
						data = await RunSafe(() => LocalApiEngine.GetScriptForEdit(request.Script));
						break;
					case "script.validate":
						// The editor's Format button — inspect + auto-fix + formatted source.
						data = await RunSafe(() => LocalApiEngine.ValidateScript(request.Name, request.ScriptSource));
						break;
					case "editor.draftApply":
						// The editor's Preview button — compile only, replace the chart overlay.
						data = await RunSafe(() => LocalApiEngine.CompileDraftScript(request.Name, request.ScriptSource));
						break;
					case "editor.draftRelease":
						data = await RunSafe(() => LocalApiEngine.ReleaseDraftScript());
						break;
					case "editor.save":
						data = await RunSafe(() => LocalApiEngine.SaveMyScript(request.Name, request.ScriptSource, request.Description, request.Overwrite));
						break;
					// Delete the open script from My Scripts (confirmation is in JS)
					case "script.delete":
						data = await RunSafe(() => LocalApiEngine.DeleteMyScript(request.Name));
						break;
					case "script.functions":
						data = await RunSafe(() => LocalApiEngine.GetFunctionCatalog());
						break;
					case "share.post":
						data = await RunSafe(() => ChartShareClient.PostAsync(request.Title, request.Comment, request.SpecJson, request.PngBase64, request.ThumbBase64, request.Symbol, request.TimeframeKey, request.SymbolsList));
						break;
					// The Bookmarks library: the list lives here; toggling rides
					// share.bookmark and applying rides the existing share.get path.
					case "bookmarks.list":
						data = await RunSafe(() => ChartShareClient.BookmarksListAsync());
						break;
					case "share.bookmark":
						data = await RunSafe(() => ChartShareClient.BookmarkToggleAsync(request.Token));
						break;
					case "share.get":
						data = await RunSafe(() => ChartShareClient.GetAsync(request.Token));
						break;
					case "share.image":
						data = await RunSafe(() => ChartShareClient.ImageAsync(request.Token));
						break;
					case "share.like":
						data = await RunSafe(() => ChartShareClient.LikeAsync(request.Token));
						break;
					case "share.comments":
						data = await RunSafe(() => ChartShareClient.CommentsAsync(request.Token));
						break;
					case "share.comment":
						data = await RunSafe(() => ChartShareClient.CommentAsync(request.Token, request.Comment));
						break;
					case "image.copy":
						data = await RunSafe(() => CopyImageCore(request.PngBase64));
						break;
					case "image.save":
						data = await RunSafe(() => SaveImageCore(request.PngBase64, request.Name));
						break;
					// Webview chart-template library
					case "library.templates":
						data = await RunSafe(() => ChartLayoutLibrary.ScanUserTemplateScripts());
						break;
					case "library.exportFile":
						data = await RunSafe(() => ExportLibraryFileCore(request.PayloadJson, request.Name));
						break;
					// Templates and layouts.
					case "library.importFile":
						// Any source other than the two template kinds, including null, scans for
						// layout XML files.
						data = await RunSafe(() => request.Source switch {
							"templates" => ChartLayoutLibrary.ScanUserTemplateCandidates(),
							"systemTemplates" => ChartLayoutLibrary.ScanSystemTemplateCandidates(),
							_ => ChartLayoutLibrary.ScanLayoutXmlCandidates()
						});
						break;
					case "library.importTemplates":
						data = await RunSafe(() => ImportTemplateScriptsCore(request.TemplateScripts));
						break;
					default:
						// Unknown commands are answered with a normal payload instead of an
						// exception, so the page always gets a reply. Its status does not start
						// with "error", so it is counted as ok.
						data = new { status = "unknown-command", reason = request.Cmd };
						break;
				}

				await SendAsync(sourceWebView, request, data);
				} finally {
					// The timer is disposed before the timing is read, so a slow warning cannot
					// fire after the command has already been reported.
					warnTimer.Dispose();
					// One structured line per command for triage (cmd + how long +
					// status; never payloads).
					guard.Stop();
					// A result counts as failed only when it exposes a string "status" property
					// that starts with "error"; a null result, a result with no status, or any
					// other status counts as ok.
					var ok = data is null || !(data.GetType().GetProperty("status")?.GetValue(data) as string ?? "ok").StartsWith("error", StringComparison.Ordinal);
					// Only bars.get and script.run write the per-stage timing line. They read
					// LastPerf, which this method does not set, so "?" and empty lists are logged
					// when it is null.
					if (request.Cmd is "bars.get" or "script.run") {
						Log.Information("WebChart perf: cmd={Cmd} totalMs={TotalMs:F0} status={Status} symbol={Symbol} prov={Prov} spans={Spans} counters={Counters}",
							request.Cmd, guard.ElapsedMilliseconds, ok ? "ok" : "err", request.Symbol ?? request.Script ?? "",
							LastPerf?.ProviderKind ?? "?",
							string.Join(",", (LastPerf?.Spans ?? Array.Empty<PerfSpan>()).Select(s => $"{s.Label}={s.Millis:F0}")),
							string.Join(",", (LastPerf?.Counters ?? Array.Empty<PerfCount>()).Select(s => $"{s.Label}={s.Count}")));
					}
					// Every command is tracked, including unknown ones and ones whose send failed,
					// because this runs in the finally block.
					TrackBridge(request, rawMessage, guard.ElapsedMilliseconds, ok);
				}
			} finally {
				// The gate is released only when WaitAsync actually completed, so a failure before
				// or during the wait never releases a slot this message does not hold.
				if (gateAcquired) _webInFlightGate.Release();
			}
		} catch (PaywallException px) {
			// The message is always "paywall:" plus the feature, so the feature starts at index 8;
			// a message no longer than the prefix yields an empty feature rather than a Substring
			// failure.
			var feature = px.Message.Length > 8 ? px.Message.Substring(8) : "";
			await SendAsync(sourceWebView, null, new { status = "paywall-required", feature });
		} catch (Exception exception) {
			// Any other failure, including an error thrown while sending the reply, ends here and
			// is posted back under the id recovered from the raw text.
			Log.Warning("WebChart: ensureRequest dispatch failed: {Exception}", exception);
			await SendAsync(sourceWebView, null, BridgeError(RequestCode(rawMessage), "web-bridge-error", exception.Message));
		}
	}
}
