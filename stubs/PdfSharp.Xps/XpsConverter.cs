// Stand-in for PDFsharp's XpsConverter: writes one fixed document of an XPS package as a PDF
// file, a page of the same size per fixed page, with each page's text in Helvetica at the place
// and size it has in the XPS (characters outside Latin-1 become '?'). Graphics are not converted.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using PdfSharp.Xps.XpsModel;

namespace PdfSharp.Xps
{
    public static class XpsConverter
    {
        /// <summary>
        /// XPS units (1/96 inch) to PDF points (1/72 inch).
        /// </summary>
        private const double ToPoints = 72.0 / 96.0;

        public static void Convert(XpsDocument xpsDocument, string pdfFilename, int docIndex)
        {
            List<XpsPage> pages = xpsDocument.Documents[docIndex];
            List<string> objects = new List<string>();
            // 1: catalog, 2: page tree, 3: font; then a page and its content stream per page.
            List<string> kids = new List<string>();
            for (int i = 0; i < pages.Count; i++)
            {
                kids.Add((4 + 2 * i) + " 0 R");
            }
            objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
            objects.Add("<< /Type /Pages /Kids [" + string.Join(" ", kids) + "] /Count " + pages.Count + " >>");
            objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            for (int i = 0; i < pages.Count; i++)
            {
                XpsPage page = pages[i];
                double height = page.Height * ToPoints;
                StringBuilder content = new StringBuilder();
                foreach (XpsText text in page.Texts)
                {
                    content.AppendFormat(CultureInfo.InvariantCulture, "BT /F1 {0:0.##} Tf {1:0.##} {2:0.##} Td ({3}) Tj ET\n",
                        text.Size * ToPoints, text.X * ToPoints, height - text.Y * ToPoints, Escape(text.Text));
                }
                objects.Add(string.Format(CultureInfo.InvariantCulture, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0.##} {1:0.##}] /Resources << /Font << /F1 3 0 R >> >> /Contents {2} 0 R >>",
                    page.Width * ToPoints, height, 5 + 2 * i));
                objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "endstream");
            }

            // Every character is below 256, so Latin-1 gives one byte each and the offsets hold.
            Encoding latin1 = Encoding.Latin1;
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets)
            {
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            }
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllBytes(pdfFilename, latin1.GetBytes(pdf.ToString()));
        }

        private static string Escape(string text)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in text)
            {
                if (c == '\\' || c == '(' || c == ')')
                {
                    sb.Append('\\').Append(c);
                }
                else if (c < ' ')
                {
                    sb.Append(' ');
                }
                else
                {
                    sb.Append(c > '\u00FF' ? '?' : c);
                }
            }
            return sb.ToString();
        }
    }
}
