// Stands in for Syncfusion.XlsIO (a paid library that is not served here) for LanroRo: only the
// types and members that LanroRoClass calls, written from those calls. The work is handed on to NPOI
// 2.7.2: HSSF for .xls, XSSF for .xlsx/.xltx/.xltm, NPOI's evaluator for formula results, its DataFormatter
// for the displayed texts and its XSSF chart API for charts (drawn when the workbook is saved as
// .xlsx; an .xls keeps no chart). The Excel 2003 XML spreadsheet and the text file of a sheet are
// written here. The I-names are kept for the callers but are classes: each has one implementation.
// Enum numbers (callers pass them as ints); NPOI's numbering where NPOI has the same notion:
//   ExcelVersion: Excel97to2003 0 (.xls through HSSF), Excel2007 1 (.xlsx through XSSF, as any other number)
//   ExcelHAlign = NPOI HorizontalAlignment: HAlignGeneral 0, HAlignLeft 1, HAlignCenter 2, HAlignRight 3,
//     HAlignFill 4, HAlignJustify 5, HAlignCenterAcrossSelection 6, HAlignDistributed 7
//   ExcelVAlign = NPOI VerticalAlignment: VAlignTop 0, VAlignCenter 1, VAlignBottom 2, VAlignJustify 3, VAlignDistributed 4
//   ExcelLineStyle = NPOI BorderStyle: None 0, Thin 1, Medium 2, Dashed 3, Dotted 4, Thick 5, Double 6, Hair 7,
//     MediumDashed 8, DashDot 9, MediumDashDot 10, DashDotDot 11, MediumDashDotDot 12, SlantedDashDot 13
//   ExcelKnownColors = NPOI palette indexes (IndexedColors), Black 8 to Automatic 64, Light_yellow 43
//   ExcelUnderline = NPOI FontUnderlineType: None 0, Single 1
//   ExcelClearOptions: ClearAll 0 (cell removed), ClearContent 1 (format kept), ClearFormat 2 (value kept)
//   ExcelChartType: Column 0, Bar 1, Line 2, Pie 3, Area 4
//   ExcelBordersIndex: EdgeLeft 0, EdgeTop 1, EdgeRight 2, EdgeBottom 3
//   ExcelInsertOptions: FormatAsBefore 0 (the default), FormatAsAfter 1
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using NPOI.HSSF.UserModel;
using NPOI.OpenXmlFormats.Dml.Chart;
using NPOI.SS.UserModel;
using NPOI.SS.UserModel.Charts;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using N = NPOI.SS.UserModel;

namespace Syncfusion.XlsIO
{
    #region Enums
    public enum ExcelOpenType { Automatic }
    public enum ExcelParseOptions { Default }
    public enum ExcelSaveType { SaveAsTemplate, SaveAsMacroTemplate }
    public enum ExcelXmlSaveType { MSExcel }
    public enum ExcelCopyRangeOptions { All }
    public enum ExcelVersion { Excel97to2003, Excel2007 }
    public enum ExcelHAlign { HAlignGeneral, HAlignLeft, HAlignCenter, HAlignRight, HAlignFill, HAlignJustify, HAlignCenterAcrossSelection, HAlignDistributed }
    public enum ExcelVAlign { VAlignTop, VAlignCenter, VAlignBottom, VAlignJustify, VAlignDistributed }
    public enum ExcelLineStyle { None, Thin, Medium, Dashed, Dotted, Thick, Double, Hair, MediumDashed, DashDot, MediumDashDot, DashDotDot, MediumDashDotDot, SlantedDashDot }
    public enum ExcelUnderline { None, Single }
    public enum ExcelClearOptions { ClearAll, ClearContent, ClearFormat }
    public enum ExcelChartType { Column, Bar, Line, Pie, Area }
    public enum ExcelBordersIndex { EdgeLeft, EdgeTop, EdgeRight, EdgeBottom }
    public enum ExcelInsertOptions { FormatAsBefore, FormatAsAfter }
    public enum ExcelKnownColors
    {
        Black = 8, White, Red, Bright_green, Blue, Yellow, Pink, Turquoise, Dark_red, Green, Dark_blue, Dark_yellow,
        Violet, Teal, Grey_25_percent, Grey_50_percent, Cornflower_blue, Maroon, Lemon_chiffon, Orchid = 28, Coral,
        Royal_blue, Light_cornflower_blue, Sky_blue = 40, Light_turquoise, Light_green, Light_yellow, Pale_blue, Rose,
        Lavender, Tan, Light_blue, Aqua, Lime, Gold, Light_orange, Orange, Blue_grey, Grey_40_percent, Dark_teal,
        Sea_green, Dark_green, Olive_green, Brown, Plum, Indigo, Grey_80_percent, Automatic
    }
    #endregion

    #region Engine, workbooks
    public class ExcelEngine : IDisposable
    {
        public IApplication Excel { get; } = new IApplication();

        public void Dispose()
        {
            foreach (IWorkbook book in Excel.Workbooks.m_Open.ToList())
                book.Close();
        }
    }

    public class IApplication
    {
        public IWorkbooks Workbooks { get; } = new IWorkbooks();
    }

    public class IWorkbooks
    {
        internal List<IWorkbook> m_Open = new List<IWorkbook>();

        /// <summary>The format (.xls, .xlsx, .xltx) is told by NPOI from the content.</summary>
        public IWorkbook Open(string file, ExcelOpenType type) => Add(WorkbookFactory.Create(new MemoryStream(File.ReadAllBytes(file))));

