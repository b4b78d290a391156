namespace JalveVel.Edge.DataProviders
{
    using System;
    using System.Threading;
    using JalveVel.Core;
    using Serilog;

    /// <summary>
    /// Watches Norgate Data's last-update stamp and raises DatabaseUpdated when it moves.
    /// The first successful poll only records the baseline stamp; polling starts after a
    /// short delay and repeats every minute.
    /// </summary>
    internal static class NorgateDatabaseWatcher
    {
        /// <summary>
        /// Guards timer creation only; polls are not serialized by this lock.
        /// </summary>
        static readonly object _lock = new object();
        const int BaselineDelayMs = 5000;
        const int PollMs = 60000;

        static System.Threading.Timer _timer;
        static DateTime? _last;

        public static event Action DatabaseUpdated;

        public static void Start()
        {
            lock (_lock)
            {
                if (_timer == null)
                {
                    // The first poll runs after 5s and then every 60s; a repeated Start is a
                    // no-op.
                    _timer = new System.Threading.Timer(
                        state => Poll(), null, BaselineDelayMs, PollMs);
                }
            }
        }

        static void Poll()
        {
            try
            {
                // Only once the Norgate API is available
                if (!EngineHost.IsNorgateAPIAvailable) return;
                var stamp = NorgateApiHelper.GetLastDatabaseUpdateTime();
                // default(DateTime) means no stamp could be read - it is not treated as an update
                if (stamp == default(DateTime)) return;
                // The first readable stamp becomes the baseline, so startup never raises
                // DatabaseUpdated.
                if (_last == null)
                {
                    _last = stamp;
                    return;
                }
                if (stamp == _last.Value) return;
                _last = stamp;
                Log.Information("Norgate database updated ({Stamp}) — refreshing data consumers", stamp);
                // Handlers run on a thread-pool timer thread, not the UI thread.
                DatabaseUpdated?.Invoke();
            }
            catch (Exception e)
            {
                // A throwing handler or API error is swallowed and retried on the next poll.
                Log.Debug(e, "Norgate database watcher poll failed");
            }
        }
    }
}
