// Replacement for SpreadsheetGear written for this project (not the commercial engine): IRange over
// ClosedXML. Rows and columns are zero-based; a range is one or more rectangular areas of one sheet.
using System.Collections;
using System.Data;
using System.Text.RegularExpressions;
using System.Globalization;
using ClosedXML.Excel;
using SpreadsheetGear.Data;

namespace SpreadsheetGear;

public interface IFont { bool Bold { set; } Color Color { set; } }
public interface IInterior { Color Color { set; } }
public interface IAreas : IEnumerable { IRange this[int index] { get; } }

public interface IRange : IEnumerable
{
    IRange this[int row, int column] { get; }
    IRange this[int row1, int column1, int row2, int column2] { get; }
    IRange this[string address] { get; }
    object Value { get; set; }
    string Text { get; }
    string Formula { get; set; }
    string FormulaR1C1 { set; }
    bool HasFormula { get; }
    ValueType ValueType { get; }
    int Row { get; }
    int Column { get; }
    int RowCount { get; }
    int ColumnCount { get; }
    IRange EntireRow { get; }
    IRange EntireColumn { get; }
    IRange Cells { get; }
    IRange Rows { get; }
    IRange Columns { get; }
    IAreas Areas { get; }
    IWorksheet Worksheet { get; }
    IWorkbookSet WorkbookSet { get; }
    string Address { get; }
    double ColumnWidth { get; set; }
    bool Hidden { get; set; }
    bool WrapText { get; set; }
    bool WrapTextDefined { get; }
    IFont Font { get; }
    IInterior Interior { get; }
    IRange Intersect(IRange range);
    IRange Union(IRange range);
    IRange Subtract(IRange range);
    IRange Offset(int rowOffset, int columnOffset);
    string GetAddress(bool rowAbsolute, bool columnAbsolute, ReferenceStyle referenceStyle, bool external, IRange relativeTo = null);
    void Copy(IRange destination);
    void Copy(IRange destination, PasteType pasteType, PasteOperation pasteOperation, bool skipBlanks, bool transpose);
    IRange Find(string what);
    IRange Find(string what, IRange after, FindLookIn lookIn, LookAt lookAt, SearchOrder searchOrder, SearchDirection searchDirection, bool matchCase);
    void Sort(SortOrientation orientation, bool ignoreCase, params SortKey[] keys);
    void FillDown();
    void FillRight();
    void Clear();
    void ClearContents();
    void ClearFormats();
    void Delete();
    void Delete(DeleteShiftDirection shiftDirection);
    void Insert(InsertShiftDirection shiftDirection);
    void AutoFilter();
    void AutoFit();
    void Select();
    void CopyFromDataTable(DataTable dataTable, SetDataFlags flags);
}

readonly record struct Area(int R1, int C1, int R2, int C2)
{
    internal const int MaxRow = 1048575, MaxColumn = 16383;
    internal int Rows => R2 - R1 + 1;
    internal int Cols => C2 - C1 + 1;
    internal Area? Intersect(Area b)
    {
        var a = new Area(Math.Max(R1, b.R1), Math.Max(C1, b.C1), Math.Min(R2, b.R2), Math.Min(C2, b.C2));
        return a.R1 <= a.R2 && a.C1 <= a.C2 ? a : null;
    }
}

sealed class Range : IRange, IAreas, IFont, IInterior
{
    internal readonly Worksheet Sheet;
    internal readonly List<Area> List;
    readonly int mode; // what enumeration yields: 0 cells, 1 rows, 2 columns, 3 areas
    internal Range(Worksheet sheet, IEnumerable<Area> areas, int mode = 0) { Sheet = sheet; List = areas.ToList(); this.mode = mode; }
    internal Range(Worksheet sheet, Area area) : this(sheet, new[] { area }) { }
    internal static Area AreaOf(IXLRangeAddress a) => new(a.FirstAddress.RowNumber - 1, a.FirstAddress.ColumnNumber - 1, a.LastAddress.RowNumber - 1, a.LastAddress.ColumnNumber - 1);