        public IWorkbook OpenReadOnly(string file, ExcelOpenType type, ExcelParseOptions options)
        {
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return Add(WorkbookFactory.Create(fs));
        }

        public IWorkbook Create(int sheets)
        {
            // Always an .xlsx (XSSF) workbook, with sheets named Foglio1, Foglio2 and so on.
            // Syncfusion names new sheets Sheet1, Sheet2 and picks the format from the
            // application's default version.
            XSSFWorkbook wb = new XSSFWorkbook();
            for (int i = 1; i <= sheets; i++)
                wb.CreateSheet("Foglio" + i);
            return Add(wb);
        }

        IWorkbook Add(N.IWorkbook wb)
        {
            IWorkbook book = new IWorkbook(wb, m_Open);
            m_Open.Add(book);
            return book;
        }
    }

    public class IWorkbook
    {
        internal N.IWorkbook m_Wb;
        internal Dictionary<string, ICellStyle> m_Styles = new Dictionary<string, ICellStyle>();
        List<IWorksheet> m_Sheets = new List<IWorksheet>();
        List<IWorkbook> m_Open;

        internal IWorkbook(N.IWorkbook wb, List<IWorkbook> open)
        {
            m_Wb = wb;
            m_Open = open;
            Version = wb is HSSFWorkbook ? ExcelVersion.Excel97to2003 : ExcelVersion.Excel2007;
            for (int i = 0; i < wb.NumberOfSheets; i++)
                m_Sheets.Add(new IWorksheet(this, i));
        }

        public IReadOnlyList<IWorksheet> Worksheets => m_Sheets;
        public ExcelVersion Version { get; set; }
        internal N.IFormulaEvaluator Eval => m_Wb.GetCreationHelper().CreateFormulaEvaluator();

        public void SaveAs(string file) => Write(file, Output(Version == ExcelVersion.Excel97to2003));

        /// <summary>An .xltx or .xltm: an .xlsx whose workbook part has the (macro-enabled) template content type.</summary>
        public void SaveAs(string file, ExcelSaveType type)
        {
            XSSFWorkbook wb = (XSSFWorkbook)Output(false);
            wb.GetPackagePart().ContentType = type == ExcelSaveType.SaveAsMacroTemplate ? "application/vnd.ms-excel.template.macroEnabled.main+xml"
                : "application/vnd.openxmlformats-officedocument.spreadsheetml.template.main+xml";
            Write(file, wb);
        }

        /// <summary>Writes an Excel 2003 XML spreadsheet: values, formulas (R1C1), merges, widths and styles.</summary>
        public void SaveAsXml(string file, ExcelXmlSaveType type)
        {
            XNamespace ss = "urn:schemas-microsoft-com:office:spreadsheet";
            Func<string, object, XAttribute> A = (name, value) => new XAttribute(ss + name, value);
            Func<byte[], string> Hex = rgb => "#" + BitConverter.ToString(rgb).Replace("-", "");
            string[] hor = { "Automatic", "Left", "Center", "Right", "Fill", "Justify", "CenterAcrossSelection", "Distributed" };
            string[] ver = { "Top", "Center", "Bottom", "Justify", "Distributed" };
            string[] line = { "", "Continuous", "Continuous", "Dash", "Dot", "Continuous", "Double", "Dot", "Dash", "DashDot", "DashDot", "DashDotDot", "DashDotDot", "SlantDashDot" };
            int[] weight = { 0, 1, 2, 1, 1, 3, 3, 0, 2, 1, 2, 1, 2, 2 };
            string[] side = { "Left", "Top", "Right", "Bottom" };
            N.IFormulaEvaluator eval = Eval;
            Dictionary<short, XElement> styles = new Dictionary<short, XElement>();
            XElement root = new XElement(ss + "Workbook", new XAttribute(XNamespace.Xmlns + "ss", ss.NamespaceName), new XAttribute("xmlns", ss.NamespaceName));
            XElement styleList = new XElement(ss + "Styles");
            root.Add(styleList);
            foreach (IWorksheet w in m_Sheets)
            {
                ISheet s = w.Sheet;
                IRange used = w.UsedRange;
                XElement table = new XElement(ss + "Table");
                for (int c = used.m_C1; c <= used.m_C2; c++)
                    table.Add(new XElement(ss + "Column", A("Index", c + 1), A("Width", Math.Round(s.GetColumnWidth(c) / 256 * 5.25, 2))));
                foreach (IRow r in s)
                {
                    XElement row = new XElement(ss + "Row", A("Index", r.RowNum + 1));
                    foreach (ICell c in r)
                    {
                        CellRangeAddress merged = s.MergedRegions.FirstOrDefault(m => m.IsInRange(c.RowIndex, c.ColumnIndex));
                        if (merged != null && (merged.FirstRow != c.RowIndex || merged.FirstColumn != c.ColumnIndex))
                            continue;
                        ICellStyle st = c.CellStyle;
                        if (!styles.ContainsKey(st.Index))
                        {
                            N.IFont f = st.GetFont(m_Wb);
                            styles[st.Index] = new XElement(ss + "Style", A("ID", "s" + st.Index),
                                new XElement(ss + "Alignment", A("Horizontal", hor[(int)st.Alignment]), st.VerticalAlignment >= 0 ? A("Vertical", ver[(int)st.VerticalAlignment]) : null),
                                new XElement(ss + "Borders", Enumerable.Range(0, 4).Where(k => Edge(st, k) != BorderStyle.None).Select(k => new XElement(ss + "Border",
                                    A("Position", side[k]), A("LineStyle", line[(int)Edge(st, k)]), A("Weight", weight[(int)Edge(st, k)]),
                                    Rgb(m_Wb, st, f, k + 1) is byte[] b ? A("Color", Hex(b)) : null))),
                                new XElement(ss + "Font", A("FontName", f.FontName), A("Size", f.FontHeightInPoints), f.IsBold ? A("Bold", 1) : null,
                                    f.IsItalic ? A("Italic", 1) : null, f.Underline != FontUnderlineType.None ? A("Underline", "Single") : null,
                                    Rgb(m_Wb, st, f, 5) is byte[] fc ? A("Color", Hex(fc)) : null),
                                st.FillPattern == FillPattern.SolidForeground && Rgb(m_Wb, st, f, 0) is byte[] fill ? new XElement(ss + "Interior", A("Color", Hex(fill)), A("Pattern", "Solid")) : null,
                                new XElement(ss + "NumberFormat", A("Format", st.GetDataFormatString())));
                            styleList.Add(styles[st.Index]);
                        }
                        object v = IRange.Val(c, eval);
                        row.Add(new XElement(ss + "Cell", A("Index", c.ColumnIndex + 1), A("StyleID", "s" + st.Index),
                            merged != null && merged.LastColumn > merged.FirstColumn ? A("MergeAcross", merged.LastColumn - merged.FirstColumn) : null,
                            merged != null && merged.LastRow > merged.FirstRow ? A("MergeDown", merged.LastRow - merged.FirstRow) : null,
                            c.CellType == CellType.Formula ? A("Formula", "=" + IRange.Refs(c.CellFormula, (cAbs, col, rAbs, row1) =>
                                "R" + (rAbs ? (row1 + 1).ToString() : Rel(row1 - c.RowIndex)) + "C" + (cAbs ? (col + 1).ToString() : Rel(col - c.ColumnIndex)))) : null,
                            v as string == "" ? null : new XElement(ss + "Data",
                                A("Type", v is double ? "Number" : v is bool ? "Boolean" : v is DateTime ? "DateTime" : "String"),
                                v is double d ? d.ToString("R", CultureInfo.InvariantCulture) : v is bool t ? (t ? "1" : "0")
                                : v is DateTime dt ? dt.ToString("yyyy-MM-ddTHH:mm:ss.fff") : v)));
                    }
                    table.Add(row);
                }
                root.Add(new XElement(ss + "Worksheet", A("Name", s.SheetName), table));
            }
            new XDocument(new XProcessingInstruction("mso-application", "progid=\"Excel.Sheet\""), root).Save(file);
        }

