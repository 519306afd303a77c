/*
 * Wraps one XlsIO engine, one workbook and one current worksheet behind calls that create, open,
 * edit, read and save spreadsheet files, each reporting its outcome as an int. The usual order is
 * CreateNewXLSFile followed by CreateNewWorkbook, or one of the Open methods, and then setting
 * CurrWorksheet before any call that passes a negative sheet position, because GetWorksheet maps
 * negative positions to the current sheet. Cell calls take either a row and column, shifted by one
 * when bBase0 is true, or an address string resolved through GetRange, and style calls can reuse
 * formats kept by index in a list of PrivariaCellStyle entries. Most methods catch exceptions,
 * show the message in a message box and return 0, so callers learn of a failure only through that
 * return value. Every save method ends by calling CleanApp, which closes the workbook and disposes
 * the engine, so a new engine must be created or a file opened before any further work.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Excel = Syncfusion.XlsIO;
using System.Windows.Forms;
using System.Drawing;

namespace LanroRo
{
    /// <summary>
    /// Holds the engine, the workbook and the current worksheet as shared state. The create, open
    /// and cleanup methods replace or release all of them together, and the other methods reach
    /// them through ExApp, WorkBook, WorkSheet or GetWorksheet.
    /// </summary>
    public class LanroRoClass
    {
        /// <summary>
        /// Owner of the application object. It is null before the first create or open call, and
        /// null again after CleanApp, which every save method runs on success.
        /// </summary>
        private Excel.ExcelEngine _Engine;
        /// <summary>
        /// Application object taken from the engine. Workbooks are created through ExApp rather
        /// than through this field, and the field is cleared before the engine is disposed.
        /// </summary>
        private Excel.IApplication _EngineApp;
        /// <summary>
        /// Workbook being edited. It stays null until CreateNewWorkbook or an open call succeeds,
        /// and it is closed and cleared whenever the engine is replaced or cleaned up.
        /// </summary>
        private Excel.IWorkbook _Workbook;
        /// <summary>
        /// Current sheet. Only the CurrWorksheet setter assigns it, and it is cleared whenever the
        /// workbook changes. Negative sheet positions resolve to it, so it must be set again after
        /// each create or open.
        /// </summary>
        private Excel.IWorksheet _Worksheet;

        /// <summary>
        /// Style table indexed by the value AddDefStyle returns. UseDefStyle looks entries up by
        /// that index, so after ResetDefStyles an index handed out earlier no longer names the same
        /// style.
        /// </summary>
        List<PrivariaCellStyle> _Styles = new List<PrivariaCellStyle>();

        #region Def Styles
        /// <summary>
        /// A reusable cell format. Each int field uses -1 for "leave unchanged", 0 for off and any
        /// positive number for on. Ints start at 0, not -1, so a caller must set -1 explicitly on
        /// every field meant to be skipped. A new instance with only IsBold = 1 also turns italic
        /// and underline off and writes a font size of 0. The colors have no skip value and are
        /// written whenever the style is applied.
        /// </summary>
        public class PrivariaCellStyle
        {
            /// <summary>
            /// Three-way flag: -1 skips, 0 clears italic and a positive value sets it. IsBold
            /// follows the same rule, and IsUnderline maps a positive value to a single underline
            /// and 0 to none.
            /// </summary>
            public int IsItalic;
            public int IsBold;
            public int IsUnderline;
            /// <summary>
            /// A null or empty name leaves the cell's current font name as it is.
            /// </summary>
            public string FontName;
            /// <summary>
            /// Written on every UseDefStyle call. A style that never set this field writes the
            /// default Color value into the cell.
            /// </summary>
            public System.Drawing.Color FontColor;
            /// <summary>
            /// Font size in points; -1 keeps the cell's current size.
            /// </summary>
            public int FontSize;

            /// <summary>
            /// Applied as the column width of the target, so it affects every cell in that column
            /// and not only the styled one; -1 keeps it.
            /// </summary>
            public int nCellWidth;
            /// <summary>
            /// Cast straight to ExcelHAlign when it is not -1, so the number must be a member of
            /// that enum. CellVAlign is cast to ExcelVAlign in the same way.
            /// </summary>
            public int CellHAlign;
            public int CellVAlign;
            /// <summary>
            /// Interior color. Of the two UseDefStyle overloads, only the one that takes a row and
            /// column writes it.
            /// </summary>
            public System.Drawing.Color CellColor;
            /// <summary>
            /// Cast to ExcelLineStyle for an outline around the target when it is not -1.
            /// BorderColor is used only in that case.
            /// </summary>
            public int BorderLineStyle;
            public System.Drawing.Color BorderColor;
        }

        /// <summary>
        /// Replaces the list instead of clearing it. After this, UseDefStyle with an old index
        /// returns 0 until new styles are added, and from then on that index names whichever style
        /// was added at that position.
        /// </summary>
        public void ResetDefStyles()
        {
            _Styles = new List<PrivariaCellStyle>();
        }

        /// <summary>
        /// Stores the reference, so changing the object after adding it changes what later
        /// UseDefStyle calls apply. The first add returns 0 and the second returns 1. The -1 result
        /// appears only if _Styles is null.
        /// </summary>
        public int AddDefStyle(PrivariaCellStyle st)
        {
            if (_Styles != null)
            {
                _Styles.Add(st);
                return _Styles.Count - 1;
            }
            return -1;
        }

        /// <summary>
        /// Applies style nIdxStyle to one cell. Returns 1 when the sheet, the style index and the
        /// cell all resolve. It returns 0 for an unknown sheet or an index outside 0..Count-1, and
        /// also after an exception, whose message is shown in a message box.
        /// </summary>
        public int UseDefStyle(int nPosWorksheet, int nRow, int nCol, int nIdxStyle, bool bBase0)
        {
            int RetValue = 0;

            try
            {
                Excel.IWorksheet oWorksheet = GetWorksheet(nPosWorksheet);

                if ((oWorksheet != null) && (_Styles != null)
                    && (nIdxStyle >= 0) && (nIdxStyle < _Styles.Count))
                {
                    PrivariaCellStyle cs = _Styles[nIdxStyle];
                    // XlsIO rows and columns start at 1, so bBase0 adds one to each. With bBase0
                    // true, row 4 and column 2 name the cell at row 5, column 3 (C5). With bBase0
                    // false, the same numbers name B4.
                    Excel.IRange range1 = oWorksheet.Range[bBase0 ? nRow + 1 : nRow, bBase0 ? nCol + 1 : nCol];

                    if (range1 != null)
                    {
                        //Font
                        if (cs.IsItalic > -1)
                            range1.CellStyle.Font.Italic = (cs.IsItalic > 0) ? true : false;
                        if (cs.IsBold > -1)
                            range1.CellStyle.Font.Bold = (cs.IsBold > 0) ? true : false;
                        if (cs.IsUnderline > -1)
                            range1.CellStyle.Font.Underline = (cs.IsUnderline > 0) ? Excel.ExcelUnderline.Single : Excel.ExcelUnderline.None;
                        if (!string.IsNullOrEmpty(cs.FontName))
                            range1.CellStyle.Font.FontName = cs.FontName;
                        // Font color has no skip value and is written on every call.
                        range1.CellStyle.Font.RGBColor = cs.FontColor;
                        if (cs.FontSize > -1)
                            range1.CellStyle.Font.Size = cs.FontSize;

                        //Range
                        if (cs.nCellWidth > -1)
                            range1.ColumnWidth = cs.nCellWidth;
                        if (cs.CellHAlign > -1)
                            range1.CellStyle.HorizontalAlignment = (Excel.ExcelHAlign)cs.CellHAlign;
                        if (cs.CellVAlign > -1)
                            range1.CellStyle.VerticalAlignment = (Excel.ExcelVAlign)cs.CellVAlign;
                        // The background color is written unconditionally, unlike the int fields
                        // around it.
                        range1.CellStyle.Color = cs.CellColor;
                        // BorderAround draws only the outline of the target. SetBorders gives
                        // control over each edge separately.
                        if (cs.BorderLineStyle > -1)
                            range1.BorderAround((Excel.ExcelLineStyle)cs.BorderLineStyle, cs.BorderColor);
                        // The result is 1 only after every setter has run. An exception part-way
                        // through leaves the earlier settings applied and returns 0.
                        RetValue = 1;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return RetValue;
        }

        /// <summary>
        /// Same style rules as the cell overload, applied to an address string such as "A1:C3".
        /// GetRange yields null for an address it cannot resolve, which leads to a 0 return with no
        /// message. This overload never writes CellColor.
        /// </summary>
        public int UseDefStyle(int nPosWorksheet, string strRange, int nIdxStyle)
        {
            int RetValue = 0;

            try
            {
                Excel.IRange range1 = GetRange(nPosWorksheet, strRange);

                if ((range1 != null) && (_Styles != null)
                    && (nIdxStyle >= 0) && (nIdxStyle < _Styles.Count))
                {
                    PrivariaCellStyle cs = _Styles[nIdxStyle];

                    //Font
                    if (cs.IsItalic > -1)
                        range1.CellStyle.Font.Italic = (cs.IsItalic > 0) ? true : false;
                    if (cs.IsBold > -1)
                        range1.CellStyle.Font.Bold = (cs.IsBold > 0) ? true : false;
                    if (cs.IsUnderline > -1)
                        range1.CellStyle.Font.Underline = (cs.IsUnderline > 0) ? Excel.ExcelUnderline.Single : Excel.ExcelUnderline.None;
                    if (!string.IsNullOrEmpty(cs.FontName))
                        range1.CellStyle.Font.FontName = cs.FontName;
                    range1.CellStyle.Font.RGBColor = cs.FontColor;
                    if (cs.FontSize > -1)
                        range1.CellStyle.Font.Size = cs.FontSize;

                    //Range
                    if (cs.nCellWidth > -1)
                        range1.ColumnWidth = cs.nCellWidth;
                    // On a multi-cell range, each setting applies to the whole block.
                    if (cs.CellHAlign > -1)
                        range1.CellStyle.HorizontalAlignment = (Excel.ExcelHAlign)cs.CellHAlign;
                    if (cs.CellVAlign > -1)
                        range1.CellStyle.VerticalAlignment = (Excel.ExcelVAlign)cs.CellVAlign;
                    // On a block of several cells, BorderAround frames the block as a whole.
                    if (cs.BorderLineStyle > -1)
                        range1.BorderAround((Excel.ExcelLineStyle)cs.BorderLineStyle, cs.BorderColor);
                    RetValue = 1;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return RetValue;
        }

        /// <summary>
        /// Sets each edge of one cell from two four-entry arrays, in the order left, top, right,
        /// bottom. An entry of -1 in BorderLineStyle leaves that edge untouched. A style array
        /// whose second and fourth entries are -1 changes only the left and right edges.
        /// </summary>
        public int SetBorders(int nPosWorksheet, int nRow, int nCol, int[] BorderLineStyle, Color[] BorderLineColor, bool bBase0)
        {
            try
            {
                Excel.IWorksheet oWorksheet = GetWorksheet(nPosWorksheet);

                // Returns 1 even when the sheet is missing or either array's length is not 4,
                // because nothing is done then and no exception occurs. Only a thrown exception
                // gives 0, and a null array causes one when its Length is read.
                if ((oWorksheet != null) && (BorderLineStyle.Length == 4) && (BorderLineColor.Length == 4))
                {
                    Excel.IRange range1 = oWorksheet.Range[bBase0 ? nRow + 1 : nRow, bBase0 ? nCol + 1 : nCol];
                    if (range1 != null)
                    {
                        if (BorderLineStyle[0] != -1)
                        {
                            // On each edge the color is set before the line style, and both come
                            // from the same array position.
                            range1.Borders[Excel.ExcelBordersIndex.EdgeLeft].ColorRGB = BorderLineColor[0];
                            range1.Borders[Excel.ExcelBordersIndex.EdgeLeft].LineStyle = (Excel.ExcelLineStyle)BorderLineStyle[0];
                        }
                        if (BorderLineStyle[1] != -1)
                        {
                            range1.Borders[Excel.ExcelBordersIndex.EdgeTop].ColorRGB = BorderLineColor[1];
                            range1.Borders[Excel.ExcelBordersIndex.EdgeTop].LineStyle = (Excel.ExcelLineStyle)BorderLineStyle[1];
                        }
                        if (BorderLineStyle[2] != -1)
                        {
                            range1.Borders[Excel.ExcelBordersIndex.EdgeRight].ColorRGB = BorderLineColor[2];
                            range1.Borders[Excel.ExcelBordersIndex.EdgeRight].LineStyle = (Excel.ExcelLineStyle)BorderLineStyle[2];
                        }
                        if (BorderLineStyle[3] != -1)
                        {
                            range1.Borders[Excel.ExcelBordersIndex.EdgeBottom].ColorRGB = BorderLineColor[3];
                            range1.Borders[Excel.ExcelBordersIndex.EdgeBottom].LineStyle = (Excel.ExcelLineStyle)BorderLineStyle[3];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// Address-string form of SetBorders with the same array order and -1 rule. It returns 1
        /// unless an exception occurs, including when GetRange yields null and nothing is changed.
        /// </summary>
        public int SetBorders(int nPosWorksheet, string strRange, int[] BorderLineStyle, Color[] BorderLineColor)
        {
            try
            {
                Excel.IRange range1 = GetRange(nPosWorksheet, strRange);

                if ((range1 != null) && (BorderLineStyle.Length == 4) && (BorderLineColor.Length == 4))
                {
                    if (BorderLineStyle[0] != -1)
                    {
                        range1.Borders[Excel.ExcelBordersIndex.EdgeLeft].ColorRGB = BorderLineColor[0];
                        range1.Borders[Excel.ExcelBordersIndex.EdgeLeft].LineStyle = (Excel.ExcelLineStyle)BorderLineStyle[0];
                    }
                    if (BorderLineStyle[1] != -1)
                    {
                        range1.Borders[Excel.ExcelBordersIndex.EdgeTop].ColorRGB = BorderLineColor[1];
                        range1.Borders[Excel.ExcelBordersIndex.EdgeTop].LineStyle = (Excel.ExcelLineStyle)BorderLineStyle[1];
                    }
                    if (BorderLineStyle[2] != -1)
                    {
                        range1.Borders[Excel.ExcelBordersIndex.EdgeRight].ColorRGB = BorderLineColor[2];
                        range1.Borders[Excel.ExcelBordersIndex.EdgeRight].LineStyle = (Excel.ExcelLineStyle)BorderLineStyle[2];
                    }
                    if (BorderLineStyle[3] != -1)
                    {
                        range1.Borders[Excel.ExcelBordersIndex.EdgeBottom].ColorRGB = BorderLineColor[3];
                        range1.Borders[Excel.ExcelBordersIndex.EdgeBottom].LineStyle = (Excel.ExcelLineStyle)BorderLineStyle[3];
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return 0;
            }
            return 1;
        }
        #endregion

        #region XLS File
        /// <summary>
        /// Null until an engine exists. CreateNewWorkbook depends on it, so CreateNewXLSFile or an
        /// open call must come first.
        /// </summary>
        public Excel.IApplication ExApp
        {
            get
            {
                if (_Engine == null)
                    return null;
                return _Engine.Excel;
            }
        }

        /// <summary>
        /// Null until a workbook is created or opened, and null again after any successful save.
        /// </summary>
        public Excel.IWorkbook WorkBook
        {
            get
            {
                return _Workbook;
            }
        }

        /// <summary>
        /// The sheet selected through CurrWorksheet. It is null after any workbook change until a
        /// sheet is selected again.
        /// </summary>
        public Excel.IWorksheet WorkSheet
        {
            get
            {
                return _Worksheet;
            }
        }

        /// <summary>
        /// Releases any previous workbook and engine, then starts a fresh engine with no workbook,
        /// so CreateNewWorkbook must follow before any sheet can be used. The workbook is closed
        /// before its engine is disposed. With no catch here, an exception from Close or Dispose
        /// reaches the caller.
        /// </summary>
        public void CreateNewXLSFile()
        {
            if (_Engine != null)
            {
                _Worksheet = null;
                if (_Workbook != null)
                {
                    _Workbook.Close();
                    _Workbook = null;
                }
                _EngineApp = null;
                _Engine.Dispose();
            }
            _Engine = new Excel.ExcelEngine();
            _EngineApp = _Engine.Excel;
        }

        /// <summary>
        /// Replaces the engine the same way CreateNewXLSFile does, then loads the file with
        /// automatic format detection. Returns 1 on success, or 0 after a failure shown in a
        /// message box. The current sheet stays unset, so CurrWorksheet must be assigned before
        /// negative positions resolve to anything.
        /// </summary>
        public int OpenXLSFile(string strFileName)
        {
            int RetValue = 0;

            try
            {
                if (_Engine != null)
                {
                    _Worksheet = null;
                    if (_Workbook != null)
                    {
                        _Workbook.Close();
                        _Workbook = null;
                    }
                    _EngineApp = null;
                    _Engine.Dispose();
                }
                _Engine = new Excel.ExcelEngine();
                _EngineApp = _Engine.Excel;

                // If Open throws, the new engine stays in place with no workbook, because
                // _Workbook was already cleared.
                _Workbook = _EngineApp.Workbooks.Open(strFileName, Excel.ExcelOpenType.Automatic);
                RetValue = 1;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return RetValue;
        }

        /// <summary>
        /// Same engine replacement as OpenXLSFile, but the file is loaded through OpenReadOnly with
        /// the default parse options.
        /// </summary>
        public int OpenXLSFileReadOnly(string strFileName)
        {
            int RetValue = 0;

            try
            {
                if (_Engine != null)
                {
                    _Worksheet = null;
                    if (_Workbook != null)
                    {
                        _Workbook.Close();
                        _Workbook = null;
                    }
                    _EngineApp = null;
                    _Engine.Dispose();
                }
                _Engine = new Excel.ExcelEngine();
                _EngineApp = _Engine.Excel;

                _Workbook = _EngineApp.Workbooks.OpenReadOnly(strFileName, Excel.ExcelOpenType.Automatic, Excel.ExcelParseOptions.Default);
                RetValue = 1;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return RetValue;
        }
        /// <summary>
        /// Returns 1 when an engine exists, NumSheets is positive and the workbook was created; if
        /// Create threw, the message box is shown and 0 returned.
        /// </summary>
        public int CreateNewWorkbook(int NumSheets)
        {
            // With no engine or a sheet count of zero or less, the existing workbook and current
            // sheet are left untouched.
            if ((ExApp != null) && (NumSheets > 0))
            {
                try
                {
                    // An earlier workbook is closed first, and no current sheet is left until
                    // CurrWorksheet is set.
                    _Worksheet = null;
                    if (_Workbook != null)
                    {
                        _Workbook.Close();
                        _Workbook = null;
                    }
                    // The workbook comes from ExApp, so it belongs to the current engine. Its
                    // NumSheets sheets are reachable as positions 0 to NumSheets-1 through
                    // GetWorksheet.
                    _Workbook = ExApp.Workbooks.Create(NumSheets);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    return 0;
                }
                return 1;
            }
            return 0;
        }
        #endregion

        #region Worksheet
        /// <summary>
        /// The getter returns -1 when no sheet is selected, and otherwise the sheet's Index as
        /// XlsIO reports it. The setter accepts 0 to Count-1. It ignores any other value, or a
        /// missing workbook, and keeps the previous selection without any message.
        /// </summary>
        public int CurrWorksheet
        {
            get
            {
                if (_Worksheet == null)
                    return -1;
                return _Worksheet.Index;
            }
            set
            {
                if ((value >= 0) && (WorkBook != null) && (value < WorkBook.Worksheets.Count))
                {
                    _Worksheet = WorkBook.Worksheets[value];
                }
            }
        }

        /// <summary>
        /// Resolves a sheet position for every positional method. A negative number means the
        /// current sheet, which may be null, 0..Count-1 picks that sheet, and anything else, or no
        /// workbook, gives null. With three sheets, -1 gives the current sheet, 2 gives the third
        /// and 3 gives null.
        /// </summary>
        public Excel.IWorksheet GetWorksheet(int nPos)
        {
            if (WorkBook != null)
            {
                if (nPos < 0)
                    return WorkSheet;
                if ((nPos >= 0) && (nPos < WorkBook.Worksheets.Count))
                {
                    return WorkBook.Worksheets[nPos];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns an empty string when no sheet is selected, and the setter then does nothing. The
        /// setter has no catch, so an exception from the rename reaches the caller, unlike
        /// SetWorksheetName.
        /// </summary>
        public string WorksheetName
        {
            get
            {
                string strValue = "";
                if (WorkSheet != null)
                {
                    strValue = WorkSheet.Name;
                }
                return strValue;
            }
            set
            {
                if (WorkSheet != null)
                {
                    WorkSheet.Name = value;
                }
            }
        }

        /// <summary>
        /// Returns 0 when no workbook is loaded.
        /// </summary>
        public int WorksheetCount
        {
            get
            {
                if (WorkBook == null)
                    return 0;

                return WorkBook.Worksheets.Count;
            }
        }

        /// <summary>
        /// Follows GetWorksheet's position rules, so -1 names the current sheet. Returns an empty
        /// string when the position resolves to nothing.
        /// </summary>
        public string GetWorksheetName(int nPos)
        {
            string RetValue = "";

            Excel.IWorksheet oWorksheet = GetWorksheet(nPos);
            if (oWorksheet != null)
            {
                RetValue = oWorksheet.Name;
            }
            return RetValue;
        }

        /// <summary>
        /// Returns 1 after renaming. It returns 0 when no sheet resolves or when the rename throws,
        /// in which case the message is shown.
        /// </summary>
        public int SetWorksheetName(int nPos, string strName)
        {
            try
            {
                Excel.IWorksheet oWorksheet = GetWorksheet(nPos);
                if (oWorksheet != null)
                {
                    oWorksheet.Name = strName;
                    return 1;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// Returns the row count of a given worksheet of the workbook.
        /// </summary>
        /// <param name="nPosWorksheet"></param>
        /// <returns></returns>
        public int GetUsedRangeNumRows(int nPosWorksheet)
        {
            int RetValue = 0;

            try
            {
                Excel.IWorksheet oWorksheet = GetWorksheet(nPosWorksheet);
                if (oWorksheet != null)
                {
                    Excel.IRange range1 = oWorksheet.UsedRange;
                    if (range1 != null)
                    {
                        // Counts the rows of the used range itself, not from row 1, so a used
                        // range of B3:D7 gives 5.
                        RetValue = range1.Rows.Length;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return RetValue;
        }

        /// <summary>
        /// Returns the column count of given worksheet of the workbook.
        /// </summary>
        /// <param name="nPosWorksheet"></param>
        /// <returns></returns>
        public int GetUsedRangeNumCols(int nPosWorksheet)
        {
            int RetValue = 0;

            try
            {
                Excel.IWorksheet oWorksheet = GetWorksheet(nPosWorksheet);
                if (oWorksheet != null)
                {
                    Excel.IRange range1 = oWorksheet.UsedRange;
                    if (range1 != null)
                    {
                        // Counts the used range's columns only, so B3:D7 gives 3.
                        RetValue = range1.Columns.Length;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return RetValue;
        }

        /// <summary>
        /// Reports the used range's bounds as 1-based row and column numbers, with no bBase0 shift.
        /// For B3:D7 it sets first row 3, first column 2, last row 7 and last column 4. All four
        /// are zeroed first, so a 0 return leaves them at 0.
        /// </summary>
        public int GetUsedRangeRC(int nPosWorksheet,
            ref int nFirstRow, ref int nFirstCol, ref int nLastRow, ref int nLastCol)
        {
            int RetValue = 0;
            nFirstRow = nFirstCol = nLastRow = nLastCol = 0;

            try
            {
                Excel.IWorksheet oWorksheet = GetWorksheet(nPosWorksheet);
                if (oWorksheet != null)
                {
                    Excel.IRange range1 = oWorksheet.UsedRange;
                    // An empty used range keeps the zeros and returns 0.
                    if ((range1 != null) && (range1.Rows.Length > 0) && (range1.Columns.Length > 0))
                    {
                        // The Row and Column of the first and last row and column sub-ranges give
                        // the four edges.
                        nFirstRow = range1.Rows[0].Row;
                        nFirstCol = range1.Columns[0].Column;
                        nLastRow = range1.Rows[range1.Rows.Length - 1].Row;
                        nLastCol = range1.Columns[range1.Columns.Length - 1].Column;

                        RetValue = 1;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return RetValue;
        }

        /// <summary>
        /// Returns null instead of throwing when no sheet resolves or the address is rejected. The
        /// exception is swallowed without a message, so every address-string method sees only the
        /// null and returns its failure value.
        /// </summary>
        public Excel.IRange GetRange(int nPosWorksheet, string strRange)
        {
            Excel.IRange range1 = null;

            try
            {
                Excel.IWorksheet oWorksheet = GetWorksheet(nPosWorksheet);
                if (oWorksheet != null)
                {
                    range1 = oWorksheet.Range[strRange];
                }
            }
            catch (Exception)
            {
            }
            return range1;
        }

        /// <summary>
        /// Copy a range FROM of worksheet to a range TO of the same worksheet.
        /// </summary>
        /// <param name="nPosWorksheet"></param>
        /// <param name="strRangeFrom"></param>
        /// <param name="strRangeTo"></param>
        /// <returns></returns>
        public int CopyRange(int nPosWorksheet, string strRangeFrom, string strRangeTo)
        {
            int RetValue = 0;

            try
            {
                Excel.IRange rangeFrom = GetRange(nPosWorksheet, strRangeFrom);
                // Both addresses resolve on the same sheet, so this method cannot copy between
                // sheets.
                Excel.IRange rangeTo = GetRange(nPosWorksheet, strRangeTo);

                if ((rangeFrom != null) && (rangeTo != null))
                {
                    // The All option asks XlsIO to copy with every ExcelCopyRangeOptions flag it
                    // offers.
                    rangeFrom.CopyTo(rangeTo, Excel.ExcelCopyRangeOptions.All);
                    RetValue = 1;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return RetValue;
        }

        /// <summary>
        /// Appending "nCount" new rows AFTER the specified row position nRow (with related styles).
        /// Also possible, the new rows can get the same background color and style as in the previous row.
        /// If nRow=-1, the new rows are added before the first row.
        /// If 'bCopyFormatFromPrev==false', then new rows take the format of the row after them.
        /// </summary>
        /// <param name="nPosWorksheet"></param>
        /// <param name="nRow"></param>
        /// <param name="nCount"></param>
                /// <param name="bCopyFormatFromPrev"></param>
        /// <param name="bBase0"></param>
        /// <returns></returns>
        public int AppendRowsAfter(int nPosWorksheet, int nRow, int nCount, bool bCopyFormatFromPrev, bool bBase0)
        {
            int RetValue = 0;

            try
            {
                Excel.IWorksheet oWorksheet = GetWorksheet(nPosWorksheet);
                if (oWorksheet != null)
                {
                    // InsertRow takes a 1-based position and inserts before it, so "after nRow"
                    // becomes nRow+1, or nRow+2 when nRow counts from 0. With bBase0 true, nRow 3
                    // (the fourth row) inserts at position 5. nRow -1 with bBase0 true gives
                    // position 1, before the first row. FormatAsBefore copies the look of the row
                    // above, and FormatAsAfter copies the row below.
                    oWorksheet.InsertRow(bBase0 ? nRow + 2 : nRow + 1, nCount,
                        bCopyFormatFromPrev ? Excel.ExcelInsertOptions.FormatAsBefore : Excel.ExcelInsertOptions.FormatAsAfter);
                    RetValue = 1;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return RetValue;
        }
        #endregion

        #region Cell value
        /// <summary>
        /// Merge the cells shown for a given cell range.
        /// </summary>
        /// <param name="nPosWorksheet"></param>
        /// <param name="strRange"></param>
        /// <returns></returns>
        public int MergeCells(int nPosWorksheet, string strRange)
        {
            int RetValue = 0;

            try
            {
                Excel.IRange range1 = GetRange(nPosWorksheet, strRange);
                if (range1 != null)
                {
                    // Returns 1 once Merge completes. It returns 0 for an address that does not
                    // resolve or after an exception.
                    range1.Merge();
                    RetValue = 1;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return RetValue;
        }

        /// <summary>
        /// Writes header text into one cell with a fixed look: italic font, light yellow interior
        /// and centered text. An nWidth above 0 sets the column width, and 0 or less keeps it.
        /// </summary>
        public int SetTextAsHead(int nPosWorksheet, int nRow, int nCol, string strText, int nWidth, bool bBase0)
        {
            int RetValue = 0;

            try
            {
                Excel.IWorksheet oWorksheet = GetWorksheet(nPosWorksheet);
                if (oWorksheet != null)
                {
                    Excel.IRange range1 = oWorksheet.Range[bBase0 ? nRow + 1 : nRow, bBase0 ? nCol + 1 : nCol];
                    if (range1 != null)
                    {
                        range1.Text = strText;
                        if (nWidth > 0)
                            range1.ColumnWidth = nWidth;

                        range1.CellStyle.Font.Italic = true;
                        range1.CellStyle.Interior.ColorIndex = Excel.ExcelKnownColors.Light_yellow;
                        range1.CellStyle.HorizontalAlignment = Excel.ExcelHAlign.HAlignCenter;
                        RetValue = 1;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return RetValue;
        }

        /// <summary>
        /// Range form of SetTextAsHead. With bMerge, the block is merged before the text is
        /// written, so the text and the header look land on the merged cell.
        /// </summary>
        public int SetTextAsHead(int nPosWorksheet, string strRange, string strText, int nWidth, bool bMerge)
        {
            int RetValue = 0;

            try
            {
                Excel.IRange range1 = GetRange(nPosWorksheet, strRange);
                if (range1 != null)
                {
                    if (bMerge)
                    {
                        range1.Merge();
                    }
                    range1.Text = strText;
                    if (nWidth > 0)
                        range1.ColumnWidth = nWidth;

                    range1.CellStyle.Font.Italic = true;
                    range1.CellStyle.Interior.ColorIndex = Excel.ExcelKnownColors.Light_yellow;
                    range1.CellStyle.HorizontalAlignment = Excel.ExcelHAlign.HAlignCenter;
                    RetValue = 1;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return RetValue;
        }

        /// <summary>
        /// Writes the text, then the style through SetRangeStyle, where any negative hAlign,
        /// vAlign, bBold, bItalic or nInteriorColor leaves that property unchanged. Passing bBold 1
        /// with every other style argument at -1 only makes the cell bold.
        /// </summary>
        public int SetText(int nPosWorksheet, int nRow, int nCol, string strText,
            int nWidth, int hAlign, int vAlign, int bBold, int bItalic, int nInteriorColor, bool bBase0)
        {
            int RetValue = 0;

            try
            {
                Excel.IWorksheet oWorksheet = GetWorksheet(nPosWorksheet);
                if (oWorksheet != null)
                {
                    Excel.IRange range1 = oWorksheet.Range[bBase0 ? nRow + 1 : nRow, bBase0 ? nCol + 1 : nCol];
                    if (range1 != null)
                    {
                        range1.Text = strText;
                        if (nWidth > 0)
                            range1.ColumnWidth = nWidth;
                        SetRangeStyle(range1, hAlign, vAlign, bBold, bItalic, nInteriorColor);
                        RetValue = 1;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return RetValue;
        }

        /// <summary>
        /// nHow is cast directly to ExcelClearOptions, so it must be a member of that enum, and the
        /// cast accepts any int. The chosen option decides whether content, formats or both are
        /// cleared.
        /// </summary>
        public int ClearText(int nPosWorksheet, int nRow, int nCol, int nHow, bool bBase0)
        {
            int RetValue = 0;

            try
            {
                Excel.IWorksheet oWorksheet = GetWorksheet(nPosWorksheet);

                if (oWorksheet != null)
                {
                    // Get the specified cell.
                    Excel.IRange range1 = oWorksheet.Range[bBase0 ? nRow + 1 : nRow, bBase0 ? nCol + 1 : nCol];
                    Excel.ExcelClearOptions ClrOptions = (Excel.ExcelClearOptions)nHow;

                    if (range1 != null)
                    {
                        range1.Clear(ClrOptions);
                        RetValue = 1;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return RetValue;
        }

        /// <summary>
        /// Range form of SetText. The merge comes first, so the text, the column width and the
        /// style all apply to the merged block.
        /// </summary>
        public int SetText(int nPosWorksheet, string strRange, string strText,
            int nWidth, int hAlign, int vAlign, int bBold, int bItalic, int nInteriorColor, bool bMerge)
        {
            int RetValue = 0;

            try
            {
                Excel.IRange range1 = GetRange(nPosWorksheet, strRange);
                if (range1 != null)
                {
                    if (bMerge)
                    {
                        range1.Merge();
                    }
                    range1.Text = strText;
                    if (nWidth > 0)
                        range1.ColumnWidth = nWidth;
                    SetRangeStyle(range1, hAlign, vAlign, bBold, bItalic, nInteriorColor);
                    RetValue = 1;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return RetValue;
        }

        /// <summary>
        /// Stores obj through Value2 whatever its type, unlike the range form of SetValue2, which
        /// routes strings through Text.
        /// </summary>
        public int SetValue2(int nPosWorksheet, int nRow, int nCol, object obj,
            int nWidth, int hAlign, int vAlign, int bBold, int bItalic, int nInteriorColor, bool bBase0)
        {
            int RetValue = 0;

            try
            {
                Excel.IWorksheet oWorksheet = GetWorksheet(nPosWorksheet);
                if (oWorksheet != null)
                {
                    Excel.IRange range1 = oWorksheet.Range[bBase0 ? nRow + 1 : nRow, bBase0 ? nCol + 1 : nCol];
                    if (range1 != null)
                    {
                        range1.Value2 = obj;
                        if (nWidth > 0)
                            range1.ColumnWidth = nWidth;
                        SetRangeStyle(range1, hAlign, vAlign, bBold, bItalic, nInteriorColor);
                        RetValue = 1;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return RetValue;
        }

        public int SetValue2(int nPosWorksheet, string strRange, object obj,
            int nWidth, int hAlign, int vAlign, int bBold, int bItalic, int nInteriorColor, bool bMerge)
        {
            int RetValue = 0;

            try
            {
                Excel.IRange range1 = GetRange(nPosWorksheet, strRange);
                if (range1 != null)
                {
                    if (bMerge)
                    {
                        range1.Merge();
                    }

                    // Strings go through Text. Everything else, null included, goes through
                    // Value2.
                    if ((obj != null) && (obj is string))
                    {
                        range1.Text = obj.ToString();
                    }
                    else
                    {
                        range1.Value2 = obj;
                    }

                    if (nWidth > 0)
                        range1.ColumnWidth = nWidth;
                    SetRangeStyle(range1, hAlign, vAlign, bBold, bItalic, nInteriorColor);
                    RetValue = 1;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return RetValue;
        }

        /// <summary>
        /// Stores the formula string as given. GetValueDouble enables sheet calculation before it
        /// reads formula results.
        /// </summary>
        public int SetFormula(int nPosWorksheet, int nRow, int nCol, string strFormula, bool bBase0)
        {
            int RetValue = 0;

            try
            {
                Excel.IWorksheet oWorksheet = GetWorksheet(nPosWorksheet);
                if (oWorksheet != null)
                {
                    Excel.IRange range1 = oWorksheet.Range[bBase0 ? nRow + 1 : nRow, bBase0 ? nCol + 1 : nCol];
                    if (range1 != null)
                    {
                        range1.Formula = strFormula;
                        RetValue = 1;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return RetValue;
        }

        /// <summary>
        /// Range form of SetFormula. With bMerge, the block is merged before the formula is
        /// written.
        /// </summary>
        public int SetFormula(int nPosWorksheet, string strRange, string strFormula, bool bMerge)
        {
            int RetValue = 0;

            try
            {
                Excel.IRange range1 = GetRange(nPosWorksheet, strRange);
                if (range1 != null)
                {
                    if (bMerge)
                    {
                        range1.Merge();
                    }
                    range1.Formula = strFormula;
                    RetValue = 1;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return RetValue;
        }

        /// <summary>
        /// Applies only the style part of SetText to one cell. It returns nothing, so a failure
        /// shows only as a message box.
        /// </summary>
        public void SetStyle(int nPosWorksheet, int nRow, int nCol, int hAlign, int vAlign,
            int bBold, int bItalic, int nInteriorColor, bool bBase0)
        {
            try
            {
                Excel.IWorksheet oWorksheet = GetWorksheet(nPosWorksheet);
                if (oWorksheet != null)
                {
                    Excel.IRange range1 = oWorksheet.Range[bBase0 ? nRow + 1 : nRow, bBase0 ? nCol + 1 : nCol];
                    if (range1 != null)
                    {
                        SetRangeStyle(range1, hAlign, vAlign, bBold, bItalic, nInteriorColor);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        public void SetStyle(int nPosWorksheet, string strRange, int hAlign, int vAlign,
            int bBold, int bItalic, int nInteriorColor)
        {
            try
            {
                Excel.IRange range1 = GetRange(nPosWorksheet, strRange);
                if (range1 != null)
                {
                    SetRangeStyle(range1, hAlign, vAlign, bBold, bItalic, nInteriorColor);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Shared by SetText, SetValue2, SetDouble and SetStyle. Each argument below 0 skips its
        /// property. The alignment and color numbers are cast straight to ExcelHAlign, ExcelVAlign
        /// and ExcelKnownColors. For bold and italic, 0 turns the property off and any positive
        /// number turns it on. A null range does nothing, and with no catch here, errors reach
        /// whoever called this method.
        /// </summary>
        public void SetRangeStyle(Excel.IRange range1, int hAlign, int vAlign,
            int bBold, int bItalic, int nInteriorColor)
        {
            if (range1 != null)
            {
                if (hAlign >= 0)
                    range1.CellStyle.HorizontalAlignment = (Excel.ExcelHAlign)hAlign;
                if (vAlign >= 0)
                    range1.CellStyle.VerticalAlignment = (Excel.ExcelVAlign)vAlign;
                if (nInteriorColor >= 0)
                    range1.CellStyle.Interior.ColorIndex = (Excel.ExcelKnownColors)nInteriorColor;
                if (bBold >= 0)
                {
                    if (bBold != 0)
                        range1.CellStyle.Font.Bold = true;
                    else
                        range1.CellStyle.Font.Bold = false;
                }
                if (bItalic >= 0)
                {
                    if (bItalic != 0)
                        range1.CellStyle.Font.Italic = true;
                    else
                        range1.CellStyle.Font.Italic = false;
                }
            }
        }
        /// <summary>
        /// Writes dVal through Number. NumberFormat is set only when strFormat is non-empty, so an
        /// empty format keeps the cell's existing format. For example, 0.25 with format "0%" is
        /// shown as 25%.
        /// </summary>
        public int SetDouble(int nPosWorksheet, int nRow, int nCol, double dVal, string strFormat,
            int nWidth, int hAlign, int vAlign, int bBold, int bItalic, int nInteriorColor, bool bBase0)
        {
            int RetValue = 0;

            try
            {
                Excel.IWorksheet oWorksheet = GetWorksheet(nPosWorksheet);
                if (oWorksheet != null)
                {
                    Excel.IRange range1 = oWorksheet.Range[bBase0 ? nRow + 1 : nRow, bBase0 ? nCol + 1 : nCol];
                    if (range1 != null)
                    {
                        range1.Number = dVal;
                        if (!string.IsNullOrEmpty(strFormat))
                            range1.NumberFormat = strFormat;

                        if (nWidth > 0)
                            range1.ColumnWidth = nWidth;
                        SetRangeStyle(range1, hAlign, vAlign, bBold, bItalic, nInteriorColor);
                        RetValue = 1;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return RetValue;
        }

        /// <summary>
        /// Range form of SetDouble. Merging first gives the number a single merged cell, and the
        /// format, width and style then apply to that block.
        /// </summary>
        public int SetDouble(int nPosWorksheet, string strRange, double dVal, string strFormat,
            int nWidth, int hAlign, int vAlign, int bBold, int bItalic, int nInteriorColor, bool bMerge)
        {
            int RetValue = 0;

            try
            {
                Excel.IRange range1 = GetRange(nPosWorksheet, strRange);
                if (range1 != null)
                {
                    if (bMerge)
                    {
                        range1.Merge();
                    }
                    range1.Number = dVal;
                    if (!string.IsNullOrEmpty(strFormat))
                        range1.NumberFormat = strFormat;

                    if (nWidth > 0)
                        range1.ColumnWidth = nWidth;
                    SetRangeStyle(range1, hAlign, vAlign, bBold, bItalic, nInteriorColor);
                    RetValue = 1;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return RetValue;
        }

        public int GetDisplayText(int nPosWorksheet, int nRow, int nCol, ref string strText, bool bBase0)
        {
            // The out string is cleared first, so any 0 return leaves it empty. The text is the
            // cell as displayed, with its number format applied.
            strText = "";
            int RetValue = 0;

            try
            {
                Excel.IWorksheet oWorksheet = GetWorksheet(nPosWorksheet);
                if (oWorksheet != null)
                {
                    Excel.IRange range1 = oWorksheet.Range[bBase0 ? nRow + 1 : nRow, bBase0 ? nCol + 1 : nCol];
                    if (range1 != null)
                    {
                        strText = range1.DisplayText;
                        RetValue = 1;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return RetValue;
        }

        /// <summary>
        /// Get formatted cell content. This is different from Value in that Value returns the actual content of the cell (e.g. 1500),
        /// whereas Text returns the formatted content (e.g. $1,500.00).
        /// </summary>
        /// <param name="nPosWorksheet"></param>
        /// <param name="nRow"></param>
        /// <param name="nCol"></param>
        /// <param name="strText"></param>
        /// <param name="bBase0"></param>
        /// <returns></returns>
        public int GetValueText(int nPosWorksheet, int nRow, int nCol, ref string strText, bool bBase0)
        {
            // The out string is cleared first, so any failure returns it empty.
            strText = "";
            int RetValue = 0;

            try
            {
                Excel.IWorksheet oWorksheet = GetWorksheet(nPosWorksheet);
                if (oWorksheet != null)
                {
                    Excel.IRange range1 = oWorksheet.Range[bBase0 ? nRow + 1 : nRow, bBase0 ? nCol + 1 : nCol];
                    if (range1 != null)
                    {
                        // Value is read through ToString; an exception here is caught,
                        // shown to the user, and the method returns 0 with an empty string.
                        strText = range1.Value.ToString();
                        RetValue = 1;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return RetValue;
        }

        /// <summary>
        /// Get the cell formula (i.e. - string that start with '=' character)
        /// </summary>
        /// <param name="nPosWorksheet"></param>
        /// <param name="nRow"></param>
        /// <param name="nCol"></param>
        /// <param name="strFormula"></param>
        /// <returns></returns>
        public int GetFormula(int nPosWorksheet, int nRow, int nCol, ref string strFormula, bool bBase0)
        {
            // The out string is cleared first. With bBase0 false, the row and column are used as
            // XlsIO's 1-based numbers.
            strFormula = "";
            int RetValue = 0;

            try
            {
                Excel.IWorksheet oWorksheet = GetWorksheet(nPosWorksheet);
                if (oWorksheet != null)
                {
                    Excel.IRange range1 = oWorksheet.Range[bBase0 ? nRow + 1 : nRow, bBase0 ? nCol + 1 : nCol];
                    if (range1 != null)
                    {
                        strFormula = range1.Formula;
                        RetValue = 1;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return RetValue;
        }

        /// <summary>
        /// Get cell actual content (i.e. - the same of Value)
        /// </summary>
        /// <param name="nPosWorksheet"></param>
        /// <param name="nRow"></param>
        /// <param name="nCol"></param>
        /// <param name="strText"></param>
        /// <param name="bBase0"></param>
        /// <returns></returns>
        public int GetValue2Text(int nPosWorksheet, int nRow, int nCol, ref string strText, bool bBase0)
        {
            strText = "";
            int RetValue = 0;

            try
            {
                Excel.IWorksheet oWorksheet = GetWorksheet(nPosWorksheet);
                if (oWorksheet != null)
                {
                    Excel.IRange range1 = oWorksheet.Range[bBase0 ? nRow + 1 : nRow, bBase0 ? nCol + 1 : nCol];
                    if (range1 != null)
                    {
                        // If Value2 is null, ToString throws. The catch then shows the message and
                        // returns 0 with strText still empty.
                        strText = range1.Value2.ToString();
                        RetValue = 1;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return RetValue;
        }

        /// <summary>
        /// Reads a number from one cell in three ways: the numeric result of a formula, a stored
        /// number, or text parsed as an it-IT currency amount. Returns 1 with dVal, the number
        /// format and the formula filled in; in the text case, the cell text is returned in place
        /// of the formula. Returns 0 for a blank cell, an unresolved sheet, text that does not
        /// parse, or an exception.
        /// </summary>
        public int GetValueDouble(int nPosWorksheet, int nRow, int nCol,
            ref double dVal, ref string strValFormat, ref string strValFormula, bool bBase0)
        {
            dVal = 0;
            strValFormat = "";
            strValFormula = "";
            int RetValue = 0;

            try
            {
                Excel.IWorksheet oWorksheet = GetWorksheet(nPosWorksheet);
                if (oWorksheet != null)
                {
                    // Calculation is enabled on the sheet before reading, so formula cells report
                    // a computed value.
                    oWorksheet.EnableSheetCalculations();
                    Excel.IRange range1 = oWorksheet.Range[bBase0 ? nRow + 1 : nRow, bBase0 ? nCol + 1 : nCol];
                    if ((range1 != null) && (!range1.IsBlank))
                    {
                        if (range1.HasFormulaNumberValue)
                        {
                            dVal = range1.FormulaNumberValue;
                            // A zero result triggers a second attempt: the calculated value text,
                            // stripped of spaces, is parsed with it-IT currency rules. In that
                            // culture "." groups thousands and "," is the decimal mark, so
                            // "1.234,50" gives 1234.5. If parsing fails, TryParse leaves dVal at 0
                            // and the method still returns 1.
                            if (dVal == 0)
                            {
                                IFormatProvider culture = new System.Globalization.CultureInfo("it-IT", true);
                                System.Globalization.NumberStyles style = System.Globalization.NumberStyles.Currency;
                                string strNums = range1.CalculatedValue;
                                strNums = strNums.Replace(" ", "");
                                double.TryParse(strNums, style, culture, out dVal);
                            }

                            // The formula and number format are read for every formula cell,
                            // whether its result was zero or not.
                            strValFormula = range1.Formula;
                            strValFormat = range1.NumberFormat;
                            RetValue = 1;
                        }
                        else if (range1.HasNumber)
                        {
                            dVal = range1.Number;
                            strValFormula = range1.Formula;
                            strValFormat = range1.NumberFormat;
                            RetValue = 1;
                        }
                        else
                        {
                            // For text cells, the Value2 text is stripped of spaces and parsed by
                            // the same it-IT rules. strValFormula then holds this text rather than
                            // a formula, even when parsing succeeds.
                            IFormatProvider culture = new System.Globalization.CultureInfo("it-IT", true);
                            System.Globalization.NumberStyles style = System.Globalization.NumberStyles.Currency;
                            strValFormula = range1.Value2.ToString();
                            strValFormula = strValFormula.Replace(" ", "");
                            if (!double.TryParse(strValFormula, style, culture, out dVal))
                            {
                                // On failure, strValFormat stays empty and the result stays 0, but
                                // strValFormula keeps the stripped text.
                                dVal = 0;
                            }
                            else
                            {
                                strValFormat = range1.NumberFormat;
                                RetValue = 1;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return RetValue;
        }

        /// <summary>
        /// Get numerical value from a cell with address "strRange". This address is of style "A1", "B2",
        /// "AB3", without "$" sign. In contrast to other similar functions, the "strRange"
        /// is independent in displaying first as row or first as column.
        /// Address can be for just one cell, or one row, or one column.
        /// If the cell is a number or formula returning a number, then value is extracted as double.
        /// If the cells value is another type, the function will try to convert the value to double.
        /// </summary>
        /// <param name="nPosWorksheet"></param>
        /// <param name="strRange"></param>
        /// <param name="dVal"></param>
        /// <param name="strValFormat"></param>
        /// <param name="strValFormula"></param>
        /// <returns></returns>
        public int GetValueDouble2(int nPosWorksheet, string strRange,
            ref double dVal, ref string strValFormat, ref string strValFormula)
        {
            dVal = 0;
            strValFormat = "";
            strValFormula = "";
            int RetValue = 0;

            try
            {
                // The address goes through GetRange, so a bad address returns 0 with no message.
                // No EnableSheetCalculations call is made on this path.
                Excel.IRange range1 = GetRange(nPosWorksheet, strRange);
                if ((range1 != null) && (!range1.IsBlank))
                {
                    // These first reads give a fallback result, and the type checks below
                    // overwrite them; a text cell that fails to parse returns 0 with dVal reset
                    // to 0.
                    dVal = range1.Number;
                    strValFormula = range1.Formula;
                    strValFormat = range1.NumberFormat;
                    RetValue = 1;

                    if (range1.HasFormulaNumberValue)
                    {
                        dVal = range1.FormulaNumberValue;
                        // Same zero-result fallback as GetValueDouble: the calculated text without
                        // spaces is parsed with it-IT currency rules, and a failed parse leaves
                        // dVal at 0 while still returning 1.
                        if (dVal == 0)
                        {
                            IFormatProvider culture = new System.Globalization.CultureInfo("it-IT", true);
                            System.Globalization.NumberStyles style = System.Globalization.NumberStyles.Currency;
                            string strNums = range1.CalculatedValue;
                            strNums = strNums.Replace(" ", "");
                            double.TryParse(strNums, style, culture, out dVal);
                        }

                        strValFormula = range1.Formula;
                        strValFormat = range1.NumberFormat;
                        RetValue = 1;
                    }
                    else if (range1.HasNumber)
                    {
                        dVal = range1.Number;
                        strValFormula = range1.Formula;
                        strValFormat = range1.NumberFormat;
                        RetValue = 1;
                    }
                    else
                    {
                        IFormatProvider culture = new System.Globalization.CultureInfo("it-IT", true);
                        System.Globalization.NumberStyles style = System.Globalization.NumberStyles.Currency;
                        // In this text branch, strValFormula holds the cell's text with spaces
                        // removed, not a formula.
                        strValFormula = range1.Value2.ToString();
                        strValFormula = strValFormula.Replace(" ", "");
                        if (!double.TryParse(strValFormula, style, culture, out dVal))
                        {
                            // dVal goes back to 0 and the result is 0, as in GetValueDouble.
                            dVal = 0;
                            RetValue = 0;
                        }
                        else
                        {
                            strValFormat = range1.NumberFormat;
                            RetValue = 1;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return RetValue;
        }
        #endregion

        #region Save XLS file
        /// <summary>
        /// nVersion is cast to ExcelVersion, so it must be a member of that enum. After the save,
        /// CleanApp closes the workbook and disposes the engine, so WorkBook, WorkSheet and ExApp
        /// become null. A failed save skips CleanApp and keeps the workbook open. With no engine or
        /// no workbook, the method returns 0 without a message.
        /// </summary>
        public int SaveXLSFile(string strFileName, int nVersion)
        {
            int RetValue = 0;

            if ((_Engine != null) && (WorkBook != null))
            {
                try
                {
                    WorkBook.Version = (Excel.ExcelVersion)nVersion;
                    WorkBook.SaveAs(strFileName);
                    CleanApp();
                    RetValue = 1;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
            return RetValue;
        }

        /// <summary>
        /// Saves only the current sheet, with "," between values, so CurrWorksheet must be set
        /// first. Success releases the whole workbook, so other sheets cannot be saved afterwards
        /// without reopening the file.
        /// </summary>
        public int SaveXLSWorksheetAsCSV(string strFileName)
        {
            int RetValue = 0;

            if ((_Engine != null) && (WorkSheet != null))
            {
                try
                {
                    WorkSheet.SaveAs(strFileName, ",");
                    CleanApp();
                    RetValue = 1;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
            return RetValue;
        }

        /// <summary>
        /// Saves through SaveAsXml with the MSExcel XML type, then releases everything just as the
        /// other save methods do.
        /// </summary>
        public int SaveXLSFileAsXML(string strFileName)
        {
            int RetValue = 0;

            if ((_Engine != null) && (WorkBook != null))
            {
                try
                {
                    WorkBook.SaveAsXml(strFileName, Excel.ExcelXmlSaveType.MSExcel);
                    CleanApp();
                    RetValue = 1;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
            return RetValue;
        }

        public int SaveXLSFileAsXLTX(string strFileName)
        {
            int RetValue = 0;

            if ((_Engine != null) && (WorkBook != null))
            {
                try
                {
                    // The version is set to Excel2007 before saving as a template, which overrides
                    // any version an earlier call assigned.
                    WorkBook.Version = Excel.ExcelVersion.Excel2007;
                    WorkBook.SaveAs(strFileName, Excel.ExcelSaveType.SaveAsTemplate);
                    CleanApp();
                    RetValue = 1;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
            return RetValue;
        }

        public int SaveXLSFileAsXLTM(string strFileName)
        {
            int RetValue = 0;

            if ((_Engine != null) && (WorkBook != null))
            {
                try
                {
                    // The same version as the XLTX method, saved as a macro-enabled template.
                    WorkBook.Version = Excel.ExcelVersion.Excel2007;
                    WorkBook.SaveAs(strFileName, Excel.ExcelSaveType.SaveAsMacroTemplate);
                    // As with every save, the workbook and engine are released only after SaveAs
                    // succeeds.
                    CleanApp();
                    RetValue = 1;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
            return RetValue;
        }
        #endregion

        #region Auto-filter
        /// <summary>
        /// Sets the sheet's autofilter range to the given address. Returns 0 with no engine, no
        /// workbook, an empty address, an unresolved sheet or an exception.
        /// </summary>
        public int CreateNewAutofilter(int nPosWorksheet, string strDataRange)
        {
            int RetValue = 0;

            if ((_Engine != null) && (WorkBook != null) && (!string.IsNullOrEmpty(strDataRange)))
            {
                try
                {
                    Excel.IWorksheet oWorksheet = GetWorksheet(nPosWorksheet);
                    if (oWorksheet != null)
                    {
                        // The address goes to Range directly rather than through GetRange, so a
                        // rejected address throws, and its message is shown.
                        oWorksheet.AutoFilters.FilterRange = oWorksheet.Range[strDataRange];
                        RetValue = 1;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
            return RetValue;
        }
        #endregion

        #region Chart
        /// <summary>
        /// Create a new chart in the given worksheet, from the data range specified by strDataRange.
        /// Parameters are chart name, chart title, the title for main category axis, the title for main value axis, if Series is in rows,
        /// if the chart has a legend, and also the chart type.
        /// Chart is created in the same sheet as the data, which will be overlaped. To avoid this, just shift the chart.
        /// </summary>
        /// <param name="nPosWorksheet"></param>
        /// <param name="strDataRange"></param>
        /// <param name="strChartName"></param>
        /// <param name="strTitle"></param>
        /// <param name="strPrimaryCategoryAxisTitle"></param>
        /// <param name="strPrimaryValueAxisTitle"></param>
        /// <param name="bIsSeriesInRows"></param>
        /// <param name="bHasLegend"></param>
        /// <param name="nChartType"></param>
        /// <returns></returns>
        public int CreateNewChart(int nPosWorksheet, string strDataRange, string strChartName,
            string strTitle, string strPrimaryCategoryAxisTitle, string strPrimaryValueAxisTitle,
            bool bIsSeriesInRows, bool bHasLegend, int nChartType)
        {
            int RetValue = 0;

            if ((_Engine != null) && (WorkBook != null) && (!string.IsNullOrEmpty(strDataRange)))
            {
                try
                {
                    // The chart is added to the same sheet that holds the data.
                    Excel.IWorksheet worksheet = GetWorksheet(nPosWorksheet);
                    if (worksheet != null)
                    {
                        //Create the chart object.
                        Excel.IChart chart = worksheet.Charts.Add();
                        if (chart != null)
                        {
                            //Set the chart type.
                            chart.ChartType = (Excel.ExcelChartType)nChartType;

                            //Set the data range for the chart.
                            chart.DataRange = worksheet.Range[strDataRange];

                            //Set the chart name.

                            if (!string.IsNullOrEmpty(strChartName))
                            {
                                // An empty name, axis title or chart title leaves that part as
                                // XlsIO creates it. nChartType is cast to ExcelChartType, so it
                                // must be a member of that enum.
                                chart.Name = strChartName;
                            }

                            //Set the primary category axis title.
                            if (!string.IsNullOrEmpty(strPrimaryCategoryAxisTitle))
                            {
                                chart.PrimaryCategoryAxis.Title = strPrimaryCategoryAxisTitle;
                            }

                            //Set the primary value axis title.
                            if (!string.IsNullOrEmpty(strPrimaryValueAxisTitle))
                            {
                                chart.PrimaryValueAxis.Title = strPrimaryValueAxisTitle;
                            }

                            //Set the chart title.
                            if (!string.IsNullOrEmpty(strTitle))
                            {
                                chart.ChartTitle = strTitle;
                            }

                            //Set the series generation (If true the series are generated in rows else in columns.)
                            chart.IsSeriesInRows = bIsSeriesInRows;

                            //Set the chart legend

                            chart.HasLegend = bHasLegend;

                            // Returns 1 once every property is set. A null from Charts.Add leaves
                            // the result at 0.
                            RetValue = 1;
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
            return RetValue;
        }
        #endregion

        #region Cleanup
        /// <summary>
        /// Cleanup the LOCALLY declared methods and objects that allow access to Excel file.
        /// </summary>
        public void CleanApp()
        {

            // Releases the workbook before the engine and clears each reference. Errors are
            // swallowed without a message. If Close or Dispose throws, the remaining steps are
            // skipped and _Engine keeps its value, so a later call tries again.
            if (_Engine != null)
            {
                try
                {
                    _Worksheet = null;
                    if (_Workbook != null)
                    {
                        _Workbook.Close();
                        _Workbook = null;
                    }
                    _EngineApp = null;
                    _Engine.Dispose();
                    _Engine = null;
                }
                catch (Exception)
                {
                }
            }
        }


        /// <summary>
        /// Calls CleanApp when the object is collected, so the workbook is closed and the engine
        /// disposed even if no save ran. This happens on the finalizer thread, at a time the
        /// program does not choose.
        /// </summary>
        ~LanroRoClass()
        {
            CleanApp();
        }

        #endregion
    }
}
