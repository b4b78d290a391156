/*
 * Builds data managers for scripts from a source ID and an options dictionary, and maps data
 * provider names to the data managers of their providers. One shared instance keeps a list of
 * workbook proxies matched by filename, ignoring case, so repeated requests for the same workbook
 * or splits file reuse one proxy until ClearCache empties the list. Workbook requests yield a
 * lookup, stock-picks or series manager, chosen by the lookup column options and by whether the
 * chosen worksheet has symbol and date column ranges. Active-workbook requests need WorkbookView
 * to be set beforehand to a view that is not disposed.
 */
using JalveVel.Edge.DataProviders;
using JalveVel.Reports;
using SpreadsheetGear.Charts;
using System;
using System.Collections.Generic;
using System.Reflection.PortableExecutable;
using System.Runtime.ConstrainedExecution;

namespace JalveVel.Edge.Scripting.DataProvider {
    public class DataManagerFactory {
        /// <summary>
        /// Created eagerly, and the constructor is private, so Instance is the only way to reach
        /// the proxy cache and the WorkbookView.
        /// </summary>
        private static readonly DataManagerFactory singleton = new DataManagerFactory();
        /// <summary>
        /// Keys read from the options dictionary on the workbook path; FILENAME is read without a
        /// presence check, while the others are optional.
        /// </summary>
        const String optionNameFilename = "FILENAME";
        const String optionNameSheetName = "SHEETNAME";
        const String optionNameSplitsFilename = "SPLITSFILENAME";
        const string optionNameLookupCol = "LOOKUPCOL";
        const string optionNameLookupResultCol = "LOOKUPRESULTCOL";
        const string optionNameLookupName = "LOOKUPNAME";
        const string optionNameSymbolColOverride = "SYMBOLCOLOVERRIDE";
        const string optionNameSymbolOverride = "SYMBOLOVERRIDE";

        private SpreadsheetGear.Windows.Forms.WorkbookView workbookView;

        /// <summary>
        /// Grows by one entry for each new filename requested and is only emptied by ClearCache.
        /// </summary>
        private List<ERWorkbookProxy> workbookProxies = new List<ERWorkbookProxy>();

        private DataManagerFactory() {
        }

        public static DataManagerFactory Instance {
            get {
                return singleton;
            }
        }

        /// <summary>
        /// The source ID is upper-cased, so "Workbook" and "WORKBOOK" both match; any other ID
        /// leaves the result null.
        /// </summary>
        internal DataManagerBase GetDataManager(String sourceID,
            Dictionary<String, Object> options) {
            DataManagerBase result = null;

            switch (sourceID.ToUpper()) {
                case "WORKBOOK":
                    result = getERWorkbookDataManager(options);
                    break;
                case "ACTIVEWORKBOOK":
                    result = getActiveWorkbookDataManager(options);
                    break;
            }

            return result;
        }