        static string Rel(int n) => n == 0 ? "" : "[" + n + "]";

        public void Close()
        {
            m_Wb.Close();
            m_Open.Remove(this);
        }

        /// <summary>
        /// The NPOI workbook to write: this one when it is of the kind asked, else a copy of the other
        /// kind. Charts are drawn on an XSSF one.
        /// </summary>
        N.IWorkbook Output(bool xls)
        {
            N.IWorkbook wb = (m_Wb is HSSFWorkbook) == xls ? m_Wb : Copy(m_Wb, xls ? new HSSFWorkbook() : (N.IWorkbook)new XSSFWorkbook());
            foreach (IWorksheet w in m_Sheets)
            {
                ISheet s = wb.GetSheetAt(w.Index);
                if (wb != m_Wb && w.m_Filter != null)
                    s.SetAutoFilter(w.m_Filter);
                if (wb is XSSFWorkbook)
                {
                    foreach (IChart chart in w.m_Charts.Where(c => c.DataRange != null))   // a chart whose range failed is left out
                        chart.Draw((XSSFSheet)s);
                    if (wb == m_Wb)
                        w.m_Charts.Clear();
                }
                s.ForceFormulaRecalculation = true;
            }
            return wb;
        }

        static void Write(string file, N.IWorkbook wb)
        {
            using (FileStream fs = File.Create(file))
                wb.Write(fs);
        }

        /// <summary>Copies sheets, cells, styles, widths and merges from one kind of workbook to the other.</summary>
        static N.IWorkbook Copy(N.IWorkbook src, N.IWorkbook dst)
        {
            Dictionary<short, ICellStyle> styles = new Dictionary<short, ICellStyle>();
            for (int i = 0; i < src.NumberOfSheets; i++)
                dst.CreateSheet(src.GetSheetName(i));
            for (int i = 0; i < src.NumberOfSheets; i++)
            {
                ISheet s = src.GetSheetAt(i), d = dst.GetSheetAt(i);
                int cols = 0;
                foreach (IRow r in s)
                {
                    IRow dr = d.CreateRow(r.RowNum);
                    dr.Height = r.Height;
                    foreach (ICell c in r)
                    {
                        ICellStyle st = c.CellStyle;
                        if (!styles.TryGetValue(st.Index, out ICellStyle ns))
                        {
                            styles[st.Index] = ns = dst.CreateCellStyle();
                            ns.Alignment = st.Alignment;
                            ns.VerticalAlignment = st.VerticalAlignment;
                            ns.WrapText = st.WrapText;
                            ns.FillPattern = st.FillPattern;
                            ns.DataFormat = dst.CreateDataFormat().GetFormat(st.GetDataFormatString());
                            for (int k = 0; k < 4; k++)
                                SetEdge(ns, k, Edge(st, k));
                            N.IFont f = st.GetFont(src), nf = dst.CreateFont();
                            nf.FontName = f.FontName;
                            nf.FontHeight = f.FontHeight;
                            nf.IsBold = f.IsBold;
                            nf.IsItalic = f.IsItalic;
                            nf.Underline = f.Underline;
                            ns.SetFont(nf);
                            for (int k = 0; k < 6; k++)
                                Paint(dst, ns, nf, k, Rgb(src, st, f, k));
                        }
                        ICell dc = dr.CreateCell(c.ColumnIndex);
                        dc.CellStyle = ns;
                        IRange.Put(dc, c, 0, 0);
                        cols = Math.Max(cols, c.ColumnIndex + 1);
                    }
                }
                for (int c = 0; c < cols; c++)
                    d.SetColumnWidth(c, s.GetColumnWidth(c));
                foreach (CellRangeAddress m in s.MergedRegions)
                    d.AddMergedRegion(m);
            }
            return dst;
        }
        #endregion

