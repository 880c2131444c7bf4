// Stand-in for PDFsharp's XPS reader (PdfSharp.Xps.XpsModel.XpsDocument): opens an XPS package
// (a zip of XAML parts) and reads its fixed documents, their pages (size) and the text runs
// (Glyphs) on each page, with their place and size after the render transforms above them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Xml.Linq;

namespace PdfSharp.Xps.XpsModel
{
    public class XpsDocument
    {
        private readonly Dictionary<string, byte[]> parts = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        private XpsDocument()
        {
        }

        /// <summary>
        /// The fixed documents of the package in order, each a list of pages.
        /// </summary>
        internal List<List<XpsPage>> Documents { get; } = new List<List<XpsPage>>();

        /// <summary>
        /// Reads the whole package. A MemoryStream is read through ToArray, so it may already be
        /// closed by the writer of the package.
        /// </summary>
        public static XpsDocument Open(Stream stream)
        {
            byte[] data;
            if (stream is MemoryStream memory)
            {
                data = memory.ToArray();
            }
            else
            {
                MemoryStream copy = new MemoryStream();
                if (stream.CanSeek)
                {
                    stream.Position = 0;
                }
                stream.CopyTo(copy);
                data = copy.ToArray();
            }

            XpsDocument doc = new XpsDocument();
            using (ZipArchive zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    using (Stream s = entry.Open())
                    {
                        MemoryStream part = new MemoryStream();
                        s.CopyTo(part);
                        doc.parts["/" + Uri.UnescapeDataString(entry.FullName)] = part.ToArray();
                    }
                }
            }
            doc.ReadDocuments();
            return doc;
        }

        private void ReadDocuments()
        {
            XElement rels = Load("/_rels/.rels");
            string root = rels.Elements().Where(r => ((string)r.Attribute("Type") ?? "").EndsWith("/fixedrepresentation", StringComparison.OrdinalIgnoreCase))
                              .Select(r => Resolve("/", (string)r.Attribute("Target"))).FirstOrDefault();
            if (root == null)
            {
                throw new InvalidDataException("The package has no fixed document sequence.");
            }
            XElement start = Load(root);
            if (start.Name.LocalName == "FixedDocument")
            {
                Documents.Add(ReadDocument(root, start));
                return;
            }
            foreach (XElement reference in start.Elements().Where(e => e.Name.LocalName == "DocumentReference"))
            {
                string name = Resolve(root, (string)reference.Attribute("Source"));
                Documents.Add(ReadDocument(name, Load(name)));
            }
        }

        private List<XpsPage> ReadDocument(string name, XElement fixedDocument)
        {
            List<XpsPage> pages = new List<XpsPage>();
            foreach (XElement content in fixedDocument.Elements().Where(e => e.Name.LocalName == "PageContent"))
            {
                string pageName = Resolve(name, (string)content.Attribute("Source"));
                XElement fixedPage = Load(pageName);
                XpsPage page = new XpsPage
                {
                    Width = Number(fixedPage.Attribute("Width") ?? content.Attribute("Width"), 816),
                    Height = Number(fixedPage.Attribute("Height") ?? content.Attribute("Height"), 1056),
                };
                ReadElement(fixedPage, Matrix3x2.Identity, page);
                pages.Add(page);
            }
            return pages;
        }

        /// <summary>
        /// Walks the page's elements; a child's transform is applied before its parent's.
        /// </summary>
        private static void ReadElement(XElement element, Matrix3x2 parent, XpsPage page)
        {
            Matrix3x2 matrix = RenderTransform(element) * parent;
            if (element.Name.LocalName == "Glyphs")
            {
                string text = (string)element.Attribute("UnicodeString") ?? "";
                if (text.StartsWith("{}"))
                {
                    text = text.Substring(2);
                }
                if (text.Length > 0)
                {
                    Vector2 origin = Vector2.Transform(new Vector2((float)Number(element.Attribute("OriginX"), 0), (float)Number(element.Attribute("OriginY"), 0)), matrix);
                    double scale = Math.Sqrt(Math.Abs(matrix.GetDeterminant()));
                    page.Texts.Add(new XpsText { X = origin.X, Y = origin.Y, Size = Number(element.Attribute("FontRenderingEmSize"), 12) * scale, Text = text });
                }
            }
            foreach (XElement child in element.Elements().Where(e => !e.Name.LocalName.Contains('.')))
            {
                ReadElement(child, matrix, page);
            }
        }

        /// <summary>
        /// The element's RenderTransform, written as an attribute "m11,m12,m21,m22,dx,dy" or as a
        /// MatrixTransform child; a resource reference counts as none.
        /// </summary>
        private static Matrix3x2 RenderTransform(XElement element)
        {
            string value = (string)element.Attribute("RenderTransform");
            if (value == null)
            {
                XElement transform = element.Elements().Where(e => e.Name.LocalName.EndsWith(".RenderTransform"))
                                            .Elements().FirstOrDefault(e => e.Name.LocalName == "MatrixTransform");
                value = (string)transform?.Attribute("Matrix");
            }
            if (value == null || value.StartsWith("{"))
            {
                return Matrix3x2.Identity;
            }
            float[] m = value.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                             .Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            return m.Length == 6 ? new Matrix3x2(m[0], m[1], m[2], m[3], m[4], m[5]) : Matrix3x2.Identity;
        }

        private static double Number(XAttribute attribute, double fallback)
        {
            double value;
            return attribute != null && double.TryParse(attribute.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        private XElement Load(string partName)
        {
            byte[] data;
            if (!parts.TryGetValue(partName, out data))
            {
                throw new InvalidDataException("The package has no part " + partName);
            }
            using (MemoryStream s = new MemoryStream(data))
            {
                return XDocument.Load(s).Root;
            }
        }

        /// <summary>
        /// Resolves a part reference: absolute ("/a/b") as is, relative against the folder of the
        /// part that holds it.
        /// </summary>
        private static string Resolve(string basePart, string target)
        {
            Uri baseUri = new Uri(new Uri("http://package"), basePart);
            return Uri.UnescapeDataString(new Uri(baseUri, target).AbsolutePath);
        }
    }

    internal class XpsPage
    {
        /// <summary>
        /// Page size in XPS units (1/96 inch).
        /// </summary>
        public double Width { get; set; }

        public double Height { get; set; }

        public List<XpsText> Texts { get; } = new List<XpsText>();
    }

    internal class XpsText
    {
        /// <summary>
        /// Baseline origin on the page, in XPS units from the top left.
        /// </summary>
        public double X { get; set; }

        public double Y { get; set; }

        public double Size { get; set; }

        public string Text { get; set; }
    }
}
