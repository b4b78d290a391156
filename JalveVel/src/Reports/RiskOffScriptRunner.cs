/*
 * Runs a named Chart Script against the timing symbol's bars and turns one of its output lines
 * into per-date market-OK flags. A trailing "[Name]" suffix on the formula string picks that
 * output line by name; without the suffix the script's first output line is used. RunScript and
 * ValidateScript strip the suffix and look up the script the same way. ValidateScript only checks
 * that the script exists and never runs it.
 */
using System.Text.RegularExpressions;
using JalveVel.Edge.Scripting;
using JalveVel.Edge.Scripting.DataProvider;

namespace JalveVel.Reports;

/// <summary>
/// Builds Risk-Off market timing results by running the selected script against a trigger symbol.
/// </summary>
internal class RiskOffScriptRunner
{
    /// <summary>
    /// Run the Risk-Off script and return boolean market-OK/not-OK results keyed by trigger symbol date.
    /// </summary>
    public static RiskOffScriptResults RunScript(
        string formulaString,
        string timingSymbol,
        DataManagerBase dataManager,
        DateTime startDate,
        DateTime endDate)
    {
        var results = new RiskOffScriptResults();
        string? primaryOutputName = null;

        // For "Ns.Model[Signal]" the match gives output name "Signal" and script name "Ns.Model".
        // Without a match the whole string is the script name.
        string createName = formulaString;
        var outputMatch = OutputLineRegex.Match(formulaString);
        if (outputMatch.Success)
        {
            primaryOutputName = outputMatch.Groups[1].Value;
            createName = formulaString[..outputMatch.Index];
        }

        var scriptFormula = ChartScriptLibrary.GetFormulaByName(createName);
        if (scriptFormula == null || scriptFormula is FML.ERROR)
            throw new InvalidOperationException($"Market Timing Model script '{createName}' not found in Chart Script library.");

        var timingSeries = dataManager.GetBarSeries(timingSymbol);
        if (timingSeries == null || timingSeries.Count == 0)
            throw new InvalidOperationException($"No data available for Market Timing Model symbol '{timingSymbol}'.");

        var dataProvider = timingSeries.ToCommonDataProvider();
        var formulaPackage = scriptFormula.Run(dataProvider);

        FormulaData? outputData = null;
        if (!string.IsNullOrEmpty(primaryOutputName))
        {
            // The name match ignores case. If no line matches, outputData stays null and the check
            // below throws.
            foreach (var fd in formulaPackage)
            {
                if (string.Equals(fd.Name, primaryOutputName, StringComparison.OrdinalIgnoreCase))
                {
                    outputData = fd;
                    break;
                }
            }
        }
        else
        {
            // With no suffix, only the first entry of the package is taken. An empty package
            // leaves outputData null.
            foreach (FormulaData fd in formulaPackage)
            {
                outputData = fd;
                break;
            }
        }

        if (FormulaData.IsNull(outputData))
        {
            string outputName = string.IsNullOrEmpty(primaryOutputName) ? "any output" : $"output line '{primaryOutputName}'";
            throw new InvalidOperationException($"Market Timing Model script '{createName}' does not have {outputName}.");
        }

        var dates = timingSeries.Date;
        // Taking the shorter length keeps both indexes in range. Bars past the end of the output
        // get no entry and so read as OK later.
        int count = Math.Min(dates.Count, outputData!.Data.Length);
        for (int i = 0; i < count; i++)
        {
            // Dropping the time part matches the date.Date lookup in IsMarketOk.
            var date = dates[i].Date;
            if (date < startDate || date > endDate)
                continue;

            // Only strictly positive values mean OK. Zero, negative values and NaN all store false
            // (not-OK).
            results.MarketOkDates[date] = outputData.Data[i] > 0;
        }

        results.TriggerSymbol = timingSymbol;
        results.FormulaString = formulaString;
        return results;
    }

    /// <summary>
    /// Validates that a Risk-Off script exists in the Chart Script library.
    /// </summary>
    public static List<string> ValidateScript(string formulaString)
    {
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(formulaString))
        {
            errors.Add("Market Timing Model script is required.");
            return errors;
        }

        string createName = formulaString;
        var outputMatch = OutputLineRegex.Match(formulaString);
        if (outputMatch.Success)
        {
            // The output name is not checked here, so an unknown "[Name]" passes validation but
            // fails in RunScript.
            createName = formulaString[..outputMatch.Index];
        }

        var scriptFormula = ChartScriptLibrary.GetFormulaByName(createName);
        if (scriptFormula == null || scriptFormula is FML.ERROR)
        {
            errors.Add($"Market Timing Model script '{createName}' not found in Chart Script library.");
            return errors;
        }

        return errors;
    }

    /// <summary>
    /// The pattern is anchored at the end and allows only letters, digits and underscores.
    /// "Model[My Line]" does not match, so the whole string is used as the script name.
    /// </summary>
    private static readonly Regex OutputLineRegex = new(@"\[([a-zA-Z0-9_]+)\]$", RegexOptions.Compiled);
}
