/*
 * Keeps an in-memory catalog of Excel report templates and their categories in two DataTables, and
 * keeps a per-user XML category file in step with a system one. LoadLibraryFromFiles first
 * prepares the user XML by copying or merging the system file. It then scans the system and user
 * template folders, fills the tables with constraints suspended, orders categories from the XML,
 * and writes back any categories and templates the XML lacked. Between reloads, two folder
 * watchers feed changed and deleted template files back into the templates table. The remaining
 * public methods read and rewrite the user XML for category contents, favorites, category order
 * and the selected template, using an IsSystem flag to pick one of the two template folders.
 */
using Newtonsoft.Json;
using JalveVel.Core;
using JalveVel.Reports;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using System.Xml.Linq;
using SpreadsheetGear;
using Serilog;
using HtmlAgilityPack;
using JalveVel.SymbolLists;

namespace JalveVel.Business
{
    /// <summary>
    /// Exposed only through Instance; the private constructor builds the tables and starts both
    /// watchers when the static field is initialized.
    /// </summary>
    class ExcelTemplateLibrary
    {
        /// <summary>
        /// Created by the static initializer, so directory creation and watcher setup in the
        /// constructor run once per process, before Instance first returns.
        /// </summary>
        private static readonly ExcelTemplateLibrary singleton = new ExcelTemplateLibrary();
        /// <summary>
        /// One watcher per template folder; both route into the same OnFilesChanged handler, and
        /// the Start and Stop methods replace or dispose them together.
        /// </summary>
        private FileSystemWatcherService _fileWatcherApp;
        private FileSystemWatcherService _fileWatcherUser;

        /// <summary>
        /// Both tables are added to templateDataSet, so TemplateDataSet.Clear and
        /// EnforceConstraints act on templates and categories at once.
        /// </summary>
        private DataTable templatesTable;
        private DataTable categoriesTable;
        private DataSet templateDataSet;

        public static ExcelTemplateLibrary Instance
        {
            get
            {
                return singleton;
            }
        }

        /// <summary>
        /// Raised once per changed file, after the file is reread and its row updated; the
        /// Begin/End pair brackets a full reload and is raised with a null sender.
        /// </summary>
        public event EventHandler<ExcelTemplateLibraryItemEventArgs> LibraryItemChanged;
        public event EventHandler<EventArgs> BeginLibraryReset;
        public event EventHandler<EventArgs> EndLibraryReset;

        private void onLibraryItemChanged(ExcelTemplateLibraryItem li)
        {
            if (LibraryItemChanged != null)
            {
                LibraryItemChanged(this, new ExcelTemplateLibraryItemEventArgs() { LibraryItem = li });
            }
        }

        private void onBeginLibraryReset()
        {
            if (BeginLibraryReset != null)
            {
                BeginLibraryReset(null, new EventArgs());
            }
        }

        private void onEndLibraryReset()
        {
            if (EndLibraryReset != null)
            {
                EndLibraryReset(null, new EventArgs());
            }
        }

        public DataTable TemplatesTable
        {
            get { return templatesTable; }
            set { templatesTable = value; }
        }

        public DataTable CategoriesTable
        {
            get { return categoriesTable; }
            set { categoriesTable = value; }
        }

        public DataSet TemplateDataSet
        {
            get { return templateDataSet; }
            set { templateDataSet = value; }
        }

        /// <summary>
        /// The DataSet is created before the tables so both can be added to it; the watchers are
        /// set up last, after the tables they update exist.
        /// </summary>
        private ExcelTemplateLibrary()
        {
            // Create template data structures
            templateDataSet = new DataSet("Template Set");

            // create templates table
            templatesTable = new DataTable("Templates");
            // Filename holds the full path and is the key; LibraryItem stores the item object
            // itself, so rows and callers share the same instance.
            templatesTable.Columns.Add("Filename", typeof(string));
            templatesTable.Columns.Add("Name", typeof(string));
            templatesTable.Columns.Add("UsesSymbolList", typeof(bool));
            templatesTable.Columns.Add("IsSystemTemplate", typeof(bool));
            templatesTable.Columns.Add("LibraryItem", typeof(object));
            templatesTable.Columns.Add("Icon", typeof(System.Drawing.Image));
            // Filename is both unique and the primary key, which is what lets Rows.Find(filename)
            // work in the lookups below; DataSet.CaseSensitive defaults to false, so those lookups
            // ignore case.
            UniqueConstraint uc = new UniqueConstraint(templatesTable.Columns["Filename"]);
            templatesTable.Constraints.AddRange(new Constraint[] { uc });
            templatesTable.PrimaryKey = new DataColumn[] { templatesTable.Columns["Filename"] };
            templateDataSet.Tables.Add(templatesTable);

            // create categories table
            categoriesTable = new DataTable("Categories");
            categoriesTable.Columns.Add("Filename", typeof(string));
            categoriesTable.Columns.Add("Name", typeof(string));
            categoriesTable.Columns.Add("LibraryItem", typeof(object));
            categoriesTable.Columns.Add("Icon", typeof(System.Drawing.Image));
            // Order comes from each category's position in the user XML; rows start at 9999 so
            // categories the XML does not list sort after listed ones.
            categoriesTable.Columns.Add("Order", typeof(decimal));
            uc = new UniqueConstraint(categoriesTable.Columns["Filename"]);
            categoriesTable.Constraints.AddRange(new Constraint[] { uc });
            categoriesTable.PrimaryKey = new DataColumn[] { categoriesTable.Columns["Filename"] };
            templateDataSet.Tables.Add(categoriesTable);

            // The system folder is created before a watcher is built on it; the user folder is not
            // created here.
            if (!Directory.Exists(PathResolver.SystemExcelTemplatesDir))
                Directory.CreateDirectory(PathResolver.SystemExcelTemplatesDir);
            // Only *.xlsx files are watched, so .xlsm templates, which GetMyTemplates does load,
            // are refreshed only by a full reload.
            _fileWatcherApp = new FileSystemWatcherService(PathResolver.SystemExcelTemplatesDir, "*.xlsx", 500);
            _fileWatcherApp.FilesChanged += OnFilesChanged;

            _fileWatcherUser = new FileSystemWatcherService(PathResolver.ExcelTemplatesDir, "*.xlsx", 500);
            _fileWatcherUser.FilesChanged += OnFilesChanged;
        }

