using System;
using System.Windows;
using System.Windows.Controls;

namespace TorvaVex
{
    /// <summary>
    /// Pager under the records grid: previous and next buttons and "page / pages". The owner sets
    /// RecordCount and Page and fills its first page itself; the buttons raise PageChanged.
    /// </summary>
    public class PageControl : UserControl
    {
        private readonly TextBlock pageText = new TextBlock { Margin = new Thickness(6, 0, 6, 0) };
        private int recordCount;
        private int page = 1;

        public event EventHandler<PageChangedEventArgs> PageChanged;

        public PageControl()
        {
            var previous = new Button { Content = "<" };
            var next = new Button { Content = ">" };
            previous.Click += (s, e) => GoTo(page - 1);
            next.Click += (s, e) => GoTo(page + 1);
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(previous);
            panel.Children.Add(pageText);
            panel.Children.Add(next);
            Content = panel;
            ShowPage();
        }

        public int PageSize { get; set; } = 20;

        /// <summary>Pages needed for the records, at least 1: 41 records of 20 give 3.</summary>
        public int PageCount
        {
            get { return Math.Max(1, (recordCount + PageSize - 1) / PageSize); }
        }

        public int RecordCount
        {
            get { return recordCount; }
            set { recordCount = value; ShowPage(); }
        }

        public int Page
        {
            get { return page; }
            set { page = value; ShowPage(); }
        }

        private void GoTo(int newPage)
        {
            if (newPage < 1 || newPage > PageCount)
                return;
            Page = newPage;
            PageChanged?.Invoke(this, new PageChangedEventArgs(page));
        }

        private void ShowPage()
        {
            pageText.Text = page + " / " + PageCount;
        }
    }
}
