using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JalveVel.Edge.DataProviders;
using JalveVel.Tasks;
using Serilog;

namespace JalveVel.UI;

/// <summary>
/// Background evaluator for chart alerts (<see cref="ChartAlertStore"/>). Compares each armed alert
/// line's price against recent daily bars and the streamed live bar, and fires when price reaches the
/// line from the non-alerted side. Each trigger persists the close + detail and raises
/// <see cref="AlertsFired"/> (armed → triggered; the store is the durable state).
/// Symbols come from the alert records themselves.
/// </summary>
public static class AlertEvaluator {
    private static readonly SemaphoreSlim _gate = new(1, 1);
    private static bool _liveWatchStarted;

    /// <summary>Handler for pushed triggers: (records whose state changed to triggered).</summary>
    public static event Action<IReadOnlyList<ChartAlertRecord>>? AlertsFired;

    /// <summary>
    /// Fire-and-forget evaluation pass. Skips if a pass is already running (another wake covers it);
    /// never throws into its caller.
    /// </summary>
    /// <param name="gcOrphans">Remove armed line records whose drawing is gone (scheduled ticks only)
    /// instead of incrementing their failure count.</param>
    /// <param name="symbols">When set (live-tick fan-out), evaluate only armed alerts whose
    /// symbol is in the set and leave every non-processed record untouched.</param>
    public static Task EvaluateAsync(string reason, bool gcOrphans = false,
        IReadOnlyCollection<string>? symbols = null)
        => Task.Run(() =>
        {
            // Non-blocking try: if a pass already holds the gate, this call returns at once and
            // the running pass covers it. The intraday path waits on the same gate instead, so it
            // never runs alongside a pass.
            if (!_gate.Wait(0)) return;
            try { EvaluateCore(reason, gcOrphans, symbols); }
            catch (Exception ex) { Log.Warning(ex, "AlertEvaluator: pass failed ({Reason})", reason); }
            finally { _gate.Release(); }
        });

