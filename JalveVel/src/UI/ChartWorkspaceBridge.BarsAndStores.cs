using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using JalveVel.Core;
using JalveVel.DataProviders;
using JalveVel.Edge;
using JalveVel.Edge.DataProviders;
using JalveVel.Edge.Scripting;
using JalveVel.Edge.Scripting.DataProvider;
using JalveVel.Reports;
using JalveVel.Tasks;

namespace JalveVel.UI
{
    public sealed partial class ChartWorkspaceBridge
    {
        private object GetBarsCore(string requestedSymbol, string fromIso, string toIso, int limit, string period = null, bool prePost = false, string providerName = null, string adjustment = null, string intradaySource = null)
        {
            if (string.IsNullOrWhiteSpace(requestedSymbol))
                throw new ArgumentException("No symbol supplied");
            string sym = requestedSymbol.Trim();
            // A provider-qualified ticker (e.g. "Yahoo:^X") pins that provider for THIS request, overriding the
            // chart's configured provider.
            ChartProviderChoice choice;
            if (SymbolParser.TryParseSymbol(sym, out string bareSym, out string provTag) && !string.IsNullOrEmpty(provTag) && !string.Equals("Default", provTag, StringComparison.OrdinalIgnoreCase))
            { sym = bareSym; choice = ResolveChartProvider(provTag, adjustment); }
            else
                choice = ResolveChartProvider(providerName, adjustment);
            DateTime from = ParseIsoDate(fromIso, DateTime.MinValue);
            DateTime to   = ParseIsoDate(toIso, DateTime.Today);
            DataCycle cycle = LocalApiEngine.ParseCycleOrNull(period);
            if (cycle != null && !cycle.IsIntraday) cycle = null; // period=daily etc → stay EOD

            if (choice.Empty != null)  // provider unavailable — empty chart + banner
                return EmptyBarsResponse(requestedSymbol, choice, cycle);

            // Intraday requests need the app flag AND premium.
            // Throws so the bridge's catch surfaces the reason.
            if (cycle != null && !_host.IntradayEnabled)
                throw new InvalidOperationException("Intraday timeframes are not available in this app.");
            if (cycle != null && !PremiumUnlocked)
                throw new PaywallException("intraday");
            // Re-route when the chart provider can't serve intraday itself.
            DataCycle fetchCycle = LocalApiEngine.GetIntradayFetchCycle(cycle);   // 5m for DELTA_5/10/15, else cycle
            if (fetchCycle != null && !choice.Provider.SupportsIntraday
                && !RouteIntraday(choice, intradaySource))
                return EmptyBarsResponse(requestedSymbol, choice, cycle);

