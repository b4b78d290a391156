/*
 * Reads, edits and writes chart arrangements. Each arrangement is a ChartArrangement element under
 * a ChartArrangements root, and there are two XML files: a system library, which this class only
 * reads, and a per-user library. Every query reloads the relevant file from disk, so each call
 * works on a fresh tree, and changes reach disk only through SaveMyArrangement, Save or
 * DeleteFromMyArrangements. A separate saved-state file holds the last open arrangement.
 * LoadSavedState, BeginRestoreAttempt and EndRestoreAttempt form a crash-loop guard around
 * restoring it, and QuarantineSavedState renames a bad state file aside so the next start uses the
 * default arrangement.
 */
using JalveVel.Core;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;
using System;
using System.IO;

namespace JalveVel.Business
{
    internal class MultiChartArrangementLibrary
    {
        /// <summary>
        /// Returns a query over a freshly loaded system root; a missing or malformed file gives an
        /// empty sequence because the loader falls back to an empty root.
        /// </summary>
        public static IEnumerable<XElement> GetSystemArrangementsXMLQuery()
        {
            return from XElement q in GetSystemArrangementsRootElement().Elements("ChartArrangement") select q;
        }

        public static IEnumerable<XElement> GetMyArrangementsXMLQuery()
        {
            return from XElement q in GetMyArrangementsRootElement().Elements("ChartArrangement") select q;
        }

        /// <summary>
        /// Any category other than the system label, compared case-insensitively, is looked up in
        /// the user library. Names also match case-insensitively, the first match wins, and null
        /// means no match. Every ChartArrangement element is expected to carry a Name attribute,
        /// since its Value is read unconditionally.
        /// </summary>
        public static XElement GetChartArrangement(string category, string name)
        {
            XElement rootElement;
            if (string.Compare(category, "System Chart Arrangements", ignoreCase: true) == 0)
            {
                rootElement = MultiChartArrangementLibrary.GetSystemArrangementsRootElement();
            }
            else
            {
                rootElement = GetMyArrangementsRootElement();
            }

            return rootElement.Elements("ChartArrangement").Where((XElement q) => string.Compare(q.Attribute("Name").Value, name, ignoreCase: true) == 0).FirstOrDefault();
        }

        /// <summary>
        /// Starts from an empty ChartArrangements root and replaces it only when the user file
        /// exists and loads. XML or IO errors are logged at Debug and the empty root is returned,
        /// so callers never receive null.
        /// </summary>
        public static XElement GetMyArrangementsRootElement()
        {
            XElement xElement = new XElement("ChartArrangements");
            if (File.Exists(PathResolver.MyChartArrangementsXml))
            {
                try
                {
                    Serilog.Log.Debug("Loading User Chart Arrangements XML");
                    xElement = XElement.Load(PathResolver.MyChartArrangementsXml);
                }
                catch (System.Xml.XmlException ex)
                {
                    Serilog.Log.Debug(ex, "XmlException loading User Chart Arrangements XML");
                }
                catch (IOException ex2)
                {
                    Serilog.Log.Debug(ex2, "IOException loading User Chart Arrangements XML");
                }
            }

            return xElement;
        }

        /// <summary>
        /// Uses the same empty-root fallback as the user loader, but only XmlException is caught
        /// here; other exceptions from Load reach the caller.
        /// </summary>
        public static XElement GetSystemArrangementsRootElement()
        {
            XElement xElement = new XElement("ChartArrangements");
            if (File.Exists(PathResolver.ApplicationChartArrangementsXmlFilename))
            {
                try
                {
                    Serilog.Log.Debug("Loading System Chart Arrangements XML");
                    xElement = XElement.Load(PathResolver.ApplicationChartArrangementsXmlFilename);
                }
                catch (System.Xml.XmlException ex)
                {
                    Serilog.Log.Debug(ex, "Error loading System Chart Arrangements XML");
                }
            }

            return xElement;
        }