        private void OnFilesChanged(object sender, FilesChangedEventArgs e)
        {
            // Handle the file changes here
            HandleFileChanges(e);
        }

        /// <summary>
        /// Added files are only logged and get no row until the next full reload; changed files are
        /// reread and update an existing template row in place; deleted files lose their template
        /// row.
        /// </summary>
        private void HandleFileChanges(FilesChangedEventArgs e)
        {
            foreach (var added in e.AddedFiles)
            {
                Log.Debug($"Processing added file: {added}");
            }

            foreach (var changed in e.ChangedFiles)
            {
                Log.Debug($"Processing changed file: {changed}");

                // When GetLibraryItemSettings returns null, the row is left as it was and no event
                // is raised.
                var item = ExcelReportsHelper.GetLibraryItemSettings(changed);
                if (item != null)
                {
                    // The row is updated before the event so handlers that read the table see the
                    // new values.
                    updateExistingRow(item);
                    onLibraryItemChanged(item);
                }
            }

            foreach (var deleted in e.DeletedFiles)
            {
                Log.Debug($"Processing deleted file: {deleted}");
                // Only the templates table is searched, so a deleted category file keeps its
                // category row until the next reload.
                deleteFromDataTable(deleted);
            }
        }

        private void deleteFromDataTable(string filename)
        {
            // Find uses the Filename primary key; a path with no row returns null and nothing
            // happens.
            var row = templatesTable.Rows.Find(filename);
            if (row != null)
                row.Delete();
        }

        private void updateExistingRow(ExcelTemplateLibraryItem li)
        {
            // Category items are skipped. Only existing template rows are refreshed, and a changed
            // file with no row is not added.
            if (!li.IsCategory)
            {
                var row = templatesTable.Rows.Find(li.Filename);
                if (row != null)
                {
                    setItemToTemplateRow(li, row);
                }
            }
        }

        /// <summary>
        /// Existing watchers are disposed first, so calling this again, or after the constructor,
        /// leaves one watcher per folder rather than two raising duplicate events.
        /// </summary>
        public void StartWatchingForTemplateChanges()
        {
            _fileWatcherApp?.Dispose();
            _fileWatcherUser?.Dispose();

            _fileWatcherApp = new FileSystemWatcherService(PathResolver.SystemExcelTemplatesDir, "*.xlsx", 500);
            _fileWatcherApp.FilesChanged += OnFilesChanged;

            _fileWatcherUser = new FileSystemWatcherService(PathResolver.ExcelTemplatesDir, "*.xlsx", 500);
            _fileWatcherUser.FilesChanged += OnFilesChanged;

        }

        /// <summary>
        /// Disposes both watchers but keeps the references; StartWatchingForTemplateChanges
        /// replaces them.
        /// </summary>
        public void StopWatchingForTemplateChanges()
        {
            _fileWatcherApp?.Dispose();
            _fileWatcherUser?.Dispose();
        }

        /// <summary>
        /// The user config is prepared before templates are read because the later load steps read
        /// and write that XML file.
        /// </summary>
        public void LoadLibraryFromFiles()
        {
            PrepareUserConfig();

            List<ExcelTemplateLibraryItem> templates = ExcelTemplateLibrary.GetAllTemplates();
            LoadLibraryFromTemplates(templates);
        }

        /// <summary>
        /// A missing user file is created as a copy of the system file; an existing one is merged
        /// with it so new system categories and templates appear.
        /// </summary>
        public void PrepareUserConfig()
        {
            if (!File.Exists(PathResolver.UserCategoryConfigXmlFilename))
            {
                Log.Debug("User Template config file not found - recreating from system template config");
                CreateNewUserCategoriesConfig();
            }
            else ApplySystemCategoriesToUserConfig();
        }

        public void LoadLibraryFromTemplates(List<ExcelTemplateLibraryItem> lis)
        {
            // suspend monitoring
            // in the process of updating library, so no need to reload
            StopWatchingForTemplateChanges();
            // Watching was stopped just above so file events during the rebuild are not applied to
            // a half-built table; it restarts only after the end event.
            onBeginLibraryReset();
            // With constraints and index upkeep suspended, rows are added in bulk; a duplicate
            // Filename is not rejected here, but setting EnforceConstraints back to true then
            // throws ConstraintException.
            TemplateDataSet.EnforceConstraints = false;
            categoriesTable.BeginLoadData();
            templatesTable.BeginLoadData();
            // Clear empties both tables in the set, so a reload replaces every row rather than
            // merging with the old ones.
            TemplateDataSet.Clear();

            // Each item goes to exactly one table, chosen by IsCategory.
            foreach (ExcelTemplateLibraryItem li in lis)
            {
                if (li.IsCategory)
                {
                    DataRow row = categoriesTable.NewRow();
                    setItemToCategoriesRow(li, row);
                    categoriesTable.Rows.Add(row);
                }
                else
                {
                    DataRow row = templatesTable.NewRow();
                    setItemToTemplateRow(li, row);
                    templatesTable.Rows.Add(row);
                }
            }

            // These three steps must follow the inserts: ordering finds category rows by key, and
            // the two XML steps walk the filled tables to find entries the user config lacks.
            applyUserConfigSettingsToTables();
            addMissingCategories();
            // Runs after addMissingCategories and reloads the XML that step saved, so changes from
            // both steps end up in the file.
            addUncategorizedTemplatesToMyTemplates();
            categoriesTable.EndLoadData();
            templatesTable.EndLoadData();

            // Constraints are turned back on before the end event, so EndLibraryReset handlers see
            // the tables with checks in force.
            TemplateDataSet.EnforceConstraints = true;
            onEndLibraryReset();
            //monitor the file system for changes
            StartWatchingForTemplateChanges();
        }

