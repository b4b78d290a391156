// Replacement for SpreadsheetGear written for this project (not the commercial engine): worksheets and
// the Advanced.Cells value access, over ClosedXML.
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using SpreadsheetGear.Advanced.Cells;
using SpreadsheetGear.Shapes;

namespace SpreadsheetGear
{
    public interface ISheet
    {
        IWorkbook Workbook { get; }
        string Name { get; set; }
        void Select();
        void Delete();
    }

    public interface IAutoFilter { void ApplyFilter(); }
    public interface IWorksheetWindowInfo { int ScrollRow { set; } }

    public interface IWorksheet : ISheet
    {
        IWorkbookSet WorkbookSet { get; }
        IRange Cells { get; }
        IRange Range { get; }
        IRange UsedRange { get; }
        INames Names { get; }
        IShapes Shapes { get; }
        IAutoFilter AutoFilter { get; }
        bool AutoFilterMode { set; }
        /// <summary>
        /// This stub can only set Visible, while SpreadsheetGear's sheets can also report it. Any
        /// value other than Visible maps to Hidden in ClosedXML.
        /// </summary>
        SheetVisibility Visible { set; }
        IWorksheetWindowInfo WindowInfo { get; }
        object EvaluateValue(string formula);
        IRange EvaluateRange(string reference);
        void MoveAfter(ISheet sheet);
    }

    sealed partial class Worksheet : IWorksheet, IValues, IAutoFilter, IWorksheetWindowInfo
    {
        internal readonly Workbook Book;
        internal readonly IXLWorksheet X;
        internal Worksheet(Workbook book, IXLWorksheet x) { Book = book; X = x; }

        public IWorkbook Workbook => Book;
        public IWorkbookSet WorkbookSet => Book.Set;
        public string Name { get => X.Name; set => X.Name = value; }
        internal string QuotedName => Regex.IsMatch(X.Name, @"^[A-Za-z_][A-Za-z0-9_.]*$") ? X.Name : "'" + X.Name.Replace("'", "''") + "'";
        public void Select()
        {
            foreach (var w in Book.X.Worksheets) { w.TabActive = false; w.TabSelected = false; }
            X.TabActive = X.TabSelected = true;
        }
        public void Delete() { X.Delete(); Book.Forget(X); }
        public void MoveAfter(ISheet sheet)
        {
            int p = ((Worksheet)sheet).X.Position;
            X.Position = X.Position < p ? p : p + 1;
        }

        public IRange Cells => new Range(this, new Area(0, 0, Area.MaxRow, Area.MaxColumn));
        public IRange Range => Cells;
        public IRange UsedRange
        {
            get
            {
                var used = X.RangeUsed(XLCellsUsedOptions.Contents | XLCellsUsedOptions.NormalFormats);
                return used == null ? Cells[0, 0] : new Range(this, SpreadsheetGear.Range.AreaOf(used.RangeAddress));
            }
        }
        public INames Names => new Names(Book, this);
        public SheetVisibility Visible { set => X.Visibility = value == SheetVisibility.Visible ? XLWorksheetVisibility.Visible : XLWorksheetVisibility.Hidden; }
        public IWorksheetWindowInfo WindowInfo => this;
        public int ScrollRow { set => X.SheetView.TopLeftCellAddress = X.Cell(value + 1, 1).Address; }

        public IAutoFilter AutoFilter => X.AutoFilter.IsEnabled ? this : null;
        public bool AutoFilterMode { set { if (!value) X.AutoFilter.Clear(); } }
        public void ApplyFilter() => X.AutoFilter.Reapply();

        public object EvaluateValue(string formula) => SpreadsheetGear.Range.ToObject(X.Evaluate(formula.TrimStart('=')));

        // A reference or a defined name, in the set's reference style; null when it is neither.
        public IRange EvaluateRange(string reference)
        {
            reference = reference.Trim().TrimStart('=');
            var name = Names[reference];
            if (name != null) return name.RefersToRange;
            var areas = new List<Area>();
            Worksheet ws = this;
            foreach (string part in reference.Split(','))
            {
                string a = part.Trim();
                int bang = a.LastIndexOf('!');
                if (bang >= 0) { ws = (Worksheet)Book.Worksheets[a.Substring(0, bang).Trim('\'').Replace("''", "'")]; a = a.Substring(bang + 1); }
                if (ws == null) return null;
                if (Book.Set.ReferenceStyle == ReferenceStyle.R1C1) a = Regex.Replace(a, @"R(\d+)C(\d+)", m => XLHelper.GetColumnLetterFromNumber(int.Parse(m.Groups[2].Value)) + m.Groups[1].Value);
                if (!XLHelper.IsValidRangeAddress(a.Replace("$", ""))) return null;
                areas.Add(SpreadsheetGear.Range.AreaOf(ws.X.Range(a).RangeAddress));
            }
            return new Range(ws, areas);
        }

        // IValues: zero-based cells; an empty cell without a formula has no value (null).
        internal IXLCell Cell(int row, int column) => X.Cell(row + 1, column + 1);
        public IValue this[int row, int column]
        {
            get
            {
                var c = Cell(row, column);
                return c.HasFormula || !c.Value.IsBlank ? new Value(c) : null;
            }
        }
        public void SetNumber(int row, int column, double number) => Cell(row, column).Value = number;
        public void SetText(int row, int column, string text) => Cell(row, column).Value = text;
        public void SetLogical(int row, int column, bool logical) => Cell(row, column).Value = logical;
        public void SetError(int row, int column, ValueError error) => Cell(row, column).Value = SpreadsheetGear.Range.ToXL(error);
        public void SetFormula(int row, int column, string formula) => SpreadsheetGear.Range.SetFormula(Cell(row, column), formula, Book.Set.ReferenceStyle);
        public void Clear(int row, int column) => Cell(row, column).Clear(XLClearOptions.Contents);
        public bool IsValidNumber(double number) => !double.IsNaN(number) && !double.IsInfinity(number);
    }

    sealed class Value : IValue
    {
        readonly IXLCell cell;
        readonly XLCellValue v;
        internal Value(IXLCell cell) { this.cell = cell; v = SpreadsheetGear.Range.CellValue(cell); }
        public Advanced.Cells.ValueType Type => (Advanced.Cells.ValueType)SpreadsheetGear.Range.TypeOf(v);
        public double Number => v.IsUnifiedNumber ? v.GetUnifiedNumber() : double.NaN;
        public string Text => v.IsText ? v.GetText() : null;
        public bool Logical => v.IsBoolean && v.GetBoolean();
        public ValueError Error => (ValueError)SpreadsheetGear.Range.ToObject(v);
        public bool HasFormula => cell.HasFormula;
        public string Formula => cell.HasFormula ? "=" + cell.FormulaA1 : null;
    }
}

namespace SpreadsheetGear.Advanced.Cells
{
    public enum ValueType { Empty, Number, Text, Logical, Error }

    public interface IValue
    {
        ValueType Type { get; }
        double Number { get; }
        string Text { get; }
        bool Logical { get; }
        ValueError Error { get; }
        bool HasFormula { get; }
        string Formula { get; }
    }

    public interface IValues
    {
        IValue this[int row, int column] { get; }
        void SetNumber(int row, int column, double number);
        void SetText(int row, int column, string text);
        void SetLogical(int row, int column, bool logical);
        void SetError(int row, int column, ValueError error);
        void SetFormula(int row, int column, string formula);
        void Clear(int row, int column);
        bool IsValidNumber(double number);
    }
}