        /// <summary>
        /// A missing FILENAME key makes the indexer throw, and a value that is not a string becomes
        /// a null filename.
        /// </summary>
        private ERWorkbookDataManager getERWorkbookDataManager(Dictionary<String, Object> options) {
            /// Are we already tracking the requested EW file?
            var filename = options[optionNameFilename] as string;

            /// Construct a proxy and add that to the global workbook proxy list
            ERWorkbookProxy proxy = this.getCachedERWorkbookProxy(filename);
            // The new proxy is cached before any later check, so it stays shared even if this call
            // goes on to return null.
            if (proxy == null) {
                proxy = new ERWorkbookProxy();
                proxy.Filename = filename;
                workbookProxies.Add(proxy);
            }

            // Create WorkbookProxy for the Splits file (if it exists)
            ERWorkbookProxy splitsProxy = null;
            // A splits proxy exists only when the option is present, non-empty and names a file
            // that exists on disk; otherwise the series manager gets null.
            if (options.ContainsKey(optionNameSplitsFilename)) {
                var splitsFilename = options[optionNameSplitsFilename] as string;
                if (!String.IsNullOrEmpty(splitsFilename)) {
                    if (System.IO.File.Exists(splitsFilename)) {
                        splitsProxy = this.getCachedERWorkbookProxy(splitsFilename);
                        if (splitsProxy == null) {
                            splitsProxy = new ERWorkbookProxy();
                            splitsProxy.Filename = splitsFilename;
                            workbookProxies.Add(splitsProxy);
                        }
                    }
                }
            }

            /// Lookup Data Managers
            int? lookupCol = null;
            if( options.ContainsKey( DataManagerFactory.optionNameLookupCol ) ) {
                // The "as int?" cast gives null for any value that is not a boxed int, such as a
                // string "3", which sends the call down the non-lookup branch.
                lookupCol = options[optionNameLookupCol] as int?;
            }

            int? lookupResultCol = null;
            if (options.ContainsKey(DataManagerFactory.optionNameLookupResultCol)) {
                lookupResultCol = options[optionNameLookupResultCol] as int?;
            }

            ERWorkbookDataManager result = null;
            // Both columns must be set: with LOOKUPCOL=2 alone the lookup manager is skipped and a
            // stock-picks or series manager is built instead.
            if ((lookupCol != null) && (lookupResultCol != null)) {
                String lookupName = null;
                if( options.ContainsKey( DataManagerFactory.optionNameLookupName ) ) {
                    lookupName = options[optionNameLookupName] as string;
                }

                result = new ERWorkbookLookupDataManager(proxy) {
                    LookupCol = (int)lookupCol,
                    LookupResultCol = (int)lookupResultCol,
                    LookupName = lookupName
                };
            } else {
                int? symbolColOverride = null;
                if (options.ContainsKey(DataManagerFactory.optionNameSymbolColOverride)) {
                    symbolColOverride = options[optionNameSymbolColOverride] as int?;
                }

                string symbolOverride = null;
                if (options.ContainsKey(DataManagerFactory.optionNameSymbolOverride)) {
                    symbolOverride = options[optionNameSymbolOverride] as string;
                }

                // Only this branch loads the workbook through the proxy; if no workbook is
                // available the whole call returns null instead of a manager.
                SpreadsheetGear.IWorkbook workbook = proxy.Subject;
                if (workbook == null) {
                    return null;
                }

                // The first worksheet is the default; a SHEETNAME option picks the sheet by name
                // instead.
                SpreadsheetGear.IWorksheet worksheet = workbook.Worksheets[0];
                if (options.ContainsKey(optionNameSheetName)) {
                    var sheetName = options[optionNameSheetName] as String;
                    worksheet = proxy.Subject.Worksheets[sheetName];
                }

                var symbolColRange = ExcelReportsHelper.GetWorksheetSymbolColRange(worksheet);
                var dateColRange = ExcelReportsHelper.GetWorksheetDateColRange(worksheet);

                // A sheet with both symbol and date columns is treated as stock picks and ignores
                // the splits proxy; any other sheet becomes a series that receives it.
                if ((symbolColRange != null) && (dateColRange != null)) {
                    result = new ERWorkbookStockPicksDataManager(proxy) {
                        symbolColOverride = symbolColOverride,
                        symbolOverride = symbolOverride
                    };
                } else {
                    result = new ERWorkbookSeriesDataManager(proxy, splitsProxy) {
                        symbolColOverride = symbolColOverride,
                        symbolOverride = symbolOverride
                    };
                }
            }

            // Applied to whichever manager was built; SheetName stays null when no SHEETNAME
            // option was given.
            result.Filename = proxy.Filename;

            String sheetNameToUse = null;
            if (options.ContainsKey(DataManagerFactory.optionNameSheetName)) {
                sheetNameToUse = options[optionNameSheetName] as string;
            }
            result.SheetName = sheetNameToUse;

            return result;
        }

