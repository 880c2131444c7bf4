using System;
using System.IO;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Xps.Packaging;

namespace TorvaVex
{
    /// <summary>
    /// Print preview of a report: the flow document resource filled from the report data, shown
    /// as the fixed pages it prints on in a DocumentViewer, whose toolbar prints it.
    /// </summary>
    public class PrintPreviewWindow : Window
    {
        private readonly FlowDocumentPageViewer viewer;
        private Package package;
        private Uri packageUri;
        private XpsDocument xpsDocument;

        public PrintPreviewWindow(string documentPath, object dataContext)
        {
            Title = "Print Preview";
            Width = 900;
            Height = 1000;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            viewer = LoadDocumentAndRender(documentPath, dataContext);
            Loaded += PrintPreviewWindow_Loaded;
            Closed += PrintPreviewWindow_Closed;
        }

        /// <summary>
        /// Loads the flow document resource (e.g. "/TorvaVex;component/PSPFlowDocument.xaml"),
        /// binds it to the report data and hosts it in a page viewer. The bindings are filled once
        /// the dispatcher has run, so callers let it run before they write the pages.
        /// </summary>
        public static FlowDocumentPageViewer LoadDocumentAndRender(string documentPath, object dataContext)
        {
            FlowDocument document = (FlowDocument)Application.LoadComponent(new Uri(documentPath, UriKind.Relative));
            document.DataContext = dataContext;
            FlowDocumentPageViewer pageViewer = new FlowDocumentPageViewer();
            pageViewer.Document = document;
            return pageViewer;
        }

        private void PrintPreviewWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The pages are written as XPS into a package in memory, which the viewer reads
            // through the package store.
            packageUri = new Uri("memorystream://" + Guid.NewGuid().ToString("N") + ".xps");
            package = Package.Open(new MemoryStream(), FileMode.Create, FileAccess.ReadWrite);
            PackageStore.AddPackage(packageUri, package);
            xpsDocument = new XpsDocument(package, CompressionOption.NotCompressed, packageUri.AbsoluteUri);
            XpsDocument.CreateXpsDocumentWriter(xpsDocument).Write(viewer.Document.DocumentPaginator);
            Content = new DocumentViewer { Document = xpsDocument.GetFixedDocumentSequence() };
        }

        private void PrintPreviewWindow_Closed(object sender, EventArgs e)
        {
            if (xpsDocument != null)
            {
                xpsDocument.Close();
                PackageStore.RemovePackage(packageUri);
                package.Close();
            }
        }
    }
}