        #region Colours and edges
        // k: 0 fill, 1-4 left, top, right, bottom border, 5 font. HSSF keeps palette indexes, XSSF RGB.
        internal static byte[] Rgb(N.IWorkbook wb, ICellStyle s, N.IFont f, int k)
        {
            if (wb is HSSFWorkbook h)
                return h.GetCustomPalette().GetColor(k == 0 ? s.FillForegroundColor : k == 1 ? s.LeftBorderColor : k == 2 ? s.TopBorderColor
                    : k == 3 ? s.RightBorderColor : k == 4 ? s.BottomBorderColor : f.Color)?.RGB;
            XSSFCellStyle x = (XSSFCellStyle)s;
            return (k == 0 ? x.FillForegroundXSSFColor : k == 1 ? x.LeftBorderXSSFColor : k == 2 ? x.TopBorderXSSFColor
                : k == 3 ? x.RightBorderXSSFColor : k == 4 ? x.BottomBorderXSSFColor : ((XSSFFont)f).GetXSSFColor())?.RGB;
        }

        internal static void Paint(N.IWorkbook wb, ICellStyle s, N.IFont f, int k, byte[] rgb)
        {
            if (rgb == null)
                return;
            if (wb is HSSFWorkbook h)
            {
                short i = h.GetCustomPalette().FindSimilarColor(rgb[0], rgb[1], rgb[2]).Indexed;
                switch (k)
                {
                    case 0: s.FillForegroundColor = i; break;
                    case 1: s.LeftBorderColor = i; break;
                    case 2: s.TopBorderColor = i; break;
                    case 3: s.RightBorderColor = i; break;
                    case 4: s.BottomBorderColor = i; break;
                    default: f.Color = i; break;
                }
                return;
            }
            XSSFColor c = new XSSFColor(rgb);
            XSSFCellStyle x = (XSSFCellStyle)s;
            switch (k)
            {
                case 0: x.SetFillForegroundColor(c); break;
                case 1: x.SetLeftBorderColor(c); break;
                case 2: x.SetTopBorderColor(c); break;
                case 3: x.SetRightBorderColor(c); break;
                case 4: x.SetBottomBorderColor(c); break;
                default: ((XSSFFont)f).SetColor(c); break;
            }
        }

        // Edges in ExcelBordersIndex order: left, top, right, bottom.
        internal static BorderStyle Edge(ICellStyle s, int k) => k == 0 ? s.BorderLeft : k == 1 ? s.BorderTop : k == 2 ? s.BorderRight : s.BorderBottom;

        internal static void SetEdge(ICellStyle s, int k, BorderStyle v)
        {
            if (k == 0) s.BorderLeft = v;
            else if (k == 1) s.BorderTop = v;
            else if (k == 2) s.BorderRight = v;
            else s.BorderBottom = v;
        }
        #endregion
    }

    #region Worksheet
    public class IWorksheet
    {
        internal IWorkbook m_Book;
        internal CellRangeAddress m_Filter;
        internal List<IChart> m_Charts = new List<IChart>();

        internal IWorksheet(IWorkbook book, int index)
        {
            m_Book = book;
            Index = index;
        }

        internal ISheet Sheet => m_Book.m_Wb.GetSheetAt(Index);
        public int Index { get; }

        public string Name
        {
            get => Sheet.SheetName;
            set => m_Book.m_Wb.SetSheetName(Index, value);
        }

        /// <summary>"A1" or "A1:C4", with or without "$"; any other text throws.</summary>
        public IRange this[string address] => Parse(address);
        public IWorksheet Range => this;
        public IRange this[int row, int col] => new IRange(this, row - 1, col - 1, row - 1, col - 1);

        IRange Parse(string address)
        {
            if (address == null || !Regex.IsMatch(address, @"^\$?[A-Za-z]{1,3}\$?[0-9]+(:\$?[A-Za-z]{1,3}\$?[0-9]+)?$"))
                throw new ArgumentException("Indirizzo non valido: " + address);
            CellRangeAddress a = CellRangeAddress.ValueOf(address.ToUpperInvariant());
            return new IRange(this, a.FirstRow, a.FirstColumn, a.LastRow, a.LastColumn);
        }

