/*
 * Computes the application's file and folder locations from three roots: a documents tree
 * (`<MyDocuments>\JalveVel`, or the JALVEVEL_USERDOCS value), a local application data tree
 * (`<LocalAppData>\JalveVel`, with most app state under its AppDataRoot subfolder), and the
 * running executable's folder. Each property rebuilds its path on every read by combining a parent
 * property with one of the private name fields at the bottom, so nothing is cached or created on
 * disk and results follow the environment variable as it is at that moment. Because properties
 * chain parent to child, renaming one name field moves every path beneath it. Two zip lookups
 * probe the executable folder first and fall back to the AppData copy, and ResolveFolderPath
 * expands {token}-prefixed virtual folders with the same properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace JalveVel.Core
{
    /// <summary>
    /// All shown members are static and there are no instance fields, so an instance of this class
    /// carries no state of its own.
    /// </summary>
    public class PathResolver
    {
        // ========================================================================
        // The root document folder. Every "user docs" path resolves through one
        // root: `Documents\JalveVel`. The `JALVEVEL_USERDOCS` environment
        // variable overrides it when set.
        // ========================================================================
        public static string UserDocumentsRoot
        {
            get
            {
                // The variable is read on every access rather than once at startup, so setting it
                // later in the process redirects every user-doc path read after that.
                string seam = System.Environment.GetEnvironmentVariable("JALVEVEL_USERDOCS");
                // IsNullOrEmpty rather than IsNullOrWhiteSpace: a value of only spaces counts as
                // set and is returned as the root. A relative value stays relative through every
                // Path.Combine below, so those paths are resolved against the current directory
                // when a caller opens them.
                if (!string.IsNullOrEmpty(seam))
                    return seam;

                // The override replaces the whole `Documents\JalveVel` root, not just `Documents`.
                // For example, JALVEVEL_USERDOCS=D:\Data gives D:\Data\Selectors, not
                // D:\Data\JalveVel\Selectors.
                return InstalledUserDocsRoot();
            }
        }

        /// <summary>
        /// The install root under MyDocuments.
        /// </summary>
        private static string InstalledUserDocsRoot()
        {
            // Example: with MyDocuments at `<MyDocuments>` this returns `<MyDocuments>\JalveVel`.
            // Nothing here checks that the folder exists.
            return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), dirNameUserDocRoot);
        }

        /// <summary>
        /// True when an environment flag is set. Centralizes the
        /// "1" / true / yes parse.
        /// </summary>
        private static bool IsEnvFlagSet(string name)
        {
            // Absent, empty or whitespace-only values count as off before any comparison is made.
            string v = System.Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrWhiteSpace(v)) return false;
            v = v.Trim();
            // After trimming, only "1", "true" or "yes" turn the flag on, with case ignored for
            // the two words: "  Yes " gives true, while "2", "on" or "y" give false.
            return v == "1"
                || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(v, "yes", StringComparison.OrdinalIgnoreCase);
        }

        public static string UserSelectorsDir
        {
            get
            {
                // With the default root this is `<MyDocuments>\JalveVel\Selectors`, and the
                // Series, Event and TempDebug folders and the compiler directives file all hang
                // off it.
                return Path.Combine(UserDocumentsRoot, dirNameSelectors);
            }
        }

        public static string UserSelectorsSeriesDir
        {
            get
            {
                return Path.Combine(UserSelectorsDir, dirNameSeries);
            }
        }

        internal static string UserCompilerDirectivesFilePath
        {
            get
            {
                // The directives file sits directly in the Selectors folder, beside the Series and
                // Event subfolders rather than inside either of them.
                return Path.Combine(UserSelectorsDir, filenameCompilerDirectives);
            }
        }

        public static string UserSelectorsEventDir
        {
            get
            {
                return Path.Combine(UserSelectorsDir, dirNameEvent);
            }
        }

        internal static string UserSelectorsTempDebugDir
        {
            get
            {
                // TempDebug is another direct child of Selectors, so it moves together with the
                // other selector folders when the root changes.
                return Path.Combine(UserSelectorsDir, dirNameTempDebug);
            }
        }
        
        internal static string UserCommonDir
        {
            get
            {
                // This Common folder is under the documents root; ApplicationUserCommonDir uses
                // the same folder name under the AppData User Starter Files folder instead.
                return Path.Combine(UserDocumentsRoot, dirNameCommon);
            }
        }

        public static string UserSnapshotsDir
        {
            get
            {
                // Documents-side snapshots folder. The same name field also names a folder under
                // the AppData Temp folder and one beside the executable.
                return Path.Combine(UserDocumentsRoot, dirNameSnapshots);
            }
        }

        public static string UserAllUsaSnapshotFilename
        {
            get
            {
                // Example: `<root>\Snapshots\[all-usa].txt.erd`; the brackets are ordinary
                // characters in the file name.
                return Path.Combine(UserSnapshotsDir, filenameMasterUserUsaEod);
            }
        }

        public static string UserCBOEWeeklysSnapshotFilename
        {
            get
            {
                return Path.Combine(UserSnapshotsDir, filenameCBOEWeeklysSnapshot);
            }
        }

        internal static string UserSnapshotsArchiveDir
        {
            get
            {
                // The archive is the `Prev` subfolder of the documents snapshots folder, e.g.
                // `<root>\Snapshots\Prev`.
                return Path.Combine(UserSnapshotsDir, dirNameArchive);
            }
        }

        public static string UserPriceHistoryDir
        {
            get
            {
                return Path.Combine(UserDocumentsRoot, dirNamePriceHistory);
            }
        }

        public static string UserChartScriptsDir
        {
            get
            {
                // Parent of the script XML files, the provenance file, the Resources folder and
                // the compiled-output folders used below.
                return Path.Combine(UserDocumentsRoot, dirNameChartScripts);
            }
        }

        internal static string MyScriptsXml
        {
            get
            {
                // The source XML sits directly in Chart Scripts, while its compiled counterpart in
                // MyScriptsDll is one level deeper in the compiled folder.
                return Path.Combine(UserChartScriptsDir, filenameMyScriptsXml);
            }
        }

        internal static string MyScriptsDll
        {
            get
            {
                // Gives `<root>\Chart Scripts\CompiledEngine\MyScripts_xml.dll`. Because only the
                // DLL paths go through ChartScriptCompiledDir, changing that folder moves the
                // compiled files and leaves the XML sources in place.
                return Path.Combine(ChartScriptCompiledDir, filenameMyScriptsDll);
            }
        }

        internal static string ImportedScriptsXml
        {
            get
            {
                return Path.Combine(UserChartScriptsDir, filenameImportedScriptsXml);
            }
        }

        internal static string ImportedScriptsDll
        {
            get
            {
                // Same split as the MyScripts pair: ImportedScripts.xml lives in Chart Scripts and
                // its DLL in the compiled folder.
                return Path.Combine(ChartScriptCompiledDir, filenameImportedScriptsDll);
            }
        }

        internal static string ImportedScriptsProvenanceJson
        {
            get
            {
                // The provenance JSON is kept beside ImportedScripts.xml in Chart Scripts, not
                // with the compiled DLL.
                return Path.Combine(UserChartScriptsDir, filenameImportedScriptsProvenance);
            }
        }

        /// <summary>The compiled-script folders of earlier versions.</summary>
        internal static IEnumerable<string> LegacyChartScriptCompiledDirs
        {
            get
            {
                // A lazy iterator: UserChartScriptsDir is read again each time the sequence is
                // enumerated, and each name is combined without checking whether that folder
                // exists, so callers get candidate paths only.
                foreach (string legacy in dirNamesChartScriptCompiledLegacy)
                    yield return Path.Combine(UserChartScriptsDir, legacy);
            }
        }

        internal static string ChartScriptCompiledDir
        {        
            get
            {
                // The current compiled folder, `<root>\Chart Scripts\CompiledEngine`.
                return Path.Combine(UserChartScriptsDir, dirNameChartScriptCompiled);
            }
        }

        internal static string UserChartScriptsResourcesDir
        {
            get
            {
                return Path.Combine(UserChartScriptsDir, dirNameChartScriptsResources);
            }
        }

        internal static string UserConfigurationRootDir
        {
            get
            {
                // `<root>\Configuration` on the documents side. ApplicationConfigurationRoot uses
                // the same folder name under AppDataRoot, so the two trees have parallel names but
                // separate locations.
                return Path.Combine(UserDocumentsRoot, dirNameConfiguration);
            }
        }

        public static string UserChartLayoutsConfigDir
        {
            get
            {
                return Path.Combine(UserConfigurationRootDir, dirNameChartLayouts);
            }
        }

        public static string UserSymbolListsConfigDir
        {
            get
            {
                // `<root>\Configuration\Symbol Lists`, a different folder from UserSymbolListsDir,
                // which sits directly under the documents root.
                return Path.Combine(UserConfigurationRootDir, dirNameSymbolLists);
            }
        }

        public static string UserTagFilesConfigDir
        {
            get
            {
                // ResolveFolderPath expands the {Tag Files} token to this folder.
                return Path.Combine(UserConfigurationRootDir, dirNameTagFiles);
            }
        }

        public static string SystemTagFilesDir
        {
            get
            {
                // The System subfolder of Tag Files holds the seasonal lookup workbook below.
                return Path.Combine(UserTagFilesConfigDir, dirNameSystem);
            }
        }
        
        public static string SystemTagLookupSeasonalFilename
        {
            get
            {
                return Path.Combine(SystemTagFilesDir, filenameTagLookupSeasonal);
            }
        }

        public static string UserTradeSimulationsConfigDir
        {
            get
            {
                // ResolveFolderPath expands the {Trade Simulations} token to this folder.
                return Path.Combine(UserConfigurationRootDir, dirNameTradeSimulations);
            }
        }

        public static string SystemTradeSimulationsConfigDir
        {
            get
            {
                return Path.Combine(UserTradeSimulationsConfigDir, dirNameSystem);
            }
        }

        internal static string SystemTradeSimulationBatchConfigTemplate
        {
            get
            {
                // This file lives in Trade Simulations\System, not in the Excel templates System
                // folder that SystemTemplateTradeSimulationBatch points into.
                return Path.Combine(SystemTradeSimulationsConfigDir, filenameTemplateTradeSimulationBatchConfig);
            }
        }

        internal static string UserCategoryConfigXmlFilename
        {
            get
            {
                // TemplateCategoryConfig.xml sits directly in the documents Configuration folder,
                // while the system category templates XML sits under Templates\System.
                return Path.Combine(UserConfigurationRootDir, filenameUserCategoryTemplatesConfigXml);
            }
        }

        internal static string UserDocsWarehouseIndexesConfigurationXml
        {
            get
            {
                // Built from the same folder and file name as
                // UserConfigHGSIWarehouseIndexesConfigurationXml, so the two properties return
                // identical strings.
                return Path.Combine(UserConfigurationRootDir, filenameHGSIWarehouseIndexesConfigXml);
            }
        }

        internal static string UserDocsHGSIDir
        {
            get
            {
                // HGSI is a direct child of the documents root, not of Configuration, so the
                // warehouse archive below sits outside the configuration tree.
                return Path.Combine(UserDocumentsRoot, dirNameHGSI);
            }
        }

        internal static string UserDocsHGSIWarehouseArchiveDir
        {
            get
            {
                // Example: `<root>\HGSI\Warehouse Archive`.
                return Path.Combine(UserDocsHGSIDir, dirNameWarehouseArchive);
            }
        }

        internal static string UserConfigHGSIWarehouseIndexesConfigurationXml
        {
            get
            {
                return Path.Combine(UserConfigurationRootDir, filenameHGSIWarehouseIndexesConfigXml);
            }
        }

        internal static string UserConfigGroupHistoryAnalysisConfigurationXml
        {
            get
            {
                return Path.Combine(UserConfigurationRootDir, filenameGroupHistoryAnalysisConfigXml);
            }
        }

        internal static string UserConfigExportToCSVConfigurationXml
        {
            get
            {
                return Path.Combine(UserConfigurationRootDir, filenameExportToCSVConfigXml);
            }
        }

        internal static string SystemCategoryTemplatesXmlFilename
        {
            get
            {
                // Resolves into the Excel templates System folder,
                // `<root>\Templates\System\SystemCategoryTemplates.xml`, rather than into
                // Configuration.
                return Path.Combine(SystemExcelTemplatesDir, filenameSystemCategoryTemplatesXml);
            }
        }

        internal static string MyLayoutsXml
        {
            get
            {
                // The user's layout and arrangement files sit in the documents Configuration\Chart
                // Layouts folder; their system counterparts are read from the AppData
                // configuration root.
                return Path.Combine(UserChartLayoutsConfigDir, filenameMyLayoutsXml);
            }
        }

        internal static string MyChartArrangementsXml
        {
            get
            {
                return Path.Combine(UserChartLayoutsConfigDir, filenameMyChartArrangementsXml);
            }
        }

        public static string UserSymbolListsDir
        {
            get
            {
                // `<root>\Symbol Lists`, parent of the exclusion lists and of the two provider
                // folders, each split into Synchronized and Custom.
                return Path.Combine(UserDocumentsRoot, dirNameSymbolLists);
            }
        }

        public static string UserGlobalExclusionListsDir
        {
            get
            {
                return Path.Combine(UserSymbolListsDir, dirNameExclusionLists);
            }
        }
        
        internal static string UserSymbolListsQPDir
        {
            get
            {
                // QP folder; its Synchronized and Custom children are built below from shared name
                // fields.
                return Path.Combine(UserSymbolListsDir, dirNameQP);
            }
        }

        internal static string UserSymbolListsQPSyncDir
        {
            get
            {
                return Path.Combine(UserSymbolListsQPDir, dirNameSynchronized);
            }
        }

        internal static string UserSymbolListsQPCustomDir
        {
            get
            {
                return Path.Combine(UserSymbolListsQPDir, dirNameCustom);
            }
        }

        internal static string UserSymbolListsYahooDir
        {
            get
            {
                // This provider folder's name keeps its trailing exclamation mark on disk.
                return Path.Combine(UserSymbolListsDir, dirNameYahoo);
            }
        }

        internal static string UserSymbolListsYahooSyncDir
        {
            get
            {
                return Path.Combine(UserSymbolListsYahooDir, dirNameSynchronized);
            }
        }

        internal static string UserSymbolListsYahooCustomDir
        {
            get
            {
                return Path.Combine(UserSymbolListsYahooDir, dirNameCustom);
            }
        }

        internal static string ExcelTemplatesDir
        {
            get
            {
                // `<root>\Templates`, built from dirNameExcelTemplates rather than
                // dirNameTemplates.
                return Path.Combine(UserDocumentsRoot, dirNameExcelTemplates);
            }
        }

        internal static string SystemExcelTemplatesDir
        {
            get
            {
                // `<root>\Templates\System`, the folder that holds the category workbooks, the
                // System* analysis templates below and SystemCategoryTemplates.xml.
                return Path.Combine(ExcelTemplatesDir, dirNameSystem);
            }
        }

        internal static string SystemCategoryMyTemplatesFilename
        {
            get
            {
                return Path.Combine(SystemExcelTemplatesDir, filenameCategoryMyTemplates);
            }
        }

        internal static string SystemCategoryWhatsNewFilename
        {
            get
            {
                return Path.Combine(SystemExcelTemplatesDir, filenameCategoryWhatsNewTemplate);
            }
        }

        internal static string SystemCategoryFavoritesFilename
        {
            get
            {
                return Path.Combine(SystemExcelTemplatesDir, filenameCategoryFavoritesTemplate);
            }
        }

        internal static string SystemTemplateMonteCarlo
        {
            get
            {
                return Path.Combine(SystemExcelTemplatesDir, filenameTemplateMonteCarlo);
            }
        }

        internal static string SystemTemplateMultiFactorAnalysis
        {
            get
            {
                return Path.Combine(SystemExcelTemplatesDir, filenameTemplateMultiFactorAnalysis);
            }
        }

        internal static string SystemTemplateTradeListTagging
        {
            get
            {
                return Path.Combine(SystemExcelTemplatesDir, filenameTemplateTradeListTagging);
            }
        }

        internal static string SystemTemplateTradeSimulationBatch
        {
            get
            {
                // TradeSimulationBatchRunTemplate.xlsx here is a different file from the one
                // SystemTradeSimulationBatchConfigTemplate finds in Trade Simulations\System.
                return Path.Combine(SystemExcelTemplatesDir, filenameTemplateTradeSimulationBatch);
            }
        }

        internal static string SystemTemplateMonteCarloBatch
        {
            get
            {
                return Path.Combine(SystemExcelTemplatesDir, filenameTemplateMonteCarloBatch);
            }
        }

        internal static string SystemTemplateOptionsPBD
        {
            get
            {
                return Path.Combine(SystemExcelTemplatesDir, filenameOptionsPBDSystemTemplate);
            }
        }

        internal static string SystemTemplateStarterLastBar
        {
            get
            {
                return Path.Combine(SystemExcelTemplatesDir, filenameStarterLastBarTemplate);
            }
        }

        internal static string UserReportsDir
        {
            get
            {
                // ResolveFolderPath expands the {Reports} token to this folder.
                return Path.Combine(UserDocumentsRoot, dirNameReports);
            }
        }

        internal static string UserWatchListsDir
        {
            get
            {
                return Path.Combine(UserDocumentsRoot, dirNameWatchLists);
            }
        }

        internal static string UserWatchListsFavoritesFilename
        {
            get
            {
                // The favorites workbook sits directly in Watch Lists, e.g. `<root>\Watch
                // Lists\FavoritesWatchList.xlsx`.
                return Path.Combine(UserWatchListsDir, filenameWatchListFavorites);
            }
        }

        public static string UserLogDir
        {
            get
            {
                return Path.Combine(UserDocumentsRoot, dirNameLogs);
            }
        }

        internal static string UserLogFilePath
        {
            get
            {
                // Example: `<root>\Logs\JalveVel_.log`.
                return Path.Combine(UserLogDir, filenameLogFile);
            }
        }

        /// <summary>
        /// Local AppData root under which all app config lives
        /// </summary>
        internal static string AppDataRoot
        {
            get
            {
                // Gives `<LocalAppData>\JalveVel\AppDataRoot`, because the subfolder itself is
                // named "AppDataRoot". JALVEVEL_USERDOCS has no effect on anything built from
                // here.
                return Path.Combine(LocalAppDataRoot, dirNameAppData);
            }
        }

        internal static string ApplicationVersionDir
        {
            get
            {
                // Versions is a direct child of AppDataRoot.
                return Path.Combine(AppDataRoot, dirNameVersions);
            }
        }

        internal static string UserSettingsDir
        {
            get
            {
                // "Settings" is written inline, so renaming dirNameConfiguration also moves this
                // folder. This gives <LocalAppData>\JalveVel\AppDataRoot\Configuration\Settings.
                return Path.Combine(AppDataRoot, dirNameConfiguration, "Settings");
            }
        }

        internal static string ApplicationStateDir
        {
            get
            {
                // `<LocalAppData>\JalveVel\AppDataRoot\State`, parent of the code info file, the
                // session cache and every dock, grid and dialog layout file below.
                return Path.Combine(AppDataRoot, dirNameState);
            }
        }

        internal static string CodeInfoFilePath
        {
            get
            {
                return Path.Combine(ApplicationStateDir, filenameUserCodeInfo);
            }
        }

        /// <summary>The session cache JSON file.</summary>
        internal static string SessionCacheFilename
        {
            get
            {
                // Unlike its neighbours, this file name is written inline rather than held in a
                // name field.
                return Path.Combine(ApplicationStateDir, "SessionCache.json");
            }
        }

        internal static string AppTemplatesDockLayoutXmlFilename
        {
            get
            {
                // Every layout property from here through AppMultiChartDialogSaveStateXmlFilename
                // returns a fixed file name in State, so they all move together if the State
                // folder changes.
                return Path.Combine(ApplicationStateDir, filenameAppTemplatesDockLayoutXml);
            }
        }

        internal static string AppReportsViewerUserControlDockLayoutXmlFilename
        {
            get
            {
                return Path.Combine(ApplicationStateDir, filenameAppReportsDockLayoutXml);
            }
        }

        internal static string AppReportsViewerFormDockLayoutXmlFilename
        {
            get
            {
                return Path.Combine(ApplicationStateDir, filenameAppReportsViewerFormDockLayoutXml);
            }
        }

        internal static string AppSecurityChartDockLayoutXmlFilename
        {
            get
            {
                return Path.Combine(ApplicationStateDir, filenameAppSecurityChartDockLayoutXml);
            }
        }

        internal static string AppEdgeClubActiveSymbolsLayoutXmlFilename
        {
            get
            {
                return Path.Combine(ApplicationStateDir, filenameAppEdgeActiveSymbolsLayoutXml);
            }
        }

       internal static string AppEntriesAndExitsDockLayoutXmlFilename
        {
            get
            {
                return Path.Combine(ApplicationStateDir, filenameAppEntriesAndExitsDockLayoutXml);
            }
        }

        internal static string AppTradeSimulationDockLayoutXmlFilename
        {
            get
            {
                return Path.Combine(ApplicationStateDir, filenameAppTradeSimulationDockLayoutXml);
            }
        }

        internal static string AppScriptLibraryGridLayoutXmlFilename
        {
            get
            {
                return Path.Combine(ApplicationStateDir, filenameAppScriptLibraryGridLayoutXml);
            }
        }

        internal static string AppMultiChartDialogSaveStateXmlFilename
        {
            get
            {
                return Path.Combine(ApplicationStateDir, filenameAppMultiChartDialogSaveStateXml);
            }
        }

        internal static string ApplicationCacheDir
        {
            get
            {
                // Cache sits beside State and Temp under AppDataRoot.
                return Path.Combine(AppDataRoot, dirNameCache);
            }
        }

        internal static string ApplicationQPUnavailableSymbolsFilename
        {
            get
            {
                return Path.Combine(ApplicationCacheDir, filenameQPUnavailableSymbolsCache);
            }
        }

        internal static string ApplicationConfigurationRoot
        {
            get
            {
                // `<LocalAppData>\JalveVel\AppDataRoot\Configuration`; UserSettingsDir builds its
                // Settings folder inside this same folder.
                return Path.Combine(AppDataRoot, dirNameConfiguration);
            }
        }

        internal static string AppDataConfigurationSymbolListsDir
        {
            get
            {
                // Returns the same string as ApplicationSymbolListsDir, both resolving to
                // Configuration\Symbol Lists under AppDataRoot.
                return Path.Combine(ApplicationConfigurationRoot, dirNameSymbolLists);
            }
        }

        internal static string ApplicationChartLayoutsXmlFilename
        {
            get
            {
                // The system chart layouts and arrangements files sit directly in the AppData
                // configuration root, not in its Chart Layouts subfolder.
                return Path.Combine(ApplicationConfigurationRoot, filenameSystemLayoutsXml);
            }
        }

        internal static string ApplicationChartArrangementsXmlFilename
        {
            get
            {
                return Path.Combine(ApplicationConfigurationRoot, filenameSystemChartArrangementsXml);
            }
        }

        internal static string ApplicationConfigurationSystemDir
        {
            get
            {
                return Path.Combine(ApplicationConfigurationRoot, dirNameSystem);
            }
        }

        internal static string ApplicationConfigurationChartLayoutsDir
        {
            get
            {
                return Path.Combine(ApplicationConfigurationRoot, dirNameChartLayouts);
            }
        }

        internal static string ApplicationTemplatesDir
        {
            get
            {
                // Same folder text as the documents-side Excel templates folder, but here it
                // resolves to AppDataRoot\Configuration\Templates.
                return Path.Combine(ApplicationConfigurationRoot, dirNameTemplates);
            }
        }

        internal static string ApplicationTemplateTradeSummary
        {
            get
            {
                return Path.Combine(ApplicationTemplatesDir, filenameTemplateTradeSummary);
            }
        }

        internal static string ApplicationTemplateTradeSummaryNoDailyEquity
        {
            get
            {
                return Path.Combine(ApplicationTemplatesDir, filenameTemplateTradeSummaryNoDailyEquity);
            }
        }

        internal static string ApplicationTemplateIndex
        {
            get
            {
                return Path.Combine(ApplicationTemplatesDir, filenameTemplateIndex);
            }
        }

        internal static string ApplicationTemplateDataSeries
        {
            get
            {
                return Path.Combine(ApplicationTemplatesDir, filenameTemplateDataSeries);
            }
        }

        internal static string ApplicationTemplateSecurityDataSeries
        {
            get
            {
                return Path.Combine(ApplicationTemplatesDir, filenameSecurityTemplateDataSeries);
            }
        }

        internal static string ApplicationTemplateEntriesExitsGridView
        {
            get
            {
                return Path.Combine(ApplicationTemplatesDir, filenameEntriesExitsGridView);
            }
        }

        internal static string ApplicationTemplateEntriesExitsListView
        {
            get
            {
                return Path.Combine(ApplicationTemplatesDir, filenameEntriesExitsListView);
            }
        }

        internal static string ApplicationTemplatePriceHistory
        {
            get
            {
                return Path.Combine(ApplicationTemplatesDir, filenameTemplatePriceHistory);
            }
        }

        internal static string ApplicationTemplateWarehouse
        {
            get
            {
                return Path.Combine(ApplicationTemplatesDir, filenameTemplateWarehouse);
            }
        }

        internal static string ApplicationTemplateFavorites
        {
            get
            {
                // Despite the property name, this points at WatchListTemplate.xlsx in the AppData
                // templates folder.
                return Path.Combine(ApplicationTemplatesDir, filenameTemplateWatchList);
            }
        }

        internal static string ApplicationReportViewInformation
        {
            get
            {
                // The only non-workbook file in this templates folder: a rich text document.
                return Path.Combine(ApplicationTemplatesDir, filenameReportViewInformation);
            }
        }

        internal static string ApplicationConfigurationUserDir
        {
            get
            {
                // `AppDataRoot\Configuration\User Starter Files`, whose Common subfolder mirrors
                // the documents-side Common folder by name.
                return Path.Combine(ApplicationConfigurationRoot, dirNameUserStarterFiles);
            }
        }

        internal static string ApplicationUserCommonDir
        {
            get
            {
                return Path.Combine(ApplicationConfigurationUserDir, dirNameCommon);
            }
        }

        internal static string ApplicationSymbolListsDir
        {
            get
            {
                return Path.Combine(ApplicationConfigurationRoot, dirNameSymbolLists);
            }
        }

        internal static string ApplicationZippedDeploymentsDir
        {
            get
            {
                // `AppDataRoot\Configuration\ZippedDeployments`, parent of the TemplateSets folder
                // and of every deployment zip below.
                return Path.Combine(ApplicationConfigurationRoot, dirNameZippedDeployments);
            }
        }

        internal static string ApplicationZippedTemplateSetsDir
        {
            get
            {
                return Path.Combine(ApplicationZippedDeploymentsDir, dirNameTemplateSets);
            }
        }

        internal static string ApplicationZippedQPSymbolListsFilename
        {
            get
            {
                // This zip and the others built with a plain Path.Combine are always taken from
                // AppData; only the AppData and UserDocs zips check the executable folder first.
                return Path.Combine(ApplicationZippedDeploymentsDir, filenameSymbolListQPSync);
            }
        }

        internal static string ApplicationZippedYahooSymbolListsFilename
        {
            get
            {
                return Path.Combine(ApplicationZippedDeploymentsDir, filenameSymbolListYahooSync);
            }
        }

        internal static string ApplicationZippedChartScriptsFilename
        {
            get
            {
                return Path.Combine(ApplicationZippedDeploymentsDir, filenameChartScriptsZip);
            }
        }

        internal static string ApplicationZippedChartLayoutsFilename
        {
            get
            {
                return Path.Combine(ApplicationZippedDeploymentsDir, filenameChartLayoutsZip);
            }
        }

        internal static string ApplicationZippedSelectorsFilename
        {
            get
            {
                return Path.Combine(ApplicationZippedDeploymentsDir, filenameSelectorsZip);
            }
        }

        internal static string ApplicationZippedSymbolListsFilename
        {
            get
            {
                return Path.Combine(ApplicationZippedDeploymentsDir, filenameSymbolListsZip);
            }
        }

        /// <summary>An optional zip next to the executable
        /// (Configuration\ZippedDeployments\&lt;name&gt;). When present it is used
        /// instead of the AppData copy. Null when absent.</summary>
        static string appDirZip(string filename)
        {
            // Application.StartupPath is the running executable's folder, so the candidate is
            // `<startup>\Configuration\ZippedDeployments\<filename>`, the same relative layout
            // used under AppDataRoot.
            string p = Path.Combine(System.Windows.Forms.Application.StartupPath, dirNameConfiguration,
                dirNameZippedDeployments, filename);
            // File.Exists is checked on every call, so adding or removing the zip beside the
            // executable changes the result at the next read. A path that cannot be checked also
            // reads as absent.
            return File.Exists(p) ? p : null;
        }

        internal static string ApplicationZippedAppDataFilename
        {
            get
            {
                // Example: with AppData.zip present beside the executable that path is returned;
                // otherwise the AppData ZippedDeployments path is returned whether or not a file
                // exists there, so this property never yields null.
                return appDirZip(filenameAppDataZip)
                    ?? Path.Combine(ApplicationZippedDeploymentsDir, filenameAppDataZip);
            }
        }

        internal static string ApplicationZippedUserDocsFilename
        {
            get
            {
                // Same fallback as ApplicationZippedAppDataFilename, applied to UserDocs.zip.
                return appDirZip(filenameUserDocsZip)
                    ?? Path.Combine(ApplicationZippedDeploymentsDir, filenameUserDocsZip);
            }
        }

        internal static string ApplicationZippedTemplatesFilename
        {
            get
            {
                return Path.Combine(ApplicationZippedDeploymentsDir, filenameTemplatesZip);
            }
        }

        internal static string ApplicationZippedUserTemplatesFilename
        {
            get
            {
                // The user templates archive is named "Excel Templates.zip", while the folder it
                // relates to by name on disk is just Templates.
                return Path.Combine(ApplicationZippedDeploymentsDir, filenameUserTemplatesZip);
            }
        }

        internal static string ApplicationTempData
        {
            get
            {
                // `AppDataRoot\Temp`, parent of the temp snapshots folder and of the download-data
                // scratch root.
                return Path.Combine(AppDataRoot, dirNameTemp);
            }
        }

        internal static string ApplicationTempSnapshots
        {
            get
            {
                // `AppDataRoot\Temp\Snapshots`, a different folder from AppDataTempSnapshotsDir,
                // which is `AppDataRoot\Snapshots Temp`.
                return Path.Combine(ApplicationTempData, dirNameSnapshots);
            }
        }

        /// <summary>
        /// Scratch directory for in-flight snapshot downloads.
        /// </summary>
        public static string AppDataTempSnapshotsDir
            => Path.GetFullPath(Path.Combine(AppDataRoot, "Snapshots Temp"));

        /// <summary>
        /// Scratch root for downloader working trees.
        /// </summary>
        public static string AppTempDataDownloadDataDir
            => Path.GetFullPath(Path.Combine(ApplicationTempData, dirNameDownloadData));

        /// <summary>
        /// The directory containing the running application's executable file.
        /// </summary>
        internal static string AppRoot => System.IO.Path.GetDirectoryName(Application.ExecutablePath);

        /// <summary>
        /// cs.xml is read from beside the executable, located through Application.ExecutablePath
        /// rather than the StartupPath used by appDirZip.
        /// </summary>
        internal static string CodeSnippetTemplateFilePath => Path.Combine(AppRoot, filenameCodeSnippetTemplate);

        /// <summary>
        /// The third folder named by dirNameSnapshots, this one beside the executable.
        /// </summary>
        internal static string ApplicationSnapshotsDir => Path.Combine(AppRoot, dirNameSnapshots);
        
        /// <summary>
        /// Parent of AppDataRoot and also of the storage files and Snapshots tree below, which sit
        /// beside AppDataRoot rather than inside it.
        /// </summary>
        internal static string LocalAppDataRoot
        {
            get
            {
                // This is "JalveVel" under LocalApplicationData. JALVEVEL_USERDOCS does not affect
                // it, so the override moves only the documents tree.
                return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "JalveVel");
            }
        }

        internal static string LocalAppSuretyStorageERPro13
        {
            get
            {
                // These storage files sit directly in LocalAppDataRoot, outside AppDataRoot, and
                // the three properties differ only in file name.
                return Path.Combine(LocalAppDataRoot, filenameSuretyStorageFileERPro13);
            }
        }

        internal static string LocalAppSuretyStorageERPro2020
        {
            get
            {
                return Path.Combine(LocalAppDataRoot, filenameSuretyStorageFileERPro2020);
            }
        }

        internal static string LocalAppLicenseStorageERPro2024
        {
            get
            {
                return Path.Combine(LocalAppDataRoot, filenameLicenseStorageFileERPro2024);
            }
        }

        /// <summary>
        /// Uses the literal "Snapshots", not dirNameSnapshots, so renaming that field leaves this
        /// folder where it is. GetFullPath returns an absolute, normalized path, unlike the
        /// Path.Combine-only properties.
        /// </summary>
        public static string LocalAppSnapshotsDir
            => Path.GetFullPath(Path.Combine(LocalAppDataRoot, "Snapshots"));

        /// <summary>
        /// `&lt;LocalAppData&gt;\JalveVel\Snapshots\Master`, holding the package folders and master
        /// files below.
        /// </summary>
        public static string LocalAppSnapshotsMasterDir
            => Path.GetFullPath(Path.Combine(LocalAppSnapshotsDir, "Master"));

        /// <summary>
        /// Each of pkg-a, pkg-b and pkg-ge gets a -base and a -partial folder, six siblings inside
        /// Master.
        /// </summary>
        public static string LocalAppSnapshotsMasterPkgABaseDir
            => Path.GetFullPath(Path.Combine(LocalAppSnapshotsMasterDir, "pkg-a-base"));

        public static string LocalAppSnapshotsMasterPkgAPartialDir
            => Path.GetFullPath(Path.Combine(LocalAppSnapshotsMasterDir, "pkg-a-partial"));

        public static string LocalAppSnapshotsMasterPkgBBaseDir
            => Path.GetFullPath(Path.Combine(LocalAppSnapshotsMasterDir, "pkg-b-base"));

        public static string LocalAppSnapshotsMasterPkgBPartialDir
            => Path.GetFullPath(Path.Combine(LocalAppSnapshotsMasterDir, "pkg-b-partial"));

        public static string LocalAppSnapshotsMasterPkgGEBaseDir
            => Path.GetFullPath(Path.Combine(LocalAppSnapshotsMasterDir, "pkg-ge-base"));

        public static string LocalAppSnapshotsMasterPkgGEPartialDir
            => Path.GetFullPath(Path.Combine(LocalAppSnapshotsMasterDir, "pkg-ge-partial"));

        /// <summary>
        /// The master USA end-of-day snapshot file.
        /// </summary>
        public static string LocalAppMasterUsaEodSnapshotFilename
            => Path.GetFullPath(Path.Combine(LocalAppSnapshotsMasterDir, filenameMasterUsaEod));

        /// <summary>
        /// The previous master USA end-of-day snapshot file.
        /// </summary>
        public static string LocalAppMasterUsaEodPrevSnapshotFilename
            => Path.GetFullPath(Path.Combine(LocalAppSnapshotsMasterDir, filenameMasterPrevUsaEod));

        /// <summary>
        /// Package snapshot files sit in Master beside their folders, e.g. `Master\pkg-a.txt.erd`
        /// next to `Master\pkg-a-base`.
        /// </summary>
        public static string LocalAppMasterPkgASnapshotFilename
            => Path.GetFullPath(Path.Combine(LocalAppSnapshotsMasterDir, filenameMasterPkgA));

        public static string LocalAppMasterPkgBSnapshotFilename
            => Path.GetFullPath(Path.Combine(LocalAppSnapshotsMasterDir, filenameMasterPkgB));

        public static string LocalAppMasterPkgGESnapshotFilename
            => Path.GetFullPath(Path.Combine(LocalAppSnapshotsMasterDir, filenameMasterPkgGE));

        // Resolve a virtual folder path starting with {Reports}, {Tag Files},
        // {Trade Simulations} or {AppDataRootLocal} to its real on-disk equivalent.
        public static string ResolveFolderPath(string folderPath)
        {
            // Each pattern is anchored with ^, so a token counts only at the very start, and case
            // is ignored: "{reports}\Weekly" becomes `<UserReportsDir>\Weekly`. No separator is
            // added, so "{Reports}X" gives `...\ReportsX`. A null argument makes Regex.Replace
            // throw ArgumentNullException.
            folderPath = Regex.Replace(folderPath, "^{Reports}", UserReportsDir, RegexOptions.Singleline | RegexOptions.IgnoreCase);
            // The replacements run one after another on the already rewritten string, so each
            // later pattern is tested against the output of the earlier ones.
            folderPath = Regex.Replace(folderPath, "^{Tag Files}", UserTagFilesConfigDir, RegexOptions.Singleline | RegexOptions.IgnoreCase);
            folderPath = Regex.Replace(folderPath, "^{Trade Simulations}", UserTradeSimulationsConfigDir, RegexOptions.Singleline | RegexOptions.IgnoreCase);
            folderPath = Regex.Replace(folderPath, "^{AppDataRootLocal}", LocalAppDataRoot, RegexOptions.Singleline | RegexOptions.IgnoreCase);

            // A string with no known leading token, such as "{Logs}\x" or a plain absolute path,
            // comes back unchanged.
            return folderPath;
        }

        /// <summary>
        /// Static readonly field initializers run before any property reads these fields, so their
        /// place after the properties does not matter. This name is used for three folders: under
        /// the documents root, under AppData Temp and beside the executable.
        /// </summary>
        private static readonly string dirNameSnapshots = "Snapshots";
        private static readonly string dirNameSelectors = "Selectors";
        private static readonly string dirNameCommon = "Common";
        private static readonly string dirNameCache = "Cache";
        private static readonly string dirNameSeries = "Series";
        private static readonly string dirNameEvent = "Event";
        /// <summary>
        /// Used for three distinct folders: `&lt;root&gt;\Symbol Lists`,
        /// `&lt;root&gt;\Configuration\Symbol Lists` and `AppDataRoot\Configuration\Symbol Lists`.
        /// </summary>
        private static readonly string dirNameSymbolLists = "Symbol Lists";
        private static readonly string dirNameTagFiles = "Tag Files";
        private static readonly string dirNameTradeSimulations = "Trade Simulations";
        private static readonly string dirNameExclusionLists = "Global Exclusion Lists";
        private static readonly string dirNameQP = "QP";
        private static readonly string dirNameYahoo = "Yahoo!";
        private static readonly string dirNameSynchronized = "Synchronized";
        private static readonly string dirNameCustom = "Custom";
        private static readonly string dirNameTemplates = "Templates";
        /// <summary>
        /// This is the same text as dirNameTemplates but under a different root. It gives
        /// Documents\JalveVel\Templates here and AppDataRoot\Configuration\Templates for
        /// ApplicationTemplatesDir.
        /// </summary>
        private static readonly string dirNameExcelTemplates = "Templates";
        private static readonly string dirNameReports = "Reports";
        /// <summary>
        /// Only InstalledUserDocsRoot uses this; the LocalAppDataRoot folder name is written as a
        /// separate literal.
        /// </summary>
        private static readonly string dirNameUserDocRoot = "JalveVel";
        /// <summary>
        /// Shared by four System folders: under Tag Files, Trade Simulations, the Excel templates
        /// folder and the AppData configuration root.
        /// </summary>
        private static readonly string dirNameSystem = "System";
        /// <summary>
        /// Renaming this moves the documents and AppData configuration folders, the Settings folder
        /// inside the latter, and the folder appDirZip probes beside the executable.
        /// </summary>
        private static readonly string dirNameConfiguration = "Configuration";
        private static readonly string dirNameUserStarterFiles = "User Starter Files";
        private static readonly string dirNameLogs = "Logs";
        private static readonly string dirNameState = "State";
        private static readonly string dirNameChartScripts = "Chart Scripts";
        private static readonly string dirNameChartScriptsResources = "Resources";
        private static readonly string dirNameChartScriptCompiled = "CompiledEngine";
        /// <summary>
        /// LegacyChartScriptCompiledDirs yields these in array order, and the current
        /// CompiledEngine name is not among them.
        /// </summary>
        private static readonly string[] dirNamesChartScriptCompiledLegacy = new string[] { "CompiledPro", "Compiled2024", "Compiled" };
        private static readonly string dirNameChartLayouts = "Chart Layouts";
        private static readonly string dirNameTempDebug = "TempDebug";
        /// <summary>
        /// The snapshots archive folder on disk is named Prev.
        /// </summary>
        private static readonly string dirNameArchive = "Prev";
        private static readonly string dirNameVersions = "Versions";
        private static readonly string dirNameAppData = "AppDataRoot";
        private static readonly string dirNameZippedDeployments = "ZippedDeployments";
        private static readonly string dirNameTemp = "Temp";
        private static readonly string dirNameTemplateSets = "TemplateSets";
        private static readonly string dirNameHGSI = "HGSI";
        private static readonly string dirNameWarehouseArchive = "Warehouse Archive";
        private static readonly string dirNamePriceHistory = "Price History";
        private static readonly string dirNameWatchLists = "Watch Lists";
        private static readonly string dirNameDownloadData = "DownloadData";
        private static readonly string filenameCodeSnippetTemplate = "cs.xml";
        private static readonly string filenameUserCodeInfo = "UserCodeInfo.xml";
        private static readonly string filenameLogFile = "JalveVel_.log";
        private static readonly string filenameQPUnavailableSymbolsCache = "QPUnavailableSymbolsCache.lst";
        private static readonly string filenameCompilerDirectives = "CompilerDirectives.txt";
        private static readonly string filenameSymbolListQPSync = "QPSymbolListsSynchronized.zip";
        private static readonly string filenameSymbolListYahooSync = "YahooSymbolListsSynchronized.zip";
        private static readonly string filenameChartLayoutsZip = "Chart Layouts.zip";
        private static readonly string filenameChartScriptsZip = "Chart Scripts.zip";
        private static readonly string filenameSelectorsZip = "Selectors.zip";
        private static readonly string filenameSymbolListsZip = "Symbol Lists.zip";
        private static readonly string filenameTemplatesZip = "Templates.zip";
        private static readonly string filenameUserTemplatesZip = "Excel Templates.zip";
        private static readonly string filenameAppDataZip = "AppData.zip";
        private static readonly string filenameUserDocsZip = "UserDocs.zip";
        private static readonly string filenameMyScriptsXml = "MyScripts.xml";
        private static readonly string filenameMyLayoutsXml = "MyLayouts.xml";
        private static readonly string filenameMyChartArrangementsXml = "MyChartArrangements.xml";
        private static readonly string filenameHGSIWarehouseIndexesConfigXml = "HGSIWarehouseIndexesConfig.xml";
        private static readonly string filenameGroupHistoryAnalysisConfigXml = "GroupHistoryAnalysisConfig.xml";
        private static readonly string filenameExportToCSVConfigXml = "ExportToCSVConfig.xml";
        private static readonly string filenameSystemCategoryTemplatesXml = "SystemCategoryTemplates.xml";
        private static readonly string filenameTagLookupSeasonal = "TagLookup_Seasonal.xlsx";
        private static readonly string filenameUserCategoryTemplatesConfigXml = "TemplateCategoryConfig.xml";
        /// <summary>
        /// Each layout name is a fixed file in State; changing a value makes the app look for a new
        /// file, so a layout saved under the old name is no longer read by these properties.
        /// </summary>
        private static readonly string filenameAppTemplatesDockLayoutXml = "docklayout_templates_v5.xml";
        private static readonly string filenameAppReportsDockLayoutXml = "docklayout_reports_usercontrol_v5.xml";
        private static readonly string filenameAppReportsViewerFormDockLayoutXml = "docklayout_reports_form_v5.xml";
        private static readonly string filenameAppSecurityChartDockLayoutXml = "docklayout_sc_v5.xml";
        private static readonly string filenameAppEdgeActiveSymbolsLayoutXml = "aslayout_ec_v5.xml";
        private static readonly string filenameAppEntriesAndExitsDockLayoutXml = "docklayout_ee_v5.xml";
        private static readonly string filenameAppTradeSimulationDockLayoutXml = "docklayout_ts_v5.xml";
        private static readonly string filenameAppMultiChartDialogSaveStateXml = "multichartlayout_v5.xml";
        private static readonly string filenameAppScriptLibraryGridLayoutXml = "gridlayout_scriptlibrary_v1.xml";
        private static readonly string filenameSystemLayoutsXml = "SystemChartLayouts.xml";
        private static readonly string filenameSystemChartArrangementsXml = "SystemChartArrangements.xml";
        /// <summary>
        /// A literal, not derived from filenameMyScriptsXml, so renaming the XML does not rename
        /// the compiled DLL.
        /// </summary>
        private static readonly string filenameMyScriptsDll = "MyScripts_xml.dll";
        private static readonly string filenameImportedScriptsXml = "ImportedScripts.xml";
        private static readonly string filenameImportedScriptsDll = "ImportedScripts_xml.dll";
        private static readonly string filenameImportedScriptsProvenance = "ImportedScripts.provenance.json";
        private static readonly string filenameCategoryMyTemplates = "CategoryMyTemplates.xlsx";
        private static readonly string filenameTemplateTradeSummary = "TradeSummaryTemplate2024.xlsx";
        private static readonly string filenameTemplateTradeSummaryNoDailyEquity = "TradeSummaryTemplateNDE2024.xlsx";
        private static readonly string filenameTemplateIndex = "IndexTemplate.xlsx";
        private static readonly string filenameTemplateDataSeries = "DataSeriesTemplate.xlsx";
        private static readonly string filenameSecurityTemplateDataSeries = "SecurityDataSeriesTemplate.xlsx";
        private static readonly string filenameEntriesExitsGridView = "EdgeEventsGridViewTemplate.xlsx";
        private static readonly string filenameEntriesExitsListView = "EdgeEventsListViewTemplate.xlsx";
        private static readonly string filenameTemplateWarehouse = "WarehouseTemplate.xlsx";
        private static readonly string filenameTemplatePriceHistory = "PriceHistoryTemplate.xlsx";
        private static readonly string filenameTemplateMonteCarlo = "MonteCarloAnalysis.xlsx";
        private static readonly string filenameTemplateMultiFactorAnalysis = "MultiFactorAnalysis.xlsx";
        private static readonly string filenameTemplateTradeListTagging = "TradeListTaggingTemplate.xlsx";
        private static readonly string filenameTemplateTradeSimulationBatch = "TradeSimulationBatchRunTemplate.xlsx";
        private static readonly string filenameTemplateMonteCarloBatch = "MonteCarloBatch.xlsx";
        private static readonly string filenameTemplateTradeSimulationBatchConfig = "_ReadHowToUseTradeSimulations.xlsx";
        private static readonly string filenameOptionsPBDSystemTemplate = "OptionsPBDTemplate.xlsx";
        private static readonly string filenameStarterLastBarTemplate = "StarterLastBarTemplate.xlsx";
        private static readonly string filenameSuretyStorageFileERPro13 = "IKeyERPro13.xml";
        private static readonly string filenameSuretyStorageFileERPro2020 = "IKeyERPro2020.xml";
        private static readonly string filenameLicenseStorageFileERPro2024 = "ERProLicense.json";
        private static readonly string filenameCategoryWhatsNewTemplate = "CategoryWhatsNew.xlsx";
        private static readonly string filenameCategoryFavoritesTemplate = "CategoryFavorites.xlsx";
        private static readonly string filenameTemplateWatchList = "WatchListTemplate.xlsx";
        private static readonly string filenameWatchListFavorites = "FavoritesWatchList.xlsx";
        private static readonly string filenameReportViewInformation = "ReportViewInformation.rtf";
        /// <summary>
        /// The current and previous master files share the Master folder and differ only by "-prev"
        /// in the name.
        /// </summary>
        private static readonly string filenameMasterUsaEod = "usa-eod-master.txt.erd";
        private static readonly string filenameMasterPrevUsaEod = "usa-eod-master-prev.txt.erd";
        private static readonly string filenameMasterPkgA = "pkg-a.txt.erd";
        private static readonly string filenameMasterPkgGE = "pkg-ge.txt.erd";
        private static readonly string filenameMasterPkgB = "pkg-b.txt.erd";
        /// <summary>
        /// The brackets are ordinary characters in the file name; Path.Combine does not treat them
        /// specially.
        /// </summary>
        private static readonly string filenameMasterUserUsaEod = "[all-usa].txt.erd";
        private static readonly string filenameCBOEWeeklysSnapshot = "[CBOE Weeklys].xlsx.erd";
    }
}
