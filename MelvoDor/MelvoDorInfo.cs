/*
 * Holds what is read from a PDF (XFA dataset XML, document info entries and AcroForm fields with
 * their option lists) and saves or loads any mix of those three parts through an Archive stream.
 * The flags in m_nImportExportWhat choose the parts. ExportDataToFile and ImportDataFromFile set
 * the flags from their argument and then call Serialize, which writes or reads a version number,
 * the flags and each chosen part in a fixed order. On load, parts that are present in the file but
 * were not asked for are read and dropped, so the stream stays aligned for the parts that follow.
 */
using System;
using System.Collections.Generic;
using ArchiveSerialization;
using System.IO;
using iTextSharp.text.pdf;

namespace MelvoDor
{
    public class MelvoDorInfo : IArchiveSerialization
    {
        /// <summary>
        /// Bit mask of TImportExportWhat values; when storing, Serialize writes it and stores only
        /// the parts it names, and when loading it decides which stored parts are kept.
        /// </summary>
        public int m_nImportExportWhat = (int)TImportExportWhat.TENone;

        /// <summary>
        /// Flags combine by bitwise or: TEProp|TEFields is 5 and TEAll is 7.
        /// </summary>
        public enum TImportExportWhat
        {
            TEProp = 1,
            TEXFA = 2,
            TEFields = 4,
            TEAll = TEProp | TEXFA | TEFields,
            TENone = 0,
        }

        public class MelvoDorPropInfo
        {
            private string m_strName = "";
            private string m_strValue = "";

            public MelvoDorPropInfo(string strN, string strV)
            {
                m_strName = strN;
                m_strValue = strV;
            }

            public string Name
            {
                get { return m_strName; }
            }
            public string Value
            {
                get { return m_strValue; }
            }
            public override string ToString()
            {
                // Name and value are joined by a fixed marker, so Title and Report give
                // Title<!=!>Report.
                return Name + "<!=!>" + Value;
            }
        }

        public class MelvoDorFieldInfo
        {
            /// <summary>
            /// Values start at 100 and rise by one, so TFieldText is 107 and TFieldUnknown is 108.
            /// These integers are what Serialize stores, so reordering or inserting members changes
            /// how existing files are read.
            /// </summary>
            public enum TPDFField
            {
                TFieldCheckBox = 100,
                TFieldComboBox,
                TFieldList,
                TFieldNone,
                TFieldPushButton,
                TFieldRadioButton,
                TFieldSignature,
                TFieldText,
                TFieldUnknown,
            }

            private TPDFField m_nTipo = TPDFField.TFieldUnknown;
            private string m_strKey = "";
            private string m_strValue = "";
            private List<string> m_ListOptions = new List<string>();
            public MelvoDorFieldInfo(TPDFField nType, string strKey, string strValue)
            {
                m_nTipo = nType;
                m_strKey = strKey;
                m_strValue = strValue;
                // Every field starts with an empty option list, which the load path in Serialize
                // relies on when it appends options directly.
                m_ListOptions = new List<string>();
            }

            public string FieldKey
            {
                get { return m_strKey; }
            }
            public TPDFField FieldType
            {
                get { return m_nTipo; }
            }
            public string FieldValue
            {
                get { return m_strValue; }
            }
            public List<string> FieldListOpz{
                get { return m_ListOptions; }
                // The setter accepts null; Serialize then writes an option count of 0, and
                // CreatePDFFromTemplate checks for null before using the list.
                set { m_ListOptions = value; }
            }
        }
        public string m_strXFA = "";
        public List<MelvoDorPropInfo> m_PropArray = new List<MelvoDorPropInfo>();
        public List<MelvoDorFieldInfo> m_AcroFields = new List<MelvoDorFieldInfo>();

