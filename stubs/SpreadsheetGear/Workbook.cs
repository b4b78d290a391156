// Replacement for SpreadsheetGear written for this project (not the commercial engine): the members
// JalveVel calls, over ClosedXML. Workbook sets, workbooks, names and the shared enums. ClosedXML writes
// only OpenXML, so every save writes an .xlsx package whatever FileFormat is asked; .xls files are refused.
using System.Data;
using System.Threading;
using ClosedXML.Excel;
using SpreadsheetGear.Data;

namespace SpreadsheetGear;

public enum ValueType { Empty, Number, Text, Logical, Error }
public enum ValueError { Null, Div0, Value, Ref, Name, Num, NA }
public enum PasteType { All, Formulas, Values, Formats }
/// <summary>
/// Only None exists here; SpreadsheetGear's PasteOperation also offers Add, Subtract, Multiply and
/// Divide.
/// </summary>
public enum PasteOperation { None }
public enum ReferenceStyle { A1, R1C1 }
public enum SortOrder { Ascending, Descending }
public enum SortDataOption { SortNormal, TextAsNumbers, Normal = SortNormal }
public enum SortOrientation { Rows, Columns }
public enum FindLookIn { Formulas, Values }
public enum LookAt { Whole, Part }
public enum SearchOrder { ByRows, ByColumns }
/// <summary>
/// Only Next exists here; SpreadsheetGear's SearchDirection also has Previous.
/// </summary>
public enum SearchDirection { Next }
public enum FileFormat { Excel8, OpenXMLWorkbook, OpenXMLWorkbookMacroEnabled }
/// <summary>
/// Only Up exists here; SpreadsheetGear can also shift cells left on delete.
/// </summary>
public enum DeleteShiftDirection { Up }
/// <summary>
/// Only Right exists here; SpreadsheetGear can also shift cells down on insert.
/// </summary>
public enum InsertShiftDirection { Right }
/// <summary>
/// SpreadsheetGear also has VeryHidden, which this stub lacks.
/// </summary>
public enum SheetVisibility { Visible, Hidden }

public struct Color { internal int Argb; internal Color(int argb) { Argb = argb; } }
/// <summary>
/// Black is the only named color here, unlike SpreadsheetGear's Colors, which has many.
/// </summary>
public static class Colors { public static Color Black => new Color(unchecked((int)0xFF000000)); }

public sealed class SortKey
{
    internal readonly int Key; internal readonly SortOrder Order; internal readonly SortDataOption Option;
    public SortKey(int key, SortOrder order, SortDataOption dataOption) { Key = key; Order = order; Option = dataOption; }
}