    Area A => List[0];
    IXLWorksheet XlSheet => Sheet.X;
    IXLCell TopLeft => XlSheet.Cell(A.R1 + 1, A.C1 + 1);
    IXLRange ToXlRange(Area a) => XlSheet.Range(a.R1 + 1, a.C1 + 1, a.R2 + 1, a.C2 + 1);
    IEnumerable<IXLCell> AllCells => List.Select(Used).SelectMany(a => Enumerable.Range(a.R1, a.Rows).SelectMany(r => Enumerable.Range(a.C1, a.Cols).Select(c => XlSheet.Cell(r + 1, c + 1))));
    // Whole rows or columns are cut to the used part of the sheet when walked cell by cell.
    Area Used(Area a)
    {
        int lr = (XlSheet.LastRowUsed()?.RowNumber() ?? 1) - 1, lc = (XlSheet.LastColumnUsed()?.ColumnNumber() ?? 1) - 1;
        return new Area(a.R1, a.C1, a.R2 == Area.MaxRow ? Math.Max(a.R1, lr) : a.R2, a.C2 == Area.MaxColumn ? Math.Max(a.C1, lc) : a.C2);
    }

    public IRange this[int row, int column] => new Range(Sheet, new Area(A.R1 + row, A.C1 + column, A.R1 + row, A.C1 + column));
    public IRange this[int row1, int column1, int row2, int column2] => new Range(Sheet, new Area(A.R1 + row1, A.C1 + column1, A.R1 + row2, A.C1 + column2));
    public IRange this[string address] => Sheet.EvaluateRange(address);
    IRange IAreas.this[int index] => new Range(Sheet, List[index]);