        /// <summary>
        /// Order 9999 is a placeholder that applyUserConfigSettingsToTables overwrites for each
        /// category listed in the user XML.
        /// </summary>
        private void setItemToCategoriesRow(ExcelTemplateLibraryItem li, DataRow row)
        {
            row["Filename"] = li.Filename;
            row["Name"] = li.Name;
            row["Icon"] = li.Icon;
            row["LibraryItem"] = li;
            row["Order"] = 9999;
        }

        /// <summary>
        /// Serves both new rows during a reload and in-place refresh from a changed file; on
        /// refresh, Filename is written with the value the row already has.
        /// </summary>
        private void setItemToTemplateRow(ExcelTemplateLibraryItem li, DataRow row)
        {
            row["Filename"] = li.Filename;
            row["Name"] = li.Name;
            row["UsesSymbolList"] = li.UsesSymbolList;
            row["IsSystemTemplate"] = li.IsSystemTemplate;
            row["Icon"] = li.Icon;
            row["LibraryItem"] = li;
        }

        /// <summary>
        /// Numbers categories 10, 20, 30 in user XML order. Example: the XML lists A.xlsx, B.xlsx
        /// (no row) and C.xlsx; A gets 10 and C gets 20, because the counter only advances on a
        /// match, and unlisted categories keep 9999.
        /// </summary>
        private void applyUserConfigSettingsToTables()
        {
            try
            {
                var xelem = XElement.Load(PathResolver.UserCategoryConfigXmlFilename);
                var cats = xelem.Element("Categories").Elements("Category");

                var orderNo = 10;

                var cates = from cat in cats
                            select cat;

                foreach (var cat in cates)
                {
                    // The XML stores only a file name and an IsSystem flag; this turns them into
                    // the full path used as the table key.
                    var fullfilename = resolveToFullFilename(cat);
                    var row = categoriesTable.Rows.Find(fullfilename);
                    if (row != null)
                    {
                        row["Order"] = orderNo;
                        orderNo += 10;
                    }
                }
            }
            catch (Exception ex)
            {
                // A missing file, a missing Categories element or a non-boolean IsSystem value
                // ends the pass here with a debug log; categories not yet reached keep 9999.
                Log.Debug(ex, "Error applying user category config info");
            }
        }

        /// <summary>
        /// Example: IsSystem "true" with Filename "Sales.xlsx" gives
        /// Path.Combine(SystemExcelTemplatesDir, "Sales.xlsx"); "false" picks ExcelTemplatesDir. A
        /// missing attribute throws, and callers catch it.
        /// </summary>
        private string resolveToFullFilename(XElement elem)
        {
            return Path.Combine(Convert.ToBoolean(elem.Attribute("IsSystem").Value) ? PathResolver.SystemExcelTemplatesDir : PathResolver.ExcelTemplatesDir, elem.Attribute("Filename").Value);
        }

        /// <summary>
        /// Appends a Category element for each category row the user XML does not yet list,
        /// matching the name ignoring case and IsSystem exactly, then saves the file even when
        /// nothing was added.
        /// </summary>
        private void addMissingCategories()
        {
            try
            {
                XElement xelem = XElement.Load(PathResolver.UserCategoryConfigXmlFilename);
                XElement cats = xelem.Element("Categories");

                // find missing categories to add from user's template library
                var query = from category in CategoriesTable.AsEnumerable()
                            select category;

                foreach (var cat in query)
                {
                    var filename = cat.Field<string>("Filename");
                    bool isSystem;
                    // Converts the full-path key back into the XML's pair of file name and
                    // IsSystem flag.
                    filename = getAttributesForConfigFile(filename, out isSystem);

                    var results = from result in cats.Elements("Category")
                                  where (string.Compare(result.Attribute("Filename").Value, filename, true) == 0) && (Convert.ToBoolean(result.Attribute("IsSystem").Value) == isSystem)
                                  select result;

                    // New entries go at the end, so on the next reload they are numbered after the
                    // categories already listed.
                    if (!results.Any())
                    {
                        cats.Add(new XElement("Category", new XAttribute("Filename", filename), new XAttribute("IsSystem", isSystem)));
                    }
                }

                xelem.Save(PathResolver.UserCategoryConfigXmlFilename);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Error adding missing categories to xml");
            }
        }

