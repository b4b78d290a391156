/*
 * Turns text split by "===NAME===" headers into a parsed simulation, and that into a
 * TradeSimulationSettings. Parse uses regular expressions to slice the text into prompt, script,
 * settings and explanation bodies. ParseSettingsBlock turns the settings body into a key/value
 * dictionary, and ApplySettings copies the keys it knows onto a new settings object, skipping any
 * key it does not recognize or any value it cannot parse. IsValidSimulationOutput is a quick
 * substring pre-check, and BuildSettingsSummary formats the same dictionary for display. Nothing
 * is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using JalveVel.Reports;
using JalveVel.Controls.BarChart;

namespace JalveVel.Business
{
    /// <summary>
    /// Parses AI-generated simulation output into provider-compatible outputs.
    /// Contract version 2 supports:
    ///   - optional ===PROMPT===
    ///   - required ===SCRIPT===
    ///   - optional legacy ===ENTRY_SCRIPT=== alias
    ///   - required ===SETTINGS===
    ///   - optional ===EXPLANATION===
    /// </summary>
    internal static class AISimulationParser
    {
        /// <summary>
        /// Result holder filled by Parse; Prompt and Explanation stay null when their sections are
        /// not found, while ScriptCode is non-blank whenever Parse returns normally.
        /// </summary>
        internal class ParsedSimulation
        {
            public string? Prompt;
            public string? ScriptCode;
            /// <summary>
            /// Initialized here so callers get an empty dictionary rather than null when there is
            /// no SETTINGS section, since Parse only replaces it on a match.
            /// </summary>
            public Dictionary<string, string> Settings = new();
            public string? Explanation;
        }

        /// <summary>
        /// Parses the structured simulation text into script code, prompt items,
        /// optional explanation text.
        /// </summary>
        public static ParsedSimulation Parse(string text)
        {
            // Null, empty and whitespace-only input all fail here before any regex runs.
            if (string.IsNullOrWhiteSpace(text))
                throw new ArgumentException("Input text is empty.");

            var result = new ParsedSimulation();

            // ── PROMPT section (optional) ──
            var promptMatch = Regex.Match(text, @"===PROMPT===\s*\n?([\s\S]*?)(?====\w)");
            // The prompt body is captured lazily up to the next "===" directly followed by a
            // letter, digit or underscore, so a PROMPT section that is last in the text, with no
            // header after it, does not match and Prompt stays null.
            if (promptMatch.Success)
                result.Prompt = promptMatch.Groups[1].Value.Trim();

            // ── SCRIPT section (required) ──
            var scriptMatch = Regex.Match(text, @"===(?:SCRIPT|ENTRY_SCRIPT)===\s*\n?([\s\S]*?)(?====\w)");
            // This pattern has the same lookahead and no end-of-text alternative, so a script
            // placed last is reported as missing; if both SCRIPT and ENTRY_SCRIPT appear, the one
            // earlier in the text wins, and a "===" followed by a word character inside the code
            // ends the capture there.
            if (!scriptMatch.Success)
                throw new ArgumentException("Missing ===SCRIPT=== section.");

            // Trimming drops blank lines around the code; a header followed directly by another
            // header yields an empty string and the exception below.
            result.ScriptCode = scriptMatch.Groups[1].Value.Trim();
            if (string.IsNullOrWhiteSpace(result.ScriptCode))
                throw new ArgumentException("Script is empty.");

            // ── SETTINGS section (required) ──
            var settingsMatch = Regex.Match(text, @"===SETTINGS===\s*\n?([\s\S]*?)(?====\w|\z)");
            // Unlike the earlier sections, this body may also run to the end of the text (\z); a
            // missing SETTINGS header does not throw, and Settings keeps its empty default.
            if (settingsMatch.Success)
                result.Settings = ParseSettingsBlock(settingsMatch.Groups[1].Value);

            // ── EXPLANATION section (optional) ──
            var explainMatch = Regex.Match(text, @"===EXPLANATION===\s*\n?([\s\S]*?)$");
            // Without the Multiline option, $ matches only at the end of the text or before a
            // final newline, so the explanation takes everything after its header, including any
            // later section headers.
            if (explainMatch.Success)
                result.Explanation = explainMatch.Groups[1].Value.Trim();

            return result;
        }

        /// <summary>
        /// Parses a KEY=VALUE settings block, ignoring comment lines (starting with //).
        /// </summary>
        public static Dictionary<string, string> ParseSettingsBlock(string settingsBlock)
        {
            var settings = new Dictionary<string, string>();
            // A null or blank block gives an empty dictionary, never null.
            if (string.IsNullOrWhiteSpace(settingsBlock)) return settings;

            // All three line-ending styles are split on, with "\r\n" listed first so it counts as
            // one break rather than two; empty pieces are dropped.
            var lines = settingsBlock.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                // Lines that are blank after trimming, or that start with "//", count as spacing
                // or comments and are skipped.
                if (string.IsNullOrEmpty(line) || line.StartsWith("//")) continue;

                var idx = line.IndexOf('=');
                // Lines with no "=" (idx is -1) or with nothing before it (idx is 0) are skipped
                // without error.
                if (idx <= 0) continue;

                // Only the first "=" splits, so "Expr=a=b" gives key "Expr" and value "a=b", and
                // "HoldPeriod = 5" gives "HoldPeriod" and "5".
                var key = line.Substring(0, idx).Trim();
                var value = line.Substring(idx + 1).Trim();
                // Indexer assignment lets a repeated key keep its last value instead of throwing;
                // keys compare case-sensitively with the default comparer.
                settings[key] = value;
            }

            return settings;
        }

        /// <summary>
        /// Checks if the AI output contains the simulation section structure.
        /// </summary>
        public static bool IsValidSimulationOutput(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Only the header substrings are checked, so a true result does not promise Parse will
            // succeed; Parse also needs another header after the script body and a non-blank
            // script.
            return (text.Contains("===SCRIPT===") || text.Contains("===ENTRY_SCRIPT==="))
                && text.Contains("===SETTINGS===");
        }

        /// <summary>
        /// Resolves a dictionary of key-value settings into a TradeSimulationSettings populated with defaults.
        /// </summary>
        public static TradeSimulationSettings ApplySettings(Dictionary<string, string> settings)
        {
            // Any field not set by a matching, parsable entry keeps the value the new instance
            // starts with.
            var config = new TradeSimulationSettings();

            foreach (var kv in settings)
            {
                // Key matching is exact and case-sensitive, so "side" or "Hold Period" fall
                // through with no effect, as do unknown keys.
                switch (kv.Key)
                {
                    case "Side":
                        // With ignoreCase true, a member name in any casing parses; Enum.TryParse
                        // also accepts a numeric string even when no named member has that value.
                        if (Enum.TryParse<Edge.Side>(kv.Value, true, out var side)) config.Side = side;
                        break;
                    case "EntryBarAndPrice":
                        if (Enum.TryParse<TradeBar>(kv.Value, true, out var entryBar)) config.EntryBarAndPrice = entryBar;
                        break;
                    case "ExitBarAndPrice":
                        if (Enum.TryParse<TradeBar>(kv.Value, true, out var exitBar)) config.ExitBarAndPrice = exitBar;
                        break;
                    case "ExitType":
                        if (Enum.TryParse<TradeExitCondition>(kv.Value, true, out var exitType)) config.ExitType = exitType;
                        break;
                    case "HoldPeriod":
                        // int.TryParse uses the current culture with no thousands separator
                        // allowed, so "1,000" fails and the starting value stays.
                        if (int.TryParse(kv.Value, out var holdPeriod)) config.HoldPeriod = holdPeriod;
                        break;
                    case "ExitOnLastBar":
                        // bool.TryParse accepts only "true" or "false" in any casing; "1" or "yes"
                        // leave the starting value.
                        if (bool.TryParse(kv.Value, out var exitLast)) config.ExitOnLastBar = exitLast;
                        break;
                    case "UsePercentageStopLoss":
                        if (bool.TryParse(kv.Value, out var usePctStop)) config.UsePercentageStopLoss = usePctStop;
                        break;
                    case "PercentageStop":
                        if (TryParseNumber(kv.Value, out var pctStop)) config.PercentageStop = pctStop;
                        break;
                    case "UseTrailingHighStopLoss":
                        if (bool.TryParse(kv.Value, out var useTrailHiStop)) config.UseTrailingHighStopLoss = useTrailHiStop;
                        break;
                    case "TrailingHighPercentage":
                        if (TryParseNumber(kv.Value, out var trailHiPct)) config.TrailingHighPercentage = trailHiPct;
                        break;
                    case "UseFirstUnprofitableOpenStop":
                        if (bool.TryParse(kv.Value, out var useFOpenUnp)) config.UseFirstUnprofitableOpenStop = useFOpenUnp;
                        break;
                    case "UseFirstUnprofitableCloseStop":
                        if (bool.TryParse(kv.Value, out var useFCloseUnp)) config.UseFirstUnprofitableCloseStop = useFCloseUnp;
                        break;
                    case "UseMaxHoldBarsStop":
                        if (bool.TryParse(kv.Value, out var useMaxHold)) config.UseMaxHoldBarsStop = useMaxHold;
                        break;
                    case "MaxHoldBarsStop":
                        if (int.TryParse(kv.Value, out var maxHoldBars)) config.MaxHoldBarsStop = maxHoldBars;
                        break;
                    case "UseStopScript":
                        if (bool.TryParse(kv.Value, out var useStopScript)) config.UseStopScript = useStopScript;
                        break;
                    case "StopScript":
                        // Stored after trimming even when empty, so "StopScript=" sets the script
                        // text to an empty string.
                        config.StopScript = kv.Value?.Trim() ?? string.Empty;
                        break;
                    case "UseTargetScript":
                        if (bool.TryParse(kv.Value, out var useTargetScript)) config.UseTargetScript = useTargetScript;
                        break;
                    case "TargetScript":
                        config.TargetScript = kv.Value?.Trim() ?? string.Empty;
                        break;
                    case "UseProfitPercentageStop":
                        if (bool.TryParse(kv.Value, out var usePPctStop)) config.UseProfitPercentageStop = usePPctStop;
                        break;
                    case "ProfitPercentageStop":
                        if (TryParseNumber(kv.Value, out var pPctStop)) config.ProfitPercentageStop = pPctStop;
                        break;
                    case "UseFirstProfitableOpenStop":
                        if (bool.TryParse(kv.Value, out var useFOpenProf)) config.UseFirstProfitableOpenStop = useFOpenProf;
                        break;
                    case "UseFirstProfitableCloseStop":
                        if (bool.TryParse(kv.Value, out var useFCloseProf)) config.UseFirstProfitableCloseStop = useFCloseProf;
                        break;
                    case "UseDollarsPerTrade":
                        if (bool.TryParse(kv.Value, out var useDPT)) config.UseDollarsPerTrade = useDPT;
                        break;
                    case "DollarsPerTrade":
                        if (TryParseNumber(kv.Value, out var dpt)) config.DollarsPerTrade = dpt;
                        break;
                    case "UsePctEquityPerTrade":
                        if (bool.TryParse(kv.Value, out var usePct)) config.UsePctEquityPerTrade = usePct;
                        break;
                    case "PctEquityPerTrade":
                        if (TryParseNumber(kv.Value, out var pctEq)) config.PctEquityPerTrade = pctEq;
                        break;
                    case "UseEventWeight":
                        if (bool.TryParse(kv.Value, out var useWeight)) config.UseEventWeight = useWeight;
                        break;
                    case "UseMaxOpenPositions":
                        if (bool.TryParse(kv.Value, out var useMaxPos)) config.UseMaxOpenPostions = useMaxPos;
                        break;
                    case "MaxPositions":
                        if (int.TryParse(kv.Value, out var maxPos)) config.MaxPositions = maxPos;
                        break;
                    case "AllowDuplicates":
                        if (bool.TryParse(kv.Value, out var dups)) config.AllowDuplicates = dups;
                        break;
                    case "UseOnlyAvailableEquity":
                        if (bool.TryParse(kv.Value, out var useAvailEq)) config.UseOnlyAvailableEquity = useAvailEq;
                        break;
                    case "UseScriptedEntryAndExitScript":
                        if (bool.TryParse(kv.Value, out var useScriptPair)) config.UseScriptedEntryAndExitScript = useScriptPair;
                        break;
                    case "ComparisonSymbol":
                        // Stored with no checks, so an empty value sets an empty symbol.
                        config.ComparisonSymbol = kv.Value;
                        break;
                    case "EntryRankSelector":
                        config.EntryRankSelector = kv.Value;
                        break;
                    case "StartDate":
                        // Parsing with the invariant culture lets year-month-day text read the
                        // same on every machine; text that fails to parse leaves both the flag and
                        // the date untouched.
                        if (DateTime.TryParse(kv.Value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var sDate))
                        {
                            // Either date alone turns on UseSimulationDates; the other bound keeps
                            // its starting value.
                            config.UseSimulationDates = true;
                            config.SimulationStartDate = sDate;
                        }
                        break;
                    case "EndDate":
                        if (DateTime.TryParse(kv.Value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var eDate))
                        {
                            config.UseSimulationDates = true;
                            config.SimulationEndDate = eDate;
                        }
                        break;
                }
            }

            return config;
        }

        /// <summary>Settings numbers are read with the invariant culture, as the dates are, so a value like
        /// "2.5" reads the same on every machine; "," separates thousands.</summary>
        private static bool TryParseNumber(string text, out double value) =>
            double.TryParse(text, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out value);

        /// <summary>
        /// Builds a summary string of applied settings for display.
        /// Returns "Default settings" if there are no settings.
        /// </summary>
        public static string? BuildSettingsSummary(Dictionary<string, string>? settings)
        {
            // Null and empty give the same placeholder, so every path returns a non-null string.
            if (settings == null || settings.Count == 0) return "Default settings";

            var items = new List<string>();

            foreach (var kv in settings)
            {
                // One "Key: Value" line per entry, in the dictionary's enumeration order; for
                // example, an entry HoldPeriod with value 5 becomes "HoldPeriod: 5".
                items.Add($"{kv.Key}: {kv.Value}");
            }

            return string.Join("\n", items);
        }
    }
}