        /// <summary>
        /// Linear scan that returns the first proxy whose filename matches ignoring case, or null
        /// when none does.
        /// </summary>
        ERWorkbookProxy getCachedERWorkbookProxy(string filename) {
            ERWorkbookProxy result = null;

            foreach (ERWorkbookProxy proxy in this.workbookProxies) {
                if (String.Compare(proxy.Filename, filename, true) == 0) {
                    result = proxy;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// After clearing, later requests build fresh proxies even for filenames seen before.
        /// </summary>
        public void ClearCache() {
            this.workbookProxies.Clear();
        }

        public SpreadsheetGear.Windows.Forms.WorkbookView WorkbookView {
            get {
                return workbookView;
            }
            set {
                this.workbookView = value;
            }
        }

        /// <summary>
        /// Returns null when no view has been set or the view is disposed; the options pass through
        /// unchanged.
        /// </summary>
        private ERActiveWorkbookDataManager getActiveWorkbookDataManager(Dictionary<String, Object> options) {
            ERActiveWorkbookDataManager result = null;
            if ((this.workbookView != null) && (!this.workbookView.IsDisposed)) {
                result = new ERActiveWorkbookDataManager(this.workbookView, options);
            }
            return result;
        }

        /// <summary>
        /// Looks for an existing DataManager built for the given data provider, and returns that.
        /// </summary>
        internal DataManagerBase GetDataManagerForDataProvider(PriceDataProvider dataProvider) {
            return this.GetDataManagerForDataProviderName(dataProvider.Name);
        }

        /// <summary>
        /// Matches case-insensitively against known aliases, e.g. "ndl" becomes "NDL" and maps to
        /// the global name "NASDAQ DATA LINK"; an empty or unknown name yields null.
        /// </summary>
        internal DataManagerBase GetDataManagerForDataProviderName(string dataProviderName) {
            if (String.IsNullOrEmpty(dataProviderName)) { 
                return null;
            }

            PriceDataProvider dataProvider = null;
            switch(dataProviderName.ToUpper() ) {
                case "JALVEVEL":
                    dataProvider = Providers.GetDataProviderByGlobalName("JalveVel");
                    break;
                case "NORGATE DATA":
                case "NORGATE":
                    dataProvider = Providers.GetDataProviderByGlobalName("Norgate Data");
                    break;
                case "ASCII FILES":
                case "ASCII":
                    dataProvider = Providers.GetDataProviderByGlobalName("ASCII Files");
                    break;
                case "HGSI":
                    dataProvider = Providers.GetDataProviderByGlobalName("HGSI");
                    break;
                case "NASDAQ DATA LINK":
                case "NASDAQ":
                case "NDL":
                    dataProvider = Providers.GetDataProviderByGlobalName("NASDAQ DATA LINK");
                    break;
                case "YAHOO":
                    dataProvider = Providers.GetDataProviderByGlobalName("YAHOO");
                    break;
                case "ALPACA":
                    dataProvider = Providers.GetDataProviderByGlobalName("Alpaca");
                    break;
                case "SCHWAB":
                    dataProvider = Providers.GetDataProviderByGlobalName("Schwab");
                    break;
                case "METASTOCK":
                    dataProvider = Providers.GetDataProviderByGlobalName("MetaStock");
                    break;
            }

            // A provider found here but not yet initialized is initialized on this request, before
            // its DataManager is read.
            if((dataProvider != null) && (!dataProvider.IsInitialized)) {
                dataProvider.Initialize();
            }

            if( dataProvider == null ) {
                return null;
            }

            return dataProvider.DataManager;
        }

        /// <summary>
        /// Returns null for a null manager or for any manager that is not a
        /// PriceDataProviderDataManager.
        /// </summary>
        internal String GetDataProviderNameForDataManager(DataManagerBase dataManager) {
            String result = null;

            var pdpDataManager = dataManager as PriceDataProviderDataManager;
            if (pdpDataManager != null) {
                result = pdpDataManager.PriceDataProviderName;
            }

            return result;
        }
    }

}