            PriceDataProvider provider = choice.Provider;
            // 5m-fetch + resample-to-cycle: a multi-minute intraday period (DELTA_5/10/15) has no native API, so the
            // fetch cycle's window is requested once and aggregated via ResampleIntraday. Over-fetch
            // (limit × cycleMinutes/fetchMinutes) so the resampled buckets still fill `limit`.
            int fetchFactor = 1;
            // A multi-minute intraday cycle is fetched at the finer fetch cycle and aggregated
            // here; fetchFactor is how many fetch bars make one displayed bar. Example: a
            // 15-minute cycle over a 5-minute fetch gives 15/5 = 3, so limit 200 requests 600
            // bars. Hours count as 60 minutes, so 4H over 1H gives 240/60 = 4.
            if (cycle != null && !Equals(cycle, fetchCycle))
            {
                int cMin = cycle.Repeat * (cycle.CycleBase == DataCycleBase.HOUR ? 60 : 1);
                int fMin = fetchCycle.Repeat * (fetchCycle.CycleBase == DataCycleBase.HOUR ? 60 : 1);
                // Integer division rounds down and both divisor and result are floored at 1, so a
                // fetch cycle coarser than the displayed one never shrinks the request below
                // limit.
                fetchFactor = Math.Max(1, cMin / Math.Max(1, fMin));
            }
            // Zero, negative or int.MaxValue limits mean "no limit" and pass through unscaled;
            // scaling int.MaxValue would overflow.
            int fetchLimit = (limit > 0 && limit < int.MaxValue) ? limit * fetchFactor : limit;
            PriceDataCollection pdc = fetchCycle == null
                ? provider.GetPrices(sym, from, to, limit)
                : provider.GetPrices(sym, from, to, fetchLimit, fetchCycle, prePost);
            if (pdc == null || pdc.Count == 0)
            {
                // An empty fetch is ambiguous: the symbol has no data, OR the provider just became unavailable
                // mid-fetch. The recheck tells us which.
                var recheck = WorkspaceProviderConfig.Resolve(provider.Name);
                // Checked before building a no-data state, so an outage mid-fetch shows the
                // unavailable banner rather than blaming the symbol.
                if (recheck.Unavailable)
                {
                    choice.Empty = EmptyState.From(recheck);
                    Serilog.Log.Information("WebChart getBars: {Symbol} via {Provider} period={Period} -> provider became unavailable during the fetch ({Reason})", requestedSymbol, provider.Name, cycle?.ToString() ?? "EOD", recheck.Reason);
                    return EmptyBarsResponse(requestedSymbol, choice, cycle);
                }
                // The cause, when the provider can name one — else null and the generic reason is used.
                string why = null;
                // A throwing DescribeLastFailure must not turn an empty chart into an error; null
                // falls back to the generic reason below.
                try { why = provider.DescribeLastFailure(sym); } catch { }
                // AlsoIn points to the CSV folder only for EOD requests from a provider other than
                // ASCII Files, and only when that folder holds the symbol.
                choice.Empty = new EmptyState { Kind = "no-data", Provider = provider.Name, Action = "chart-provider", Reason = why ?? $"{provider.Name} returned no {(fetchCycle != null ? cycle + " " : "")}bars for {sym}", AlsoIn = provider is ASCIIFilesPriceDataProvider || fetchCycle != null || !WorkspaceProviderConfig.CsvFolderHasSymbol(sym) ? null : "ASCII Files" };
                Serilog.Log.Information("WebChart getBars: {Symbol} via {Provider} period={Period} -> no data ({Reason})", requestedSymbol, provider.Name, cycle?.ToString() ?? "EOD", choice.Empty.Reason);
                return EmptyBarsResponse(requestedSymbol, choice, cycle);
            }

            // Price Monitor alerts on intraday data: every successful intraday fetch feeds the evaluator.
            if (fetchCycle != null && _host.AlertsEnabled) AlertEvaluator.NoteIntradayBars(sym, pdc);

            // An intraday chart resamples the fetched bars to the displayed cycle (multiple-of-cycle buckets).
            if (cycle != null && pdc != null && !Equals(cycle, fetchCycle))
            {
                // Runs after the alert evaluator has seen the raw fetch-cycle bars, so alerts work
                // on the finer data, not the resampled buckets.
                pdc = ResampleIntraday(pdc, cycle);
                // Over-fetching can produce more buckets than asked for; the oldest are trimmed so
                // exactly the newest limit bars remain.
                if (limit > 0 && limit < int.MaxValue && pdc.Count > limit)
                    pdc.RemoveRange(0, pdc.Count - limit);
            }

            bool intraday = cycle != null;

            // The earliest and latest time-of-day seen across all bars, not per day; both stay
            // null for EOD charts and for empty results.
            string begins = null, ends = null;   // compressed-day session extent for the CLIENT's weekend-gap rule
            TimeSpan minT = TimeSpan.MaxValue, maxT = TimeSpan.MinValue;
            if (intraday && pdc != null && pdc.Count > 0)
            {
                foreach (PriceData p in pdc)
                {
                    TimeSpan t = p.Date.TimeOfDay;
                    if (t < minT) minT = t;
                    if (t > maxT) maxT = t;
                }
                // TimeSpan custom formats need the colon escaped; "hh" here is hours 00-23, so
                // 09:30 and 16:00 come out as written.
                begins = minT.ToString("hh\\:mm");
                ends   = maxT.ToString("hh\\:mm");   // client lateness = weekend-gap ONLY past the session close
            }

            // The forming intraday bar, synthesized as a response OBJECT and appended as the final history row.
            object liveBarObj = null;
            // Only when the request range reaches today; minT and maxT bound the forming bar to
            // the observed session times.
            if (intraday && _host.LiveDataEnabled && PremiumUnlocked && to.Date >= DateTime.Today
                && pdc != null && pdc.Count > 0)
                liveBarObj = TrySynthesizeFormingBar(sym, pdc[pdc.Count - 1].Date, cycle, minT, maxT, prePost);

