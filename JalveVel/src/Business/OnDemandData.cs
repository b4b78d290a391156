/*
 * Keeps the latest on-demand Bar per symbol in a thread-safe dictionary, derives the newest bar
 * date from it, and carries an update timestamp that callers set.
 */
using JalveVel.Edge;
using System;
using System.Collections.Concurrent;

namespace JalveVel.Business;

internal class OnDemandData
{
    public OnDemandData()
    {
        OnDemandBars = new ConcurrentDictionary<string, Bar>();
    }

    internal ConcurrentDictionary<string, Bar> OnDemandBars { get; set; }

    public void SetBar(string symbol, Bar bar)
    {
        // Indexer assignment adds or overwrites, so only the last bar given for each symbol is
        // kept.
        OnDemandBars[symbol] = bar;
    }

    public Bar GetBar(string symbol)
    {
        if (!OnDemandBars.TryGetValue(symbol, out var value))
        {
            value = null;
        }

        return value;
    }

    /// <summary>
    /// Returns the largest bar Date across all symbols, or DateTime.MinValue when the store is
    /// empty; enumerating a ConcurrentDictionary is allowed while other threads write to it.
    /// </summary>
    public DateTime LatestDate
    {
        get
        {
            DateTime date = DateTime.MinValue;

            foreach (var item in OnDemandBars)
            {
                DateTime d = item.Value.Date;

                if (d > date)
                {
                    date = d;
                }
            }

            return date;
        }
    }

    public DateTime DateAndTimeUpdated { get; set; }
}