        /// <summary>
        /// Makes sure each template row appears in some category of the user XML by putting any
        /// template found in none into My Templates, and creates that category as a system one if
        /// absent.
        /// </summary>
        private void addUncategorizedTemplatesToMyTemplates()
        {
            try
            {
                var xelem = XElement.Load(PathResolver.UserCategoryConfigXmlFilename);
                var cats = xelem.Element("Categories");

                // get the my templates category node
                var results = from cat in cats.Elements("Category")
                              where string.Compare(cat.Attribute("Filename").Value, Path.GetFileName(PathResolver.SystemCategoryMyTemplatesFilename)) == 0
                              select cat;

                // create the node since it doesn't exist
                XElement myTempsCatElem;
                // The My Templates lookup matches the file name only, case-sensitively and without
                // checking IsSystem; when several match, the first is used.
                if (results.Count() > 0)
                {
                    myTempsCatElem = results.First();
                }
                else
                {
                    // Marked IsSystem true because its file name comes from the system My
                    // Templates path.
                    myTempsCatElem = new XElement("Category", new XAttribute("Filename", Path.GetFileName(PathResolver.SystemCategoryMyTemplatesFilename)), new XAttribute("IsSystem", true));
                    cats.Add(myTempsCatElem);
                }

                var query = from template in this.TemplatesTable.AsEnumerable()
                            select template;

                // find all categorized templates
                foreach (var result in query)
                {
                    var fn = result.Field<string>("Filename");
                    bool isSystem;
                    fn = getAttributesForConfigFile(fn, out isSystem);

                    // A template counts as categorized if any Category lists it with the same file
                    // name, ignoring case, and the same IsSystem, including the My Templates
                    // element itself, so reruns add nothing twice.
                    var catTemp = from catResult in cats.Elements("Category").Elements("Template")
                                  where (string.Compare(catResult.Attribute("Filename").Value, fn, true) == 0) && (Convert.ToBoolean(catResult.Attribute("IsSystem").Value) == isSystem)
                                  select catResult;

                    if (!catTemp.Any())
                    {
                        myTempsCatElem.Add(new XElement("Template", new XAttribute("Filename", fn), new XAttribute("IsSystem", isSystem)));
                    }
                }

                // save template/category info
                xelem.Save(PathResolver.UserCategoryConfigXmlFilename);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Error adding uncategorized templates to MyTemplates category");
            }
        }

        /// <summary>
        /// Example: a path in SystemExcelTemplatesDir ending in Sales.xlsx returns "Sales.xlsx"
        /// with isSystem true, and a path in any other folder returns its name with isSystem false.
        /// The folder must equal SystemExcelTemplatesDir exactly, ignoring case, so a subfolder of
        /// it counts as non-system.
        /// </summary>
        private string getAttributesForConfigFile(string filename, out bool isSystem)
        {
            isSystem = false;

            if (String.Compare(Path.GetDirectoryName(filename), PathResolver.SystemExcelTemplatesDir, true) == 0)
                isSystem = true;

            return Path.GetFileName(filename);
        }

        /// <summary>
        /// System items come first, then the user folder's items; both scans are static and do not
        /// touch the tables.
        /// </summary>
        internal static List<ExcelTemplateLibraryItem> GetAllTemplates()
        {
            List<ExcelTemplateLibraryItem> templates = GetAppTemplates();
            templates.AddRange(GetMyTemplates());

            return templates;
        }

        /// <summary>
        /// Takes only files in the system folder whose name appears in the system XML; unlisted
        /// files there are ignored whatever their extension.
        /// </summary>
        internal static List<ExcelTemplateLibraryItem> GetAppTemplates()
        {
            // get all of the templates and categories
            List<ExcelTemplateLibraryItem> templates = new List<ExcelTemplateLibraryItem>();
            // Built once before the scan; the HashSet's default comparer makes the name match
            // case-sensitive.
            var sysTemplatesLUP = GetSystemConfiguredTemplatesLookup();
            DirectoryInfo sysTemplatesDir = new DirectoryInfo(PathResolver.SystemExcelTemplatesDir);

            if (sysTemplatesDir.Exists)
            {
                foreach (FileInfo fi in sysTemplatesDir.GetFiles())
                {
                    if (sysTemplatesLUP.Contains(Path.GetFileName(fi.FullName)))
                    {
                        // The IsSystemTemplate flag is set from the folder the file was found in.
                        var item = ExcelReportsHelper.GetLibraryItemSettings(fi.FullName);
                        item.IsSystemTemplate = true;
                        templates.Add(item);
                    }
                }
            }

            return templates;
        }

        /// <summary>
        /// Collects the Filename attributes of every Template and Category element at any depth in
        /// the system XML; duplicate names collapse into one entry, and a missing file gives an
        /// empty set, so GetAppTemplates returns no items.
        /// </summary>
        internal static HashSet<string> GetSystemConfiguredTemplatesLookup()
        {
            var ht = new HashSet<string>();

            if (File.Exists(PathResolver.SystemCategoryTemplatesXmlFilename))
            {
                var xelem = XElement.Load(PathResolver.SystemCategoryTemplatesXmlFilename);

                var templates = from x in xelem.Descendants("Template")
                                select x.Attribute("Filename").Value;

                foreach (var temp in templates)
                    ht.Add(temp);

                var cats = from x in xelem.Descendants("Category")
                           select x.Attribute("Filename").Value;

                foreach (var cat in cats)
                    ht.Add(cat);
            }

            return ht;
        }

        /// <summary>
        /// Unlike the system scan, this one needs no XML listing; every file that passes
        /// isTemplateFile is read.
        /// </summary>
        internal static List<ExcelTemplateLibraryItem> GetMyTemplates()
        {
            List<ExcelTemplateLibraryItem> templates = new List<ExcelTemplateLibraryItem>();

            DirectoryInfo tempDir = new DirectoryInfo(PathResolver.ExcelTemplatesDir);

            if (tempDir.Exists)
            {
                foreach (FileInfo fi in tempDir.GetFiles())
                {
                    if (isTemplateFile(fi))
                    {
                        ExcelTemplateLibraryItem item = ExcelReportsHelper.GetLibraryItemSettings(fi.FullName);
                        // Files for which GetLibraryItemSettings returns null are skipped.
                        if (item == null)
                            continue;
                        item.IsSystemTemplate = false;
                        templates.Add(item);
                    }
                }
            }

            return templates;
        }