        /// <summary>From the first to the last row and column holding a cell; no rows when the sheet is empty.</summary>
        public IRange UsedRange
        {
            get
            {
                ISheet s = Sheet;
                List<IRow> rows = s.Cast<IRow>().Where(r => r.LastCellNum > 0).ToList();
                if (rows.Count == 0)
                    return new IRange(this, 0, 0, -1, -1);
                return new IRange(this, rows.Min(r => r.RowNum), rows.Min(r => (int)r.FirstCellNum), rows.Max(r => r.RowNum), rows.Max(r => r.LastCellNum - 1));
            }
        }

        /// <summary>
        /// Inserts count empty rows at the 1-based row; the rows below move down. The new cells take the
        /// styles of the row before, or with FormatAsAfter of the row after them.
        /// </summary>
        public void InsertRow(int row, int count, ExcelInsertOptions options)
        {
            ISheet s = Sheet;
            int at = row - 1;
            if (s.PhysicalNumberOfRows > 0 && at <= s.LastRowNum)
                s.ShiftRows(at, s.LastRowNum, count, true, false);
            IRow from = s.GetRow(options == ExcelInsertOptions.FormatAsAfter ? at + count : at - 1);
            for (int i = 0; from != null && i < count; i++)
            {
                IRow r = s.CreateRow(at + i);
                r.Height = from.Height;
                foreach (ICell c in from)
                    r.CreateCell(c.ColumnIndex).CellStyle = c.CellStyle;
            }
        }

        /// <summary>Formula results are always taken from NPOI's evaluator, so there is nothing to switch on.</summary>
        public void EnableSheetCalculations()
        {
        }

        public IAutoFilters AutoFilters => new IAutoFilters { m_Sheet = this };
        public ICharts Charts => new ICharts { m_Sheet = this };

        /// <summary>Writes the used cells as shown, one line a row, fields quoted when they hold the separator.</summary>
        public void SaveAs(string file, string separator)
        {
            IRange used = UsedRange;
            N.IFormulaEvaluator eval = m_Book.Eval;
            DataFormatter fmt = new DataFormatter(CultureInfo.CurrentCulture);
            File.WriteAllLines(file, used.Rows.Select(r => string.Join(separator, Enumerable.Range(used.m_C1, used.m_C2 - used.m_C1 + 1).Select(c =>
            {
                string t = fmt.FormatCellValue(Sheet.GetRow(r.m_R1)?.GetCell(c), eval);
                return t.Contains(separator) || t.Contains("\"") || t.Contains("\n") ? "\"" + t.Replace("\"", "\"\"") + "\"" : t;
            }))));
        }
    }

    public class IAutoFilters
    {
        internal IWorksheet m_Sheet;

        /// <summary>
        /// Only a setter here; Syncfusion's FilterRange can also be read.
        /// </summary>
        public IRange FilterRange
        {
            set
            {
                m_Sheet.m_Filter = new CellRangeAddress(value.m_R1, value.m_R2, value.m_C1, value.m_C2);
                m_Sheet.Sheet.SetAutoFilter(m_Sheet.m_Filter);
            }
        }
    }

    public class ICharts
    {
        internal IWorksheet m_Sheet;

        public IChart Add()
        {
            IChart chart = new IChart();
            m_Sheet.m_Charts.Add(chart);
            return chart;
        }
    }
    #endregion

    #region Range
    /// <summary>Rows and columns count from 0 inside, from 1 outside. Reads take the first cell.</summary>
    public class IRange
    {
        internal IWorksheet m_Sheet;
        internal int m_R1, m_C1, m_R2, m_C2;

        internal IRange(IWorksheet sheet, int r1, int c1, int r2, int c2)
        {
            m_Sheet = sheet;
            m_R1 = r1;
            m_C1 = c1;
            m_R2 = r2;
            m_C2 = c2;
        }

        N.IWorkbook Wb => m_Sheet.m_Book.m_Wb;

        ICell Cell(int r, int c, bool make)
        {
            ISheet s = m_Sheet.Sheet;
            IRow row = s.GetRow(r) ?? (make ? s.CreateRow(r) : null);
            return row?.GetCell(c) ?? (make ? row.CreateCell(c) : null);
        }

        IEnumerable<ICell> Cells => Enumerable.Range(m_R1, m_R2 - m_R1 + 1).SelectMany(r => Enumerable.Range(m_C1, m_C2 - m_C1 + 1).Select(c => Cell(r, c, true))).ToList();
        ICell First => Cell(m_R1, m_C1, false);

        #region Values
        /// <summary>
        /// Text can only be set here, and the value goes through Value2; in Syncfusion, Text can
        /// also be read.
        /// </summary>
        public string Text { set => Value2 = value; }
        public string Value => Convert.ToString(Value2);

        /// <summary>Text, number (a DateTime for a date format), bool, or "" when blank; a formula gives its result.</summary>
        public object Value2
        {
            get => Val(First, m_Sheet.m_Book.Eval);
            set
            {
                // In a merged block only its first cell takes the value.
                foreach (ICell c in Cells.Where(c => !m_Sheet.Sheet.MergedRegions.Any(m => m.IsInRange(c.RowIndex, c.ColumnIndex)
                    && (m.FirstRow != c.RowIndex || m.FirstColumn != c.ColumnIndex))))
                {
                    c.SetBlank();
                    if (value is string s) c.SetCellValue(s);
                    else if (value is bool b) c.SetCellValue(b);
                    else if (value is DateTime d) c.SetCellValue(d);
                    else if (value != null) c.SetCellValue(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                }
                if (value is DateTime && NumberFormat == "General")
                    NumberFormat = "dd/mm/yyyy";
            }
        }