            // Fast-mode today bar: a LIVE row for today's EOD chart.
            LocalApiEngine.LiveBar liveLastObj = null;
            if (!intraday && _host.LiveDataEnabled && PremiumUnlocked && to.Date >= DateTime.Today
                && pdc != null && pdc.Count > 0)
                liveLastObj = LocalApiEngine.TryGetLiveBar(sym);

            // While the regular session is open, the EOD history skips the session's own day.
            bool awakeHistory = LocalApiEngine.IsRegularSessionOpen(out DateTime sessionDay) && !intraday;

            List<object> bars = new List<object>(pdc?.Count ?? 0);
            if (pdc != null)
                foreach (PriceData pd in pdc)
                {
                    // A bar with any NaN price is skipped entirely; a NaN volume alone is kept and
                    // sent as null.
                    if (double.IsNaN(pd.Open) || double.IsNaN(pd.High) || double.IsNaN(pd.Low) || double.IsNaN(pd.Close)) continue;
                    // While the regular session is open, today's partial EOD bar is dropped from
                    // history; intraday charts keep all bars.
                    if (awakeHistory && pd.Date.Date == sessionDay) continue;
                    // Drops any history row on the live bar's date, so the live row appended below
                    // is the only row for today.
                    if (liveLastObj != null && pd.Date.Date == liveLastObj.Date) continue;  // one today bar per node
                    bars.Add(new {
                        d = intraday ? pd.Date.ToString("yyyy-MM-dd'T'HH:mm") : pd.Date.ToString("yyyy-MM-dd"),
                        o = LocalApiEngine.Round7(pd.Open), h = LocalApiEngine.Round7(pd.High), l = LocalApiEngine.Round7(pd.Low), c = LocalApiEngine.Round7(pd.Close),
                        v = double.IsNaN(pd.Vol) ? (double?)null : LocalApiEngine.Round7(pd.Vol)
                    });
                }
            // The live today row, then the forming bar.
            if (liveLastObj != null) bars.Add(SerializeLiveBar(liveLastObj));
            // Order matters: history, then the live today row, then the forming intraday bar, so
            // the forming bar is always last.
            if (liveBarObj != null) bars.Add(liveBarObj);

            Serilog.Log.Debug("WebChart getBars: {Symbol} via {Provider} period={Period} -> {Count} bars", requestedSymbol, provider.Name, cycle?.ToString() ?? "EOD", bars.Count);
            Core.UsageTelemetry.Count("provider." + TelemetrySlug(provider.Name));
            // Counted only when the request was re-routed for intraday, under the name of the
            // provider that actually served it.
            if (choice.IntradayVia != null)
                Core.UsageTelemetry.Count("intraday.via." + TelemetrySlug(provider.Name));
            Core.UsageTelemetry.Count(intraday ? "bars.intraday" : "bars.eod");
            if (intraday)
                Core.UsageTelemetry.Count("intraday." + TelemetrySlug(cycle.ToString()));
            return new { symbol = requestedSymbol, canonicalSymbol = pdc?.Name, provider = provider.Name, intradayVia = choice.IntradayVia, adjustment = choice.Adjustment, period = cycle?.ToString(), barsBegin = begins, barsEnd = ends, bars };
        }

        /// <summary>
        /// Lower-cases the name, keeps a-z and 0-9, turns each run of other characters into one
        /// dash, drops leading and trailing dashes and cuts to 40 characters. Example: "Yahoo
        /// Finance (v2)" becomes "yahoo-finance-v2". Null, empty or all-symbol names give
        /// "unknown".
        /// </summary>
        private static string TelemetrySlug(string name)
        {
            if (string.IsNullOrEmpty(name)) return "unknown";
            var sb = new StringBuilder(name.Length);
            bool lastDash = false;
            foreach (char ch in name.ToLowerInvariant())
            {
                if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9'))
                {
                    sb.Append(ch);
                    lastDash = false;
                }
                else if (!lastDash && sb.Length > 0)
                {
                    sb.Append('-');
                    lastDash = true;
                }
            }
            // Trimming happens before truncation, so a cut at 40 can still end in a dash.
            string slug = sb.ToString().TrimEnd('-');
            return slug.Length == 0 ? "unknown" : slug.Substring(0, Math.Min(40, slug.Length));
        }

