using System;
using System.Collections.Generic;
using System.Linq;
using JalveVel.Core;
using JalveVel.Tasks;
using static JalveVel.Tasks.LocalApiEngine;
using Serilog;

namespace JalveVel.Edge.DataProviders
{
    public static class LiveBarCache
    {
        // At most one fetch per symbol per 20 seconds. Symbols are fetched in
        // batches, up to the source's batch limit per request.
        public static readonly TimeSpan FreshFor = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Size cap checked before each batch is stored; once exceeded, the 1000 oldest entries by
        /// fetch time are evicted in one pass.
        /// </summary>
        private const int MaxEntries = 5000;

        // One entry per symbol, whatever source was preferred when the bar
        // was last fetched.
        private sealed class Entry
        {
            public LiveBar Bar;
            public DateTime FetchedAtUtc;
        }

        /// <summary>
        /// Keys compare case-insensitively, so "aapl" and "AAPL" share one entry.
        /// </summary>
        private static readonly Dictionary<string, Entry> _entries
            = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _lock = new object();
        /// <summary>
        /// MinValue means no recent failure, so the backoff check passes immediately.
        /// </summary>
        private static DateTime _lastFailureUtc = DateTime.MinValue;
        private static readonly TimeSpan FailureBackoff = TimeSpan.FromSeconds(10);

        // User's explicit live-bar source choice (null = automatic — the first
        // source with usable credentials). Kept in memory only.
        private static string _preference;

        // The batch live-bar sources are gated: while the gate is off, a
        // stored choice of one of them is ignored.
        private static bool Exposed() => FeatureGates.ByoIntradayProvidersExposed();

