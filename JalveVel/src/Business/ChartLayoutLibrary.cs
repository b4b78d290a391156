using JalveVel.Core;
using Serilog;
using SpreadsheetGear;
using System.Xml;
using System.Xml.Linq;
using JalveVel.Reports;

namespace JalveVel.Business;

#region ChartLayoutLibrary class
internal class  ChartLayoutLibrary
{
    /// <summary>
    ///       XElement Object          The reference you can use to query the layouts.xml file.  This will
    ///                                emulate what would be the root element in the XML file if you
    ///                                where you use XElement.Load() to parse the XML file.
    ///                                
    ///                                </code>
    ///                                var my_Layouts = ChartLayoutLibrary.GetMyLayoutsXMLQuery();
    ///                                var selected_Layouts = 
    ///                                           from      layout in my_Layouts
    ///                                           where     layout.Element("Category").Value == "Balance Sheet"
    ///                                           select    layout;
    ///                                
    ///                                foreach (var layout in selected_Layouts)
    ///                                    Debug.WriteLine(layout.Element("Name").Value +", " +
    ///                                                       layout.Element("Category").Value);		 			</code>
    ///                            	   
    /// </summary>
    #region GetMyLayoutsXMLQuery
    public static IEnumerable<XElement> GetMyLayoutsXMLQuery()
    {
        // Only the direct "Layout" children are returned; a missing or unreadable file gives an
        // empty sequence.
        return GetMyLayoutsRootElement().Elements("Layout");
    } // end GetMyLayoutsXMLQuery   
    #endregion

    /// <summary>
    ///       XElement Object          The reference you can use to query the layouts.xml file.  This will
    ///                                emulate what would be the root element in the XML file if you
    ///                                where you use XElement.Load() to parse the XML file.
    ///                                
    ///                                </code>
    ///                                var system_Layouts = ChartLayoutLibrary.GetSystemLayoutsXMLQuery();
    ///                                var selected_Layouts = 
    ///                                           from      layout in system_Layouts
    ///                                           where     layout.Element("Category").Value == "Balance Sheet"
    ///                                           select    layout;
    ///                                
    ///                                foreach (var layout in selected_Layouts)
    ///                                    Debug.WriteLine(" layout.Element("Name").Value +", " +
    ///                                               layout.Element("Category").Value);   		</code>
    ///                                	   
    /// </summary>
    #region GetSystemLayoutsXMLQuery
        public static IEnumerable<XElement> GetSystemLayoutsXMLQuery()
    {
        return GetSystemLayoutsRootElement().Elements("Layout");
    } // end GetSystemLayoutsXMLQuery    
	#endregion
	
    /// <summary>
    ///  Loads the MyLayouts.xml configuration file in APPDATA.
    /// </summary>
    /// <returns>  XElement Object         An instance of an XElement object that is the root of the 
	/// MyLayouts XML file.  If that file does not exist or cannot be read 
    /// then a new, empty, XElement object is returned that will 
    /// morph into a new XML file upon write.
    /// </returns>
    #region GetMyLayoutsRootElement
    public static XElement GetMyLayoutsRootElement()
    {
        // Starts as an empty root, so a missing or bad file gives no layouts instead of an
        // exception.
        XElement  rootLayoutsElement = new XElement("Layouts");

        if (File.Exists(PathResolver.MyLayoutsXml))
        {
            try
            {
                Log.Debug("Loading Layouts XML");
                rootLayoutsElement = XElement.Load(PathResolver.MyLayoutsXml);
            }
            catch (XmlException ex)
            {
                Log.Debug(ex, "XmlException loading Layouts XML");
            }
            catch (IOException ex)
            {
                Log.Debug(ex, "IOException loading Layouts XML");
            }
        }

        return rootLayoutsElement;
    } // end GetMyLayoutsRootElement
    #endregion
	
    /// <summary>
    /// Gets the XElement that is the root of the SystemLayouts 
    /// configuration XML file.
    /// </summary>
    /// <returns>An instance of an XElement object that is the root of the SystemLayouts 
    /// XML file.</returns>    
    #region GetSystemLayoutsRootElement
    public static XElement GetSystemLayoutsRootElement()
    {
        XElement  rootLayoutsElement = new XElement("Layouts");

        if (File.Exists(PathResolver.ApplicationChartLayoutsXmlFilename))
        {
            try
            {
                // Only XmlException is caught here, so an IOException on the system file reaches
                // the caller.
                rootLayoutsElement = XElement.Load(PathResolver.ApplicationChartLayoutsXmlFilename);
            }
            catch (XmlException ex)
            {
                Log.Debug(ex, "Error loading System Layouts XML");
            }
        }

        return rootLayoutsElement;
    } // end GetSystemLayoutsRootElement
    #endregion

