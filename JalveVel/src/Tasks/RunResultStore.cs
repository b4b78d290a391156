/*
 * Holds runs in a static dictionary keyed by run id, with a queue recording insertion order so the
 * oldest ids can be evicted once more than MaxRuns are present. Add updates both structures under
 * one lock. The manifest, slice and artifact lookups fetch a run through the private Get, which
 * takes the same lock, and then build their results from the returned object outside the lock.
 * LatestRunId and ListRuns keep the lock for their whole scan because they read the queue and the
 * dictionary together.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalveVel.Tasks
{
    /// <summary>
    /// Keeps the most recent run results in memory so an artifact slice or
    /// the manifest can be requested without re-running the script. Only a
    /// small bounded number of runs is retained.
    /// </summary>
    public static class RunResultStore
    {
        private const int MaxRuns = 10;
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, RunArtifacts> Runs =
            new Dictionary<string, RunArtifacts>();
        private static readonly Queue<string> Order = new Queue<string>();

        public static void Add(RunArtifacts run)
        {
            // A null run or a run without an id is ignored silently.
            if (run?.RunId == null) return;
            lock (Sync)
            {
                // Re-adding an existing id replaces the stored run and enqueues that id a second
                // time.
                Runs[run.RunId] = run;
                Order.Enqueue(run.RunId);
                // Evicts oldest ids first: with ten runs stored, adding an eleventh dequeues the
                // first id added and removes its run.
                while (Order.Count > MaxRuns)
                {
                    Runs.Remove(Order.Dequeue());
                }
            }
        }

        public static RunManifest GetManifest(string runId)
        {
            // Get returns null for a null, empty, unknown or evicted id, and then so does this
            // method.
            var run = Get(runId);
            if (run == null) return null;
            // RowCount prefers Rows, then Fields: an artifact with no Rows and four Fields reports
            // 4; Columns is the stored artifact's own list, not a copy.
            return new RunManifest
            {
                RunId = run.RunId,
                CreatedUtc = run.CreatedUtc,
                ReportType = run.ReportType,
                Artifacts = run.Artifacts.Select(a => new RunManifestEntry
                {
                    Name = a.Name,
                    SemanticType = a.SemanticType,
                    Title = a.Title,
                    Description = a.Description,
                    Columns = a.Columns,
                    RowCount = a.Rows?.Count ?? a.Fields?.Count ?? 0
                }).ToList()
            };
        }

        public static ArtifactSlice GetSlice(string runId, string name, int offset, int limit)
        {
            var run = Get(runId);
            // Names match case-insensitively and the first match wins if two artifacts share a
            // name.
            var a = run?.Artifacts.FirstOrDefault(
                x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (a == null) return null;
            // Offset -5 becomes 0 and limit 0 becomes 1; with 25 rows, offset 20 and limit 10
            // return rows 20 to 24 with Total 25.
            offset = Math.Max(0, offset);
            limit = Math.Max(1, limit);
            // Zero when the artifact has no Rows, in which case the slice's Rows is null too.
            var total = a.Rows?.Count ?? 0;
            return new ArtifactSlice
            {
                RunId = run.RunId,
                Name = a.Name,
                SemanticType = a.SemanticType,
                Title = a.Title,
                Fields = a.Fields,
                Columns = a.Columns,
                Rows = a.Rows?.Skip(offset).Take(limit).ToList(),
                Offset = offset,
                Total = total
            };
        }

        public static string LatestRunId(string reportType = null)
        {
            lock (Sync)
            {
                // LastOrDefault over the queue yields the most recently added id that is still
                // stored and matches the report type case-insensitively, or null if none does.
                return Order.LastOrDefault(id =>
                    Runs.TryGetValue(id, out var r)
                    && (reportType == null
                        || string.Equals(r.ReportType, reportType, StringComparison.OrdinalIgnoreCase)));
            }
        }

        /// <summary>Every retained run, newest first.</summary>
        public static List<RunSummary> ListRuns()
        {
            lock (Sync)
            {
                // Sorted by CreatedUtc, not queue order, so the result follows the runs' own
                // timestamps even if they were added in a different order.
                return Order.Where(Runs.ContainsKey).Select(id => Runs[id])
                    .OrderByDescending(r => r.CreatedUtc)
                    .Select(r => new RunSummary
                    {
                        RunId = r.RunId,
                        CreatedUtc = r.CreatedUtc,
                        ReportType = r.ReportType
                    }).ToList();
            }
        }

        public static ReportArtifact GetArtifact(string runId, string name)
        {
            var run = Get(runId);
            // Returns the stored artifact object itself, so changes made to it show up in later
            // manifests and slices.
            return run?.Artifacts.FirstOrDefault(
                a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private static RunArtifacts Get(string runId)
        {
            // Rejects null or empty ids before taking the lock.
            if (string.IsNullOrEmpty(runId)) return null;
            lock (Sync) { return Runs.TryGetValue(runId, out var r) ? r : null; }
        }
    }
}