        /// <summary>
        /// Example: a visible "Budget.XLSM" passes because the extension comparison ignores case; a
        /// hidden "Budget.xlsx" fails whatever its extension.
        /// </summary>
        internal static bool isTemplateFile(FileInfo fileInfo)
        {
            bool result = false;

            bool isHidden = (fileInfo.Attributes & FileAttributes.Hidden) != 0;

            if (!isHidden)
                result = String.Compare(Path.GetExtension(fileInfo.FullName), ".xlsx", true) == 0 || String.Compare(Path.GetExtension(fileInfo.FullName), ".xlsm", true) == 0;

            return result;
        }

        /// <summary>
        /// Only marks the row deleted in the table; the template file and the user XML are left
        /// unchanged.
        /// </summary>
        public void DeleteRow(DataRow row)
        {
            ExcelTemplateLibraryItem li = LibraryItemFromRow(row);
            row.Delete();
        }

        /// <summary>
        /// Uses a direct cast, so a row whose LibraryItem is DBNull or another type throws
        /// InvalidCastException.
        /// </summary>
        public ExcelTemplateLibraryItem LibraryItemFromRow(DataRow row)
        {
            return (ExcelTemplateLibraryItem)row["LibraryItem"];
        }

        /// <summary>
        /// Rewrites the user XML so its Categories list follows the table's Order column,
        /// ascending. Each matching old Category element is carried over with its Template children
        /// and attributes; categories in the file but not in the table are dropped, as is anything
        /// outside Categories, since a new root is saved.
        /// </summary>
        internal void SaveCategores()
        {
            var catQry = from cat in this.CategoriesTable.AsEnumerable()
                         orderby cat.Field<decimal>("Order")
                         select new { Name = cat.Field<string>("Name"), CategoryFilename = cat.Field<string>("Filename") };

            XElement xelem = XElement.Load(PathResolver.UserCategoryConfigXmlFilename);
            XElement cats = xelem.Element("Categories");

            // The saved root gets this fixed Version attribute, replacing whatever the old root
            // carried.
            XElement tempSet = new XElement("TemplateSet", new XAttribute("Version", "2014.4"));
            XElement xcats = new XElement("Categories");
            tempSet.Add(xcats);

            foreach (var c in catQry)
            {
                bool isSystem;
                var filename = getAttributesForConfigFile(c.CategoryFilename, out isSystem);

                var results = from configCat in cats.Elements("Category")
                              where (string.Compare(configCat.Attribute("Filename").Value, filename, true) == 0) && (Convert.ToBoolean(configCat.Attribute("IsSystem").Value) == isSystem)
                              select configCat;

                // A table category with no entry in the old file is left out here;
                // addMissingCategories adds it back on the next reload.
                if (results.Count() > 0)
                {
                    var configCat = results.First();
                    // The element still belongs to the loaded tree, so LINQ to XML adds a copy and
                    // leaves that tree unchanged.
                    xcats.Add(configCat);
                }
            }

            tempSet.Save(PathResolver.UserCategoryConfigXmlFilename);
        }

