/*
 * Reads a PDF's XFA dataset XML, document info entries and AcroForm fields into a MelvoDorInfo. It
 * also fills a PDF template's form fields from a MelvoDorInfo loaded from a data file, and writes
 * the result to a new file. The two methods meet through MelvoDorInfo: what ReadPDFInfo collects
 * can be saved with ExportDataToFile and later loaded by CreatePDFFromTemplate through
 * ImportDataFromFile with the fields flag. Both methods return 1 on success and 0 otherwise, and
 * catch exceptions instead of passing them to the caller.
 */
using System;
using System.Collections.Generic;
using iTextSharp.text.pdf;
using System.IO;
using ArchiveSerialization;
using System.Windows.Forms;

namespace MelvoDor
{
    public class MelvoDorClass
    {
        /// <summary>
        /// Returns 1 only when the AcroForm field pass finishes; failures while reading XFA or
        /// document info are ignored and do not change the result. pdfInfo stays null when the name
        /// is empty or the file cannot be opened. Once the reader opens, pdfInfo is non-null,
        /// possibly only partly filled, even when 0 is returned.
        /// </summary>
        public int ReadPDFInfo(string strFileName, out MelvoDorInfo pdfInfo)
        {
            int nRet = 0;

            pdfInfo = null;

            if (!String.IsNullOrEmpty(strFileName))
            {
                try
                {
                    PdfReader reader = new PdfReader(strFileName);
                    if (reader != null)
                    {
                        pdfInfo = new MelvoDorInfo();
                        try
                        {
                            // The XFA step has its own try, so a file with broken or absent XFA
                            // still yields its info entries and fields; only the inner XML of the
                            // datasets node is kept.
                            XfaForm xfa = new XfaForm(reader);
                            if (xfa != null && xfa.XfaPresent)
                            {
                                pdfInfo.m_strXFA = xfa.DatasetsNode.InnerXml;
                            }
                        }
                        catch (Exception)
                        {
                        }
                        try
                        {
                            pdfInfo.m_PropArray = new List<MelvoDorInfo.MelvoDorPropInfo>();
                            // Each entry of the document information dictionary becomes one
                            // MelvoDorPropInfo, in the order the reader's dictionary enumerates
                            // them.
                            foreach (KeyValuePair<string, string> prop in reader.Info)
                            {
                                pdfInfo.m_PropArray.Add(new MelvoDorInfo.MelvoDorPropInfo(prop.Key, prop.Value));
                            }
                        }
                        catch (Exception)
                        {
                        }
                        try
                        {
                            AcroFields form = reader.AcroFields;
                            form.GenerateAppearances = false;
                            // One MelvoDorFieldInfo is added per entry of the reader's field map,
                            // keyed by the name iTextSharp gives that field.
                            foreach (KeyValuePair<string, AcroFields.Item> field in form.Fields)
                            {
                                string strKey = field.Key;
                                MelvoDorInfo.MelvoDorFieldInfo.TPDFField nTipo = MelvoDorInfo.MelvoDorFieldInfo.TPDFField.TFieldUnknown;
                                string strValue = "";
                                // Every branch reads the value the same way and only the type tag
                                // differs; any type code not listed maps to TFieldUnknown, which
                                // is stored later as 108.
                                switch (form.GetFieldType(strKey))
                                {
                                    case AcroFields.FIELD_TYPE_CHECKBOX:
                                        nTipo = MelvoDorInfo.MelvoDorFieldInfo.TPDFField.TFieldCheckBox;
                                        strValue = form.GetField(strKey);
                                        break;
                                    case AcroFields.FIELD_TYPE_COMBO:
                                        nTipo = MelvoDorInfo.MelvoDorFieldInfo.TPDFField.TFieldComboBox;
                                        strValue = form.GetField(strKey);
                                        break;
                                    case AcroFields.FIELD_TYPE_LIST:
                                        nTipo = MelvoDorInfo.MelvoDorFieldInfo.TPDFField.TFieldList;
                                        strValue = form.GetField(strKey);
                                        break;
                                    case AcroFields.FIELD_TYPE_NONE:
                                        nTipo = MelvoDorInfo.MelvoDorFieldInfo.TPDFField.TFieldNone;
                                        strValue = form.GetField(strKey);
                                        break;
                                    case AcroFields.FIELD_TYPE_PUSHBUTTON:
                                        nTipo = MelvoDorInfo.MelvoDorFieldInfo.TPDFField.TFieldPushButton;
                                        strValue = form.GetField(strKey);
                                        break;
                                    case AcroFields.FIELD_TYPE_RADIOBUTTON:
                                        nTipo = MelvoDorInfo.MelvoDorFieldInfo.TPDFField.TFieldRadioButton;
                                        strValue = form.GetField(strKey);
                                        break;
                                    case AcroFields.FIELD_TYPE_SIGNATURE:
                                        nTipo = MelvoDorInfo.MelvoDorFieldInfo.TPDFField.TFieldSignature;
                                        strValue = form.GetField(strKey);
                                        break;
                                    case AcroFields.FIELD_TYPE_TEXT:
                                        nTipo = MelvoDorInfo.MelvoDorFieldInfo.TPDFField.TFieldText;
                                        strValue = form.GetField(strKey);
                                        break;
                                    default:
                                        nTipo = MelvoDorInfo.MelvoDorFieldInfo.TPDFField.TFieldUnknown;
                                        strValue = form.GetField(strKey);
                                        break;
                                }
                                MelvoDorInfo.MelvoDorFieldInfo fieldInfo = new MelvoDorInfo.MelvoDorFieldInfo(nTipo, strKey, strValue);
                                // Display texts of list and combo options are copied as the
                                // field's option list; when the call gives null or an empty array,
                                // FieldListOpz keeps the empty list from the constructor.
                                String[] sValues = form.GetListOptionDisplay(strKey);
                                if (sValues != null && sValues.GetLength(0) > 0)
                                {
                                    List<string> listOptions = new List<string>();
                                    for (int nOpz = 0; nOpz < sValues.GetLength(0); nOpz++)
                                    {
                                        listOptions.Add(sValues[nOpz]);
                                    }
                                    fieldInfo.FieldListOpz = listOptions;
                                }
                                pdfInfo.m_AcroFields.Add(fieldInfo);
                            }
                            // Success is set only after the whole field loop, so an exception on
                            // any field drops the remaining fields and leaves the result 0, while
                            // the fields read so far stay in pdfInfo.
                            nRet = 1;
                        }
                        catch (Exception)
                        {
                        }
                        reader.Close();
                    }
                }
                catch (Exception)
                {
                }
            }
            return nRet;
        }
        /// <summary>
        /// Crea un Documento PDF da utilizzare come MODULO, a partire da un Template in formato PDF con ACcroForm
        /// </summary>
        /// <param name="strFileNameTemplate">Nome del file di Template di partenza</param>
        /// <param name="strFileToCreate">Nome del file da Creare</param>
        /// <param name="strFileData">Nome del file con i dati del Documento, se si passa null o una stringa vuota, non si vuole generare il documento con i Default dei campi</param>
        public int CreatePDFFromTemplate(String strFileNameTemplate, String strFileToCreate, String strFileData)
        {
            // The result becomes 1 once the template has been stamped without error, with or
            // without data; it is 0 for empty file names, a data file that fails to load, or a
            // failure while opening, filling or writing.
            int nRet = 0;

            if (!String.IsNullOrEmpty(strFileNameTemplate) && !String.IsNullOrEmpty(strFileToCreate))
            {
                PdfReader reader = null;
                FileStream fileToCreate = null;
                try
                {
                    // Leggo le informazioni del file da inserire
                    MelvoDorInfo pdfInfo = null;
                    // Without a data file name the template is copied as it is; with one, the data
                    // file is loaded asking only for fields, and a failed load returns 0 before
                    // the output file is created.
                    if (!String.IsNullOrEmpty(strFileData))
                    {
                        pdfInfo = new MelvoDorInfo();
                        if (pdfInfo.ImportDataFromFile(strFileData, MelvoDorInfo.TImportExportWhat.TEFields) <= 0)
                        {
                            return 0;
                        }
                    }

                    reader = new PdfReader(strFileNameTemplate);
                    if (reader != null)
                    {
                        // FileMode.Create truncates an existing file of that name, so a later
                        // failure can leave a partial or empty output.
                        fileToCreate = new FileStream(strFileToCreate, System.IO.FileMode.Create);

                        // The null char keeps the template's PDF version, and true opens the
                        // stamper in append mode, so the changes are written as an incremental
                        // update after the template's original bytes.
                        PdfStamper stamper = new PdfStamper(reader, fileToCreate, '\0', true);

                        try
                        {
                            if (pdfInfo != null && pdfInfo.m_AcroFields != null)
                            {
                                AcroFields form = stamper.AcroFields;
                                if (form != null)
                                {
                                    // Fields are set by key in the data file's order; push buttons
                                    // and entries with an empty key are skipped.
                                    foreach (MelvoDorInfo.MelvoDorFieldInfo curField in pdfInfo.m_AcroFields)
                                    {
                                        if (curField.FieldType != MelvoDorInfo.MelvoDorFieldInfo.TPDFField.TFieldPushButton && !String.IsNullOrEmpty(curField.FieldKey))
                                        {
                                            // The option list is replaced before the value is set,
                                            // using the saved display texts as both export values
                                            // and display texts, so each option's export value
                                            // equals its text. Radio buttons are excluded, so
                                            // their option states are left as the template has
                                            // them.
                                            if (curField.FieldListOpz != null && curField.FieldListOpz.Count > 0 && curField.FieldType != MelvoDorInfo.MelvoDorFieldInfo.TPDFField.TFieldRadioButton)
                                            {
                                                form.SetListOption(curField.FieldKey, curField.FieldListOpz.ToArray(), curField.FieldListOpz.ToArray());
                                            }
                                            form.SetField(curField.FieldKey, curField.FieldValue);
                                        }
                                    }
                                    // If the stamper has no form, the result stays 0 even though
                                    // the close below still writes the copy.
                                    nRet = 1;
                                }
                            }
                            else
                            {
                                // With no data, a plain copy of the template counts as success.
                                nRet = 1;
                            }
                        }
                        catch (Exception e)
                        {
                            // After the message nRet stays 0, but the stamper is still closed
                            // below, so a partly filled file is written.
                            MessageBox.Show("Errore durante la generazione documento", e.ToString());
                        }
                        // Closing the stamper writes the output file. Any error from it goes to
                        // the outer catch, which returns 0.
                        stamper.Close();
                    }
                }
                catch (Exception)
                {
                    // This is also reached when the template cannot be opened or the output path
                    // cannot be created.
                    nRet = 0;
                }
                finally
                {
                    // The output and the template are released on every path.
                    if (fileToCreate != null)
                        fileToCreate.Close();
                    if (reader != null)
                        reader.Close();
                }
            }

            return nRet;
        }
    }
}