        public static string Preference
        {
            // A stored batch-source choice reads as null (automatic) while the gate is off, but is
            // kept so it applies again once the gate opens.
            get { return _preference == null || Exposed() || !IsBatchSourceName(_preference) ? _preference : null; }
            set
            {
                // Blank or whitespace input means automatic; names are trimmed before comparing.
                var v = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                // Setting the same source again, ignoring case, returns early so the cache is not
                // cleared.
                if (string.Equals(v, _preference, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                _preference = v;
                Clear(); // drop bars fetched from the previous source
                Log.Information("LiveBarCache: live bar source = {Source}", v ?? "automatic");
            }
        }

        /// <summary>
        /// Serving rule for the thinkorswim live quote: usable only when no
        /// source is explicitly chosen, or when thinkorswim is the chosen one.
        /// </summary>
        public static bool TosAllowed =>
            Preference == null
            || string.Equals(Preference, TosSourceName, StringComparison.OrdinalIgnoreCase);

        private static bool IsBatchSourceName(string name)
        {
            foreach (var s in Sources)
            {
                if (string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private sealed class Source
        {
            public string Name;
            public Func<bool> Usable;
            public Func<IReadOnlyCollection<string>, Dictionary<string, LiveBar>> Fetch;
            public int MaxBatch;
        }

        public const string TosSourceName = "thinkorswim";

        // Batch sources in order of automatic preference: an explicit user
        // choice wins; otherwise the first usable one.
        private static readonly Source[] Sources =
        {
            new Source
            {
                Name = "Schwab",
                Usable = () => Exposed() && SchwabAuth.IsUsable,
                Fetch = SchwabPriceDataProvider.FetchLiveBars,
                MaxBatch = 500,
            },
            new Source
            {
                Name = "Alpaca",
                Usable = () => Exposed() && AlpacaPriceDataProvider.HasCredentials,
                Fetch = AlpacaPriceDataProvider.FetchLiveBars,
                MaxBatch = 2000,
            },
        };

        /// <summary>
        /// Returns null when the chosen source is unknown or unusable; an explicit choice never
        /// falls back to another source.
        /// </summary>
        private static Source Preferred()
        {
            if (Preference is string pref)
            {
                foreach (var s in Sources)
                {
                    if (string.Equals(s.Name, pref, StringComparison.OrdinalIgnoreCase))
                    {
                        // An unusable chosen source yields null rather than the next usable one.
                        return s.Usable() ? s : null;
                    }
                }
                return null;
            }
            foreach (var s in Sources)
            {
                if (s.Usable()) return s;
            }
            return null;
        }

        public static bool HasSource => Preferred() != null;
        public static string SourceName => Preferred()?.Name;
        public static IEnumerable<string> SourceNames()
        {
            foreach (var s in Sources)
            {
                if (s.Usable())
                {
                    yield return s.Name;
                }
            }
        }

        // Direct, uncached fetch from one named source. null when the
        // source is unknown or not usable.
        public static Dictionary<string, LiveBar> FetchFrom(
            string sourceName,
            IReadOnlyCollection<string> symbols)
        {
            foreach (var s in Sources)
            {
                if (string.Equals(s.Name, sourceName, StringComparison.OrdinalIgnoreCase))
                {
                    return s.Usable() ? s.Fetch(symbols) : null;
                }
            }
            return null;
        }

        // null when no source is configured or no bar is available.
        public static LiveBar Get(string symbol)
        {
            // HasSource evaluates Preferred(), which calls the sources' Usable checks on every
            // lookup.
            if (!HasSource || string.IsNullOrWhiteSpace(symbol))
            {
                return null;
            }
            List<string> batch;
            lock (_lock)
            {
                _entries.TryGetValue(symbol, out var cur);
                var now = DateTime.UtcNow;
                // A fresh entry is returned even when its Bar is null, so a symbol the source did
                // not return is not retried for 20 seconds.
                if (cur != null && now - cur.FetchedAtUtc < FreshFor)
                {
                    return cur.Bar;
                }
                // During the 10-second backoff the stale bar (or null) is served without calling
                // the source.
                if (now - _lastFailureUtc < FailureBackoff)
                {
                    return cur?.Bar;
                }

                // One miss piggybacks every other stale cached symbol into
                // the same batch call, up to the source's batch limit.
                batch = new List<string> { symbol };
                // The batch limit is read once here; if no source is usable max is 0 and only the
                // requested symbol goes into the batch.
                int max = Preferred()?.MaxBatch ?? 0;
                foreach (var kv in _entries)
                {
                    // The requested symbol is already in the batch, so e.g. with MaxBatch 500 at
                    // most 499 others are added.
                    if (batch.Count >= max) break;
                    if (string.Equals(kv.Key, symbol, StringComparison.OrdinalIgnoreCase)) continue;
                    if (now - kv.Value.FetchedAtUtc >= FreshFor) batch.Add(kv.Key);
                }
            }

            // Fetch runs outside the lock so other lookups are not blocked on network calls; two
            // concurrent misses may fetch the same symbols.
            Refresh(batch);

            lock (_lock)
            {
                // Read again under the lock because Refresh may have evicted or replaced the
                // entry.
                return _entries.TryGetValue(symbol, out var got) ? got.Bar : null;
            }
        }

        // Refresh cached entries for the given symbols. A failed batch call
        // stamps the failure time for the backoff; symbols missing from a
        // successful result get a Bar=null entry so they are not re-fetched
        // until it goes stale.
        public static void Refresh(IEnumerable<string> symbols)
        {
            var src = Preferred();
            if (src == null || symbols == null)
            {
                return;
            }
            var list = symbols.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (list.Count == 0)
            {
                return;
            }

            // Splits into chunks of MaxBatch, e.g. 1200 symbols with Schwab's 500 become requests
            // of 500, 500 and 200.
            for (int i = 0; i < list.Count; i += src.MaxBatch)
            {
                var chunk = list.GetRange(i, Math.Min(src.MaxBatch, list.Count - i));
                var result = src.Fetch(chunk);
                lock (_lock)
                {
                    var now = DateTime.UtcNow;
                    // A null result marks a failure and skips to the next chunk; existing entries
                    // for that chunk stay as they were.
                    if (result == null)
                    {
                        _lastFailureUtc = now;
                        continue;
                    }
                    // Eviction removes 1000 entries even if the overflow is smaller, leaving
                    // headroom for later batches.
                    if (_entries.Count + chunk.Count > MaxEntries)
                    {
                        foreach (var drop in _entries.OrderBy(kv => kv.Value.FetchedAtUtc).Take(1000).Select(kv => kv.Key).ToList())
                        {
                            _entries.Remove(drop);
                        }
                    }
                    foreach (var sym in chunk)
                    {
                        // A symbol absent from the result stores a null Bar, caching the miss
                        // until it goes stale.
                        result.TryGetValue(sym, out var bar);
                        _entries[sym] = new Entry { Bar = bar, FetchedAtUtc = now };
                    }
                }
            }
        }

        public static void Clear()
        {
            lock (_lock)
            {
                _entries.Clear();
                // Resetting the failure time lets the next lookup fetch from the new source at
                // once.
                _lastFailureUtc = DateTime.MinValue;
            }
        }
    }
}