    /// <summary>
    /// Collects the layout definitions from the user's MyLayouts XML file and
    /// the system layouts XML file.  Read-only.  Entries without a name or an
    /// AreaScripts string are skipped.
    /// </summary>
    #region ScanLayoutXmlCandidates
    public static List<ProLayoutCandidate> ScanLayoutXmlCandidates()
    {
        var candidates = new List<ProLayoutCandidate>();

        // User layouts are added before system ones, and duplicate names are kept.
        foreach (var elem in GetMyLayoutsXMLQuery())
            AddXmlCandidate(candidates, elem, "my");
        foreach (var elem in GetSystemLayoutsXMLQuery())
            AddXmlCandidate(candidates, elem, "system");

        return candidates;
    } // end ScanLayoutXmlCandidates
    #endregion

    /// <summary>
    /// Collects the layout definitions stored in the "Chart Layouts" worksheet
    /// of the user's own Excel templates (recursive).  The shipped system
    /// templates are excluded.  Templates without an area scripts column are
    /// skipped.  Read-only.
    /// </summary>
    #region ScanUserTemplateCandidates
    public static List<ProLayoutCandidate> ScanUserTemplateCandidates()
    {
        var candidates = new List<ProLayoutCandidate>();

        // Scan the user's templates directory, leaving out the shipped system templates.
        ScanTemplatesDir(candidates,
                         PathResolver.ExcelTemplatesDir,
                         excludeDir: PathResolver.SystemExcelTemplatesDir);

        return candidates;
    } // end ScanUserTemplateCandidates
    #endregion

    private static void AddXmlCandidate(List<ProLayoutCandidate> candidates,
                                        XElement element,
                                        string source)
    {
        var name        = element.Element("Name")?.Value;
        var areaScripts = element.Element("AreaScripts")?.Value;

        // Layouts with no name or no scripts give nothing to work with, so they are dropped.
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(areaScripts))
            return;

