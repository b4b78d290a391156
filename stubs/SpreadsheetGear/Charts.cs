// Replacement for SpreadsheetGear written for this project (not the commercial engine): charts, shapes,
// pictures and the data flags. ClosedXML keeps no chart objects: the charts of an opened workbook (their
// names and series references) are read from its package and then live only in memory, where the code
// fills them. A save writes the charts as the file had them, without the changes made here. Pictures
// are ClosedXML's.
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using SpreadsheetGear.Charts;
using SpreadsheetGear.Shapes;

namespace SpreadsheetGear.Data
{
    [Flags] public enum GetDataFlags { None = 0, FormattedText = 1, NoColumnHeaders = 2, NoColumnTypes = 4 }
    [Flags] public enum SetDataFlags { None = 0 }
}

namespace SpreadsheetGear
{
    sealed partial class Worksheet : IShapes
    {
        internal readonly Dictionary<string, Chart> Charts = new(StringComparer.OrdinalIgnoreCase);
        public IShapes Shapes => this;
        IShape IShapes.this[string name] =>
            X.Pictures.Contains(name) ? new Shape(X.Pictures.Picture(name), null) : Charts.TryGetValue(name, out var c) ? new Shape(null, c) : null;
    }
}

namespace SpreadsheetGear.Shapes
{
    public interface IShapes { IShape this[string name] { get; } }
    public interface IPictureFormat { }
    public interface IShape
    {
        IChart Chart { get; }
        IPictureFormat PictureFormat { get; }
    }

    sealed class Shape : IShape, IPictureFormat
    {
        internal readonly ClosedXML.Excel.Drawings.IXLPicture Picture;
        readonly Chart chart;
        internal Shape(ClosedXML.Excel.Drawings.IXLPicture picture, Chart chart) { Picture = picture; this.chart = chart; }
        public IChart Chart => chart;
        public IPictureFormat PictureFormat => Picture != null ? this : null;
    }
}

namespace SpreadsheetGear.Drawing
{
    public static class Color
    {
        public static global::SpreadsheetGear.Color GetSpreadsheetGearColor(System.Drawing.Color color) => new(color.ToArgb());
    }

    public static class Image
    {
        public static System.Drawing.Image GetImage(IPictureFormat pictureFormat)
        {
            var copy = new MemoryStream();
            var source = ((Shape)pictureFormat).Picture.ImageStream;
            source.Position = 0;
            source.CopyTo(copy);
            return System.Drawing.Image.FromStream(copy);
        }
    }
}

namespace SpreadsheetGear.Charts
{
    public enum AxisType { Category, Value }
    public enum MarkerStyle { None }
    public enum DataLabelPosition { Left }

    public interface IChartTitle { string Text { set; } }
    public interface IAxis { double MinimumScale { set; } double MaximumScale { set; } }
    public interface IAxes { IAxis this[AxisType axisType] { get; } }
    public interface IPoints { IPoint this[int index] { get; } }
    public interface IDataLabel { string Text { get; set; } DataLabelPosition Position { set; } bool ShowValue { set; } }
    public interface IPoint { bool HasDataLabel { set; } IDataLabel DataLabel { get; } }
    public interface IChart
    {
        IChartTitle ChartTitle { get; }
        ISeriesCollection SeriesCollection { get; }
        IAxes Axes { get; }
    }
    public interface ISeriesCollection
    {
        int Count { get; }
        ISeries this[int index] { get; }
        ISeries Add();
    }
    public interface ISeries
    {
        string Name { get; set; }
        object Values { get; set; }
        object XValues { get; set; }
        MarkerStyle MarkerStyle { set; }
        IPoints Points { get; }
        void Delete();
    }

    sealed class Chart : IChart, IChartTitle, ISeriesCollection, IAxes
    {
        internal readonly Worksheet Sheet;
        internal readonly List<Series> List = new();
        readonly Dictionary<AxisType, Axis> axes = new();
        internal Chart(Worksheet sheet) { Sheet = sheet; }
        public IChartTitle ChartTitle => this;
        public string Text { get; set; }
        public ISeriesCollection SeriesCollection => this;
        public IAxes Axes => this;
        public IAxis this[AxisType axisType] => axes.TryGetValue(axisType, out var a) ? a : axes[axisType] = new Axis();
        public int Count => List.Count;
        public ISeries this[int index] => List[index];
        public ISeries Add() { var s = new Series(this); List.Add(s); return s; }