    // Cell values: numbers (dates as serials) as double, text as string, logicals as bool, errors as ValueError.
    internal static XLCellValue CellValue(IXLCell c) { try { return c.Value; } catch (Exception) { return c.CachedValue; } }
    static readonly XLError[] Errors = { XLError.NullValue, XLError.DivisionByZero, XLError.IncompatibleValue, XLError.CellReference, XLError.NameNotRecognized, XLError.NumberInvalid, XLError.NoValueAvailable };
    internal static XLError ToXL(ValueError e) => Errors[(int)e];
    internal static ValueType TypeOf(XLCellValue v) => v.Type switch
    {
        XLDataType.Blank => ValueType.Empty, XLDataType.Boolean => ValueType.Logical, XLDataType.Text => ValueType.Text,
        XLDataType.Error => ValueType.Error, _ => ValueType.Number
    };
    internal static object ToObject(XLCellValue v) => v.Type switch
    {
        XLDataType.Blank => null, XLDataType.Boolean => v.GetBoolean(), XLDataType.Text => v.GetText(),
        XLDataType.Error => (ValueError)Array.IndexOf(Errors, v.GetError()), _ => v.GetUnifiedNumber()
    };
    internal static void SetValue(IXLCell c, object o) => c.Value = o switch
    {
        null or DBNull => Blank.Value, ValueError e => ToXL(e), string s => s, bool b => b,
        DateTime d => d, _ => Convert.ToDouble(o, CultureInfo.InvariantCulture)
    };
    // ClosedXML has no PERCENTRANK. For a value of the array (how the reports use it) it is the share of
    // the other values that are smaller, truncated to three digits: written with functions ClosedXML has,
    // comparing the numbers themselves (r<>"" leaves out blank and text cells; r<x takes a blank as 0).
    static readonly Regex PercentRank = new(@"\bPERCENTRANK\(([^,()]+),([^,()]+)\)", RegexOptions.IgnoreCase);
    // "=..." is a formula in the given style; other text is entered as a number, logical or text.
    internal static void SetFormula(IXLCell c, string f, ReferenceStyle style)
    {
        if (f != null && f.Length > 1 && f[0] == '=')
        {
            // Suppose $1 is B1:B5 holding 1, 2, 3, 4 and 5, and $2 is 3. Two values are smaller,
            // so TRUNC(2/(5-1),3) gives 0.5, as Excel's PERCENTRANK would. A call with a third
            // significance argument, or with a comma or parenthesis inside an argument, does not
            // match, and it stays PERCENTRANK, which ClosedXML cannot evaluate.
            string formula = PercentRank.Replace(f.Substring(1), @"TRUNC(SUMPRODUCT(($1<$2)*($1<>""""))/(COUNT($1)-1),3)");
            if (style == ReferenceStyle.R1C1) c.FormulaR1C1 = formula; else c.FormulaA1 = formula;
        }
        else SetValue(c, string.IsNullOrEmpty(f) ? null : double.TryParse(f, NumberStyles.Float, CultureInfo.CurrentCulture, out var d) ? d : bool.TryParse(f, out var b) ? b : f);
    }
    static string TextOf(IXLCell c) { try { return c.GetFormattedString(CultureInfo.CurrentCulture); } catch (Exception) { return CellValue(c).ToString(CultureInfo.CurrentCulture); } }

    public object Value { get => ToObject(CellValue(TopLeft)); set { foreach (var c in AllCells) SetValue(c, value); } }
    public string Text => TextOf(TopLeft);
    public string Formula
    {
        get
        {
            var c = TopLeft;
            if (c.HasFormula) return "=" + (Sheet.Book.Set.ReferenceStyle == ReferenceStyle.R1C1 ? c.FormulaR1C1 : c.FormulaA1);
            return CellValue(c).IsBlank ? "" : CellValue(c).ToString(CultureInfo.CurrentCulture);
        }
        set { foreach (var c in AllCells) SetFormula(c, value, Sheet.Book.Set.ReferenceStyle); }
    }
    public string FormulaR1C1 { set { foreach (var c in AllCells) SetFormula(c, value, ReferenceStyle.R1C1); } }
    public bool HasFormula => TopLeft.HasFormula;
    public ValueType ValueType => TypeOf(CellValue(TopLeft));

    public int Row => A.R1;
    public int Column => A.C1;
    public int RowCount => A.Rows;
    public int ColumnCount => A.Cols;
    public IRange EntireRow => new Range(Sheet, List.Select(a => new Area(a.R1, 0, a.R2, Area.MaxColumn)));
    public IRange EntireColumn => new Range(Sheet, List.Select(a => new Area(0, a.C1, Area.MaxRow, a.C2)));
    public IRange Cells => new Range(Sheet, List);
    public IRange Rows => new Range(Sheet, List, 1);
    public IRange Columns => new Range(Sheet, List, 2);
    public IAreas Areas => new Range(Sheet, List, 3);
    public IWorksheet Worksheet => Sheet;
    public IWorkbookSet WorkbookSet => Sheet.Book.Set;
    public string Address => GetAddress(true, true, ReferenceStyle.A1, false);

    public IEnumerator GetEnumerator() => (mode switch
    {
        1 => List.SelectMany(a => Enumerable.Range(Used(a).R1, Used(a).Rows).Select(r => new Area(r, a.C1, r, a.C2))),
        2 => List.SelectMany(a => Enumerable.Range(Used(a).C1, Used(a).Cols).Select(c => new Area(a.R1, c, a.R2, c))),
        3 => List,
        _ => List.SelectMany(a => Used(a) is var u ? Enumerable.Range(u.R1, u.Rows).SelectMany(r => Enumerable.Range(u.C1, u.Cols).Select(c => new Area(r, c, r, c))) : null)
    }).Select(a => (IRange)new Range(Sheet, a)).GetEnumerator();

    public double ColumnWidth { get => XlSheet.Column(A.C1 + 1).Width; set { foreach (var a in List) XlSheet.Columns(a.C1 + 1, a.C2 + 1).Width = value; } }
    // Whole columns hide columns; anything else hides its rows.
    public bool Hidden
    {
        get => List.All(a => a.R1 == 0 && a.R2 == Area.MaxRow
            ? Enumerable.Range(a.C1 + 1, a.Cols).All(c => XlSheet.Column(c).IsHidden)
            : Enumerable.Range(a.R1 + 1, a.Rows).All(r => XlSheet.Row(r).IsHidden));
        set
        {
            foreach (var a in List)
            {
                if (a.R1 == 0 && a.R2 == Area.MaxRow) { var cols = XlSheet.Columns(a.C1 + 1, a.C2 + 1); if (value) cols.Hide(); else cols.Unhide(); }
                else { var rows = XlSheet.Rows(a.R1 + 1, a.R2 + 1); if (value) rows.Hide(); else rows.Unhide(); }
            }
        }
    }
    public bool WrapText { get => TopLeft.Style.Alignment.WrapText; set { foreach (var a in List) ToXlRange(a).Style.Alignment.WrapText = value; } }
    public bool WrapTextDefined => AllCells.Select(c => c.Style.Alignment.WrapText).Distinct().Count() <= 1;
    public IFont Font => this;
    public IInterior Interior => this;
    bool IFont.Bold { set { foreach (var a in List) ToXlRange(a).Style.Font.Bold = value; } }
    Color IFont.Color { set { foreach (var a in List) ToXlRange(a).Style.Font.FontColor = XLColor.FromArgb(value.Argb); } }
    Color IInterior.Color { set { foreach (var a in List) ToXlRange(a).Style.Fill.BackgroundColor = XLColor.FromArgb(value.Argb); } }

    public IRange Intersect(IRange range)
    {
        var o = (Range)range;
        var areas = o.Sheet != Sheet ? new List<Area>() : List.SelectMany(a => o.List.Select(b => a.Intersect(b))).Where(i => i != null).Select(i => i.Value).ToList();
        return areas.Count == 0 ? null : new Range(Sheet, areas);
    }
    public IRange Union(IRange range) => new Range(Sheet, List.Concat(((Range)range).List));
    public IRange Subtract(IRange range)
    {
        IEnumerable<Area> left = List;
        foreach (var b in ((Range)range).List) left = left.SelectMany(a => Minus(a, b)).ToList();
        return left.Any() ? new Range(Sheet, left) : null;
    }
    static IEnumerable<Area> Minus(Area a, Area b)
    {
        if (a.Intersect(b) is not Area i) { yield return a; yield break; }
        if (a.R1 < i.R1) yield return a with { R2 = i.R1 - 1 };
        if (i.R2 < a.R2) yield return a with { R1 = i.R2 + 1 };
        if (a.C1 < i.C1) yield return new Area(i.R1, a.C1, i.R2, i.C1 - 1);
        if (i.C2 < a.C2) yield return new Area(i.R1, i.C2 + 1, i.R2, a.C2);
    }
    public IRange Offset(int rowOffset, int columnOffset) => new Range(Sheet, List.Select(a => new Area(a.R1 + rowOffset, a.C1 + columnOffset, a.R2 + rowOffset, a.C2 + columnOffset)));

    public string GetAddress(bool rowAbsolute, bool columnAbsolute, ReferenceStyle referenceStyle, bool external, IRange relativeTo = null)
    {
        int rr = relativeTo?.Row ?? 0, rc = relativeTo?.Column ?? 0;
        string Ref(int r, int c) => referenceStyle == ReferenceStyle.A1
            ? (columnAbsolute ? "$" : "") + XLHelper.GetColumnLetterFromNumber(c + 1) + (rowAbsolute ? "$" : "") + (r + 1)
            : "R" + (rowAbsolute ? $"{r + 1}" : $"[{r - rr}]") + "C" + (columnAbsolute ? $"{c + 1}" : $"[{c - rc}]");
        return string.Join(",", List.Select(a => (external ? Sheet.QuotedName + "!" : "") + Ref(a.R1, a.C1) + (a.Rows == 1 && a.Cols == 1 ? "" : ":" + Ref(a.R2, a.C2))));
    }

    // Copy: the source is read first, then pasted at the destination, repeated over a destination
    // that is a whole multiple of it. Formulas keep their relative references (R1C1).
    sealed record Snap(string Formula, XLCellValue Value, IXLStyle Style);
    static Snap Take(IXLCell c, PasteType type) => new(c.HasFormula && type != PasteType.Values ? c.FormulaR1C1 : null,
        c.HasFormula && type != PasteType.Values ? default : CellValue(c), c.Style);
    static void Put(IXLCell t, Snap s, PasteType type)
    {
        if (type != PasteType.Formats) { if (s.Formula != null) t.FormulaR1C1 = s.Formula; else t.Value = s.Value; }
        if (type is PasteType.All or PasteType.Formats) t.Style = s.Style;
    }
    public void Copy(IRange destination) => Copy(destination, PasteType.All, PasteOperation.None, false, false);
    /// <summary>
    /// Only the first area of the source and of the destination is used. pasteOperation is never
    /// read, so values are always overwritten. SpreadsheetGear instead adds, subtracts, multiplies
    /// or divides into the destination when an operation is given.
    /// </summary>
    public void Copy(IRange destination, PasteType pasteType, PasteOperation pasteOperation, bool skipBlanks, bool transpose)
    {
        var dest = (Range)destination;
        Area s = Used(A), d = dest.A;
        var snaps = new Snap[s.Rows, s.Cols];
        for (int r = 0; r < s.Rows; r++)
            for (int c = 0; c < s.Cols; c++) snaps[r, c] = Take(XlSheet.Cell(s.R1 + r + 1, s.C1 + c + 1), pasteType);
        int br = transpose ? s.Cols : s.Rows, bc = transpose ? s.Rows : s.Cols;
        int rows = d.R2 < Area.MaxRow && d.Rows % br == 0 ? d.Rows : br, cols = d.C2 < Area.MaxColumn && d.Cols % bc == 0 ? d.Cols : bc;
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                var snap = transpose ? snaps[c % bc, r % br] : snaps[r % br, c % bc];
                if (skipBlanks && snap.Formula == null && snap.Value.IsBlank) continue;
                Put(dest.XlSheet.Cell(d.R1 + r + 1, d.C1 + c + 1), snap, pasteType);
            }
    }
    public void FillDown() { if (RowCount > 1) this[0, 0, 0, ColumnCount - 1].Copy(this[1, 0, RowCount - 1, ColumnCount - 1]); }
    public void FillRight() { if (ColumnCount > 1) this[0, 0, RowCount - 1, 0].Copy(this[0, 1, RowCount - 1, ColumnCount - 1]); }

    // Find: searches after `after` (the first cell when null), wrapping round to it last.
    public IRange Find(string what) => Find(what, null, FindLookIn.Formulas, LookAt.Part, SearchOrder.ByRows, SearchDirection.Next, false);
    /// <summary>
    /// searchDirection is never read, so the search always moves forward from after.
    /// SpreadsheetGear searches backward for SearchDirection.Previous.
    /// </summary>
    public IRange Find(string what, IRange after, FindLookIn lookIn, LookAt lookAt, SearchOrder searchOrder, SearchDirection searchDirection, bool matchCase)
    {
        var cells = List.Select(Used).SelectMany(a => searchOrder == SearchOrder.ByRows
            ? Enumerable.Range(a.R1, a.Rows).SelectMany(r => Enumerable.Range(a.C1, a.Cols).Select(c => (r, c)))
            : Enumerable.Range(a.C1, a.Cols).SelectMany(c => Enumerable.Range(a.R1, a.Rows).Select(r => (r, c)))).ToList();
        int start = after == null ? 0 : Math.Max(0, cells.IndexOf((after.Row, after.Column)));
        var cmp = matchCase ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase;
        for (int i = 1; i <= cells.Count; i++)
        {
            var (r, c) = cells[(start + i) % cells.Count];
            var cell = XlSheet.Cell(r + 1, c + 1);
            string text = lookIn == FindLookIn.Formulas && cell.HasFormula ? "=" + cell.FormulaA1 : TextOf(cell);
            if (lookAt == LookAt.Whole ? string.Equals(text, what, cmp) : text.IndexOf(what, cmp) >= 0) return new Range(Sheet, new Area(r, c, r, c));
        }
        return null;
    }

    // Sort: Rows reorders the rows of the first area by sheet columns as keys, Columns reorders its
    // columns by sheet rows. Stable; blanks go last either way; numbers before text before logicals.
    public void Sort(SortOrientation orientation, bool ignoreCase, params SortKey[] keys)
    {
        bool rows = orientation == SortOrientation.Rows;
        var a = Used(A);
        int n = rows ? a.Rows : a.Cols, m = rows ? a.Cols : a.Rows;
        IXLCell At(int i, int j) => rows ? XlSheet.Cell(a.R1 + i + 1, a.C1 + j + 1) : XlSheet.Cell(a.R1 + j + 1, a.C1 + i + 1);
        var text = StringComparer.Create(CultureInfo.CurrentCulture, ignoreCase);
        var key = keys.Select(k => Enumerable.Range(0, n).Select(i =>
        {
            object v = ToObject(CellValue(rows ? XlSheet.Cell(a.R1 + i + 1, k.Key + 1) : XlSheet.Cell(k.Key + 1, a.C1 + i + 1)));
            return k.Option == SortDataOption.TextAsNumbers && v is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out var d) ? d : v;
        }).ToArray()).ToArray();
        int Rank(object v) => v switch { double => 0, string => 1, bool => 2, ValueError => 3, _ => 4 };
        int Compare(int x, int y)
        {
            for (int k = 0; k < keys.Length; k++)
            {
                object p = key[k][x], q = key[k][y];
                int c = Rank(p) != Rank(q) ? Rank(p).CompareTo(Rank(q)) : p switch
                {
                    double dp => dp.CompareTo((double)q), string sp => text.Compare(sp, (string)q), bool bp => bp.CompareTo((bool)q), _ => 0
                };
                if (c != 0) return p == null || q == null || keys[k].Order == SortOrder.Ascending ? c : -c;
            }
            return 0;
        }
        var order = Enumerable.Range(0, n).OrderBy(i => i, Comparer<int>.Create(Compare)).ToArray();
        var snaps = order.Select(i => Enumerable.Range(0, m).Select(j => Take(At(i, j), PasteType.All)).ToArray()).ToArray();
        for (int i = 0; i < n; i++)
            if (order[i] != i)
                for (int j = 0; j < m; j++) Put(At(i, j), snaps[i][j], PasteType.All);
    }

    public void Clear() { foreach (var a in List) ToXlRange(a).Clear(); }
    public void ClearContents() { foreach (var a in List) ToXlRange(a).Clear(XLClearOptions.Contents); }
    public void ClearFormats() { foreach (var a in List) ToXlRange(a).Clear(XLClearOptions.NormalFormats); }
    public void Delete() => Delete(DeleteShiftDirection.Up);
    // Whole rows and columns are removed; other cells shift up. Lower areas go first.
    public void Delete(DeleteShiftDirection shiftDirection)
    {
        // shiftDirection is not read here, so a partial area always shifts the cells below it up,
        // whereas SpreadsheetGear shifts cells left when asked to.
        foreach (var a in List.OrderByDescending(a => a.R1).ThenByDescending(a => a.C1))
        {
            if (a.C1 == 0 && a.C2 == Area.MaxColumn) XlSheet.Rows(a.R1 + 1, a.R2 + 1).Delete();
            else if (a.R1 == 0 && a.R2 == Area.MaxRow) XlSheet.Columns(a.C1 + 1, a.C2 + 1).Delete();
            else ToXlRange(a).Delete(XLShiftDeletedCells.ShiftCellsUp);
        }
    }
    /// <summary>
    /// shiftDirection is ignored. Each area always has as many columns inserted before it as it is
    /// wide, whereas SpreadsheetGear shifts the range's cells down or right as the argument asks.
    /// </summary>
    public void Insert(InsertShiftDirection shiftDirection) { foreach (var a in List) ToXlRange(a).InsertColumnsBefore(a.Cols); }

    // Turns the sheet's filter off, or on over this header and the used rows below it.
    public void AutoFilter()
    {
        if (XlSheet.AutoFilter.IsEnabled) XlSheet.AutoFilter.Clear();
        else ToXlRange(A with { R2 = Math.Max(A.R2, (XlSheet.LastRowUsed()?.RowNumber() ?? 1) - 1) }).SetAutoFilter();
    }
    public void AutoFit() { foreach (var a in List.Select(Used)) XlSheet.Columns(a.C1 + 1, a.C2 + 1).AdjustToContents(a.R1 + 1, a.R2 + 1); }
    public void Select() { Sheet.Select(); TopLeft.SetActive(); }

    // The column names in the first row, then one row per table row.
    public void CopyFromDataTable(DataTable dataTable, SetDataFlags flags)
    {
        for (int c = 0; c < dataTable.Columns.Count; c++)
        {
            SetValue(XlSheet.Cell(A.R1 + 1, A.C1 + c + 1), dataTable.Columns[c].ColumnName);
            for (int r = 0; r < dataTable.Rows.Count; r++) SetValue(XlSheet.Cell(A.R1 + r + 2, A.C1 + c + 1), dataTable.Rows[r][c]);
        }
    }
}