        /// <summary>
        /// Replaces the lists with new empty ones instead of clearing them, so lists handed out
        /// earlier keep their contents.
        /// </summary>
        public void Cleanup()
        {
            m_strXFA = "";
            m_PropArray = new List<MelvoDorPropInfo>();
            m_AcroFields = new List<MelvoDorFieldInfo>();
        }

        /// <summary>
        /// Stored layout: the version as a uint, the flags, and then for each set flag in the order
        /// props, XFA, fields: a prop count followed by name/value pairs; the XFA string; a field
        /// count followed by, for each field, the type as int, key, value, option count and
        /// options. Load must read in exactly this order.
        /// </summary>
        public void Serialize(Archive ar)
        {
            const uint nArchiveVersion = 1;

            if (ar.IsStoring())
            {
                ar.Write(nArchiveVersion);
                int i, j;
                ar.Write(m_nImportExportWhat);
                if ((m_nImportExportWhat & (int)TImportExportWhat.TEProp) != 0)
                {
                    // A null list is written as a count of 0, so the load path reads no entries
                    // for it.
                    i = m_PropArray == null ? 0 : m_PropArray.Count;
                    ar.Write(i);
                    if (i > 0)
                    {
                        foreach (MelvoDorPropInfo prop in m_PropArray)
                        {
                            ar.Write(prop.Name);
                            ar.Write(prop.Value);
                        }
                    }
                }
                if ((m_nImportExportWhat & (int)TImportExportWhat.TEXFA) != 0)
                {
                    ar.Write(m_strXFA);
                }
                if ((m_nImportExportWhat & (int)TImportExportWhat.TEFields) != 0)
                {
                    i = m_AcroFields == null ? 0 : m_AcroFields.Count;
                    ar.Write(i);
                    if (i > 0)
                    {
                        foreach (MelvoDorFieldInfo field in m_AcroFields)
                        {
                            ar.Write((int)field.FieldType);
                            ar.Write(field.FieldKey);
                            ar.Write(field.FieldValue);
                            j = field.FieldListOpz != null ? field.FieldListOpz.Count : 0;
                            ar.Write(j);
                            if (j > 0)
                            {
                                foreach (string o in field.FieldListOpz)
                                {
                                    ar.Write(o);
                                }
                            }
                        }
                    }
                }
                return;
            }
            //sono in lettura

            uint nVersion;

            int ii, jj, kk, nn, nnCounter;
            string strKey, strValue, strXFA;
            int nStoredWhat = (int)TImportExportWhat.TENone;
            int nFieldType;
            string stOpz;
            int jNumOpz;
            MelvoDorFieldInfo.TPDFField nTipoCF;
            MelvoDorFieldInfo newField;

            // Loading always starts from empty lists and an empty XFA string, so parts that are
            // not kept stay empty instead of holding older data.
            Cleanup();

            ar.Read(out nVersion);
            // When the file's version is newer than 1, nothing more is read and the object stays
            // empty; since nothing throws, ImportDataFromFile still returns 1.
            if (nVersion > nArchiveVersion) return;
            
            // nStoredWhat says what the file holds and m_nImportExportWhat says what the caller
            // wants. For example, a file stored with 5 (props and fields) and loaded asking for 4
            // (fields) has its prop pairs read and dropped, reads no XFA, and keeps its fields.
            ar.Read(out nStoredWhat);
            if ((nStoredWhat & (int)TImportExportWhat.TEProp) != 0)
            {
                if ((m_nImportExportWhat & (int)TImportExportWhat.TEProp) != 0)
                {
                    jj = 0;
                    ar.Read(out jj);
                    if (jj > 0)
                    {
                        for (ii = 0; ii < jj; ii++)
                        {
                            ar.Read(out strKey);
                            ar.Read(out strValue);
                            m_PropArray.Add(new MelvoDorPropInfo(strKey, strValue));
                        }
                    }
                }
                else
                {//legge e scarta
                    // Dropped entries are still read so that the next part starts at the right
                    // position in the stream.
                    jj = 0;
                    ar.Read(out jj);
                    if (jj > 0)
                    {
                        for (kk = 0; kk < jj; kk++)
                        {
                            ar.Read(out strKey);
                            ar.Read(out strValue);
                        }
                    }
                }
            }
            if ((nStoredWhat & (int)TImportExportWhat.TEXFA) != 0)
            {
                ar.Read(out strXFA);
                // The XFA string is read whenever it is stored, and it is assigned only when asked
                // for.
                if ((m_nImportExportWhat & (int)TImportExportWhat.TEXFA) != 0) m_strXFA = strXFA;
            }
            if ((nStoredWhat & (int)TImportExportWhat.TEFields) != 0)
            {
                if ((m_nImportExportWhat & (int)TImportExportWhat.TEFields) != 0)
                {
                    nnCounter = 0;
                    ar.Read(out nnCounter);
                    for (nn = 0; nn < nnCounter; nn++)
                    {
                        ar.Read(out nFieldType);
                        // The stored int is cast back without a range check, so a value outside
                        // 100–108 becomes an unnamed TPDFField value.
                        nTipoCF = (MelvoDorFieldInfo.TPDFField)nFieldType;
                        ar.Read(out strKey);
                        ar.Read(out strValue);
                        newField = new MelvoDorFieldInfo(nTipoCF, strKey, strValue);
                        ar.Read(out jNumOpz);
                        for (jj = 0; jj < jNumOpz; jj++)
                        {
                            ar.Read(out stOpz);
                            // Options are appended to the empty list created by the constructor.
                            newField.FieldListOpz.Add(stOpz);
                        }
                        m_AcroFields.Add(newField);
                    }
                }
                else
                { //legge e scarta
                    nnCounter = 0;
                    ar.Read(out nnCounter);
                    for (nn = 0; nn < nnCounter; nn++)
                    {
                        ar.Read(out nFieldType);
                        ar.Read(out strKey);
                        ar.Read(out strValue);
                        // The option count is read into kk here only to skip that many option
                        // strings.
                        ar.Read(out kk);
                        for (jj = 0; jj < kk; jj++)
                        {
                            ar.Read(out stOpz);
                        }
                    }
                }
            }
        }