        /// <summary>
        /// Merges the system XML into the user XML without removing user entries. It copies the
        /// system Version to the user root, adds system categories the user lacks in full, and adds
        /// system templates missing from a matching user category; a missing user file is first
        /// recreated as a copy of the system file.
        /// </summary>
        internal void ApplySystemCategoriesToUserConfig()
        {
            if (!File.Exists(PathResolver.SystemCategoryTemplatesXmlFilename))
            {
                Log.Debug($"{PathResolver.SystemCategoryTemplatesXmlFilename}: System template config file not found");
                return;
            }

            if (!Directory.Exists(PathResolver.UserConfigurationRootDir))
                Directory.CreateDirectory(PathResolver.UserConfigurationRootDir);

            // After this, the load below throws if the copy failed, and the catch logs it.
            if (!File.Exists(PathResolver.UserCategoryConfigXmlFilename))
            {
                CreateNewUserCategoriesConfig();
            }

            try
            {
                string whatsNewCategoryFilename = Path.GetFileName(PathResolver.SystemCategoryWhatsNewFilename);

                // load user categories
                var xelemUser = XElement.Load(PathResolver.UserCategoryConfigXmlFilename);
                var catsUser = xelemUser.Element("Categories");

                // load system categories
                var xelemSystem = XElement.Load(PathResolver.SystemCategoryTemplatesXmlFilename);
                var catsSystem = xelemSystem.Element("Categories");
                var ver = xelemSystem.Attribute("Version");

                // ver is null when the system root has no Version attribute; that throws here and
                // the whole merge is skipped through the catch.
                xelemUser.SetAttributeValue(ver.Name, ver.Value);

                /*
                 * add missing system categories, favorites and myTemplate
                 * system categories without templates will still be added to user categories
                 * user will have to create another category and then delete the system category
                 */
                foreach (var sysCat in catsSystem.Elements("Category"))
                {
                    // Category identity is Filename plus IsSystem compared as exact strings, so
                    // "Sales.xlsx" and "sales.xlsx" are different categories.
                    var results = from result in catsUser.Elements("Category")
                                  where result.Attribute("Filename").Value == sysCat.Attribute("Filename").Value
                                      && result.Attribute("IsSystem").Value == sysCat.Attribute("IsSystem").Value
                                  select result;

                    // sysCat belongs to the system tree, so adding it puts a copy, with all its
                    // templates, into the user tree.
                    if (!results.Any())
                    {
                        //add system category to the user category file
                        catsUser.Add(sysCat);
                    }
                }

                // import Whats New was missing prior to v3.0
                var whatsNew = (from result in catsSystem.Elements("Category")
                                where string.Compare(result.Attribute("Filename").Value, whatsNewCategoryFilename, true) == 0
                                     && string.Compare(result.Attribute("IsSystem").Value, true.ToString(), true) == 0
                                select result).FirstOrDefault();

                // whatsNew is the system What's New category and whatsNewInConfig the user's, each
                // matched by file name and IsSystem true ignoring case, since XAttribute writes
                // booleans as "true" while bool.ToString gives "True". Either is null when its
                // file lacks that category.
                var whatsNewInConfig = (from result in catsUser.Elements("Category")
                                        where string.Compare(result.Attribute("Filename").Value, whatsNewCategoryFilename, true) == 0
                                             && string.Compare(result.Attribute("IsSystem").Value, true.ToString(), true) == 0
                                        select result).FirstOrDefault();

                //add missing system templates
                foreach (var sysCat in catsSystem.Elements("Category"))
                {
                    // Visits every user category matching this system one by Filename and
                    // IsSystem, so duplicates in the user file are each updated.
                    foreach (var catUser in catsUser.Elements("Category").Where(t => t.Attribute("Filename").Value == sysCat.Attribute("Filename").Value && t.Attribute("IsSystem").Value == sysCat.Attribute("IsSystem").Value))
                    {
                        foreach (var sysTemp in sysCat.Elements("Template"))
                        {
                            var tempResults = from result in catUser.Elements("Template")
                                              where result.Attribute("Filename").Value == sysTemp.Attribute("Filename").Value && result.Attribute("IsSystem").Value == sysTemp.Attribute("IsSystem").Value
                                              select result;

                            if (!tempResults.Any())
                            {
                                // What's New is not merged template by template: the first missing
                                // template replaces the user's What's New element with the system
                                // copy, and break stops scanning the replaced element.
                                if (String.Compare(catUser.Attribute("Filename").Value, whatsNewCategoryFilename, true) == 0)
                                {
                                    // When either side lacks a What's New category, missing
                                    // templates for it are skipped rather than added.
                                    if (whatsNew != null && whatsNewInConfig != null)
                                    {
                                        whatsNewInConfig.ReplaceWith(whatsNew);
                                        break;
                                    }
                                    else continue;
                                }
                                else
                                    catUser.Add(sysTemp);
                            }
                        }
                    }
                }

                // Saved only if the whole merge ran; an exception leaves the user file as it was.
                xelemUser.Save(PathResolver.UserCategoryConfigXmlFilename);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Error merging category template config file");
            }
        }

        /// <summary>
        /// Replaces any user config with a plain copy of the system XML, discarding user
        /// categories, order, favorites and selection. Does nothing when the system file is
        /// missing.
        /// </summary>
        internal void CreateNewUserCategoriesConfig()
        {
            if (!File.Exists(PathResolver.SystemCategoryTemplatesXmlFilename))
            {
                Log.Debug($"{PathResolver.SystemCategoryTemplatesXmlFilename}: System template config file not found");
                return;
            }

            try
            {
                if (!Directory.Exists(PathResolver.UserConfigurationRootDir))
                    Directory.CreateDirectory(PathResolver.UserConfigurationRootDir);

                if (File.Exists(PathResolver.UserCategoryConfigXmlFilename))
                {
                    // The read-only flag is cleared first because File.Delete throws on a
                    // read-only file.
                    DeploymentHelper.ClearReadOnly(PathResolver.UserCategoryConfigXmlFilename);
                    File.Delete(PathResolver.UserCategoryConfigXmlFilename);
                }

                XElement systemConfig = XElement.Load(PathResolver.SystemCategoryTemplatesXmlFilename);
                systemConfig.Save(PathResolver.UserCategoryConfigXmlFilename);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Error creating user template config file");
            }
        }