        candidates.Add(new ProLayoutCandidate
        {
            Source      = source,
            Name        = name.Trim(),
            Category    = element.Element("Category")?.Value,
            Symbol      = element.Element("Symbol")?.Value,
            AreaScripts = areaScripts,
            AreaSizes   = element.Element("AreaSizes")?.Value,
            Period      = element.Element("Period")?.Value,
            BarType     = element.Element("BarType")?.Value
        });
    } // end AddXmlCandidate

    #region ScanUserTemplateScripts
    /// <summary>
    /// Collects every scripted area from the scripts worksheet of the user's
    /// own Excel templates (recursive).  Same scope as
    /// <see cref="ScanUserTemplateCandidates"/>: user templates only;
    /// unreadable templates are skipped, never fatal.
    /// </summary>
    /// <returns>Every (template, scriptName, source) found; templates without
    /// a scripts worksheet are simply absent.</returns>
    public static List<TemplateScriptCandidate> ScanUserTemplateScripts()
    {
        var scripts = new List<TemplateScriptCandidate>();
        string dir = PathResolver.ExcelTemplatesDir;

        if (!Directory.Exists(dir))
            return scripts;

        foreach (string path in Directory.GetFiles(dir, "*.xlsx", SearchOption.AllDirectories))
        {
            // The prefix test also matches a sibling folder whose name starts with the system
            // directory path.
            if (path.StartsWith(PathResolver.SystemExcelTemplatesDir, StringComparison.OrdinalIgnoreCase))
                continue;                       // shipped templates own their own scripts
            // Excel makes "~$" owner files next to open workbooks, and these cannot be opened as
            // templates.
            if (Path.GetFileName(path).StartsWith("~$", StringComparison.Ordinal))
                continue;                       // Excel owner/lock file, not a workbook

            try
            {
                ScanTemplateScriptsWorkbook(scripts, path);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "PRO script scan: could not read template {Path}", path);
            }
        }

        return scripts;
    } // end ScanUserTemplateScripts

    private static void ScanTemplateScriptsWorkbook(List<TemplateScriptCandidate> scripts, string path)
    {
        IWorkbook workbook;
        // FileShare.ReadWrite lets a template that is open in Excel still be read.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            workbook = Factory.GetWorkbookSet().Workbooks.OpenFromStream(stream);

        // Templates with no scripts worksheet add nothing and are not treated as errors.
        var worksheet = TSScriptsWorksheetWrapper.TryGetScriptsWorksheet(workbook);
        if (worksheet == null)
            return;

        string template   = Path.GetFileNameWithoutExtension(path);
        // The file time is recorded with each script so callers can compare it against compiled
        // output.
        DateTime fileUtc  = File.GetLastWriteTimeUtc(path);

        foreach (var (scriptName, scriptSource) in new TSScriptsWorksheetWrapper(worksheet).GetScripts())
            scripts.Add(new TemplateScriptCandidate
            {
                Template = template,
                Name     = scriptName,
                Source   = scriptSource,
                FileUtc  = fileUtc
            });
    } // end ScanTemplateScriptsWorkbook
    #endregion

    #region ScanSystemTemplateCandidates
    /// <summary>
    /// The same "Chart Layouts" worksheet candidates, but from the shipped
    /// system templates directory (recursive).
    /// </summary>
    public static List<ProLayoutCandidate> ScanSystemTemplateCandidates()
    {
        var candidates = new List<ProLayoutCandidate>();
        ScanTemplatesDir(candidates, PathResolver.SystemExcelTemplatesDir, excludeDir: null);
        return candidates;
    } // end ScanSystemTemplateCandidates
    #endregion

    private static void ScanTemplatesDir(List<ProLayoutCandidate> candidates,
                                         string dir,
                                         string excludeDir)
    {
        if (!Directory.Exists(dir))
            return;

        foreach (string path in Directory.GetFiles(dir, "*.xlsx", SearchOption.AllDirectories))
        {
            // A null excludeDir means the whole tree is scanned.
            if (excludeDir != null && path.StartsWith(excludeDir, StringComparison.OrdinalIgnoreCase))
                continue;                       // excluded directory is out of scope for this scan
            if (Path.GetFileName(path).StartsWith("~$", StringComparison.Ordinal))
                continue;                       // Excel owner/lock file, not a workbook

            try
            {
                ScanTemplateWorkbook(candidates, path);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "PRO layout scan: could not read template {Path}", path);
            }
        }
    } // end ScanTemplatesDir

    private static void ScanTemplateWorkbook(List<ProLayoutCandidate> candidates, string path)
    {
        IWorkbook workbook;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            workbook = Factory.GetWorkbookSet().Workbooks.OpenFromStream(stream);

        IWorksheet worksheet = workbook.Worksheets["Chart Layouts"];
        if (worksheet == null)
            return;

        var map = new ChartLayoutSettingsToExcelColumnMapping();
        map.MapColumns(worksheet);

        int headerRow = map.GetHeaderRowNum(worksheet);
        // Without a header row or an area scripts column no row can be read as a layout.
        if (headerRow == -1 || map.AreaScriptsCol == -1)
            return;                             // no header or no area scripts column

        string fileName = Path.GetFileNameWithoutExtension(path);
        int rowCount    = worksheet.UsedRange.RowCount;

        // Rows are counted from the start of the used range, so this assumes the header index
        // shares that origin; rows after the header are read up to the used row count.
        for (int i = headerRow + 1; i < rowCount; ++i)
        {
            IRange row = worksheet.UsedRange[i, 0, i, worksheet.UsedRange.ColumnCount - 1];

            // A column that was not mapped (-1) gives null instead of reading a cell.
            string TextOf(int col) => col == -1 ? null : row[0, col].Text;

            string areaScripts = row[0, map.AreaScriptsCol].Text;
            // Rows with no area scripts are skipped, the same as in the XML scan.
            if (string.IsNullOrWhiteSpace(areaScripts))
                continue;

            // Name the layout after its layout name column, else its Comment,
            // else the template file name.
            string sheetName = TextOf(map.LayoutNameCol);
            // Falls back to the comment and then to the file name, so every template row gets a
            // non-empty name.
            if (string.IsNullOrWhiteSpace(sheetName))
                sheetName = TextOf(map.CommentCol);
            if (string.IsNullOrWhiteSpace(sheetName))
                sheetName = fileName;

            candidates.Add(new ProLayoutCandidate
            {
                Source      = "template",
                Template    = fileName,
                Name        = sheetName.Trim(),
                Category    = TextOf(map.LayoutCategoryCol),
                Symbol      = TextOf(map.SymbolCol),
                AreaScripts = areaScripts,
                AreaSizes   = TextOf(map.AreaSizesCol),
                Period      = TextOf(map.DataCycleCol),
                Comment     = TextOf(map.CommentCol)
            });
        }
    } // end ScanTemplateWorkbook

    /// <summary>One layout candidate discovered by a layout scan.</summary>
    public sealed class ProLayoutCandidate
    {
        public string Source { get; set; }       // "my" | "system" | "template"
        /// <summary>The template file name (no extension) the layout was loaded
        /// from; null for XML candidates.</summary>
        public string Template { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string Symbol { get; set; }
        public string AreaScripts { get; set; }
        public string AreaSizes { get; set; }
        public string Period { get; set; }
        public string BarType { get; set; }
        /// <summary>
        /// Null for XML candidates; BarType is never set for template candidates.
        /// </summary>
        public string Comment { get; set; }      // template-worksheet candidates only
    }

    /// <summary>One scripted area discovered in a user template's scripts worksheet.</summary>
    public sealed class TemplateScriptCandidate
    {
        public string Template { get; set; }    // template file name, no extension
        public string Name { get; set; }        // script name
        public string Source { get; set; }      // area script source
        public DateTime FileUtc { get; set; }   // the template's LastWriteTimeUtc
    }
}
#endregion
