/*
 * Tests that read, export, import and fill PDF forms through MelvoDorClass and MelvoDorInfo. Each
 * test instance gets its own temporary folder, created by the constructor and removed with its
 * contents by Dispose. Template() builds a PDF with iTextSharp that carries Title and Author
 * properties and one field of each kind. The tests read it with ReadPDFInfo and compare fields
 * through the one-line strings from D. Data files are written with ExportDataToFile and then
 * either imported again or passed to CreatePDFFromTemplate, which runs under Ui.Run so that the
 * message boxes it opens are closed and their texts collected.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;
using MelvoDor;
using Xunit;
using W = MelvoDor.MelvoDorInfo.TImportExportWhat;

namespace Tests
{
    public class MelvoDorTests : IDisposable
    {
        /// <summary>
        /// The Guid in "N" format gives 32 hex digits with no hyphens, so each instance, and so
        /// each test, works in a folder of its own.
        /// </summary>
        private string m_strDir = Path.Combine(Path.GetTempPath(), "melvodor-" + Guid.NewGuid().ToString("N"));

        public MelvoDorTests()
        {
            Directory.CreateDirectory(m_strDir);
        }

        public void Dispose()
        {
            // The recursive delete also removes the PDFs and data files the test wrote; a
            // non-recursive delete would throw because the folder is not empty.
            Directory.Delete(m_strDir, true);
        }

        private string F(string name) { return Path.Combine(m_strDir, name); }

        /// <summary>A template with Info properties and one field of each kind.</summary>
        private string Template()
        {
            string strFile = F("template.pdf");
            using (FileStream fs = File.Create(strFile))
            {
                // Title and Author are set before Open, and ReadPDFInfo is expected to return them
                // as the properties Title and Author.
                Document doc = new Document();
                PdfWriter writer = PdfWriter.GetInstance(doc, fs);
                doc.AddTitle("Modulo");
                doc.AddAuthor("Melvo");
                doc.Open();
                doc.Add(new Paragraph("Modulo di prova"));
                writer.AddAnnotation(new TextField(writer, new Rectangle(50, 700, 250, 720), "nome") { Text = "Mario" }.GetTextField());
                writer.AddAnnotation(new RadioCheckField(writer, new Rectangle(50, 670, 65, 685), "socio", "Yes") { Checked = true }.CheckField);
                // ChoiceSelection 1 picks Milano, so the value read back is its export "MI", while
                // the options read back are the shown names "Roma,Milano".
                writer.AddAnnotation(new TextField(writer, new Rectangle(50, 640, 250, 660), "citta") { Choices = new[] { "Roma", "Milano" }, ChoiceExports = new[] { "RM", "MI" }, ChoiceSelection = 1 }.GetComboField());
                // This list has no exports, so selection 0 reads back as the shown name "Rosso".
                writer.AddAnnotation(new TextField(writer, new Rectangle(50, 560, 250, 620), "colore") { Choices = new[] { "Rosso", "Verde" }, ChoiceSelection = 0 }.GetListField());
                // The group's parent field has no rectangle of its own; only the two kids, with
                // on-values M and F, are placed on the page, and the group's value is M because r
                // is checked.
                RadioCheckField r = new RadioCheckField(writer, null, "sesso", "M") { Checked = true };
                PdfFormField group = r.GetRadioGroup(true, false);
                group.AddKid(new RadioCheckField(writer, new Rectangle(50, 530, 65, 545), null, "M") { Checked = true }.RadioField);
                group.AddKid(new RadioCheckField(writer, new Rectangle(80, 530, 95, 545), null, "F").RadioField);
                writer.AddAnnotation(group);
                // The push button has a caption but no value, so D gives "invia TFieldPushButton
                // " with two trailing spaces.
                writer.AddAnnotation(new PushbuttonField(writer, new Rectangle(50, 490, 150, 510), "invia") { Text = "Invia" }.Field);
                // Closing the document writes the PDF to fs before the using block ends and the
                // path is returned.
                doc.Close();
            }
            return strFile;
        }

        private static MelvoDorInfo.MelvoDorFieldInfo Field(MelvoDorInfo info, string strKey)
        {
            // Single throws when no field, or more than one field, has the key, so either case
            // fails the test.
            return info.m_AcroFields.Single(f => f.FieldKey == strKey);
        }

        private static string D(MelvoDorInfo.MelvoDorFieldInfo f)
        {
            // Key, type, value and comma-joined options, separated by spaces; for example the
            // combo gives "citta TFieldComboBox MI Roma,Milano".
            return f.FieldKey + " " + f.FieldType + " " + f.FieldValue + " " + string.Join(",", f.FieldListOpz);
        }

        [Fact]
        public void ReadPDFInfoReadsFieldsPropertiesAndXfa()
        {
            string strTemplate = Template();
            MelvoDorInfo info;
            Assert.Equal(1, new MelvoDorClass().ReadPDFInfo(strTemplate, out info));
            // The read fields are sorted before the comparison, so the test does not depend on the
            // order in which they are returned; the expected array is already alphabetical.
            Assert.Equal(new[] { "citta TFieldComboBox MI Roma,Milano", "colore TFieldList Rosso Rosso,Verde", "invia TFieldPushButton  ",
                "nome TFieldText Mario ", "sesso TFieldRadioButton M ", "socio TFieldCheckBox Yes " }, info.m_AcroFields.Select(D).OrderBy(x => x));
            Assert.Contains(info.m_PropArray, p => p.Name == "Title" && p.Value == "Modulo");
            Assert.Contains(info.m_PropArray, p => p.Name == "Author" && p.Value == "Melvo");
            // The template has no XFA packet, so an empty string is expected.
            Assert.Equal("", info.m_strXFA);

            // the same form carrying an XFA packet: its datasets XML is kept
            string strXfa = F("xfa.pdf");
            PdfReader reader = new PdfReader(strTemplate);
            using (FileStream fs = File.Create(strXfa))
            {
                PdfStamper stamper = new PdfStamper(reader, fs);
                byte[] xdp = Encoding.UTF8.GetBytes("<xdp:xdp xmlns:xdp=\"http://ns.adobe.com/xdp/\"><template xmlns=\"http://www.xfa.org/schema/xfa-template/2.5/\"/>"
                    + "<xfa:datasets xmlns:xfa=\"http://www.xfa.org/schema/xfa-data/1.0/\"><xfa:data><form1><nome>Anna</nome></form1></xfa:data></xfa:datasets></xdp:xdp>");
                // The XDP stream is added to the body and referenced from the XFA key of the
                // AcroForm dictionary; the change to reader.Catalog is written out by
                // stamper.Close.
                reader.Catalog.GetAsDict(PdfName.Acroform).Put(PdfName.Xfa, stamper.Writer.AddToBody(new PdfStream(xdp)).IndirectReference);
                stamper.Close();
            }
            Assert.Equal(1, new MelvoDorClass().ReadPDFInfo(strXfa, out info));
            Assert.Contains("<form1><nome>Anna</nome></form1>", info.m_strXFA);

            // A missing file gives 0, against 1 for a file that was read.
            Assert.Equal(0, new MelvoDorClass().ReadPDFInfo(F("manca.pdf"), out info));
        }

        [Fact]
        public void DataFileKeepsTheSectionsAsked()
        {
            MelvoDorInfo info;
            new MelvoDorClass().ReadPDFInfo(Template(), out info);
            info.m_strXFA = "<dati/>";
            string strData = F("dati.bin");
            Assert.Equal(1, info.ExportDataToFile(strData, W.TEAll));

            MelvoDorInfo fields = new MelvoDorInfo();
            // Only the fields section is asked for, so properties stay empty and the XFA stays ""
            // even though the file holds all three sections.
            Assert.Equal(1, fields.ImportDataFromFile(strData, W.TEFields));
            Assert.Empty(fields.m_PropArray);
            Assert.Equal("", fields.m_strXFA);
            Assert.Equal(info.m_AcroFields.Select(D), fields.m_AcroFields.Select(D));
            // At least one field, such as the push button, has an empty value, and it must survive
            // the round trip.
            Assert.Contains(fields.m_AcroFields, f => f.FieldValue == "");

            MelvoDorInfo props = new MelvoDorInfo();
            // The flags are combined bitwise to read two sections at once.
            Assert.Equal(1, props.ImportDataFromFile(strData, W.TEProp | W.TEXFA));
            Assert.Empty(props.m_AcroFields);
            Assert.Equal(info.m_PropArray.Select(p => p.ToString()), props.m_PropArray.Select(p => p.ToString()));
            Assert.Equal("<dati/>", props.m_strXFA);

            Assert.Equal(0, info.ExportDataToFile(F("niente.bin"), W.TENone));
            Assert.Equal(0, info.ExportDataToFile("", W.TEAll));
            Assert.False(File.Exists(F("niente.bin")));
        }

        [Fact]
        public void CreatePDFFromTemplateFillsTheFieldsOfTheDataFile()
        {
            string strTemplate = Template();
            MelvoDorInfo info;
            new MelvoDorClass().ReadPDFInfo(strTemplate, out info);
            info.m_AcroFields = info.m_AcroFields.Select(f =>
                f.FieldKey == "nome" ? new MelvoDorInfo.MelvoDorFieldInfo(f.FieldType, "nome", "Luigi")
                : f.FieldKey == "socio" ? new MelvoDorInfo.MelvoDorFieldInfo(f.FieldType, "socio", "Off")
                : f.FieldKey == "sesso" ? new MelvoDorInfo.MelvoDorFieldInfo(f.FieldType, "sesso", "F")
                : f.FieldKey == "colore" ? new MelvoDorInfo.MelvoDorFieldInfo(f.FieldType, "colore", "Blu") { FieldListOpz = { "Giallo", "Blu" } }
                : f).ToList();
            string strData = F("dati.bin");
            info.ExportDataToFile(strData, W.TEFields);

            MelvoDorClass melvo = new MelvoDorClass();
            int nRet = 0;
            // The call runs on the Ui thread, so its result comes back through the captured nRet;
            // an empty list means no message box was shown.
            Assert.Empty(Ui.Run(() => nRet = melvo.CreatePDFFromTemplate(strTemplate, F("out.pdf"), strData)));
            Assert.Equal(1, nRet);
            MelvoDorInfo filled;
            Assert.Equal(1, melvo.ReadPDFInfo(F("out.pdf"), out filled));
            Assert.Equal("Luigi", Field(filled, "nome").FieldValue);
            Assert.Equal("Off", Field(filled, "socio").FieldValue);
            Assert.Equal("F", Field(filled, "sesso").FieldValue);
            Assert.Equal("Blu", Field(filled, "colore").FieldValue);
            Assert.Equal(new[] { "Giallo", "Blu" }, Field(filled, "colore").FieldListOpz);

            // no data file, written over the same output: the template's fields unchanged
            Ui.Run(() => nRet = melvo.CreatePDFFromTemplate(strTemplate, F("out.pdf"), null));
            Assert.Equal(1, nRet);
            melvo.ReadPDFInfo(F("out.pdf"), out filled);
            Assert.Equal("Mario", Field(filled, "nome").FieldValue);

            // a value that the check box can't take: the error is shown and 0 returned
            info.m_AcroFields = info.m_AcroFields.Select(f => f.FieldKey == "socio" ? new MelvoDorInfo.MelvoDorFieldInfo(f.FieldType, "socio", new string('x', 200)) : f).ToList();
            info.ExportDataToFile(strData, W.TEFields);
            // Exactly one message box is expected for the rejected value.
            Assert.Single(Ui.Run(() => nRet = melvo.CreatePDFFromTemplate(strTemplate, F("out.pdf"), strData)));
            Assert.Equal(0, nRet);

            // a data file that can't be read: 0 and no output
            File.WriteAllText(F("rotto.bin"), "x");
            Ui.Run(() => nRet = melvo.CreatePDFFromTemplate(strTemplate, F("rotto.pdf"), F("rotto.bin")));
            Assert.Equal(0, nRet);
            Assert.False(File.Exists(F("rotto.pdf")));
        }
    }
}
