using System;

namespace JalveVel.Tasks
{
    /// <summary>
    /// Single-slot, in-memory mirror of what the local chart window is viewing.
    /// Lost on process exit.
    /// </summary>
    public static class ChartWorkContext
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// Null until the first Update, and Current returns null until then.
        /// </summary>
        private static Snapshot _current;

        /// <summary>Merge whichever fields are non-null; a payload may carry only one.</summary>
        public static void Update(string symbol, string timeframe,
            string watchlistName, string watchlistKind)
        {
            lock (_lock)
            {
                // Fields that have not yet arrived stay null on the new snapshot.
                if (_current == null) _current = new Snapshot();
                if (symbol != null) _current.Symbol = symbol;
                if (timeframe != null) _current.Timeframe = timeframe;
                if (watchlistName != null)
                {
                    _current.WatchlistName = watchlistName;
                    // The name and kind are written together, so a stale kind never stays paired
                    // with a new name.
                    _current.WatchlistKind = watchlistKind ?? "external";
                }
                // The timestamp advances on every call, including one where every field is null.
                _current.UpdatedUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// A NEW instance per call, so the caller's copy is not changed by later updates.
        /// </summary>
        public static Snapshot Current()
        {
            lock (_lock)
            {
                // The copy is taken inside the lock, so the caller never sees a half-applied
                // Update.
                return _current == null ? null : new Snapshot
                {
                    Symbol = _current.Symbol,
                    Timeframe = _current.Timeframe,
                    WatchlistName = _current.WatchlistName,
                    WatchlistKind = _current.WatchlistKind,
                    UpdatedUtc = _current.UpdatedUtc,
                };
            }
        }

        /// <summary>
        /// WatchlistKind defaults to "external" when a watchlist name arrives without a kind.
        /// </summary>
        public sealed class Snapshot
        {
            public string Symbol { get; set; }
            public string Timeframe { get; set; }
            public string WatchlistName { get; set; }
            public string WatchlistKind { get; set; }
            public DateTime UpdatedUtc { get; set; }
        }
    }
}