        public double Number
        {
            get => First?.CellType == CellType.Numeric ? First.NumericCellValue : double.NaN;
            set => Value2 = value;
        }

        /// <summary>"=" and the formula, or "" when the cell holds none. Set on a range, the relative references move with each cell.</summary>
        public string Formula
        {
            get => First?.CellType == CellType.Formula ? "=" + First.CellFormula : "";
            set
            {
                foreach (ICell c in Cells)
                    c.SetCellFormula(Shift(value.TrimStart('='), c.RowIndex - m_R1, c.ColumnIndex - m_C1));
            }
        }

        public string NumberFormat
        {
            get => First?.CellStyle.GetDataFormatString() ?? "General";
            set => Style("N" + value, s => s.DataFormat = Wb.CreateDataFormat().GetFormat(value));
        }

        public string DisplayText => new DataFormatter(CultureInfo.CurrentCulture).FormatCellValue(First, m_Sheet.m_Book.Eval);
        public bool IsBlank => First == null || First.CellType == CellType.Blank;
        public bool HasNumber => First?.CellType == CellType.Numeric;
        public bool HasFormulaNumberValue => First?.CellType == CellType.Formula && m_Sheet.m_Book.Eval.Evaluate(First).CellType == CellType.Numeric;
        public double FormulaNumberValue => m_Sheet.m_Book.Eval.Evaluate(First).NumberValue;
        public string CalculatedValue => Value;

        internal static object Val(ICell c, N.IFormulaEvaluator eval)
        {
            if (c?.CellType == CellType.Formula)
            {
                CellValue v = eval.Evaluate(c);
                return v.CellType == CellType.Numeric ? v.NumberValue : v.CellType == CellType.Boolean ? v.BooleanValue
                    : v.CellType == CellType.Error ? FormulaError.ForInt(v.ErrorValue).String : (object)v.StringValue ?? "";
            }
            switch (c?.CellType)
            {
                case CellType.Numeric: return DateUtil.IsCellDateFormatted(c) ? (object)c.DateCellValue.Value : c.NumericCellValue;
                case CellType.String: return c.StringCellValue;
                case CellType.Boolean: return c.BooleanCellValue;
                case CellType.Error: return FormulaError.ForInt(c.ErrorCellValue).String;
                default: return "";
            }
        }

        /// <summary>Sets d to the content of c, moving the relative references of a formula by dr rows and dc columns.</summary>
        internal static void Put(ICell d, ICell c, int dr, int dc)
        {
            d.SetBlank();
            switch (c.CellType)
            {
                case CellType.Formula: d.SetCellFormula(Shift(c.CellFormula, dr, dc)); break;
                case CellType.Numeric: d.SetCellValue(c.NumericCellValue); break;
                case CellType.String: d.SetCellValue(c.StringCellValue); break;
                case CellType.Boolean: d.SetCellValue(c.BooleanCellValue); break;
                case CellType.Error: d.SetCellErrorValue(c.ErrorCellValue); break;
            }
        }

        static readonly Regex s_Ref = new Regex("\"[^\"]*\"|(?<![\\w.$])(\\$?)([A-Z]{1,3})(\\$?)([0-9]+)(?![\\w(!])");

        /// <summary>Rewrites each A1 reference of a formula (not those in quoted texts) from its absolute flags and 0-based column and row.</summary>
        internal static string Refs(string formula, Func<bool, int, bool, int, string> map) => s_Ref.Replace(formula, m => !m.Groups[2].Success ? m.Value
            : map(m.Groups[1].Length > 0, CellReference.ConvertColStringToIndex(m.Groups[2].Value), m.Groups[3].Length > 0, int.Parse(m.Groups[4].Value) - 1));

        static string Shift(string formula, int dr, int dc) => dr == 0 && dc == 0 ? formula : Refs(formula, (cAbs, c, rAbs, r) =>
            (cAbs ? "$" : "") + CellReference.ConvertNumToColString(cAbs ? c : c + dc) + (rAbs ? "$" : "") + ((rAbs ? r : r + dr) + 1));
        #endregion

        #region Shape
        public int Row => m_R1 + 1;
        public int Column => m_C1 + 1;
        public IRange[] Rows => Enumerable.Range(m_R1, Math.Max(0, m_R2 - m_R1 + 1)).Select(r => new IRange(m_Sheet, r, m_C1, r, m_C2)).ToArray();
        public IRange[] Columns => Enumerable.Range(m_C1, Math.Max(0, m_C2 - m_C1 + 1)).Select(c => new IRange(m_Sheet, m_R1, c, m_R2, c)).ToArray();

        /// <summary>In characters.</summary>
        public double ColumnWidth
        {
            set
            {
                for (int c = m_C1; c <= m_C2; c++)
                    m_Sheet.Sheet.SetColumnWidth(c, value * 256);
            }
        }

        public void Merge()
        {
            CellRangeAddress block = new CellRangeAddress(m_R1, m_R2, m_C1, m_C2);
            // a block that is merged already stays as it is
            if ((m_R2 > m_R1 || m_C2 > m_C1) && !m_Sheet.Sheet.MergedRegions.Any(m => m.FormatAsString() == block.FormatAsString()))
                m_Sheet.Sheet.AddMergedRegion(block);
        }

        public void Clear(ExcelClearOptions options)
        {
            foreach (ICell c in Cells)
            {
                if (options == ExcelClearOptions.ClearAll) c.Row.RemoveCell(c);
                else if (options == ExcelClearOptions.ClearContent) c.SetBlank();
                else c.CellStyle = Wb.GetCellStyleAt(0);
            }
        }