        /// <summary>Aggregate intraday bars into the requested cycle (2H, 4H, DELTA_5/10/15, ...) by slotting
        /// each bar into its <see cref="DataCycle"/> sequence bucket and OHLCV-aggregating within
        /// the bucket (open = first, high/low = extremes, close = last, volume = sum).</summary>
        private static PriceDataCollection ResampleIntraday(PriceDataCollection pdc, DataCycle requested)
        {
            var outPdc = new PriceDataCollection { Name = pdc.Name };
            PriceData cur = null;
            int curSeq = 0;
            foreach (var p in pdc)
            {
                // Assumes bars arrive in time order; a bucket closes whenever the sequence
                // changes, so out-of-order input would split one bucket into several.
                int seq = requested.GetSequence(p.Date.ToOADate());
                if (cur == null || seq != curSeq)
                {
                    if (cur != null) outPdc.Add(cur);
                    // The bucket takes the date of its first bar, not the start of the cycle.
                    cur = new PriceData { Date = p.Date, Open = p.Open, High = p.High, Low = p.Low, Close = p.Close, Vol = p.Vol };
                    curSeq = seq;
                }
                else
                {
                    // A NaN high or low in the first bar is replaced by the next real value, since
                    // NaN comparisons are always false.
                    if (p.High > cur.High || double.IsNaN(cur.High)) cur.High = p.High;
                    if (p.Low < cur.Low || double.IsNaN(cur.Low)) cur.Low = p.Low;
                    cur.Close = p.Close;   // last-wins: p is later in time within the bucket
                    // NaN volumes are skipped; the sum stays NaN only if every bar in the bucket
                    // had NaN volume.
                    if (!double.IsNaN(p.Vol)) cur.Vol = double.IsNaN(cur.Vol) ? p.Vol : cur.Vol + p.Vol;
                }
            }
            if (cur != null) outPdc.Add(cur);
            return outPdc;
        }

        /// <summary>
        /// Null, empty or unparseable input returns the fallback instead of throwing.
        /// </summary>
        private static DateTime ParseIsoDate(string iso, DateTime fallback)
        {
            DateTime dt;
            return DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt) ? dt : fallback;
        }

        // --- drawings (persisted per scope: storageKey_symbol.json) ---
        private static string DrawingsDir => ChartCentralPaths.DrawingsDir;

        private static string DrawingsFile(DrawingScope scope)
        {
            if (scope == null || string.IsNullOrEmpty(scope.Symbol)) throw new ArgumentException("Drawing scope missing");
            // The tag part is added only when set, giving storageKey_symbol.json or
            // storageKey_symbol_tag.json.
            string tag = string.IsNullOrEmpty(scope.Tag) ? "" : "_" + SafeName(scope.Tag);
            return Path.Combine(DrawingsDir, $"{SafeName(scope.StorageKey)}_{SafeName(scope.Symbol)}{tag}.json");
        }

        /// <summary>
        /// Replaces each invalid file-name character with a dash and maps null or empty to "_".
        /// Different inputs can map to the same name.
        /// </summary>
        private static string SafeName(string part)
        {
            if (string.IsNullOrEmpty(part)) return "_";
            var bad = Path.GetInvalidFileNameChars();
            var chars = part.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (Array.IndexOf(bad, chars[i]) >= 0) chars[i] = '-';
            return new string(chars);
        }

        /// <summary>Reads a shared JSON store, quarantining unparseable files: a corrupt file is moved aside with a
        /// logged reason and the caller gets the empty shape so the app keeps starting.</summary>
        private static JsonElement LoadJsonStore(string file, string emptyJson)
        {
            if (!File.Exists(file))
                return JsonSerializer.Deserialize<JsonElement>(emptyJson);
            string text = File.ReadAllText(file);
            // Only a JsonException triggers quarantine; I/O errors from reading propagate to the
            // caller.
            try { return JsonSerializer.Deserialize<JsonElement>(text); }
            catch (JsonException jex)
            {
                QuarantineCorruptStore(file, text, jex);
                return JsonSerializer.Deserialize<JsonElement>(emptyJson);
            }
        }