        /// <summary>
        /// The new element is added to a freshly loaded user root that is not saved here. It
        /// becomes part of the user file only when it, or a node under it, is passed to Save, which
        /// walks up to that root and writes the whole tree.
        /// </summary>
        public static XElement NewMyArrangement(string name)
        {
            XElement myArrangementsRootElement = GetMyArrangementsRootElement();
            XElement xElement = new XElement("ChartArrangement");
            xElement.SetAttributeValue("Name", name);
            xElement.SetAttributeValue("Category", "My Chart Arrangements");
            myArrangementsRootElement.Add(xElement);
            return xElement;
        }

        /// <summary>
        /// Matches an existing arrangement by Name, case-insensitively, and replaces only its child
        /// nodes, keeping the stored element's own attributes; with no match the given element is
        /// appended whole. The directory is created on demand before the entire user root is
        /// written back.
        /// </summary>
        public static void SaveMyArrangement(XElement chartArrangementElem)
        {
            XElement myArrangementsRootElement = GetMyArrangementsRootElement();
            XElement xElement = myArrangementsRootElement.Elements("ChartArrangement")
                                .Where((XElement q) =>
                                    string.Compare(q.Attribute("Name").Value, chartArrangementElem.Attribute("Name").Value, ignoreCase: true) == 0).FirstOrDefault();

            if (xElement != null)
            {
                xElement.RemoveNodes();
                xElement.Add(chartArrangementElem.Elements());
            }
            else
            {
                myArrangementsRootElement.Add(chartArrangementElem);
            }

            if (!Directory.Exists(PathResolver.UserChartLayoutsConfigDir))
            {
                Directory.CreateDirectory(PathResolver.UserChartLayoutsConfigDir);
            }

            myArrangementsRootElement.Save(PathResolver.MyChartArrangementsXml);
        }

        /// <summary>
        /// Writes the entire tree containing treeElem, not just treeElem, to the user file. A
        /// caller may pass any node of a tree loaded by GetMyArrangementsRootElement, such as the
        /// element NewMyArrangement returns.
        /// </summary>
        public static void Save(XElement treeElem)
        {
            if (!Directory.Exists(PathResolver.UserChartLayoutsConfigDir))
            {
                Directory.CreateDirectory(PathResolver.UserChartLayoutsConfigDir);
            }

            MultiChartArrangementLibrary.root(treeElem).Save(PathResolver.MyChartArrangementsXml);
        }

        /// <summary>
        /// Follows Parent links up to the top-most element; an element with no parent is returned
        /// as is.
        /// </summary>
        private static XElement root(XElement node)
        {
            while (node.Parent != (XContainer)null)
            {
                node = node.Parent;
            }

            return node;
        }

        /// <summary>
        /// Names match by the HashSet's own comparer, which is ordinal unless the caller built it
        /// otherwise, unlike the case-insensitive lookups elsewhere. The file is rewritten even
        /// when nothing matched.
        /// </summary>
        public static void DeleteFromMyArrangements(HashSet<string> names)
        {
            XElement myArrangementsRootElement = GetMyArrangementsRootElement();
            IEnumerable<XElement> xelements = myArrangementsRootElement.Elements("ChartArrangement")
                            .Where((XElement elem) => names.Contains(elem.Attribute("Name").Value)).ToList();

            // The matches were copied into a list first, so removing elements here cannot disturb
            // a lazy walk over the same children.
            foreach (XElement xElement in xelements)
            {
                xElement.Remove();
            }

            Save(myArrangementsRootElement);
        }

        /// <summary>
        /// Wraps the tree in a new ChartArrangements root, the shape LoadSavedState expects when it
        /// reads back the first ChartArrangement child; a tree with a differently named top element
        /// reads back as null.
        /// </summary>
        public static void SaveCurrentState(XElement treeElem)
        {
            XElement xElement = new XElement("ChartArrangements");
            xElement.Add(treeElem);
            xElement.Save(PathResolver.AppMultiChartDialogSaveStateXmlFilename);
        }