        // The graphic frames of each sheet's drawing that hold a chart, by frame name, with the
        // series' name and their category and value references.
        internal static void Load(Workbook book, byte[] package)
        {
            using var doc = SpreadsheetDocument.Open(new MemoryStream(package), false);
            foreach (var sheet in doc.WorkbookPart.Workbook.Descendants<DocumentFormat.OpenXml.Spreadsheet.Sheet>())
            {
                if (doc.WorkbookPart.GetPartById(sheet.Id) is not WorksheetPart wp || wp.DrawingsPart is not DrawingsPart dp || book.Worksheets[sheet.Name] is not Worksheet ws) continue;
                foreach (var frame in dp.WorksheetDrawing.Descendants<DocumentFormat.OpenXml.Drawing.Spreadsheet.GraphicFrame>())
                {
                    string id = frame.Descendants<DocumentFormat.OpenXml.Drawing.Charts.ChartReference>().FirstOrDefault()?.Id;
                    if (id == null || dp.GetPartById(id) is not ChartPart cp) continue;
                    var chart = new Chart(ws);
                    foreach (var ser in cp.ChartSpace.Descendants().Where(e => e.LocalName == "ser"))
                    {
                        var s = (Series)chart.Add();
                        var tx = Part(ser, "tx");
                        s.Name = tx?.Descendants().FirstOrDefault(e => e.LocalName == "v")?.InnerText ?? (Ref(tx) is string f ? ws.EvaluateRange(f)?.Text : null);
                        s.XValues = Ref(Part(ser, "cat") ?? Part(ser, "xVal"));
                        s.Values = Ref(Part(ser, "val") ?? Part(ser, "yVal"));
                    }
                    ws.Charts[frame.NonVisualGraphicFrameProperties.NonVisualDrawingProperties.Name] = chart;
                }
            }
        }
        static OpenXmlElement Part(OpenXmlElement ser, string name) => ser.Elements().FirstOrDefault(e => e.LocalName == name);
        static string Ref(OpenXmlElement part) => part?.Descendants().FirstOrDefault(e => e.LocalName == "f") is OpenXmlElement f ? "=" + f.InnerText : null;
    }

    sealed class Axis : IAxis
    {
        public double MinimumScale { get; set; }
        public double MaximumScale { get; set; }
    }

    // Values and XValues read back as "=" and the reference when they were given a range.
    sealed class Series : ISeries, IPoints
    {
        readonly Chart chart;
        readonly Dictionary<int, Point> points = new();
        object values, xValues;
        internal Series(Chart chart) { this.chart = chart; }
        public string Name { get; set; }
        public object Values { get => Ref(values); set => values = value; }
        public object XValues { get => Ref(xValues); set => xValues = value; }
        static object Ref(object v) => v is IRange r ? "=" + r.GetAddress(true, true, ReferenceStyle.A1, true) : v;
        public MarkerStyle MarkerStyle { get; set; }
        public IPoints Points => this;
        public IPoint this[int index] => points.TryGetValue(index, out var p) ? p : points[index] = new Point(this, index);
        public void Delete() => chart.List.Remove(this);
        internal string ValueText(int index)
        {
            var range = values as IRange ?? (values is string s ? chart.Sheet.EvaluateRange(s) : null);
            return range?.Cast<IRange>().ElementAtOrDefault(index)?.Text;
        }
    }

    // A data label shows its point's value unless given a text.
    sealed class Point : IPoint, IDataLabel
    {
        readonly Series series; readonly int index; string text;
        internal Point(Series series, int index) { this.series = series; this.index = index; }
        public bool HasDataLabel { get; set; }
        public IDataLabel DataLabel => this;
        public string Text { get => text ?? (ShowValue ? series.ValueText(index) : null); set => text = value; }
        public DataLabelPosition Position { get; set; }
        public bool ShowValue { get; set; }
    }
}
