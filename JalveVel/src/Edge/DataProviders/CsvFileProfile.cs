using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Serilog;

namespace JalveVel.Edge.DataProviders
{
	/// <summary>
	/// Layout of one CSV file — shared-reader safe (<see cref="ASCIIDBBase.OpenShared"/>) and cached so
	/// re-reading the folder only re-profiles files whose size/date changed.
	/// </summary>
	internal sealed class CsvFileProfile
	{
		const int SampleLines = 6;

		/// <summary>
		/// Cache key is the full path, case-insensitive; a hit also needs the same length, write
		/// time and detect flag, so toggling detection forces a rebuild.
		/// </summary>
		static readonly ConcurrentDictionary<string, (long Length, DateTime Time, bool Detect, CsvFileProfile Profile)> _cache
			= new(StringComparer.OrdinalIgnoreCase);

		public string Path { get; private set; }
		public string Delimiter { get; private set; } = ",";
		public bool FirstRowIsHeader { get; private set; }
		public string DateFormat { get; private set; } = string.Empty;
		public string[] Columns { get; private set; }
		public string FileNameSymbol { get; private set; }
		public string ColumnSymbol { get; private set; }
		public string ColumnName { get; private set; }
		/// <summary>The identifier shown and used for lookup (column symbol preferred — see <see cref="ResolveSymbol"/>).</summary>
		public string Symbol { get; private set; }
		public bool Detected { get; private set; }
		public bool ReadFailed { get; private set; }

		/// <summary>
		/// A profile is only usable when both a Date and a Close column are known; without a column
		/// list it is never usable.
		/// </summary>
		public bool Usable => Columns != null && Col(ASCIIFilesPriceDataProvider.FieldName.Date) >= 0 && Col(ASCIIFilesPriceDataProvider.FieldName.Close) >= 0;

		public int Col(ASCIIFilesPriceDataProvider.FieldName field) => Columns != null ? Array.IndexOf(Columns, field.ToString()) : -1;

		/// <summary>
		/// Matches the resolved symbol, the file-name symbol or a column symbol, all
		/// case-insensitively, so a file can be found by either identifier.
		/// </summary>
		public bool AnswersTo(string symbol) =>
			string.Equals(symbol, Symbol, StringComparison.OrdinalIgnoreCase)
			|| string.Equals(symbol, FileNameSymbol, StringComparison.OrdinalIgnoreCase)
			|| (ColumnSymbol != null && string.Equals(symbol, ColumnSymbol, StringComparison.OrdinalIgnoreCase));

		public static void ClearCache() => _cache.Clear();

		public static CsvFileProfile Get(FileInfo fi, ASCIIFilesPriceDataProvider.CsvFolderLayout folder, bool detect)
		{
			string path = fi.FullName;
			long length;
			DateTime time;
			try
			{
				// Refresh is needed because FileInfo caches its attributes; without it a changed
				// file could keep hitting the stale cache entry.
				fi.Refresh();
				length = fi.Length;
				time = fi.LastWriteTimeUtc;
			}
			catch (Exception)
			{
				// When the file can't be stat'ed, -1 and the default time still form a comparable
				// key rather than failing the lookup.
				length = -1;
				time = default;
			}

			if (_cache.TryGetValue(path, out var hit) && hit.Length == length && hit.Time == time && hit.Detect == detect) return hit.Profile;

			var profile = Build(fi, folder, detect);
			// Failed reads are not cached, so a file locked or unreadable now is profiled again on
			// the next call.
			if (!profile.ReadFailed) _cache[path] = (length, time, detect, profile);
			return profile;
		}

		static CsvFileProfile Build(FileInfo fi, ASCIIFilesPriceDataProvider.CsvFolderLayout folder, bool detect)
		{
			var p = new CsvFileProfile { Path = fi.FullName };

			string fileName = System.IO.Path.GetFileNameWithoutExtension(fi.Name);
			// Everything from the first '#' on is dropped, so "ABC#2.csv" yields the symbol "ABC";
			// with no '#' the whole name is kept.
			int hash = fileName.IndexOf('#');
			p.FileNameSymbol = (hash >= 0 ? fileName.Substring(0, hash) : fileName).Trim();
			p.Symbol = p.FileNameSymbol;

			var lines = new List<string>();
			try
			{
				using (var reader = ASCIIDBBase.OpenShared(fi.FullName))
				{
					string ln;
					// Only the first six non-blank lines are sampled; blank lines don't count
					// toward the limit.
					while (lines.Count < SampleLines && (ln = reader.ReadLine()) != null)
					{
						if (!string.IsNullOrWhiteSpace(ln)) lines.Add(ln);
					}
				}
			}
			catch (Exception ex)
			{
				p.ReadFailed = true;
				Log.Debug(ex, "CSV profile: {File} unreadable", fi.FullName);
			}

			bool detected = false;
			// The folder layout is tried first, then detection, then the folder layout again as a
			// fallback; with no folder and no detection Columns stays null and the profile is
			// unusable.
			if (folder != null && lines.Count > 0 && FolderLayoutFits(lines, folder))
			{
				// Cheap wholesale fit — Date and Close land where the folder layout says, and their
				// types match: read this file with the folder layout, no detection needed.
				ApplyFolder(p, folder);
			}
			else if (detect && lines.Count > 0 &&
				ASCIIFilesPriceDataProvider.DetectLayout(lines, p.FileNameSymbol,
					out string delimiter, out bool header, out string[] columns, out string dateFormat, out string _))
			{
				p.Delimiter = delimiter; p.FirstRowIsHeader = header; p.Columns = columns; p.DateFormat = dateFormat;
				detected = true;
			}
			else if (folder != null)
			{
				// This file's own layout didn't fit or wasn't detected – read it with the folder layout.
				ApplyFolder(p, folder);
			}
			p.Detected = detected;

			int symbolCol = p.Col(ASCIIFilesPriceDataProvider.FieldName.Symbol);
			int nameCol = p.Col(ASCIIFilesPriceDataProvider.FieldName.Name);
			if (p.Columns != null && (symbolCol >= 0 || nameCol >= 0))
			{
				string distinct = null;
				bool consistent = true;
				foreach (string line in lines.Skip(p.FirstRowIsHeader ? 1 : 0))
				{
					string[] tokens = ASCIIDBBase.SplitLine(line, p.Delimiter);
					// A token that is blank or missing in the Symbol column is skipped, and that
					// skip also passes over the Name check for the same line.
					if (symbolCol >= 0 && tokens.Length > symbolCol)
					{
						string t = tokens[symbolCol].Trim();
						if (t.Length == 0) continue;
						if (distinct == null) distinct = t;
						else if (!string.Equals(distinct, t, StringComparison.OrdinalIgnoreCase)) { consistent = false; break; }
					}
					// The first non-blank name in the sample is kept.
					if (nameCol >= 0 && p.ColumnName == null && tokens.Length > nameCol && tokens[nameCol].Trim().Length > 0)
						p.ColumnName = tokens[nameCol].Trim();
				}
				if (consistent && distinct != null) p.ColumnSymbol = distinct;
			}
			p.Symbol = ResolveSymbol(p.FileNameSymbol, p.ColumnSymbol);

			return p;
		}