        /// <summary>
        /// Returns the items listed under one category in the user XML, in XML order, with
        /// IsFavorite set from the Favorites category. An unknown category, a listed template with
        /// no row or an XML error gives fewer or no items rather than an exception.
        /// </summary>
        public List<ExcelTemplateLibraryItem> GetTemplatesInCategory(string categoryFilename)
        {
            List<ExcelTemplateLibraryItem> results = new List<ExcelTemplateLibraryItem>();

            DataRow catRow = CategoriesTable.Rows.Find(categoryFilename);

            if (catRow != null)
            {
                try
                {
                    XElement xelem = XElement.Load(PathResolver.UserCategoryConfigXmlFilename);
                    var cats = xelem.Element("Categories");

                    bool isSystemCat = false;
                    // This folder comparison is case-sensitive, unlike getAttributesForConfigFile,
                    // so the category path must match SystemExcelTemplatesDir in exact case to
                    // count as system.
                    if (String.Compare(Path.GetDirectoryName(categoryFilename), PathResolver.SystemExcelTemplatesDir) == 0)
                        isSystemCat = true;

                    // Favorites are looked up under the Favorites category with the IsSystem flag
                    // of the Favorites category itself, and each one is turned into a full path that
                    // IsFavorite is checked against.
                    bool isSystemFav;
                    getAttributesForConfigFile(PathResolver.SystemCategoryFavoritesFilename, out isSystemFav);
                    var favTemps = from favTemp in cats.Elements("Category").Elements("Template")
                                   where String.Compare(favTemp.Parent.Attribute("Filename").Value, Path.GetFileName(PathResolver.SystemCategoryFavoritesFilename), true) == 0
                                   && Convert.ToBoolean(favTemp.Parent.Attribute("IsSystem").Value) == isSystemFav
                                   select favTemp;

                    // Holds full paths so each can be compared directly with an item's Filename
                    // key; the comparison is case-sensitive.
                    HashSet<string> favs = new HashSet<string>();

                    foreach (var temp in favTemps)
                    {
                        var filename = Path.Combine(Convert.ToBoolean(temp.Attribute("IsSystem").Value) ? PathResolver.SystemExcelTemplatesDir : PathResolver.ExcelTemplatesDir, temp.Attribute("Filename").Value);
                        favs.Add(filename);
                    }

                    // The parent category must match the exact file name and the system flag
                    // worked out above.
                    var results1 = from result in cats.Elements("Category").Elements("Template")
                                   where result.Parent.Attribute("Filename").Value == Path.GetFileName(categoryFilename) && Convert.ToBoolean(result.Parent.Attribute("IsSystem").Value) == isSystemCat
                                   select result;

                    foreach (var m in results1)
                    {
                        var filename = Path.Combine(Convert.ToBoolean(m.Attribute("IsSystem").Value) ? PathResolver.SystemExcelTemplatesDir : PathResolver.ExcelTemplatesDir, m.Attribute("Filename").Value);
                        // XML entries whose file has no template row, such as a deleted template,
                        // are skipped.
                        DataRow itemData = TemplatesTable.Rows.Find(filename);
                        if (itemData != null)
                        {
                            ExcelTemplateLibraryItem item = (ExcelTemplateLibraryItem)itemData["LibraryItem"];
                            // IsFavorite is written onto the shared item stored in the row, so
                            // every holder of that item sees the change.
                            item.IsFavorite = favs.Contains(item.Filename);
                            results.Add(item);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "GetTemplatesInCategory error");
                }
            }

            return results;
        }

        /// <summary>
        /// Replaces the category's Template list in the user XML with the given items, in list
        /// order, and saves. Nothing is written when the category has no row.
        /// </summary>
        public void SaveTemplatesInCategory(List<ExcelTemplateLibraryItem> templates, string categoryFilename)
        {
            if (CategoriesTable.Rows.Find(categoryFilename) != null)
            {
                try
                {
                    XElement xelem = XElement.Load(PathResolver.UserCategoryConfigXmlFilename);
                    var cats = xelem.Element("Categories");

                    bool isSystemCat = false;
                    if (String.Compare(Path.GetDirectoryName(categoryFilename), PathResolver.SystemExcelTemplatesDir) == 0)
                        isSystemCat = true;

                    // Templates are removed from every Category with that file name, whatever its
                    // IsSystem flag, before the new list is added to the one matching both.
                    cats.Elements("Category").Elements("Template").Where(result => result.Parent.Attribute("Filename").Value == Path.GetFileName(categoryFilename)).Remove();

                    var resultCat = from result in cats.Elements("Category")
                                    where result.Attribute("Filename").Value == Path.GetFileName(categoryFilename) && Convert.ToBoolean(result.Attribute("IsSystem").Value) == isSystemCat
                                    select result;

                    // If no Category element matches, the removal above is still saved and no
                    // templates are added.
                    if (resultCat.Count() > 0)
                    {
                        var cat = resultCat.First();
                        foreach (ExcelTemplateLibraryItem li in templates)
                        {
                            var isSysTemplate = false;
                            if (String.Compare(Path.GetDirectoryName(li.Filename), PathResolver.SystemExcelTemplatesDir) == 0)
                                isSysTemplate = true;

                            // Each template is stored as its file name plus whether its folder
                            // equals SystemExcelTemplatesDir, compared case-sensitively.
                            cat.Add(new XElement("Template", new XAttribute("Filename", Path.GetFileName(li.Filename)), new XAttribute("IsSystem", isSysTemplate)));
                        }
                    }

                    xelem.Save(PathResolver.UserCategoryConfigXmlFilename);
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "SetTemplatesInCategory error");
                }
            }
        }

        /// <summary>
        /// Leaves one category, and optionally one template inside it, as the only elements with a
        /// Selected attribute in the user XML.
        /// </summary>
        public void SaveSelectedTemplate(string categoryFilename, string templateFilename)
        {
            try
            {
                bool isSystemCat;
                XElement xelem = XElement.Load(PathResolver.UserCategoryConfigXmlFilename);
                var cats = xelem.Element("Categories");

                // remove selected attribute for all
                cats.Descendants().Attributes("Selected").Select(selatt => selatt).Remove();

                // add selected attribute
                categoryFilename = getAttributesForConfigFile(categoryFilename, out isSystemCat);

                var results = from cat in cats.Elements("Category")
                              where (string.Compare(cat.Attribute("Filename").Value, categoryFilename, true) == 0) && (Convert.ToBoolean(cat.Attribute("IsSystem").Value) == isSystemCat)
                              select cat;

                if (results.Count() > 0)
                {
                    var resultCat = results.First();

                    // Every Selected attribute was removed above, so this Add cannot meet an
                    // existing attribute of the same name, which XElement.Add would reject.
                    resultCat.Add(new XAttribute("Selected", Convert.ToString(true)));

                    // A null or empty template name leaves only the category selected; a template
                    // not listed in that category is not marked.
                    if (!string.IsNullOrEmpty(templateFilename))
                    {
                        bool isSystemTemp = false;
                        templateFilename = getAttributesForConfigFile(templateFilename, out isSystemTemp);
                        var templateResults = from temp in resultCat.Elements("Template")
                                              where (string.Compare(temp.Attribute("Filename").Value, templateFilename, true) == 0) && (Convert.ToBoolean(temp.Attribute("IsSystem").Value) == isSystemTemp)
                                              select temp;

                        if (templateResults.Count() > 0)
                        {
                            var resultTemplate = templateResults.First();

                            resultTemplate.Add(new XAttribute("Selected", Convert.ToString(true)));
                        }
                    }
                }

                xelem.Save(PathResolver.UserCategoryConfigXmlFilename);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "SetSelectedTemplate error");
            }
        }