        /// <summary>Values, formulas (their relative references moved) and styles, from the first cell of the target on.</summary>
        public void CopyTo(IRange target, ExcelCopyRangeOptions options)
        {
            int dr = target.m_R1 - m_R1, dc = target.m_C1 - m_C1;
            // from the end when the target lies after the source, so that each source cell is read before it is written
            foreach (ICell c in (dr > 0 || dr == 0 && dc > 0 ? Cells.Reverse() : Cells).ToList())
            {
                ICell d = Cell(c.RowIndex + dr, c.ColumnIndex + dc, true);
                d.CellStyle = c.CellStyle;
                Put(d, c, dr, dc);
            }
        }
        #endregion

        #region Styles
        public IStyle CellStyle => new IStyle { m_Range = this };
        public IBorders Borders => new IBorders { m_Range = this };

        public void BorderAround(ExcelLineStyle style, Color color)
        {
            for (int k = 0; k < 4; k++)
            {
                IBorder b = Borders[(ExcelBordersIndex)k];
                b.ColorRGB = color;
                b.LineStyle = style;
            }
        }

        /// <summary>
        /// Gives each cell a style like its own with the change made; the new styles are kept by the
        /// old style and the change, so that cells styled alike share them.
        /// </summary>
        internal void Style(string change, Action<ICellStyle> make)
        {
            Dictionary<string, ICellStyle> made = m_Sheet.m_Book.m_Styles;
            foreach (ICell c in Cells)
            {
                string key = c.CellStyle.Index + change;
                if (!made.TryGetValue(key, out ICellStyle s))
                {
                    made[key] = s = Wb.CreateCellStyle();
                    s.CloneStyleFrom(c.CellStyle);
                    make(s);
                }
                c.CellStyle = s;
            }
        }

        internal void Font(string change, Action<N.IFont> make) => Style("F" + change, s =>
        {
            N.IFont f = Wb.CreateFont(), old = s.GetFont(Wb);
            f.CloneStyleFrom(old);
            if (old is XSSFFont x && x.GetXSSFColor() != null)
                ((XSSFFont)f).SetColor(x.GetXSSFColor());   // an RGB colour is not cloned
            make(f);
            s.SetFont(f);
        });

        internal void Paint(string change, int k, Color c) => Style(change + c.ToArgb(), s => IWorkbook.Paint(Wb, s, null, k, new[] { c.R, c.G, c.B }));
        #endregion
    }

    public class IStyle
    {
        internal IRange m_Range;

        public IFont Font => new IFont { m_Range = m_Range };
        public IInterior Interior => new IInterior { m_Range = m_Range };
        public ExcelHAlign HorizontalAlignment { set => m_Range.Style("H" + value, s => s.Alignment = (HorizontalAlignment)value); }
        public ExcelVAlign VerticalAlignment { set => m_Range.Style("V" + value, s => s.VerticalAlignment = (VerticalAlignment)value); }

        /// <summary>The fill as RGB; an empty colour (alpha 0) takes the fill away.</summary>
        public Color Color
        {
            set
            {
                if (value.A == 0)
                    m_Range.Style("C0", s => s.FillPattern = FillPattern.NoFill);
                else
                    m_Range.Style("C" + value.ToArgb(), s =>
                    {
                        IWorkbook.Paint(m_Range.m_Sheet.m_Book.m_Wb, s, null, 0, new[] { value.R, value.G, value.B });
                        s.FillPattern = FillPattern.SolidForeground;
                    });
            }
        }
    }

    public class IInterior
    {
        internal IRange m_Range;

        public ExcelKnownColors ColorIndex
        {
            set => m_Range.Style("I" + (int)value, s =>
            {
                s.FillForegroundColor = (short)value;
                s.FillPattern = FillPattern.SolidForeground;
            });
        }
    }

    public class IFont
    {
        internal IRange m_Range;

        /// <summary>
        /// These font properties can only be set here; Syncfusion's can also be read.
        /// </summary>
        public bool Italic { set => m_Range.Font("I" + value, f => f.IsItalic = value); }
        public bool Bold { set => m_Range.Font("B" + value, f => f.IsBold = value); }
        public ExcelUnderline Underline { set => m_Range.Font("U" + value, f => f.Underline = (FontUnderlineType)value); }
        public string FontName { set => m_Range.Font("N" + value, f => f.FontName = value); }
        public double Size { set => m_Range.Font("S" + value, f => f.FontHeightInPoints = value); }

        /// <summary>An empty colour gives black.</summary>
        public Color RGBColor
        {
            set => m_Range.Font("C" + value.ToArgb(), f => IWorkbook.Paint(m_Range.m_Sheet.m_Book.m_Wb, null, f, 5, new[] { value.R, value.G, value.B }));
        }
    }

    public class IBorders
    {
        internal IRange m_Range;

        /// <summary>The cells along that edge of the range.</summary>
        public IBorder this[ExcelBordersIndex edge]
        {
            get
            {
                IRange r = m_Range;
                int k = (int)edge;
                return new IBorder
                {
                    m_Edge = k,
                    m_Range = new IRange(r.m_Sheet, k == 3 ? r.m_R2 : r.m_R1, k == 2 ? r.m_C2 : r.m_C1, k == 1 ? r.m_R1 : r.m_R2, k == 0 ? r.m_C1 : r.m_C2)
                };
            }
        }
    }