		static void ApplyFolder(CsvFileProfile p, ASCIIFilesPriceDataProvider.CsvFolderLayout folder)
		{
			p.Delimiter = folder.Delimiter ?? ",";
			p.FirstRowIsHeader = folder.FirstRowIsHeader;
			// The columns are copied, so this profile never shares the folder's list.
			p.Columns = folder.Columns?.ToArray();
			p.DateFormat = folder.DateFormat ?? string.Empty;
		}

		/// <summary>Cheap wholesale check: Date and Close sit in range, their types match, and — when the folder has a
		/// header — the file has one too (so a header row isn't mistaken for data).</summary>
		static bool FolderLayoutFits(List<string> lines, ASCIIFilesPriceDataProvider.CsvFolderLayout folder)
		{
			if (folder.Columns == null || folder.Columns.Count == 0) return false;
			string delim = folder.Delimiter ?? ",";

			string[] first = ASCIIDBBase.SplitLine(lines[0], delim).Select(t => t.Trim()).ToArray();
			bool firstIsData = first.Any(ASCIIFilesPriceDataProvider.IsDateToken) || first.Any(ASCIIFilesPriceDataProvider.IsNumberToken);
			// A first line with a date or number token counts as data; it must be data exactly
			// when the folder says there is no header.
			if (firstIsData == folder.FirstRowIsHeader) return false; // folder header-ness disagrees with this file's first line
			// With a header, a second line is needed to check the data types.
			if (folder.FirstRowIsHeader && lines.Count < 2) return false;

			string[] data = ASCIIDBBase.SplitLine(lines[folder.FirstRowIsHeader ? 1 : 0], delim).Select(t => t.Trim()).ToArray();
			int d = folder.Columns.IndexOf(ASCIIFilesPriceDataProvider.FieldName.Date.ToString());
			int c = folder.Columns.IndexOf(ASCIIFilesPriceDataProvider.FieldName.Close.ToString());
			// Both columns must fall inside the split data line, or the fit is rejected rather
			// than indexing out of range.
			if (d < 0 || d >= data.Length || c < 0 || c >= data.Length) return false;
			// With no folder date format any recognised date token passes; otherwise the exact
			// format must parse in the invariant culture.
			return ((string.IsNullOrEmpty(folder.DateFormat))
					? ASCIIFilesPriceDataProvider.IsDateToken(data[d])
					: DateTime.TryParseExact(data[d], folder.DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
				&& ASCIIFilesPriceDataProvider.IsNumberToken(data[c]);
		}

		/// <summary>Which identifier to show/look up. A ticker-like Symbol column wins over the file name — except an
		/// HGSI index code when the file name is an index name, so the name wins.</summary>
		internal static string ResolveSymbol(string fileNameSymbol, string columnSymbol)
		{
			if (string.IsNullOrEmpty(columnSymbol)) return fileNameSymbol;
			if (string.Equals(columnSymbol, fileNameSymbol, StringComparison.OrdinalIgnoreCase)) return fileNameSymbol;
			// An index-style code such as "INDEX123" gives way to a file name ending in " Index".
			if (IsHgsiIndexCode(columnSymbol) && fileNameSymbol.EndsWith(" Index", StringComparison.OrdinalIgnoreCase)) return fileNameSymbol;
			if (!LooksLikeTicker(columnSymbol)) return fileNameSymbol;
			return columnSymbol;
		}

		/// <summary>A ticker is short and contains no whitespace or lower-case letters.</summary>
		static bool LooksLikeTicker(string s) => s.Length > 0 && s.Length <= 15 && !s.Any(c => char.IsLower(c) || char.IsWhiteSpace(c));

		/// <summary>
		/// Needs at least one character after the "INDEX" prefix and no spaces.
		/// </summary>
		static bool IsHgsiIndexCode(string s) => s.Length > 5 && s.StartsWith("INDEX", StringComparison.OrdinalIgnoreCase) && !s.Contains(' ');
	}
}
