//
// Writes a gathered report (DealerVehicleReportInfo): the PDF that is saved and shown, written with
// PDFsharp, and the XML that ReportUploadWorker uploads.
//

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace Diagnostic_Tool.Utilities
{
    /// <summary>
    /// A report section is text with one row per line and the row's cells separated by tabs, as
    /// Row builds it.
    /// </summary>
    public static class ReportWriter
    {
        private const double Margin = 40;
        private const double LineHeight = 14;

        static ReportWriter()
        {
            // The Windows fonts where there are any, else the font that ships with PDFsharp.
            GlobalFontSettings.UseWindowsFontsUnderWindows = true;
            GlobalFontSettings.FallbackFontResolver = new PdfSharp.Snippets.Font.FailsafeFontResolver();
        }

        /// <summary>One row of a section; control characters in a cell (tabs, line breaks) become spaces.</summary>
        public static string Row(params string[] cells)
        {
            return string.Join("\t", cells.Select(c => new string((c ?? "").Select(ch => char.IsControl(ch) ? ' ' : ch).ToArray()))) + "\n";
        }

        private static IEnumerable<string[]> Rows(string section)
        {
            return (section ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(r => r.Split('\t'));
        }

        /// <summary>
        /// Writes the title and time stamp, then the entered fields, the ECU identification, the
        /// trouble codes and their freeze frames, each under its heading, a row's cells in equal
        /// columns wrapped to fit; a row that does not fit on the page starts a new one.
        /// </summary>
        public static void WritePdf(string path, string title, DealerVehicleReportInfo report, string fieldsHeading, string ecuHeading, string codesHeading, string freezeFrameHeading)
        {
            PdfDocument document = new PdfDocument();
            document.Info.Title = title ?? "";
            XFont font = new XFont("Arial", 10);
            XFont bold = new XFont("Arial", 12, XFontStyleEx.Bold);
            PdfPage page = document.AddPage();
            XGraphics gfx = XGraphics.FromPdfPage(page);
            double y = Margin;

            void Line(XFont f, string[] cells)
            {
                double width = (page.Width.Point - 2 * Margin) / cells.Length;
                List<string>[] wrapped = cells.Select(c => Wrap(gfx, f, c, width - 6)).ToArray();
                int lines = wrapped.Max(w => w.Count);
                if (y + lines * LineHeight > page.Height.Point - Margin)
                {
                    gfx.Dispose();
                    page = document.AddPage();
                    gfx = XGraphics.FromPdfPage(page);
                    y = Margin;
                }
                for (int i = 0; i < wrapped.Length; i++)
                {
                    for (int l = 0; l < wrapped[i].Count; l++)
                    {
                        gfx.DrawString(wrapped[i][l], f, XBrushes.Black, Margin + i * width, y + l * LineHeight, XStringFormats.TopLeft);
                    }
                }
                y += lines * LineHeight;
            }

            Line(bold, new[] { title ?? "" });
            Line(font, new[] { report.TimeStamp ?? "" });
            string[][] sections =
            {
                new[] { fieldsHeading, report.DataItems },
                new[] { ecuHeading, report.ECUData },
                new[] { codesHeading, report.TroubleCodes },
                new[] { freezeFrameHeading, report.SnapshotData }
            };
            foreach (string[] section in sections)
            {
                y += LineHeight;
                Line(bold, new[] { section[0] ?? "" });
                foreach (string[] row in Rows(section[1]))
                {
                    Line(font, row);
                }
            }
            gfx.Dispose();
            document.Save(path);
        }

        /// <summary>The lines of text that fit the width, broken between words, or inside a word longer than a line.</summary>
        private static List<string> Wrap(XGraphics gfx, XFont font, string text, double width)
        {
            List<string> lines = new List<string>();
            string line = "";
            foreach (string word in text.Split(' '))
            {
                string next = line.Length == 0 ? word : line + " " + word;
                if (gfx.MeasureString(next, font).Width <= width)
                {
                    line = next;
                    continue;
                }
                if (line.Length > 0)
                {
                    lines.Add(line);
                }
                line = word;
                while (line.Length > 1 && gfx.MeasureString(line, font).Width > width)
                {
                    int n = line.Length - 1;
                    while (n > 1 && gfx.MeasureString(line.Substring(0, n), font).Width > width)
                    {
                        n--;
                    }
                    lines.Add(line.Substring(0, n));
                    line = line.Substring(n);
                }
            }
            lines.Add(line);
            return lines;
        }

        /// <summary>
        /// The report as XML: the time stamp, then each section as Row elements of Value elements.
        /// </summary>
        public static void WriteXml(string path, DealerVehicleReportInfo report)
        {
            new XDocument(new XElement("DealerVehicleReportInfo",
                new XElement("TimeStamp", report.TimeStamp ?? ""),
                Section("DataItems", report.DataItems),
                Section("ECUData", report.ECUData),
                Section("TroubleCodes", report.TroubleCodes),
                Section("SnapshotData", report.SnapshotData))).Save(path);
        }

        private static XElement Section(string name, string section)
        {
            return new XElement(name, Rows(section).Select(r => new XElement("Row", r.Select(c => new XElement("Value", c)))));
        }
    }
}
