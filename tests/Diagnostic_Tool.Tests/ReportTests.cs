/*
 * These tests drive the report writer from a made-up report and read back what it wrote. One test
 * draws a PDF and checks the text it holds. The other writes the XML upload and checks it section
 * by section. Report builds the input: one code row and one freeze-frame row for each requested
 * code, plus a notes cell with a tab, a line break and a 300-character run. Strings pulls the text
 * back out of the PDF page content. Each test writes into the temp folder and deletes the file
 * once it has read it back.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Diagnostic_Tool.Utilities;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Diagnostic_Tool.Tests
{
    /// <summary>The report as Create_Report_Screen writes it: the saved PDF and the uploaded XML.</summary>
    public class ReportTests
    {
        /// <summary>
        /// Code i is "P" followed by 100 + i, and its freeze-frame value is 800 + i. So Report(60)
        /// runs from P100/800 to P159/859, and Report(2) gives only P100 and P101. The second
        /// argument holds the identification rows and the third holds the fields.
        /// </summary>
        private static DealerVehicleReportInfo Report(int codes)
        {
            StringBuilder codeRows = new StringBuilder();
            StringBuilder frameRows = new StringBuilder();
            for (int i = 0; i < codes; i++)
            {
                codeRows.Append(ReportWriter.Row("Engine", "P" + (100 + i), "Coolant temperature high", "Active"));
                frameRows.Append(ReportWriter.Row("P" + (100 + i), "Engine speed", (800 + i).ToString(), "rpm"));
            }
            return new DealerVehicleReportInfo("2024-05-06 07:08:09",
                ReportWriter.Row("Serial number", "ESN123456") + ReportWriter.Row("Software version", "SW-4.2"),
                ReportWriter.Row("Manufacturer", "Brivetia") + ReportWriter.Row("Notes", "line one\tand\ntwo " + new string('N', 300)),
                codeRows.ToString(), frameRows.ToString());
        }

        /// <summary>
        /// Walks a parsed content stream depth-first and appends every string operand, with nothing
        /// between them, in the order drawn. A cell that is cut over several lines therefore still
        /// reads back as one unbroken run, as long as its pieces are drawn one after another.
        /// </summary>
        private static void Strings(CObject o, StringBuilder text)
        {
            if (o is CString s)
                text.Append(s.Value);
            else if (o is COperator op)
                foreach (CObject x in op.Operands) Strings(x, text);
            else if (o is CSequence seq)
                foreach (CObject x in seq) Strings(x, text);
        }

        [Fact]
        public void Pdf_holds_fields_identification_codes_and_freeze_frames_over_as_many_pages_as_needed()
        {
            string path = Path.Combine(Path.GetTempPath(), "Report_7_20240506070809.pdf");
            // Sixty code rows plus sixty freeze-frame rows are enough to push the report past one
            // page, which the page-count assertion relies on.
            ReportWriter.WritePdf(path, "Report V8", Report(60), "Fields", "Identification", "Codes", "Freeze frames");

            PdfDocument pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            StringBuilder text = new StringBuilder();
            foreach (PdfPage page in pdf.Pages)
                Strings(ContentReader.ReadContent(page), text);
            File.Delete(path);

            // The text is gathered from every page, so a string found in all may sit on any page.
            Assert.True(pdf.PageCount > 1);
            string all = text.ToString();
            foreach (string expected in new[] { "Report V8", "2024-05-06 07:08:09", "Fields", "Brivetia", "Identification", "ESN123456", "SW-4.2",
                "Codes", "P100", "Coolant temperature high", "Active", "P159", "Freeze frames", "Engine speed", "859", "rpm",
                // a cell longer than its column is cut into lines, and its tabs and line breaks are spaces
                "line one and two", new string('N', 300) })
                Assert.Contains(expected, all);
        }

        [Fact]
        public void Xml_keeps_each_section_row_by_row()
        {
            string path = Path.Combine(Path.GetTempPath(), "Report_7_20240506070809.xml");
            // The XML gets the sections in separate elements: identification rows go to ECUData,
            // fields to DataItems, codes to TroubleCodes and freeze frames to SnapshotData.
            ReportWriter.WriteXml(path, Report(2));
            XElement root = XDocument.Load(path).Root;
            File.Delete(path);

            Assert.Equal("2024-05-06 07:08:09", (string)root.Element("TimeStamp"));
            // Each Row becomes an array of its Value texts, so codes[1] is the second code, P101.
            List<string[]> codes = root.Element("TroubleCodes").Elements("Row").Select(r => r.Elements("Value").Select(v => v.Value).ToArray()).ToList();
            Assert.Equal(new[] { "Engine", "P101", "Coolant temperature high", "Active" }, codes[1]);
            Assert.Equal(2, codes.Count);
            // The last value of each identification row is the value beside its label, here the
            // serial number and then the software version.
            Assert.Equal(new[] { "ESN123456", "SW-4.2" }, root.Element("ECUData").Elements("Row").Select(r => r.Elements("Value").Last().Value));
            // The notes cell is the last field row. Its tab and line break come back as single
            // spaces, and its 300-character run is kept whole rather than cut into lines.
            Assert.Equal("line one and two " + new string('N', 300), root.Element("DataItems").Elements("Row").Last().Elements("Value").Last().Value);
            Assert.Equal(new[] { "P100", "Engine speed", "800", "rpm" }, root.Element("SnapshotData").Elements("Row").First().Elements("Value").Select(v => v.Value));
        }
    }
}
