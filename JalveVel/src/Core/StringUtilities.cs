/*
 * Small text helpers: first-letter casing, minimal CSV field quoting, file-name cleanup and
 * relative paths, plus a token expander. RunRegularExpressionReplacements finds every
 * "[$name(args)$]" token and builds its argument array through CreateParamList. It then passes the
 * name and arguments to a caller-supplied ReplaceToken callback, whose return value replaces the
 * token.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using Serilog;
using System.IO;

namespace JalveVel.Core
{

    internal class StringUtilities
    {
        /// <summary>
        /// Example: "[$Add(1, 2)$]" gives tokenName "Add" and params "1" and " 2" (values are not
        /// trimmed), while "[$Now()$]" gives no params. The Singleline option lets arguments span
        /// lines.
        /// </summary>
        private static Regex tokenRegex = new Regex(@"\[\$(?<tokenName>[^\$]*?)\((?:(?<params>.*?)(?:,|(?=\))))*?\)\$\]",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        
        public delegate string ReplaceToken(string tokenName, string[] paramList);

        /// <summary>
        /// Input must be non-empty, because index 0 is written without a check.
        /// </summary>
        internal static string LowerInitial(string input)
        {
            char[] stringArr = input.ToCharArray();
            stringArr[0] = char.ToLower(stringArr[0]);
            return new string(stringArr);
        }

        internal static string UpperInitial(string input)
        {
            char[] stringArr = input.ToCharArray();
            stringArr[0] = char.ToUpper(stringArr[0]);
            return new string(stringArr);
        }

        /// <summary>
        /// Quotes the field only when it contains a comma; any other text is returned as is.
        /// </summary>
        internal static string CsvEscapeField(string input)
        {
            string escapedString = input;

            if (input.Contains(","))
            {
                escapedString = string.Format("\"{0}\"", input);
            }

            return escapedString;
        }

        /// <summary>
        /// Removes every leading and trailing double quote, not just one pair.
        /// </summary>
        internal static string CsvUnescapeField(string input)
        {
            return input.Trim(new char[] { '"' });
        }

        public static string RunRegularExpressionReplacements(string rawSource, ReplaceToken replacementCallback)
        {
            StringBuilder sb = new StringBuilder(rawSource);

            MatchCollection mc = tokenRegex.Matches(rawSource);
            int matchCount = mc.Count;

            // Replacing from the last match backward keeps the Index of earlier matches valid
            // while replacement lengths differ. Matches come from the original text, so tokens
            // produced by the callback are not expanded.
            for (int i = matchCount - 1; i >= 0; i--)
            {
                Match m = mc[i];

                string name = m.Groups["tokenName"].Value;
                string[] paramList = CreateParamList(m);

                string value = replacementCallback(name, paramList);

                sb.Remove(m.Index, m.Length);
                sb.Insert(m.Index, value);
            }

            return sb.ToString();
        }

        private static string[] CreateParamList(Match m)
        {
            // Group 2 is "params": the pattern has no unnamed capturing groups, so its named
            // groups are numbered 1 and 2 in order.
            string[] paramList = new string[m.Groups[2].Captures.Count];

            for (int i = 0; i < paramList.Length; i++)
            {
                paramList[i] = m.Groups["params"].Captures[i].Value;
            }

            return paramList;
        }

        public static string GetRelativePath(string filespec, string folder)
        {
            string relativePath = string.Empty;

            try
            {
                Uri pathUri = new Uri(filespec);
                // Without the trailing separator, the Uri treats the folder's last segment as a
                // file. Then C:\data with C:\data\a\b.txt would give data\a\b.txt instead of
                // a\b.txt.
                if (!folder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    folder += Path.DirectorySeparatorChar;
                }
                Uri folderUri = new Uri(folder);
                // Unescaping turns encoded characters such as %20 back into spaces. Both arguments
                // must be absolute paths; otherwise the Uri constructor throws and the method
                // returns an empty string.
                relativePath = Uri.UnescapeDataString(folderUri.MakeRelativeUri(pathUri).ToString().Replace('/', Path.DirectorySeparatorChar));
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Unable to get relative path");
            }
            return relativePath;
        }

        public static string MakeValidFileName(string name)
        {
            string validName = name;

            string invalidChars = Regex.Escape(new String(System.IO.Path.GetInvalidFileNameChars()));
            // The first alternative turns trailing dots, together with any invalid characters
            // before them, into one "_". The second collapses each run of invalid characters into
            // one "_", so "a<>b" becomes "a_b".
            string invalidRegStr = string.Format(@"([{0}]*\.+$)|([{0}]+)", invalidChars);
            string[] reservedWords = { "PRN", "CON" };

            validName = Regex.Replace(name, invalidRegStr, "_");

            foreach (string s in reservedWords)
            {
                // The comparison ignores case, so "con" becomes "con_".
                if (string.Compare(validName, s, true) == 0)
                {
                    validName += "_";
                }
            }

            return validName;
        }

        internal static string GetFilenameWithoutAllExtensions(string baseFilename)
        {
            string myFilename = baseFilename;
            // Strips extensions one at a time, so "a.tar.gz" becomes "a"; the directory part is
            // dropped too.
            while (Path.HasExtension(myFilename))
            {
                myFilename = Path.GetFileNameWithoutExtension(myFilename);
            }
            return myFilename;
        }
    }
}