        public void GetUserConfigSelectedTemplate(out string categoryFilename, out string templateFilename)
        {
            getConfigSelectedTemplate(PathResolver.UserCategoryConfigXmlFilename, out categoryFilename, out templateFilename);
        }

        public void GetSystemConfigSelectedTemplate(out string categoryFilename, out string templateFilename)
        {
            getConfigSelectedTemplate(PathResolver.SystemCategoryTemplatesXmlFilename, out categoryFilename, out templateFilename);
        }

        /// <summary>
        /// A selected template wins, and both its path and its parent category's path are returned.
        /// Otherwise the first selected category is used, and its path is returned only when its
        /// IsSystem is true. Both outputs stay empty when nothing is selected or the file cannot be
        /// read.
        /// </summary>
        private void getConfigSelectedTemplate(string configFilename, out string categoryFilename, out string templateFilename)
        {
            // Set before the try so the out parameters have a value even when loading fails.
            categoryFilename = string.Empty;
            templateFilename = string.Empty;

            try
            {
                XElement xelem = XElement.Load(configFilename);
                var cats = xelem.Element("Categories");

                // Descendants finds Template elements at any depth under Categories; a Selected
                // value that is not a boolean throws and ends in the catch.
                var templateQry = from temps in cats.Descendants("Template")
                                  where temps.Attribute("Selected") != null && Convert.ToBoolean(temps.Attribute("Selected").Value)
                                  select temps;

                if (templateQry.Count() > 0)
                {
                    var selectedTemplate = templateQry.First();

                    // The template's parent element gives the category, so the category path is
                    // recovered without its own Selected flag.
                    var catElm = selectedTemplate.Parent;

                    string dir = PathResolver.ExcelTemplatesDir;
                    if (Convert.ToBoolean(selectedTemplate.Attribute("IsSystem").Value))
                        dir = PathResolver.SystemExcelTemplatesDir;

                    templateFilename = Path.Combine(dir, selectedTemplate.Attribute("Filename").Value);

                    string catDir = PathResolver.ExcelTemplatesDir;
                    if (Convert.ToBoolean(catElm.Attribute("IsSystem").Value))
                        catDir = PathResolver.SystemExcelTemplatesDir;

                    categoryFilename = Path.Combine(catDir, catElm.Attribute("Filename").Value);
                }
                else
                {
                    var catQry = from cat in cats.Elements("Category")
                                 where cat.Attribute("Selected") != null && Convert.ToBoolean(cat.Attribute("Selected").Value)
                                 select cat;

                    if (catQry.Count() > 0)
                    {
                        var selectedCat = catQry.First();

                        if (Convert.ToBoolean(selectedCat.Attribute("IsSystem").Value))
                            categoryFilename = Path.Combine(PathResolver.SystemExcelTemplatesDir, selectedCat.Attribute("Filename").Value);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "getConfigSelectedTemplate error");
            }
        }

        /// <summary>
        /// Returns the system XML's Version attribute, or 0.0 when the file, the attribute or its
        /// format is bad, so callers get a value without handling exceptions.
        /// </summary>
        public Version ReadInstalledVersion()
        {
            Version ver = new Version();
            try
            {
                var xelem = XElement.Load(PathResolver.SystemCategoryTemplatesXmlFilename);
                ver = new Version(xelem.Attribute("Version").Value);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Failed to read template version from config file");
            }

            return ver;
        }

        /// <summary>
        /// Reads the current favorites, appends the template's row item and rewrites the whole
        /// Favorites list. Returns without change when the template is already a favorite, compared
        /// ignoring case, or has no row.
        /// </summary>
        public void AddToFavorites(string templateFilename)
        {
            // if template is already in favorites, exit
            List<ExcelTemplateLibraryItem> templates = GetTemplatesInCategory(PathResolver.SystemCategoryFavoritesFilename);
            if (templates.FirstOrDefault(s => string.Compare(s.Filename, templateFilename, true) == 0) != null)
                return;

            // gats the actual template item to store in the Favorites category in the config file
            ExcelTemplateLibraryItem ti = null;
            DataRow row = templatesTable.Rows.Find(templateFilename);
            if (row != null)
                ti = row["LibraryItem"] as ExcelTemplateLibraryItem;

            if (ti == null)
                return;
            ti.IsFavorite = true;

            // add it to the category
            templates.Add(ti);

            // The save replaces the list, so the existing favorites are written back along with
            // the new one.
            SaveTemplatesInCategory(templates, PathResolver.SystemCategoryFavoritesFilename);
        }

        /// <summary>
        /// Removes every favorite with that path, ignoring case, clears IsFavorite on the row item
        /// if one exists, and rewrites the Favorites list even when nothing was removed.
        /// </summary>
        public void RemoveFromFavorites(string templateFilename)
        {
            List<ExcelTemplateLibraryItem> templates = GetTemplatesInCategory(PathResolver.SystemCategoryFavoritesFilename);
            templates.RemoveAll(s => string.Compare(s.Filename, templateFilename, true) == 0);

            ExcelTemplateLibraryItem ti = null;
            DataRow row = templatesTable.Rows.Find(templateFilename);
            if (row != null)
                ti = row["LibraryItem"] as ExcelTemplateLibraryItem;

            if (ti != null)
                ti.IsFavorite = false;

            SaveTemplatesInCategory(templates, PathResolver.SystemCategoryFavoritesFilename);
        }
    }
}