    private static void EvaluateCore(string reason, bool gcOrphans, IReadOnlyCollection<string>? symbolFilter = null)
    {
        // Group keys are upper-cased below, and the filter ignores case, so a caller may pass
        // symbols in any case.
        var filter = symbolFilter == null ? null : new HashSet<string>(symbolFilter, StringComparer.OrdinalIgnoreCase);
        var records = ChartAlertStore.Load();
        // "error" records are included so that a later successful fetch can return them to "armed"
        // (see the reset before each evaluation). The live watch takes only "armed" records.
        var armed = records.Where(a => (a.Status == "armed" || a.Status == "error")
                                       && (a.Kind == "level" || a.Kind == "drawing")).ToList();
        if (armed.Count == 0) return;
        // Each record as loaded, so that the save writes back only what this pass changed.
        var loaded = records.ToDictionary(r => r, r => JsonSerializer.Serialize(r, ChartAlertStore.Json));

        var changed = false;
        var fired = new List<ChartAlertRecord>();
        var orphaned = new List<ChartAlertRecord>();
        var today = DateTime.Today;

        // One price fetch per symbol and provider pair. A missing symbol or provider is grouped as
        // the empty string.
        foreach (var group in armed.GroupBy(a => ((a.Symbol ?? "").ToUpperInvariant(), a.Provider ?? "")))
        {
            var (symbol, providerName) = group.Key;
            if (filter != null && !filter.Contains(symbol)) continue; // not in this pass's set

            // 1) resolve every alert's level + sync the display price to the line's CURRENT value
            var live = new List<(ChartAlertRecord A, double Level)>();
            foreach (var a in group)
            {
                // A line that cannot be resolved counts as a failure on normal passes. On
                // gcOrphans passes its record is removed instead.
                if (!TryFindDrawingLevel(symbol, a.DrawingId, out var level, out var unreadable))
                {
                    // A drawings file that could not be read does not make the line an orphan.
                    if (unreadable && gcOrphans) continue;
                    if (gcOrphans)
                    {
                        Log.Information("AlertEvaluator: GC orphaned alert {Id} ({Symbol}) — drawing {DrawingId} no longer exists",
                            a.Id, symbol, a.DrawingId);
                        orphaned.Add(a);
                        changed = true;
                    }
                    else changed |= RecordFailure(a, "alerted drawing no longer exists");
                    continue;
                }

                var rounded = Math.Round(level, 4);
                // The live tick reads DisplayPrice as its level, so it must follow the line after
                // the user moves it. Otherwise the tick would test a stale price.
                if (a.DisplayPrice != rounded) { a.DisplayPrice = rounded; changed = true; }
                live.Add((a, level));
            }

            // Every alert in the group was orphaned or failed, so no fetch is needed.
            if (live.Count == 0) continue;

            // 2) fetch daily bars + evaluate each line against closes since its baseline
            PriceDataCollection? pdc;
            DateTime sinceFrom;
            try
            {
                // Starts 20 days before the oldest baseline, so that at least one bar at or before
                // the baseline seeds the prior close. This holds across weekends and holidays.
                sinceFrom = live.Min(p => BaselineDate(p.A)).AddDays(-20);
                pdc = WorkspaceProviderConfig.Resolve(string.IsNullOrEmpty(providerName) ? null : providerName)
                    .ProviderOrThrow().GetPrices(symbol, sinceFrom, today);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "AlertEvaluator: fetch failed for {Symbol}", symbol);
                // Recorded even on full passes, so the live tick also backs off after a failed
                // scheduled fetch.
                _fetchFailedAt[symbol] = DateTime.UtcNow; // live tick must not re-attempt as fast as it fires
                // Live fan-out passes run on every price move. Counting their failures would push
                // alerts to "error" within seconds of a provider outage.
                if (filter == null) // genuine evaluate attempt failed → count against the alerts; live probes never do
                    foreach (var p in live)
                        changed |= RecordFailure(p.A, ex.Message);
                continue;
            }
            // Any successful fetch clears the back-off for this symbol.
            _fetchFailedAt.TryRemove(symbol, out _);

            if (pdc == null || pdc.Count == 0)
            {
                if (filter == null)
                    foreach (var p in live)
                        changed |= RecordFailure(p.A, "no price data");
                continue;
            }

            var lastSettled = LastSettled(pdc);
            // The live tick compares against this settled close when no held reference exists.
            if (lastSettled != null) _lastSettled[symbol] = lastSettled; // fallback reference for the live tick

            // When the live bar's range is trusted, it replaces the daily bar of the same date.
            var lb = LocalApiEngine.TryGetLiveBar(symbol);
            // Evaluated once per symbol. Calling it also records the first sighting of the day's
            // live bar.
            var range = lb != null && LiveRangeTrusted(symbol, lb);
            IEnumerable<PriceData> evalBars = pdc;
            // Only a trusted live bar replaces the daily bar of its date. Until its range has
            // moved, its high and low may be placeholders, so it is used through close crosses
            // only.
            if (lb != null && range)
            {
                var merged = new List<PriceData>(pdc.Count + 1);
                foreach (var b in pdc)
                    if (b.Date.Date != lb.Date) merged.Add(b);
                merged.Add(new PriceData {
                    Date = lb.Date, Open = lb.Open, High = lb.High, Low = lb.Low, Close = lb.Close, Vol = lb.Volume
                });
                evalBars = merged;
            }

            foreach (var (a, level) in live)
            {
                // Reaching this point means prices were fetched, so an earlier failure streak no
                // longer applies. An errored alert is re-armed.
                if (a.FailCount != 0 || a.Error != null || a.Status == "error")
                { a.FailCount = 0; a.Error = null; if (a.Status == "error") a.Status = "armed"; changed = true; }

                var direction = a.Condition?.Direction ?? "either";
                var baseline = BaselineDate(a);
                var hit = EvaluateLevel(evalBars, level, direction, baseline);
                if (hit == null && lb != null)
                {
                    // When the baseline is today, EvaluateLevel treats every daily bar as seed
                    // history and can never fire. Only a live cross against a held reference can
                    // trigger it.
                    if (baseline >= today)
                        hit = TryLiveCross(a, lb, level, direction); // intraday baseline — live-only
                    else if (!range)
                    {
                        // live bar not merged: compare the held reference (or the last settled close) to the live close
                        var prev = _liveRef.TryGetValue(a.Id, out var b) ? b
                            : lastSettled != null ? lastSettled.Close : double.NaN;
                        if (!double.IsNaN(prev)) hit = LiveCross(prev, lb.Close, level, direction);
                    }
                }

                // update the held live reference AFTER evaluation (always the current live close while live-present)
                if (lb != null) _liveRef[a.Id] = lb.Close;

                if (hit != null)
                {
                    a.Status = "triggered";
                    a.Trigger = hit;
                    a.TriggeredAt = DateTime.Now.ToString("o");
                    a.Acked = false;
                    a.LastEvaluatedBar = hit.BarTime;
                    fired.Add(a);
                    changed = true;
                    Log.Information("AlertEvaluator: {Symbol} {Detail} (alert {Id}, {Reason})",
                        symbol, hit.Detail, a.Id, reason);
                }
                else if (lastSettled != null && lastSettled.Date > baseline)
                {
                    // no touch, but the baseline can advance so the next pass starts after this close
                    a.LastEvaluatedBar = lastSettled.Date.ToString("yyyy-MM-dd");
                    changed = true;
                }
            }
        }

