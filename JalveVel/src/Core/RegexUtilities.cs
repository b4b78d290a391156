/*
 * Builds and parses the text formats used for option data: option symbols made of a dot, a root, a
 * two-digit year, month and day, C or P and a strike; compound symbols that append a bracketed
 * data name; and several data file names. Each Make method writes a layout that a matching regex
 * and its Extract or Get method read back, so a change on one side must be mirrored on the other.
 * Parsers report failure through a bool or tuple flag and leave their outputs at defaults.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using JalveVel.OptionsModel;

namespace JalveVel.Core
{
	internal static class RegexUtilities
	{
		/// <summary>
		/// Group 1 is greedy, so the data name comes from the last bracket pair only: "X[a][b]"
		/// gives symbol "X[a]" and name "b". Names may hold letters, digits, underscore and dash.
		/// </summary>
		static Regex compoundSymbolExtractorRegex = new Regex(@"^(.*)\[([a-zA-Z0-9_-]+)\]$");
		/// <summary>
		/// Option symbol shape ".ROOTyyMMddC|P&lt;strike&gt;" with an optional "[name]" suffix;
		/// the strike may have a decimal point; group 8 is that name without brackets.
		/// </summary>
		static Regex symbolComponentExtractorRegex  = new Regex(@"^\.([^\d]*)([\d]{2})([\d]{2})([\d]{2})(C|P)([\d]*(?:\.[\d]+)?)(\[([a-zA-Z0-9_-]+)\])?$");
		/// <summary>
		/// The dashes after "OSMV-" are optional, so the dashed form from
		/// MakeORATSUnzippedSourceFilename and an undashed eight-digit date both match. Only the
		/// start of the name is anchored.
		/// </summary>
		static Regex oratsFilenameDateExtractorRegex = new Regex(@"^OSMV-([\d]{4})-?([\d]{2})-?([\d]{2})");
		/// <summary>
		/// The root part allows only letters and underscores, so a root containing digits never
		/// matches. The pattern is not anchored at the end, and "." here stands for any one
		/// character before "xlsx".
		/// </summary>
		static Regex optionDataFilenameRegex = new Regex(@"^[a-z_A-Z]*_[0-9]{4}-?[0-9]{2}-?[0-9]{2}.xlsx");
		/// <summary>
		/// Group 1 is greedy, so when a name carries two timestamps, only the last one and whatever
		/// follows it are removed.
		/// </summary>
		public static Regex baseNameExtractorRegex = new Regex(@"^(.*)-[0-9]{4}-[0-9]{2}-[0-9]{2}_[0-9]{2}-[0-9]{2}-[0-9]{2}-(AM|PM).*", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		public static bool GetCompoundSymbolComponents(
			string compoundSymbol,
			out string symbol,
			out string dataName)
		{
			symbol = string.Empty;
			dataName = string.Empty;

			bool isValidSymbol = false;

			Match compoundSymbolMatch = compoundSymbolExtractorRegex.Match(compoundSymbol);
			if (compoundSymbolMatch.Groups[0].Success)
			{
				isValidSymbol = true;
				symbol = compoundSymbolMatch.Groups[1].Value;
				dataName = compoundSymbolMatch.Groups[2].Value;
			}

			return isValidSymbol;
		}

		public static bool ExtractSymbolComponents(
			string symbol,
			out string root,
			out DateTime expiration,
			out OptionType optionType,
			out double strike,
			out string dataName)
		{
			root = string.Empty;
			dataName = string.Empty;
			expiration = new DateTime();
			optionType = OptionType.Call;
			strike = 0.0;

			bool isValidSymbol = false;

			Match symbolMatch = symbolComponentExtractorRegex.Match(symbol);
			if (symbolMatch.Groups[0].Success)
			{
				isValidSymbol = true;
				root = symbolMatch.Groups[1].Value;
				// Only two digits of the year are stored, so expirations always fall in 2000
				// through 2099.
				int year = 2000 + System.Convert.ToInt32(symbolMatch.Groups[2].Value);
				int month = System.Convert.ToInt32(symbolMatch.Groups[3].Value);
				int day = System.Convert.ToInt32(symbolMatch.Groups[4].Value);
				// Digits that form no real date, such as month 13, make this constructor throw
				// instead of returning false.
				expiration = new DateTime(year, month, day);

				// The pattern accepts only upper-case C or P, so anything but P keeps the Call
				// default set above.
				if (string.Compare(symbolMatch.Groups[5].Value, "P", true) == 0)
				{
					optionType = OptionType.Put;
				}

				// The invariant culture reads "4500.5" as 4500.5 whatever the machine's decimal
				// separator is.
				strike = System.Convert.ToDouble(symbolMatch.Groups[6].Value, System.Globalization.CultureInfo.InvariantCulture);

				// Group 8 exists only when the optional bracket suffix is present; group 7 holds
				// the same name with its brackets.
				if (symbolMatch.Groups[8].Success)
				{
					dataName = symbolMatch.Groups[8].Value;
				}
			}

			return isValidSymbol;
		}

		/// <summary>
		/// This is the inverse of GetCompoundSymbolComponents: "SYM" and "mark" give "SYM[mark]".
		/// </summary>
		public static string MakeCompoundSymbol(string symbol, string dataName)
		{
			return string.Format("{0}[{1}]", symbol, dataName);
		}

		/// <summary>
		/// optionType is appended as given. Passing "C" or "P" yields a symbol that
		/// ExtractSymbolComponents accepts; for example, strike 4500.5 with "P" ends in "P4500.5".
		/// </summary>
		public static string MakeOptionSymbol(string root, DateTime expiration, string optionType, double strike)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Append(RegexUtilities.MakeOptionSymbol(root, expiration));
			sb.Append(optionType);
			// The invariant culture writes a fractional strike with the point the parser reads.
			sb.Append(strike.ToString(System.Globalization.CultureInfo.InvariantCulture));

			return sb.ToString();
		}

		/// <summary>
		/// Writes the prefix shared by every strike of one expiration: a dot, the root, then the
		/// date as six digits yyMMdd.
		/// </summary>
		public static string MakeOptionSymbol(string root, DateTime expiration)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();

			sb.Append(".");
			sb.Append(root);
			sb.Append(expiration.ToString("yy"));
			sb.Append(expiration.ToString("MM"));
			sb.Append(expiration.ToString("dd"));

			return sb.ToString();
		}

		/// <summary>
		/// Produces "ROOT_yyyy-MM-dd.xlsx", or "ROOT_yyyy-MM-dd_MARK.xlsx" when markOnly is set.
		/// </summary>
		public static string MakeOptionsDataFilename(string root, DateTime date, bool markOnly)
		{
			string optionsFilename = string.Empty;

			if (markOnly)
			{
				optionsFilename = string.Format(@"{0}_{1}-{2}-{3}_MARK.xlsx", root, date.ToString("yyyy"), date.ToString("MM"), date.ToString("dd"));
			}
			else
			{
				optionsFilename = string.Format(@"{0}_{1}-{2}-{3}.xlsx", root, date.ToString("yyyy"), date.ToString("MM"), date.ToString("dd"));
			}

			return optionsFilename;
		}

		public static string MakeORATSUnzippedSourceFilename(DateTime date)
		{
			return string.Format(@"OSMV-{0}-{1}-{2}.csv", date.ToString("yyyy"), date.ToString("MM"), date.ToString("dd"));
		}

		public static string MakeORATS1545_UnzippedSourceFilename(DateTime date)
		{
			return string.Format(@"strikes_{0}{1}{2}1545.csv", date.ToString("yyyy"), date.ToString("MM"), date.ToString("dd"));
		}

		/// <summary>
		/// Only the file name is tested. A name with the _MARK suffix does not match, because the
		/// pattern needs the extension directly after the date.
		/// </summary>
		public static bool IsMatchOptionsDataFilename(string fullPath)
		{
			string baseFilename = Path.GetFileName(fullPath);
			// Pattern expects "_" plus an 8-digit date, with or without dashes as built by
			// MakeOptionsDataFilename.
			return RegexUtilities.optionDataFilenameRegex.Match(baseFilename).Success;
		}

		public static string MakeUnderlyingDataFilename(string underlyingSymbol)
		{
			return string.Format(@"{0}_UNDERLYING.xlsx", underlyingSymbol);
		}

		/// <summary>
		/// Directory and extension are dropped first. The method returns (false, default DateTime)
		/// when the base name does not start with the OSMV date prefix.
		/// </summary>
		public static (bool, DateTime) ExtractDateTimeFromORATSFilename(string filename)
		{
			bool foundMatch = false;
			DateTime date = new DateTime();

			string basename = Path.GetFileNameWithoutExtension(filename);
			Match m = oratsFilenameDateExtractorRegex.Match(basename);
			if (m.Groups[0].Success)
			{
				foundMatch = true;
				int year = System.Convert.ToInt32(m.Groups[1].Value);
				int month = System.Convert.ToInt32(m.Groups[2].Value);
				int day = System.Convert.ToInt32(m.Groups[3].Value);
				date = new DateTime(year, month, day);
			}

			return (foundMatch, date);
		}

		/// <summary>
		/// Returns the file name without directory and extension, minus any timestamp suffix
		/// matched by baseNameExtractorRegex. A name without a stamp is otherwise unchanged.
		/// </summary>
		public static string GetBaseNameFromFilename(string filename)
		{
			var root = Path.GetFileNameWithoutExtension(filename);
			var match = RegexUtilities.baseNameExtractorRegex.Match(root);
			if (match.Groups[0].Success)
			{
				root = match.Groups[1].Value;
			}
			return root;
		}

		/// <summary>
		/// Returns the text between the first '[' and the first ']', so "data[mark].xlsx" gives
		/// "mark". Null, empty, or a name missing either bracket gives an empty string.
		/// </summary>
		public static string GetTagFromFilename(string filename)
		{
			string tag = string.Empty;

			if (!string.IsNullOrEmpty(filename))
			{
				int openBracketIndex = filename.IndexOf('[');
				int closeBracketIndex = filename.IndexOf(']');

				if ((openBracketIndex != -1) && (closeBracketIndex != -1))
				{
					tag = filename.Substring(openBracketIndex + 1, closeBracketIndex - openBracketIndex - 1);
				}
			}

			return tag;
		}
	}
}