public static class Factory
{
    // Records the key; this replacement has no licensing of its own and checks nothing.
    internal static string SignedLicense { get; private set; }
    public static void SetSignedLicense(string signedLicense) => SignedLicense = signedLicense;
    public static IWorkbookSet GetWorkbookSet() => new WorkbookSet();
    public static IWorkbook GetWorkbook(string filename)
    {
        if (Path.GetExtension(filename).Equals(".xls", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException("Excel 97-2003 (.xls) workbooks are not supported: " + filename);
        using var fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var wb = (Workbook)new WorkbookSet().Workbooks.OpenFromStream(fs);
        wb.FullName = filename;
        if (Path.GetExtension(filename).Equals(".xlsm", StringComparison.OrdinalIgnoreCase)) wb.FileFormat = FileFormat.OpenXMLWorkbookMacroEnabled;
        return wb;
    }
}

public interface IWorkbookSet
{
    IWorkbooks Workbooks { get; }
    ReferenceStyle ReferenceStyle { get; set; }
    void GetLock();
    void ReleaseLock();
    void Calculate();
}

public interface IWorkbooks { IWorkbook OpenFromStream(Stream stream); }

// The set's lock is re-entrant and owned by the thread that took it, as the callers nest it.
sealed class WorkbookSet : IWorkbookSet, IWorkbooks
{
    internal readonly List<Workbook> Open = new();
    public IWorkbooks Workbooks => this;
    public ReferenceStyle ReferenceStyle { get; set; }
    public void GetLock() => Monitor.Enter(this);
    public void ReleaseLock() => Monitor.Exit(this);
    public void Calculate() { foreach (var wb in Open) wb.X.RecalculateAllFormulas(); }
    public IWorkbook OpenFromStream(Stream stream)
    {
        var bytes = new MemoryStream();
        if (stream.CanSeek) stream.Position = 0;
        stream.CopyTo(bytes);
        var wb = new Workbook(this, new XLWorkbook(new MemoryStream(bytes.ToArray())));
        Charts.Chart.Load(wb, bytes.ToArray());
        return wb;
    }
}

public interface IWorkbookWindowInfo { bool DisplayWorkbookTabs { set; } }
public interface ISheets { bool Contains(ISheet sheet); }
public interface IWorksheets : IEnumerable<IWorksheet>
{
    IWorksheet this[string name] { get; }
    IWorksheet this[int index] { get; }
    int Count { get; }
    IWorksheet Add();
}

public interface IWorkbook
{
    IWorkbookSet WorkbookSet { get; }
    IWorksheets Worksheets { get; }
    ISheets Sheets { get; }
    INames Names { get; }
    string FullName { get; set; }
    string Name { get; }
    FileFormat FileFormat { get; }
    ISheet ActiveSheet { get; }
    IWorksheet ActiveWorksheet { get; }
    IWorkbookWindowInfo WindowInfo { get; }
    DateTime NumberToDateTime(double serial);
    double DateTimeToNumber(DateTime date);
    void SaveAs(string filename, FileFormat fileFormat);
    void SaveToStream(Stream stream, FileFormat fileFormat);
    DataSet GetDataSet(string reference, GetDataFlags flags);
    void Close();
}

sealed class Workbook : IWorkbook, IWorksheets, ISheets, IWorkbookWindowInfo
{
    internal readonly WorkbookSet Set;
    internal readonly XLWorkbook X;
    readonly Dictionary<IXLWorksheet, Worksheet> sheets = new();
    internal Workbook(WorkbookSet set, XLWorkbook x) { Set = set; X = x; set.Open.Add(this); }
    internal Worksheet Wrap(IXLWorksheet ws)
    {
        if (!sheets.TryGetValue(ws, out var w)) sheets[ws] = w = new Worksheet(this, ws);
        return w;
    }
    internal void Forget(IXLWorksheet ws) => sheets.Remove(ws);

    public IWorkbookSet WorkbookSet => Set;
    public IWorksheets Worksheets => this;
    public ISheets Sheets => this;
    public INames Names => new Names(this, null);
    public string FullName { get; set; } = "";
    public string Name => Path.GetFileName(FullName);
    public FileFormat FileFormat { get; internal set; } = FileFormat.OpenXMLWorkbook;
    public ISheet ActiveSheet => ActiveWorksheet;
    public IWorksheet ActiveWorksheet => Wrap(X.Worksheets.FirstOrDefault(w => w.TabActive) ?? X.Worksheet(1));
    public IWorkbookWindowInfo WindowInfo => this;
    public bool DisplayWorkbookTabs { get; set; } // kept in memory: ClosedXML has no workbook view setting for it

    // 1900 date system: serial 1 is 1900-01-01 and Excel's phantom 1900-02-29 is serial 60; from
    // 1900-03-01 on this is the OLE automation date.
    public DateTime NumberToDateTime(double serial) => serial < 61 ? new DateTime(1899, 12, 31).AddDays(serial < 60 ? serial : serial - 1) : DateTime.FromOADate(serial);
    public double DateTimeToNumber(DateTime date) => date < new DateTime(1900, 3, 1) ? (date - new DateTime(1899, 12, 31)).TotalDays : date.ToOADate();

    public void SaveAs(string filename, FileFormat fileFormat)
    {
        using (var fs = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite)) SaveToStream(fs, fileFormat);
        FullName = filename;
    }
    // Formula results are computed and stored with the formulas.
    public void SaveToStream(Stream stream, FileFormat fileFormat) => X.SaveAs(stream, new SaveOptions { EvaluateFormulasBeforeSaving = true });
    public void Close() { Set.Open.Remove(this); X.Dispose(); }

    // One table from the reference: the first row gives the column names unless NoColumnHeaders
    // (ColumnN where a name is blank or taken).
    public DataSet GetDataSet(string reference, GetDataFlags flags)
    {
        var range = (Range)ActiveWorksheet.EvaluateRange(reference);
        var table = new DataTable(range.Sheet.Name);
        bool headers = (flags & GetDataFlags.NoColumnHeaders) == 0, text = (flags & GetDataFlags.FormattedText) != 0;
        for (int c = 0; c < range.ColumnCount; c++)
        {
            string h = headers ? range[0, c].Text : "";
            table.Columns.Add(h.Length > 0 && !table.Columns.Contains(h) ? h : "Column" + (c + 1), text ? typeof(string) : typeof(object));
        }
        for (int r = headers ? 1 : 0; r < range.RowCount; r++)
            table.Rows.Add(Enumerable.Range(0, range.ColumnCount).Select(c => text ? range[r, c].Text : range[r, c].Value ?? DBNull.Value).ToArray());
        var set = new DataSet();
        set.Tables.Add(table);
        return set;
    }

    // IWorksheets and ISheets: lookups by name give null when there is no such sheet.
    public IWorksheet this[string name] => X.TryGetWorksheet(name, out var ws) ? Wrap(ws) : null;
    public IWorksheet this[int index] => Wrap(X.Worksheet(index + 1));
    public int Count => X.Worksheets.Count;
    public IWorksheet Add()
    {
        int n = X.Worksheets.Count + 1;
        while (X.TryGetWorksheet("Sheet" + n, out _)) n++;
        return Wrap(X.AddWorksheet("Sheet" + n));
    }
    public bool Contains(ISheet sheet) => sheet is Worksheet w && X.Worksheets.Contains(w.X);
    public IEnumerator<IWorksheet> GetEnumerator() => X.Worksheets.Select(Wrap).Cast<IWorksheet>().ToList().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public interface INames : IEnumerable<IName>
{
    IName this[string name] { get; }
    IName this[int index] { get; }
    int Count { get; }
    IName Add(string name, string refersTo);
}

public interface IName
{
    string Name { get; }
    string Comment { get; set; }
    string RefersTo { set; }
    IRange RefersToRange { get; }
    void Delete();
}

// Names of a workbook (all of them, sheet-level ones as 'Sheet'!Name) or of one worksheet.
sealed class Names : INames
{
    readonly Workbook book; readonly Worksheet sheet;
    internal Names(Workbook book, Worksheet sheet) { this.book = book; this.sheet = sheet; }
    IEnumerable<DefinedName> All => sheet != null ? Scoped(sheet)
        : book.X.DefinedNames.Select(n => new DefinedName(book, null, n)).Concat(book.Worksheets.SelectMany(w => Scoped((Worksheet)w)));
    IEnumerable<DefinedName> Scoped(Worksheet w) => w.X.DefinedNames.Select(n => new DefinedName(book, w, n));

    public IName this[string name]
    {
        get
        {
            int bang = name.LastIndexOf('!');
            var w = bang < 0 ? sheet : (Worksheet)book.Worksheets[name.Substring(0, bang).Trim('\'')];
            string n = name.Substring(bang + 1);
            if (w != null && w.X.DefinedNames.Contains(n)) return new DefinedName(book, w, w.X.DefinedNames.DefinedName(n));
            return bang < 0 && book.X.DefinedNames.Contains(n) ? new DefinedName(book, null, book.X.DefinedNames.DefinedName(n)) : null;
        }
    }
    public IName this[int index] => All.ElementAt(index);
    public int Count => All.Count();
    public IName Add(string name, string refersTo)
    {
        var names = sheet?.X.DefinedNames ?? book.X.DefinedNames;
        if (names.Contains(name)) names.Delete(name);
        string f = refersTo.TrimStart('=');
        return new DefinedName(book, sheet, names.Add(name, f.Length == 0 ? "\"\"" : f));
    }
    public IEnumerator<IName> GetEnumerator() => All.Cast<IName>().ToList().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

sealed class DefinedName : IName
{
    readonly Workbook book; readonly Worksheet scope; readonly IXLDefinedName x;
    internal DefinedName(Workbook book, Worksheet scope, IXLDefinedName x) { this.book = book; this.scope = scope; this.x = x; }
    public string Name => scope == null ? x.Name : scope.QuotedName + "!" + x.Name;
    public string Comment { get => x.Comment; set => x.Comment = value; }
    public string RefersTo { set => x.RefersTo = value.TrimStart('='); }
    public IRange RefersToRange
    {
        get
        {
            var ranges = x.Ranges.ToList();
            if (ranges.Count == 0) return null;
            var ws = book.Wrap(ranges[0].Worksheet);
            return new Range(ws, ranges.Where(r => r.Worksheet == ranges[0].Worksheet).Select(r => Range.AreaOf(r.RangeAddress)));
        }
    }
    public void Delete() => (scope?.X.DefinedNames ?? book.X.DefinedNames).Delete(x.Name);
}