        /// <summary>
        /// Loads the last saved chart arrangement (tabs/panes layout).
        /// Returns null – causing the caller to start from scratch – when:
        ///   (a) the saved-state file is absent or unreadable,
        ///   (b) a previous restore attempt did not complete (crash loop).
        /// </summary>
        public static XElement LoadSavedState()
        {
            XElement result = null;
            XElement element = new XElement("ChartArrangements");

            // With no saved-state file there is nothing to restore or quarantine, so null is
            // returned at once.
            if (!File.Exists(PathResolver.AppMultiChartDialogSaveStateXmlFilename))
                return result;

            // Crash-loop guard: a sentinel file is written before restore and removed
            // after a successful restore.  If it exists at startup, the previous run
            // crashed before it could clear the sentinel, so skip the saved state and
            // quarantine the file.
            if (File.Exists(restoreMarkerFilename))
            {
                QuarantineSavedState("previous restore attempt did not complete");
                return null;
            }

            try
            {
                Serilog.Log.Debug("Loading Chart Arrangement Saved State XML");
                element = XElement.Load(PathResolver.AppMultiChartDialogSaveStateXmlFilename);
                // Element returns null when the root has no ChartArrangement child, so a
                // well-formed but empty file yields null without being quarantined.
                result = element.Element("ChartArrangement");
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "Error loading Chart Arrangement Saved State XML");
                QuarantineSavedState("saved state could not be parsed");
            }

            return result;
        }

        /// <summary>
        /// The marker path is the saved-state path with .restoring appended, so it sits beside the
        /// state file.
        /// </summary>
        private static string restoreMarkerFilename => PathResolver.AppMultiChartDialogSaveStateXmlFilename + ".restoring";

        /// <summary>
        /// Writes the sentinel marker that signals a restore attempt is in progress.
        /// Must be called just before loading the saved state tree.
        /// </summary>
        public static void BeginRestoreAttempt()
        {
            try
            {
                // The timestamp is informational, since only the marker's existence is checked. A
                // failed write is only logged, and that restore then runs without the guard.
                File.WriteAllText(restoreMarkerFilename, DateTime.Now.ToString("o"));
            }
            catch (Exception e)
            {
                Serilog.Log.Debug(e, "Could not write chart arrangement restore marker");
            }
        }

        /// <summary>
        /// Removes the sentinel marker, marking the restore attempt as successful.
        /// </summary>
        public static void EndRestoreAttempt()
        {
            try
            {
                if (File.Exists(restoreMarkerFilename))
                    File.Delete(restoreMarkerFilename);
            }
            catch (Exception e)
            {
                Serilog.Log.Debug(e, "Could not clear chart arrangement restore marker");
            }
        }

        public static void QuarantineSavedState(string reason)
        {
            // Clears the marker first, even when there is no state file to move, so the next start
            // is not treated as another failed restore.
            EndRestoreAttempt();

            try
            {
                string savedStateFile = PathResolver.AppMultiChartDialogSaveStateXmlFilename;

                if (!File.Exists(savedStateFile))
                    return;

                // Renames name.ext to name.bad-yyyyMMdd-HHmmss.ext in the same directory, using
                // local time. Any failure to move is logged and leaves the state file where it
                // was.
                string quarantinedFile = Path.Combine(Path.GetDirectoryName(savedStateFile), string.Format("{0}.bad-{1:yyyyMMdd-HHmmss}{2}", Path.GetFileNameWithoutExtension(savedStateFile), DateTime.Now, Path.GetExtension(savedStateFile)));
                File.Move(savedStateFile, quarantinedFile);
                Serilog.Log.Warning("Chart arrangement saved state quarantined to '{QuarantinedFile}' ({Reason}). Starting from the default chart arrangement.", quarantinedFile, reason);
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "Could not quarantine chart arrangement saved state");
            }
        }
    }
}