        // Removal happens once after the loop. Removing inside it would change the list while it
        // is being enumerated.
        if (orphaned.Count > 0) records.RemoveAll(orphaned.Contains);

        // Save and RaiseChanged only run when something changed. RaiseChanged also marks the live
        // watch dirty, through the handler wired in StartLiveWatch.
        if (changed)
        {
            ChartAlertStore.SaveChanges(records, loaded);
            ChartAlertStore.RaiseChanged();
        }

        // Listeners run after the save, so they see the persisted triggered state.
        if (fired.Count > 0) AlertsFired?.Invoke(fired);
    }

    // ---- live tick: intraday close-cross against the streamed live bar --------------

    private sealed class WatchEntry
    {
        public string Id = "";
        public double? Level;
        public string Direction = "either";
        public DateTime Baseline;
    }

    /// <summary>Per-symbol first sighting of the day's live bar: its date and initial open/high/low,
    /// and whether the bar has since moved (range trusted).</summary>
    private sealed class FirstSeenLive
    {
        public DateTime Day;
        public double Open, High, Low;
        public bool Trusted;
    }

    private sealed class SettledBar { public DateTime Date; public double Open, High, Low, Close; }

    /// <summary>
    /// Hooks the live watch: the watch set is rebuilt when the alert store changes, and every intraday
    /// data update runs a live tick over the armed alerts.
    /// </summary>
    public static void StartLiveWatch()
    {
        // Guards against wiring the handlers twice. The check is not locked, so this is meant to
        // be called from one place.
        if (_liveWatchStarted) return;
        _liveWatchStarted = true;

        // The dirty flag is set before priming, so the prime's CurrentWatch call rebuilds from the
        // store.
        ChartAlertStore.Changed += () => { _watchDirty = true; PrimeLiveWatch(); };
        IntradayDataProviders.Instance.DataUpdated += (_, _) => OnLiveTick();
        PrimeLiveWatch();
    }

    /// <summary>One bulk live-bar cache refresh for the whole watched set, then a per-symbol read so later
    /// TryGetLiveBar calls are cache hits.</summary>
    private static void PrimeLiveWatch()
    {
        _ = Task.Run(() =>
        {
            try
            {
                var syms = CurrentWatch().Keys.ToList();
                LiveBarCache.Refresh(syms);
                // Each read after the bulk refresh warms the per-symbol entry.
                foreach (var sym in syms) LocalApiEngine.TryGetLiveBar(sym);
            }
            catch (Exception ex) { Log.Debug(ex, "AlertEvaluator: live prime failed"); }
        });
    }

    /// <summary>Armed level/drawing alerts by symbol — rebuilt when marked dirty. The rebuild also prunes
    /// held references of ids no longer watched.</summary>
    private static Dictionary<string, List<WatchEntry>> CurrentWatch()
    {
        var cached = _watch;
        // The copy is taken from the volatile field once, so the check and the return use the same
        // dictionary.
        if (cached != null && !_watchDirty) return cached;
        // Cleared before the rebuild. A store change that arrives during the rebuild sets it again
        // and forces another rebuild.
        _watchDirty = false;

        var watch = new Dictionary<string, List<WatchEntry>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var a in ChartAlertStore.Load())
            {
                if (a.Status != "armed" || (a.Kind != "level" && a.Kind != "drawing")) continue;
                var symbol = (a.Symbol ?? "").Trim().ToUpperInvariant();
                // Records with no symbol cannot match a live bar and are left out.
                if (symbol.Length == 0) continue;
                if (!watch.TryGetValue(symbol, out var list)) watch[symbol] = list = new List<WatchEntry>();
                list.Add(new WatchEntry
                {
                    Id = a.Id, Level = a.DisplayPrice, Direction = a.Condition?.Direction ?? "either", Baseline = BaselineDate(a)
                });
            }

            // Drops held live references for alerts that are no longer armed. This stops _liveRef
            // from growing with triggered or deleted ids.
            var ids = new HashSet<string>(watch.Values.SelectMany(l => l).Select(e => e.Id));
            foreach (var id in _liveRef.Keys)
                if (!ids.Contains(id)) _liveRef.TryRemove(id, out _);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "AlertEvaluator: watch rebuild failed");
            // On failure the possibly partial watch is still published, but the flag stays set, so
            // the next call retries the rebuild.
            _watchDirty = true;
        }

        _watch = watch;
        return watch;
    }

    private static volatile Dictionary<string, List<WatchEntry>>? _watch;
    private static volatile bool _watchDirty = true;

    /// <summary>Reference = the last live close fed to an evaluation, by alert id. A cross is the pair
    /// reference → current live close.</summary>
    private static readonly ConcurrentDictionary<string, double> _liveRef = new();

    private static readonly ConcurrentDictionary<string, SettledBar> _lastSettled = new();

    /// <summary>Per-symbol "a fetch has failed" marker → the live tick skips the symbol for ≤ 60 s so a
    /// down provider doesn't get hammered; any success clears it. The evaluation pass ignores this (it is the
    /// recovery path).</summary>
    private static readonly ConcurrentDictionary<string, DateTime> _fetchFailedAt = new();

    private static readonly ConcurrentDictionary<string, FirstSeenLive> _liveFirstSeen = new();

    private static int _ticking;

    private static void OnLiveTick()
    {
        // Only one tick runs at a time. Ticks that arrive while one is running are dropped, not
        // queued.
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return; // previous tick still working
        try
        {
            var watch = CurrentWatch();
            if (watch.Count == 0) return;
            var today = DateTime.Today;

            List<string>? symbols = null;
            foreach (var (symbol, entries) in watch)
            {
                // a recently failed fetch: don't re-attempt every tick against a down backend
                if (_fetchFailedAt.TryGetValue(symbol, out var failedAt) &&
                    (DateTime.UtcNow - failedAt).TotalSeconds < 60)
                    continue;

                var lb = LocalApiEngine.TryGetLiveBar(symbol);
                if (lb == null) continue;

                var trusted = LiveRangeTrusted(symbol, lb);
                _lastSettled.TryGetValue(symbol, out var sb); // fallback reference
                var notify = false;
                foreach (var e in entries)
                {
                    // If the level is unknown or no settled close has been cached yet, the tick
                    // cannot decide. It hands the symbol to a full evaluation and stops checking
                    // the symbol's other entries.
                    if (!e.Level.HasValue || sb == null) { notify = true; break; } // unresolvable → full evaluation
                    var atOrAbove = e.Direction != "below";
                    var atOrBelow = e.Direction != "above";
                    var L = e.Level.Value;
                    if (e.Baseline >= today)
                    {
                        // Intraday baseline: the held live close → current live close pair.
                        if (!_liveRef.TryGetValue(e.Id, out var prev)) { _liveRef[e.Id] = lb.Close; continue; }
                        notify = atOrAbove && prev < L && lb.Close >= L || atOrBelow && prev > L && lb.Close <= L;
                    }
                    else if (trusted)
                    {
                        // Trusted live range: last settled close vs the live bar's high/low.
                        notify = atOrAbove && sb.Close < L && lb.High >= L || atOrBelow && sb.Close > L && lb.Low <= L;
                    }
                    else
                    {
                        // The held live close is preferred, so a line already crossed and left on
                        // the other side is not re-flagged from the older settled close.
                        var reference = _liveRef.TryGetValue(e.Id, out var held) ? held : sb.Close;
                        notify = atOrAbove && reference < L && lb.Close >= L || atOrBelow && reference > L && lb.Close <= L;
                    }
                    if (notify) break;
                }
                if (notify)
                {
                    symbols ??= new();
                    symbols.Add(symbol);
                }
            }

            // Only the flagged symbols are re-evaluated. The pass may still be skipped if the gate
            // is busy.
            if (symbols != null) _ = EvaluateAsync("live", false, symbols);
        }
        catch (Exception ex) { Log.Debug(ex, "AlertEvaluator: live tick failed"); }
        finally { Interlocked.Exchange(ref _ticking, 0); }
    }

    private static ChartAlertTrigger? TryLiveCross(ChartAlertRecord a, LocalApiEngine.LiveBar lb, double level, string direction)
        => _liveRef.TryGetValue(a.Id, out var prevClose) ? LiveCross(prevClose, lb.Close, level, direction) : null;

    /// <summary>One-sided across-the-line test — prev close → current live close:
    /// <c>direction</c> "above" (or "either") fires when prev &lt; level AND live ≥ level; "below" (or "either")
    /// the mirror. A close that stays on one side never fires.</summary>
    private static ChartAlertTrigger? LiveCross(double prev, double last, double level, string direction)
    {
        var above = direction == "above" || direction == "either";
        var below = direction == "below" || direction == "either";
        // Example, level 100 with direction "either": prev 99.5 and last 100 gives "above"; prev
        // 100 and last 99 gives "below"; prev 100 and last 101 gives nothing, because prev must be
        // strictly below the level.
        var hit = above && prev < level && last >= level ? "above" : below && prev > level && last <= level ? "below" : null;
        if (hit == null) return null;
        var now = DateTime.Now;
        return new ChartAlertTrigger
        {
            BarTime = now.ToString("yyyy-MM-dd'T'HH:mm"),
            Price = Math.Round(level, 4),
            Direction = hit,
            Detail = $"crossed {hit} {FormatLevel(level)} ({now:HH:mm})",
        };
    }

    /// <summary>
    /// True once the live bar of the current day has moved (open, high or low differ from the values at
    /// its first sighting). The first sighting of a new day resets the state and returns false.
    /// </summary>
    private static bool LiveRangeTrusted(string symbol, LocalApiEngine.LiveBar lb)
    {
        // One entry per symbol, locked individually, because ticks and passes can call this at the
        // same time.
        var firstSeen = _liveFirstSeen.GetOrAdd(symbol, _ => new FirstSeenLive());
        lock (firstSeen)
        {
            // A new day, or the first sighting ever (Day starts at default), stores the bar's
            // values and is not yet trusted.
            if (firstSeen.Day != lb.Date)
            {
                firstSeen.Day = lb.Date; firstSeen.Open = lb.Open; firstSeen.High = lb.High; firstSeen.Low = lb.Low; firstSeen.Trusted = false;
                return false;
            }
            // Once a bar is trusted it stays trusted until the date changes, even if later values
            // return to the first-seen ones.
            if (!firstSeen.Trusted &&
                (lb.Open != firstSeen.Open || lb.High != firstSeen.High || lb.Low != firstSeen.Low))
                firstSeen.Trusted = true;
            return firstSeen.Trusted;
        }
    }

    /// <summary>
    /// Intraday bars for a symbol arrived: when the symbol is watched (or the watch is stale), snapshot the
    /// last few days' valid bars and run the intraday evaluation in the background.
    /// </summary>
    public static void NoteIntradayBars(string symbol, IEnumerable<PriceData> bars)
    {
        if (string.IsNullOrWhiteSpace(symbol) || bars == null) return;
        var sym = symbol.Trim().ToUpperInvariant();
        var watch = _watch;
        // Skipped only when a current watch proves the symbol is not watched. If the watch is
        // stale or not yet built, the bars are evaluated anyway.
        if (watch != null && !_watchDirty && !watch.ContainsKey(sym)) return;

        // Five days back covers the baseline seed across a weekend.
        var since = DateTime.Today.AddDays(-5);
        var snap = new List<PriceData>();
        foreach (var b in bars)
        {
            if (b.Date < since) continue;
            if (double.IsNaN(b.Open) || double.IsNaN(b.High) || double.IsNaN(b.Low) || double.IsNaN(b.Close)) continue;
            // Bars are copied, so the background pass does not depend on the caller's collection
            // after this returns.
            snap.Add(new PriceData { Date = b.Date, Open = b.Open, High = b.High, Low = b.Low, Close = b.Close, Vol = b.Vol });
        }
        if (snap.Count == 0) return;

        _ = Task.Run(async () =>
        {
            // Unlike EvaluateAsync, this waits for the gate, so a batch of intraday bars is never
            // dropped.
            await _gate.WaitAsync().ConfigureAwait(false);
            try { EvaluateIntradayCore(sym, snap); }
            catch (Exception ex) { Log.Warning(ex, "AlertEvaluator: intraday pass failed for {Symbol}", sym); }
            finally { _gate.Release(); }
        });
    }

    /// <summary>
    /// Runs the intraday bar test (<see cref="EvaluateLevelIntraday"/>) against each armed line of the
    /// symbol and persists + pushes any triggers.
    /// </summary>
    private static void EvaluateIntradayCore(string symbol, List<PriceData> bars)
    {
        var records = ChartAlertStore.Load();
        var armed = records.Where(a => a.Status == "armed"
                                        && (a.Kind == "level" || a.Kind == "drawing")
                                        && string.Equals((a.Symbol ?? "").Trim(), symbol, StringComparison.OrdinalIgnoreCase)).ToList();
        if (armed.Count == 0) return;
        var loaded = records.ToDictionary(r => r, r => JsonSerializer.Serialize(r, ChartAlertStore.Json));

        // The walk in EvaluateLevelIntraday assumes oldest-first order.
        bars.Sort((x, y) => x.Date.CompareTo(y.Date));

        var changed = false;
        var fired = new List<ChartAlertRecord>();
        foreach (var a in armed)
        {
            // Not counted as a failure here. Failure counting and orphan removal are left to the
            // scheduled pass.
            if (!TryFindDrawingLevel(symbol, a.DrawingId, out var level)) continue; // deleted/undone — settle path GCs it
            var direction = a.Condition?.Direction ?? "either";
            var hit = EvaluateLevelIntraday(bars, level, direction, IntradayBaselineTime(a));
            if (hit == null) continue;
            a.Status = "triggered";
            a.Trigger = hit;
            a.TriggeredAt = DateTime.Now.ToString("o");
            a.Acked = false;
            a.LastEvaluatedBar = hit.BarTime;
            fired.Add(a);
            changed = true;
            Log.Information("AlertEvaluator: {Symbol} {Detail} (alert {Id}, intraday-bars)", symbol, hit.Detail, a.Id);
        }

        if (!changed) return;
        ChartAlertStore.SaveChanges(records, loaded);
        ChartAlertStore.RaiseChanged();
        AlertsFired?.Invoke(fired);
    }

    /// <summary>Intraday baseline: a date-only last-evaluated bar covers its whole day; a timestamp is used
    /// as is; otherwise the creation time, else now.</summary>
    private static DateTime IntradayBaselineTime(ChartAlertRecord a)
    {
        if (!string.IsNullOrEmpty(a.LastEvaluatedBar) &&
            DateTime.TryParse(a.LastEvaluatedBar, CultureInfo.InvariantCulture, DateTimeStyles.None, out var v))
            return a.LastEvaluatedBar.Length <= 10 ? v.Date.AddDays(1).AddTicks(-1) : v;
        if (DateTime.TryParse(a.CreatedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var c)) return c.ToLocalTime();
        return DateTime.Now;
    }

    /// <summary>
    /// Walks intraday bars oldest → newest, tracking the prior close (seeded by bars at or before
    /// <paramref name="sinceTime"/>). A touch fires when the prior close was on the non-alerted side and the
    /// bar's high/low reaches the line. Returns the first fired trigger, or null.
    /// </summary>
    internal static ChartAlertTrigger? EvaluateLevelIntraday(IEnumerable<PriceData> bars, double level, string direction, DateTime sinceTime)
    {
        bool above = direction is "above" or "either", below = direction is "below" or "either";
        double? prevClose = null;
        foreach (var b in bars)
        {
            if (b.Date <= sinceTime) { prevClose = b.Close; continue; }
            // With no seed bar, the first bar's own open stands in for the prior close.
            var open = prevClose ?? b.Open;
            var hit = above && open < level && b.High >= level ? "above" : below && open > level && b.Low <= level ? "below" : null;
            if (hit != null)
                return new ChartAlertTrigger
                {
                    BarTime = b.Date.ToString("yyyy-MM-dd'T'HH:mm"),
                    Price = Math.Round(level, 4),
                    Direction = hit,
                    Detail = $"crossed {hit} {FormatLevel(level)} ({b.Date:HH:mm})",
                };
            prevClose = b.Close;
        }
        return null;
    }

    private static SettledBar? LastSettled(PriceDataCollection pdc)
    {
        var today = DateTime.Today;
        for (int i = pdc.Count - 1; i >= 0; i--)
        {
            var b = pdc[i];
            if (b.Date.Date >= today) continue;
            if (double.IsNaN(b.Open) || double.IsNaN(b.High) || double.IsNaN(b.Low) || double.IsNaN(b.Close)) continue;

            return new SettledBar { Date = b.Date.Date, Open = b.Open, High = b.High, Low = b.Low, Close = b.Close };
        }
        return null;
    }

    /// <summary>
    /// Counts a failed evaluation; the third failure moves the alert to the error state with the message.
    /// Always reports a change.
    /// </summary>
    private static bool RecordFailure(ChartAlertRecord a, string message)
    {
        // The count grows on every failure, even past 3. Only the first time it reaches 3 sets
        // status and message.
        a.FailCount++;
        if (a.FailCount >= 3 && a.Status != "error")
        {
            a.Status = "error";
            a.Error = message;
        }
        return true;
    }
    /// <summary>
    /// Precision shrinks as size grows. For example, 1234.4 gives "1234", 12.3456 gives "12.35",
    /// and 0.123456 gives "0.1235".
    /// </summary>
    private static string FormatLevel(double v) => Math.Abs(v) >= 1000 ? v.ToString("F0") : Math.Abs(v) >= 1 ? v.ToString("F2") : v.ToString("F4");
    private static DateTime BaselineDate(ChartAlertRecord a)
    {
        // Only the date part is used, so a timestamped LastEvaluatedBar written by a live trigger
        // counts its whole day as evaluated.
        if (DateTime.TryParse(a.LastEvaluatedBar, CultureInfo.InvariantCulture, DateTimeStyles.None, out var v)) return v.Date;
        if (DateTime.TryParse(a.CreatedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var c)) return c.ToLocalTime().Date;
        return DateTime.Today;
    }

    /// <summary>
    /// Walks daily bars oldest → newest, tracking the prior close (seeded by the last bar on-or-before the baseline
    /// <paramref name="sinceDate"/>). A touch fires when the prior close was on the non-alerted side and the
    /// bar's high/low reaches the line. Returns the first fired trigger, or null.</summary>
    internal static ChartAlertTrigger? EvaluateLevel(IEnumerable<PriceData> bars, double level, string direction, DateTime sinceDate)
    {
        bool above = direction is "above" or "either", below = direction is "below" or "either";
        double? prevClose = null;
        foreach (var b in bars)
        {
            // Bars with any NaN field are skipped entirely and do not update the prior close.
            if (double.IsNaN(b.Open) || double.IsNaN(b.High) || double.IsNaN(b.Low) || double.IsNaN(b.Close)) continue;
            // Bars on or before the baseline only seed the prior close. The last one wins, so the
            // seed is the close nearest the baseline.
            if (b.Date.Date <= sinceDate) { prevClose = b.Close; continue; } // seed the close reference from baseline history
            var open = prevClose ?? b.Open;
            // "above" is tested first. If a bar could satisfy both directions under "either", it
            // reports "above".
            if (above && open < level && b.High >= level) return MakeTrigger(b, level, "above");
            if (below && open > level && b.Low <= level) return MakeTrigger(b, level, "below");
            prevClose = b.Close;
        }
        return null;
    }

    private static ChartAlertTrigger MakeTrigger(PriceData bar, double level, string direction) => new()
    {
        BarTime = bar.Date.ToString("yyyy-MM-dd"),
        Price = Math.Round(level, 4),
        Direction = direction,
        Detail = "crossed " + direction + " " + FormatLevel(level),
    };

    /// <summary>Save a client-built record to the durable store. Server owns the housekeeping:
    /// fresh id, armed + createdAt stamps, display price from the drawing, and an inferred default
    /// direction. Every other field stays whatever the client built.</summary>
    public static object SaveFromPage(string alertJson)
    {
        if (string.IsNullOrEmpty(alertJson)) throw new ArgumentException("No alert supplied");
        // A JSON literal null deserializes to null, which the symbol check below rejects.
        var a = JsonSerializer.Deserialize<ChartAlertRecord>(alertJson, ChartAlertStore.Json);
        if (string.IsNullOrWhiteSpace(a?.Symbol)) throw new ArgumentException("Alert needs a symbol");
        if (string.IsNullOrWhiteSpace(a.DrawingId)) throw new ArgumentException("Alert needs a drawing reference");

        a.Symbol = a.Symbol.Trim().ToUpperInvariant();
        // Any kind other than "level" is stored as "drawing".
        a.Kind = a.Kind == "level" ? "level" : "drawing";
        // The 12 hex characters are taken from a GUID without hyphens.
        a.Id = "a_" + Guid.NewGuid().ToString("N")[..12];
        a.Status = "armed";
        a.CreatedAt = DateTime.Now.ToString("o");
        a.TriggeredAt = null;
        a.Trigger = null;
        a.Acked = false;
        a.LastEvaluatedBar = null;
        a.FailCount = 0;
        a.Error = null;

        // Freeze the displayed level at the drawing's CURRENT value — edits re-save the record.
        var level = double.NaN;
        // The drawing's current level takes priority over the client's DisplayPrice. The client
        // value is used only when the drawing cannot be resolved.
        if (TryFindDrawingLevel(a.Symbol, a.DrawingId, out var live)) level = live;
        else if (a.DisplayPrice.HasValue) level = a.DisplayPrice.Value;
        if (!double.IsNaN(level))
            a.DisplayPrice = Math.Round(level, 4);

        if (string.IsNullOrEmpty(a.Condition?.Direction))
        {
            a.Condition ??= new ChartAlertCondition();
            // The alert arms on the side the price is not on now. If no level or price is
            // available, it falls back to "either".
            a.Condition.Direction = (double.IsNaN(level) ? null : InferDirection(a.Symbol, a.Provider, level)) ?? "either";
        }
        else if (a.Condition.Direction is not ("above" or "below" or "either"))
            throw new ArgumentException("Unknown alert direction '" + a.Condition.Direction + "'");

        ChartAlertStore.Insert(a);
        return new DataReply<ChartAlertRecord>(a);
    }

    /// <summary>Level at or above the last live close → "above", else "below". Falls back to the last daily
    /// close when there is no live quote yet.</summary>
    private static string? InferDirection(string symbol, string? providerName, double level)
    {
        try
        {
            var lb = LocalApiEngine.TryGetLiveBar(symbol);
            // A level equal to the close counts as "above".
            if (lb != null) return level >= lb.Close ? "above" : "below";
            var pdc = WorkspaceProviderConfig.Resolve(string.IsNullOrEmpty(providerName) ? null : providerName)
                .ProviderOrThrow().GetPrices(symbol, DateTime.Today.AddDays(-30), DateTime.Today);
            if (pdc == null) return null;
            for (int i = pdc.Count - 1; i >= 0; i--)
                if (!double.IsNaN(pdc[i].Close)) return level >= pdc[i].Close ? "above" : "below";
        }
        catch (Exception ex) { Log.Debug(ex, "AlertEvaluator: direction inference failed for {Symbol}", symbol); }
        return null;
    }

    // ---- drawing lookup ---------------------------------------------

    /// <summary>
    /// Resolve a drawing's level from the per-symbol JSON drawing files.
    /// Returns true with the level for hline/hray drawings found in any (sub)pane file; a missing
    /// drawing, or one whose type has no single level, returns false.
    /// </summary>
    internal static bool TryFindDrawingLevel(string symbol, string drawingId, out double level)
        => TryFindDrawingLevel(symbol, drawingId, out level, out _);

    /// <summary>As above; <paramref name="unreadable"/> is set when a matching drawings file could not be read.</summary>
    private static bool TryFindDrawingLevel(string symbol, string drawingId, out double level, out bool unreadable)
    {
        level = double.NaN;
        unreadable = false;
        if (string.IsNullOrEmpty(symbol) || string.IsNullOrEmpty(drawingId)) return false;
        var dir = ChartCentralPaths.DrawingsDir;
        if (!Directory.Exists(dir)) return false;

        var safeSymbol = SafeFileName(symbol.ToUpperInvariant());
        foreach (var file in Directory.EnumerateFiles(dir, "*.json"))
        {
            var stem = Path.GetFileNameWithoutExtension(file);
            // The split is at the first underscore, so the rest of the stem is the symbol plus any
            // pane suffix.
            var us = stem.IndexOf('_'); // {safeChart}_{safeSymbol} — symbol may itself contain '_'
            if (us < 0) continue;
            var sym = stem[(us + 1)..];
            if (!sym.Equals(safeSymbol, StringComparison.OrdinalIgnoreCase) &&
                !sym.StartsWith(safeSymbol + "_", StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                if (doc.RootElement.ValueKind != JsonValueKind.Array) continue;
                foreach (var d in doc.RootElement.EnumerateArray())
                {
                    if (d.ValueKind != JsonValueKind.Object) continue;
                    if (!d.TryGetProperty("id", out var idEl) || !string.Equals(idEl.GetString(), drawingId, StringComparison.Ordinal)) continue;
                    var type = d.TryGetProperty("type", out var t) ? t.GetString() : null;
                    if (type == "hline" && d.TryGetProperty("price", out var p) && p.ValueKind == JsonValueKind.Number)
                    { level = p.GetDouble(); return true; }
                    if (type == "hray" && d.TryGetProperty("a", out var a) && a.ValueKind == JsonValueKind.Object &&
                        a.TryGetProperty("price", out var ap) && ap.ValueKind == JsonValueKind.Number)
                    { level = ap.GetDouble(); return true; }
                    // The first match of the id decides the result. Other files are not searched
                    // for the same id.
                    return false; // found it, but its type has no single level
                }
            }
            catch (Exception ex) { unreadable = true; Log.Debug(ex, "AlertEvaluator: drawings file unreadable: {File}", file); }
        }

        return false;
    }

    private static string SafeFileName(string part)
    {
        var ch = part.ToCharArray();
        var bad = Path.GetInvalidFileNameChars();
        // The same replacement must be used when the drawing files are named, or lookups will not
        // match.
        for (int i = 0; i < ch.Length; i++) if (Array.IndexOf(bad, ch[i]) >= 0) ch[i] = '-';
        return new string(ch);
    }
}