    public class IBorder
    {
        internal IRange m_Range;
        internal int m_Edge;

        public ExcelLineStyle LineStyle { set => m_Range.Style("L" + m_Edge + value, s => IWorkbook.SetEdge(s, m_Edge, (BorderStyle)value)); }
        public Color ColorRGB { set => m_Range.Paint("K" + m_Edge, m_Edge + 1, value); }
    }
    #endregion

    #region Chart
    /// <summary>Kept with its sheet and drawn with NPOI's XSSF chart API when the workbook is saved as .xlsx.</summary>
    public class IChart
    {
        public ExcelChartType ChartType { get; set; }
        public IRange DataRange { get; set; }
        public string Name { get; set; }
        public string ChartTitle { get; set; }
        public IChartAxis PrimaryCategoryAxis { get; } = new IChartAxis();
        public IChartAxis PrimaryValueAxis { get; } = new IChartAxis();
        public bool IsSeriesInRows { get; set; }
        public bool HasLegend { get; set; }

        /// <summary>
        /// One series a column (a row with IsSeriesInRows). The first row (column) gives the series
        /// names when it holds text, the first column (row) the categories when it holds text. The
        /// chart is laid over the data, from its first cell.
        /// </summary>
        internal void Draw(XSSFSheet sheet)
        {
            IRange d = DataRange;
            bool rows = IsSeriesInRows;
            int n0 = rows ? d.m_R1 : d.m_C1, n1 = rows ? d.m_R2 : d.m_C2, p0 = rows ? d.m_C1 : d.m_R1, p1 = rows ? d.m_C2 : d.m_R2;
            Func<int, int, ICell> at = (n, p) => (rows ? sheet.GetRow(n)?.GetCell(p) : sheet.GetRow(p)?.GetCell(n));
            Func<int, int, CellRangeAddress> line = (n, p) => rows ? new CellRangeAddress(n, n, p, p1) : new CellRangeAddress(p, p1, n, n);
            bool names = at(n1, p0)?.CellType == CellType.String, cats = at(n0, p1)?.CellType == CellType.String;
            int q0 = names ? p0 + 1 : p0;

            XSSFDrawing drawing = (XSSFDrawing)sheet.CreateDrawingPatriarch();
            XSSFChart chart = (XSSFChart)drawing.CreateChart(drawing.CreateAnchor(0, 0, 0, 0, d.m_C1, d.m_R1, d.m_C1 + 8, d.m_R1 + 16));
            if (Name != null)
                chart.GetGraphicFrame().Name = Name;
            IChartDataFactory f = chart.ChartDataFactory;
            IChartData data;
            Func<IChartDataSource<string>, IChartDataSource<double>, IChartSeries> add;
            switch (ChartType)
            {
                case ExcelChartType.Bar: { var b = f.CreateBarChartData<string, double>(); data = b; add = (x, y) => b.AddSeries(x, y); break; }
                case ExcelChartType.Line: { var b = f.CreateLineChartData<string, double>(); data = b; add = (x, y) => b.AddSeries(x, y); break; }
                case ExcelChartType.Pie: { var b = f.CreatePieChartData<string, double>(); data = b; add = (x, y) => b.AddSeries(x, y); break; }
                case ExcelChartType.Area: { var b = f.CreateAreaChartData<string, double>(); data = b; add = (x, y) => b.AddSeries(x, y); break; }
                default: { var b = f.CreateColumnChartData<string, double>(); data = b; add = (x, y) => b.AddSeries(x, y); break; }
            }
            IChartDataSource<string> x0 = cats ? DataSources.FromStringCellRange(sheet, line(n0, q0))
                : DataSources.FromArray(Enumerable.Range(1, p1 - q0 + 1).Select(i => i.ToString()).ToArray());
            for (int n = cats ? n0 + 1 : n0; n <= n1; n++)
            {
                IChartSeries s = add(x0, DataSources.FromNumericCellRange(sheet, line(n, q0)));
                if (names)
                    s.SetTitle(at(n, p0).StringCellValue);
            }
            if (ChartType == ExcelChartType.Pie)
                chart.Plot(data);
            else
            {
                NPOI.SS.UserModel.Charts.IChartAxis cat = chart.ChartAxisFactory.CreateCategoryAxis(AxisPosition.Bottom);
                IValueAxis val = chart.ChartAxisFactory.CreateValueAxis(AxisPosition.Left);
                val.Crosses = AxisCrosses.AutoZero;
                chart.Plot(data, cat, val);
                CT_PlotArea area = chart.GetCTChart().plotArea;
                if (PrimaryCategoryAxis.Title != null)
                    area.catAx[0].title = Title(chart, PrimaryCategoryAxis.Title);
                if (PrimaryValueAxis.Title != null)
                    area.valAx[0].title = Title(chart, PrimaryValueAxis.Title);
            }
            if (ChartTitle != null)
                chart.SetTitle(ChartTitle);
            if (HasLegend)
                chart.GetOrCreateLegend().Position = LegendPosition.Right;
        }

        /// <summary>A title made by NPOI as the chart's own, then taken away from the chart.</summary>
        static CT_Title Title(XSSFChart chart, string text)
        {
            chart.SetTitle(text);
            CT_Title title = chart.GetCTChart().title;
            chart.GetCTChart().title = null;
            return title;
        }
    }

    public class IChartAxis
    {
        public string Title { get; set; }
    }
    #endregion
}
