/*
 * Drives the spreadsheet object Globals.pXLS through X to build workbooks, save them as xlsx, xls,
 * CSV, SpreadsheetML, xltx and xltm, and read values back. Each case does its work inside Ui.Run
 * and checks how many strings that returns. It then loads the saved file with NPOI, or parses it
 * as text or XML, to check styles, merges, formulas, the autofilter and the chart. Build writes
 * one fixed two-sheet workbook that several cases reuse. Each case ends with CleanApp or a save,
 * and opening a missing file is expected to produce one string.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using LanroRo;
using NPOI.HSSF.UserModel;
using NPOI.OpenXml4Net.OPC;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace Tests
{
    /// <summary>The spreadsheet jobs through Globals.pXLS, one shared engine, so these run one at a time.</summary>
    public class LanroRoTests
    {
        /// <summary>
        /// Every call goes to the same object, so the open workbook carries from one call to the
        /// next within a case.
        /// </summary>
        static LanroRoClass X => Globals.pXLS;
        static string Tmp(string name) => Path.Combine(Path.GetTempPath(), "lanroro_" + name);
        /// <summary>
        /// NPOI rows and columns count from 0. GetRow gives null for a row never written, so At
        /// throws there.
        /// </summary>
        static ICell At(ISheet s, int row, int col) => s.GetRow(row).GetCell(col);
        /// <summary>
        /// WorkbookFactory picks xls or xlsx from the stream's content; the stream is closed once
        /// the workbook is read.
        /// </summary>
        static IWorkbook Load(string file) { using (var fs = File.OpenRead(file)) return WorkbookFactory.Create(fs); }

        /// <summary>A workbook written with each setter; see the cells named in the comments.</summary>
        static void Build()
        {
            X.CreateNewXLSFile();
            X.CreateNewWorkbook(2);
            X.CurrWorksheet = 0;
            X.WorksheetName = "Conti";
            X.SetWorksheetName(1, "Note");
            // A trailing true counts row and column from 0, and false counts them from 1. This A1
            // and the C2 below are found by NPOI at (0,0) and (1,2), the numbers passed, while
            // SetText's A2 is passed as 2, 1. The 20 sets column A's width, read back as 20 × 256
            // = 5120.
            X.SetTextAsHead(0, 0, 0, "Voce", 20, true);                                // A1
            X.SetTextAsHead(0, "B1:C1", "Importi", 0, true);                            // B1:C1 merged
            X.SetText(0, 2, 1, "Affitto", 0, 1, 0, 1, 0, -1, false);                    // A2 left, top, bold
            X.SetDouble(0, 2, 2, 1234.5, "#,##0.00", 12, 3, -1, -1, -1, -1, false);     // B2 right
            X.SetValue2(0, 3, 1, "Luce", 0, -1, -1, -1, -1, -1, false);                 // A3
            X.SetValue2(0, "B3", 10.0, 0, -1, -1, -1, -1, 42, false);                   // B3 light green
            X.SetFormula(0, 4, 2, "=B2+B3", false);                                     // B4
            X.SetText(0, "A5", "1.234,50", 0, -1, -1, -1, -1, -1, false);               // A5
            // A -1 keeps what is already there. A2 stays left-aligned and bold while its vertical
            // alignment becomes Center and italic is added; A3 gets the same without bold.
            X.SetStyle(0, "A2:A3", -1, 1, -1, 1, -1);                                   // A2:A3 centred, italic
            // AddDefStyle returns the index that UseDefStyle takes. BorderLineStyle 2 is read back
            // as Medium borders.
            int st = X.AddDefStyle(new LanroRoClass.PrivariaCellStyle
            {
                IsItalic = -1, IsBold = 1, IsUnderline = 1, FontName = "Arial", FontColor = Color.Red, FontSize = 14,
                nCellWidth = -1, CellHAlign = -1, CellVAlign = -1, CellColor = Color.Yellow, BorderLineStyle = 2, BorderColor = Color.Blue
            });
            X.UseDefStyle(0, 1, 2, st, true);                                           // C2
            // On a range the style's borders outline the block: A6 gets only a left border and B6
            // only right and top borders among those checked, and no fill is applied.
            X.UseDefStyle(0, "A6:B6", st);                                              // A6:B6, no fill
            // The assertions read element 0 back as B3's thin left border and element 2 as its
            // thick right border, and -1 leaves the top with none.
            X.SetBorders(0, 3, 2, new[] { 1, -1, 5, -1 }, new[] { Color.Green, Color.Empty, Color.Black, Color.Empty }, false); // B3
            X.MergeCells(0, "A7:C7");
        }

        /// <summary>
        /// An XSSF font holds its own RGB colour, while an HSSF font's colour has to be looked up
        /// in the workbook's palette.
        /// </summary>
        static byte[] FontRgb(IWorkbook wb, ICellStyle s) => s.GetFont(wb) is XSSFFont x ? x.GetXSSFColor().RGB : ((HSSFFont)s.GetFont(wb)).GetHSSFColor((HSSFWorkbook)wb).RGB;

        [Fact]
        public void WritesSavesAndReadsBackXlsxAndXls()
        {
            // Version 1 writes xlsx and is reopened read-write; version 0 writes xls and is
            // reopened read-only.
            foreach (var (file, version) in new[] { (Tmp("a.xlsx"), 1), (Tmp("a.xls"), 0) })
            {
                Assert.Empty(Ui.Run(() =>
                {
                    Build();
                    Assert.Equal(1, X.SaveXLSFile(file, version));
                    Assert.Equal(1, version == 1 ? X.OpenXLSFile(file) : X.OpenXLSFileReadOnly(file));
                    string t = null, fmt = null, fml = null;
                    double d = 0;
                    Assert.Equal(new[] { "Conti", "Note" }, new[] { X.GetWorksheetName(0), X.GetWorksheetName(1) });
                    Assert.Equal(1, X.GetDisplayText(0, 2, 2, ref t, false));
                    // The expected text comes from the same format in the current culture, so it
                    // matches however that culture groups digits.
                    Assert.Equal(1234.5.ToString("#,##0.00"), t);
                    X.GetValueText(0, 2, 1, ref t, false);
                    Assert.Equal("Affitto", t);
                    X.GetValue2Text(0, 3, 2, ref t, false);
                    Assert.Equal("10", t);
                    X.GetFormula(0, 4, 2, ref t, false);
                    Assert.Equal("=B2+B3", t);
                    // B4's formula is evaluated: 1234.5 + 10 = 1244.5, and the formula text comes
                    // back through fml.
                    Assert.Equal(1, X.GetValueDouble(0, 4, 2, ref d, ref fmt, ref fml, false));
                    Assert.Equal((1244.5, "=B2+B3"), (d, fml));
                    Assert.Equal(1, X.GetValueDouble2(0, "B4", ref d, ref fmt, ref fml));
                    Assert.Equal(1244.5, d);
                    // Row 1, column 1 counted from 0 is B2, which gives the number together with
                    // its format.
                    Assert.Equal(1, X.GetValueDouble(0, 1, 1, ref d, ref fmt, ref fml, true));
                    Assert.Equal((1234.5, "#,##0.00"), (d, fmt));
                    // A5 holds the text "1.234,50", and it still reads back as the number 1234.5.
                    Assert.Equal(1, X.GetValueDouble(0, 5, 1, ref d, ref fmt, ref fml, false));
                    Assert.Equal(1234.5, d);
                    // An empty cell gives 0 and sets d to 0.
                    Assert.Equal(0, X.GetValueDouble(0, 9, 9, ref d, ref fmt, ref fml, false));
                    Assert.Equal(0, d);
                    X.CleanApp();
                }));

                IWorkbook wb = Load(file);
                ISheet s = wb.GetSheetAt(0);
                ICellStyle a1 = At(s, 0, 0).CellStyle, a2 = At(s, 1, 0).CellStyle, a3 = At(s, 2, 0).CellStyle, b3 = At(s, 2, 1).CellStyle, c2 = At(s, 1, 2).CellStyle;
                Assert.True(a1.GetFont(wb).IsItalic);
                Assert.Equal((short)43, a1.FillForegroundColor);
                Assert.Equal(HorizontalAlignment.Center, a1.Alignment);
                Assert.Equal(20 * 256, (int)s.GetColumnWidth(0));
                Assert.Equal((HorizontalAlignment.Left, VerticalAlignment.Center, true, true), (a2.Alignment, a2.VerticalAlignment, a2.GetFont(wb).IsBold, a2.GetFont(wb).IsItalic));
                Assert.Equal((VerticalAlignment.Center, false, true), (a3.VerticalAlignment, a3.GetFont(wb).IsBold, a3.GetFont(wb).IsItalic));
                Assert.Equal(HorizontalAlignment.Right, At(s, 1, 1).CellStyle.Alignment);
                Assert.Equal(((short)42, BorderStyle.Thin, BorderStyle.Thick, BorderStyle.None), (b3.FillForegroundColor, b3.BorderLeft, b3.BorderRight, b3.BorderTop));
                IFont f = c2.GetFont(wb);
                Assert.Equal((true, FontUnderlineType.Single, "Arial", 14.0), (f.IsBold, f.Underline, f.FontName, f.FontHeightInPoints));
                Assert.Equal(new byte[] { 255, 0, 0 }, FontRgb(wb, c2));
                Assert.Equal(new byte[] { 255, 255, 0 }, c2.FillForegroundColorColor.RGB);
                Assert.Equal((BorderStyle.Medium, BorderStyle.Medium), (c2.BorderLeft, c2.BorderBottom));
                ICellStyle a6 = At(s, 5, 0).CellStyle, b6 = At(s, 5, 1).CellStyle;
                Assert.Equal((FillPattern.NoFill, true, BorderStyle.Medium, BorderStyle.None), (a6.FillPattern, a6.GetFont(wb).IsBold, a6.BorderLeft, a6.BorderRight));
                Assert.Equal((BorderStyle.None, BorderStyle.Medium, BorderStyle.Medium), (b6.BorderLeft, b6.BorderRight, b6.BorderTop));
                // The merged regions are sorted by their first letter so the order is fixed.
                Assert.Equal(new[] { "A7:C7", "B1:C1" }, s.MergedRegions.Select(m => m.FormatAsString()).OrderBy(m => m[0]).ToArray());
            }
        }

        [Fact]
        public void RowsCopyClearFilterAndChart()
        {
            string file = Tmp("b.xlsx");
            Assert.Single(Ui.Run(() =>
            {
                X.CreateNewXLSFile();
                X.CreateNewWorkbook(1);
                string[] head = { "Mese", "Entrate", "Uscite" }, months = { "Gennaio", "Febbraio", "Marzo" };
                // The header row is written at row 0 with the trailing true, so the months go to
                // rows 2 to 4 and D2 lines up with Gennaio.
                for (int c = 0; c < 3; c++)
                    X.SetText(0, 0, c, head[c], 0, -1, -1, -1, -1, -1, true);
                for (int r = 0; r < 3; r++)
                {
                    X.SetText(0, r + 1, 0, months[r], 0, -1, -1, r == 0 ? 1 : -1, r == 1 ? 1 : -1, -1, true);
                    X.SetDouble(0, r + 1, 1, 10 * (r + 1), "", 0, -1, -1, -1, -1, -1, true);
                    X.SetDouble(0, r + 1, 2, 4 * (r + 1), "", 0, -1, -1, -1, -1, -1, true);
                }
                X.SetFormula(0, "D2", "=B2-C2", false);
                int r1 = 0, c1 = 0, r2 = 0, c2 = 0;
                // The used range is A1:D4, so it is 4 by 4 and GetUsedRangeRC reports its corners
                // counted from 1.
                Assert.Equal((4, 4), (X.GetUsedRangeNumRows(0), X.GetUsedRangeNumCols(0)));
                Assert.Equal(1, X.GetUsedRangeRC(0, ref r1, ref c1, ref r2, ref c2));
                Assert.Equal((1, 1, 4, 4), (r1, c1, r2, c2));

                // After row 2 a row formatted as row 2 (bold), then before Febbraio one formatted as Febbraio (italic).
                Assert.Equal(1, X.AppendRowsAfter(0, 2, 1, true, false));
                Assert.Equal(1, X.AppendRowsAfter(0, 2, 1, false, true));
                string t = null, fmt = null, fml = null;
                double d = 0;
                // After both inserts the new rows are 3 (bold) and 4 (italic), Febbraio sits at
                // row 5 and the used range grows to 6 rows.
                X.GetValueText(0, 5, 1, ref t, false);
                Assert.Equal("Febbraio", t);
                Assert.Equal(6, X.GetUsedRangeNumRows(0));

                // Copying from row 2 to row 10 shifts relative references by 8 rows, so =B2-C2
                // becomes =B10-C10.
                Assert.Equal(1, X.CopyRange(0, "A2:D2", "A10"));
                X.GetFormula(0, 10, 4, ref t, false);
                Assert.Equal("=B10-C10", t);
                // Clearing C10 leaves D10 = 10 - 0 = 10; the saved cell is checked below as blank.
                Assert.Equal(1, X.ClearText(0, 10, 3, 1, false));
                Assert.Equal(1, X.GetValueDouble(0, 10, 4, ref d, ref fmt, ref fml, false));
                Assert.Equal(10, d);

                // text again into a block merged already; a copy onto its own source reads it first
                X.SetTextAsHead(0, "F1:G1", "Titolo", 0, true);
                Assert.Equal(1, X.SetTextAsHead(0, "F1:G1", "Saldo", 0, true));
                X.GetValueText(0, 1, 6, ref t, false);
                Assert.Equal("Saldo", t);
                for (int r = 1; r <= 3; r++)
                    X.SetText(0, r, 8, "p" + r, 0, -1, -1, -1, -1, -1, false);
                // The source overlaps the target, and the result p1, p1, p2, p3 shows the whole
                // source is read before anything is written.
                Assert.Equal(1, X.CopyRange(0, "H1:H3", "H2"));
                Assert.Equal(new[] { "p1", "p1", "p2", "p3" }, Enumerable.Range(1, 4).Select(r => { X.GetValueText(0, r, 8, ref t, false); return t; }));

                Assert.Equal(1, X.CreateNewAutofilter(0, "A1:C6"));
                Assert.Equal(0, X.CreateNewChart(0, "B2:??", "Rotto", "", "", "", false, false, 0));   // its message is the one box; it is not saved
                // Over A1:C6 the first column gives the categories and the header row names the
                // series, as the $A$2:$A$6 range and the "Entrate" and "Uscite" names in the chart
                // XML show.
                Assert.Equal(1, X.CreateNewChart(0, "A1:C6", "Grafico", "Bilancio", "Mesi", "Euro", false, true, 0));
                Assert.Equal(1, X.SaveXLSFile(file, 1));
            }));

            XSSFWorkbook wb = (XSSFWorkbook)Load(file);
            XSSFSheet s = (XSSFSheet)wb.GetSheetAt(0);
            Assert.True(At(s, 2, 0).CellStyle.GetFont(wb).IsBold);
            Assert.True(At(s, 3, 0).CellStyle.GetFont(wb).IsItalic);
            Assert.Equal(("Febbraio", "Marzo", "Gennaio"), (At(s, 4, 0).StringCellValue, At(s, 5, 0).StringCellValue, At(s, 9, 0).StringCellValue));
            // The copy to row 10 carried Gennaio's bold style along with its value.
            Assert.True(At(s, 9, 0).CellStyle.GetFont(wb).IsBold);
            Assert.Equal((CellType.Blank, "B10-C10"), (At(s, 9, 2).CellType, At(s, 9, 3).CellFormula));
            Assert.Equal("A1:C6", s.GetCTWorksheet().autoFilter.@ref);
            XSSFChart chart = ((XSSFDrawing)s.GetDrawingPatriarch()).GetCharts().Single();
            string xml = new StreamReader(chart.GetPackagePart().GetInputStream()).ReadToEnd();
            foreach (string part in new[] { "Bilancio", "Mesi", "Euro", "legend", "Entrate", "Uscite", "$A$2:$A$6", "$C$2:$C$6" })
                Assert.Contains(part, xml);
        }

        [Fact]
        public void SavesSheetAsCsvWorkbookAsXmlAndXltx()
        {
            string csv = Tmp("c.csv"), xml = Tmp("c.xml"), xltx = Tmp("c.xltx"), xltm = Tmp("c.xltm");
            Assert.Empty(Ui.Run(() =>
            {
                // Build runs again before each save, so each file is written from a freshly built
                // workbook.
                Build();
                Assert.Equal(1, X.SaveXLSWorksheetAsCSV(csv));
                Build();
                Assert.Equal(1, X.SaveXLSFileAsXML(xml));
                Build();
                Assert.Equal(1, X.SaveXLSFileAsXLTX(xltx));
                Build();
                Assert.Equal(1, X.SaveXLSFileAsXLTM(xltm));
                // The template reopens with B4's formula still intact.
                Assert.Equal(1, X.OpenXLSFile(xltx));
                string t = null;
                X.GetFormula(0, 4, 2, ref t, false);
                Assert.Equal("=B2+B3", t);
                X.CleanApp();
            }));

            string[] lines = File.ReadAllLines(csv);
            // Rows 1 to 6 are written and row 7 is not, even though A7:C7 is merged. Each line has
            // three fields, A to C.
            Assert.Equal(6, lines.Length);
            // Fields holding a comma are quoted. B4 is written as its computed value 1244.5, and
            // C2, which has a style but no value, stays empty.
            Assert.Equal(new[] { "Voce,Importi,", "Affitto,\"" + 1234.5.ToString("#,##0.00") + "\",", "Luce,10,", "," + 1244.5 + ",", "\"1.234,50\",," },
                lines.Take(5).ToArray());

            XNamespace ss = "urn:schemas-microsoft-com:office:spreadsheet";
            XDocument doc = XDocument.Load(xml);
            Assert.Equal(new[] { "Conti", "Note" }, doc.Root.Elements(ss + "Worksheet").Select(w => (string)w.Attribute(ss + "Name")).ToArray());
            List<XElement> cells = doc.Descendants(ss + "Cell").ToList();
            XElement sum = cells.Single(c => c.Attribute(ss + "Formula") != null);
            // B4's formula is stored in relative R1C1 form: B2 is two rows up and B3 one row up in
            // the same column.
            Assert.Equal(("=R[-2]C+R[-1]C", "1244.5"), ((string)sum.Attribute(ss + "Formula"), (string)sum.Element(ss + "Data")));
            // B1:C1 is written as one cell that spans one extra column.
            Assert.Equal("1", (string)cells.Single(c => (string)c.Element(ss + "Data") == "Importi").Attribute(ss + "MergeAcross"));
            // The style of the first cell, A1, is found through its StyleID.
            XElement head = doc.Descendants(ss + "Style").Single(st => (string)st.Attribute(ss + "ID") == (string)cells[0].Attribute(ss + "StyleID"));
            Assert.Equal(("1", "#FFFF99", "Center"), ((string)head.Element(ss + "Font").Attribute(ss + "Italic"),
                (string)head.Element(ss + "Interior").Attribute(ss + "Color"), (string)head.Element(ss + "Alignment").Attribute(ss + "Horizontal")));

            OPCPackage pkg = OPCPackage.Open(xltx, PackageAccess.READ);
            Assert.Single(pkg.GetPartsByContentType("application/vnd.openxmlformats-officedocument.spreadsheetml.template.main+xml"));
            // Revert closes the package without writing to it.
            pkg.Revert();
            pkg = OPCPackage.Open(xltm, PackageAccess.READ);
            Assert.Single(pkg.GetPartsByContentType("application/vnd.ms-excel.template.macroEnabled.main+xml"));
            pkg.Revert();
        }

        [Fact]
        public void BadSheetOrAddressGivesZeroWithoutMessage()
        {
            Assert.Empty(Ui.Run(() =>
            {
                Build();
                string t = "x", f1 = null, f2 = null;
                double d = 1;
                // Sheet 5 does not exist; the call returns 0 and sets t to "".
                Assert.Equal((0, ""), (X.GetValueText(5, 1, 1, ref t, false), t));
                // The workbook has sheets 0 and 1, so sheet 2 is out of range.
                Assert.Equal(0, X.UseDefStyle(2, 1, 1, 0, false));
                Assert.Equal(0, X.GetUsedRangeNumRows(7));
                Assert.Equal(0, X.SetText(0, "A0:B", "x", 0, -1, -1, -1, -1, -1, false));
                Assert.Equal(0, X.MergeCells(0, "nonsense"));
                Assert.Equal(0, X.CopyRange(0, "A1", "1A"));
                // An address with a missing end gives 0 and resets d to 0.
                Assert.Equal((0, 0.0), (X.GetValueDouble2(0, "B4:", ref d, ref f1, ref f2), d));
                X.CleanApp();
            }));
            // Unlike the bad arguments above, a missing file produces exactly one string.
            Assert.Single(Ui.Run(() => Assert.Equal(0, X.OpenXLSFile(Tmp("missing.xlsx")))));
        }
    }
}
