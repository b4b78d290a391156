/*
 * Defines a stored run and the lighter views built from it. RunArtifacts holds a run id, creation
 * time, report type and named ReportArtifact entries, each with key/value Fields, a table of
 * Columns and Rows, or both. RunResultStore keeps RunArtifacts and produces the other types:
 * RunManifest and RunManifestEntry repeat the metadata with a row count instead of data,
 * RunSummary keeps only the identifying fields, and ArtifactSlice carries one artifact with a
 * window of its rows.
 */
using System;
using System.Collections.Generic;

namespace JalveVel.Tasks
{
    public sealed class RunArtifacts
    {
        public string RunId { get; set; }
        public DateTime CreatedUtc { get; set; }
        public string ReportType { get; set; }
        public List<ReportArtifact> Artifacts { get; set; }
    }

    public sealed class ReportArtifact
    {
        public string Name { get; set; }
        public string SemanticType { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public Dictionary<string, object> Fields { get; set; }
        public List<string> Columns { get; set; }
        public List<object[]> Rows { get; set; }
    }

    public sealed class RunManifest
    {
        public string RunId { get; set; }
        public DateTime CreatedUtc { get; set; }
        public string ReportType { get; set; }
        public List<RunManifestEntry> Artifacts { get; set; }
    }

    public sealed class RunManifestEntry
    {
        public string Name { get; set; }
        public string SemanticType { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public List<string> Columns { get; set; }
        /// <summary>
        /// RunResultStore fills this from the row count, falling back to the number of Fields, else
        /// 0.
        /// </summary>
        public int RowCount { get; set; }
    }

    public sealed class RunSummary
    {
        public string RunId { get; set; }
        public DateTime CreatedUtc { get; set; }
        public string ReportType { get; set; }
    }

    public sealed class ArtifactSlice
    {
        public string RunId { get; set; }
        public string Name { get; set; }
        public string SemanticType { get; set; }
        public string Title { get; set; }
        public Dictionary<string, object> Fields { get; set; }
        public List<string> Columns { get; set; }
        public List<object[]> Rows { get; set; }
        /// <summary>
        /// Offset is the clamped, non-negative start of the window; Total counts every row of the
        /// artifact, not just the rows returned.
        /// </summary>
        public int Offset { get; set; }
        public int Total { get; set; }
    }
}
