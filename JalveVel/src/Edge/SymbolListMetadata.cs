/*
 * Holds one symbol list's settings (title, description, history window and price data provider
 * name) and loads and saves them as an XML file. The no-argument constructor supplies defaults:
 * all history, the most recent 10 years ending today, the default provider, and not editable. The
 * filename constructor chains to it, marks the object editable, remembers the path and overlays
 * values from the file when it exists. Save writes every field back to that same path, and Delete
 * removes it. Without a path, Save does nothing.
 */
using System;
using System.IO;
using System.Xml.Linq;
using JalveVel.Core;
using JalveVel.Edge.DataProviders;
using Serilog;

namespace JalveVel.Edge
{
    internal class SymbolListMetadata
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public string Version { get; set; } = "2.0";
        public bool UseAllHistory { get; set; }
        public bool UseMostRecentYears { get; set; }
        public int MostRecentYears { get; set; }
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public string PriceDataProviderGlobalName { get; set; }

        /// <summary>
        /// Starts true, but the no-argument constructor sets it to false and the filename
        /// constructor sets it back to true, so only file-backed instances are editable.
        /// </summary>
        internal bool IsEditable { get; private set; } = true;
        /// <summary>
        /// Stays true until the filename constructor finds an existing file to read.
        /// </summary>
        internal bool IsDefault { get; private set; } = true;
        internal bool AllowDataUpdates { get; set; } = true;

        /// <summary>
        /// The target path for Save and Delete. It is only set by the filename constructor, so
        /// instances built with no arguments have no file.
        /// </summary>
        private string _filename { get; set; }

        /// <summary>
        /// The no-arg value represents default values for creating a new metadata object for a symbol list.
        /// </summary>
        internal SymbolListMetadata()
        {
            IsEditable = false;
            UseAllHistory = true;
            UseMostRecentYears = true;
            MostRecentYears = 10;
            To = DateTime.Today;
            From = To.AddYears(-10);
            // Runs on every construction, including the filename constructor before the file's
            // values are applied.
            PriceDataProviderGlobalName = Providers.Instance.GetDefaultProvider().Name;
        }

        /// <summary>
        /// Chaining to the no-argument constructor first means any element missing from the file
        /// keeps its default.
        /// </summary>
        internal SymbolListMetadata(string metadatafilename) : this()
        {
            IsEditable = true;
            _filename = metadatafilename;
            try
            {
                if (File.Exists(metadatafilename))
                {
                    initMetadataFromXml(metadatafilename);
                    IsDefault = false;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Failed to load symbol list metadata file {metadatafilename}");
            }
        }

        private void initMetadataFromXml(string filename)
        {
            try
            {
                XElement settingsElement = XElement.Load(filename);

                // Each absent element falls back to the default written after ??. A malformed
                // value makes its cast throw. That is caught below, so fields already assigned
                // keep their new values and the rest keep the constructor defaults.
                Version = (string)settingsElement.Element("JalveVelSymbolListVersion") ?? "2.0";
                Title = (string)settingsElement.Element("Title") ?? "DefaultTitle";
                Description = (string)settingsElement.Element("Description") ?? "DefaultDescription";
                AllowDataUpdates = (bool?)settingsElement.Element("AllowDataUpdates") ?? true;
                UseAllHistory = (bool?)settingsElement.Element("UseAllHistory") ?? true;
                UseMostRecentYears = (bool?)settingsElement.Element("UseMostRecentYears") ?? true;
                MostRecentYears = (int?)settingsElement.Element("MostRecentYears") ?? 10;
                PriceDataProviderGlobalName = (string)settingsElement.Element("DataProvider") ?? "DefaultProvider";
                // An absent CustomFrom, or one dated at DateTime.MinValue, gives today minus
                // MostRecentYears. For example, MostRecentYears 5 yields today's date five years
                // back. This is why MostRecentYears must be read above.
                DateTime from = (DateTime?)settingsElement.Element("CustomFrom") ?? DateTime.MinValue;
                if (from.Date > DateTime.MinValue.Date)
                    From = from.Date;
                else
                    From = DateTime.Now.Date.AddYears(-MostRecentYears);
                // An absent CustomTo, or one dated at the minimum, becomes today's date.
                DateTime to = (DateTime?)settingsElement.Element("CustomTo") ?? DateTime.MinValue;
                if (to.Date > DateTime.MinValue.Date)
                    To = to.Date;
                else
                    To = DateTime.Now.Date;
                IsDefault = false;
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Failed to read symbol list XML metadata {filename}");
            }
        }

        public void Save()
        {
            if (string.IsNullOrEmpty(_filename))
                return;

            Business.DeploymentHelper.ClearReadOnly(_filename);

            // Written as an empty UsingGlobalConfig element every time, whatever was in the file.
            XElement dataProviderConfiguration = new XElement("UsingGlobalConfig");

            XElement settingsElement = new XElement("SymbolList",
                new XElement("JalveVelSymbolListVersion", "2.0"),
                new XElement("Title", Title),
                new XElement("Description", Description),
                new XElement("AllowDataUpdates", AllowDataUpdates),
                new XElement("DataProvider", PriceDataProviderGlobalName),
                new XElement("DataProviderConfig", dataProviderConfiguration),
                new XElement("UseAllHistory", UseAllHistory),
                new XElement("UseMostRecentYears", UseMostRecentYears),
                new XElement("MostRecentYears", MostRecentYears),
                new XElement("CustomFrom", From),
                new XElement("CustomTo", To)
            );

            // This step is outside the try below, so a failure to create the directory reaches the
            // caller instead of being logged.
            if (!Directory.Exists(PathResolver.UserSymbolListsConfigDir))
            {
                Directory.CreateDirectory(PathResolver.UserSymbolListsConfigDir);
            }

            try
            {
                // The DateTime values are written in the XML date form that the DateTime? casts in
                // initMetadataFromXml read back.
                settingsElement.Save(_filename);
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Error during symbol list XML save: {_filename}");
            }
        }

        public void Delete()
        {
            Log.Debug($"Deleting Metadata file: {Path.GetFileName(_filename)}");
            FileHelpers.DeleteFile(_filename);
        }
    }
}
