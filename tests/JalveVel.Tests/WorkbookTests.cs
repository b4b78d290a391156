/*
 * Saves a ClosedXML workbook whose Layouts sheet has a title, a blank row and headers on row 3,
 * then opens it through ERWorkbookProxy and checks that the layout mapping finds the header row
 * and each column as zero-based indexes.
 */
using ClosedXML.Excel;
using JalveVel.Edge.Scripting.DataProvider;
using JalveVel.Reports;
using Xunit;

namespace JalveVel.Tests;

public class WorkbookTests
{
    [Fact]
    public void MapsTheLayoutColumnsOfAWorkbookFile()
    {
        // A layouts sheet: a title, a blank row, then the header row; one header is a formula.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        using (var book = new XLWorkbook())
        {
            var ws = book.AddWorksheet("Layouts");
            ws.Cell("A1").Value = "Chart layouts";
            ws.Cell("A3").Value = "Range";
            ws.Cell("B3").Value = "Comment";
            ws.Cell("D3").FormulaA1 = "\"Layout\"&\"Name\"";
            ws.Cell("E3").Value = "Symbol";
            ws.Cell("A4").Value = "Range";
            book.SaveAs(path);
        }
        var mapping = new ChartLayoutSettingsToExcelColumnMapping();
        var sheet = new ERWorkbookProxy { Filename = path }.Subject.Worksheets["Layouts"];
        Assert.Equal(2, mapping.GetHeaderRowNum(sheet));
        mapping.MapColumns(sheet);
        // Range in A, Comment in B, the formula header in D and Symbol in E give 0, 1, 3 and 4;
        // with no area-scripts header that column is -1.
        Assert.Equal((0, 1, 3, 4, -1), (mapping.RangeCol, mapping.CommentCol, mapping.LayoutNameCol, mapping.SymbolCol, mapping.AreaScriptsCol));
        File.Delete(path);
    }
}