        public int ExportDataToFile(string strFileData, TImportExportWhat nWhat)
        {
            int nOk = 0;
            if (!String.IsNullOrEmpty(strFileData) && nWhat != TImportExportWhat.TENone)
            {
                // The flags stay on the object after the call, so a later Serialize call stores or
                // loads the same parts.
                m_nImportExportWhat = (int)nWhat;
                try
                {
                    using (FileStream file = File.Create(strFileData))
                    {
                        try
                        {
                            Archive ar = new Archive(file, ArchiveOp.Store);

                            Serialize(ar);
                            // Returns 1 once Serialize finishes. File.Create replaces any existing
                            // file, so a failure part-way leaves a truncated file and returns 0.
                            nOk = 1;
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            file.Flush();
                            file.Close();
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return nOk;
        }

        public int ImportDataFromFile(string strFileData, TImportExportWhat nWhat)
        {
            int nOk = 0;
            if (!String.IsNullOrEmpty(strFileData) && nWhat != TImportExportWhat.TENone)
            {
                // The requested parts become the flags that Serialize keeps on load. The result is
                // 0 for an empty name, TENone, a file that cannot be opened or a read error. After
                // a read error part-way, the lists hold only the entries read before it.
                m_nImportExportWhat = (int)nWhat;
                try
                {
                    using (FileStream file = File.Open(strFileData, FileMode.Open, FileAccess.Read))
                    {
                        try
                        {
                            Archive ar = new Archive(file, ArchiveOp.Load);

                            Serialize(ar);
                            nOk = 1;
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            file.Flush();
                            file.Close();
                        }
                    }
                }
                catch (Exception)
                {
                }

            }
            return nOk;
        }
    }
}