        private static void QuarantineCorruptStore(string file, string text, JsonException ex)
        {
            // The timestamp suffix keeps earlier quarantined copies; overwrite only matters for
            // two within the same second.
            string aside = file + ".corrupt-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            try { File.Move(file, aside, overwrite: true); }
            catch (Exception moveEx) { Serilog.Log.Warning(moveEx, "WebChart: could not move corrupt store {File} aside", file); }
            // Logs at most the first 60 characters with control characters replaced, so the log
            // line stays on one line.
            var head = text.Substring(0, Math.Min(60, text.Length)).ToCharArray();
            for (int i = 0; i < head.Length; i++) if (char.IsControl(head[i])) head[i] = '·';
            Serilog.Log.Warning(ex, "WebChart: {File} is not valid JSON — moved aside, starting empty. Content begins: \"{Head}\"", file, new string(head));
        }

        /// <summary>Whole-file replace via tmp+move: a crash mid-write can never leave a truncated store.</summary>
        private static void SaveJsonStoreAtomic(string file, string json)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The process id in the temp name keeps two running instances from writing the same
            // temp file.
            string tmp = file + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(tmp, json);
            // The move replaces the target in one step, so readers see either the old or the new
            // file.
            File.Move(tmp, file, overwrite: true);
        }

        private static object LoadDrawings(DrawingScope scope)
        {
            return LoadJsonStore(DrawingsFile(scope), "[]");   // the chart expects a JSON array
        }

        private static object SaveDrawings(DrawingScope scope, string drawingsJson)
        {
            // All shared stores share one lock, so saves within this process never interleave.
            lock (_sharedFileLock)
                SaveJsonStoreAtomic(DrawingsFile(scope), drawingsJson ?? "[]");
            return true;
        }

        // --- named layouts library (used by both the chart window and the board panel) ---
        private static string LibraryFile => ChartCentralPaths.Layouts;

        private static object LoadLibrary()
        {
            return LoadJsonStore(LibraryFile, "[]");   // the chart expects a JSON array
        }

        private static object SaveLibrary(string itemsJson)
        {
            lock (_sharedFileLock)
                SaveJsonStoreAtomic(LibraryFile, itemsJson ?? "[]");
            return true;
        }

        // --- watchlists + symbol groups (shared across presets). One JSON state object in its own file. ---
        private static string WatchlistsFile => ChartCentralPaths.Watchlists;

        // --- board templates: the Templates/Excel workbooks the Board can open. A drop-in workbook appears on the
        // next board.templates call, no restart. Both directories are scanned; unloadable files are skipped.
        private static object BoardTemplatesCore()
        {
            _boardGate.Wait();
            try
            {
                return BoardTemplatesLocked();
            }
            finally { _boardGate.Release(); }
        }

        /// <summary>Lists every live template in the user and system template folders, file-name sorted;
        /// the caller holds _boardGate.</summary>
        private static object BoardTemplatesLocked()
        {
            // Always the FULL catalog, each row carrying its detected kind.
            var templates = new List<BoardTemplateInfo>();
            // The user folder is scanned before the system folder; both lists are merged and
            // sorted by display name.
            foreach ((string dir, bool system) in new[] { (JalveVel.Core.PathResolver.ExcelTemplatesDir, false), (JalveVel.Core.PathResolver.SystemExcelTemplatesDir, true) })
                {
                    if (!Directory.Exists(dir)) continue;
                    foreach (string f in Directory.GetFiles(dir, "*.xlsx"))
                    {
                        DateTime mtime = File.GetLastWriteTimeUtc(f);
                        (DateTime mtime, string type, string name, bool live) probed;
                        lock (_boardTemplateCache)
                            _boardTemplateCache.TryGetValue(f, out probed);
                        // A cached probe is reused only while the file's UTC write time is
                        // unchanged; a new or edited file is reopened. The probe itself runs
                        // outside the cache lock.
                        if (probed.mtime != mtime)
                        {
                            probed = ProbeBoardTemplate(f, mtime);
                            lock (_boardTemplateCache)
                                _boardTemplateCache[f] = probed;
                        }
                        // Liveliness gate: a template that is not live never ships.
                        if (probed.live)
                            templates.Add(new BoardTemplateInfo { Path = f, Name = probed.name, Type = probed.type, System = system });
                    }
                }
            var valid = templates.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
            return new { templates = valid };
        }

        /// <summary>Opens one workbook read-only, reads its template type + parameter name, closes.
        /// Failures (locked, not an ER template) return type=null so the folder scan never breaks on a bad file.</summary>
        private static (DateTime mtime, string type, string name, bool live) ProbeBoardTemplate(string path, DateTime mtime)
        {
            try
            {
                SpreadsheetGear.IWorkbook wb = ExcelReportsHelper.GetReadOnlyWorkbook(path);
                if (wb == null) return (mtime, null, null, false);
                try
                {
                    // The workbook set lock is held around every read and released before Close.
                    wb.WorkbookSet.GetLock();
                    try
                    {
                        JalveVel.Reports.EdgeXcelTemplateType type = ExcelReportsHelper.GetTemplateType(wb);
                        // a category template (ER_SETTING_ISCATEGORY true) is not listed as live
                        bool live = LocalApiEngine.LastBarEventsFamily.Contains(type);
                        string name = Path.GetFileNameWithoutExtension(path);
                        SpreadsheetGear.IWorksheet param = wb.Worksheets["Parameters"];
                        if (param != null)
                        {
                            SpreadsheetGear.IRange nameCell = ExcelReportsHelper.GetFirstRangeWithNamePrefix(param, "ER_SETTING_NAME");
                            // The display name comes from ER_SETTING_NAME when it has text,
                            // otherwise from the file name.
                            if (nameCell != null && !string.IsNullOrWhiteSpace(nameCell.Text)) name = nameCell.Text;
                            SpreadsheetGear.IRange iscatCell = ExcelReportsHelper.GetFirstRangeWithNamePrefix(param, "ER_SETTING_ISCATEGORY");
                            if (iscatCell != null && bool.TryParse(iscatCell.Text, out var iscat) && iscat) live = false;
                        }
                        return (mtime, type.ToString(), name, live);
                    }
                    finally { wb.WorkbookSet.ReleaseLock(); }
                }
                finally { try { wb.Close(); } catch { /* read-only handle; nothing to save */ } }
            }
            catch (Exception ex) { Serilog.Log.Debug(ex, "Board template probe failed for {Path}", path); return (mtime, null, null, false); }
        }

        // --- Board run: runs the selected template live over the symbol set.
        private object BoardRunCore(string template, List<string> symbols, string listKey, string providerName, string adjustment, string asOf = null)
        {
            if (string.IsNullOrWhiteSpace(template)) throw new ArgumentException("No template supplied.");
            // Price Run from a registered external list — the symbols resolve from the list key HERE and then
            // ride the ONE run path below.
            Edge.SymbolList keyedList = null;   // the exact key-resolved list — passed down to the run so it never re-resolves the name
            if (!string.IsNullOrWhiteSpace(listKey))
            {
                if (!_host.ExternalSymbolListsEnabled) throw new InvalidOperationException("Symbol lists are not available in this window.");
                // The resolved list object is passed to the run, so the run uses the same list and
                // does not resolve the key again.
                keyedList = _host.ResolveExternalSymbolList(listKey);   // resolve by KEY
                symbols = keyedList.GetSymbols().Select(si => si.Symbol).ToList();
            }
            // Historical run: asOf is OPT-IN; no asOf == today.
            DateTime? asOfDate = null;
            if (!string.IsNullOrWhiteSpace(asOf))
            {
                if (!DateTime.TryParse(asOf, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime parsedAsOf))
                    throw new ArgumentException("Unparseable asOf date '" + asOf + "'.");
                asOfDate = parsedAsOf;
            }
            // Checked after a list key may have replaced symbols, so an empty external list is
            // rejected too.
            if (symbols == null || symbols.Count == 0) throw new ArgumentException("No symbols supplied.");
            if (symbols.Count > 500) throw new ArgumentException("Board universes are capped at 500 symbols.");
            // Single-flight gate: a board.run that arrives while a data update is running answers busy/stale.
            if (System.Threading.Interlocked.CompareExchange(ref _dataUpdateRunning, 0, 0) == 1)
                return new { busy = true, stale = true };
            // Wait(0) never blocks: a second concurrent run answers busy at once.
            if (!_boardGate.Wait(0))
                return new { busy = true };   // another board.run in flight — SILENT (never a user-visible error)
            try
            {
                ChartProviderChoice choice = ResolveChartProvider(providerName, adjustment);
                if (choice.Empty != null) throw new InvalidOperationException(choice.Empty.Reason);
                // A historical run excludes bars after asOf; for today's run the option stays
                // null.
                var values = new LocalApiEngine.TemplateValuesSpec { Template = template, Symbols = symbols, Adjustment = choice.Adjustment ?? "CapitalSpecial", AsOfDate = asOfDate, IncludeLookaheadBars = asOfDate == null ? (bool?)null : false };
                try
                {
                    return LocalApiEngine.RunTemplateValues(values, null, choice.Provider, keyedList);
                }
                catch (IndexOutOfRangeException ex)
                {
                    // A read can collide with an in-flight data-update write; retry once in place.
                    Serilog.Log.Warning(ex, "board.run: IndexOutOfRange (known transient class: data-update race / SG-internal) — retrying once");
                    // Retried exactly once; a second failure propagates to the caller.
                    return LocalApiEngine.RunTemplateValues(values, null, choice.Provider, keyedList);
                }
            }
            finally { _boardGate.Release(); }
        }

        private static object LoadWatchlists()
        {
            // A missing or corrupt file yields JSON null, while a null save writes "{}".
            return LoadJsonStore(WatchlistsFile, "null");      // null => the chart uses its built-in defaults
        }
        private static object SaveWatchlists(string dataJson)
        {
            lock (_sharedFileLock)
                SaveJsonStoreAtomic(WatchlistsFile, dataJson ?? "{}");
            return true;
        }

        /// <summary>The symbols registered under an external symbol list key.</summary>
        private object ExternalListSymbolsCore(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("No symbol list key supplied.");
            List<ExternalSymbolEntry> entries = _host.GetExternalSymbolListSymbols(key);
            return new { key, count = entries.Count, entries };
        }

        /// <summary>symbols.names — company names for the watchlist grid, looked up through each owning
        /// provider's name-population seam. Unresolved symbols are left out of the map.</summary>
        private object SymbolNamesCore(List<string> requested)
        {
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (requested == null || requested.Count == 0)
                return new { names };
            // Entries past the first 600 are silently ignored.
            if (requested.Count > 600) requested = requested.Take(600).ToList();

            // Group by OWNING provider per request entry: a "Yahoo:^X" entry resolves from that provider
            // even when the chart's default is a different provider.
            var byProvider = new Dictionary<string, List<(string requestedKey, string ownerBare)>>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in requested)
            {
                // Blank entries are skipped, and the default-provider group uses the empty tag as
                // its key.
                if (string.IsNullOrWhiteSpace(raw)) continue;
                string r = raw.Trim();
                string ownerBare = r, tag = "";
                if (SymbolParser.TryParseSymbol(r, out string bareSym, out string qTag) && !string.IsNullOrEmpty(qTag) && !string.Equals("Default", qTag, StringComparison.OrdinalIgnoreCase))
                { ownerBare = bareSym; tag = qTag; }
                if (!byProvider.TryGetValue(tag, out var g)) byProvider[tag] = g = new List<(string, string)>();
                g.Add((raw.Trim(), ownerBare));
            }
            foreach (var kvp in byProvider)
            {
                PriceDataProvider prov;
                // An unavailable provider or failed lookup skips only that group; the rest still
                // resolve.
                try { prov = WorkspaceProviderConfig.Resolve(kvp.Key.Length == 0 ? _host.DefaultProviderOverride : kvp.Key).ProviderOrThrow(); }
                catch (Exception ex) { Serilog.Log.Warning(ex, "symbols.names: provider {Provider} unavailable", kvp.Key); continue; }
                var infos = kvp.Value.Select(t => new SymbolInfo(t.ownerBare)).ToList();
                try { prov.PopulateCompanyNames(infos); }
                catch (Exception ex) { Serilog.Log.Warning(ex, "symbols.names: {Provider} name lookup failed", prov.Name); continue; }
                for (int i = 0; i < infos.Count; i++)
                {
                    // Names are matched to requests by position, so PopulateCompanyNames must keep
                    // the list order.
                    if (!string.IsNullOrWhiteSpace(infos[i].Name))
                        names[kvp.Value[i].requestedKey] = infos[i].Name;   // keyed by the caller's ORIGINAL string
                }
            }
            return new { names };
        }
    }
}
