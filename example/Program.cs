/*
 * The first argument picks a case, and the rest are read by position: too few arguments throw
 * IndexOutOfRangeException. The mail cases go to DMail's Config, Send and Receive. The pdf cases
 * go to MelvoDorClass and the xls cases to Globals.pXLS, while thumb calls
 * Thumbnails.GetFileBitmap with an unmanaged ANSI string. Each case prints what comes back and
 * returns 0; pdf-read returns 1 when no info is read. An unknown or missing case prints the usage
 * line and returns 1.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using DMail;
using MelvoDor;

/// <summary>
/// Plays the native host program that loads the parts: one command-line case per group of jobs,
/// each calling the parts' own entry points with the arguments given and printing what comes back.
/// </summary>
static class Program
{
    /// <summary>
    /// Windows Forms dialogs, opened by the mail cases, expect a single-threaded apartment; unsafe
    /// is needed for the pointers of the thumb case.
    /// </summary>
    [STAThread]
    static unsafe int Main(string[] a)
    {
        // With no arguments the empty string matches no case, so the usage line is printed.
        switch (a.Length > 0 ? a[0] : "")
        {
            case "mail":
                // mail KEY config | compose SUBJECT BODY ATTACH | send TO SUBJECT BODY ATTACH | auto SUBJECT BODY ATTACH | receive
                Config.Init(AppDomain.CurrentDomain.BaseDirectory, a[1]);
                // a[1], the key given to Config.Init, is also passed as the last argument of each
                // Send and Receive call; an unknown subcommand prints nothing and still returns 0.
                switch (a[2])
                {
                    case "config": Config.ShowAccountConfigForm(); Console.WriteLine(string.Join(Environment.NewLine, Config.Accounts)); break;
                    case "compose": Console.WriteLine(Send.SendMessage(a[3], a[4], a[5], a[1])); break;
                    case "send": Send.SendMessage(a[3], a[4], a[5], a[6], a[1]); Console.WriteLine("sent"); break;
                    case "auto": Send.AutoSendMessage(a[3], a[4], a[5], a[1]); Console.WriteLine("sent"); break;
                    case "receive":
                        // A null folder prints as (null) and lists nothing; otherwise every file
                        // in the folder and its subfolders is printed.
                        string folder = Receive.SaveAllAttachedToTempFolder(a[1]);
                        Console.WriteLine(folder ?? "(null)");
                        if (folder != null)
                            foreach (string f in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                                Console.WriteLine(f);
                        break;
                }
                return 0;
            case "pdf-read":
                // pdf-read FORM.pdf DATAFILE
                MelvoDorClass pdf = new MelvoDorClass();
                MelvoDorInfo info;
                // info is set through the out parameter; the returned status is printed before
                // info is checked, so it shows even when the read gives nothing.
                Console.WriteLine("ReadPDFInfo: " + pdf.ReadPDFInfo(a[1], out info));
                if (info == null)
                    return 1;
                foreach (MelvoDorInfo.MelvoDorPropInfo p in info.m_PropArray)
                    Console.WriteLine(p);
                foreach (MelvoDorInfo.MelvoDorFieldInfo f in info.m_AcroFields)
                    Console.WriteLine(f.FieldType + " " + f.FieldKey + " = " + f.FieldValue + " [" + string.Join("|", f.FieldListOpz) + "]");
                Console.WriteLine("ExportDataToFile: " + info.ExportDataToFile(a[2], MelvoDorInfo.TImportExportWhat.TEAll));
                return 0;
            case "pdf-fill":
                // pdf-fill TEMPLATE.pdf OUTPUT.pdf DATAFILE
                Console.WriteLine("CreatePDFFromTemplate: " + new MelvoDorClass().CreatePDFFromTemplate(a[1], a[2], a[3]));
                return 0;
            case "xls-read":
                // xls-read FILE SHEET
                int sheet = int.Parse(a[2]), r1 = 0, c1 = 0, r2 = 0, c2 = 0;
                Console.WriteLine("OpenXLSFileReadOnly: " + Globals.pXLS.OpenXLSFileReadOnly(a[1]));
                Globals.pXLS.GetUsedRangeRC(sheet, ref r1, ref c1, ref r2, ref c2);
                for (int r = r1; r <= r2; r++)
                {
                    // One string per column from c1 to c2 inclusive; columns 2 to 4 give three
                    // strings. Each is filled in place through ref cells[c - c1].
                    string[] cells = new string[c2 - c1 + 1];
                    for (int c = c1; c <= c2; c++)
                        Globals.pXLS.GetDisplayText(sheet, r, c, ref cells[c - c1], false);
                    Console.WriteLine(string.Join("\t", cells));
                }
                Globals.pXLS.CleanApp();
                return 0;
            case "xls-write":
                // xls-write FILE VERSION
                Globals.pXLS.CreateNewXLSFile();
                Globals.pXLS.CreateNewWorkbook(1);
                Globals.pXLS.CurrWorksheet = 0;
                Globals.pXLS.WorksheetName = "Spese";
                Globals.pXLS.SetTextAsHead(0, 1, 1, "Voce", 15, false);
                Globals.pXLS.SetTextAsHead(0, 1, 2, "Importo", 12, false);
                string[] items = { "Affitto", "Luce", "Gas" };
                for (int i = 0; i < items.Length; i++)
                {
                    // Items go in rows 2 to 4, with the label in column 1 and the amount in column
                    // 2: 100.5 × 1, × 2 and × 3 give 100.5, 201 and 301.5.
                    Globals.pXLS.SetText(0, i + 2, 1, items[i], 0, -1, -1, -1, -1, -1, false);
                    Globals.pXLS.SetDouble(0, i + 2, 2, 100.5 * (i + 1), "#,##0.00", 0, -1, -1, -1, -1, -1, false);
                }
                Globals.pXLS.SetText(0, 5, 1, "Totale", 0, -1, -1, 1, -1, -1, false);
                // The total row sums B2:B4, the three amounts written above, for 603.
                Globals.pXLS.SetFormula(0, 5, 2, "=SUM(B2:B4)", false);
                Globals.pXLS.SetStyle(0, "A5:B5", -1, -1, 1, -1, -1);
                Console.WriteLine("SaveXLSFile: " + Globals.pXLS.SaveXLSFile(a[1], int.Parse(a[2])));
                return 0;
            case "thumb":
                // thumb FILE WIDTH HEIGHT, called as a native caller does
                IntPtr name = Marshal.StringToHGlobalAnsi(a[1]);
                int hBmp = 0;
                // Taking &hBmp is allowed because hBmp is a local variable, which the garbage
                // collector does not move.
                int ret = Thumbnails.GetFileBitmap((sbyte*)name, int.Parse(a[2]), int.Parse(a[3]), &hBmp);
                Marshal.FreeHGlobal(name);
                Console.WriteLine("GetFileBitmap: " + ret + ", handle " + hBmp);
                return 0;
        }
        Console.WriteLine("uso: mail KEY config|compose|send|auto|receive ... | pdf-read FORM DATA | pdf-fill TEMPLATE OUT DATA | xls-read FILE SHEET | xls-write FILE VERSION | thumb FILE W H");
        return 1;
    }
}
